namespace EucAppProject.Shared;

/// <summary>Правила записи трека захвата: склейка pause/resume, пропуск мелкого дребезга, разрывы, потолок точек.
/// Чистые функции, тестируются.</summary>
public static class CaptureTrackRules
{
    public const int MaxBatch = 1000;
    public const int MaxPointsPerTrack = 200_000; // ~2,3 суток @1 Гц — параноидальный потолок
    public const double GapSec = 120;             // пауза длиннее — в трек-разрыв (gap переламывает сегмент)
    public const double GapMinMoveM = 100;        // разрыв только если и сместился хоть немного (страховка от ложного)
    /// <summary>Сверхскачок: сдвиг больше 2 км между соседними точками — разрыв трека.</summary>
    public const double JumpM = 2000;
    /// <summary>
    /// Returns the new state or null when the command is not allowed; null current counts as
    /// active, and an unknown command always gives null.
    /// </summary>
    public static string? NextState(string? current, string command)
    {
        var cur = current ?? StateActive;
        var cmd = (command ?? "").Trim().ToLowerInvariant();
        // A closed track stays closed: every command on it returns null.
        if (cur == StateClosed) return null;          // закрытый — неизменяем
        return cmd switch
        {
            StatePaused => cur == StateActive ? StatePaused : null,   // отметить стоп
            StateActive => cur == StatePaused ? StateActive : null,   // отметить старт: новые точки снова пишутся
            StateClosed => StateClosed,               // закрыть можно из любого открытого состояния
            _ => null,
        };
    }
    /// <summary>
    /// Points may be appended only while active; a null state counts as active.
    /// </summary>
    public static bool CanAppend(string? state) => (state ?? StateActive) == StateActive;
    /// <summary>
    /// NaN fails the range comparisons anyway; both coordinates near zero alone are enough to
    /// reject, so points on the equator or prime meridian are rejected too.
    /// </summary>
    public static bool IsValidCoord(double lat, double lon) =>
        Math.Abs(lat) > 1e-4 && Math.Abs(lon) > 1e-4   // 0,0 — отсечка приёмника
        && lat is > -90 and < 90 && lon is > -180 and < 180
        && !double.IsNaN(lat) && !double.IsNaN(lon);
    private static DateTime Utc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(), // семантическая конверсия, НЕ SpecifyKind
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };
    public static double HaversineM(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371000.0, D = Math.PI / 180.0;
        var dLat = (lat2 - lat1) * D; var dLon = (lon2 - lon1) * D;
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(lat1 * D) * Math.Cos(lat2 * D) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * R * Math.Asin(Math.Sqrt(h));
    }

    /// <summary>Разрыв ломает петлю, если он длиннее GapBreakM и больше доли GapBreakShare от длины петли.</summary>
    public static bool GapBreaksLoop(double gapM, double loopM) =>
        gapM > GapBreakM && gapM > loopM * GapBreakShare;
    /// <summary>Долгая пауза: дольше LongPauseSec и со сдвигом больше LongPauseJumpM.</summary>
    public static bool IsLongPause(double dtSec, double jumpM) => dtSec > LongPauseSec && jumpM > LongPauseJumpM;
    public const double GapBreakM = 500;
    /// <summary>Самая длинная открытая дыра длиннее GapBreakM ломает петлю.</summary>
    public static bool HoleBreaks(double longestOpenHoleM) => longestOpenHoleM > GapBreakM;
    public const double GapBreakShare = 0.1;
    public const double LongPauseSec = 600;       // дольше 10 мин — долгая пауза (если и сдвиг больше LongPauseJumpM)
    public const double LongPauseJumpM = 100;
    public const double DefaultMinStepM = 5;      // минимальный шаг между точками, м
    /// <summary>
    /// Wheel odometer and tag are kept only as a pair; if either is out of range both become null.
    /// </summary>
    public static (double? wheelM, int? wheelTag) CleanOdo(double? wheelM, int? wheelTag) =>
        wheelM is double w && !double.IsNaN(w) && !double.IsInfinity(w) && w >= 0 && w < 1e9
            && wheelTag is int t && t >= 1 && t <= 65535
            ? (w, t)
            : (null, null);
    public static int CleanHole(int? hole) => hole is >= 1 and <= 3 ? hole.Value : 0; // вне 1..3 — 0
    /// <summary>null — пауза разрешена; иначе в def должно быть отдельное «3».</summary>
    public static bool HoleCheckAllowsPause(string? def) => def == null || System.Text.RegularExpressions.Regex.IsMatch(def, @"\b3\b");
    /// <summary>
    /// A long pause counts only between consecutive seq numbers, so a hole in seq never reads as a
    /// pause.
    /// </summary>
    public static bool IsLongPauseAt(int prevSeq, int seq, double dtSec, double jumpM) => seq == prevSeq + 1 && IsLongPause(dtSec, jumpM);
    /// <summary>Принять пачку. lastLat/lastLon/lastTsUtc/lastSeq — хвост трека к НАЧАЛУ пачки.
    /// Разрыв (gap) ломает сегмент; дребезг (&lt;minStepM) не пишется; повторы и перекрытия пачек пропускаются.</summary>
    public static Result Accept(IReadOnlyList<CaptureTrackPointDto> incoming, double? lastLat, double? lastLon, DateTime? lastTsUtc, int lastSeq = 0, double minStepM = DefaultMinStepM)
    {
        var accepted = new List<Accepted>();
        int skipped = 0;
        double added = 0;
        if (incoming == null || incoming.Count == 0) return new Result(accepted, 0, 0);
        // A negative minStepM is treated as 0, which disables jitter filtering.
        double minStep = Math.Max(0, minStepM);
        // Only the first MaxBatch points are looked at; the rest count as skipped, e.g. 1200
        // incoming gives 200 skipped before the loop.
        if (incoming.Count > MaxBatch) { skipped += incoming.Count - MaxBatch; }
        double? curLat = lastLat; double? curLon = lastLon; DateTime? curT = lastTsUtc;
        int curSeq = lastSeq;
        var upper = Math.Min(incoming.Count, MaxBatch);
        for (int i = 0; i < upper; i++)
        {
            var p = incoming[i];
            // Seq must rise strictly past the tail seq; overlapping or repeated batches are
            // dropped point by point, so curSeq advances only on accepted points.
            if (p.Seq <= curSeq) { skipped++; continue; } // повтор/перекрытие (телефон слал перекрывающие пачки)
            if (!IsValidCoord(p.Lat, p.Lon)) { skipped++; continue; } // 0,0/NaN — в трек не кладём
            var t = Utc(p.Ts);
            // Equal or earlier timestamps are skipped, which keeps every dt on an accepted pair
            // positive.
            if (curT is DateTime ct && t <= ct) { skipped++; continue; } // время не идёт вспять/одновременно
            if (curLat is double la && curLon is double lo && curT is DateTime prevT)
            {
                var d = HaversineM(la, lo, p.Lat, p.Lon);
                var dt = (t - prevT).TotalSeconds;
                // A gap is the client's flag, a jump over 2 km, or a silence over 120 s that also
                // moved more than 100 m; a long silence in place is not a gap.
                var gap = p.Gap || d > JumpM || (dt > GapSec && d > GapMinMoveM);
                // Jitter is dropped only for non-gap points, so a gap point is always kept even if
                // it sits within minStep of the tail.
                if (!gap && d < minStep) { skipped++; continue; } // дребезг стоящего на месте
                var (odo, odoTag) = CleanOdo(p.WheelM, p.WheelTag);
                accepted.Add(new Accepted(p.Seq, p.Lat, p.Lon, t, gap, odo, odoTag, gap ? CleanHole(p.Hole) : 0));
                // Gap points open a new segment, so the jump to them never adds to the summed
                // length.
                if (!gap) added += d;
            }
            else
            {
                var (odo, odoTag) = CleanOdo(p.WheelM, p.WheelTag);
                accepted.Add(new Accepted(p.Seq, p.Lat, p.Lon, t, false, odo, odoTag, 0));
            }
            // The tail advances only on accepted points, so skipped jitter does not reset the
            // reference and slow drift still adds up once it passes minStep.
            curLat = p.Lat; curLon = p.Lon; curT = t;
            curSeq = p.Seq;
        }
        return new Result(accepted, skipped, added);
    }
    public readonly record struct Accepted(int Seq, double Lat, double Lon, DateTime TsUtc, bool Gap, double? WheelM = null, int? WheelTag = null, int Hole = 0); // Hole 0..3

    public const string StateActive = "active";
    public const string StatePaused = "paused";
    public const string StateClosed = "closed";
    public const double TidyLandMarginM = 30;
    public sealed record Result(IReadOnlyList<Accepted> Points, int Skipped, double AddedLengthM);
}
