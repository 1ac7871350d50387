using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Services;

/// <summary>Адреса обновлений и конфига. ЧИСТО.</summary>
public static class UpdateRule
{
    static string Append(string url, string pair)
    {
        var hash = url.IndexOf('#');
        var tail = hash >= 0 ? url[hash..] : "";
        var head = hash >= 0 ? url[..hash] : url;
        return head + (head.Contains('?') ? "&" : "?") + pair + tail;
    }

    /// <summary>Адрес с меткой времени: промежуточный кэш не отдаст старый файл.</summary>
    public static string NoCacheUrl(string url, DateTime utc)
        => Append(url, "t=" + new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds());

    /// <summary>Адрес установщика с версией: кэш загрузчика не подсунет прежнюю сборку.</summary>
    public static string VersionedUrl(string url, string? version)
        => string.IsNullOrWhiteSpace(version) ? url : Append(url, "v=" + Uri.EscapeDataString(version.Trim()));

    /// <summary>Запасной конфиг (GitHub) поверх сохранённого: пустые поля запасного не стирают известные.</summary>
    public static AppConfig MergeFallback(AppConfig fallback, AppConfig known)
    {
        static string? Pick(string? a, string? b) => string.IsNullOrWhiteSpace(a) ? b : a;
        return new AppConfig
        {
            ApiBaseUrl = Pick(fallback.ApiBaseUrl, known.ApiBaseUrl),
            MinSupportedVersion = Pick(fallback.MinSupportedVersion, known.MinSupportedVersion),
            LatestVersion = Pick(fallback.LatestVersion, known.LatestVersion),
            Message = Pick(fallback.Message, known.Message),
            AndroidApkUrl = Pick(fallback.AndroidApkUrl, known.AndroidApkUrl),
            WindowsMsiUrl = Pick(fallback.WindowsMsiUrl, known.WindowsMsiUrl),
            WheelModels = fallback.WheelModels is { Count: > 0 } ? fallback.WheelModels : known.WheelModels,
        };
    }
}

/// <summary>Есть ли новая версия по удалённому конфигу, и где её взять.</summary>
public static class UpdateNotice
{
    static RemoteConfig? Config
    {
        get { try { return IPlatformApplication.Current?.Services?.GetService<RemoteConfig>(); } catch { return null; } }
    }

    /// <summary>Новая версия или null — обновляться не на что.</summary>
    public static string? Available => Of(Config);

    static string? Of(RemoteConfig? c) => c != null && c.HasUpdate() ? c.Current.LatestVersion : null;

    /// <summary>Версия и адрес установщика одним чтением конфига.</summary>
    public static (string? Shown, string? Url) Snapshot
    {
        get { var c = Config; return (Of(c), c?.DownloadUrlForPlatform()); }
    }
}
