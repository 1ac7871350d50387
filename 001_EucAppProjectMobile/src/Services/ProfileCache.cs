using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>Сводка своего профиля с прошлого входа: показываем до ответа сервера.</summary>
public sealed class CachedProfile
{
    public string? Nickname { get; set; }
    public string? Role { get; set; }
    public string? AvatarUrl { get; set; }
    public string? DisplayName { get; set; }
    public string? Region { get; set; }
    public string? Wheel { get; set; }

    public bool IsEmpty => string.IsNullOrWhiteSpace(Nickname) && string.IsNullOrWhiteSpace(DisplayName);

    /// <summary>Имя для показа: отображаемое, иначе ник.</summary>
    public string ShownName => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName.Trim() : Nickname?.Trim() ?? "";

    public string Initial => ProfileName.Initial(ShownName);
}

/// <summary>
/// Кэш профиля в JSON-файле (profile.json). null в Save — «не менять» это поле.
/// </summary>
public sealed class ProfileCache
{
    private readonly string _path;
    private readonly object _gate = new();

    public CachedProfile Current { get; private set; }

    public ProfileCache(string path)
    {
        _path = path;
        Current = Load(path);
    }

    static CachedProfile Load(string path)
    {
        // Битый или отсутствующий файл — пустой профиль.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<CachedProfile>(File.ReadAllText(path)) ?? new() : new(); }
        catch { return new(); }
    }

    void Write(Action<CachedProfile> change)
    {
        lock (_gate)
        {
            var p = Current;
            change(p);
            Current = p;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(p));
        }
    }

    public void Save(string? nickname, string? role, string? avatarUrl, string? displayName) => Write(p =>
    {
        if (nickname is not null) p.Nickname = nickname;
        if (role is not null) p.Role = role;
        if (avatarUrl is not null) p.AvatarUrl = avatarUrl;
        if (displayName is not null) p.DisplayName = displayName;
    });

    /// <summary>Регион и колесо приходят всегда целиком: null — поле пусто.</summary>
    public void SaveDetails(string? region, string? wheel) => Write(p => { p.Region = region; p.Wheel = wheel; });

    public void SaveAvatar(string? avatarUrl) => Write(p => p.AvatarUrl = avatarUrl);

    /// <summary>Выход: профиль забыт и файл удалён.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            Current = new();
            if (File.Exists(_path)) File.Delete(_path);
        }
    }
}
