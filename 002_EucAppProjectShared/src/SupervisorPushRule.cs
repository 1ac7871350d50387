/*
 * Builds supervisor push notifications. The type constants name six notification kinds. IsOurs and
 * NotifySlot recognise those kinds, and Tag derives a tag string from a kind. Each builder returns
 * a Russian (Title, Body) pair. Free text is shortened with TextPreview, and Who and Quoted supply
 * fallbacks when a nickname or title is blank.
 */
namespace EucAppProject.Shared;

public static class SupervisorPushRule
{
    public const string TypeSupport = "support_msg";
    public const string TypeRequest = "mod_request";
    public const string TypeHidden = "mod_hidden";
    public const string TypeDecision = "mod_decision";
    public const string TypeWallet = "wallet";
    public const string TypeClan = "clan";

    public const string NoPrefsTableText =
        "Все три вида включены. Выключить их можно будет после обновления базы на сервере (миграция 127).";

    public const string ItemPoint = "point";
    public const string ItemTrack = "track";
    public const string ItemLook = "look";
    public const string ItemClan = "clan";

    public const string KeyTitle = "sup_title";
    public const string KeyBody = "sup_body";

    /// <summary>
    /// The comparison is exact and case-sensitive, so only the six constants match and "Wallet"
    /// returns false.
    /// </summary>
    public static bool IsOurs(string type) =>
        type == TypeSupport || type == TypeRequest || type == TypeHidden || type == TypeDecision
        || type == TypeWallet || type == TypeClan;

    /// <summary>Номер вида уведомления. 0 — такого вида нет.</summary>
    public static int NotifySlot(string type) => type switch
    {
        TypeSupport => 1,
        TypeRequest => 2,
        TypeHidden => 3,
        TypeDecision => 4,
        TypeWallet => 5,
        TypeClan => 6,
        _ => 0,
    };

    public const string FilterViolation = "violation";
    public const string FilterManual = "manual";

    /// <summary>
    /// Only a true flag gives "manual". Otherwise the result is "violation".
    /// </summary>
    public static string ModFilter(bool manual) => manual ? FilterManual : FilterViolation;

    /// <summary>
    /// Only the exact status "manual_review" gives "manual". Null and any other status fall back to
    /// "violation".
    /// </summary>
    public static string ModFilterForStatus(string? modStatus) =>
        ModFilter(modStatus == "manual_review");

    /// <summary>
    /// Anything except exactly "manual", null included, maps to "violation".
    /// </summary>
    public static string ModFilterOf(string? item) => item == FilterManual ? FilterManual : FilterViolation;

    /// <summary>
    /// Tag("wallet") gives "euc_wallet" and Tag("clan", "42") gives "euc_clan_42". A null or empty
    /// key adds no underscore.
    /// </summary>
    public static string Tag(string type, string? key = null) =>
        "euc_" + type + (string.IsNullOrEmpty(key) ? "" : "_" + key);

    public static (string Title, string Body) Support(string nick, string? text)
    {
        // The text is whitespace-collapsed and cut to 90 characters. If nothing remains, a fixed
        // "new message" body is used instead.
        var t = TextPreview.Of(text);
        return ($"Техподдержка: {Who(nick)}", t.Length > 0 ? t : "новое сообщение");
    }

    /// <summary>
    /// Any item other than ItemTrack is worded as a point.
    /// </summary>
    public static (string Title, string Body) Request(string item, string nick, string? title) =>
        ("Заявка на модерацию",
            $"{Who(nick)}{(item == ItemTrack ? " прислал маршрут" : " прислал точку")}{Quoted(title)} на общую карту");

    public static (string Title, string Body) Hidden(int count, string nick, string? community, bool manual = false)
    {
        var where = string.IsNullOrWhiteSpace(community) ? "" : $" в «{community.Trim()}»";
        // Counts of 1, 0 and negative numbers all get the single-message wording.
        if (count <= 1)
            return (manual ? "Сообщение на ручную проверку" : "Фильтр скрыл сообщение", $"{Who(nick)}{where} — ждёт решения");
        // Word picks the plural form by the count: 3 gives "3 сообщения", 5 gives "5 сообщений",
        // and 21 gives "21 сообщение".
        var n = count + " " + TextPreview.Word(count, "сообщение", "сообщения", "сообщений");
        return (manual ? $"{n} на ручную проверку" : $"Фильтр скрыл {n}", "Ждут решения в «Модерации»");
    }

    public static (string Title, string Body) Decision(string item, bool approved, string? title, string? reason)
    {
        var track = item == ItemTrack;
        var head = approved ? (track ? "Маршрут одобрен" : "Точка одобрена") : (track ? "Маршрут отклонён" : "Точка отклонена");
        var what = string.IsNullOrWhiteSpace(title) ? (track ? "Маршрут" : "Точка") : $"«{title.Trim()}»";
        // A rejection shows only the name, or falls back to the generic noun. A colon and the
        // reason, cut to 140 characters, follow only when a reason is given.
        var body = approved ? $"{what} — теперь на общей карте" : $"{what}" + (string.IsNullOrWhiteSpace(reason) ? "" : $": {TextPreview.Of(reason, 140)}");
        return (head, body);
    }

    /// <summary>
    /// A non-null clanTag switches to clan wording. Any kind other than "icon" is worded as a
    /// colour.
    /// </summary>
    public static (string Title, string Body) LookRequest(string kind, string nick, string? clanTag = null) =>
        ("Заявка на модерацию",
            Who(nick) + (clanTag != null
                ? kind == "icon"
                    ? $" прислал эмблему клана [{clanTag}]"
                    : $" прислал цвет клана [{clanTag}]"
                : kind == "icon"
                    ? " прислал свой значок"
                    : " прислал свой цвет земли"));

    public static (string Title, string Body) LookDecision(
        string kind, bool approved, string? reason, bool asCoins = false, bool charged = true,
        string? clanTag = null, string? paidText = null)
    {
        var thing = clanTag == null
            ? kind == "icon" ? "Свой значок" : "Свой цвет земли"
            : kind == "icon" ? $"Своя эмблема клана [{clanTag}]" : $"Свой цвет клана [{clanTag}]";
        // Feminine endings are used only for a clan icon, to agree with the emblem noun chosen in
        // thing.
        var gender = clanTag != null && kind == "icon";
        var why = string.IsNullOrWhiteSpace(reason) ? "" : ". Причина: " + TextPreview.Of(reason, 140);
        if (approved)
        {
            var paid = clanTag == null
                ? kind == "icon"
                    ? "Он уже на карте. Сменить значок — «Кошелёк» → «Значок на карте»"
                    : "Земля на карте уже нового цвета"
                : kind == "icon" ? "Эмблема уже у клана" : "Земля клана на карте уже нового цвета";
            // When paidText is given, it comes before the standard approval sentence, separated by
            // one space.
            return ($"{thing}{(gender ? " одобрена" : " одобрен")}", string.IsNullOrEmpty(paidText) ? paid : paidText + " " + paid);
        }
        // Снять нечего — значит и возвращать нечего. Обещание «вернулось в кошелёк» тут было бы ложью.
        var refund = !charged ? "Монеты не списаны"
            : asCoins ? "Потраченное вернулось в кошелёк монетами"
            : "Потраченное вернулось в кошелёк";
        return ($"{thing}{(gender ? " не прошла проверку" : " не прошёл проверку")}", refund + why);
    }

    /// <summary>
    /// A blank or null nickname becomes the generic "Райдер". Otherwise it is trimmed.
    /// </summary>
    private static string Who(string? nick) => string.IsNullOrWhiteSpace(nick) ? "Райдер" : nick.Trim();

    private static string Quoted(string? t) => string.IsNullOrWhiteSpace(t) ? "" : $" «{t.Trim()}»";
}
