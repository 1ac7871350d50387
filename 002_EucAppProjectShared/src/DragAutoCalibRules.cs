namespace EucAppProject.Shared;

using System.Linq;

/// Правила автоматической калибровки колеса.
public static class DragAutoCalibRules
{
    public const double StartKmh = 10, StillKmh = 3, StillStopSec = 120,
        RefreshDays = 7, KeepPairsDays = 7, RetrySec = 300, SaveEverySec = 60,
        MaxSeenDays = 30;
    // Запас порога ниже цели и отступ порога покоя ниже порога.
    public const double GateMarginKmh = 3, IdleMarginKmh = 8;

    /// Верхняя скорость действующей калибровки (0 — нет или устарела).
    public static int ValidTop(DragCalibration? had, DateTime nowUtc, double maxAgeDays)
        => had is { Bands.Count: > 0 } && had.TopKmh > 0 && had.AgeDays(nowUtc) <= maxAgeDays
            ? had.TopKmh : 0;

    /// Следующая цель калибровки (0 — всё готово).
    public static int StepTarget(DragCalibration? had, DateTime nowUtc, double maxAgeDays)
    {
        // Zero means the calibration is missing, empty or older than maxAgeDays, so calibration
        // restarts from the first target.
        var top = ValidTop(had, nowUtc, maxAgeDays);
        if (top == 0) return DragCalibRules.Targets[0];
        if (top > DragCalibRules.Targets[^1]) return 0;
        // Past RefreshDays, the current level is re-driven (a target of at least top) instead of
        // moving to the next one. FirstOrDefault returns 0 when no higher target exists.
        return had!.AgeDays(nowUtc) > RefreshDays
            ? DragCalibRules.Targets.First(t => t >= top)
            : DragCalibRules.Targets.FirstOrDefault(t => t > top);
    }

    /// Нужна ли ещё калибровка.
    public static bool Needed(DragCalibration? had, DateTime nowUtc, double maxAgeDays)
        => StepTarget(had, nowUtc, maxAgeDays) > 0;

    /// Доступна ли цель: первая — всегда, остальные — если уже ездили почти так быстро.
    public static bool Reachable(int step, double maxSeenKmh)
        => step > 0 && (step <= DragCalibRules.Targets[0] || (!double.IsNaN(maxSeenKmh)
            && maxSeenKmh >= step - 10));

    /// Порог скорости: чуть ниже первой незавершённой полосы, не ниже старта.
    public static double GateKmh(IReadOnlyList<DragCalibProgress> needed, double kEst)
    {
        // A missing, NaN or non-positive speed factor falls back to 1, which keeps the division
        // finite.
        var k = double.IsNaN(kEst) || kEst <= 0 ? 1.0 : kEst;
        var pending = needed.FirstOrDefault(p => !p.Done);
        // Example: with the pending band starting at 30 km/h and k = 1.1, the gate is (30 - 3) /
        // 1.1 ≈ 24.5 km/h. It is never below StartKmh.
        return pending == null ? StartKmh : Math.Max(StartKmh, (pending.FromKmh - GateMarginKmh) / k);
    }

    /// Ниже этой скорости — покой.
    public static double IdleBelowKmh(double gateKmh)
        => gateKmh <= StartKmh ? StillKmh : gateKmh - IdleMarginKmh;

    /// Писать ли запись: выше прежней — новая; та же, но давно — обновление.
    public static (bool write, bool fresh) Decide(DragCalibration? had, int topKmh,
        DateTime nowUtc, double maxAgeDays, DateTime? resAtUtc = null)
    {
        // Any top below the current valid one is never written. An equal top is rewritten only
        // when both the record and the last result are older than RefreshDays.
        if (topKmh <= 0) return (false, false);
        var keep = ValidTop(had, nowUtc, maxAgeDays);
        if (topKmh > keep) return (true, true);
        // had cannot be null here: when topKmh > 0 equals keep, keep is non-zero, which ValidTop
        // returns only for a non-null record.
        if (topKmh == keep && had!.AgeDays(nowUtc) > RefreshDays
            && (resAtUtc is not { } r || (nowUtc - r).TotalDays > RefreshDays)) return (true, false);
        return (false, false);
    }

    /// Время записи — по самой ранней паре её полос; задержка — из прежней записи
    /// для того же колеса и телефона, если своя неизвестна.
    public static DragCalibration Finish(DragCalibration res, DragCalibration? had,
        IEnumerable<DragCalibPairState>? pairs)
    {
        var bands = res.Bands.Count;
        var at = res.AtUtc;
        if (pairs != null)
            foreach (var p in pairs)
                if (p.Band >= 0 && p.Band < bands && p.Utc < at) at = p.Utc;
        // A lag is borrowed only from a record for the same wheel and phone model, and only when
        // this record's own lag is unknown.
        var lag = !res.LagKnown && had != null && had.LagKnown
            && had.Wheel == res.Wheel && had.PhoneModel == res.PhoneModel
                ? had.LagSec : res.LagSec;
        return res with { AtUtc = at, LagSec = lag };
    }

    /// Пары с экрана и из фона — без повторов (±2 с), по времени.
    public static List<DragCalibPairState> Merge(IEnumerable<DragCalibPairState> screen,
        IEnumerable<DragCalibPairState> background)
    {
        // Screen pairs are always kept, including their own repeats. A background pair is added
        // only if no screen pair has the same key within 2 seconds.
        var list = screen.ToList();
        var seen = new Dictionary<(int band, double gps, double wheel), List<DateTime>>();
        foreach (var p in list)
        {
            if (!seen.TryGetValue((p.Band, p.Gps, p.Wheel), out var l))
                seen[(p.Band, p.Gps, p.Wheel)] = l = [];
            l.Add(p.Utc);
        }
        foreach (var p in background)
            if (!seen.TryGetValue((p.Band, p.Gps, p.Wheel), out var l)
                || !l.Any(t => Math.Abs((t - p.Utc).TotalSeconds) <= 2))
                list.Add(p);
        return list.OrderBy(p => p.Utc).ToList();
    }

    /// Пары из списка A, которых нет в списке B (тот же ключ, время ±2 с).
    public static List<DragCalibPairState> NotIn(IEnumerable<DragCalibPairState> a,
        IEnumerable<DragCalibPairState> b)
    {
        // The key compares the double values exactly, so only pairs with identical Gps and Wheel
        // readings can match.
        var seen = new Dictionary<(int band, double gps, double wheel), List<DateTime>>();
        foreach (var p in b)
        {
            if (!seen.TryGetValue((p.Band, p.Gps, p.Wheel), out var l))
                seen[(p.Band, p.Gps, p.Wheel)] = l = [];
            l.Add(p.Utc);
        }
        return a.Where(p => !seen.TryGetValue((p.Band, p.Gps, p.Wheel), out var l)
            || !l.Any(t => Math.Abs((t - p.Utc).TotalSeconds) <= 2)).ToList();
    }

    /// Следующая цель после данной (0 — нет).
    public static int NextTarget(int target)
    {
        var ts = DragCalibRules.Targets;
        for (var i = 0; i < ts.Count - 1; i++)
            if (ts[i] == target) return ts[i + 1];
        return 0;
    }

    /// Фраза о завершении калибровки.
    public static string Phrase(int topKmh)
        => "Калибровка колеса до " + topKmh + " километров в час завершена. Можно участвовать в драге";

    /// Фраза с учётом проверки телефона.
    public static string Phrase(int topKmh, bool phoneTested, PhoneVerdict? verdict)
        => !phoneTested
            ? "Калибровка колеса до " + topKmh + " километров в час готова. " +
              "Для драга осталось проверить телефон — это минута"
            : verdict == PhoneVerdict.Records ? Phrase(topKmh)
                : "Калибровка колеса до " + topKmh + " километров в час завершена";

    /// Ключ в файле: только латиница и цифры, в верхнем регистре.
    public static string FileKey(string wheel)
    {
        var sb = new System.Text.StringBuilder();
        // A null wheel or one with no ASCII letters or digits gives an empty key, so different
        // such wheels share the same key.
        foreach (var c in wheel ?? "") if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        return sb.Length == 0 ? "" : sb.ToString();
    }
}
