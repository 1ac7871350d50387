using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>The parameter-chart pipeline. Up to <see cref="MaxTracks"/> tracks share one time axis and
/// one zoom. Samples are filtered to the selected window and folded into an evenly spaced grid per
/// column: the mean, the envelope or the newest sample, depending on the metric. Short gaps are
/// stitched. Each track gets its own Y range, its ticks, and min/avg/max/last figures over the
/// zoomed window.</summary>
public static class ParamChartRule
{
    public const int MaxTracks = 4;

    private enum Mode { Avg, Max, Min, Last, MaxAbs }

    public static bool IsTemperatureChart(WheelWidgetKind k)
        => k is WheelWidgetKind.Temperature or WheelWidgetKind.BatteryTemp or WheelWidgetKind.MaxTemp;

    public static double GapSeconds(ParamChartWindow w) => w switch
    {
        ParamChartWindow.Min10 => 30,
        ParamChartWindow.Hour1 => 120,
        _ => 900,
    };

    /// <summary>[from, to) search window in UTC for a selection ending at nowUtc. For Today the
    /// result is local-calendar midnight, not a rolling 24 h.</summary>
    public static (DateTime fromUtc, DateTime toUtc) WindowBounds(ParamChartWindow w, DateTime nowUtc,
        TimeZoneInfo? local = null)
    {
        DateTime now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        DateTime from = w switch
        {
            ParamChartWindow.Min10 => now.AddMinutes(-10),
            ParamChartWindow.Hour1 => now.AddHours(-1),
            ParamChartWindow.Today => TodayStart(now, local),
            ParamChartWindow.Days7 => now.AddDays(-7),
            _ => DateTime.MinValue,
        };
        return (from, now);
    }

    /// <summary>Local midnight of the day containing nowUtc, in UTC. Without an explicit zone the
    /// midnight is built with DateTimeKind.Local so the conversion back to UTC uses the machine's
    /// offset.</summary>
    public static DateTime TodayStart(DateTime nowUtc, TimeZoneInfo? local)
    {
        DateTime now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        // Without a zone the process's local time is used, so the result follows the device
        // setting.
        DateTime loc = local is null ? now.ToLocalTime() : TimeZoneInfo.ConvertTimeFromUtc(now, local);
        DateTime midnight = local is null
            ? new DateTime(loc.Year, loc.Month, loc.Day, 0, 0, 0, DateTimeKind.Local)
            : new DateTime(loc.Year, loc.Month, loc.Day, 0, 0, 0, DateTimeKind.Unspecified);
        // A local midnight that falls in a skipped DST hour moves to the first valid minute after
        // the skip, since converting a skipped time throws.
        while ((local ?? TimeZoneInfo.Local).IsInvalidTime(midnight)) midnight = midnight.AddMinutes(1);
        return local is null ? TimeZoneInfo.ConvertTimeToUtc(midnight) : TimeZoneInfo.ConvertTimeToUtc(midnight, local);
    }

    /// <summary>Nearest-row lookup for a tap. <paramref name="fraction"/> is the tap's X as a 0..1
    /// fraction of the plot floor; rows are evenly spaced so this is plain arithmetic.</summary>
    public static int IndexAtFraction(int count, double fraction)
        => count <= 0 ? -1
         : double.IsNaN(fraction) ? 0
         : Math.Clamp((int)Math.Round(Math.Clamp(fraction, 0d, 1d) * (count - 1)), 0, count - 1);

    /// <summary>X of sample i, inset from the axes so a circle centred on an endpoint cannot draw into
    /// its Y labels. A single sample sits in the middle.</summary>
    public static float SeriesX(float l, float r, int count, int i, float inset)
    {
        float a = l + inset, b = r - inset;
        // With l=0, r=100, inset 5 and 3 samples, X is 5, 50, 95.
        return count <= 1 ? (a + b) / 2f : a + (b - a) * i / (count - 1);
    }

    public static float BarWidth(float l, float r, int count, float inset)
    {
        float track = r - l - 2f * inset;
        // A plot narrower than both insets still gets one-pixel bars.
        if (track <= 0f) return 1f;
        float slot = count > 1 ? track / (count - 1) : track;
        // Bars take 70 % of the slot, capped at twice the inset so an end bar stays inside the
        // inset, and never thinner than one pixel.
        return Math.Max(1f, Math.Min(2f * inset, slot * 0.7f));
    }

    /// <summary>What a bucket folds its samples to. Avg records the mean, Max/Min the envelope,
    /// MaxAbs the sample farthest from zero, Last the newest sample.</summary>
    private static Mode ModeOf(WheelWidgetKind k, int series) => k switch
    {
        WheelWidgetKind.Temperature or WheelWidgetKind.BatteryTemp or WheelWidgetKind.MaxTemp
            => series == 1 ? Mode.Avg : series == 0 ? Mode.Max : Mode.Min,
        WheelWidgetKind.Speed or WheelWidgetKind.Pwm or WheelWidgetKind.PhaseCurrent or WheelWidgetKind.Power => Mode.Max,
        WheelWidgetKind.BatteryCurrent => Mode.MaxAbs,
        WheelWidgetKind.MinVoltage => Mode.Min,
        WheelWidgetKind.MaxSpeed or WheelWidgetKind.MaxPwm or WheelWidgetKind.MaxBatteryCurrent
            or WheelWidgetKind.MaxPhaseCurrent or WheelWidgetKind.MaxPower
            or WheelWidgetKind.MovingTime or WheelWidgetKind.TotalTime
            or WheelWidgetKind.OdoTotal or WheelWidgetKind.TripDistance => Mode.Last,
        _ => Mode.Avg,
    };

    private static bool IsBattery(WheelWidgetKind k) => k == WheelWidgetKind.BatteryTemp;

    /// <summary>Metric value for one series column, NaN when the telemetry frame did not carry it.
    /// For temperature charts <paramref name="series"/> is 0 = max, 1 = avg, 2 = min.</summary>
    public static double RawOf(in ParamSample s, WheelWidgetKind k, int series = 0)
    {
        if (IsTemperatureChart(k))
        {
            bool battery = IsBattery(k);
            return series == 1 ? (battery ? s.BatTempAvgC : s.TempAvgC)
                 : series == 0 ? (battery ? s.BatTempMaxC : s.TempMaxC)
                 : (battery ? s.BatTempMinC : s.TempMinC);
        }
        return k switch
        {
            WheelWidgetKind.Speed => s.SpeedKmh,
            WheelWidgetKind.Voltage => s.VoltageV,
            WheelWidgetKind.Pwm => s.PwmPercent,
            WheelWidgetKind.BatteryCurrent => s.BatteryA,
            WheelWidgetKind.PhaseCurrent => s.PhaseA,
            WheelWidgetKind.Power => s.PowerW,
            WheelWidgetKind.BatteryPercent => s.BatteryPercent,
            WheelWidgetKind.CellVolts => s.CellAvgV,
            WheelWidgetKind.OdoTotal => s.OdoKm,
            WheelWidgetKind.TripDistance => s.TripKm,
            WheelWidgetKind.MaxSpeed => s.MaxSpeedKmh,
            WheelWidgetKind.MaxPwm => s.MaxPwmPercent,
            WheelWidgetKind.MaxBatteryCurrent => s.MaxBatteryA,
            WheelWidgetKind.MaxPhaseCurrent => s.MaxPhaseA,
            WheelWidgetKind.MinVoltage => s.MinVoltageV,
            WheelWidgetKind.WattHours => s.WattHours,
            WheelWidgetKind.WhPerKm => s.WhPerKm,
            WheelWidgetKind.RangeLeft => s.RangeLeftKm,
            WheelWidgetKind.AvgMovingSpeed => s.AvgMovingKmh,
            WheelWidgetKind.MovingTime => s.MovingMin,
            WheelWidgetKind.TotalTime => s.TotalMin,
            WheelWidgetKind.PwmBeep => s.PwmBeep,
            WheelWidgetKind.BrakePercent => s.BrakePercent,
            WheelWidgetKind.FramesPerSec => s.Fps,
            _ => double.NaN,
        };
    }

    /// <summary>Converts a metric value for display. Speed, distance and temperature go through
    /// <see cref="UnitsRule"/>; Wh/km becomes Wh/mile. Everything else (voltage, power, time,
    /// percentages) is the same figure in either system.</summary>
    public static double ToUnits(double metric, WheelWidgetKind k, UnitSystem units)
    {
        if (double.IsNaN(metric) || units != UnitSystem.Imperial) return metric;
        return k switch
        {
            WheelWidgetKind.Speed or WheelWidgetKind.MaxSpeed or WheelWidgetKind.AvgMovingSpeed
                => UnitsRule.ToUser(UnitKind.Speed, metric, units),
            WheelWidgetKind.OdoTotal or WheelWidgetKind.TripDistance or WheelWidgetKind.RangeLeft
                => UnitsRule.ToUser(UnitKind.Distance, metric, units),
            WheelWidgetKind.Temperature or WheelWidgetKind.BatteryTemp or WheelWidgetKind.MaxTemp
                => UnitsRule.ToUser(UnitKind.Temperature, metric, units),
            WheelWidgetKind.WhPerKm => metric * 1.609344d,
            _ => metric,
        };
    }

    private static double Value(in ParamSample s, WheelWidgetKind k, int series, UnitSystem units)
        => ToUnits(RawOf(s, k, series), k, units);

    private static double? Stat(double v) => double.IsNaN(v) ? null : v;

    /// <summary>Temperature tracks hold Max, Avg, Min; every other chart holds one column.</summary>
    private static int SeriesCount(WheelWidgetKind k) => IsTemperatureChart(k) ? 3 : 1;

    /// <summary>The column the stat row quotes for a track: Avg for temperature, the only column otherwise.</summary>
    private static int MainSeries(WheelWidgetKind k) => IsTemperatureChart(k) ? 1 : 0;

    // ----- grid bucketing -----

    private sealed class Grid
    {
        public int N;
        public double Width;
        public double[][] Sum = Array.Empty<double[]>();
        public double[][] Last = Array.Empty<double[]>();
        public double[][] Best = Array.Empty<double[]>();
        public int[][] Cnt = Array.Empty<int[]>();
        public long[] FirstMs = Array.Empty<long>();
        public long[] LastMs = Array.Empty<long>();
        public bool[] Any = Array.Empty<bool>();
    }

    /// <summary>Spreads the samples inside [b0, b1] over <paramref name="n"/> equal buckets, keeping per
    /// bucket and column the sum, count, latest value and folded value, plus the first and last
    /// timestamp seen in each bucket.</summary>
    private static Grid Bucketize(List<long> ms, List<double[]> rows, long b0, long b1, int n, int c0, int cols, Mode[] modes)
    {
        var g = new Grid
        {
            N = n,
            Width = (double)(b1 - b0) / n,
            Sum = new double[n][],
            Last = new double[n][],
            Best = new double[n][],
            Cnt = new int[n][],
            FirstMs = new long[n],
            LastMs = new long[n],
            Any = new bool[n],
        };
        for (int i = 0; i < n; i++)
        {
            g.Sum[i] = new double[cols];
            g.Last[i] = new double[cols];
            g.Best[i] = new double[cols];
            g.Cnt[i] = new int[cols];
            g.FirstMs[i] = long.MaxValue;
            g.LastMs[i] = long.MinValue;
        }
        for (int s = 0; s < ms.Count; s++)
        {
            long t = ms[s];
            if (t < b0 || t > b1) continue;
            // A sample exactly at b1 computes to index n, so the clamp folds it into the last
            // bucket; Width is never zero because callers keep b1 > b0.
            int i = (int)Math.Clamp((t - b0) / g.Width, 0, n - 1);
            // Track the earliest and latest timestamps per bucket for Stitch's gap test; the
            // sentinels mean no sample yet.
            if (t < g.FirstMs[i]) g.FirstMs[i] = t;
            if (t > g.LastMs[i]) g.LastMs[i] = t;
            double[] row = rows[s];
            for (int c = 0; c < cols; c++)
            {
                double v = row[c0 + c];
                if (double.IsNaN(v)) continue;
                g.Sum[i][c] += v;
                g.Cnt[i][c]++;
                g.Last[i][c] = v;
                // The first value in a bucket seeds Best directly, since the zero-initialised
                // array would otherwise win a Max fold over negatives or a Min fold over
                // positives.
                g.Best[i][c] = g.Cnt[i][c] == 1 ? v : Fold(modes[c0 + c], g.Best[i][c], v);
                g.Any[i] = true;
            }
        }
        return g;
    }

    private static double[] Collapse(Grid g, int c, Mode m, long gapMs)
    {
        var v = new double[g.N];
        for (int i = 0; i < g.N; i++)
        {
            // An empty column stays NaN so Stitch can tell holes from real zeros.
            v[i] = g.Cnt[i][c] == 0 ? double.NaN
                 : m == Mode.Last ? g.Last[i][c]
                 : m == Mode.Avg ? g.Sum[i][c] / g.Cnt[i][c]
                 : g.Best[i][c];
        }
        Stitch(v, g.FirstMs, g.LastMs, gapMs);
        return v;
    }

    private static double Fold(Mode m, double best, double v) => m switch
    {
        Mode.MaxAbs => Math.Abs(v) > Math.Abs(best) ? v : best,
        Mode.Min => Math.Min(best, v),
        Mode.Max => Math.Max(best, v),
        _ => v,
    };

    /// <summary>Fill interior empty buckets along a straight line when the recorded span between their
    /// neighbouring samples is at most <paramref name="gapMs"/>.</summary>
    private static void Stitch(double[] v, long[] firstMs, long[] lastMs, long gapMs)
    {
        int prev = -1;
        // Runs one step past the end so the loop shape stays uniform; the i != v.Length guard
        // means that extra step never reads v, and trailing empty buckets are never filled because
        // no right neighbour follows them.
        for (int i = 0; i <= v.Length; i++)
        {
            if (i != v.Length && !double.IsNaN(v[i]))
            {
                // The gap is measured between the last sample of the left bucket and the first
                // sample of the right one, not between bucket centres, so a real recording hole
                // wider than gapMs stays a break even when the buckets are adjacent in the grid.
                if (prev >= 0 && i - prev > 1 && firstMs[i] - lastMs[prev] <= gapMs)
                {
                    // Linear fill: with v[2]=10, v[5]=40, buckets 3 and 4 become 20 and 30.
                    for (int k = prev + 1; k < i; k++) v[k] = v[prev] + (v[i] - v[prev]) * (k - prev) / (i - prev);
                }
                prev = i;
            }
        }
    }


    /// <summary>Zoom window as [from, to) fractions of the whole ride. Never inverted, never below
    /// <paramref name="minSpan"/> and never outside [0, 1].</summary>
    public static (double from, double to) ClampZoom(double from, double to, double minSpan = 0.04)
    {
        // !IsFinite, not IsNaN: an infinite value must not ride through either.
        if (!double.IsFinite(from)) from = 0;
        if (!double.IsFinite(to)) to = 1;
        // Math.Min(NaN, 1) is NaN and every comparison against it is false, so a NaN span is replaced too.
        if (double.IsNaN(minSpan) || minSpan <= 0) minSpan = 0.04;
        // A span above 1 could never fit, so it is capped at the whole ride.
        double span = Math.Min(minSpan, 1);

        from = Math.Clamp(from, 0, 1 - span);
        to = Math.Clamp(to, span, 1);
        // Both clamps can cross over when the caller passes from > to, so the pair is swapped
        // back.
        if (to < from) { double t = to; to = from; from = t; }
        if (to - from < span)
        {
            // Recentres a too-narrow window on its midpoint, shifting it back inside [0, 1] at
            // either edge.
            from = Math.Clamp((from + to) / 2 - span / 2, 0, 1 - span);
            to = from + span;
        }
        // Rounding can leave the span a hair short; widen by single ulps until it is reached.
        for (int i = 0; i < 8 && to - from < span; i++)
        {
            if (from > 0) from = Math.BitDecrement(from);
            else if (to < 1) to = Math.BitIncrement(to);
            else break;                          // window is already [0,1]
        }
        return (from, to);
    }

    /// <summary>Whole-ride fraction of <paramref name="tMs"/> over [fullFromMs, fullToMs], clamped to
    /// [0, 1]; 0 when the range is empty.</summary>
    public static double RangeFraction(long fullFromMs, long fullToMs, long tMs)
        => fullToMs > fullFromMs
            ? Math.Clamp((double)(tMs - fullFromMs) / (fullToMs - fullFromMs), 0d, 1d)
            : 0d;

    /// <summary>Whole-ride zoom fractions -> the output window in UNIX ms, i.e. what buckets and the
    /// X axis cover.</summary>
    public static (long fromMs, long toMs) ZoomBounds(long fullFromMs, long fullToMs,
        double zoomFrom, double zoomTo)
    {
        // An empty ride range yields a zero-length window rather than dividing by zero.
        if (fullToMs <= fullFromMs) return (fullFromMs, fullFromMs);
        (double zf, double zt) = ClampZoom(zoomFrom, zoomTo);
        long span = fullToMs - fullFromMs;
        return (fullFromMs + (long)Math.Round(zf * span),
                fullFromMs + (long)Math.Round(zt * span));
    }

    /// <summary>One colour slot per track. A temperature chart in first place takes the last slot;
    /// the others take the slots in order, capped at the last one.</summary>
    public static ParamTrackSlot[] Slots(IReadOnlyList<WheelWidgetKind> kinds)
    {
        const int LastSlot = 3;
        var slots = new ParamTrackSlot[kinds.Count];
        bool temperatureFirst = kinds.Count > 0 && IsTemperatureChart(kinds[0]);
        int next = 0;
        for (int i = 0; i < kinds.Count; i++)
            slots[i] = (ParamTrackSlot)(i == 0 && temperatureFirst ? LastSlot : Math.Min(next++, LastSlot));
        return slots;
    }

    /// <summary>The all-track grid, used for both print and screen. <paramref name="nowUtc"/> is
    /// injectable so a test does not depend on the wall clock.</summary>
    public static ParamMultiChartModel BuildMulti(IReadOnlyList<WheelWidgetKind> kinds, ParamChartWindow window,
        IReadOnlyList<ParamSample> samples, UnitSystem units, double zoomFrom = 0, double zoomTo = 1,
        int targetBuckets = 180, int overviewBuckets = 96, DateTime? nowUtc = null, TimeZoneInfo? local = null)
    {
        var cols = new List<WheelWidgetKind>();
        if (kinds is not null)
            foreach (WheelWidgetKind k in kinds)
                if (WheelWidgets.SupportsChart(k) && !cols.Contains(k) && cols.Count < MaxTracks) cols.Add(k);

        var empty = new ParamMultiChartModel(cols, window, 0, 0, Array.Empty<long>(), Array.Empty<ParamChartTrack>(), Array.Empty<double>(), 0);
        if (cols.Count == 0 || samples is null || samples.Count == 0 || targetBuckets < 1 || overviewBuckets < 1) return empty;

        int nc = cols.Count;
        var nSeries = new int[nc];
        var nMain = new int[nc];
        var off = new int[nc];
        for (int c = 0; c < nc; c++)
        {
            nSeries[c] = SeriesCount(cols[c]);
            nMain[c] = MainSeries(cols[c]);
            // Columns are packed flat: a temperature track takes three consecutive slots, so kinds
            // [Temperature, Speed] give offsets 0 and 3 and six... no, four columns in all.
            off[c] = c == 0 ? 0 : off[c - 1] + nSeries[c - 1];
        }
        int cols0 = off[nc - 1] + nSeries[nc - 1];
        var modes = new Mode[cols0];
        for (int c = 0; c < nc; c++)
            for (int c2 = 0; c2 < nSeries[c]; c2++) modes[off[c] + c2] = ModeOf(cols[c], c2);

        // 1. Filter to the selected window; a sample without a value for any column is skipped.
        (DateTime fromUtc, DateTime toUtc) = WindowBounds(window, nowUtc ?? DateTime.UtcNow, local);
        long lo = ParamHistoryStore.ToUnixMs(fromUtc);
        long hi = ParamHistoryStore.ToUnixMs(toUtc);
        bool boundBySelection = window != ParamChartWindow.All;

        var ms = new List<long>();
        var raw = new List<double[]>();
        foreach (ParamSample s in samples)
        {
            if (s.UnixMs <= 0) continue;                                   // no timestamp, no place on the axis
            // Under All the window runs from DateTime.MinValue, so bounds are not applied and the
            // range comes from the first and last kept samples instead.
            if (boundBySelection && (s.UnixMs < lo || s.UnixMs > hi)) continue;
            var row = new double[cols0];
            bool any = false;
            for (int c = 0; c < nc; c++)
                for (int c2 = 0; c2 < nSeries[c]; c2++)
                {
                    row[off[c] + c2] = Value(s, cols[c], c2, units);
                    if (!double.IsNaN(row[off[c] + c2])) any = true;
                }
            if (!any) continue;
            ms.Add(s.UnixMs);
            raw.Add(row);
        }
        if (ms.Count == 0) return empty;

        // Assumes samples arrive in time order, since ms[0] and ms[^1] are taken as the ends.
        long b0 = boundBySelection ? lo : ms[0];
        long b1 = boundBySelection ? hi : ms[^1];
        // A window that is a single instant (one sample under All) is widened to one second so
        // bucket width stays positive.
        if (b1 <= b0) b1 = b0 + 1000;
        long gapMs = (long)(GapSeconds(window) * 1000);

        var model = empty with { FullFromMs = b0, FullToMs = b1, RawCount = ms.Count };

        // Overview stripe: the first track's main column over the whole range.
        int cLo = Math.Max(1, Math.Min(overviewBuckets, ms.Count));
        int firstOut = off[0] + nMain[0];
        // Only the first track's main column is bucketed here (c0 = firstOut, one column), so
        // index 0 in the coarse grid is that column.
        var coarse = Bucketize(ms, raw, b0, b1, cLo, firstOut, 1, modes);
        double[] overview = Collapse(coarse, 0, modes[firstOut], gapMs);

        // 2. Zoom (fractions of the whole range) -> a window in UNIX ms, the same system as the grid.
        (double zf, double zt) = ClampZoom(zoomFrom, zoomTo);
        long reqLo = b0 + (long)Math.Round(zf * (b1 - b0));
        long reqHi = b0 + (long)Math.Round(zt * (b1 - b0));
        // One second is enough to keep the zoomed grid width above zero.
        if (reqHi <= reqLo) reqHi = reqLo + 1000;                       // span collapsed by rounding

        // How many recorded samples fall in the zoomed window drives how many buckets it resolves.
        int inWin = 0;
        foreach (long t in ms) if (t >= reqLo && t <= reqHi) inWin++;

        // 3. Resolve at most targetBuckets over the zoomed window and trim empty buckets at both ends.
        int reqN = Math.Max(1, Math.Min(targetBuckets, inWin));
        Grid fine = Bucketize(ms, raw, reqLo, reqHi, reqN, 0, cols0, modes);

        int a = 0, z = reqN - 1;
        while (a <= z && !fine.Any[a]) a++;
        while (a < z && !fine.Any[z]) z--;
        // Every bucket is empty: the model keeps the overview stripe and the full range but has no
        // times or tracks.
        if (a > z) return model with { Overview = overview };

        int n = z - a + 1;
        var times = new long[n];
        // Times are bucket left edges, offset by the trimmed leading count a; e.g. reqLo 0, width
        // 1000, a 3 gives 3000, 4000, ...
        for (int i = 0; i < n; i++) times[i] = reqLo + (long)Math.Round((a + i) * fine.Width);

        // Printed figures per column over the exact samples inside the zoomed window.
        var minV = new double[cols0];
        var maxV = new double[cols0];
        var sumV = new double[cols0];
        var cntV = new int[cols0];
        var lastV = new double[cols0];
        // Zero start works with >= because only samples with UnixMs > 0 reach the list.
        var lastMs = new long[cols0];
        Array.Fill(minV, double.NaN);
        Array.Fill(maxV, double.NaN);
        Array.Fill(lastV, double.NaN);
        for (int s = 0; s < ms.Count; s++)
        {
            long t = ms[s];
            if (t < reqLo || t > reqHi) continue;
            double[] rowv = raw[s];
            for (int c = 0; c < cols0; c++)
            {
                double v = rowv[c];
                if (double.IsNaN(v)) continue;
                ParamSecondAccumulator.MinMax(ref minV[c], ref maxV[c], v);
                sumV[c] += v;
                cntV[c]++;
                // >= rather than >, so among samples sharing one timestamp the later one in list
                // order is quoted.
                if (t >= lastMs[c])
                {
                    lastMs[c] = t;
                    lastV[c] = v;
                }
            }
        }

        ParamTrackSlot[] slots = Slots(cols);
        var tracks = new ParamChartTrack[nc];
        for (int c = 0; c < nc; c++)
        {
            var series = new double[nSeries[c]][];
            // Sentinels mean no finite value was seen; they are reset to 0 below so the range
            // maths stays finite.
            double rawMin = double.MaxValue, rawMax = double.MinValue;
            for (int c2 = 0; c2 < nSeries[c]; c2++)
            {
                double[] cV = Collapse(fine, off[c] + c2, modes[off[c] + c2], gapMs);
                var col = new double[n];
                Array.Copy(cV, a, col, 0, n);
                series[c2] = col;
                foreach (double v in col)
                {
                    if (double.IsNaN(v)) continue;
                    if (v < rawMin) rawMin = v;
                    if (v > rawMax) rawMax = v;
                }
            }
            if (rawMin == double.MaxValue) { rawMin = 0; rawMax = 0; }

            // Each track has its own Y range with 8 % headroom; a flat track gets a small band around it.
            double floor = (rawMax - rawMin) * 0.08;
            // Flat or empty track: band of 5 % of its value, at least 1, so yLow < yHigh. E.g.
            // constant 50 gives 47.5..52.5; constant 0 gives -1..1.
            if (floor < 1e-9) floor = Math.Max(Math.Abs(rawMax) * 0.05, 1);
            double yLow = rawMin - floor;
            double yHigh = rawMax + floor;

            int ci = off[c] + nMain[c];
            double? avg = cntV[ci] > 0 ? sumV[ci] / cntV[ci] : null;
            tracks[c] = new ParamChartTrack(cols[c], slots[c], series, yLow, yHigh,
                RideScreen.NiceTicks(yLow, yHigh, 4).ToArray(),
                Stat(minV[ci]), avg, Stat(maxV[ci]), Stat(lastV[ci]));
        }

        return model with { TimesMs = times, Tracks = tracks, Overview = overview };
    }

    /// <summary>True when every series is NaN at index <paramref name="i"/>.</summary>
    internal static bool AllSeriesEmptyAt(double[][] series, int i)
    {
        foreach (double[] col in series)
            if (!double.IsNaN(col[i])) return false;
        return true;
    }
}
