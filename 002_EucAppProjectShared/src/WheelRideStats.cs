/*
 * Defines the ride-statistics leaderboard response records and the rules for uploaded ride
 * summaries: normalising query parameters, cleaning wheel names, validating rides, and formatting
 * distance, energy and duration for display. CheckRide returns the first failing reason code, or
 * null when the ride passes. The format helpers fall back to LangBook.Ru and to the current
 * culture when no text or number culture is given.
 */
namespace EucAppProject.Shared;

public sealed record WheelRideBoardResponse(
    string Metric, string Period, string Region,
    List<DragBoardCrumb> Crumbs, List<DragBoardChild> Children,
    List<WheelRideBoardRow> Rows, WheelRideBoardRow? Me,
    int TotalRanked, bool? MyPublic);

public sealed record WheelRideBoardRow(
    int Rank, Guid UserId, string Nick,
    long DistM, long Wh, long MovingS, int Rides, string Wheel, bool IsMe);

public static class WheelRideStatsRule
{
    public const int MaxBatchRides = 200;
    public const int MaxBatchRemove = 200;
    public const int MinDistM = 100;
    public const int MaxDistM = 500_000;
    public const int MinMovingS = 10;
    public const int MaxMovingS = 86400;
    public const int MaxWh = 20_000;
    public const int MaxWheelLen = 60;
    public const int MaxUidLen = 80;
    public const double MaxAvgKmh = 130;
    public const double MaxWhPerKm = 150;
    public static readonly DateTimeOffset MinStart = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public const string MetricDistance = "distance";
    public const string MetricEnergy = "energy";
    public const string MetricTime = "time";

    public const string PeriodWeek = "week";
    public const string PeriodMonth = "month";
    public const string PeriodYear = "year";
    public const string PeriodAll = "all";

    /// <summary>
    /// A null text falls back to LangBook.Ru, so every formatter works without a caller-supplied
    /// language.
    /// </summary>
    static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;
    static System.Globalization.CultureInfo Culture(ILangText t) =>
        t.NumberCulture ?? System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// Matching ignores case and surrounding whitespace, and any unknown, empty or null value
    /// becomes distance: " Energy " gives energy, and "speed" gives distance.
    /// </summary>
    public static string NormalizeMetric(string? m)
        => (m ?? "").Trim().ToLowerInvariant() switch
        {
            MetricEnergy => MetricEnergy,
            MetricTime => MetricTime,
            _ => MetricDistance
        };

    /// <summary>
    /// Follows the same scheme as metrics, with week as the default for unknown input.
    /// </summary>
    public static string NormalizePeriod(string? p)
        => (p ?? "").Trim().ToLowerInvariant() switch
        {
            PeriodMonth => PeriodMonth,
            PeriodYear => PeriodYear,
            PeriodAll => PeriodAll,
            _ => PeriodWeek
        };

    public static string CleanWheel(string? w)
    {
        if (string.IsNullOrWhiteSpace(w)) return "";
        var sb = new System.Text.StringBuilder(Math.Min(w.Length, MaxWheelLen));
        foreach (var ch in w.Trim())
        {
            // Control characters, including tab and newline, are dropped here before the
            // whitespace check, so they never turn into spaces.
            if (char.IsControl(ch)) continue;
            if (char.IsWhiteSpace(ch))
            {
                // A space is appended only after a non-space character, so a run of whitespace
                // collapses to one space: "KS   16X" gives "KS 16X".
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                continue;
            }

            sb.Append(ch);
            // The cap counts every appended character, spaces included.
            if (sb.Length >= MaxWheelLen) break;
        }

        // This Trim removes a trailing space left when only control characters follow the last
        // whitespace.
        return sb.ToString().Trim();
    }

    public static bool IsValidUid(string? uid)
    {
        // Accepts 1 to MaxUidLen ASCII letters, digits, or the characters - _ . : and rejects
        // anything else, including non-ASCII letters.
        if (uid == null || uid.Length is < 1 or > MaxUidLen) return false;
        foreach (var ch in uid)
            if (!(ch is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z'
                     or '-' or '_' or '.' or ':'))
                return false;
        return true;
    }

    /// reason-код или null = годится
    public static string? CheckRide(WheelRideStatUpload? r, DateTimeOffset nowUtc)
    {
        if (r == null) return "null";
        if (!IsValidUid(r.RideUid)) return "uid";
        // The start is converted to UTC before comparing. A start up to one day after nowUtc still
        // passes.
        var t = r.StartedAt.ToUniversalTime();
        if (t < MinStart || t > nowUtc.AddDays(1)) return "date";
        if (r.DistM is < MinDistM or > MaxDistM) return "dist";
        if (r.MovingS is < MinMovingS or > MaxMovingS) return "time";
        if (r.Wh is < 0 or > MaxWh) return "wh";
        // MovingS is already at least 10 here, so h is never zero. For example, 30 000 m in 900 s
        // is 30 km / 0.25 h = 120 km/h, which is under the cap.
        var km = r.DistM / 1000.0;
        var h = r.MovingS / 3600.0;
        if (km / h > MaxAvgKmh) return "speed";
        // Energy per km is checked only when Wh is positive and the ride is at least 500 m. For
        // example, 2 000 Wh over 10 km is 200 Wh/km, which returns wh_km.
        if (r.Wh > 0 && r.DistM >= 500 && r.Wh / km > MaxWhPerKm) return "wh_km";
        return null;
    }

    // ── форматирование (юзер выбрал единицы — км/ч или mph и т.д.) ──

    public static string FormatDist(long distM, ILangText? tx = null)
    {
        tx = Tx(tx);
        // Values of 100 or more in the chosen unit show no decimal; smaller values show up to one.
        var (v, unit) = UnitsRule.DistanceLong(distM / 1000.0, tx.Units);
        return tx.F("unit.value", v.ToString(v >= 100 ? "#,##0" : "#,##0.#", Culture(tx)), tx.T(unit));
    }

    public static string FormatWh(long wh, ILangText? tx = null)
    {
        tx = Tx(tx);
        return tx.F("unit.value", wh.ToString("#,##0", Culture(tx)), tx.T("unit.wh"));
    }

    public static string FormatDuration(long movingSec, ILangText? tx = null)
    {
        tx = Tx(tx);
        var c = Culture(tx);
        // Integer division truncates, so 3 599 s shows as 59 minutes. From 3 600 s it shows hours
        // plus leftover minutes: 5 430 s gives 1 h 30 min.
        if (movingSec < 3600) return tx.F("track.dur.m", (movingSec / 60).ToString("#,##0", c));
        return tx.F("track.dur.hm", (movingSec / 3600).ToString("#,##0", c), (movingSec % 3600 / 60).ToString("#,##0", c));
    }
}
