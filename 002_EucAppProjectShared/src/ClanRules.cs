/*
 * Holds the clan limits, status codes, paid-action codes and the user-facing clan texts, and
 * checks clan names and tags. Status codes are turned into localized strings by Text. Codes it
 * does not know go to WalletRules.ProblemText. Most text helpers take an optional ILangText and
 * fall back to the Russian book through Tx. NameOk and TagOk normalize their input with NormName
 * or NormTag before checking length and characters. NextLeader uses LeaderAway to skip inactive
 * members when it picks a successor. The push tuples, land phrases and look-change messages are
 * fixed Russian strings that take no language object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EucAppProject.Shared;

/// <summary>
/// Клановые правила: алфавит, проверки, точные строки, тексты push'ей.
/// </summary>
public static class ClanRules
{
    /// <summary>
    /// Name length is counted in runes after NormName has collapsed the spaces. Tag length is
    /// counted in UTF-16 chars after NormTag. Text also passes both pairs into the bad_name and
    /// bad_tag messages, so the shown limits always match the checks.
    /// </summary>
    public const int NameMin = 3;
    public const int NameMax = 32;
    public const int TagMin = 3;
    public const int TagMax = 4;

    /// <summary>Сколько дней должно пройти между переименованиями.</summary>
    public const int RenameDays = 7;

    /// <summary>Сколько дней без появления — и участник считается ушедшим
    /// (лидером его уже не выбирают).</summary>
    public const int LeaderAwayDays = 30;

    /// <summary>
    /// Within this class the value only fills the argument of the too_many message. Nothing here
    /// counts requests.
    /// </summary>
    public const int MaxPendingRequests = 5;

    /// <summary>Коды платных действий клана.</summary>
    public const string PCreate = "clan_create";
    public const string PRename = "clan_rename";
    public const string PColor = "clan_color";
    public const string PColorCustom = "clan_color_custom";
    public const string PEmblem = "clan_emblem";
    public const string PEmblemCustom = "clan_emblem_custom";

    /// <summary>
    /// Text switches on these exact strings. A code that is not listed falls through to
    /// WalletRules.ProblemText.
    /// </summary>
    public const string StOk = "ok";
    public const string StOff = "clans_off";
    public const string StNoClan = "no_clan";
    public const string StInClan = "in_clan";
    public const string StNotLeader = "not_leader";
    public const string StNotMember = "not_member";
    public const string StBadName = "bad_name";
    public const string StBadTag = "bad_tag";
    public const string StNameTaken = "name_taken";
    public const string StTagTaken = "tag_taken";
    public const string StWaitRename = "wait_rename";
    public const string StPendingExists = "pending_exists";
    public const string StNoRequest = "no_request";
    public const string StNoUser = "no_user";
    public const string StSelf = "self";
    public const string StLeaderStays = "leader_stays";
    public const string StDissolved = "dissolved";
    public const string StSameName = "same_name";
    public const string StTooMany = "too_many";
    public const string StInvited = "invited";
    public const string StAlreadyMember = "already_member";
    public const string StAlreadyIn = "already_in";
    public const string StOtherLeader = "other_leader";

    // --- Сообщения о смене цвета/эмблемы клана. ---
    public const string ColorDone =
        "Цвет земли клана сменён — на карте он уже новый.";
    /// <summary>
    /// Unlike the status texts, the colour and emblem messages are plain constants with no language
    /// lookup.
    /// </summary>
    public const string ColorSent =
        "Цвет клана отправлен на проверку. Монеты спишутся только после " +
        "одобрения; откажут — ничего не спишется. Пока цвет на проверке, " +
        "у клана прежний.";
    public const string ColorPending =
        "Свой цвет клана ещё на проверке — дождитесь решения или отмените заявку.";
    public const string EmblemDone = "Эмблема клана сменена.";
    public const string EmblemNone = "Эмблема снята — у клана снова колесо.";
    public const string EmblemSame = "Эта эмблема уже у клана.";
    public const string EmblemSent =
        "Эмблема клана отправлена на проверку. Монеты спишутся только после " +
        "одобрения — тогда она сразу появится у клана; откажут — ничего не " +
        "спишется.";
    public const string EmblemPending =
        "Своя эмблема клана ещё на проверке — дождитесь решения или отмените " +
        "заявку.";
    public const string LookCancelled =
        "Заявка отменена. Монеты не списывались.";
    public const string NothingPending = "Заявок на проверке нет.";

    /// <summary>Приложение/фронт не хардкодят тексты, а берут их по коду.</summary>
    private static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;

    /// <summary>
    /// Four codes carry format arguments: bad_name gets NameMin and NameMax, bad_tag gets TagMin
    /// and TagMax, wait_rename gets RenameDays, and too_many gets MaxPendingRequests. Any other
    /// unmatched code, including wallet problem codes, is resolved by WalletRules.ProblemText with
    /// the same language object. Callers can therefore send every status through this one method.
    /// </summary>
    public static string Text(string st, ILangText? tx = null)
    {
        var t = Tx(tx);
        return st switch
        {
            StOk => t.T("clanr.st.ok"),
            StOff => t.T("clanr.st.off"),
            StNoClan => t.T("clanr.st.no_clan"),
            StInClan => t.T("clanr.st.in_clan"),
            StNotLeader => t.T("clanr.st.not_leader"),
            StNotMember => t.T("clanr.st.not_member"),
            StBadName => t.F("clanr.st.bad_name", NameMin, NameMax),
            StBadTag => t.F("clanr.st.bad_tag", TagMin, TagMax),
            StNameTaken => t.T("clanr.st.name_taken"),
            StTagTaken => t.T("clanr.st.tag_taken"),
            StWaitRename => t.F("clanr.st.wait_rename", RenameDays),
            StPendingExists => t.T("clanr.st.pending_exists"),
            StNoRequest => t.T("clanr.st.no_request"),
            StNoUser => t.T("clanr.st.no_user"),
            StSelf => t.T("clanr.st.self"),
            StLeaderStays => t.T("clanr.st.leader_stays"),
            StDissolved => t.T("clanr.st.dissolved"),
            StSameName => t.T("clanr.st.same_name"),
            StTooMany => t.F("clanr.st.too_many", MaxPendingRequests),
            StInvited => t.T("clanr.st.invited"),
            StAlreadyMember => t.T("clanr.st.already_member"),
            StAlreadyIn => t.T("clanr.st.already_in"),
            StOtherLeader => t.T("clanr.st.other_leader"),
            _ => WalletRules.ProblemText(st, t)
        };
    }

    /// <summary>Имя: лишние пробелы схлопываются, регистр не трогается.
    /// Тег: верхний регистр, Ё приводится к Е.</summary>
    public static string NormName(string? s) => Regex.Replace((s ?? "").Trim(), @"\s+", " ");
    /// <summary>
    /// Ё is replaced after upper-casing, so a lowercase ё also ends up as Е. For example, " тёма "
    /// becomes "ТЕМА". The replacement is needed because TagOk's Cyrillic range does not contain Ё.
    /// </summary>
    public static string NormTag(string? s) => (s ?? "").Trim().ToUpperInvariant().Replace('Ё', 'Е');

    /// <summary>
    /// The check is made per UTF-16 char with IndexOf. Any one of these characters anywhere in the
    /// name rejects it.
    /// </summary>
    private const string Forbidden = "<>\"'&\\"; // символы, запрещённые в имени

    public static bool NameOk(string? raw)
    {
        var name = NormName(raw);
        // Runes are counted so that a character outside the Basic Multilingual Plane counts once.
        // "ab😀" is 3 runes even though its Length is 4, so it meets NameMin.
        var count = name.EnumerateRunes().Count();
        if (count is < NameMin or > NameMax) return false;
        // The loop walks UTF-16 chars, so each surrogate half is checked on its own. Its category
        // is Surrogate, not Control or Format, so it passes.
        foreach (var c in name)
        {
            if (char.IsControl(c) || Forbidden.IndexOf(c) >= 0) return false;
            // Невидимые формат-символы (нулевая ширина, BOM, бидирект-метки)
            // сделали бы имя неотличимым от имени другого клана.
            if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
                return false;
        }
        // At least one letter or digit is required. A name like "---" has a valid length and no
        // forbidden characters but still fails here.
        return name.Any(char.IsLetterOrDigit);
    }

    public static bool TagOk(string? raw)
    {
        var tag = NormTag(raw);
        // The length is checked before the character loop, so the range is 3 to 4 chars. A
        // surrogate pair could only count as two chars here, but the loop rejects it anyway.
        if (tag.Length is < TagMin or > TagMax) return false;
        foreach (var c in tag)
        {
            var latin = c is >= 'A' and <= 'Z';
            // The range А..Я covers only the basic uppercase Cyrillic letters. Ё lies outside it,
            // which is why NormTag maps it to Е first. Other Cyrillic letters such as Ї are
            // rejected.
            var cyr = c is >= 'А' and <= 'Я';
            var digit = c is >= '0' and <= '9';
            if (!(latin || cyr || digit)) return false;
        }
        return true; // «все цифры» не запрещается
    }

    /// <summary>Заголовок: тег в квадратных скобках, через пробел имя.</summary>
    public static string Display(string tag, string name) => $"[{tag}] {name}";

    /// <summary>
    /// Null means the clan was never renamed, so renaming is allowed. The boundary is inclusive: a
    /// rename at 12:00 on day 1 allows the next at exactly 12:00 on day 8. The subtraction ignores
    /// DateTime.Kind, so both values must be on the same clock.
    /// </summary>
    public static bool CanRename(DateTime? lastRenameUtc, DateTime nowUtc)
        => lastRenameUtc is null || nowUtc - lastRenameUtc.Value >= TimeSpan.FromDays(RenameDays);

    // --- Тексты ---

    public static string Title(ILangText? tx = null) => Tx(tx).T("clanr.title");
    public static string FailText(ILangText? tx = null) => Tx(tx).T("clanr.fail");
    public static string NeedLogin(ILangText? tx = null) => Tx(tx).T("clanr.need_login");
    public static string Hint(ILangText? tx = null)
        => Tx(tx).F("clanr.hint", LeaderAwayDays);

    /// <summary>Площадь в м² — строкой в км².</summary>
    private static string Km2(double m2, ILangText t)
    {
        // The culture is chosen in order: the book's own NumberCulture, then ru-RU for "ru", then
        // LangRule.CultureFor for any other language.
        var c = t.NumberCulture ?? (t.Lang == "ru"
            ? System.Globalization.CultureInfo.GetCultureInfo("ru-RU")
            : LangRule.CultureFor(t.Lang));
        // At 10 km² and above one decimal is shown, below it two. 12,340,000 m² becomes "12.3" and
        // 2,340,000 m² becomes "2.34" (with a comma under ru-RU). Trailing zeros are dropped, so
        // 1,000,000 m² becomes "1".
        var km = m2 / 1_000_000.0;
        return km.ToString(m2 >= 10_000_000 ? "0.#" : "0.##", c)
               + " " + t.T("unit.km2");
    }

    /// <summary>Предупреждение перед вступлением: что будет с уже набранной землёй.</summary>
    public static string JoinWarning(double myLandM2, string tag, ILangText? tx = null)
    {
        var t = Tx(tx);
        // Anything below 1 m² counts as no land. It selects the message without an area, so the
        // text never reads "0 km²".
        return myLandM2 < 1 ? t.F("clanr.join.none", tag) : t.F("clanr.join.own", tag, Km2(myLandM2, t));
    }
    /// <summary>Кнопка подтверждения вступления/перехода.</summary>
    public static string JoinConfirmButton(ILangText? tx = null) => Tx(tx).T("clanr.join.confirm");

    /// <summary>Перед подтверждением перехода: текст говорит, что будет с
    /// землёй, собранной в старом клане.</summary>
    public static string SwitchWarning(string fromTag, string toTag, double landInFromM2,
        bool invited, ILangText? tx = null)
    {
        var t = Tx(tx);
        // The key is picked from four cases, from the invited flag and whether at least 1 m² of
        // land is held. When there is no land the third argument is an empty string, so every key
        // receives the same number of arguments.
        var key = invited
            ? (landInFromM2 >= 1 ? "clanr.switch.invited_land" : "clanr.switch.invited")
            : (landInFromM2 >= 1 ? "clanr.switch.request_land" : "clanr.switch.request");
        return t.F(key, fromTag, toTag, landInFromM2 >= 1 ? Km2(landInFromM2, t) : "");
    }

    /// <summary>
    /// A null fromTag means the player was in no clan. Otherwise the joined_from text also names
    /// the clan that was left.
    /// </summary>
    public static string JoinedText(string tag, string name, string? fromTag, ILangText? tx = null)
        => fromTag is null
            ? Tx(tx).F("clanr.joined", Display(tag, name))
            : Tx(tx).F("clanr.joined_from", Display(tag, name), fromTag);

    public static string RequestSentText(string tag, string name, string? fromTag, ILangText? tx = null)
        => fromTag is null
            ? Tx(tx).F("clanr.request_sent", Display(tag, name))
            : Tx(tx).F("clanr.request_sent_from", Display(tag, name), fromTag);

    /// <summary>Предупреждения перед уходом, исключением и роспуском.</summary>
    public static string LeaveWarning(string tag, double myPiecesM2, ILangText? tx = null)
    {
        var t = Tx(tx);
        // The same 1 m² threshold as JoinWarning decides between the no-land text and the text
        // with the km² figure.
        return myPiecesM2 < 1 ? t.F("clanr.leave.none", tag) : t.F("clanr.leave.land", tag, Km2(myPiecesM2, t));
    }
    public static string KickWarning(string who, double theirPiecesM2, ILangText? tx = null)
    {
        var t = Tx(tx);
        // The same 1 m² threshold applies here to the kicked member's pieces.
        return theirPiecesM2 < 1 ? t.F("clanr.kick.none", who) : t.F("clanr.kick.pieces", who, Km2(theirPiecesM2, t));
    }
    public static string DissolveWarning(ILangText? tx = null) => Tx(tx).T("clanr.dissolve");

    // --- Своя эмблема ---

    public static bool IsOwnEmblem(string? key) => key != null && key.StartsWith(IconCatalog.OwnPrefix, StringComparison.Ordinal);

    public static string EmblemEditorHint(ILangText? tx = null) => Tx(tx).T("clanr.emblem_editor_hint");

    public static string OwnEmblemLost(ILangText? tx = null) => Tx(tx).T("clanr.own_emblem_lost");

    public static string Renamed(string tag, string name, ILangText? tx = null)
        => Tx(tx).F("clanr.renamed", Display(tag, name));

    // --- Уведомления: заголовок «Клан [ТЕГ]», ник в тексте ---

    public static (string Title, string Body) PushRequest(string nick, string tag)
        => ($"Заявка в клан [{tag}]", $"{Who(nick)} хочет вступить");
    /// <summary>
    /// Like PushRequest above, these tuples are fixed Russian strings with no language parameter.
    /// The invite alone leaves the tag out of the title and shows the full Display header in the
    /// body.
    /// </summary>
    public static (string Title, string Body) PushInvite(string nick, string tag, string name)
        => ("Приглашение в клан", $"{Who(nick)} зовёт вас в {Display(tag, name)}");
    public static (string Title, string Body) PushAccepted(string tag)
        => ($"Вы в клане [{tag}]", "Ваша земля теперь земля клана");
    public static (string Title, string Body) PushJoined(string nick, string tag)
        => ($"Клан [{tag}]", $"{Who(nick)} вступил в клан");
    public static (string Title, string Body) PushDeclined(string tag)
        => ($"Клан [{tag}]", "Заявка отклонена");
    public static (string Title, string Body) PushKicked(string tag)
        => ($"Клан [{tag}]", "Вас исключили из клана. Куски, которые вы захватили сами, вернулись вам");
    public static (string Title, string Body) PushLeader(string tag)
        => ($"Клан [{tag}]", "Теперь вы лидер клана");
    public static (string Title, string Body) PushDissolved(string tag)
        => ($"Клан [{tag}] распущен", "Куски, которые вы захватили, снова ваши");
    /// <summary>
    /// A null, empty or whitespace nick is replaced by a fixed placeholder word. Any other nick is
    /// trimmed.
    /// </summary>
    private static string Who(string? nick) => string.IsNullOrWhiteSpace(nick) ? "Райдер" : nick!.Trim();

    // --- Надписи про свою землю ---

    /// <summary>Подпись владельца куска: клан с тегом, а без тега — ник.</summary>
    public static string OwnerLabel(string? tag, string? name, string? nick)
        => string.IsNullOrEmpty(tag) ? (string.IsNullOrWhiteSpace(nick) ? "Райдер" : nick!) : Display(tag, name ?? "");

    /// <summary>
    /// The clan flag picks between the clan-land and own-land phrasing. LeftLand and BackOnLand
    /// follow the same flag.
    /// </summary>
    public static string LandWord(bool clan) => clan ? "земли клана" : "своей земли";
    public static string LeftLand(bool clan) => clan ? "Выехал с земли клана. Возвращайся, чтобы засчитать"
                                              : "Выехал со своей земли. Возвращайся, чтобы засчитать";
    public static string BackOnLand(bool clan) => clan ? "Вернулся на землю клана, считаю" : "Вернулся на свою землю, считаю";

    /// <summary>Кандидат в лидеры. Новый лидер выбирается среди не ушедших
    /// участников, кроме текущего: больше очков за 30 дней → кто раньше
    /// вступил → меньший Id.</summary>
    public sealed record Candidate(Guid UserId, double Points30, DateTime JoinedAt, DateTime? LastSeenUtc);

    /// <summary>
    /// Members are filtered first: the current leader and anyone LeaderAway reports are dropped.
    /// The rest are sorted by Points30 descending, then by earlier JoinedAt, then by smaller Guid.
    /// For example, if A and B both have 50 points and B joined first, B wins. A null currentLeader
    /// excludes no one, because a Guid never equals null. If no member qualifies, the result is
    /// null.
    /// </summary>
    public static Guid? NextLeader(IEnumerable<Candidate> members, Guid? currentLeader, DateTime nowUtc)
        => members.Where(m => m.UserId != currentLeader && !LeaderAway(m.LastSeenUtc, nowUtc))
            .OrderByDescending(m => m.Points30).ThenBy(m => m.JoinedAt).ThenBy(m => m.UserId)
            .Select(m => (Guid?)m.UserId).FirstOrDefault();

    /// <summary>
    /// A member who has never been seen counts as away. Exactly 30 days since last seen also counts
    /// as away, because of the inclusive &gt;=.
    /// </summary>
    public static bool LeaderAway(DateTime? lastSeenUtc, DateTime nowUtc)
        => lastSeenUtc is null || nowUtc - lastSeenUtc.Value >= TimeSpan.FromDays(LeaderAwayDays);
}
