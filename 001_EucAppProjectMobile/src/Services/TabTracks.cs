namespace EucAppProject.Mobile.Services;

/// <summary>
/// Расчёт вкладки 'Трек', отдельно от MAUI, чтобы его можно было проверять.
/// </summary>
public static class TabTracksView
{
    /// <summary>
    /// Сколько свежих поездок показывает вкладка.
    /// </summary>
    public const int RecentCount = 4;

    // ─── строка списка ────────────────────────────────────────────────────────

    /// <summary>
    /// Под-строка поездки: <c>{дата} · {состояние отправки}</c>.
    /// </summary>
    public static string LocalSub(
        DateTime startedUtc, DateTime nowUtc, bool hasServer, int total, int sent)
    {
        // The order matters: an empty ride is reported before the server check, and a sent count
        // at or above total counts as fully uploaded, so overcounting never shows a negative
        // number left.
        string cloud = total == 0   ? L.T("tabview.tracks.empty")
                     : !hasServer   ? L.T("tabview.tracks.phone")
                     : sent >= total ? L.T("tabview.tracks.cloud")
                     : L.F("tabview.tracks.unsent", total - sent);
        // The date comes first, then the upload state, joined by a middle dot.
        return When(startedUtc, nowUtc) + " · " + cloud;
    }

    /// <summary>
    /// Дата поездки относительно текущего момента, в локальном времени устройства.
    /// </summary>
    public static string When(DateTime startedUtc, DateTime nowUtc)
    {
        // Both instants go to local time before comparing dates, so 'today' follows the device's
        // midnight, not UTC's.
        var t = startedUtc.ToLocalTime();
        var n = nowUtc.ToLocalTime();
        System.Globalization.CultureInfo c = L.Culture;
        string hm = t.ToString("HH:mm", c);
        // Today and yesterday show only the time; older rides show the day and month, plus the
        // year when it differs from now.
        if (t.Date == n.Date) return L.F("tabview.when.today", hm);
        if (t.Date == n.Date.AddDays(-1)) return L.F("tabview.when.yesterday", hm);
        // месяц — из локализованных строк
        string month = L.T("tabview.mon." + t.Month.ToString());
        // Within the current year the time is kept; in other years the year replaces it.
        return t.Year == n.Year
            ? L.F("tabview.when.md", t.Day, month, hm)
            : L.F("tabview.when.my", t.Day, month, t.Year);
    }

    // ─── запись идёт ──────────────────────────────────────────────────────────

    /// <summary>
    /// Заголовок и подпись баннера записи: запись идёт или стоит на паузе.
    /// </summary>
    public static (string Title, string Sub) RecCard(bool paused) => paused
        ? (L.T("tabview.tracks.paused.title"),  L.T("tabview.tracks.paused.sub"))
        : (L.T("tabview.tracks.going.title"), L.T("tabview.tracks.going.sub"));

    /// <summary>
    /// Поездка — та, что сейчас записывается: её локальный или серверный id совпадает с id записи.
    /// </summary>
    public static bool IsRecordingRide(string? localId, string? serverRideId, string? recordingId)
        => !string.IsNullOrEmpty(recordingId) &&
           (string.Equals(localId, recordingId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(serverRideId, recordingId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Подпись идущей записи.</summary>
    public static string RecordingNow => L.T("tabview.tracks.recording");
}

/// <summary>
/// Когда вкладке пора заново запросить свои данные.
/// </summary>
public static class TabRefresh
{
    /// <summary>
    /// Через сколько секунд данные вкладки считаются устаревшими.
    /// </summary>
    public const int TtlSeconds = 30;

    /// <summary>
    /// A clock that moved backwards (now earlier than the last fetch) also forces a refresh, so a
    /// stale tab cannot stay stuck; exactly 30 s already counts as due.
    /// </summary>
    public static bool Due(DateTime? lastUtc, DateTime nowUtc, bool force = false) =>
        force || lastUtc is null || nowUtc < lastUtc ||
        (nowUtc - lastUtc.Value).TotalSeconds >= TtlSeconds;
}

/// <summary>
/// Подпись овала сети вкладки.
/// </summary>
public static class TabOnline
{
    /// <summary>'без сети'.</summary>
    public static string NoNet => L.T("tabview.net.nonet");

    /// <summary>
    /// Малая подпись овала, или null, когда подписывать нечего.
    /// <para>
    /// <paramref name="signInKnown"/> ложно, пока состояние входа неизвестно, — тогда подписи нет.
    /// </para>
    /// </summary>
    public static string? Why(bool signInKnown, bool hasToken, bool online)
    {
        // With a token only the network matters; signed-in and online needs no caption.
        if (hasToken)
            return online ? null : NoNet;
        // Without a token, nothing is shown until the sign-in state is known, so a loading app
        // does not flash the sign-in prompt.
        return signInKnown ? SignInGate.Why : null;
    }
}

/// <summary>
/// Строки вкладки людей: число непрочитанного и полоса аватаров.
/// </summary>
public static class TabPeopleView
{
    /// <summary>
    /// Сколько кругов аватаров показывает полоса.
    /// </summary>
    public const int MaxAvatars = 20;

    /// <summary>
    /// Значок числа непрочитанного: null — значка не рисовать, свыше 99 — '99+'.
    /// </summary>
    public static string? Badge(int unread) =>
        unread <= 0 ? null : unread <= 99 ? unread.ToString(System.Globalization.CultureInfo.InvariantCulture) : "99+";

    /// <summary>
    /// Подпись строки сообщений: число непрочитанного или 'нет'.
    /// </summary>
    public static string MessagesSub(int unread) => unread > 0
        ? L.N("tabview.people.n", unread)
        : L.T("tabview.people.none");

    /// <summary>Счётчик оставшихся сверх полосы, или null, когда всё влезло.</summary>
    public static string? More(int total) => total > MaxAvatars ? "+" + (total - MaxAvatars) : null;

    /// <summary>
    /// Отпечаток подписок: id, признак 'могу видеть' и ник; меняется, когда меняется любое из них.
    /// </summary>
    public static string Signature(IEnumerable<(Guid Id, string Nick, bool VisibleForMe)> subs)
        => string.Join("|", subs.Select(x => x.Id.ToString("N") + ":" + (x.VisibleForMe ? "1" : "0") + ":" + x.Nick));

    /// <summary>
    /// Буквица круга: первая буква ника, или '?', когда ника нет.
    /// </summary>
    public static string Initial(string? nick)
    {
        // Whitespace-only nicks count as missing; only the first UTF-16 char is taken and
        // upper-cased invariantly.
        string n = (nick ?? "").Trim();
        return n.Length == 0 ? "?" : char.ToUpperInvariant(n[0]).ToString();
    }
}
