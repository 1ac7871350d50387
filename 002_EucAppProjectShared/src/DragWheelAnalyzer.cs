/*
 * Scores a recorded run offline from its wheel speed trace. Analyze cleans the GPS, accelerometer
 * and wheel streams and scales wheel speeds through the calibration. It then finds the start and
 * the moment the target speed or distance is reached, using a Profile that may reshape short wheel
 * segments with projected acceleration. Next it compares wheel and GPS speeds, trying PathCheck
 * first and GpsCheck when PathCheck returns the unknown marker, and measures slope from the
 * barometer. A nonzero Correction or FinishCorrection reruns the private Analyze on a rescaled
 * calibration with correction turned off, so the recursion goes one level deep.
 */
namespace EucAppProject.Shared;

/// <summary>
/// Офлайн-анализ заезда по записи: старт и финиш по скорости колеса, проверка колеса по GPS,
/// поправка калибровки и уклон по барометру.
/// </summary>
public static class DragWheelAnalyzer
{
    /// <summary>
    /// Wheel thresholds in km/h: StartKmh marks rest before the start and the crossing that sets
    /// t0, MovingKmh the first moving point, and StillKmh the stillness test before t0. LookBackSec
    /// limits how far before the moving point a rest point is searched.
    /// </summary>
    public const double StartKmh      = 1.0;
    public const double MovingKmh     = 5.0;
    public const double StillKmh      = 1.5;
    public const double LookBackSec   = 4.0;

    /// <summary>Порог скорости и минимум точек GPS-проверки.</summary>
    public const double CheckMinKmh    = 8.0;
    public const int    CheckMinPoints = 3;
    /// <summary>Маркер «проверка неизвестна».</summary>
    public const double CheckUnknownPct     = 100.0;
    /// <summary>Минимум точек проверки при неизвестном лаге.</summary>
    public const int CheckMinPointsNoLag = 6;
    public const double DriftPriorPct = 2.5;
    /// <summary>Мёртвая зона поправки к колесу в долях сигмы проверки.</summary>
    public const double CorrDeadSe = 1.0;
    /// <summary>
    /// MaxCorrPct bounds both Correction and FinishCorrection to ±10 %.
    /// </summary>
    public const double MaxCorrPct          = 10.0;
    /// <summary>Версия правила поправки — записывается в метрики заезда.</summary>
    public const int    CorrRuleFull        = 1;
    /// <summary>
    /// The GpsCheck fallback window ends at the stop, but no later than this many seconds after the
    /// finish and no earlier than 2 s after it.
    /// </summary>
    public const double CheckAfterFinishSec = 15.0;

    /// <summary>Путевое сравнение GPS↔колесо.</summary>
    public const double PathEdgeKmh      = 1.0;
    /// <summary>
    /// PathMaxGapSec is the largest wheel gap PathCheck interpolates across; a GPS gap longer than
    /// this turns off the path estimate.
    /// </summary>
    public const double PathMaxGapSec    = 3.5;
    /// <summary>
    /// The path window ends at the first GPS point at least PathEndAfterStopSec past the stop,
    /// searched no further than PathEndMaxSec past it. A stop more than PathStopAfterFinishSec
    /// after the finish disables the path estimate.
    /// </summary>
    public const double PathEndAfterStopSec = 1.0;
    public const double PathEndMaxSec       = 2.5;
    public const double PathStopAfterFinishSec = 15.0;
    /// <summary>
    /// GpsNoiseMs sets the sigma floor in GpsCheck. PathCheck clamps its residual sigma between the
    /// Min and Max values and its correlation span between GpsNoiseCorrSec and GpsNoiseCorrMaxSec.
    /// </summary>
    public const double GpsNoiseMs = 0.15;
    public const double GpsNoiseMinMs = 0.05;
    public const double GpsNoiseMaxMs = 0.3;
    public const double GpsNoiseCorrSec = 1.5;
    public const double GpsNoiseCorrMaxSec = 5.0;

    /// <summary>Доля максимальной скорости заезда, с которой точка считается быстрой.</summary>
    public const double FastShare = 0.85;
    /// <summary>
    /// Fast points must lie between t0 and this many seconds after the finish. A fast estimate
    /// needs FastMinPoints points, and it overrides the path estimate only with at least
    /// FastSureSamples independent samples.
    /// </summary>
    public const double FastAfterFinishSec = 10.0;
    public const int    FastMinPoints = 2;
    public const double FastSureSamples = 3.0;

    /// <summary>Таус экспоненциального сглаживания колеса; ноль — чистый лаг.</summary>
    public static readonly double[] PathTaus = { 0.0, 0.3, 0.6, 0.9, 1.3, 1.8 };

    /// <summary>
    /// Упорядочивает точки колеса по времени, отбрасывая NaN, бесконечные скорости и повторы времени.
    /// </summary>
    public static List<DragWheel> CleanWheel(IEnumerable<DragWheel> raw)
    {
        var c = new List<DragWheel>();
        // Sorting first lets the strictly increasing time test drop repeated times, keeping the
        // first point seen for each; NaN times sort to the front and are skipped.
        foreach (var x in raw.OrderBy(x => x.T))
        {
            if (double.IsNaN(x.T) || double.IsNaN(x.Kmh) || double.IsInfinity(x.Kmh)) continue;
            if (c.Count > 0 && x.T <= c[^1].T) continue;
            c.Add(x);
        }
        return c;
    }

    /// <summary>
    /// Public entry: correction is always allowed, and DragThresholds.Default is used when no
    /// thresholds are given.
    /// </summary>
    public static DragOutcome Analyze(DragDiscipline d, DragRecording rec, DragCalibration cal,
                                      DateTime nowUtc, DragThresholds? th = null)
        => Analyze(d, rec, cal, nowUtc, true, th ?? DragThresholds.Default);

    /// <summary>
    /// With correct false the run is scored only on the given calibration; recursive calls pass
    /// false, so a rescaled calibration is never corrected again.
    /// </summary>
    private static DragOutcome Analyze(DragDiscipline d, DragRecording rec, DragCalibration cal,
                                      DateTime nowUtc, bool correct, DragThresholds th)
    {
        // Profile's binary searches rely on the accelerometer samples being sorted by time.
        var gps = DragMath.Clean(rec.Gps, out _, out _);
        var acc = rec.Acc.OrderBy(a => a.T).ToList();
        var wheel = CleanWheel(rec.Wheel);

        // Скорость колеса приводится к истинной по калибровке; очищенный сырой след сохраняется.
        var wheelRaw = wheel;
        // After this line only RawAt and StoodBefore read the uncalibrated wheel speeds.
        wheel = wheel.Select(w => new DragWheel(w.T, cal.TrueKmh(w.Kmh), w.ChargePct)).ToList();

        var age = Math.Round(cal.AgeDays(nowUtc), 1);
        // Initial factor: looked up at the target speed (20 km/h for distance runs) divided by the
        // factor at that speed, with the divisor floored at 0.5. It is replaced by the factor at
        // the raw finish speed once a finish is found.
        var kAtTarget = cal.Factor((d.Kind == DragKind.Speed ? d.Target : 20) / Math.Max(0.5, cal.Factor(d.Kind == DragKind.Speed ? d.Target : 20)));
        // Shared metrics builder: the time source is always Wheel, and the factor, top speed and
        // age come from the calibration in use.
        DragRunMetrics Metrics(bool fin, double time, double dist, double maxKmh, double? slope, string note,
                               double gpsHz, double gpsAcc, double gpsGap, double spread, double wheelGap,
                               bool still, double charge, double wheelHz, double check, int shaped,
                               double checkSe = CheckUnknownPct, double runTop = 0)
            => new(d.Code, fin, time, dist, maxKmh, slope, note, gpsHz, gpsAcc, gpsGap, spread, wheelGap,
                   still, charge, DragTimeSource.Wheel, Math.Round(kAtTarget, 5), cal.TopKmh, age, wheelHz, check, shaped,
                   checkSe, 0, runTop, -1, 0, 0);
        // Unfinished outcome: maximum speed from t0 (the whole trace when t0 is NaN), charge near
        // the trigger or the last known charge, checks at the unknown marker, a NaN finish and
        // empty plot series.
        DragOutcome Fail(double t0) => new(Metrics(false, 0, 0, MaxKmh(wheel, t0, double.MaxValue), null, "",
                                               0, 0, 0, 0, 0, false, ChargeNear(wheel, double.IsNaN(rec.TriggerT) ? double.MaxValue : rec.TriggerT), 0,
                                               CheckUnknownPct, 0, CheckUnknownPct, 0),
                                           t0, double.NaN, 0, 0, Array.Empty<(double, double)>(), Array.Empty<(double, double)>());
        // Fewer than three wheel points cannot give a rest point, a moving point and a crossing.
        if (wheel.Count < 3) return Fail(double.NaN);

        // 1) старт: первая точка после якоря со скоростью движения
        var anchorT = !double.IsNaN(rec.TriggerT) ? rec.TriggerT - 2 : wheel[0].T;
        var iS = -1;
        for (var k = 0; k < wheel.Count; k++)
            if (wheel[k].T >= anchorT && wheel[k].Kmh >= MovingKmh) { iS = k; break; }
        // The start needs a point before the moving point, so a match at index 0 fails just as no
        // match does.
        if (iS < 1) return Fail(double.NaN);

        // 2) последняя точка покоя в окне до старта
        var iZ = -1;
        // Scans backwards, nearest point first, within LookBackSec of the moving point; the first
        // point below StartKmh becomes the rest point.
        for (var k = iS - 1; k >= 0 && wheel[k].T >= wheel[iS].T - LookBackSec; k--)
            if (wheel[k].Kmh < StartKmh) { iZ = k; break; }
        var approached = iZ >= 0;
        // Without a rest point, the segment just before the moving point is used, and t0 is that
        // point's time rather than a crossing.
        if (!approached) iZ = iS - 1;

        // грубый момент достижения цели по точкам колеса
        var tTarget = double.NaN;
        // This coarse time only bounds the window for the direction fit; the exact finish is found
        // on the profile.
        if (d.Kind == DragKind.Speed)
        { for (var k = iZ; k < wheel.Count; k++) if (wheel[k].Kmh >= d.Target) { tTarget = wheel[k].T; break; } }
        else // Расстояние
        {
            var covered = 0.0;
            for (var k = iZ + 1; k < wheel.Count; k++)
            {
                // Trapezoid step: the mean speed in m/s times the interval. For example, 18 and 36
                // km/h over 1 s add 7.5 m.
                covered += (wheel[k - 1].Kmh + wheel[k].Kmh) / 2 / 3.6 * (wheel[k].T - wheel[k - 1].T);
                if (covered >= d.Target) { tTarget = wheel[k].T; break; }
            }
        }

        // ==== ЕДИНЫЙ ПРОФИЛЬ СКОРОСТИ =================
        var tEnd = double.IsNaN(tTarget) ? wheel[^1].T : tTarget + DragAnalyzer.MinRunSec;
        var pr = wheel.Select(w => (T: w.T, MPS: w.Kmh / 3.6)).ToList();
        // The travel direction used to project acceleration is fitted from MinRunSec before the
        // start point up to tEnd.
        var dir = DragAccFit.Direction(pr, acc, wheel[iZ].T - DragAnalyzer.MinRunSec, tEnd);
        var profile = new Profile(pr, acc, dir.UX, dir.UY);
        // t0 is the upward crossing of StartKmh between the rest point and the next point; when no
        // crossing is found it falls back to the rest point's time.
        var t0 = approached ? profile.CrossUp(iZ, StartKmh / 3.6) : wheel[iZ].T;
        if (double.IsNaN(t0)) t0 = wheel[iZ].T;
        var tF = double.NaN;
        if (d.Kind == DragKind.Speed)
        {
            var v0 = d.Target / 3.6;
            // Speed finish: only segments whose end point reaches the target are tried. The first
            // upward crossing after t0 wins; failing that, a segment start already at the target
            // after t0 gives its own time.
            for (var k = iZ; k < wheel.Count - 1; k++)
            {
                if (wheel[k + 1].Kmh / 3.6 < v0) continue;
                var c = profile.CrossUp(k, v0);
                if (!double.IsNaN(c) && c > t0) { tF = c; break; }
                if (wheel[k].Kmh / 3.6 >= v0 && wheel[k].T > t0) { tF = wheel[k].T; break; }
            }
        }
        else tF = profile.TimeAtDistance(iZ, t0, d.Target);
        // A finish too soon or too late after t0 counts as not finished, and t0 is kept in the
        // outcome.
        if (double.IsNaN(tF) || tF - t0 < DragAnalyzer.MinRunSec || tF - t0 > DragAnalyzer.MaxRunSec) return Fail(t0);

        // Distance is integrated on the same profile, so reshaped segments affect both time and
        // distance.
        var dist = profile.Distance(iZ, t0, tF);
        // фактор калибровки по сырой скорости колеса в момент финиша
        var rawAtFinish = RawAt(wheelRaw, tF);
        if (!double.IsNaN(rawAtFinish)) kAtTarget = cal.Factor(rawAtFinish);

        // 3) проверка GPS
        var w0 = t0 - 1.0;
        var inW = gps.Where(g => g.T >= w0 && g.T <= tF).ToList();
        var gpsHz = inW.Count / (tF - w0);
        var gpsAcc = inW.Count == 0 ? DragRules.UnknownAccM : inW.Max(g => g.AccM);
        var gap = DragAnalyzer.MaxGap(gps.Select(g => g.T).ToList(), w0, tF);
        // slopeT is the recorded stop or, without one, 20 s after the finish; it bounds the
        // reported maximum speed and the GpsCheck window.
        var slopeT = !double.IsNaN(rec.StopT) ? rec.StopT : tF + 20;
        // A lag is passed on only when the calibration marks it as known; NaN makes both checks
        // search for it.
        var lag0 = cal.LagKnown ? cal.LagSec : double.NaN;
        // PathCheck gets the maximum wheel speed on [t0, tF] as its reference top speed for fast
        // points.
        var (check, checkSe) = PathCheck(gps, wheel, t0, rec.StopT, lag0, tF, MaxKmh(wheel, t0, tF));
        // The fallback window starts MinRunSec after t0 and ends at the earlier of slopeT and tF +
        // CheckAfterFinishSec, but never before tF + 2.
        if (check >= CheckUnknownPct) { var r = GpsCheck(gps, wheel, t0 + DragAnalyzer.MinRunSec, Math.Max(tF + 2, Math.Min(slopeT, tF + CheckAfterFinishSec)), lag0); (check, checkSe) = r; }

        // 4) колёсная сторона — отрезок [t0,tF]
        var ws = wheel.Where(w => w.T >= t0 && w.T <= tF).ToList();
        // Rates are point counts per second of run; for example, 40 wheel points over 4 s give 10
        // Hz.
        var wheelHz = ws.Count / (tF - t0);
        var wheelGap = DragAnalyzer.MaxGap(wheel.Select(w => w.T).ToList(), t0, tF);
        var spread = DragMath.WheelSpread(gps, ws, 10, out var _);
        // Stillness is tested only when a rest point was found, using the raw wheel trace and GPS.
        var still = approached && StoodBefore(wheelRaw, gps, t0);
        var (slopePct, slopeSe, slopeNote) = Slope(rec, wheel, t0);

        // ==== ПОПРАВКА К КОЛЕСУ ==================================
        var corr = Correction(check, checkSe, th);
        // FinishCorrection is an alternative below both zero and corr, tried only under the
        // condition below.
        var corrFinish = FinishCorrection(check, checkSe);
        // Base metrics: maximum speed up to slopeT, run top speed up to the finish, slope sigma
        // and the correction rule version.
        var wheelBase = Metrics(true, tF - t0, dist, MaxKmh(wheel, t0, slopeT), slopePct, slopeNote, gpsHz, gpsAcc,
                                gap, spread, wheelGap, still, ChargeNear(wheel, t0), wheelHz, check, profile.Shaped,
                                checkSe, Math.Round(MaxKmh(wheel, t0, tF), 2))
                        with { SlopeSePct = slopeSe, CorrRule = CorrRuleFull };
        if (correct)
        {
            // A nonzero correction scales the calibration by 1 + corr/100 (for example, -3 % gives
            // 0.97) and rescores the whole run.
            var re = corr != 0 ? Analyze(d, rec, cal.Scaled(1 + corr / 100), nowUtc, false, th) : null;
            // The finish correction is tried when the rescored run, or the base run if corr is 0,
            // still finishes and the finish value is below both 0 and corr.
            var finish = corrFinish;
            // финишная поправка берётся, если с ней заезд не засчитывается
            if ((re?.Metrics.Finished ?? true) && finish < Math.Min(0.0, corr))
            { var re2 = Analyze(d, rec, cal.Scaled(1 + finish / 100), nowUtc, false, th);
              if (!re2.Metrics.Finished) { re = re2; corr = finish; } }
            // The rescored outcome keeps this pass's check values; when it finishes it also keeps
            // the factor from the uncorrected calibration.
            if (re != null)
                return re with { Metrics = re.Metrics with { GpsCheckPct = check, GpsCheckSePct = checkSe,
                                                              GpsCorrPct = Math.Round(corr, 2),
                                                              CalibK = re.Metrics.Finished ? wheelBase.CalibK : re.Metrics.CalibK } };
            wheelBase = wheelBase with { GpsCorrPct = 0.0 };
        }

        // Plot series hold GPS and wheel speeds in km/h, with times relative to t0, from 0.5 s
        // before the start to 0.5 s after the finish.
        var pathFull = gps.Where(g => g.T >= t0 - 0.5 && g.T <= tF + 0.5)
                          .Select(g => (T: g.T - t0, Kmh: g.SpeedMs * 3.6)).ToList();
        var pathWheel = wheel.Where(w => w.T >= t0 - 0.5 && w.T <= tF + 0.5)
                             .Select(w => (T: w.T - t0, Kmh: w.Kmh)).ToList();
        // The direction flag is 1 when the fit's PerTurn is positive, otherwise 0.
        return new DragOutcome(wheelBase, t0, tF, profile.Shaped, dir.PerTurn > 0 ? 1 : 0, pathFull, pathWheel);
    }

    /// <summary>Поправка по финишу: проверка минус её сигма, в пределах ±10 %; неизвестная проверка — 0.</summary>
    public static double FinishCorrection(double check, double checkSe)
    {
        // For example, check -4 % with sigma 1 % gives -5 %, and check 3 % with sigma 1 % gives 2
        // %.
        if (check >= CheckUnknownPct || checkSe >= CheckUnknownPct || double.IsNaN(check) || double.IsNaN(checkSe)) return 0;
        return Math.Clamp(check - checkSe, -MaxCorrPct, MaxCorrPct);
    }

    /// <summary>
    /// Поправка к колесу по GPS-проверке: мёртвая зона в одну сигму, потолок 10 %, при сильном
    /// занижении колеса — без ослабления, иначе ослабление по сигме проверки. Малые поправки обнуляются.
    /// </summary>
    public static double Correction(double check, double checkSe, DragThresholds? th = null)
    {
        if (check >= CheckUnknownPct || checkSe >= CheckUnknownPct || double.IsNaN(check) || double.IsNaN(checkSe)) return 0;
        // Excess beyond the dead zone: check 4 % with sigma 1 % leaves 3 %.
        var e = Math.Max(0, Math.Abs(check) - CorrDeadSe * checkSe);
        double corrected;
        // Below the negative drift limit, the excess is applied in full with a negative sign and
        // capped at -10 %; for example, check -8 % with sigma 1 % gives -7 %.
        if (check < -DragRules.DriftLimitPct(checkSe, th ?? DragThresholds.Default))
        { var raw = Math.Max(-e, -MaxCorrPct);
          if (Math.Abs(raw) < 0.05) return 0;
          return raw; }
        // Otherwise the excess is shrunk by 6.25/(6.25 + sigma²). Sigma 1 % gives about 0.862,
        // turning check 4 % into about 2.59 %; sigma 2.5 % halves it.
        var shrink = 6.25 / (6.25 + checkSe * checkSe);
        corrected = Math.Clamp(Math.Sign(check) * e * shrink, -MaxCorrPct, MaxCorrPct);
        return Math.Abs(corrected) < 0.05 ? 0 : corrected;
    }

    /// <summary>
    /// Путевое сравнение GPS с колесом: перебор лага и сглаживания колеса, оценка по пути до остановки
    /// или по быстрым точкам; результат — отклонение колеса в % и его сигма (100 — неизвестно).
    /// </summary>
    public static (double Pct, double Se) PathCheck(IReadOnlyList<DragGps> gps, IReadOnlyList<DragWheel> wheel,
                                                double t0, double stopT, double lagSec = double.NaN,
                                                double tF = double.NaN, double topKmh = double.NaN)
    { var unknown = (Pct: CheckUnknownPct, Se: CheckUnknownPct); if (double.IsNaN(t0) || wheel.Count < 2 || gps.Count < 2) return unknown;
    // Wheel estimates below 1 km/h, here in m/s, get zero weight, and their GPS speed is dropped
    // from the fit.
    const double cS = PathEdgeKmh / 3.6;
    double[] taus = PathTaus;
    int l0 = -1, sIdx = -1;
    // l0 is the last GPS point from 2.5 s before t0 to 0.2 s after it; the loop stops at the first
    // later point, so it assumes time-ordered GPS.
    for (var i = 0; i < gps.Count; i++)
    { if (gps[i].T <= t0 + 0.2 && gps[i].T >= t0 - 2.5) l0 = i;
      if (gps[i].T <= t0 + 0.2) continue; break; }
    // The path estimate needs that point and a stop after t0. When the finish is known, the stop
    // must also come no more than PathStopAfterFinishSec after it.
    var usePath = l0 >= 0 && !double.IsNaN(stopT) && stopT > t0 && (double.IsNaN(tF) || stopT <= tF + PathStopAfterFinishSec);
    if (usePath)
    { for (var i = l0; i < gps.Count; i++)
      { if (gps[i].T > stopT + PathEndMaxSec) break; if (gps[i].T >= stopT - 0.5) sIdx = i; if (gps[i].T >= stopT + PathEndAfterStopSec) break; }
      // sIdx is the first point at least PathEndAfterStopSec past the stop, or else the last point
      // from 0.5 s before the stop to PathEndMaxSec after it. The path must span more than one
      // point.
      usePath = sIdx > l0;
    }
    var lT = l0 >= 0 ? gps[l0].T : t0 - 1;
    var fastEnd = double.IsNaN(tF) ? double.NaN : tF + FastAfterFinishSec;
    // The window ends at the stop point in path mode. Otherwise it ends FastAfterFinishSec past
    // the finish, cut to PathEndMaxSec past any stop. With neither a path nor a finish, nothing
    // can be compared.
    var maxT = usePath ? gps[sIdx].T : !double.IsNaN(fastEnd) ? (double.IsNaN(stopT) ? fastEnd : Math.Min(fastEnd, stopT + PathEndMaxSec)) : double.NaN;
    if (double.IsNaN(maxT)) return unknown;
    var gG = new List<(double T, double MPS)>();
    foreach (var g in gps)
    { if (g.T < lT || g.T > maxT || double.IsNaN(g.SpeedMs)) continue;
      if (gG.Count > 0 && g.T <= gG[^1].T) continue;
      // A GPS gap above PathMaxGapSec disables the path estimate, but the point is still kept for
      // the fast estimate.
      if (gG.Count > 0 && g.T - gG[^1].T > PathMaxGapSec) usePath = false; gG.Add((g.T, g.SpeedMs)); }
    // The path estimate also needs CheckMinPoints GPS points at or above CheckMinKmh.
    if (gG.Count(x => x.MPS*3.6 >= CheckMinKmh) < CheckMinPoints) usePath = false;
    // Fast points have a wheel estimate of at least FastShare of the top speed; for example, 0.85
    // × 40 km/h = 34 km/h.
    var vFast = double.IsNaN(topKmh) || topKmh <= 0 ? double.NaN : FastShare * topKmh / 3.6;
    if (!usePath && double.IsNaN(vFast)) return unknown;
    var wt = wheel.Select(x => x.T).ToArray();
    var gDt = new double[gG.Count];
    // Each point's weight is its mean neighbouring interval divided by 1.5 s, capped at 1: 1 Hz
    // gives about 0.67 and 2 Hz about 0.33. End points use their single interval.
    for (var i = 0; i < gG.Count; i++)
    { var a = i > 0 ? gG[i].T-gG[i-1].T : i+1<gG.Count ? gG[i+1].T-gG[i].T : 1.0;
      var b = i+1<gG.Count ? gG[i+1].T-gG[i].T : a;
      gDt[i] = Math.Min(1, (a+b)/2/1.5); }
    var cand = new List<Cand>();
    var w = new double[gG.Count]; var gk = new double[gG.Count];
    // w and gk are refilled for each tau and lag, so Fast reads the current candidate.
    bool Fast(int k) => !double.IsNaN(vFast) && w[k] >= vFast && gG[k].T >= t0 && (double.IsNaN(fastEnd) || gG[k].T <= fastEnd);
    // Six smoothing constants times 37 lags from -0.30 s to 1.50 s in 0.05 s steps; the epsilon
    // keeps the last lag despite floating-point drift.
    foreach (var tauS in taus)
    { var cK = new double[wt.Length];
      // First-order lag filter of the wheel speed in m/s; tau 0 leaves it unsmoothed.
      for (var k = 0; k < wt.Length; k++)
      { var sg = wheel[k].Kmh / 3.6;
        cK[k] = k == 0 || tauS <= 0 ? sg : cK[k-1] + (sg - cK[k-1]) * (1 - Math.Exp(-(wt[k] - wt[k-1]) / tauS)); }
      // A candidate is anchored when no lag is known, or when its lag (plus tau when smoothed) is
      // within 0.15 s, or 0.3 s when smoothed, of the known lag.
      for (double lag = -0.30; lag <= 1.500000001; lag += 0.05)
      { var anchored = double.IsNaN(lagSec) || (tauS <= 0 ? Math.Abs(lag - lagSec) <= 0.150000001 : Math.Abs(lag + tauS - lagSec) <= 0.300000001);
        // Est interpolates the smoothed wheel speed at the GPS time minus the lag, and refuses
        // times outside the trace or across a wheel gap above PathMaxGapSec.
        var any = true; var num = 0.0; var den = 0.0;
        bool Est(double[] y, double t, out double ret)
        { ret = double.NaN;
          if (t < wt[0] || t > wt[^1]) return false;
          int a = 0, b = wt.Length - 1; while (b - a > 1) { var m = (a+b)/2; if (wt[m] <= t) a = m; else b = m; }
          if (wt[b]-wt[a] > PathMaxGapSec) return false;
          ret = y[a] + (y[b]-y[a]) * (t-wt[a])/Math.Max(1e-9, wt[b]-wt[a]); return true; }
        // A single GPS time the wheel trace cannot cover rejects the whole candidate.
        for (var k = 0; k < gG.Count; k++)
        { if (!Est(cK, gG[k].T - lag, out var est)) { any = false; break; }
          w[k] = est < cS ? 0 : est; gk[k] = w[k] > 0 ? gG[k].MPS : 0.0;
          num += gk[k] * w[k]; den += w[k] * w[k]; }
        // num/den is the least-squares GPS-to-wheel ratio through the origin; a candidate with no
        // moving point is skipped.
        if (!any || den <= 0) continue;
        var slowNum = 0.0; var slowDen = 0.0; var fastDen = 0.0; var fastNum = 0.0;   // быстрые точки и остальные подгоняются отдельно
        for (var k = 0; k < gG.Count; k++)
            if (Fast(k))
            { fastNum += gk[k] * w[k]; fastDen += w[k]*w[k]; }
            else { slowNum += gk[k] * w[k]; slowDen += w[k] * w[k]; }
        // Gives the overall, slow-only and fast-only ratios; a group with no weight uses the
        // overall ratio.
        var cS0 = num/den; var cSl = slowDen>0 ? slowNum/slowDen : cS0; var cF = fastDen>0 ? fastNum/fastDen : cS0;
        var res = 0.0; var gpsPath = 0.0; var moveSpan = 0.0; var wheelPath = 0.0; var moving = 0;
        // Sse is the residual sum of squares against the overall ratio. The paths integrate masked
        // speeds by trapezoids, and the moving span adds each interval with either end moving.
        for (var k = 0; k < gG.Count; k++)
        { var ek = gk[k] - cS0 * w[k]; res += ek * ek; if (w[k] > 0) moving++;
          if (k > 0) { var dt = gG[k].T - gG[k-1].T; gpsPath += (gk[k-1]+gk[k]) / 2 * dt; wheelPath += (w[k-1]+w[k]) / 2 * dt;
                       if (w[k] > 0 || w[k-1] > 0) moveSpan += dt; } }
        var fastK = double.NaN; var fastWeight = 0.0; var fastWheel = 0.0; var rms = 0.0;
        // The fast ratio weights each fast point by its interval weight and needs FastMinPoints
        // points; its residual RMS divides by count minus one.
        if (!double.IsNaN(vFast))
        { var ufs = 0.0; var ufw = 0.0; var fastCount = 0;
          for (var k = 0; k < gG.Count; k++)
          { if (w[k] < vFast || gG[k].T < t0 || (!double.IsNaN(fastEnd) && gG[k].T > fastEnd)) continue;
            ufs += gk[k] * w[k] * gDt[k]; ufw += w[k] * w[k] * gDt[k]; fastWeight += gDt[k]; fastCount++; }
          if (fastCount >= FastMinPoints && ufw > 0)
          { fastK = ufs / ufw; fastWheel = Math.Sqrt(ufw / fastWeight);
            var ufr = 0.0;
            for (var k = 0; k < gG.Count; k++)
              if (w[k] >= vFast && gG[k].T >= t0 && (double.IsNaN(fastEnd) || gG[k].T <= fastEnd))
              { var ur = gk[k] - fastK * w[k]; ufr += ur * ur; }
            rms = Math.Sqrt(ufr / Math.Max(1, fastCount - 1)); } }
        // Rho is the lag-one autocorrelation of residuals between consecutive moving points; each
        // residual uses the ratio of its own group.
        var bb = 0.0; var rr = 0.0;
        double Resid(int j) => gk[j] - (Fast(j) ? cF : cSl) * w[j];
        for (var k = 0; k < gG.Count; k++)
        { if (w[k] <= 0) continue; var xk = Resid(k);
          bb += xk * xk; if (k + 1 < gG.Count && w[k+1] > 0) rr += xk * Resid(k+1); }
        // Pp, the GPS-to-wheel path ratio, is kept only in path mode and when the wheel path
        // exceeds 1 m.
        cand.Add(new Cand(res, moving, anchored, usePath && wheelPath>1 ? gpsPath / wheelPath : double.NaN, wheelPath, moveSpan,
                          fastK, fastWheel, fastWeight, rms, bb>0 ? rr/bb : 0)); } }
    if (cand.Count == 0) return unknown;
    // Sigma comes from the best fit with three degrees of freedom removed; for example, Sse 0.9
    // over 12 points gives 0.316, clamped to 0.3 m/s.
    var bestAll = cand.Min(x => x.Sse); var first = cand.First(x => x.Sse == bestAll);
    var sigma = Math.Clamp(Math.Sqrt(bestAll / Math.Max(1, first.N - 3)), GpsNoiseMinMs, GpsNoiseMaxMs);
    // The anchored candidates replace the full set only if their best fit is within 4 sigma² of
    // the overall best.
    if (cand.Any(x => x.Fit))
    { var minFit = cand.Where(x => x.Fit).Min(x => x.Sse);
      if (minFit <= bestAll + 4.0 * sigma * sigma) cand = cand.Where(x => x.Fit).ToList(); }
    var best = cand.Min(x => x.Sse); var firstBest = cand.First(x => x.Sse == best);
    sigma = Math.Clamp(Math.Sqrt(best / Math.Max(1, firstBest.N - 3)), GpsNoiseMinMs, GpsNoiseMaxMs);
    // near always contains the best candidate, so the lists built from it below are never empty.
    var near = cand.Where(x => x.Sse <= best + 4.0 * sigma * sigma).ToList();
    var cadence = (gG[^1].T - gG[0].T) / Math.Max(1, gG.Count - 1);
    // Correlation span: cadence 1 s and Rho 0.5 give -2/ln 0.5 ≈ 2.89 s. Weak correlation keeps
    // 1.5 s, and Rho near 1 gives 5 s.
    var span = GpsNoiseCorrSec; if (firstBest.Rho > 0.05 && firstBest.Rho < 0.999) span = Math.Clamp(-2 * cadence / Math.Log(firstBest.Rho), GpsNoiseCorrSec, GpsNoiseCorrMaxSec);
    else if (firstBest.Rho >= 0.999) span = GpsNoiseCorrMaxSec;
    double pp = double.NaN, ep = double.NaN, pf = double.NaN, ef = double.NaN;
    if (!double.IsNaN(firstBest.Pp))
    { var pp2 = near.Where(x => !double.IsNaN(x.Pp)).Select(x => x.Pp).ToList();
      // Model spread is a quarter of the near candidates' range, relative to the best ratio, in
      // percent.
      var qp = (pp2.Max() - pp2.Min()) / 4.0 / firstBest.Pp * 100.0;
      var movSpan = Math.Max(cadence, firstBest.MoveSpan);
      // Noise term: sigma times the square root of moving span times correlation span, divided by
      // the wheel path. For example, 0.2 m/s, 10 s, 2 s and 100 m give about 0.89 %.
      var d = sigma * Math.Sqrt(movSpan * Math.Max(span, cadence)) / firstBest.Dw * 100.0;
      pp = (firstBest.Pp - 1) * 100.0; ep = Math.Sqrt(d * d + qp * qp); }
    if (!double.IsNaN(firstBest.Pf))
    { var pf2 = near.Where(x => !double.IsNaN(x.Pf)).Select(x => x.Pf).ToList();
      var qf = (pf2.Max() - pf2.Min()) / 4.0 / firstBest.Pf * 100.0;
      // Nf × 1.5 turns the capped interval weights back into seconds, so nsm counts fast samples
      // per correlation span.
      var nsm = Math.Max(1.0, firstBest.Nf * 1.5 / span);
      // Fast noise term: the larger of sigma and the fast RMS, divided by the fast wheel speed and
      // by the square root of the sample count.
      var d2 = Math.Max(sigma, firstBest.Ef) / Math.Max(1e-6, firstBest.Wf) / Math.Sqrt(nsm) * 100.0;
      pf = (firstBest.Pf - 1) * 100.0; ef = Math.Sqrt(d2 * d2 + qf * qf); }
    // The fast estimate wins when there is no path estimate, or when it has FastSureSamples
    // samples, exceeds three of its sigmas, and stands out more than the path estimate at two
    // sigmas.
    var finV = !double.IsNaN(pf) && (double.IsNaN(pp)
        || (firstBest.Nf * 1.5 / span >= FastSureSamples && Math.Abs(pf) > 3 * ef && Math.Abs(pf) - 2 * ef > Math.Abs(pp) - 2 * ep));
    var v = finV ? pf : pp; var e = finV ? ef : ep;
    if (double.IsNaN(v) || double.IsNaN(e)) return unknown;
    // Percent is clamped to ±99.9 and rounded to 0.01; sigma is clamped to 0.01..99.9 and rounded
    // to 0.001.
    return (Pct: Math.Round(Math.Clamp(v, -99.9, 99.9), 2), Se: Math.Round(Math.Clamp(e, 0.01, 99.9), 3));
    }

    /// <summary>
    /// Проверка GPS по отношениям скоростей на отрезке [a,b]: при неизвестном лаге сдвиг подбирается
    /// по наименьшему разбросу; результат — медианное отклонение в % и его сигма (100 — неизвестно).
    /// </summary>
    public static (double Pct, double Se) GpsCheck(IReadOnlyList<DragGps> gps, IReadOnlyList<DragWheel> wheel,
                                                double a, double b, double lagSec = double.NaN)
    {
        var unknown = (Pct: CheckUnknownPct, Se: CheckUnknownPct);
        // Only GPS points in [a, b] at or above CheckMinKmh count.
        var gSeg = gps.Where(x => x.T >= a && x.T <= b && x.SpeedMs*3.6 >= CheckMinKmh).ToList();
        if (gSeg.Count < CheckMinPoints || wheel.Count < 2) return unknown;
        double shift;
        // A point is dropped when the shifted wheel speed is NaN or at most 0.5 km/h, since a NaN
        // comparison is false.
        if (!double.IsNaN(lagSec))
        { shift = lagSec; gSeg = gSeg.Where(p => WheelAt(wheel, p.T - shift) > 0.5).ToList(); }
        else
        { gSeg = gSeg.Where(p => Enumerable.Range(0, 27)
                 .All(k => WheelAt(wheel, p.T - (-0.30 + k*0.05)) > 0.5)).ToList();
          // Without a lag, a point is kept only if all 27 shifts from -0.30 s to 1.00 s give wheel
          // speed above 0.5 km/h, so every shift compares the same points.
          if (gSeg.Count < CheckMinPointsNoLag) return unknown;
          // The shift with the smallest median absolute deviation of the ratios wins; ties keep
          // the earlier shift.
          shift = 0.0; var bestMad = double.MaxValue;
          for (var k = 0; k <= 26; k++)
          { var sh = -0.30 + k*0.05;
            var rs = gSeg.Select(p => p.SpeedMs*3.6 / WheelAt(wheel, p.T - sh)).ToList();
            var med = DragMath.Median(rs); var mad = DragMath.Median(rs.Select(x => Math.Abs(x-med)));
            if (mad < bestMad - 1e-12) { bestMad = mad; shift = sh; } } }
        if (gSeg.Count < CheckMinPoints) return unknown;
        var ratios = gSeg.Select(p => p.SpeedMs*3.6 / WheelAt(wheel, p.T - shift)).ToList();
        var med2 = DragMath.Median(ratios);
        // 1.4826 scales the MAD to a normal standard deviation, and 1.2533 turns it into the error
        // of a median. For example, 9 ratios with median 1.02 and MAD 0.01 give about 0.61 %.
        var mad2 = 1.4826 * DragMath.Median(ratios.Select(x => Math.Abs(x-med2)));
        var se = 1.2533 * mad2 / Math.Sqrt(ratios.Count) / med2 * 100.0;
        // A searched shift widens the sigma by half.
        if (double.IsNaN(lagSec)) se *= 1.5;
        // Floor from GPS speed noise: a mean of 10 m/s over 9 points gives about 0.63 %.
        se = Math.Max(se, 1.2533 * GpsNoiseMs / Math.Max(1, gSeg.Average(p => p.SpeedMs)) / Math.Sqrt(ratios.Count) * 100.0);
        return (Pct: Math.Round(Math.Clamp((med2 - 1) * 100.0, -99.9, 99.9), 2),
                Se: Math.Round(Math.Clamp(se, 0.01, 99.9), 3));
    }

    // ==================== ВСПОМОГАТЕЛЬНЫЕ ====================

    private static double RawAt(List<DragWheel> raw, double t) => WheelAt(raw, t);

    /// <summary>Значение сырого хода колеса в момент t (линейно между соседями; вне диапазона / большой пропуск → NaN).</summary>
    private static double WheelAt(IReadOnlyList<DragWheel> w, double t)
    {
        // Binary search keeps w[a].T ≤ t ≤ w[b].T; neighbours more than 0.6 s apart give NaN
        // instead of an interpolated value.
        if (w.Count == 0 || t < w[0].T || t > w[^1].T) return double.NaN;
        int a = 0, b = w.Count - 1;
        while (b - a > 1) { var m = (a + b) / 2; if (w[m].T <= t) a = m; else b = m; }
        if (w[b].T - w[a].T > 0.6) return double.NaN;
        return w[a].Kmh + (w[b].Kmh - w[a].Kmh) * (t - w[a].T) / Math.Max(1e-9, w[b].T - w[a].T);
    }

    /// <summary>
    /// Stillness needs at least three raw wheel points from 1.5 s to 0.2 s before t0, all below
    /// StillKmh, and every GPS point in the 1.5 s before t0 below it too; no GPS there still
    /// passes.
    /// </summary>
    private static bool StoodBefore(List<DragWheel> raw, List<DragGps> gps, double t0)
    {
        var ws = raw.Where(x => x.T >= t0 - 1.5 && x.T <= t0 - 0.2).ToList();
        if (ws.Count < 3 || ws.Any(x => x.Kmh >= StillKmh)) return false;
        return gps.Where(x => x.T >= t0 - 1.5 && x.T < t0).All(x => x.SpeedMs * 3.6 < StillKmh);
    }

    /// <summary>Заряд колеса в момент t (последнее известное значение; -1 — неизвестно).</summary>
    internal static double ChargeNear(List<DragWheel> wheel, double t)
    {
        double v = -1;
        foreach (var w in wheel)
        {
            if (w.ChargePct < 0) continue;
            // Negative charges are skipped; if no known charge precedes t, the first one after t
            // is used.
            if (w.T <= t) v = w.ChargePct; else { if (v < 0) v = w.ChargePct; break; }
        }
        return v;
    }

    /// <summary>
    /// Largest wheel speed in [from, to]; a NaN from removes the lower bound, and an empty range
    /// gives 0.
    /// </summary>
    private static double MaxKmh(List<DragWheel> wheel, double from, double to)
    {
        var m = 0.0;
        foreach (var w in wheel)
            if ((double.IsNaN(from) || w.T >= from) && w.T <= to) m = Math.Max(m, w.Kmh);
        return m;
    }

    /// <summary>
    /// Уклон (%) по барометру: разность высот до старта и после остановки, делённая на путь колеса.
    /// </summary>
    private static (double? Pct, double Se, string Note) Slope(DragRecording rec, List<DragWheel> wheel, double t0)
    {
        // Each missing input returns no slope, sigma -1 and a note.
        if (!rec.HasBaroSensor) return (null, -1, DragSlopeNotes.NoBaro);
        if (double.IsNaN(rec.StopT)) return (null, -1, rec.EndedEarly ? DragSlopeNotes.Early : DragSlopeNotes.NoStop);
        // Pressure is averaged from 2 s to 0.3 s before t0 and over 1.5 s after the stop; each
        // side needs three samples.
        var before = rec.Baro.Where(b => b.T >= t0 - 2 && b.T <= t0 - 0.3).Select(b => b.Hpa).ToList();
        var after  = rec.Baro.Where(b => b.T >= rec.StopT && b.T <= rec.StopT + 1.5).Select(b => b.Hpa).ToList();
        if (before.Count < 3 || after.Count < 3) return (null, -1, rec.EndedEarly && before.Count >= 3 ? DragSlopeNotes.Early : DragSlopeNotes.BaroGap);
        // пройденный путь между t0 и остановкой
        double dist = 0;
        var segW = wheel.Where(w => w.T >= t0 && w.T <= rec.StopT).ToList();
        for (var i = 1; i < segW.Count; i++)
            dist += (segW[i - 1].Kmh + segW[i].Kmh) / 2.0 / 3.6 * (segW[i].T - segW[i - 1].T);
        // Paths shorter than 15 m give no slope.
        if (dist < 15) return (null, -1, DragSlopeNotes.Short);
        var dAlt = DragMath.Altitude(after.Average()) - DragMath.Altitude(before.Average());
        // For example, a 0.5 m rise over 50 m of wheel path gives 1 %.
        return (100.0 * dAlt / dist, DragAnalyzer.SlopeSePct(before, after, dist), DragSlopeNotes.Measured);
    }

    /// <summary>
    /// One lag and tau candidate: Sse over N moving points, Fit for anchored, Pp with wheel path Dw
    /// and MoveSpan, Pf with fast wheel speed Wf, weight Nf and RMS Ef, and Rho.
    /// </summary>
    private readonly record struct Cand(double Sse, int N, bool Fit, double Pp, double Dw, double MoveSpan,
                                        double Pf, double Wf, double Nf, double Ef, double Rho);

    /// <summary>
    /// Профиль скорости по точкам колеса; короткие отрезки уточняются интегралом ускорения вдоль
    /// направления движения, если оно согласуется с приростом скорости.
    /// </summary>
    internal sealed class Profile
    {
        /// <summary>
        /// _p holds wheel times and speeds in m/s, and _a holds the time-sorted accelerometer
        /// samples projected onto _ux, _uy.
        /// </summary>
        private readonly List<(double T, double V)> _p;
        private readonly List<DragAcc> _a;
        private readonly double _ux;
        private readonly double _uy;
        private readonly bool _useAcc;
        /// <summary>
        /// Segments are cached by index, so each one is reshaped and counted in Shaped at most once
        /// however often it is read.
        /// </summary>
        private readonly Dictionary<int, List<(double T, double V)>> _cache = new();

        /// <summary>
        /// Grows as segments are first read, so its value depends on which segments the caller has
        /// reached.
        /// </summary>
        public int Shaped { get; private set; }

        public Profile(List<(double T, double V)> p, List<DragAcc> a, double ux, double uy)
        {
            _p = p;
            _a = a;
            _ux = ux;
            _uy = uy;
            _useAcc = a.Count > 0 && (ux != 0 || uy != 0);
        }

        /// <summary>
        /// Acceleration along the direction: east times _ux plus north times _uy.
        /// </summary>
        private double Along(int i) => _a[i].E * _ux + _a[i].N * _uy;

        /// <summary>
        /// Index of the first sample at or after t, or the count when there is none.
        /// </summary>
        private int LowerBound(double t)
        {
            int lo = 0, hi = _a.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                if (_a[mid].T < t) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Linear interpolation of the projected acceleration, held constant beyond the first and
        /// last samples.
        /// </summary>
        private double AlongAt(double t)
        {
            var i = LowerBound(t);
            if (i <= 0) return Along(0);
            if (i >= _a.Count) return Along(_a.Count - 1);
            return Along(i - 1) + (Along(i) - Along(i - 1)) * (t - _a[i - 1].T) / (_a[i].T - _a[i - 1].T);
        }

        /// <summary>
        /// Segment i runs from wheel point i to i+1, so i must be below the last index.
        /// </summary>
        public List<(double T, double V)> Seg(int i)
        {
            if (_cache.TryGetValue(i, out var cached)) return cached;
            var p0 = _p[i];
            var p1 = _p[i + 1];
            var seg = new List<(double T, double V)> { p0 };
            // Only gaps up to 0.6 s are reshaped; longer ones stay straight lines.
            if (_useAcc && p1.T - p0.T <= 0.6)
            {
                // inner holds the speed change integrated by trapezoids from the segment start to
                // each sample strictly inside it.
                var inner = new List<(double T, double S)>();
                var lastT = p0.T;
                var lastA = AlongAt(p0.T);
                var s = 0.0;
                var l = LowerBound(p0.T);
                while (l < _a.Count && _a[l].T < p1.T)
                {
                    if (_a[l].T > p0.T)
                    {
                        var a = Along(l);
                        s += 0.5 * (lastA + a) * (_a[l].T - lastT);
                        inner.Add((_a[l].T, s));
                        lastT = _a[l].T;
                        lastA = a;
                    }
                    l++;
                }
                // total adds the tail from the last sample to the segment end.
                var total = s + 0.5 * (lastA + AlongAt(p1.T)) * (p1.T - lastT);
                var dv = p1.V - p0.V;
                // Reshaping needs three inner samples, a speed change of at least 0.05 m/s, and an
                // integral of the same sign within a factor of two of it.
                if (inner.Count >= 3 && Math.Abs(dv) >= 0.05 && Math.Abs(total) > 1e-9 && Math.Sign(total) == Math.Sign(dv))
                {
                    var ratio = total / dv;
                    if (ratio >= 0.5 && ratio <= 2)
                    {
                        // The integral is rescaled to match the wheel change. For example, dv 1.0
                        // and total 0.8 give scale 1.25, so an inner value of 0.4 adds 0.5 m/s.
                        var scale = dv / total;
                        foreach (var (t, si) in inner)
                            seg.Add((t, p0.V + scale * si));
                        Shaped++;
                    }
                }
            }
            seg.Add(p1);
            _cache[i] = seg;
            return seg;
        }

        /// <summary>
        /// First upward crossing of v on the segment's sub-points; a sub-point at v counts only if
        /// the one before was below v.
        /// </summary>
        public double CrossUp(int i, double v)
        {
            if (i < 0 || i >= _p.Count - 1) return double.NaN;
            var seg = Seg(i);
            for (var k = 1; k < seg.Count; k++)
            {
                var (ta, va) = seg[k - 1];
                var (tb, vb) = seg[k];
                if (va < v && vb >= v) return ta + (v - va) / (vb - va) * (tb - ta);
            }
            return double.NaN;
        }

        /// <summary>
        /// Lazily yields pieces from segment j onward. It skips pieces ending at or before t0, cuts
        /// the piece spanning t0 at t0, and floors speeds at zero.
        /// </summary>
        private IEnumerable<(double Ta, double Va, double Tb, double Vb)> Pieces(int j, double t0)
        {
            for (var i = Math.Max(0, j); i < _p.Count - 1; i++)
            {
                var seg = Seg(i);
                for (var k = 1; k < seg.Count; k++)
                {
                    var (ta, va) = seg[k - 1];
                    var (tb, vb) = seg[k];
                    if (tb <= t0) continue;
                    if (ta < t0)
                    {
                        va += (vb - va) * (t0 - ta) / (tb - ta);
                        ta = t0;
                    }
                    if (tb - ta > 0) yield return (ta, Math.Max(0, va), tb, Math.Max(0, vb));
                }
            }
        }

        /// <summary>
        /// Trapezoid distance in metres from t0 to t1, interpolating within the piece that spans
        /// t1; a t1 past the trace gives the distance to its end.
        /// </summary>
        public double Distance(int j, double t0, double t1)
        {
            var s = 0.0;
            foreach (var (ta, va, tb, vb) in Pieces(j, t0))
            {
                if (ta >= t1) break;
                if (tb > t1)
                {
                    var v1 = va + (vb - va) * (t1 - ta) / (tb - ta);
                    s += (va + v1) / 2 * (t1 - ta);
                    break;
                }
                s += (va + vb) / 2 * (tb - ta);
            }
            return s;
        }

        /// <summary>
        /// Returns NaN when the trace ends before the target distance.
        /// </summary>
        public double TimeAtDistance(int j, double t0, double target)
        {
            var s = 0.0;
            foreach (var (ta, va, tb, vb) in Pieces(j, t0))
            {
                var dt = tb - ta;
                var ds = (va + vb) / 2 * dt;
                if (s + ds >= target)
                {
                    var rest = target - s;
                    var accel = (vb - va) / dt;
                    double x;
                    // Speed is linear within a piece, so rest = va·x + accel·x²/2 is solved for x.
                    // For example, va 2, vb 4 over 1 s and rest 2.5 m give x ≈ 0.871 s.
                    if (Math.Abs(accel) < 1e-9) x = va > 0 ? rest / va : dt;
                    else
                    {
                        var disc = va * va + 2 * accel * rest;
                        // A negative discriminant takes the whole piece; the clamp below keeps x
                        // inside it.
                        x = disc < 0 ? dt : (-va + Math.Sqrt(disc)) / accel;
                    }
                    return ta + Math.Clamp(x, 0, dt);
                }
                s += ds;
            }
            return double.NaN;
        }
    }
}
