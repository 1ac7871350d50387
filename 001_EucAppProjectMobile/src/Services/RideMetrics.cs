namespace EucAppProject.Mobile.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One-pass ride aggregators. Pure static, no UI dependencies.</summary>
public static class RideMetrics
{
    /// <summary>Minimum seconds spent in a wheel speed band before the band is stored.</summary>
    public const int MinBandSecToStore = 30;
    /// <summary>Largest time step counted toward band seconds; longer gaps are capped.</summary>
    public const double MaxStepSec = 2.0;

    /// <summary>Regression window length, seconds.</summary>
    public const int WindowSec = 30;
    /// <summary>Minimum usable samples in a window.</summary>
    public const int MinWindowSamples = 15;
    /// <summary>Minimum P10–P90 current spread in a window, amps.</summary>
    public const double MinSpreadA = 5.0;
    /// <summary>Minimum R² of the voltage/current fit in a window.</summary>
    public const double MinR2 = 0.7;
    /// <summary>Minimum number of accepted windows.</summary>
    public const int MinWindows = 12;
    /// <summary>Smallest accepted slope, ohms.</summary>
    public const double MinOhm = 0.005;
    /// <summary>Largest accepted slope, ohms.</summary>
    public const double MaxOhm = 3.0;
    /// <summary>Share of accepted windows that must agree in sign.</summary>
    public const double SameSignShare = 0.8;

    /// <summary>Lower bound of a plausible battery temperature, °C.</summary>
    public const double MinTempC = -30;
    /// <summary>Upper bound of a plausible battery temperature, °C.</summary>
    public const double MaxTempC = 130;
    /// <summary>Lower edges of the wheel speed bands, km/h.</summary>
    public static readonly int[] BandLo = new[] { 15, 25, 35, 45 };

    /// <summary>Index of the highest band whose lower edge the speed reaches, or −1.</summary>
    public static int BandOf(double wheelKmh)
    {
        // Scans from the top band down so the first match is the highest band reached; 30 km/h
        // gives index 1, 12 km/h gives −1.
        for (int i = BandLo.Length - 1; i >= 0; i--)
            if (wheelKmh >= BandLo[i]) return i;
        return -1;
    }

    /// <summary>Per-band median of the GPS to wheel speed ratio.</summary>
    public static List<GpsBand>? GpsBands(TelemetryLog log)
    {
        List<double>[] ratios = BandLo.Select(_ => new List<double>()).ToArray();
        double[] secs = new double[BandLo.Length];
        List<TelemetrySample> s = log.Samples;
        for (int i = 0; i < s.Count; i++)
        {
            TelemetrySample x = s[i];
            // Only samples with a position and GPS speed above 10 km/h count, which keeps
            // low-speed GPS noise out of the ratios.
            if (x.Lat == null || x.GpsKmh is not { } gps || gps <= 10) continue;
            double sp = Math.Abs(x.SpeedKmh);
            // A non-finite speed would land in no useful band or give a non-finite ratio, so it is
            // skipped.
            if (double.IsNaN(sp) || double.IsInfinity(sp) || double.IsInfinity(gps)) continue;
            int b = BandOf(sp);
            if (b < 0) continue;
            ratios[b].Add(gps / sp);
            // The first sample and any backward or repeated timestamp add no time; a long gap adds
            // at most MaxStepSec, so a 10 s dropout counts as 2 s.
            double dt = i > 0 ? (x.Ms - s[i - 1].Ms) / 1000.0 : 0;
            secs[b] += dt <= 0 ? 0 : Math.Min(dt, MaxStepSec);
        }
        List<GpsBand> bands = new();
        for (int b = 0; b < BandLo.Length; b++)
        {
            // A band needs both enough ride time and at least ten ratios before its median is
            // trusted.
            if (secs[b] < MinBandSecToStore || ratios[b].Count < 10) continue;
            ratios[b].Sort();
            // Upper median: with 10 sorted ratios this takes index 5.
            bands.Add(new GpsBand { LoKmh = BandLo[b], Seconds = (int)Math.Round(secs[b]), Ratio = Math.Round(ratios[b][ratios[b].Count / 2], 4) });
        }
        return bands;
    }

    /// <summary>Merges the bands of several ride parts into one seconds-weighted ratio per band; null if nothing is left.</summary>
    public static List<GpsBand>? MergeBands(IEnumerable<List<GpsBand>?> parts)
    {
        List<GpsBand> merged = new();
        foreach (int lo in BandLo)
        {
            double secs = 0, w = 0;
            foreach (List<GpsBand>? part in parts)
            {
                // Parts that are null, lack the band, or hold a non-positive seconds or ratio are
                // ignored rather than pulling the average toward zero.
                if (part?.FirstOrDefault(x => x != null && x.LoKmh == lo) is not { } b || b.Seconds <= 0 || b.Ratio <= 0) continue;
                secs += b.Seconds;
                w += b.Ratio * b.Seconds;
            }
            // Seconds-weighted mean: 100 s at 1.02 and 300 s at 1.06 give 1.05 over 400 s.
            if (secs > 0) merged.Add(new GpsBand { LoKmh = lo, Seconds = (int)Math.Round(secs), Ratio = Math.Round(w / secs, 4) });
        }
        return merged.Count > 0 ? merged : null;
    }

    /// <summary>Battery resistance in milliohms from sliding voltage/current regressions, with the number of windows used.</summary>
    public static (double Ohm, int Windows)? BatteryResistance(TelemetryLog log)
    {
        if (log.VoltsUnknown) return null;
        List<TelemetrySample> s = log.Samples;
        // Samples below half the median voltage are ignored.
        List<double> volts = s.Select(e => e.VoltageV).Where(v => v > 0).OrderBy(v => v).ToList();
        if (volts.Count < MinWindowSamples) return null;
        // With a sorted median of 84 V the knee is 42 V, so dropouts and zero readings are
        // excluded from every window.
        double knee = volts[volts.Count / 2] * 0.5;
        // Marked current sign flips invert the current of the samples before them.
        List<long> flips = log.Marks.Where(m => m.Item2 == CurrentSignRule.FlipMark).Select(m => m.Item1).OrderBy(x => x).ToList();
        List<double> ohm = [];
        int lo = 0;
        while (lo < s.Count)
        {
            int hi = lo;
            while (hi < s.Count && s[hi].Ms - s[lo].Ms < WindowSec * 1000L) hi++;
            int n = 0; double sa = 0, sv = 0;
            List<double> amp = new(hi - lo);
            List<(double A, double V)> pairs = new(hi - lo);
            for (int k = lo; k < hi; k++)
            {
                TelemetrySample e = s[k];
                if (e.VoltageV <= knee || double.IsNaN(e.BatteryA) || double.IsInfinity(e.BatteryA) || double.IsInfinity(e.VoltageV)) continue;
                int flipsAfter = 0;
                // Counts the marks later than this sample; an odd count inverts its current, so
                // each flip mark corrects all samples before it.
                for (int fi = flips.Count - 1; fi >= 0 && flips[fi] > e.Ms; fi--) flipsAfter++;
                double a = (flipsAfter & 1) == 1 ? -e.BatteryA : e.BatteryA;
                pairs.Add((a, e.VoltageV));
                amp.Add(a);
                sa += a; sv += e.VoltageV; n++;
            }
            // Advancing before the checks means a rejected window is still consumed and the loop
            // always moves forward.
            lo = hi;
            if (n < MinWindowSamples) continue;
            amp.Sort();
            // P90 minus P10 of the window's current; with too little spread the slope would rest
            // on noise.
            if (amp[(int)(n * 0.9)] - amp[(int)(n * 0.1)] < MinSpreadA) continue;
            double ma = sa / n, mv = sv / n;
            double varA = 0, cov = 0, varV = 0;
            foreach ((double A, double V) in pairs)
            {
                varA += (A - ma) * (A - ma);
                cov += (A - ma) * (V - mv);
                varV += (V - mv) * (V - mv);
            }
            // Zero variance would divide by zero; r² is cov² over the product of variances.
            if (varA <= 0 || varV <= 0 || cov * cov / (varA * varV) < MinR2) continue;
            // Least-squares slope of voltage over current in volts per amp, that is ohms.
            double slope = cov / varA;
            if (Math.Abs(slope) < MinOhm || Math.Abs(slope) > MaxOhm) continue;
            ohm.Add(slope);
        }
        if (ohm.Count < MinWindows) return null;
        int neg = ohm.Count(x => x < 0);
        int pos = ohm.Count - neg;
        // At least 80% of accepted slopes must share one sign; 10 of 12 passes, 9 of 12 does not.
        if (Math.Max(neg, pos) < SameSignShare * ohm.Count) return null;
        // Keeps only the majority sign, ties going to negative, and returns the upper median in
        // milliohms, so 0.0523 Ω reads 52.3.
        List<double> abs = ohm.Where(x => (x < 0) == (neg >= pos)).Select(Math.Abs).OrderBy(x => x).ToList();
        return (Math.Round(abs[abs.Count / 2] * 1000, 1), abs.Count);
    }

    /// <summary>True if the temperature lies strictly inside the plausible range.</summary>
    public static bool TempOk(double t) => t is > MinTempC and < MaxTempC;

    /// <summary>Median and P99 of the battery temperature, or null with too few or only zero readings.</summary>
    public static (double Med, double P99)? Temps(TelemetryLog log)
    {
        List<double> ts = log.Samples.Select(s => s.TempC).Where(TempOk).OrderBy(x => x).ToList();
        // A sensor that reports only zero is treated as having no reading.
        if (ts.Count < 10 || ts.All(x => x == 0)) return null;
        // Nearest-rank P99: with 200 readings this takes index 197; the clamp keeps small counts
        // in range.
        return (Math.Round(ts[ts.Count / 2], 1), Math.Round(ts[Math.Clamp((int)Math.Ceiling(0.99 * ts.Count) - 1, 0, ts.Count - 1)], 1));
    }

    /// <summary>Median battery temperature or null.</summary>
    public static double? TempMedian(TelemetryLog log) => Temps(log) is var (m, _) ? m : null;
}
