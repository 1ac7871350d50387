namespace EucAppProject.Shared;

/// <summary>
/// Чистые правила присутствия и активности. Живут здесь, потому что их
/// трогают и телефон (шлёт нагрузку), и сервер (считает тех, кто в сети, и
/// решает, как подписать человека для остальных), - и эти места не должны
/// разойтись в толковании слова «онлайн».
/// </summary>
public static class PresenceRule
{
    /// <summary>
    /// «В сети» - это «пришёл не дальше трёх минут назад»: сеть рвёт запросы,
    /// а телефон бывает заперт, так что один пропущенный пульс ещё не уход.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Окно, в котором отметка активности ещё показывается как «сейчас делает».
    /// Такой же запас: нагрузка идёт с телефона из фона, и ему не всегда дают
    /// процессорное время.
    /// </summary>
    public static readonly TimeSpan ActivityWindow = TimeSpan.FromMinutes(3);

    /// <summary>Как часто телефон шлёт сердцебиение при неизменных данных.</summary>
    public static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(60);

    /// <summary>Был ли человек в сети. Никогда не заходивший - не в сети.</summary>
    public static bool Online(DateTime? lastSeenUtc, DateTime nowUtc)
        => lastSeenUtc is { } t && nowUtc - t <= OnlineWindow;

    /// <summary>Свежее ли заявление о занятости: без свежести оно врёт, стоит телефону выключиться.</summary>
    public static bool ActivityFresh(DateTime? actAtUtc, DateTime nowUtc)
        => actAtUtc is { } t && nowUtc - t <= ActivityWindow;

    // ----- Занятость -----

    /// <summary>Трансляция своей позиции.</summary>
    public const string Broadcast = "broadcast";

    /// <summary>Запись трека.</summary>
    public const string Record = "record";

    /// <summary>Взятие отметок.</summary>
    public const string Capture = "capture";

    /// <summary>Панель колеса с телефона.</summary>
    public const string Wheel = "wheel";

    /// <summary>
    /// Слова собираются через запятую по фиксированному порядку, поэтому одни и те
    /// же четыре слова всегда в одной записи, откуда бы ни пришла нагрузка.
    /// </summary>
    public static string Compose(bool broadcast, bool record, bool capture, bool wheel)
    {
        var parts = new List<string>(4);
        if (broadcast) parts.Add(Broadcast);
        if (record) parts.Add(Record);
        if (capture) parts.Add(Capture);
        if (wheel) parts.Add(Wheel);
        return string.Join(",", parts);
    }

    /// <summary>Есть ли такое слово в записи: запись бывает с пробелами.</summary>
    public static bool Has(string? activity, string kind)
        => !string.IsNullOrEmpty(activity)
           && activity.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                      .Contains(kind);

    /// <summary>
    /// Кто когда заходил - в словах для человека: люди пишут «был
    /// вчера» и «был 3 ч назад», и показывать нужно именно так.
    /// </summary>
    public static string Describe(DateTime? lastSeenUtc, DateTime nowUtc)
    {
        if (lastSeenUtc is not { } t) return "не заходил";
        var ago = nowUtc - t;
        // A last-seen time in the future, such as from clock skew, reads as "just now" rather than
        // a negative time.
        if (ago < TimeSpan.Zero) ago = TimeSpan.Zero;
        if (ago < TimeSpan.FromMinutes(1)) return "только что";
        // Casts truncate: 59 min 59 s shows as 59 min, and 1 h 59 min as 1 h.
        if (ago < TimeSpan.FromHours(1)) return $"{(int)ago.TotalMinutes} мин назад";
        if (ago < TimeSpan.FromHours(24)) return $"{(int)ago.TotalHours} ч назад";
        // Yesterday means 24 to 48 hours ago, not the previous calendar day.
        if (ago < TimeSpan.FromHours(48)) return "вчера";
        if (ago < TimeSpan.FromDays(7)) return $"{(int)ago.TotalDays} дн назад";
        // From seven days on, only the day and month are shown, in the machine's local time zone.
        return t.ToLocalTime().ToString("dd.MM");
    }

    // ----- Версия и платформа приложения в заголовках и на строчке товарища -----

    /// <summary>Заголовок с версией приложения.</summary>
    public const string VersionHeader = "X-App-Version";

    /// <summary>Заголовок с платформой приложения.</summary>
    public const string PlatformHeader = "X-App-Platform";

    /// <summary>
    /// Чистит X-App-Version перед записью в БД: нагрузку пишет любой вошедший, и
    /// версия попадает в ответ другим пользователям. Берёт только строку из цифр,
    /// латинских букв и «+-.», начинающуюся с цифры, не длиннее 32 знаков.
    /// </summary>
    public static string? CleanVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // The 32-character limit is applied after trimming, so surrounding whitespace does not
        // count toward it.
        if (s.Length > 32 || !char.IsAsciiDigit(s[0])) return null;
        foreach (var c in s)
            if (!(char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.')) return null;
        return s;
    }

    /// <summary>
    /// Версия для строчки в ленте: без общего для всех префикса «1.0.0-», по
    /// которому ничего не различишь.
    /// </summary>
    public static string ShortVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "?";
        v = v.Trim();
        // The length check keeps a bare "1.0.0-" from becoming empty; it stays as it is.
        return v.StartsWith("1.0.0-", StringComparison.Ordinal) && v.Length > 6
            ? v[6..]
            : v;
    }

    /// <summary>
    /// Отстаёт ли телефон по сохранённой у сервера версии. Без одной из версий
    /// телефон отстающим не считается.
    /// </summary>
    public static bool VersionBehind(string? v, string? newest)
        => !string.IsNullOrWhiteSpace(v) && !string.IsNullOrWhiteSpace(newest)
           && VersionOrder.Compare(v.Trim(), newest.Trim()) < 0;

    // ----- Платформа -----

    /// <summary>
    /// Приводит «Android 16» к «android», iPhone, iPad и Mac Catalyst к «ios»,
    /// всё, что начинается с «win», к «windows», а остальное к null - иначе
    /// «Windows», «Windows 11» и «win32nt» разошлись бы по разным группам.
    /// </summary>
    public static string? CleanPlatform(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim().ToLowerInvariant();
        if (s.StartsWith("android", StringComparison.Ordinal)) return "android";
        if (s.StartsWith("ios", StringComparison.Ordinal) || s.StartsWith("iphone", StringComparison.Ordinal)
            || s.StartsWith("ipad", StringComparison.Ordinal) || s.StartsWith("maccatalyst", StringComparison.Ordinal))
            return "ios";
        // The "win" check follows the Apple checks, so it only catches what is neither Android nor
        // an Apple platform.
        if (s.StartsWith("win", StringComparison.Ordinal)) return "windows";
        return null;
    }

    /// <summary>Значок платформы для строчки; неизвестная - без значка.</summary>
    public static string PlatformIcon(string? platform) => CleanPlatform(platform) switch
    {
        "android" => "🤖",
        "ios" => "🍎",
        "windows" => "🖥",
        _ => "",
    };

    /// <summary>Подпись платформы; неизвестная - пусто, в колонку встанет прочерк.</summary>
    public static string PlatformLabel(string? platform) => CleanPlatform(platform) switch
    {
        "android" => "Android",
        "ios" => "iOS",
        "windows" => "Windows",
        _ => "",
    };

    /// <summary>
    /// Значки строчки через пробел: кружок «в сети» и по значку на каждое
    /// слово занятости, которое прислал телефон.
    /// </summary>
    public static string Icons(bool online, string? activity)
    {
        var icons = online ? "🟢" : "⚪";
        if (Has(activity, Broadcast)) icons += " 📡";
        if (Has(activity, Record)) icons += " 🛣";
        if (Has(activity, Capture)) icons += " ⚑";
        if (Has(activity, Wheel)) icons += " ⚙";
        return icons;
    }

    /// <summary>
    /// Надо ли слать нагрузку снова: при изменении - сразу, без
    /// изменений - раз в HeartbeatEvery как сердцебиение; пустую нагрузку
    /// повторно не слать.
    /// </summary>
    public static bool ShouldSend(string? lastSent, DateTime? lastSentAtUtc, string current, DateTime nowUtc)
    {
        // Any change is sent, including a change to empty, so the server learns that activity
        // stopped.
        if (lastSent != current) return true;
        // An unchanged empty payload is never resent as a heartbeat.
        if (current.Length == 0) return false;
        // Without a record of the last send time, an unchanged payload is sent anyway.
        return lastSentAtUtc is not { } t || nowUtc - t >= HeartbeatEvery;
    }
}
