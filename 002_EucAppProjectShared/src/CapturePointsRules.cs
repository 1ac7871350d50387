namespace EucAppProject.Shared;

// Одни правила для очков игрока: сервер и экран читают их одинаково. У игрока
// своя доска — итог, новое, отнятое, удержание.
public static class CapturePointsRules
{
    // Метров² за очко новой земли: сто квадратных километров — одно очко.
    public const double NewM2PerPoint = 1e8;
    // м² удержания в одно очко за сутки.
    public const double HoldM2DayPerPoint = 1e10;
    // Потолок цены войны.
    public const double MaxFactor = 10.0;
    // Пол цены войны.
    public const double MinFactor = 1.0;
    // Добивка пропавших суток: не дальше месяца.
    public const int MaxBackfillDays = 31;

    /// <summary>
    /// Negative areas score zero; 2.5e8 m² gives 2.5 points.
    /// </summary>
    public static double NewPoints(double m2) => Math.Max(0, m2) / NewM2PerPoint;

    // Отнятое: чужое отбирать дороже целины.
    public static double TakenPoints(double m2, double factor) =>
        Math.Max(0, m2) / NewM2PerPoint * Math.Clamp(factor, MinFactor, MaxFactor);

    // Удержание в сутки: сколько очков та площадь приносит за один календарный день.
    public static double HoldPoints(double m2) => Math.Max(0, m2) / HoldM2DayPerPoint;

    // Пару сравнивают по владельцам, когда кланы включены и у кого-то из двоих
    // владелец — не он сам.
    public static bool PairByOwner(bool clans, Guid attacker, Guid attackerOwner,
        Guid victim, Guid victimOwner) =>
        clans && (victimOwner != victim || attackerOwner != attacker);

    // Цена войны: чем меньше площадь пары относительно самой крупной, тем дороже.
    public static double Factor(double pairM2, double maxM2)
    {
        // With no valid largest area the war price goes to the ceiling.
        if (double.IsNaN(pairM2) || double.IsNaN(maxM2) || maxM2 <= 0) return CapturePointsRules.MaxFactor;
        // Linear from 10 at a zero-area pair to 1 when the pair equals the largest: pair 5e7 of
        // max 1e8 gives 10 - 9 × 0.5 = 5.5.
        return Math.Clamp(
            CapturePointsRules.MaxFactor - (CapturePointsRules.MaxFactor - CapturePointsRules.MinFactor) * Math.Max(0, pairM2) / maxM2,
            CapturePointsRules.MinFactor, CapturePointsRules.MaxFactor);
    }

    // Округление вниз: от 10 — целые, от 1 — десятые, ниже — сотые, меньше 0,01 — «< 0,01».
    public static string Format(double points)
    {
        // NaN and non-positive values show as plain "0", not "< 0,01".
        if (double.IsNaN(points) || points <= 0) return "0";
        // The 1e-9 nudge keeps values like 11.9999999999 from float error flooring one step too
        // low; 12.7 shows as 12.
        if (points >= 10) return DragText.Num(Math.Floor(points + 1e-9), 0);
        if (points >= 1)
        {
            // Floor to tenths: 3.47 becomes 3.4; an exact 3.0 drops the decimal.
            double v = Math.Floor(points * 10 + 1e-9) / 10;
            return v == Math.Floor(v) ? DragText.Num(v, 0) : DragText.Num(v, 1);
        }
        if (points < 0.01) return "< 0,01";
        // 0.059 shows as 0.05, always rounded down.
        return DragText.Num(Math.Floor(points * 100 + 1e-9) / 100.0, 2);
    }

    // День учёта: вчера по московскому времени (UTC+3).
    public static DateOnly Yesterday(DateTime utcNow) =>
        DateOnly.FromDateTime(utcNow.AddHours(3)).AddDays(-1);

    // Непрерывные сутки после последнего учтённого до «вчера» включительно;
    // не больше MaxBackfillDays.
    public static List<DateOnly> DaysToFill(DateOnly? last, DateOnly yesterday)
    {
        var from = last is DateOnly l ? l.AddDays(1) : yesterday;
        // Gaps of 31 days or more restart 30 days back, so at most 31 days are returned including
        // yesterday; last = yesterday gives an empty list.
        if (yesterday.DayNumber - from.DayNumber >= CapturePointsRules.MaxBackfillDays)
            from = yesterday.AddDays(-30);
        var days = new List<DateOnly>();
        for (var d = from; d <= yesterday; d = d.AddDays(1)) days.Add(d);
        return days;
    }

    // Имена досок.
    public const string TableTotal = "total";
    public const string TableNew = "new";
    public const string TableTaken = "taken";
    public const string TableHold = "hold";
    public static readonly IReadOnlyList<string> Tables =
        new[] { TableTotal, TableNew, TableTaken, TableHold };

    // Неизвестное — общая таблица.
    public static string Norm(string t) => Tables.Contains(t) ? t : TableTotal;

    /// <summary>
    /// Null language falls back to Russian.
    /// </summary>
    static ILangText Tx(ILangText tx) => tx ?? LangBook.Ru;
    public static string Title(string t, ILangText tx = null) => Norm(t) switch
    {
        TableNew => Tx(tx).T("cappts.title.new"),
        TableTaken => Tx(tx).T("cappts.title.taken"),
        TableHold => Tx(tx).T("cappts.title.hold"),
        _ => Tx(tx).T("cappts.title.total"),
    };
}

// Строка доски.
public sealed record CapturePointsRow(
    int Place, string Name, double Total, double New, double Taken, double Hold,
    bool Me, Guid? UserId = null);

// Доска целиком: строки, своя строка, регион и его разбивка.
public sealed record CapturePointsBoardDto(
    string Table, List<CapturePointsRow> Rows, CapturePointsRow MeRow, int Players,
    DateTime? HoldThrough, string Region = null, List<DragBoardCrumb> Crumbs = null,
    List<DragBoardChild> Children = null, int NoRegion = 0);
