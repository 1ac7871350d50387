/*
 * Renders journal events as human-readable lines in a chosen language, along with the day headers,
 * timestamps, day summaries and on-air counters around them. Line is the main entry point: it
 * switches on the kind string and hands the raw nick, second nick, number and text fields to a
 * per-kind helper, and routes clan kinds to ClanLine by their prefix. Localised wording comes from
 * ILangText keys through T, F and N, and the Russian book is used when no language is passed.
 * Numbers use the language's NumberCulture when it has one, and otherwise fall back to DragText or
 * WalletRules helpers or the current culture. No state is kept between calls.
 */
namespace EucAppProject.Shared;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// JournalText: turns one journal event (kind, nicks, number, text) into a line for a person; the rules live in one place.
/// </summary>
public static class JournalTextRule
{
    /// <summary>
    /// Each public method that takes a language resolves it here first, so callers may leave tx
    /// out.
    /// </summary>
    private static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;    // tx==null -> Russian texts

    // Event kinds as written into the journal.
    public const string KindCapture = "capture";
    public const string KindHuntCaught = "hunt_caught";
    public const string KindHuntEscaped = "hunt_escaped";
    public const string KindCommunity = "community";
    public const string KindNewbie = "newbie";
    public const string KindLiveStart = "live_start";
    public const string KindLiveEnd = "live_end";
    public const string KindMapPoint = "map_point";
    public const string KindMapTrack = "map_track";
    public const string KindWheelModel = "wheel_model";
    public const string KindTopic = "topic";
    public const string KindDragFirst = "drag_first";
    public const string KindDragPb = "drag_pb";
    public const string KindDragTop = "drag_top";
    public const string KindNews = "news";
    public const string KindMsgGeo = "msg_geo";
    public const string KindMsgWheel = "msg_wheel";
    public const string KindMsgSupport = "msg_support";
    public const string KindModPoint = "mod_point";
    public const string KindModTrack = "mod_track";
    public const string KindModHidden = "mod_hidden";
    public const string KindAppUpdate = "app_update";
    public const string KindArtSpawn = "art_spawn";
    public const string KindArtFound = "art_found";
    public const string KindCoinBuy = "coin_buy";
    public const string KindCoinGift = "coin_gift";
    public const string KindSkillUp = "skill_up";
    // Common prefix of the clan kinds; any kind with this prefix is rendered by ClanLine.
    public const string ClanPrefix = "clan_";
    public const string KindClanCreated = "clan_created";
    public const string KindClanJoined = "clan_joined";
    public const string KindClanLeft = "clan_left";
    public const string KindClanKicked = "clan_kicked";
    public const string KindClanLeader = "clan_leader";
    public const string KindClanRenamed = "clan_renamed";
    public const string KindClanColor = "clan_color";
    public const string KindClanEmblem = "clan_emblem";
    public const string KindClanDissolved = "clan_dissolved";
    // Marker for an unknown previous version; clan text parts are joined with a control character.
    public const string UnknownPrevious = "?";
    /// <summary>
    /// SkillLine also splits its info text on this same character, so a part that contains it as
    /// data would be cut in two.
    /// </summary>
    public const char ClanSep = '\u001F';

    /// <summary>
    /// Compared with the whole info part of a clan_emblem event after ClanParts has trimmed it; any
    /// other info, including an empty one, gives the emblem-changed line.
    /// </summary>
    private const string EmblemOffInfo = "колесо"; // info value that means the emblem was switched off

    /// <summary>
    /// Languages without their own culture format areas with the machine's current culture.
    /// </summary>
    private static IFormatProvider NumCulture(ILangText t) => t.NumberCulture ?? CultureInfo.CurrentCulture;

    // Fixed number of decimals (seconds); without a language culture falls back to DragText.Num.
    private static string Dec(ILangText t, double v, int digits) =>
        t.NumberCulture is null
            ? DragText.Num(v, digits)
            : double.IsNaN(v) || double.IsInfinity(v)
                ? "—"
                : Math.Round(v, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, t.NumberCulture);

    // The sum is in cents; whole amounts use the plural form, fractional ones the "frac" text.
    private static string Coins(ILangText t, long cents)
    {
        // Math.Abs(long.MinValue) throws OverflowException, so this single value is treated as
        // zero before any Abs call below.
        if (cents == long.MinValue) cents = 0;
        // With a culture the amount is built by hand: the sign, then whole coins grouped with
        // "#,0", then the separator and two cent digits only when cents remain; 123456 cents gives
        // 1,234.56 in an English-style culture, and -5 cents gives -0.05.
        var rub = t.NumberCulture is null
            ? WalletRules.Amount(cents)
            : ((cents < 0 ? t.NumberCulture.NumberFormat.NegativeSign : "")
               + (Math.Abs(cents) / 100).ToString("#,0", t.NumberCulture)
               + (Math.Abs(cents) % 100 == 0 ? "" : t.NumberCulture.NumberFormat.NumberDecimalSeparator + (Math.Abs(cents) % 100).ToString("00", CultureInfo.InvariantCulture)));
        // The C# remainder keeps the sign, so -150 % 100 is -50 and negative fractional sums also
        // take the frac text; 300 cents goes to the plural form with count 3.
        return cents % 100 == 0 ? t.N("wallet.coins.amount.n", cents / 100, rub) : t.F("wallet.coins_frac", rub);
    }

    // Joins parts with the language's list separator.
    private static string List(ILangText t, IEnumerable<string> parts) => string.Join(t.T("common.list_sep"), parts);

    // "?" => unknown previous version; empty or equal previous => same; otherwise "from".
    public static string AppUpdateLine(string version, string previous, ILangText? tx = null)
    {
        var t = Tx(tx);
        // Both values are trimmed before they are compared, so " a " against "a" counts as the
        // same version; null becomes empty.
        var v = (version ?? "").Trim();
        var p = (previous ?? "").Trim();
        // The unknown marker is checked first, so a previous value of "?" never reaches the from
        // branch, even though it differs from the version.
        return p == UnknownPrevious ? t.F("journal.app_update.unknown", v)
            : p.Length > 0 && p != v ? t.F("journal.app_update.from", v, p)
            : t.F("journal.app_update.same", v);
    }

    /// <summary>
    /// Each kind gives the shared fields its own meaning: num is an area in m², a chase time in
    /// seconds, a role, minutes, a stone count, a coin sum or skill points, and nick2 may be a
    /// second rider, a moderation status or the previous app version. Kinds not in the switch fall
    /// through to the clan check below.
    /// </summary>
    public static string Line(string kind, string nick, string nick2, double num, string text, string? preview = null, ILangText? tx = null)
    {
        var t = Tx(tx);
        var who = Who(nick, t);
        var hasText = !string.IsNullOrWhiteSpace(text);
        // A blank text becomes null, which picks the unnamed key variant in the branches below;
        // otherwise the trimmed text is the name shown.
        var body = hasText ? text!.Trim() : null;
        switch (kind)
        {
            case KindCapture:
                return t.F("journal.capture", who, Area(num, t));
            case KindHuntCaught:
                var catchTime = Chase(num, t); // num>0 — chase time in seconds
                // Chase returns null under one second or for NaN, which selects the key without a
                // time.
                return catchTime is null ? t.F("journal.hunt_caught", who, Who(nick2, t)) : t.F("journal.hunt_caught.time", who, Who(nick2, t), catchTime);
            case KindHuntEscaped:
                var escapeTime = Chase(num, t);
                return escapeTime is null ? t.F("journal.hunt_escaped", who, Who(nick2, t)) : t.F("journal.hunt_escaped.time", who, Who(nick2, t), escapeTime);
            case KindCommunity:
                return body is null ? t.F("journal.community", who) : t.F("journal.community.named", who, body);
            case KindNewbie:
                return t.F("journal.newbie", who);
            case KindLiveStart:
                // Live start carries the role in num, while live end carries it in text; num 2
                // gives the key journal.live_start.hunter.
                return t.F("journal.live_start" + RoleKey((int)num), who);
            case KindLiveEnd:
                // num = duration in minutes, text = role (0/1/2).
                var endMin = Minutes(num, t);
                var role = RoleOf(text);
                // Example: num 80 and text "1" give the key journal.live_end.fox.time, with the
                // hour-and-minute text from Minutes.
                return endMin is null ? t.F("journal.live_end" + RoleKey(role), who) : t.F("journal.live_end" + RoleKey(role) + ".time", who, endMin);
            case KindMapPoint:
                return body is null ? t.F("journal.map_point", who) : t.F("journal.map_point.named", who, body);
            case KindMapTrack:
                return body is null ? t.F("journal.map_track", who) : t.F("journal.map_track.named", who, body);
            case KindWheelModel:
                // No nick: a model added to the catalogue.
                return body is null ? t.T("journal.wheel_model") : t.F("journal.wheel_model.named", body);
            case KindTopic:
                return body is null ? t.F("journal.topic", who) : t.F("journal.topic.named", who, body);
            case KindDragFirst:
                return t.F("journal.drag_first", who, DragLine(num, text, t));
            case KindDragPb:
                return t.F("journal.drag_pb", who, DragLine(num, text, t));
            case KindDragTop:
                return t.F("journal.drag_top", who, DragLine(num, text, t));
            case KindNews:
                // For news the nick field holds the line itself; the generic news text appears
                // only when it is blank.
                return string.IsNullOrWhiteSpace(nick) ? t.T("journal.news") : nick.Trim();
            case KindMsgGeo:
            case KindMsgWheel:
            case KindMsgSupport:
                return MessageLine(kind, nick, text, preview, t);
            case KindModPoint:
                // Both keys receive the same three arguments, so the unnamed form gets an empty
                // string in the second slot; points pass true and take the feminine status forms,
                // tracks the masculine ones.
                return t.F(body is null ? "journal.mod_point" : "journal.mod_point.named", who, body ?? "", ModStatus(nick2, true, t));
            case KindModTrack:
                return t.F(body is null ? "journal.mod_track" : "journal.mod_track.named", who, body ?? "", ModStatus(nick2, false, t));
            case KindModHidden:
                // The key is built from parts: nick2 "manual_review" with a place gives
                // journal.mod_hidden.manual.where, and any other nick2 without a place gives
                // journal.mod_hidden.filter.
                return t.F("journal.mod_hidden." + (nick2 == "manual_review" ? "manual" : "filter") + (body is null ? "" : ".where"), who, body ?? "");
            case KindAppUpdate:
                // For this kind, text holds the new version and nick2 the previous one.
                return AppUpdateLine(text!, nick2, t);
            case KindArtSpawn:
                // num is rounded to the total number of stones spawned, and text carries the
                // per-level summary.
                return SpawnLine((int)Math.Round(num), text, t);
            case KindArtFound:
                // A missing finder reads as the someone text rather than the generic rider text
                // that Who would give.
                return t.F("journal.art_found", string.IsNullOrWhiteSpace(nick) ? t.T("journal.someone") : who, t.T("stone." + ArtLevel(text) + ".acc"), (int)Math.Round(num));
            case KindCoinBuy:
                // num is in whole coins and is converted to cents with rounding, so 12.5 becomes
                // 1250 cents, which Coins renders with the fractional text.
                return t.F("journal.coin_buy", who, ItemLine(text, t), Coins(t, (long)Math.Round(num * 100)));
            case KindCoinGift:
                return t.F("journal.coin_gift", who, Who(nick2, t), t.T("stone." + ArtLevel(text) + ".name"), Coins(t, (long)Math.Round(num * 100)));
            case KindSkillUp:
                return SkillLine(who, num, text, t);
        }
        // Clan kinds are rendered by ClanLine; any other unknown kind shows just the nick.
        if (kind.StartsWith(ClanPrefix, StringComparison.Ordinal))
            return ClanLine(kind, nick, text, t);
        // An unrecognised kind without the clan prefix shows the nick, or the rider text when the
        // nick is blank.
        return who;
    }

    /// <summary>
    /// Metric areas switch to km² at 100 000 m² (0.1 km²): 250 000 m² gives 0.25 km² and 35 000 m²
    /// gives 3.5 ha. Imperial areas switch to square miles at one square mile and otherwise show
    /// acres.
    /// </summary>
    private static string Area(double m2, ILangText t)
    {
        var c = NumCulture(t);
        if (t.Units == UnitSystem.Imperial)
            return m2 >= UnitsRule.M2PerSqMile ? t.F("journal.area.mi2", (m2 / UnitsRule.M2PerSqMile).ToString("0.##", c))
                                          : t.F("journal.area.acre", (m2 / UnitsRule.M2PerAcre).ToString("0.#", c));
        return m2 >= 100_000 ? t.F("journal.area.km2", (m2 / 1_000_000).ToString("0.##", c)) : t.F("journal.area.ha", (m2 / 10_000).ToString("0.#", c));
    }

    // Short area for the day summary ("1.3 km²" / "17 ha" / "320 acre").
    private static string AreaShort(double m2, ILangText t)
    {
        var c = NumCulture(t);
        if (t.Units == UnitSystem.Imperial)
            return m2 >= UnitsRule.M2PerSqMile ? t.F("journal.area_short.mi2", (m2 / UnitsRule.M2PerSqMile).ToString("0.##", c))
                                          : t.F("journal.area_short.acre", (m2 / UnitsRule.M2PerAcre).ToString("0.#", c));
        // Uses the same thresholds and number formats as Area, only with the short keys, so the
        // two methods stay in step only if both are edited.
        return m2 >= 100_000 ? t.F("journal.area_short.km2", (m2 / 1_000_000).ToString("0.##", c)) : t.F("journal.area_short.ha", (m2 / 10_000).ToString("0.#", c));
    }

    // Price list item of a wallet operation; clan_create/clan_rename also show the value after ':'.
    public static string ItemLine(string? item, ILangText? tx = null)
    {
        var t = Tx(tx);
        // The label comes from the key that WalletRules.ItemKey extracts; a key absent from
        // PriceList is shown with the unknown item text.
        var key = WalletRules.ItemKey(item);
        // Everything after the first ':' is the value, so "clan_rename:ABC" gives "ABC", and a
        // value may itself contain ':'.
        var val = item is not null && item.IndexOf(':') >= 0 ? item[(item.IndexOf(':') + 1)..].Trim() : "";
        var label = WalletRules.PriceList.Any(p => p.Item1 == key) ? t.T("wallet.item." + key) : t.T("wallet.item.unknown");
        // Only the two clan items append the value, and only when it is not empty; other items
        // drop it.
        return (key is "clan_create" or "clan_rename") && val.Length > 0 ? label + " [" + val + "]" : label;
    }

    // Clan event text: "tag SEP display SEP info..."; missing parts are empty.
    public static (string tag, string display, string info) ClanParts(string? text)
    {
        // Split always yields at least one element, so text without a separator becomes the tag
        // alone. Parts after the second separator are joined with spaces: tag, name, a and b
        // separated by ClanSep give the info "a b".
        var parts = (text ?? "").Split(ClanSep);
        return (parts.Length > 0 ? parts[0].Trim() : "",
                parts.Length > 1 ? parts[1].Trim() : "",
                parts.Length > 2 ? string.Join(" ", parts.Skip(2)).Trim() : "");
    }

    /// <summary>
    /// Takes the same nick and ClanSep-joined text that Line receives for clan kinds.
    /// </summary>
    public static string ClanLine(string kind, string nick, string? text, ILangText? tx = null)
    {
        var t = Tx(tx);
        var (tag, display, info) = ClanParts(text);
        var who = Who(nick, t);
        // A blank tag replaces both the bracketed tag and the display name with the no-name text.
        var tagged = tag.Length > 0 ? "[" + tag + "]" : t.T("journal.clan.noname");
        var name = tag.Length > 0 ? ClanRules.Display(tag, display) : t.T("journal.clan.noname");
        // Created and dissolved show the display name; membership, leader, colour and emblem
        // events show the bracketed tag. For renamed, an info containing the arrow is cut after
        // its first ':', and with no ':' IndexOf gives -1, so the whole info is shown.
        return kind switch
        {
            KindClanCreated => t.F("journal.clan.created", who, name),
            KindClanJoined => t.F("journal.clan.joined", who, tagged),
            KindClanLeft => t.F("journal.clan.left", who, tagged),
            KindClanKicked => t.F("journal.clan.kicked", who, tagged),
            KindClanLeader => t.F("journal.clan.leader", who, tagged),
            KindClanRenamed => t.F("journal.clan.renamed",
                info.Contains('→') ? info[(info.IndexOf(':') + 1)..].Trim() : name),
            KindClanColor => t.F("journal.clan.color", tagged),
            KindClanEmblem => info == EmblemOffInfo ? t.F("journal.clan.emblem_off", tagged) : t.F("journal.clan.emblem", tagged),
            KindClanDissolved => t.F("journal.clan.dissolved", name),
            _ => t.F("journal.clan.other", tagged),
        };
    }

    // Stone level 1..10 from the text; anything else => 1.
    public static int ArtLevel(string? text)
    {
        // Non-numbers, 0 and values above ArtifactRules.MaxLevel all map to level 1, so the stone
        // keys built from the result use a level within the checked range.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lv) && lv >= 1 && lv <= ArtifactRules.MaxLevel ? lv : 1;
    }

    // Spawn summary as a list of stones ("2 stones, ..."), or just the total when the summary is empty.
    private static string SpawnLine(int total, string? summary, ILangText t)
    {
        // A stone with a count of 1 is named on its own; larger counts use the plural count text
        // for its level.
        var parts = ArtifactRules.ParseSummary(summary).Select(x =>
            x.Count == 1 ? t.T("stone." + x.Level + ".name") : t.N("stone." + x.Level + ".count.n", x.Count)).ToList();
        // When ParseSummary yields nothing, only the total is shown, with the plural form chosen
        // by the total.
        return parts.Count != 0 ? t.N("journal.art_spawn.list.n", total, List(t, parts)) : t.N("journal.art_spawn.n", total);
    }

    /// <summary>
    /// Points come from num, rounded; the info text decides between the rank-up, growth and plain
    /// current-points wordings, and any listed top skills are appended.
    /// </summary>
    private static string SkillLine(string who, double num, string? info, ILangText t)
    {
        var inv = CultureInfo.InvariantCulture;
        var parts = (info ?? "").Split(ClanSep); // oldPoints SEP newLevel SEP levelUp SEP skillId:level,... SEP monthFlag
        // Old points that are missing or cannot be parsed become null, which rules out the growth
        // wording.
        int? oldPoints = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, inv, out var o) ? o : null;
        // Without a level in info, the level is derived from the rounded points through
        // SkillRules.Level.
        var newLevel = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, inv, out var r) ? r : SkillRules.Level((int)Math.Round(num));
        // Only the exact strings "1" and "m" switch on the rank-up and monthly wording.
        var isLevelUp = parts.Length > 2 && parts[2] == "1";
        var isMonthly = parts.Length > 4 && parts[4] == "m";
        var tops = new List<string>();
        if (parts.Length > 3)
            foreach (var pair in parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Pairs are skipped silently when the skill id is outside 0..Criteria-1, the level
                // is zero or less, or the pair does not hold exactly one ':'.
                var kv = pair.Split(':');                              // skillId:level
                if (kv.Length == 2 && int.TryParse(kv[0], NumberStyles.Integer, inv, out var k)
                    && k >= 0 && k < SkillRules.Criteria
                    && int.TryParse(kv[1], NumberStyles.Integer, inv, out var l) && l > 0)
                    tops.Add(t.F("journal.skill.top", t.T("skill.crit_low." + k), l.ToString(inv)));
            }
        // A rank line shows the level name only for newLevel 0..4; any other level leaves that slot
        // empty but still shows the points.
        var body = isLevelUp ? t.F("journal.skill.level", who, newLevel is >= 0 and < SkillRules.Levels ? t.T("skill.level." + newLevel) : "", (int)Math.Round(num))
            : oldPoints is { } origin && origin < (int)Math.Round(num) ? t.F(isMonthly ? "journal.skill.from_month" : "journal.skill.from", who, origin, (int)Math.Round(num))
            : t.F("journal.skill.now", who, (int)Math.Round(num));
        // Rank-up is checked first and wins over growth. Example: info with old points 40 and a
        // level-up flag of "0", with num 55, gives the from wording 40 to 55; with num 40 or less
        // the now wording is used, since growth needs strictly more points.
        return tops.Count > 0 ? t.F("journal.skill.with_tops", body, List(t, tops)) : body;
    }

    /// <summary>
    /// community is the place name and preview the message snippet; the support kind ignores the
    /// place when choosing the key but still passes it as an argument.
    /// </summary>
    public static string MessageLine(string kind, string nick, string? community, string? preview, ILangText? tx = null)
    {
        var t = Tx(tx);
        var who = Who(nick, t);
        var snippet = (preview ?? "").Trim();
        var where = string.IsNullOrWhiteSpace(community) ? null : community!.Trim();
        // Key example: msg_geo with a place and a snippet gives journal.msg.text.where; without a
        // place it gives journal.msg.text.
        var suffix = kind == KindMsgSupport ? ".support" : where is null ? "" : ".where";
        return snippet.Length == 0 ? t.F("journal.msg.wrote" + suffix, who, where ?? "")
                                   : t.F("journal.msg.text" + suffix, who, where ?? "", snippet);
    }

    public static string Preview(string? text, int max = TextPreview.Max) => TextPreview.Of(text, max);

    // Moderation status: "approved"/"rejected" in the gender of the object, anything else pending.
    private static string ModStatus(string? status, bool female, ILangText t) => status switch
    {
        "approved" => t.T(female ? "journal.mod.approved_f" : "journal.mod.approved_m"),
        "rejected" => t.T(female ? "journal.mod.rejected_f" : "journal.mod.rejected_m"),
        _ => t.T("journal.mod.pending"),
    };

    // Drag line from "discipline|name|model": discipline, time when known, wheel in brackets.
    public static string DragLine(double sec, string? text, ILangText? tx = null)
    {
        var t = Tx(tx);
        // The parts are discipline, name and model; the wheel is shown only when all three are
        // present, with each cleaned to DragRules.MaxNameLen.
        var parts = (text ?? "").Split('|');
        // An unknown or missing discipline gives the generic run text, and distance disciplines
        // show the target floored to whole units, so 201.2 shows 201.
        var discipline = DragDisciplines.Find(parts.Length != 0 ? parts[0] : null);
        var what = discipline is null ? t.T("journal.drag.run")
            : discipline.Kind == DragKind.Speed ? t.F("journal.drag.speed", discipline.Short)
            : t.F("journal.drag.dist", ((int)Math.Floor(discipline.Target)).ToString(CultureInfo.InvariantCulture));
        var wheel = parts.Length >= 3 ? DragServerRules.WheelTitle(DragRules.Clean(parts[1], DragRules.MaxNameLen), DragRules.Clean(parts[2], DragRules.MaxNameLen)) : "";
        // Zero, negative or NaN seconds leave the time out; otherwise the time gets two decimals,
        // so 7.125 s becomes 7.13 when the language has a culture, since halves round away from
        // zero.
        var line = sec > 0 && !double.IsNaN(sec) ? t.F("journal.drag.time", what, Dec(t, sec, 2)) : what;
        return wheel.Length > 0 ? line + " (" + wheel + ")" : line;
    }

    // Role suffix of a text key: 1 = fox, 2 = hunter, otherwise none.
    private static string RoleKey(int role) => role == 1 ? ".fox" : role == 2 ? ".hunter" : "";
    // Role shown after a name: " fox"/" hunter".
    public static string RoleTail(int role, ILangText? tx = null) => role == 1 ? " " + Tx(tx).T("journal.role.fox") : role == 2 ? " " + Tx(tx).T("journal.role.hunter") : "";
    /// <summary>
    /// Parsed with the current culture; anything that cannot be parsed is role 0, which gives no
    /// role suffix.
    /// </summary>
    private static int RoleOf(string? text) => int.TryParse(text, out var r) ? r : 0;

    // "45 min" / "1 h 20 min"; under one minute => null.
    private static string? Minutes(double minutes, ILangText t)
    {
        // Rounded to whole minutes first: 0.4 gives null, 80 gives 1 h 20 min, and 120 gives just
        // 2 h.
        var min = (int)Math.Round(minutes);
        if (min < 1) return null;
        if (min < 60) return t.N("journal.dur.min.n", min);
        var h = min / 60;
        var m = min % 60;
        var hours = t.N("journal.dur.hour.n", h);
        return m > 0 ? t.F("journal.dur.hour_min", hours, t.N("journal.dur.min.n", m)) : hours;
    }

    /// <summary>
    /// Blank nicks fall back to the generic rider text so that no line starts empty.
    /// </summary>
    private static string Who(string? nick, ILangText t) => !string.IsNullOrWhiteSpace(nick) ? nick!.Trim() : t.T("journal.rider");

    // Chase time: seconds under 90 sec, otherwise rounded minutes.
    private static string? Chase(double seconds, ILangText t)
    {
        if (seconds < 1.0 || double.IsNaN(seconds)) return null;                         // time not given
        // Under 90 s the seconds are truncated, so 89.9 shows 89.
        if (seconds < 90) return t.N("journal.dur.sec_acc.n", (int)seconds);
        // From 90 s the minutes are rounded half to even, so 150 s shows 2 min and 210 s shows 4
        // min.
        var min = (int)Math.Round(seconds / 60.0);
        return t.N("journal.dur.min_acc.n", min);
    }

    // Map zoom by captured area: the smaller the area, the bigger the zoom (13..17).
    public static double MapZoomFor(double m2) => m2 < 0.01e6 ? 17 : m2 < 0.1e6 ? 16 : m2 < 1e6 ? 15 : m2 < 10e6 ? 14 : 13;

    /// <summary>
    /// Invariant culture with HH gives a 24-hour clock whatever the language.
    /// </summary>
    public static string TimeOf(DateTime atLocal) => atLocal.ToString("HH:mm", CultureInfo.InvariantCulture);

    // Day section title: today / yesterday / weekday with date, with the year when it is not the current one.
    public static string DayTitle(DateTime dayLocal, DateTime nowLocal, ILangText? tx = null)
    {
        var t = Tx(tx);
        var inv = CultureInfo.InvariantCulture;
        // Only calendar dates are compared, so any time on the same date counts as today.
        var d = dayLocal.Date;
        if (d == nowLocal.Date) return t.T("journal.day.today");
        if (d == nowLocal.Date.AddDays(-1)) return t.T("journal.day.yesterday");
        // Weekday keys follow DayOfWeek numbering, 0 for Sunday through 6 for Saturday, and month
        // keys in the month_gen set run 1..12.
        var dow = t.T("date.weekday." + (int)d.DayOfWeek);
        var month = t.T("date.month_gen." + d.Month);
        // A day in the previous calendar year shows its year even if it was only a few days ago.
        return d.Year != nowLocal.Year
            ? t.F("journal.day.other_year", dow, d.Day.ToString(inv), month, d.Year.ToString(inv))
            : t.F("journal.day.this_year", dow, d.Day.ToString(inv), month);
    }

    // "12:30" today, journal.when.yesterday for yesterday, otherwise the journal.when.date_fmt format.
    public static string When(DateTime atLocal, DateTime nowLocal, ILangText? tx = null)
    {
        var inv = CultureInfo.InvariantCulture;
        // Today returns before the language is resolved, since the plain time needs no dictionary.
        if (atLocal.Date == nowLocal.Date) return atLocal.ToString("HH:mm", inv);
        var t = Tx(tx);
        // Yesterday wraps the time in the language text; older times use the dictionary pattern
        // with the language culture, or the invariant culture when there is none.
        if (atLocal.Date == nowLocal.Date.AddDays(-1)) return t.F("journal.when.yesterday", atLocal.ToString("HH:mm", inv));
        // An invalid format in the dictionary falls back to a fixed one.
        try { return atLocal.ToString(t.T("journal.when.date_fmt"), t.NumberCulture ?? inv); }
        catch (FormatException) { return atLocal.ToString("dd.MM HH:mm", inv); }
    }

    // Day summary: "3 messages in 3 communities; 5 captures (3.2 km²); 1 newcomer".
    public static string Summary(int messages, int communities, int captures, double capturedM2, int hunts, int newbies,
                                 int broadcasts = 0, int liveMinutes = 0, ILangText? tx = null)
    {
        // Parts are added in a fixed order (messages, captures, hunts, broadcasts, newbies), each
        // only when its count is positive; with none, the quiet-day text is returned.
        var t = Tx(tx);
        var left = new List<string>(4);
        if (messages > 0)
            left.Add(t.F("journal.sum.messages", t.N("journal.sum.msgs.n", messages), t.N("journal.sum.in_comm.n", communities)));
        if (captures > 0)
            left.Add(t.N("journal.sum.captures.n", captures, AreaShort(capturedM2, t)));
        if (hunts > 0) left.Add(t.N("journal.sum.hunts.n", hunts));
        if (broadcasts > 0)          // with the broadcast duration when known
        {
            var live = t.N("journal.sum.live.n", broadcasts);
            // From 60 minutes up, whole hours replace minutes through integer division, so 150
            // minutes shows 2 hours; 1..59 shows minutes, and 0 or less shows no time.
            var time = liveMinutes >= 60 ? t.N("journal.dur.hour_acc.n", liveMinutes / 60) : liveMinutes > 0 ? t.N("journal.dur.min_acc.n", liveMinutes) : null;
            left.Add(time is null ? live : t.F("journal.sum.live_for", live, time));
        }
        if (newbies > 0) left.Add(t.N("journal.sum.newbies.n", newbies));
        return left.Count != 0 ? t.F("journal.sum.day", List(t, left)) : t.T("journal.sum.quiet");
    }

    // Riders on air, with the number of foxes when there are any; no riders => empty.
    public static string OnAir(int riders, int foxes, ILangText? tx = null)
    {
        // Checked before the language lookup: zero or negative riders give an empty string, and
        // foxes are shown only when their count is positive.
        if (riders <= 0) return "";
        var t = Tx(tx);
        var line = t.N("journal.onair.n", riders);
        return foxes <= 0 ? line : t.F("journal.onair.foxes", line, t.N("journal.foxes.n", foxes));
    }

    /// <summary>
    /// Delegates the choice between the one, few and many forms for n to TextPreview.Word.
    /// </summary>
    public static string Word(int n, string one, string few, string many) => TextPreview.Word(n, one, few, many);
}
