namespace EucAppProject.Mobile.Services;

/// <summary>
/// Compute a RideDigest from parsed per-second series. Pure: a parsed log in,
/// a compact digest out. No I/O.
///
/// Optional fields are gated so a digest never claims what the data couldn't
/// carry: pwm, amp (signed), temp. Absence is the no_pwm/no_a/no_temp reason.
/// voltsUnknown (v_guess) is the model asking, not data missing. Reasons ride
/// digest.why (keys: temp pwm kmh_p50 a v).
/// </summary>
public static class RideDigestCalc
{
    public const int Version = 1;
    public const int StopMinSec = 3;
    public const double KmhBinStep = 10;
    public const int KmhBinMax = 15;
    public const int MaxMinutes = 24 * 60;
    public const int MinSecondsForPercentiles = 60;

    // Edges are wire format.
    // Values below the first edge fall into bin 0: negative regen is real riding, not missing.
    public static readonly double[] PwmEdges = { 20, 40, 60, 75, 80, 85 }; // 7 bins
    public static readonly double[] AmpEdges = { -20, 0, 20, 40, 60, 80 }; // signed A
    public static readonly double[] TempEdges = { 30, 40, 50, 60, 70 };    // °C

    public const string NoPwm = "no_pwm";
    public const string VoltsGuess = "v_guess";
    public const string NoTemp = "no_temp";
    public const string NoCurrent = "no_a";
    public const string TooShort = "short";

    /// <summary>Bin index: number of edges e with x >= e; x below leftmost is bin 0 (negative PWM is regen, not missing).</summary>
    public static int Bin(double x, double[] edges)
    {
        // Edges must be ascending. A value equal to an edge goes into the bin above it, so pwm 20
        // is bin 1. NaN compares false and lands in bin 0, which is why callers filter it out
        // first.
        var i = 0;
        while (i < edges.Length && x >= edges[i]) i++;
        return i;
    }

    /// <summary>From a parsed log, or null when too short to mean anything.</summary>
    public static RideDigest? Compute(TelemetryLog log)
    {
        var t = RideSeconds.Build(log);
        // Fewer than 2 seconds yields no digest at all, rather than an empty one.
        return t.Count < 2 ? null : Compute(t, log.VoltsUnknown);
    }

    public static RideDigest Compute(RideSeconds t, bool voltsUnknown)
    {
        var d = new RideDigest { Version = 1 };
        var n = t.Count;

        // WHY map: every named gap rides along, flat "key":"value".
        // Keys: temp, pwm, kmh_p50, a, v.
        var why = new Dictionary<string, string>();

        // --- stops: not moving for >= 3 contiguous s after moving ----
        bool stopped = false;
        int zero = 0;
        for (int i = 0; i < n; i++)
        {
            // A NaN second leaves both the moving flag and the zero run unchanged, so a gap
            // neither starts nor breaks a stop.
            if (double.IsNaN(t.Kmh[i])) continue; // no data covers the stop, can't tell
            if (t.Moving(i))
            {
                stopped = true;
                zero = 0;
                continue;
            }

            zero++;
            // Equality rather than >= means a long halt counts once. The rider must move again,
            // which sets stopped, before another stop can count. Stationary seconds before the
            // first movement never count.
            if (stopped && zero == StopMinSec)
            {
                d.Stops++;
                stopped = false; // one stop counts once
            }
        }

        // --- bins, counted while we're there (one pass) --------
        var kmhMoving = new List<double>();
        var pwmVals = new List<double>();
        var ampVals = new List<double>();
        var kmhBins = new int[KmhBinMax];
        var pwmBins = new int[PwmEdges.Length + 1];
        var ampBins = new int[AmpEdges.Length + 1];
        var tempBins = new int[TempEdges.Length + 1];
        var havePwm = false;
        var haveAmp = false;
        var haveTemp = false;

        for (int i = 0; i < n; i++)
        {
            // temp is NOT motion-gated: session-end cooling belongs to the session.
            if (!double.IsNaN(t.Temp[i])) { tempBins[Bin(t.Temp[i], TempEdges)]++; haveTemp = true; }
            if (!t.Moving(i)) continue;

            kmhMoving.Add(t.Kmh[i]);
            // Truncating division puts 0-9.9 km/h in bin 0 and 10-19.9 in bin 1. Anything at 140
            // km/h or above lands in the last bin, index 14.
            kmhBins[Math.Min(KmhBinMax - 1, (int)(t.Kmh[i] / KmhBinStep))]++;

            // pwm gated on motion: stationary PWM=0 would bias an axis whose
            // whole point is load. PWM counts as present once a moving
            // second reaches 5.
            if (!double.IsNaN(t.Pwm[i]))
            {
                pwmVals.Add(t.Pwm[i]);
                pwmBins[Bin(t.Pwm[i], PwmEdges)]++;
                // Pwm bins are filled whenever a value is present, but the channel only counts as
                // present once a moving second reaches 5. Logs that report a constant near-zero
                // pwm therefore read as no_pwm.
                if (t.Pwm[i] >= 5) havePwm = true;
            }

            // amp counts as present once any moving second reads non-zero.
            if (!double.IsNaN(t.Amp[i]))
            {
                ampVals.Add(t.Amp[i]);
                ampBins[Bin(t.Amp[i], AmpEdges)]++;
                // An all-zero current channel is treated as absent, not as zero load.
                if (t.Amp[i] != 0) haveAmp = true;
            }
        }

        // Percentiles need 60 moving seconds. Below that, p50 and p95 stay null and the reason is
        // recorded as "short".
        var havePct = kmhMoving.Count >= MinSecondsForPercentiles;
        if (kmhMoving.Count > 0)
            d.KmhBins = Trim(kmhBins);
        if (havePct)
        {
            d.KmhP50 = Pct(kmhMoving, 0.5);
            d.KmhP95 = Pct(kmhMoving, 0.95);
        }
        else why["kmh_p50"] = TooShort;

        if (havePwm)
        {
            d.PwmBins = pwmBins.ToList();
            // Percentiles only with enough moving seconds carrying pwm.
            if (pwmVals.Count >= MinSecondsForPercentiles)
            {
                d.PwmP50 = Pct(pwmVals, 0.5);
                d.PwmP95 = Pct(pwmVals, 0.95);
            }
        }
        else why["pwm"] = NoPwm;

        if (haveAmp)
        {
            d.AmpBins = ampBins.ToList();
            if (ampVals.Count >= MinSecondsForPercentiles)
            {
                d.AmpP50 = Pct(ampVals, 0.5);
                d.AmpP95 = Pct(ampVals, 0.95);
            }
        }
        else why["a"] = NoCurrent;

        if (haveTemp)
            d.TempBins = tempBins.ToList();     // any finite reading; 0 is real (cold soak)
        else why["temp"] = NoTemp;

        // v_guess: the model refused to claim a voltage.
        if (voltsUnknown) why["v"] = VoltsGuess;

        // --- minute series -----
        var minutes = Math.Min(MaxMinutes, (n + 59) / 60);
        var minKmh = new List<double?>(minutes);
        var minPwm = new List<double?>(minutes);
        var minAmp = new List<double?>(minutes);
        var minVolt = new List<double?>(minutes);
        var minTemp = new List<double?>(minutes);

        for (int m = 0; m < minutes; m++)
        {
            double kmhSum = 0, voltSum = 0, ampSum = 0, tempSum = 0;
            double? pwmMax = null;
            int kmhN = 0, ampN = 0, voltN = 0, tempN = 0;
            for (int i = m * 60; i < Math.Min(n, m * 60 + 60); i++)
            {
                // skip-nulls-within-minute + whole-minute-null.
                if (!double.IsNaN(t.Kmh[i])) { kmhSum += t.Kmh[i]; kmhN++; }
                // Pwm per minute is the peak, not the mean, and it includes stationary seconds,
                // unlike the pwm bins.
                if (!double.IsNaN(t.Pwm[i]) && (pwmMax == null || t.Pwm[i] > pwmMax)) pwmMax = t.Pwm[i];
                if (!double.IsNaN(t.Amp[i])) { ampSum += t.Amp[i]; ampN++; }
                if (!double.IsNaN(t.Volt[i])) { voltSum += t.Volt[i]; voltN++; }
                if (!double.IsNaN(t.Temp[i])) { tempSum += t.Temp[i]; tempN++; }
            }
            minKmh.Add(kmhN > 0 ? Math.Round(kmhSum / kmhN, 1) : null);
            minPwm.Add(pwmMax is double p ? Math.Round(p, 0) : null);
            minAmp.Add(ampN > 0 ? Math.Round(ampSum / ampN, 1) : null);
            minVolt.Add(voltN > 0 ? Math.Round(voltSum / voltN, 1) : null);
            minTemp.Add(tempN > 0 ? Math.Round(tempSum / tempN, 0) : null);
        }

        d.MinKmh = minKmh;
        if (havePwm)
            d.MinPwm = minPwm;
        if (haveAmp)
            d.MinAmp = minAmp;
        // Voltage has no why key of its own. The series is omitted when the model guessed volts or
        // when every minute is null.
        if (!voltsUnknown && minVolt.Any(x => x != null))
            d.MinVolt = minVolt;
        if (haveTemp)
            d.MinTemp = minTemp;

        // Why is null rather than empty when nothing is missing.
        d.Why = why.Count > 0 ? why : null;
        return d;
    }

    private static List<int> Trim(int[] bins)
    {
        var last = Array.FindLastIndex(bins, x => x > 0);
        // If every bin is zero, FindLastIndex returns -1 and Max keeps one bin.
        return bins.Take(Math.Max(1, last + 1)).ToList();
    }

    /// <summary>Nearest-rank percentile, 1dp. NaN for an empty list.</summary>
    public static double Pct(List<double> xs, double q)
    {
        var s = xs.OrderBy(x => x).ToList();
        if (s.Count == 0) return double.NaN;
        // Nearest-rank index floor(q*count), clamped to the last element. With 100 values, q 0.5
        // picks s[50] and q 0.95 picks s[95]. With 10 values, q 0.95 gives index 9, the maximum.
        return Math.Round(s[Math.Min(s.Count - 1, (int)(q * s.Count))], 1);
    }

    /// <summary>Merge digests (one per chunk of a ride): bins SUM, p50 is the
    /// sample-weighted mean of the parts' p50s, p95 takes the max.</summary>
    public static RideDigest? Merge(IReadOnlyList<(RideDigest? Digest, long StartEpoch, int DurationSec, int SampleCount)> parts)
    {
        var have = parts.Where(p => p.Digest != null).ToList();
        if (have.Count == 0) return null;
        // Compares parts.Count rather than have.Count, so two parts where one is null still go
        // through the full merge below.
        if (parts.Count == 1) return parts[0].Digest; // single chunk: keep the original shape bit-for-bit

        List<int>? SumBins(IEnumerable<List<int>?> xs)
        {
            List<int>? outBins = null;
            foreach (var b in xs)
            {
                if (b == null) continue;
                outBins ??= new List<int>();
                for (int i = 0; i < b.Count; i++)
                {
                    if (i >= outBins.Count) outBins.Add(0);
                    outBins[i] += b[i];
                }
            }
            return outBins;
        }

        double? Weighted(Func<RideDigest, double?> pick)
        {
            double sum = 0, w = 0;
            foreach (var p in have)
            {
                if (pick(p.Digest!) is not double v) continue;
                // Parts with no samples carry no weight. If no part has a value, the result is
                // null, not zero.
                if (p.SampleCount <= 0) continue;
                sum += v * p.SampleCount;
                w += p.SampleCount;
            }
            return w > 0 ? Math.Round(sum / w, 1) : null;
        }

        double? Max(Func<RideDigest, double?> pick)
        {
            double? m = null;
            foreach (var p in have)
            {
                if (pick(p.Digest!) is not double v) continue;
                if (m == null || v > m) m = v;
            }
            return m;
        }

        // The lowest part version wins, so the merged digest never claims a newer format than
        // every part has.
        var d = new RideDigest { Version = have.Min(p => p.Digest!.Version) };
        d.Stops = have.Sum(p => p.Digest!.Stops);
        d.KmhBins = SumBins(have.Select(p => p.Digest!.KmhBins));
        d.PwmBins = SumBins(have.Select(p => p.Digest!.PwmBins));
        d.AmpBins = SumBins(have.Select(p => p.Digest!.AmpBins));
        d.TempBins = SumBins(have.Select(p => p.Digest!.TempBins));
        d.KmhP50 = Weighted(x => x.KmhP50);
        d.KmhP95 = Max(x => x.KmhP95);
        d.PwmP50 = Weighted(x => x.PwmP50);
        d.PwmP95 = Max(x => x.PwmP95);
        d.AmpP50 = Weighted(x => x.AmpP50);
        d.AmpP95 = Max(x => x.AmpP95);

        // Fold each part's minute series onto one grid: a part starts at slot
        // StartEpoch/60, a later part wins a slot, and the grid caps at one day.
        var total = (int)Math.Min(MaxMinutes, parts.Max(p => (p.StartEpoch + p.DurationSec + 59) / 60));
        List<double?>? dip(Func<RideDigest, List<double?>?> pick)
        {
            if (!have.Any(p => pick(p.Digest!) != null) || total <= 0) return null;
            var outList = new List<double?>(Enumerable.Repeat<double?>(null, total));
            foreach (var p in have)
            {
                var vals = pick(p.Digest!);
                if (vals == null) continue;
                var start = (int)(p.StartEpoch / 60);
                // Parts are folded in list order and null minutes never overwrite, so a later
                // part's non-null value replaces an earlier one in the same slot.
                for (int i = 0; i < vals.Count && start + i < total; i++)
                    if (vals[i] is double) outList[start + i] = vals[i];
            }
            return outList;
        }
        d.MinPwm = dip(x => x.MinPwm);
        d.MinAmp = dip(x => x.MinAmp);
        d.MinKmh = dip(x => x.MinKmh);
        d.MinVolt = dip(x => x.MinVolt);
        d.MinTemp = dip(x => x.MinTemp);

        var why = new Dictionary<string, string>();
        foreach (var p in have)
            if (p.Digest!.Why != null)
                foreach (var kv in p.Digest.Why) why.TryAdd(kv.Key, kv.Value);
        // a capability one chunk had and another lacks is NOT absent overall
        if (d.PwmBins != null) why.Remove("pwm");
        if (d.AmpBins != null) why.Remove("a");
        if (d.TempBins != null) why.Remove("temp");
        if (d.KmhP50 != null) why.Remove("kmh_p50");
        d.Why = why.Count > 0 ? why : null;

        return d;
    }
}
