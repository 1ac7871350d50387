/*
 * Turns a TelemetryLog into what the ride screen draws. Build samples a time window into stacked
 * charts that share one frame axis, and IndexAtFraction maps a position across the chart width
 * back to a frame. Track fits GPS fixes into a w×h field and splits the route at gaps longer than
 * GpsGapMs, the same rule Build uses for its GPS bar. Tiles formats a RideSummary, and RideJoin
 * merges the logs of one ride onto the first part's clock.
 */
using System.Globalization;

namespace EucAppProject.Mobile.Services;

/// <summary>Одна линия участка: имя для легенды, цвет и значения по кадрам RideStackData.Ms.</summary>
public sealed record StackLine(string Name, string ColorHex, double[] Values);

/// <summary>Участок стопки графиков: подпись, доля высоты, ось и линии.</summary>
public sealed record StackChart(string Label, string Unit, float Height, double AxisLo, double AxisHi,
    IReadOnlyList<double> Ticks, IReadOnlyList<StackLine> Lines, bool WithAlerts);

/// <summary>Кадры экрана поездки: время кадров, участки графиков, тревоги и полоса GPS.</summary>
public sealed class RideStackData
{
    /// <summary>
    /// IndexAtFraction binary-searches this array, so it relies on frame times in ascending order;
    /// each StackLine.Values array holds one value per entry here.
    /// </summary>
    public long[] Ms { get; init; } = Array.Empty<long>();
    public IReadOnlyList<StackChart> Charts { get; init; } = Array.Empty<StackChart>();
    /// <summary>
    /// Times from log.PwmNear between the first and last sample of the window, whether or not those
    /// samples were picked as frames.
    /// </summary>
    public IReadOnlyList<long> AlertMs { get; init; } = Array.Empty<long>();
    /// <summary>Отрезки с фиксацией GPS, от и до, мс.</summary>
    public IReadOnlyList<(long From, long To)> GpsSegs { get; init; } = Array.Empty<(long, long)>();
    /// <summary>Пропуски GPS между отрезками, мс.</summary>
    public IReadOnlyList<(long From, long To)> GpsGaps { get; init; } = Array.Empty<(long, long)>();
    public bool Empty => Ms.Length == 0;

    /// <summary>Кадр под долей ширины графика: ближайший по времени.</summary>
    public int IndexAtFraction(double frac)
    {
        if (Ms.Length == 0) return -1;
        // Maps the clamped fraction onto the span of frame times: for Ms = {0, 1000, 3000} and
        // frac 0.6, t = 1800.
        long t = Ms[0] + (long)Math.Round(Math.Clamp(frac, 0, 1) * (Ms[^1] - Ms[0]));
        int i = Array.BinarySearch(Ms, t);
        if (i >= 0) return i;
        i = ~i;
        if (i <= 0) return 0;
        if (i >= Ms.Length) return Ms.Length - 1;
        // A miss gives the complement of the insertion point, 2 for t = 1800. The closer neighbour
        // wins, and a tie goes to the earlier frame: 800 is not more than 1200, so the result is
        // frame 1.
        return t - Ms[i - 1] <= Ms[i] - t ? i - 1 : i;
    }
}

/// <summary>Маршрут поездки в координатах поля: отрезки цветом скорости, связки пропусков, курсор.</summary>
public sealed class RideTrackShape
{
    public bool Empty => Segments.Count == 0;
    /// <summary>
    /// Each point carries its SpeedRamp index as its colour; a new inner list starts after every
    /// GPS gap.
    /// </summary>
    public List<List<(float x, float y, int color)>> Segments { get; } = new();
    public List<(float x1, float y1, float x2, float y2)> GapLinks { get; } = new();
    public float StartX, StartY, EndX, EndY;
    public bool CloseLoop;
    /// <summary>
    /// CurStale means the fix shown at the cursor is more than GpsGapMs from the cursor time.
    /// CurHeadingDeg is measured clockwise from screen up.
    /// </summary>
    public bool HasCursor, CurStale;
    public float CurX, CurY, CurHeadingDeg;
}

/// <summary>
/// Данные экрана поездки из журнала: стопка графиков, маршрут, плитки «в цифрах».
/// Чистые функции: журнал на входе, числа и координаты на выходе.
/// </summary>
public static class RideScreen
{
    /// <summary>Пропуск GPS дольше этого рвёт отрезок маршрута.</summary>
    public const long GpsGapMs = 5000;
    /// <summary>Старт и финиш ближе этого — «круг».</summary>
    public const double LoopM = 50;
    public const double HotPwm = 80, HotTempC = 70;

    /// <summary>Цвета скорости маршрута: до 10, 20, 30, 40, 50 км/ч и быстрее.</summary>
    public static readonly string[] SpeedRamp = { "#7FB3F5", "#4FC3A1", "#A6D854", "#FFD54F", "#FF9F43", "#E5484D" };
    public static readonly string[] SpeedRampLabels = { "<10", "10–20", "20–30", "30–40", "40–50", "50+" };

    /// <summary>
    /// One colour step per 10 km/h, with the sign ignored: −37 km/h gives 3, and anything from 50
    /// km/h up clamps to 5.
    /// </summary>
    public static int SpeedColor(double kmh) => Math.Clamp((int)(Math.Abs(kmh) / 10), 0, SpeedRamp.Length - 1);

    /// <summary>Шаг кнопки «кадр»: чем дольше держат, тем шире шаг.</summary>
    public static int HoldStep(long heldMs) => heldMs < 1000 ? 1 : heldMs < 3000 ? 5 : 20;

    /// <summary>Круглые деления оси между lo и hi, около n штук.</summary>
    public static IEnumerable<double> NiceTicks(double lo, double hi, int n)
    {
        // Yields nothing for an empty or inverted range, a non-positive count, a NaN low end or an
        // infinite high end.
        if (!(hi > lo) || n <= 0 || double.IsNaN(lo) || double.IsInfinity(hi)) yield break;
        double raw = (hi - lo) / n;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double f = raw / mag;
        // The step is 1, 2, 5 or 10 times a power of ten. For 0..47 with n = 3: raw = 15.67, mag =
        // 10, f = 1.567, step = 20, so the ticks are 0, 20 and 40.
        double step = (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10) * mag;
        // The tolerance keeps hi itself when repeated addition lands just above it, and rounding
        // to ten places trims float noise from the ticks.
        for (double v = Math.Ceiling(lo / step) * step; v <= hi + step * 1e-9; v += step)
            yield return Math.Round(v, 10);
    }

    /// <summary>
    /// Стопка графиков окна [fromMs, toMs] (по умолчанию вся поездка), не больше maxPoints кадров:
    /// скорость; заряд; ШИМ и напряжение; ток; температура.
    /// </summary>
    public static RideStackData Build(TelemetryLog log, int maxPoints, long fromMs = long.MinValue, long toMs = long.MaxValue)
    {
        var all = log.Samples.Where(s => s.Ms >= fromMs && s.Ms <= toMs).ToList();
        if (all.Count == 0) return new RideStackData();
        var pick = all;
        if (maxPoints > 0 && all.Count > maxPoints)
        {
            pick = new List<TelemetrySample>(maxPoints);
            // Picks evenly spaced samples that include the first and last; the long cast keeps the
            // product from overflowing int. With 1001 samples and maxPoints 11, the indices are 0,
            // 100, …, 1000.
            for (int k = 0; k < maxPoints; k++) pick.Add(all[(int)((long)k * (all.Count - 1) / (maxPoints - 1))]);
        }
        int cells = CellsFor(log);
        var ms = pick.Select(s => s.Ms).ToArray();
        double[] Of(Func<TelemetrySample, double> f) => pick.Select(f).ToArray();
        var kmh = Of(s => Math.Abs(s.SpeedKmh));
        // When the pack size is unknown (cells is 0), every battery value is 0.
        var bat = Of(s => cells > 0 && s.VoltageV > 0 ? BatteryCurve.Percent(s.VoltageV, cells) : 0);
        var pwm = Of(s => s.PwmPercent);
        var volt = Of(s => s.VoltageV);
        var amp = Of(s => s.BatteryA);
        var temp = Of(s => s.TempC);

        // Heights are relative shares of the stack: speed gets 2, PWM with voltage gets 1.2, and
        // the others get 1. Only the speed and PWM charts take alert marks.
        var charts = new List<StackChart>
        {
            Chart(L.T("wwidget.k.speed.title"), L.T("unit.kmh"), 2, true, new StackLine(L.T("wwidget.k.speed.short"), "#3987E5", kmh)),
            Chart(L.T("wwidget.k.battery_percent.title"), "%", 1, false, new StackLine(L.T("wwidget.k.battery_percent.short"), "#4FC3A1", bat)),
            Chart(L.T("wwidget.k.pwm.title") + " · " + L.T("wwidget.k.voltage.title"), "", 1.2f, true,
                new StackLine(L.T("wwidget.k.pwm.short"), "#FF9F43", pwm), new StackLine(L.T("wwidget.k.voltage.short"), "#A78BFA", volt)),
            Chart(L.T("wwidget.k.battery_current.title"), "A", 1, false, new StackLine(L.T("wwidget.k.battery_current.short"), "#FFD54F", amp)),
            Chart(L.T("wwidget.k.temperature.title"), "°C", 1, false, new StackLine(L.T("wwidget.k.temperature.title"), "#E5484D", temp)),
        };

        // The alert range and GPS bar use the whole window, not just the picked frames.
        long lo = all[0].Ms, hi = all[^1].Ms;
        var segs = new List<(long, long)>();
        var gaps = new List<(long, long)>();
        long segFrom = -1, segTo = -1;
        foreach (var s in all)
        {
            if (s.Lat == null) continue;
            // A fix more than GpsGapMs after the previous one closes the segment and records the
            // gap. Fixes at 0, 1000 and 9000 ms give segments (0, 1000) and (9000, 9000) and the
            // gap (1000, 9000).
            if (segFrom >= 0 && s.Ms - segTo > GpsGapMs) { segs.Add((segFrom, segTo)); gaps.Add((segTo, s.Ms)); segFrom = -1; }
            if (segFrom < 0) segFrom = s.Ms;
            segTo = s.Ms;
        }
        if (segFrom >= 0) segs.Add((segFrom, segTo));
        return new RideStackData
        {
            Ms = ms,
            Charts = charts,
            AlertMs = log.PwmNear.Where(t => t >= lo && t <= hi).ToList(),
            GpsSegs = segs,
            GpsGaps = gaps,
        };
    }

    private static StackChart Chart(string label, string unit, float height, bool alerts, params StackLine[] lines)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var l in lines)
            foreach (var v in l.Values)
                if (!double.IsNaN(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
        // With no non-NaN value the axis falls back to 0..1. The low end is pulled down to at most
        // zero, and the range is made at least 1 wide so that a flat line still gets ticks.
        if (lo > hi) { lo = 0; hi = 1; }
        lo = Math.Min(0, lo);
        if (hi - lo < 1) hi = lo + 1;
        var ticks = NiceTicks(lo, hi, 3).ToList();
        return new StackChart(label, unit, height, lo, hi, ticks, lines, alerts);
    }

    /// <summary>Банки для процента: по имени колеса, иначе самое малое число, чьё «полное» напряжение не ниже пика журнала.</summary>
    private static int CellsFor(TelemetryLog log)
    {
        int byName = WheelCells.FromBleName(log.DeviceName);
        if (byName > 0) return byName;
        double max = log.Samples.Count == 0 ? 0 : log.Samples.Max(s => s.VoltageV);
        if (max <= 0) return 0;
        // Without a name match, this takes the first entry of WheelCells.Common whose full voltage
        // reaches 98% of the log's peak; no match or no positive voltage gives 0.
        foreach (var c in WheelCells.Common) if (WheelCells.FullVolts(c) >= max * 0.98) return c;
        return 0;
    }

    /// <summary>Маршрут в поле w×h с отступом pad; курсор — точка GPS на cursorMs (−1 — без курсора).</summary>
    public static RideTrackShape Track(TelemetryLog log, float w, float h, float pad = 12, long cursorMs = -1)
    {
        var t = new RideTrackShape();
        // Fixes need both coordinates; the lat and lon lists passed to Mini have equal length, so
        // point i belongs to fixes[i].
        var fixes = log.Samples.Where(s => s.Lat is double && s.Lon is double).ToList();
        var pts = RideGraph.Mini(fixes.Select(s => s.Lat!.Value).ToList(), fixes.Select(s => s.Lon!.Value).ToList(), w, h, pad);
        if (pts.Count == 0) return t;
        (float x, float y) P(int i) => (pts[i].X, pts[i].Y);

        List<(float, float, int)>? seg = null;
        for (int i = 0; i < fixes.Count; i++)
        {
            var s = fixes[i];
            var (x, y) = P(i);
            // A new segment starts at the first fix and after any gap over GpsGapMs; a gap link
            // joins the previous fix to this one.
            if (i == 0 || s.Ms - fixes[i - 1].Ms > GpsGapMs)
            {
                if (seg != null)
                {
                    var (px, py) = P(i - 1);
                    t.GapLinks.Add((px, py, x, y));
                }
                seg = new List<(float, float, int)>();
                t.Segments.Add(seg);
            }
            seg!.Add((x, y, SpeedColor(s.GpsKmh ?? s.SpeedKmh)));
        }
        (t.StartX, t.StartY) = P(0);
        (t.EndX, t.EndY) = P(fixes.Count - 1);
        t.CloseLoop = fixes.Count > 2 && Haversine.M(fixes[0].Lat!.Value, fixes[0].Lon!.Value,
            fixes[^1].Lat!.Value, fixes[^1].Lon!.Value) <= LoopM;

        if (cursorMs >= 0)
        {
            // The cursor snaps to the last fix at or before cursorMs, or to the first fix when the
            // cursor is earlier than all fixes.
            int i = fixes.FindLastIndex(s => s.Ms <= cursorMs);
            if (i < 0) i = 0;
            var c = fixes[i];
            (t.CurX, t.CurY) = P(i);
            t.HasCursor = true;
            // The cursor is stale when that fix is more than GpsGapMs from the cursor time, as
            // inside a GPS gap or before the first fix.
            t.CurStale = Math.Abs(cursorMs - c.Ms) > GpsGapMs;
            if (i > 0)
            {
                var (ax, ay) = P(i - 1);
                // The heading stays 0 when the previous point is within 0.01 of the current one,
                // since there is then no direction to measure.
                if (Math.Abs(t.CurX - ax) + Math.Abs(t.CurY - ay) > 0.01f)
                    t.CurHeadingDeg = (float)(Math.Atan2(t.CurX - ax, ay - t.CurY) * 180 / Math.PI);
            }
        }
        return t;
    }

    /// <summary>Плитки «в цифрах»: подпись, значение, единица, пояснение и «горячо».</summary>
    public static List<(string Title, string Value, string Unit, string Sub, bool Hot)> Tiles(RideSummary r)
    {
        var ci = L.NumCulture;
        // Moving time uses whole TotalHours, so 9000 s shows as 2:30 and a ride longer than a day
        // keeps counting hours.
        var moving = TimeSpan.FromSeconds(r.MovingSec);
        var tiles = new List<(string, string, string, string, bool)>
        {
            (L.T("wwidget.k.trip_distance.title"), r.Km.ToString("0.0", ci), L.T("unit.km"), "", false),
            (L.T("wwidget.k.moving_time.title"), $"{(int)moving.TotalHours}:{moving.Minutes:00}", "",
                L.T("wwidget.k.total_time.title") + " " + TimeSpan.FromSeconds(r.DurationSec).ToString(@"h\:mm", CultureInfo.InvariantCulture), false),
            (L.T("wwidget.k.max_speed.title"), r.MaxKmh.ToString("0", ci), L.T("unit.kmh"), "", false),
            (L.T("wwidget.k.avg_moving_speed.title"), r.AvgMovingKmh.ToString("0.0", ci), L.T("unit.kmh"), "", false),
            (L.T("wwidget.k.max_pwm.title"), r.MaxPwm.ToString("0", ci), "%", "", r.MaxPwm >= HotPwm),
            (L.T("wwidget.k.max_temp.title"), r.MaxTempC.ToString("0", ci), "°C", "", r.MaxTempC >= HotTempC),
        };
        // Energy and minimum voltage appear only when the voltages are known; the per-km line is
        // blank unless WhPerKm is positive.
        if (!r.VoltsUnknown)
        {
            tiles.Add((L.T("wwidget.k.watt_hours.title"), r.Wh.ToString("0", ci), L.T("unit.wh"),
                r.WhPerKm > 0 ? L.T("wwidget.k.wh_per_km.short") + " " + r.WhPerKm.ToString("0.0", ci) + " " + L.T("unit.wh") + "/" + L.T("unit.km") : "", false));
            tiles.Add((L.T("wwidget.k.min_voltage.title"), r.MinVoltageV.ToString("0.0", ci), "V", "", false));
        }
        return tiles;
    }
}

/// <summary>Склейка файлов одной поездки в один журнал: время каждого следующего — от начала первого.</summary>
public static class RideJoin
{
    public static TelemetryLog Join(IReadOnlyList<TelemetryLog> parts)
    {
        if (parts.Count == 1) return parts[0];
        var first = parts[0];
        // Header fields come from the first part. Raw frames or unknown voltage in any part marks
        // the whole log, while PwmNear counts as known only if every part knows it.
        var log = new TelemetryLog
        {
            Source = first.Source, StartedUtc = first.StartedUtc, DeviceName = first.DeviceName,
            DeviceAddress = first.DeviceAddress,
            FromRawFrames = parts.Any(p => p.FromRawFrames),
            VoltsUnknown = parts.Any(p => p.VoltsUnknown),
            PwmNearKnown = parts.All(p => p.PwmNearKnown),
        };
        // This is the earliest time the next part may start: one second after the latest shifted
        // sample so far.
        long end = 0;
        foreach (var p in parts)
        {
            // A part with a known start sits at its real time; otherwise it follows the previous one.
            long shift = p.StartedUtc != default && first.StartedUtc != default
                ? (long)(p.StartedUtc - first.StartedUtc).TotalMilliseconds
                : end;
            // Overlap is clamped so that times never run backward. If the first part ends at 300
            // s, a second part stamped 250 s after the first's start is moved to 301 s.
            if (shift < end) shift = end;
            // Samples and IMU entries are shifted in place, so the times inside the input parts
            // change too.
            foreach (var s in p.Samples) { s.Ms += shift; log.Samples.Add(s); }
            foreach (var (ms, text) in p.Marks) log.Marks.Add((ms + shift, text));
            foreach (var ms in p.PwmNear) log.PwmNear.Add(ms + shift);
            foreach (var m in p.Imu) { m.Ms += shift; log.Imu.Add(m); }
            if (p.Samples.Count > 0) end = Math.Max(end, p.Samples[^1].Ms + 1000);
        }
        return log;
    }
}
