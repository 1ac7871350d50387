namespace EucAppProject.Shared;

/// <summary>
/// Calibrates the wheel's speed reading against GPS, band by band (10 km/h per band).<br/>
/// A GPS point gives a pair K = GPS/wheel for the band its wheel speed falls into, but only
/// if GPS and wheel were both steady over ±1.5 s around it and the wheel reported densely
/// enough. Neighbouring bands must agree; if they do not, both are reset.
/// </summary>
/// <remarks>
/// Pairs of a band form segments: a gap of more than 10 s between pairs starts a new segment,
/// and a band needs at least two segments to count as done.
/// </remarks>
public sealed class DragCalibrator
{
    private int _done;
    private int _pairsTotal;
    private int _target;
    /// <summary>Target speed, one of <see cref="DragCalibRules.Targets"/> (otherwise the first of them).
    /// Changing it rechecks the neighbouring bands.</summary>
    public int TargetKmh
    {
        get => _target;
        set
        {
            // An unknown target falls back to the first allowed target.
            var v = DragCalibRules.Targets.Contains(value) ? value : DragCalibRules.Targets[0];
            if (v == _target) return;
            _target = v;
            CheckAllNeighbours();     // the new target changes which bands are checked
        }
    }
    public int Rejected { get; private set; }
    /// <summary>Reason of the last rejection in the given language, looked up by its code
    /// (<c>dcalib.rj.code</c>); without a code it is <c>LastReject</c>, the Russian text.</summary>
    public string LastRejectText(ILangText? tx = null)
        => LastRejectCode.Length > 0 ? (tx ?? LangBook.Ru).T("dcalib.rj." + LastRejectCode) : LastReject;
    /// <summary>Rejection counts by reason text.</summary>
    public IReadOnlyDictionary<string, int> RejectCounts => _rejects;
    /// <summary>The most frequent rejection reasons with their counts; localized when <paramref name="tx"/> is given.</summary>
    public string TopRejects(int n = 3, ILangText? tx = null)
    {
        var top = _rejects.OrderByDescending(kv => kv.Value).Take(n).ToList();
        return tx != null
            ? string.Join(", ", top.Select(kv => (tx ?? LangBook.Ru).T("dcalib.rj." + _rejectCodeOf[kv.Key]) + " — " + kv.Value))
            : string.Join(", ", top.Select(kv => kv.Key + " — " + kv.Value));
    }
    /// <summary>Текст про сброс в нужном языке.</summary>
    public string LastResetText(ILangText? tx = null)
    => _reset is { } r
            ? (tx ?? LangBook.Ru).F("dcalib.bands_reset", r.A, r.B, r.C, r.D, r.Pct)
            : LastReset;

/// <summary>How many times neighbouring bands disagreed and were reset.</summary>
    public int Resets { get; private set; }
    public string LastReject { get; private set; } = "";
    /// <summary>Code of the last rejection reason (<see cref="LastRejectText"/>).</summary>
    public string LastRejectCode { get; private set; } = "";
    public string LastReset { get; private set; } = "";
    private readonly List<DragGps> _gps = new();
    private readonly List<DragWheel> _wheel = new();
    private readonly List<Pair>[] _bands = Enumerable.Range(0, 20).Select(_ => new List<Pair>()).ToArray();
    private readonly double[] _bandLastT = Enumerable.Repeat(double.NaN, 20).ToArray();
    private readonly int[] _bandSeg = new int[20];     // current segment number in the band
    private readonly DragCalibProgress[] _cache = new DragCalibProgress[20];
    private readonly List<LagObs> _lag = new();
    /// <summary>Rejection counts by reason text.</summary>
    private readonly Dictionary<string, int> _rejects = new();
    private readonly Dictionary<string, string> _rejectCodeOf = new();
    private int _pairsSinceK = int.MaxValue;
    private double _kEst = 1.0;

    /// <summary>
    /// Setting the target through the property both validates it and runs the neighbour check.
    /// </summary>
    public DragCalibrator(int targetKmh) { TargetKmh = targetKmh; }  // through the property
    public int NeedBands => DragCalibRules.BandsFor(TargetKmh);
    /// <summary>Pairs currently held in all bands.</summary>
    public int PairCount => _bands.Sum(b => b.Count);
    /// <summary>All pairs accepted so far, including those removed since.</summary>
    public int PairsTotal => _pairsTotal;
    public int LagObsCount => _lag.Count;

    /// <summary>Overall K estimate: the median of GPS/wheel over all pairs.</summary>
    public double KEst => _kEst;

    /// <summary>Pairs for saving, with wall-clock times.</summary>
    public IReadOnlyList<DragCalibPairState> ExportPairs(double now, DateTime nowUtc)
    {
        var list = new List<DragCalibPairState>();
        for (var band = 0; band < _bands.Length; band++)
            foreach (var p in _bands[band])
                list.Add(new DragCalibPairState(band,
                    nowUtc.AddSeconds(p.T - now),
                    Math.Round(p.Gps, 4), Math.Round(p.Wheel, 4), p.Seg));
        return list;
    }

    /// <summary>Restores saved pairs not older than <paramref name="maxAgeDays"/>; only when no pairs
    /// are held yet, otherwise returns 0. Returns the number of restored pairs.</summary>
    public int ImportPairs(IEnumerable<DragCalibPairState>? pairs, double now, DateTime nowUtc, double maxAgeDays)
    {
        // Imported pairs would otherwise mix with live ones and their segment numbering.
        if (pairs == null || PairCount > 0) return 0;
        var n = 0;
        foreach (var g in pairs
                     .Where(x => x.Band >= 0 && x.Band < _bands.Length && x.Utc <= nowUtc.AddMinutes(1) &&
                                 (nowUtc - x.Utc).TotalDays <= maxAgeDays &&
                                 x.Gps > 0 && x.Wheel > 0 && !double.IsNaN(x.Gps) && !double.IsNaN(x.Wheel) &&
                                 !double.IsInfinity(x.Gps) && !double.IsInfinity(x.Wheel))
                     .GroupBy(x => x.Band))
        {
            var list = _bands[g.Key];
            var seg = 0;
            DateTime prev = default;
            // At most the last 300 pairs per band.
            foreach (var p in g.OrderBy(x => x.Utc).TakeLast(DragCalibRules.PairsPerBand))
            {
                // Segments are rebuilt from saved times with the same 10 s gap rule. The saved
                // segment numbers are not used.
                if (seg == 0 || (p.Utc - prev).TotalSeconds > DragCalibRules.SegmentGapSec) seg++;
                prev = p.Utc;
                // The wall-clock age is mapped back to calibrator time. A pair saved 60 s before
                // nowUtc gets T = now − 60.
                list.Add(new Pair(now - (nowUtc - p.Utc).TotalSeconds, p.Gps, p.Wheel, seg));
                n++;
            }
            _bandSeg[g.Key] = seg;
            _bandLastT[g.Key] = list.Count == 0 ? double.NaN : list[^1].T;
            _cache[g.Key] = null;
        }
        _pairsTotal += n;
        // Forces UpdateKEst to recompute on the next pair, because 20 is its threshold.
        _pairsSinceK = 20;                     // KEst is recomputed on the next pair
        if (n > 0)
        {
            var ratios = _bands.SelectMany(b => b).Select(p => p.Gps / p.Wheel).ToList();
            // KEst is set here directly, so the band choice of the next pair already uses the
            // restored data.
            _kEst = ratios.Count >= 10 ? DragMath.Median(ratios) : 1.0;
                     CheckAllNeighbours();
        }
        return n;
    }

    /// <summary>Removes pairs and lag observations older than <paramref name="tMin"/> (calibrator time).
    /// Returns the number of removed pairs.</summary>
    public int Prune(double tMin)
    {
        var n = 0;
        for (var b = 0; b < _bands.Length; b++)
        {
            var removed = _bands[b].RemoveAll(p => p.T < tMin);
            if (removed == 0) continue;
            n += removed;
            _cache[b] = null;
            // An emptied band gets NaN, so its next pair starts a new segment.
            if (_bands[b].Count == 0) _bandLastT[b] = double.NaN;   // the band starts a new segment
        }
        _lag.RemoveAll(o => o.T < tMin);
        if (n > 0) { _pairsSinceK = 20; CheckAllNeighbours(); }
        return n;
    }

    /// <summary>Checks all neighbouring bands again, repeating while a check resets bands.</summary>
    public void CheckAllNeighbours()
    {
        // A reset clears bands and can make other neighbour pairs look different, so checking
        // starts over. The number of passes is capped at the band count, so the loop always ends.
        for (var pass = 0; pass < _bands.Length; pass++)
        {
            var reset = false;
            // Starting at 1 means each b checks pairs (b−1, b) and (b, b+1). The first reset ends
            // the pass.
            for (var b = 1; b < NeedBands && b < _bands.Length && !reset; b++)
            {
                var before = Resets;
                CheckNeighbours(b);
                reset = Resets != before;
            }
            if (!reset) return;
        }
    }

    /// <summary>GPS point from the host, with its time; it is judged later by <see cref="Process"/>.</summary>
    public void OnGps(DragGps g)
    {
        if (double.IsNaN(g.SpeedMs) || double.IsInfinity(g.SpeedMs) || double.IsNaN(g.T)) return;
        if (_gps.Count > 0)
        {
            var last = _gps[^1];
            if (g.T <= last.T) return;
            // A provider can deliver the last point again with a new time while moving;
            // such duplicates are dropped.
            if (g.SpeedMs >= 0.5 && g.Lat == last.Lat && g.Lon == last.Lon && g.SpeedMs == last.SpeedMs) return;
        }
        _gps.Add(g);
    }
    /// <summary>Wheel point. Points going back in time are dropped.</summary>
    public void OnWheel(DragWheel w)
    {
        if (double.IsNaN(w.Kmh) || double.IsNaN(w.T)) return;
        if (_wheel.Count > 0 && w.T < _wheel[^1].T) return;
        _wheel.Add(w);
    }

    /// <summary>Judges the GPS points whose window is complete by <paramref name="now"/> and trims old data.</summary>
    public void Process(double now)
    {
        // A GPS point is judged only once 3 s have passed. That covers its +1.5 s window, the 0.6
        // s widening and some lateness of wheel delivery.
        while (_done < _gps.Count && _gps[_done].T + DragCalibRules.JudgeDelaySec <= now) { Judge(_done); _done++; }
        // Once more than 200 points are judged, everything but the last 50 judged ones is dropped.
        // Those 50 stay as neighbours for the GPS steadiness scan of later points.
        if (_done > 200) { _gps.RemoveRange(0, _done - 50); _done = 50; }

        // Keep the wheel points still needed by pending GPS points and by the recent ones.
        var keepFrom = (_done < _gps.Count ? Math.Min(_gps[_done].T, now) : now) - 10;
        // Keeps wheel points back to 3 s before the GPS point 12 places behind the next one to
        // judge. Judge scans GPS neighbours i−10…i+9, so those points' windows still need their
        // wheel data. Trimming only happens once the oldest point is more than 5 s older than
        // keepFrom, so it is not done on every call.
        if (_done > 0) keepFrom = Math.Min(keepFrom, _gps[Math.Max(0, _done - 12)].T - 3);
        if (_wheel.Count > 0 && _wheel[0].T < keepFrom - 5)
        {
            var keep = _wheel.FindIndex(w => w.T >= keepFrom);
            _wheel.RemoveRange(0, keep < 0 ? _wheel.Count : keep);
        }
    }

    private void Reject(string why, string code)
    {
        // The code for each reason text is remembered, so TopRejects can localize the keys of the
        // counts.
        Rejected++; LastReject = why; LastRejectCode = code; _rejectCodeOf[why] = code;
        _rejects[why] = _rejects.TryGetValue(why, out var n) ? n + 1 : 1;
    }

    /// <summary>Judges one GPS point: if GPS and wheel were steady around it, adds a pair to the
    /// band of its wheel speed; otherwise records the reason.</summary>
    private void Judge(int i)
    {
        var g = _gps[i];
        var gpsKmh = g.SpeedMs * 3.6;
        // Slow points are only noted, not counted in Rejected or RejectCounts. Standing and
        // crawling would otherwise swamp the rejection statistics.
        if (gpsKmh < DragCalibRules.MinSteadyKmh) { LastReject = "медленнее 8 км/ч"; LastRejectCode = "slow"; return; }
        // A point with bad accuracy is not trusted.
        if (g.AccM > DragCalibRules.MaxGpsAccM) { Reject("GPS хуже 5 м", "gps_acc"); return; }

        var t0 = g.T - DragCalibRules.SteadySec; var t1 = g.T + DragCalibRules.SteadySec;   // ±1.5 s
        var wWin = _wheel.Where(w => w.T >= t0 && w.T <= t1).ToList();
        // Lag observations come from accelerating or braking, exactly the moments that fail the
        // steadiness checks below. That is why this runs before them.
        CollectLag(g, gpsKmh);     // independent of whether a pair comes out

        // GPS speed must be steady over the window widened by 0.6 s.
        double mn = gpsKmh, mx = gpsKmh;
        for (int j = Math.Max(0, i - 10); j < Math.Min(_gps.Count, i + 10); j++)
        {
            var t = _gps[j].T;
            if (t < t0 - 0.6 || t > t1 + 0.6) continue;
            var v = _gps[j].SpeedMs * 3.6;
            if (v < mn) mn = v;
            if (v > mx) mx = v;
        }
        if (mx - mn > DragCalibRules.MaxSteadyGpsKmh) { Reject("скорость менялась (GPS)", "gps_speed"); return; }
        if (wWin.Count < 4) { Reject("колесо молчало", "wheel_silent"); return; }
        // The wheel must report without gaps over the whole window.
        double maxGap = 0;
        for (int k = 1; k < wWin.Count; k++) maxGap = Math.Max(maxGap, wWin[k].T - wWin[k - 1].T);
        // The gaps before the first and after the last wheel point in the window count too. A
        // wheel point at t0+0.7 therefore rejects the sample even if the rest is dense.
        maxGap = Math.Max(maxGap, wWin[0].T - t0);
        maxGap = Math.Max(maxGap, t1 - wWin[^1].T);
        if (maxGap > DragCalibRules.MaxWheelGapSec) { Reject("колесо пропадало", "wheel_gaps"); return; }
        var before = wWin.Where(w => w.T < g.T).Select(w => w.Kmh).ToList();
        var after = wWin.Where(w => w.T >= g.T).Select(w => w.Kmh).ToList();
        if (before.Count < 2 || after.Count < 2) { Reject("колесо молчало", "wheel_silent"); return; }
        if (Math.Abs(after.Average() - before.Average()) > DragCalibRules.TrendLimitKmh(gpsKmh)) { Reject("скорость менялась (колесо)", "wheel_speed"); return; }
        // A noisy wheel speed over the window gives no usable K.
        if (DragMath.Std(wWin.Select(w => w.Kmh).ToList()) > DragCalibRules.NoiseLimitKmh(gpsKmh)) { Reject("колесо дёргалось", "wheel_jitter"); return; }

        var near = wWin.Where(w => Math.Abs(w.T - g.T) <= DragCalibRules.PairSec).Select(w => w.Kmh).ToList();
        if (near.Count < 2) { Reject("колесо молчало", "wheel_silent"); return; }
        var kmh = near.Average();
        if (kmh <= 0.5) { Reject("колесо стоит", "wheel_still"); return; }

        // Wheel and GPS must be close; otherwise one of them is wrong.
        var kRaw = gpsKmh / kmh;
        // A ratio outside 0.7…1.3 means one source is wrong. It is dropped before it can shift
        // KEst or a band's median.
        if (kRaw < DragCalibRules.MinK || kRaw > DragCalibRules.MaxK) { Reject("колесо и GPS не похожи", "k_far"); return; }
        UpdateKEst();

        // The band is chosen by the wheel speed corrected with the overall K, so a wheel reading 4
        // % low still lands in its true band. For example, 29 km/h × 1.04 = 30.2 goes to the 30–40
        // band.
        var band = DragCalibRules.BandOf(kmh * _kEst);                      // band by the corrected wheel speed
        if (band < 0 || band >= _bands.Length) return;
        var set = _bands[band];
        // A pair more than 10 s after the band's previous pair, or the first pair after a reset or
        // prune emptied the band, starts a new segment. Band needs two segments to be done.
        if (double.IsNaN(_bandLastT[band]) || g.T - _bandLastT[band] > DragCalibRules.SegmentGapSec) _bandSeg[band]++;   // a new segment after a gap
        _bandLastT[band] = g.T;
        set.Add(new Pair(g.T, gpsKmh, kmh, _bandSeg[band]));
        // The oldest pair is dropped, so only the most recent 300 pairs per band count. The
        // segment numbers of the remaining pairs keep their values.
        if (set.Count > DragCalibRules.PairsPerBand) set.RemoveAt(0);   // at most 300 pairs per band
        _cache[band] = null;
        _pairsTotal++;
        _pairsSinceK++;
        CheckNeighbours(band);
    }

    /// <summary>Refreshes the overall K estimate every 20 pairs (median over all pairs,
    /// 1.0 while there are fewer than 10).</summary>
    private void UpdateKEst()
    {
        if (_pairsSinceK < 20) return;
        _pairsSinceK = 0;
        var ratios = _bands.SelectMany(b => b).Select(p => p.Gps / p.Wheel).ToList();
        _kEst = ratios.Count >= 10 ? DragMath.Median(ratios) : 1.0;
    }

    /// <summary>Compares the band with its done neighbours within the needed bands:
    /// if their K differ more than allowed, both bands are reset.</summary>
    private void CheckNeighbours(int band)
    {
        foreach (var nb in new[] { band - 1, band + 1 })
        {
            // Only pairs of bands that both lie below NeedBands are compared. Bands above the
            // target are never reset here.
            if (nb < 0 || nb >= _bands.Length || Math.Max(band, nb) >= NeedBands) continue;
            var lp = Band(Math.Min(band, nb));
            var ln = Band(Math.Max(band, nb));
            if (!lp.Done || !ln.Done) continue;
            // Compares the upper band's K with the lower one. For K 1.02 against 1.00 the
            // difference is 2 %.
            var diff = Math.Abs(ln.K / lp.K - 1) * 100;
            if (diff <= DragCalibRules.NeighbourLimitPct(lp, ln)) continue;
            LastReset = $"полосы {lp.FromKmh}–{lp.FromKmh + DragCalibRules.BandKmh} и {ln.FromKmh}–{ln.FromKmh + DragCalibRules.BandKmh} км/ч разошлись на {DragText.Num(diff, 1)} % — их данные сброшены: проверьте давление в шине и проедьте их ещё раз";
            _reset = (lp.FromKmh, lp.FromKmh + DragCalibRules.BandKmh, ln.FromKmh, ln.FromKmh + DragCalibRules.BandKmh, DragText.Num(diff, 1));
            Resets++;
            // Both bands are cleared, since the code cannot tell which one is wrong. Their segment
            // counters keep counting.
            foreach (var x in new[] { band, nb })
            { _bands[x].Clear(); _cache[x] = null; _bandLastT[x] = double.NaN; }
            return;
        }
    }
    // Values of the last reset for localized text; LastReset keeps the Russian text.
    private (int A, int B, int C, int D, string Pct)? _reset;

    /// <summary>Collects an observation for the lag estimate: dense wheel points around a GPS point
    /// while the speed is changing.</summary>
    private void CollectLag(DragGps g, double v)
    {
        var win = _wheel.Where(w => w.T >= g.T - 1.7 && w.T <= g.T + 0.5).ToList();
        // A lag observation needs at least 8 wheel points spanning −1.6…+0.4 s around the GPS
        // point with no gap above 0.35 s. Otherwise the shifted interpolation in Lag would fall
        // outside the data.
        if (win.Count < 8 || win[0].T > g.T - 1.6 || win[^1].T < g.T + 0.4) return;
        for (int i = 1; i < win.Count; i++) if (win[i].T - win[i - 1].T > 0.35) return;
        // Only while accelerating or braking at 1.5 km/h per second or more.
        var w12 = Interp(win, g.T - 1.2);
        var w02 = Interp(win, g.T + 0.2);
        // The change from −1.2 s to +0.2 s is divided by 1.4 s to give km/h per second. For
        // example, 20→23 km/h gives 2.1, which is kept.
        if (double.IsNaN(w12) || double.IsNaN(w02) || Math.Abs(w02 - w12) / 1.4 < DragCalibRules.RampKmhPerSec) return;
        _lag.Add(new LagObs(g.T, v, win.Select(w => w.T).ToArray(), win.Select(w => w.Kmh).ToArray()));
        // Only the last 400 observations are kept.
        if (_lag.Count > DragCalibRules.LagMaxObs) _lag.RemoveAt(0);
    }

    private static double Interp(IReadOnlyList<DragWheel> w, double t)
    {
        for (int i = 1; i < w.Count; i++)
            if (w[i].T >= t && w[i - 1].T <= t)
                return w[i - 1].Kmh + (w[i].Kmh - w[i - 1].Kmh) * (t - w[i - 1].T) / Math.Max(1e-9, w[i].T - w[i - 1].T);
        return double.NaN;
    }

    private static double Interp(double[] ts, double[] ks, double t)
    {
        for (int i = 1; i < ts.Length; i++)
            if (ts[i] >= t && ts[i - 1] <= t)
                return ks[i - 1] + (ks[i] - ks[i - 1]) * (t - ts[i - 1]) / Math.Max(1e-9, ts[i] - ts[i - 1]);
        return double.NaN;
    }

    /// <summary>Lag of the wheel behind GPS in seconds: the shift in −0.3…+1.5 s (step 0.02 s) with the
    /// smallest mean squared difference between GPS and the corrected wheel speed; −1 when there is
    /// too little data or the minimum lies at the edge of the range.</summary>
    public double Lag(Func<double, double> factor)   // factor: correction of the wheel speed
    {
        if (_lag.Count < DragCalibRules.LagMinObs) return -1;
        double best = double.NaN, bestVar = double.MaxValue;
        // There are 91 shifts, from −0.3 to +1.5 s. A shift counts only if at least 12
        // observations cover it.
        for (int n = 90, i = 0; i <= n; i++)
        {
            var dt = DragCalibRules.LagMinSec + i * DragCalibRules.LagStepSec;
            double sum = 0; int cnt = 0;
            foreach (var o in _lag)
            {
                var w = Interp(o.Wt, o.Wk, o.T - dt);
                if (double.IsNaN(w)) continue;
                // The GPS speed is compared with the wheel speed read dt seconds earlier, after
                // correction with factor.
                var d = o.Gps - w * factor(w);
                sum += d * d; cnt++;
            }
            if (cnt < DragCalibRules.LagMinObs) continue;
            sum /= cnt;
            if (sum < bestVar) { bestVar = sum; best = dt; }
        }
        // A minimum at the edge of the range is not trusted.
        return double.IsNaN(best) || best <= -0.27 || best >= 1.47 ? -1 : Math.Round(best, 2);
    }

    /// <summary>Progress of one band. Cached until the band changes.</summary>
    public DragCalibProgress Band(int band)
    {
        if (band >= 0 && band < _cache.Length && _cache[band] is { } c) return c;
        var from = DragCalibRules.FirstBandKmh + band * DragCalibRules.BandKmh;
        var set = band >= 0 && band < _bands.Length ? _bands[band] : new List<Pair>();
        DragCalibProgress r;
        if (set.Count == 0)
            r = new DragCalibProgress(from, 0, 0, double.NaN, 0, 0, false, "нет ровной езды");
        else
        {
            var ratios = set.Select(p => p.Gps / p.Wheel).ToList();
            var med = DragMath.Median(ratios);
            // Distinct whole seconds of riding and distinct segments in the band.
            var sec = Math.Max(1, set.Select(p => Math.Floor(p.T)).Distinct().Count());
            var seg = set.Select(p => p.Seg).Distinct().Count();
            // Spread: 90th percentile of the deviation from the median, in percent.
            var spread = DragMath.P90(ratios.Select(x => Math.Abs(x / med - 1))) * 100;
            // Standard error of the median, counting whole seconds rather than pairs.
            var std = ratios.Count < 2 ? 100.0 : 1.2533 * DragMath.Std(ratios) / Math.Sqrt(Math.Max(1, sec)) / med * 100;
            // Done: at least 15 s of riding, two segments, small spread and small error.
            var need = sec < DragCalibRules.MinBandSec ? "ещё " + (DragCalibRules.MinBandSec - sec) + " с ровной езды"
                : seg < DragCalibRules.MinBandSegments ? "нужен ещё заход: уйдите из полосы и вернитесь"
                : spread > DragCalibRules.SpreadLimitPct(from) ? "пары разные (±" + DragText.Num(spread, 1) + " %) — ровнее"
                : std > DragCalibRules.SeLimitPct(from) ? "ещё немного ровной езды"
                : "";
            r = new DragCalibProgress(from, sec, seg, med, spread, std, need.Length == 0, need);
        }
        if (band >= 0 && band < _cache.Length) _cache[band] = r;
        return r;
    }

    /// <summary>Progress of the needed bands and of all bands up to the highest one holding pairs.</summary>
    public IReadOnlyList<DragCalibProgress> Progress()
    {
        var last = -1;
        for (var b = 0; b < _bands.Length; b++)
            if (_bands[b].Count > 0) last = b;
        // At least NeedBands entries, so bands without pairs still show up as missing.
        return Enumerable.Range(0, Math.Max(NeedBands, last + 1)).Select(Band).ToList();
    }

    /// <summary>Text about the first pair of done neighbouring bands whose K differ more than allowed; null if none.</summary>
    public string? NeighbourProblem(IReadOnlyList<DragCalibProgress> bands, ILangText? tx = null)
    {
        for (int i = 1; i < bands.Count; i++)
        {
            if (!bands[i].Done || !bands[i - 1].Done) continue;
            double pct = Math.Abs(bands[i].K / bands[i - 1].K - 1) * 100;
            if (pct > DragCalibRules.NeighbourLimitPct(bands[i - 1], bands[i])) return (tx ?? LangBook.Ru).F("dcalib.neighbours", bands[i - 1].FromKmh, bands[i - 1].FromKmh + DragCalibRules.BandKmh, bands[i].FromKmh, bands[i].FromKmh + DragCalibRules.BandKmh, DragText.Num(pct, 1));
        }
        return null;
    }

    /// <summary>The bands needed for the target speed, from the lowest one.</summary>
    public IReadOnlyList<DragCalibProgress> Needed(IReadOnlyList<DragCalibProgress> p) => p.Take(NeedBands).ToList();

    /// <summary>All needed bands are done and their neighbours agree.</summary>
    public bool Done
    {
        // A count check is included because Progress always returns at least NeedBands entries,
        // and Take then gives exactly NeedBands.
        get { var need = Needed(Progress()); return need.Count == NeedBands && need.All(b => b.Done) && NeighbourProblem(need) == null; }
    }

    /// <summary>The calibration result, or null while not done. Bands above the target are included while
    /// they are done and agree with their neighbour, unless <paramref name="capToTarget"/> is set.</summary>
    public DragCalibration? Result(string wheel, string wheelTitle, string phone, DateTime nowUtc, bool capToTarget = false)
    {
        if (!Done) return null;
        var p = Progress();
        var bands = new List<DragCalibBand>();
        for (int i = 0; i < p.Count; i++)
        {
            var b = p[i];
            // Bands above the target are added only while they stay in a row, are done and agree
            // with the band below. The first failure stops the list, so maxKmh never skips a band.
            if (!b.Done || (capToTarget && i >= NeedBands)
                || (i >= NeedBands && Math.Abs(b.K / p[i - 1].K - 1) * 100 > DragCalibRules.NeighbourLimitPct(p[i - 1], b))) break;
            bands.Add(new DragCalibBand(b.FromKmh, Math.Round(b.K, 5), _bands[i].Count, b.Seconds, b.Segments, Math.Round(b.SpreadPct, 2), Math.Round(b.SePct, 3)));
        }
        var maxKmh = bands.Count == 0 ? 0 : bands[^1].ToKmh;            // the speed up to which it is calibrated
        var cal = new DragCalibration(wheel, wheelTitle, phone, nowUtc, maxKmh, bands, -1);
        // The lag is estimated against the final per-band correction, not the overall K.
        return cal with { LagSec = Lag(cal.Factor) };                          // lag estimated with the result's correction
    }

    private readonly record struct Pair(double T, double Gps, double Wheel, int Seg);

    private readonly record struct LagObs(double T, double Gps, double[] Wt, double[] Wk);
}
