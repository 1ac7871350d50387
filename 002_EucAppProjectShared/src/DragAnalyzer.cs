/*
 * Times one drag run offline from recorded GPS and computes the quality figures reported beside
 * it. Analyze cleans the GPS, acceleration and wheel streams and finds the start from speed after
 * the trigger anchor. It estimates roughly when the target is reached, builds a speed profile
 * refined by acceleration, and takes the start and finish crossings from that profile. It then
 * measures GPS rate, accuracy and gaps, wheel gaps and spread, standing start and barometric
 * slope, plus a check against phone GPS for Dragy. A missing start or an implausible finish
 * returns an unfinished outcome built by Fail.
 */
namespace EucAppProject.Shared;

/// <summary>
/// Офлайн-анализ заезда по GPS (телефона или Dragy): старт и финиш по скорости GPS,
/// качество GPS, сверка с колесом и уклон по барометру.
/// </summary>
public static class DragAnalyzer
{
    /// <summary>Скорость, с которой заезд начался, км/ч.</summary>
    public const double StartKmh = DragWheelAnalyzer.StartKmh;
    /// <summary>
    /// Thresholds and look-back window are shared with DragWheelAnalyzer, so both analyzers detect
    /// starts the same way.
    /// </summary>
    public const double MovingKmh = DragWheelAnalyzer.MovingKmh;
    public const double StillKmh = DragWheelAnalyzer.StillKmh;
    public const double LookBackSec = DragWheelAnalyzer.LookBackSec;
    /// <summary>Заезд короче или длиннее этого не считается финишировавшим, сек.</summary>
    public const double MinRunSec = 0.3;
    public const double MaxRunSec = 300;

    public static DragOutcome Analyze(DragDiscipline d, DragRecording rec)
    {
        var gps = DragMath.Clean(rec.Gps, out _, out _);
        // Acceleration samples sorted by time for the profile fit.
        var acc = rec.Acc.OrderBy(a => a.T).ToList();
        var wheel = DragWheelAnalyzer.CleanWheel(rec.Wheel);
        // The source only labels the metrics; the analysis path is the same for Dragy and phone
        // GPS.
        var src = rec.FromDragy ? DragTimeSource.Dragy : DragTimeSource.Gps;

        // Ties every metrics record to this discipline and source; the check and slope sigma
        // default to their unknown values.
        DragRunMetrics Metrics(bool fin, double time, double dist, double maxKmh, double? slope, string note,
                               double gpsHz, double gpsAcc, double gpsGap, double spread, double wheelGap,
                               bool still, double charge, double check = DragWheelAnalyzer.CheckUnknownPct,
                               double checkSe = DragWheelAnalyzer.CheckUnknownPct, double runTop = 0, double slopeSe = -1)
            => new(d.Code, fin, time, dist, maxKmh, slope, note, gpsHz, gpsAcc, gpsGap, spread, wheelGap,
                   still, charge, src, GpsCheckPct: check, GpsCheckSePct: checkSe, RunTopKmh: runTop, SlopeSePct: slopeSe);
        // Unfinished outcome with zero time. It still reports top GPS speed from t0 on (all fixes
        // when t0 is NaN) and charge near the trigger, passing double.MaxValue when there is none.
        DragOutcome Fail(double t0) => new(Metrics(false, 0, 0, MaxKmh(gps, t0, double.MaxValue), null, "",
                                               0, 0, 0, 0, 0, false, DragWheelAnalyzer.ChargeNear(wheel, double.IsNaN(rec.TriggerT) ? double.MaxValue : rec.TriggerT)),
                                           t0, double.NaN, 0, 0, Array.Empty<(double, double)>(), Array.Empty<(double, double)>());
        // Fewer than three fixes cannot give a start with a point before it.
        if (gps.Count < 3) return Fail(double.NaN);

        // 1) старт: первая точка после якоря со скоростью движения
        var anchorT = !double.IsNaN(rec.TriggerT) ? rec.TriggerT - 2 : gps[0].T;
        // The anchor is 2 s before the trigger, or the first fix when there is none; e.g. a
        // trigger at 100 s searches from 98 s.
        var iS = -1;
        for (var k = 0; k < gps.Count; k++)
            if (gps[k].T >= anchorT && gps[k].SpeedMs * 3.6 >= MovingKmh) { iS = k; break; }
        // iS must be at least 1 so a fix before the start exists to bracket the crossing.
        if (iS < 1) return Fail(double.NaN);

        // 2) последняя точка покоя в окне до старта
        var iZ = -1;
        // Walks back no further than LookBackSec before the start, looking for a fix below
        // StartKmh.
        for (var k = iS - 1; k >= 0 && gps[k].T >= gps[iS].T - LookBackSec; k--)
            if (gps[k].SpeedMs * 3.6 < StartKmh) { iZ = k; break; }
        var approached = iZ >= 0;
        // Rolling start: no still fix in the window, so the fix just before iS becomes the base
        // point.
        if (!approached) iZ = iS - 1;

        // грубый момент достижения цели — конец окна подгонки по акселерометру
        var tTarget = double.NaN;
        if (d.Kind == DragKind.Speed)
        { for (var k = iZ; k < gps.Count; k++) if (gps[k].SpeedMs * 3.6 >= d.Target) { tTarget = gps[k].T; break; } }
        else
        {
            // Distance discipline: trapezoid integration of GPS speed from iZ; e.g. 10 and 12 m/s
            // one second apart add 11 m.
            var s = 0.0;
            for (var k = iZ + 1; k < gps.Count; k++)
            {
                s += (gps[k - 1].SpeedMs + gps[k].SpeedMs) / 2 * (gps[k].T - gps[k - 1].T);
                if (s >= d.Target) { tTarget = gps[k].T; break; }
            }
        }

        // профиль скорости по точкам GPS, короткие отрезки уточняются ускорением
        var tEnd = double.IsNaN(tTarget) ? gps[^1].T : tTarget + MinRunSec;
        var pr = gps.Select(g => (T: g.T, V: g.SpeedMs)).ToList();
        // The fit window runs from MinRunSec before the base fix to MinRunSec past the rough
        // target, or to the last fix if the target was never reached.
        var dir = DragAccFit.Direction(pr, acc, gps[iZ].T - MinRunSec, tEnd);
        var profile = new DragWheelAnalyzer.Profile(pr, acc, dir.UX, dir.UY);
        // With a still fix, t0 is the refined StartKmh crossing after iZ; otherwise, or when no
        // crossing is found, it is the base fix time.
        var t0 = approached ? profile.CrossUp(iZ, StartKmh / 3.6) : gps[iZ].T;
        if (double.IsNaN(t0)) t0 = gps[iZ].T;
        var tF = double.NaN;
        if (d.Kind == DragKind.Speed)
        {
            var v0 = d.Target / 3.6;
            for (var k = iZ; k < gps.Count - 1; k++)
            {
                // Only segments whose end reaches v0 are examined: the profile crossing wins if it
                // is after t0, else a fix already at v0 after t0.
                if (gps[k + 1].SpeedMs < v0) continue;
                var c = profile.CrossUp(k, v0);
                if (!double.IsNaN(c) && c > t0) { tF = c; break; }
                if (gps[k].SpeedMs >= v0 && gps[k].T > t0) { tF = gps[k].T; break; }
            }
        }
        else tF = profile.TimeAtDistance(iZ, t0, d.Target);
        // A finish must exist, and the run must last between MinRunSec and MaxRunSec; Fail(t0)
        // still keeps the start that was found.
        if (double.IsNaN(tF) || tF - t0 < MinRunSec || tF - t0 > MaxRunSec) return Fail(t0);

        var dist = profile.Distance(iZ, t0, tF);

        // 3) качество GPS: секунда до старта и сам заезд
        var w0 = t0 - 1.0;
        // GPS quality covers one second before the start through the finish.
        var inW = gps.Where(g => g.T >= w0 && g.T <= tF).ToList();
        // Fixes per second over that window; e.g. 55 fixes over 5.5 s gives 10 Hz.
        var gpsHz = inW.Count / (tF - w0);
        // Worst reported accuracy in the window, or DragRules.UnknownAccM when it has no fixes.
        var gpsAcc = inW.Count == 0 ? DragRules.UnknownAccM : inW.Max(g => g.AccM);
        var gap = MaxGap(gps.Select(g => g.T).ToList(), w0, tF);

        // 4) колесо: пропуски на заезде и расхождение с GPS
        var ws = wheel.Where(w => w.T >= t0 && w.T <= tF).ToList();
        var wheelGap = MaxGap(wheel.Select(w => w.T).ToList(), t0, tF);
        var spread = DragMath.WheelSpread(gps, ws, 10, out _);
        // A standing start needs a still fix before the start and StoodBefore to hold.
        var still = approached && StoodBefore(wheel, gps, t0);
        // Top speed is taken up to the stop time, or 20 s past the finish; RunTopKmh is capped at
        // the finish instead.
        var slopeT = !double.IsNaN(rec.StopT) ? rec.StopT : tF + 20;
        var (slopePct, slopeSe, slopeNote) = Slope(rec, gps, t0);

        // 5) Dragy сверяется с GPS телефона
        double check = DragWheelAnalyzer.CheckUnknownPct, checkSe = DragWheelAnalyzer.CheckUnknownPct;
        if (rec.FromDragy)
        {
            // Dragy runs are compared with the phone's own GPS, turned into km/h samples; the
            // comparison starts MinRunSec after t0.
            var phone = DragMath.Clean(rec.PhoneGps, out _, out _)
                .Select(g => new DragWheel(g.T, g.SpeedMs * 3.6, -1)).ToList();
            (check, checkSe) = DragWheelAnalyzer.GpsCheck(gps, phone, t0 + MinRunSec, tF);
        }

        var m = Metrics(true, tF - t0, dist, MaxKmh(gps, t0, slopeT), slopePct, slopeNote, gpsHz, gpsAcc, gap,
                        spread, wheelGap, still, DragWheelAnalyzer.ChargeNear(wheel, t0), check, checkSe,
                        Math.Round(MaxKmh(gps, t0, tF), 2), slopeSe);
        // Chart paths cover 0.5 s on either side of the run, with time measured from t0.
        var pathFull = gps.Where(g => g.T >= t0 - 0.5 && g.T <= tF + 0.5)
                          .Select(g => (T: g.T - t0, Kmh: g.SpeedMs * 3.6)).ToList();
        var pathWheel = wheel.Where(w => w.T >= t0 - 0.5 && w.T <= tF + 0.5)
                             .Select(w => (T: w.T - t0, Kmh: w.Kmh)).ToList();
        // Reports 1 when the direction fit gave a positive PerTurn, otherwise 0.
        return new DragOutcome(m, t0, tF, profile.Shaped, dir.PerTurn > 0 ? 1 : 0, pathFull, pathWheel);
    }

    /// <summary>Самый длинный промежуток между отметками времени на отрезке [a,b], считая соседей
    /// за его краями; без отметок внутри — вся длина отрезка.</summary>
    public static double MaxGap(List<double> ts, double a, double b)
    {
        // NaN stamps are dropped and the rest sorted, so input order does not matter.
        var s = ts.Where(t => !double.IsNaN(t)).OrderBy(t => t).ToList();
        var prev = double.NaN;
        var gap = 0.0;
        var inside = false;
        foreach (var t in s)
        {
            // Stamps at or before a only set the neighbour for the first gap.
            if (t <= a) { prev = t; continue; }
            // Gap to the previous stamp, or to a when none precedes. Stamps 0.9, 1.3 and 2.0 on
            // [1,2] give gaps 0.4 and 0.7, so the result is 0.7.
            gap = Math.Max(gap, t - (double.IsNaN(prev) ? a : prev));
            prev = t;
            // The first stamp at or past b closes the last gap and ends the scan.
            if (t >= b) { inside = true; break; }
            inside = true;
        }
        if (!inside) return b - a;
        // Молчание после последней отметки до конца отрезка тоже пропуск.
        if (prev < b) gap = Math.Max(gap, b - prev);
        return gap;
    }

    /// <summary>
    /// Сигма уклона, %: разброс высот по барометру до старта и после остановки, приведённый к
    /// ошибке средних, делённый на путь.
    /// </summary>
    public static double SlopeSePct(List<double> before, List<double> after, double dist)
    {
        // Returns -1 when either side has fewer than two readings or the distance is not positive,
        // NaN included.
        if (before.Count < 2 || after.Count < 2 || !(dist > 0)) return -1;
        var hb = before.Select(DragMath.Altitude).ToList();
        var ha = after.Select(DragMath.Altitude).ToList();
        var sb = DragMath.Std(hb);
        var sa = DragMath.Std(ha);
        // Standard errors of the two means are added in quadrature; sigma 0.3 m over 9 readings
        // each gives about 0.14 m, or 0.14% over 100 m.
        var se = Math.Sqrt(sb * sb / hb.Count + sa * sa / ha.Count);
        return 100.0 * se / dist;
    }

    private static bool StoodBefore(List<DragWheel> wheel, List<DragGps> gps, double t0)
    {
        // No fixes in the 1.5 s before t0, or any fix at StillKmh or faster, means the rider was
        // not standing.
        var gs = gps.Where(x => x.T >= t0 - 1.5 && x.T < t0).ToList();
        if (gs.Count == 0 || gs.Any(x => x.SpeedMs * 3.6 >= StillKmh)) return false;
        // Колесо, если пишется, тоже должно стоять.
        return wheel.Where(x => x.T >= t0 - 1.5 && x.T <= t0 - 0.2).All(x => x.Kmh < StillKmh);
    }

    private static double MaxKmh(List<DragGps> gps, double from, double to)
    {
        var m = 0.0;
        foreach (var g in gps)
            if ((double.IsNaN(from) || g.T >= from) && g.T <= to) m = Math.Max(m, g.SpeedMs * 3.6);
        return m;
    }

    /// <summary>Уклон (%) по барометру: разность высот до старта и после остановки, делённая на путь по GPS.</summary>
    private static (double? Pct, double Se, string Note) Slope(DragRecording rec, List<DragGps> gps, double t0)
    {
        if (!rec.HasBaroSensor) return (null, -1, DragSlopeNotes.NoBaro);
        // Without a stop time, the note says whether the recording ended early.
        if (double.IsNaN(rec.StopT)) return (null, -1, rec.EndedEarly ? DragSlopeNotes.Early : DragSlopeNotes.NoStop);
        // Readings from 2 s to 0.3 s before the start, and 1.5 s from the stop.
        var before = rec.Baro.Where(b => b.T >= t0 - 2 && b.T <= t0 - 0.3).Select(b => b.Hpa).ToList();
        var after = rec.Baro.Where(b => b.T >= rec.StopT && b.T <= rec.StopT + 1.5).Select(b => b.Hpa).ToList();
        // With too few readings on either side, an early end is blamed only when the before side
        // was complete.
        if (before.Count < 3 || after.Count < 3)
            return (null, -1, rec.EndedEarly && before.Count >= 3 ? DragSlopeNotes.Early : DragSlopeNotes.BaroGap);
        double dist = 0;
        // The path is integrated between start and stop, not just over the timed run.
        var seg = gps.Where(g => g.T >= t0 && g.T <= rec.StopT).ToList();
        for (var i = 1; i < seg.Count; i++)
            dist += (seg[i - 1].SpeedMs + seg[i].SpeedMs) / 2.0 * (seg[i].T - seg[i - 1].T);
        // Under 15 m of travel gives no slope.
        if (dist < 15) return (null, -1, DragSlopeNotes.Short);
        // Positive when the stop is higher than the start; e.g. a 1.5 m rise over 150 m gives 1%.
        var dAlt = DragMath.Altitude(after.Average()) - DragMath.Altitude(before.Average());
        return (100.0 * dAlt / dist, SlopeSePct(before, after, dist), DragSlopeNotes.Measured);
    }
}
