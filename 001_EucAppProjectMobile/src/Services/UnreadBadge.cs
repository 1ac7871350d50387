namespace EucAppProject.Mobile.Services;

/// <summary>
/// Счётчик непрочитанных личных сообщений (dm/unread-total) для значков; Background — приложение
/// свёрнуто, опросы ждут.
/// </summary>
public static class UnreadBadge
{
    private static DateTime _at;

    /// <summary>Последнее известное число; null — не знаем (не вошли, не ответил).</summary>
    public static int? Count { get; private set; }

    public static bool Background { get; set; }

    public static event Action? Changed;

    /// <summary>Кто спрашивает сервер; по умолчанию ApiClient из DI.</summary>
    public static Func<ApiClient?> Api { get; set; } =
        () => IPlatformApplication.Current?.Services.GetService<ApiClient>();

    /// <summary>Перечитать с сервера; без force — не чаще раза в 30 с. Нет ответа — число прежнее.</summary>
    public static async Task RefreshAsync(bool force = false)
    {
        if (!force && DateTime.UtcNow - _at < TimeSpan.FromSeconds(30)) return;
        _at = DateTime.UtcNow;
        if (Api() is not { } api) return;
        var n = await api.GetDmUnreadTotalOrNullAsync();
        if (n is null || n == Count) return;
        Count = n;
        Changed?.Invoke();
    }

    /// <summary>Выход: чужое число не показываем.</summary>
    public static void SignedOut()
    {
        Count = null;
        _at = default;
        Changed?.Invoke();
    }
}
