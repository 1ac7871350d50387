using System.Text;
using System.Globalization;

namespace EucAppProject.Shared;

/// <summary>
/// Общая часть рейтинга умелости. Живёт в Shared, потому что её трогают
/// и телефон (считает, присылает, показывает журнал), и сервер (принимает,
/// проверяет, отдаёт доску и журнал), - и им не разойтись в правилах.
/// Тексты берутся из словаря; без словаря - русский.
/// </summary>
public static class SkillRules
{
    /// <summary>Текущая версия формулы.</summary>
    public const int MethodVersion = 2;

    public const int Criteria = 6;
    public const int MaxPoints = 1000;
    public const int Levels = 5;
    public const int LevelMinRides = 5;
    public const double EmptyScore = 50;

    /// <summary>Окно поездок, дней.</summary>
    public const int WindowDays = 30;
    public const int TopRides = 10;
    public const int RideMinMovingSec = 600;
    public const int RideMinMeters = 2000;
    public const int RideMinCriteria = 3;

    public const int BoardMinRides = 5;
    public const int DistrictMinRiders = 5;
    public const int BoardFreshDays = 30;
    public const int JournalEveryDays = 7;

    public const string ScopeRussia = "ru";
    public const string ScopeRegion = "region";
    public const string ScopeDistrict = "district";
    public const int BoardLimit = 100;
    public const int WheelMaxLen = 40;
    public const char Sep = '\u001F';

    private static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;

    /// <summary>Название критерия k.</summary>
    public static string Name(int k, ILangText? tx = null)
    {
        var lang = Tx(tx);
        return k switch
        {
            0 => lang.T("skillr.name.0"),
            1 => lang.T("skillr.name.1"),
            2 => lang.T("skillr.name.2"),
            3 => lang.T("skillr.name.3"),
            4 => lang.T("skillr.name.4"),
            5 => lang.T("skillr.name.5"),
            _ => "",
        };
    }

    /// <summary>Короткое имя критерия - рядом с цифрой.</summary>
    public static string ShortName(int k, ILangText? tx = null)
    {
        var lang = Tx(tx);
        return k switch
        {
            0 => lang.T("skillr.short.0"),
            1 => lang.T("skillr.short.1"),
            2 => lang.T("skillr.short.2"),
            3 => lang.T("skillr.short.3"),
            4 => lang.T("skillr.short.4"),
            5 => lang.T("skillr.short.5"),
            _ => "",
        };
    }

    /// <summary>Имя критерия в середине фразы.</summary>
    public static string NameLow(int k, ILangText? tx = null)
    {
        var lang = Tx(tx);
        return k switch
        {
            0 => lang.T("skillr.low.0"),
            1 => lang.T("skillr.low.1"),
            2 => lang.T("skillr.low.2"),
            3 => lang.T("skillr.low.3"),
            4 => lang.T("skillr.low.4"),
            5 => lang.T("skillr.low.5"),
            _ => "",
        };
    }

    public static int Level(int points)
    {
        var lvl = 0;
        for (var i = 1; i < LevelFloors.Length; i++)
            if (points >= LevelFloors[i]) lvl = i;
        return lvl;
    }

    /// <summary>Имя уровня.</summary>
    public static string LevelName(int level, ILangText? tx = null)
    {
        var lang = Tx(tx);
        return level switch
        {
            0 => lang.T("skillr.level.0"),
            1 => lang.T("skillr.level.1"),
            2 => lang.T("skillr.level.2"),
            3 => lang.T("skillr.level.3"),
            4 => lang.T("skillr.level.4"),
            _ => "",
        };
    }

    public static int LevelFloor(int level) => LevelFloors[Math.Clamp(level, 0, LevelFloors.Length - 1)];

    public static bool ScopeOk(string? scope)
        => scope is ScopeRussia or ScopeRegion or ScopeDistrict;

    public static string ScopeTitle(string? scope, ILangText? tx = null) => scope switch
    {
        ScopeRegion => Tx(tx).T("skillr.scope.region"),
        ScopeDistrict => Tx(tx).T("skillr.scope.district"),
        _ => Tx(tx).T("skillr.scope.ru"),
    };

    /// <summary>
    /// Проверка присланного: null - всё в порядке, иначе текст причины отказа.
    /// Поездок не больше TopRides: больше формула не берёт.
    /// </summary>
    public static string? Check(SkillUpload? u, ILangText? tx = null)
    {
        var lang = Tx(tx);
        if (u is null) return lang.T("skillr.check.empty");
        if (u.Method != MethodVersion) return lang.T("skillr.check.method");
        if (u.Points is < 0 or > MaxPoints) return lang.T("skillr.check.points");
        // Fewer than BoardMinRides rides are rejected too, so an upload that passes here already
        // meets the board minimum.
        if (u.Rides is < BoardMinRides or > TopRides) return lang.T("skillr.check.rides");
        if (u.Criteria is null || u.Criteria.Length != Criteria) return lang.T("skillr.check.criteria_count");
        var given = 0;
        foreach (var c in u.Criteria)
        {
            // A null criterion means not computed; it is skipped but does not count toward
            // RideMinCriteria.
            if (c is null) continue;
            // Each criterion is limited by BoardLimit (100), the same number as the board size,
            // not by MaxPoints.
            if (c.Value is < 0 or > BoardLimit) return lang.T("skillr.check.crit_range");
            given++;
        }
        if (given < RideMinCriteria) return lang.T("skillr.check.few");
        if (u.Wheel is { Length: > WheelMaxLen }) return lang.T("skillr.check.wheel_long");
        var up = u.Up;
        if (up is not null)
        {
            // The pattern binds as (from is < 0) or (> MaxPoints), so this rejects previous points
            // outside 0..1000.
            if (up.From is { } from && from is < 0 or > MaxPoints) return lang.T("skillr.check.from_points");

            // Без роста очков подъём бывает только с новым уровнем.
            if (up.From is { } prev && prev >= u.Points && !up.NewLevel) return lang.T("skillr.check.no_growth");

            if (up.Top is { } top)
            {
                if (top.Length > 2) return lang.T("skillr.check.top_extra");
                foreach (var t in top)
                    if (t is null || t.K is < 0 or >= Criteria || t.Delta is < 1 or > BoardLimit)
                        return lang.T("skillr.check.top_bad");
                // Only two entries can repeat, since more than two are rejected above.
                if (top.Length == 2 && top[0].K == top[1].K) return lang.T("skillr.check.top_dup");
            }
        }
        return null;
    }

    /// <summary>
    /// Оставляет в названии колеса только буквы, цифры, пробел и «+-.», не
    /// длиннее WheelMaxLen знаков.
    /// </summary>
    public static string CleanWheel(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var b = new StringBuilder();
        foreach (var ch in s.Trim())
        {
            if (char.IsLetterOrDigit(ch) || ch is ' ' or '+' or '-' or '.') b.Append(ch);
            // Only kept characters count toward the limit, so a long string of dropped symbols
            // never cuts the name short.
            if (b.Length >= WheelMaxLen) break;
        }
        // The final trim can leave fewer than WheelMaxLen chars when the cut falls on a space.
        return b.ToString().Trim();
    }

    /// <summary>
    /// Запись для журнала через Sep: прежние очки, уровень, новый ли уровень,
    /// до двух прибавок «критерий:дельта» и метка «за месяц».
    /// </summary>
    public static string JournalInfo(int? from, int level, bool newLevel,
        IReadOnlyList<SkillDelta>? top, bool month = true)
    {
        var ic = CultureInfo.InvariantCulture;
        // Null entries are dropped before taking two, so a null first entry does not use up a
        // slot.
        var parts = top is null ? ""
            : string.Join(",", top
                .Where(t => t is not null)
                .Take(2)
                .Select(t => t.K.ToString(ic) + ":" + t.Delta.ToString(ic)));
        // A missing previous score leaves the first field empty; JournalLine then reads it as
        // unknown.
        return (from is { } v ? v.ToString(ic) : null)
               + Sep + level.ToString(ic)
               + Sep + (newLevel ? "1" : "0")
               + Sep + parts
               + Sep + (month ? "m" : "");
    }

    /// <summary>
    /// Решает, писать ли подъём в журнал, и собирает запись. Не чаще раза в
    /// JournalEveryDays; первая запись - не раньше JournalEveryDays после
    /// присоединения. Пишется только рост очков.
    /// </summary>
    public static string? JournalPlan(SkillUpload up, DateTime? lastAtUtc, int? lastPoints,
        DateTime? joinedAtUtc, DateTime nowUtc)
    {
        if (up.Up is not { } so) return null;
        // Journal entries are at least JournalEveryDays apart: with a seven-day limit, an entry
        // six days after the last is refused.
        if (lastAtUtc is { } at && (nowUtc - at).TotalDays < JournalEveryDays) return null;
        // With no earlier entry, an unknown join time blocks the first entry entirely.
        if (lastAtUtc is null && (joinedAtUtc is not { } joined || (nowUtc - joined).TotalDays < JournalEveryDays)) return null;

        // Недавняя запись - рост считаем от неё; давняя - от присланных прежних очков.
        var fromPlace = lastAtUtc is { } l && (nowUtc - l).TotalDays <= WindowDays
            ? lastPoints
            : so.From ?? lastPoints;
        // Only growth is recorded; equal or lower points, or no baseline, give no entry.
        if (fromPlace is not { } from || up.Points <= from) return null;

        var newLevel = Level(up.Points) > Level(from);
        // "Month" is set only when the sent previous points are below the current ones, and then
        // the range begins from that sent value.
        var month = so.From is { } v && v < up.Points;
        return JournalInfo(month ? so.From : from, Level(up.Points), newLevel, so.Top, month);
    }

    /// <summary>Строчка журнала из записи JournalInfo.</summary>
    public static string JournalLine(string who, double num, string? info, ILangText? tx = null)
    {
        var lang = Tx(tx);
        var ic = CultureInfo.InvariantCulture;
        var n = (int)Math.Round(num);
        var parts = (info ?? "").Split(Sep);
        // The field layout must match JournalInfo: from, level, new level, increases, month.
        int? from = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, ic, out var fr) ? fr : null;
        // A missing or unreadable level falls back to the level for the rounded points.
        var level = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.Integer, ic, out var lv) ? lv : Level(n);
        var newLevel = parts.Length > 2 && parts[2] == "1";
        var wasMonth = parts.Length > 4 && parts[4] == "m";
        var ups = new List<string>();
        if (parts.Length > 3)
            foreach (var p in parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = p.Split(':');
                // Malformed, out-of-range or non-positive increases are dropped quietly rather
                // than failing the whole line.
                if (kv.Length != 2 || !int.TryParse(kv[0], NumberStyles.Integer, ic, out var k)
                    || k is < 0 or >= Criteria
                    || !int.TryParse(kv[1], NumberStyles.Integer, ic, out var d) || d <= 0) continue;
                ups.Add(NameLow(k, lang) + " +" + d.ToString(ic));
            }

        // The new-level wording takes priority, and in that case the listed increases are not
        // shown.
        if (newLevel)
            return lang.F("skillr.journal.new_level", who, LevelName(level, lang), n);

        string vp;
        if (from is not { } f || f >= n)
            vp = lang.F("skillr.journal.points", who, n);
        else
            vp = lang.F("skillr.journal.grow", who, f, n) + (wasMonth ? lang.T("skillr.journal.month") : "");

        return ups.Count > 0 ? vp + " — " + string.Join(", ", ups) : vp;
    }

    /// <summary>Доска округа видна, когда в нём набралось достаточно людей.</summary>
    public static bool DistrictVisible(int total) => total >= DistrictMinRiders;

    /// <summary>Слово «человек» в нужной форме для числа n.</summary>
    public static string RidersWord(int n, ILangText? tx = null)
        => Tx(tx).N("skillr.riders.n", n);

    // Веса по порядку критериев.
    public static readonly int[] Weights = [20, 15, 20, 15, 10, 20];
    /// <summary>
    /// Ascending point floors for levels 0 to 4; for example 600 points gives level 2, since 550 ≤
    /// 600 &lt; 750.
    /// </summary>
    public static readonly int[] LevelFloors = [0, 350, 550, 750, 900];
}

/// <summary>Что телефон присылает о своей умелости.</summary>
public sealed class SkillUpload
{
    /// <summary>Версия формулы.</summary>
    public int Method { get; set; }
    /// <summary>0..1000 - столько сейчас.</summary>
    public int Points { get; set; }
    /// <summary>Сколько поездок посчитано.</summary>
    public int Rides { get; set; }
    /// <summary>Числа шести критериев по порядку; null - критерий не посчитан.</summary>
    public int?[]? Criteria { get; set; }
    /// <summary>Название колеса.</summary>
    public string? Wheel { get; set; }
    public SkillUp? Up { get; set; }
}

/// <summary>Заметка о подъёме.</summary>
public sealed class SkillUp
{
    /// <summary>Прежние очки.</summary>
    public int? From { get; set; }
    /// <summary>Достигнут новый уровень.</summary>
    public bool NewLevel { get; set; }
    /// <summary>Наибольшие прибавки по критериям, не больше двух.</summary>
    public SkillDelta[]? Top { get; set; }
}

/// <summary>Прибавка по критерию K.</summary>
public sealed class SkillDelta { public int K { get; set; } public int Delta { get; set; } }

public sealed class SkillUploadResult
{
    public bool InBoard { get; set; }
    public bool Journal { get; set; }
    public DateTime? JournalAtUtc { get; set; }
    public int? JournalPoints { get; set; }
}

/// <summary>Строка доски рейтинга.</summary>
public sealed class SkillBoardRow
{
    /// <summary>Место на доске.</summary>
    public int Place { get; set; }
    public int Points { get; set; }
    public int Level { get; set; }
    public bool Me { get; set; }
    public Guid? UserId { get; set; }
    public string Wheel { get; set; } = "";
    /// <summary>Имя человека.</summary>
    public string Name { get; set; } = "";
}
