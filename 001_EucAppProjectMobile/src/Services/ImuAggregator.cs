namespace EucAppProject.Mobile.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Summary of one second of IMU data: sample count, accelerometer band RMS, mean rotation rate and rotation band RMS (all ×1000), and age in milliseconds.</summary>
public readonly record struct ImuSecond(int N, int WobMg, int RotMrad, int RotJMrad, long AgeMs);

/// <summary>Stored per-second IMU summary.</summary>
public sealed class ImuSample
{
    public long Ms;
    public int N;
    public int WobMg;
    public int RotMrad;
    public int RotJMrad;
}

/// <summary>Band-passes accelerometer and gyroscope samples and aggregates them per whole second.</summary>
public sealed class ImuAggregator
{
    public const double WobLoHz = 3;
    public const double WobHiHz = 8;
    public const double RotLoHz = 1;
    public const double RotHiHz = 3;
    /// <summary>Largest gap between samples before the filters restart.</summary>
    public const double MaxStepSec = 2;
    /// <summary>Largest step used while the sample period is not yet known.</summary>
    public const double UnknownStepMaxSec = 0.2;
    /// <summary>Number of seconds whose sample counts give the period estimate.</summary>
    public const int PeriodSeconds = 5;
    /// <summary>Number of finished seconds kept until drained.</summary>
    public const int KeepSeconds = 30;
    public const double MinStepSec = 0.002;
    /// <summary>Minimum samples in a second for it to count toward the period estimate.</summary>
    public const int MinCountForPeriod = 10;

    private readonly object _gate = new();
    /// <summary>
    /// NaN marks that no sample has arrived yet, which forces a filter restart on the first one.
    /// </summary>
    private double _aLast = double.NaN, _gLast = double.NaN;
    private readonly List<int> _aCounts = [], _gCounts = [];
    private double _aPeriod, _gPeriod;
    private int _an, _gn;
    /// <summary>Start of the current whole second.</summary>
    private long _sec = long.MinValue;
    private readonly Band _ax = new(WobLoHz, WobHiHz), _ay = new(WobLoHz, WobHiHz), _az = new(WobLoHz, WobHiHz);
    private readonly Band _gx = new(RotLoHz, RotHiHz), _gy = new(RotLoHz, RotHiHz), _gz = new(RotLoHz, RotHiHz);
    private double _wobSq, _rotSum, _rotjSq;

    /// <summary>Three first-order high-pass stages at the lower edge followed by three first-order low-pass stages at the upper edge.</summary>
    private sealed class Band(double lo, double hi)
    {
        private readonly double _lo = lo, _hi = hi;
        public const int Stages = 3;
        private readonly Pole[] _h = new[] { new Pole(), new Pole(), new Pole() };
        private readonly Pole[] _l = new[] { new Pole(), new Pole(), new Pole() };
        public void Reset(double x)
        {
            // Seeding the first high-pass stage with the sample makes its output start at zero, so
            // a constant offset such as gravity does not ring through the band.
            _h[0].Reset(x, x);
            for (int i = 1; i < Stages; i++) _h[i].Reset(0, 0);
            for (int i = 0; i < Stages; i++) _l[i].Reset(0, 0);
        }
        public double Step(double x, double dt)
        {
            // Bilinear pre-warp coefficient; the argument is capped at 1.4 rad so a long step
            // cannot send the tangent toward infinity.
            double kh = Math.Tan(Math.Min(Math.PI * _lo * dt, 1.4));
            double kl = Math.Tan(Math.Min(Math.PI * _hi * dt, 1.4));
            double v = x;
            // Subtracting each low-pass output leaves its high-pass complement.
            for (int i = 0; i < Stages; i++) v -= _h[i].Low(v, kh);
            for (int i = 0; i < Stages; i++) v = _l[i].Low(v, kl);
            return v;
        }
        /// <summary>First-order bilinear low-pass stage.</summary>
        private sealed class Pole
        {
            private double _x, _y;
            public void Reset(double x, double y)
            {
                _x = x;
                _y = y;
            }
            public double Low(double x, double k)
            {
                _y = ((1 - k) * _y + k * (x + _x)) / (1 + k);
                _x = x;
                return _y;
            }
        }
    }
    /// <summary>Finished seconds waiting to be drained.</summary>
    private readonly List<(long Sec, int N, int Wob, int Rot, int RotJ)> _ready = [];

    /// <summary>Feeds one accelerometer sample (time in seconds) into the 3–8 Hz band.</summary>
    public void Accel(double t, double x, double y, double z)
    {
        if (double.IsNaN(t) || double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z)) return;
        lock (_gate)
        {
            // Must run before this sample is counted so the sample lands in its own second.
            Roll(t);
            double dt = t - _aLast;
            // First sample or a gap: restart the filters from this sample.
            if (double.IsNaN(_aLast) || dt < 0 || dt > MaxStepSec)
            {
                _ax.Reset(x); _ay.Reset(y); _az.Reset(z); _aLast = t;
                ++_an;
                return;
            }
            _aLast = t;
            // Once a period is known it is used for every step, so timestamp jitter does not shift
            // the filter corners.
            double dt2 = _aPeriod > 0 ? _aPeriod : Math.Clamp(dt, MinStepSec, UnknownStepMaxSec);
            double bx = _ax.Step(x, dt2), by = _ay.Step(y, dt2), bz = _az.Step(z, dt2);
            _wobSq += bx * bx + by * by + bz * bz;
            ++_an;
        }
    }

    /// <summary>Feeds one gyroscope sample: the mean rate magnitude and the 1–3 Hz band are accumulated.</summary>
    public void Gyro(double t, double x, double y, double z)
    {
        if (double.IsNaN(t) || double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z)) return;
        lock (_gate)
        {
            Roll(t);
            double dt = t - _gLast;
            // The mean rate is taken from every sample, including restarts, while the band sum
            // below only counts filtered ones.
            _rotSum += Math.Sqrt(x * x + y * y + z * z);
            if (double.IsNaN(_gLast) || dt < 0 || dt > MaxStepSec)
            {
                _gx.Reset(x); _gy.Reset(y); _gz.Reset(z); _gLast = t;
                ++_gn;
                return;
            }
            _gLast = t;
            double dt2 = _gPeriod > 0 ? _gPeriod : Math.Clamp(dt, MinStepSec, UnknownStepMaxSec);
            double bx = _gx.Step(x, dt2), by = _gy.Step(y, dt2), bz = _gz.Step(z, dt2);
            _rotjSq += bx * bx + by * by + bz * bz;
            ++_gn;
        }
    }

    private void Roll(double t)
    {
        long sec = (long)Math.Floor(t);
        if (_sec == long.MinValue) { _sec = sec; return; }
        // A sample from an earlier second is folded into the current one.
        if (sec <= _sec) return;
        if (_an > 0)
        {
            int wob = (int)Math.Round(Math.Sqrt(_wobSq / _an) * 1000);
            // −1 marks a second with accelerometer data but no gyroscope samples.
            int rot = _gn > 0 ? (int)Math.Round(_rotSum / _gn * 1000) : -1;
            int rotj = _gn > 0 ? (int)Math.Round(Math.Sqrt(_rotjSq / _gn) * 1000) : -1;
            _ready.Add((_sec, _an, wob, rot, rotj));
            // Oldest seconds are dropped once more than KeepSeconds wait undrained.
            if (_ready.Count > KeepSeconds) _ready.RemoveRange(0, _ready.Count - KeepSeconds);
        }
        // Counts from a second are used only when it had enough samples; a sparse second keeps the
        // old period.
        _aPeriod = Period(_aCounts, _an, _aPeriod);
        _gPeriod = Period(_gCounts, _gn, _gPeriod);
        _sec = sec;
        _an = 0; _gn = 0; _wobSq = 0; _rotSum = 0; _rotjSq = 0;
    }

    /// <summary>Sample period from the median count of the last seconds with enough samples; otherwise the previous value.</summary>
    private static double Period(List<int> counts, int n, double was)
    {
        if (n < MinCountForPeriod) return was;
        counts.Add(n);
        if (counts.Count > PeriodSeconds) counts.RemoveAt(0);
        List<int> sorted = counts.OrderBy(x => x).ToList();
        // Median samples per second: counts 48, 50, 52 give a period of 1/50 s.
        return 1.0 / sorted[sorted.Count / 2];
    }

    /// <summary>Returns and clears all finished seconds; AgeMs is the time from the end of each second to <paramref name="now"/>.</summary>
    public IReadOnlyList<ImuSecond> Drain(double now)
    {
        lock (_gate)
        {
            if (_ready.Count == 0) return [];
            // A second starting at 100 ends at 101; drained at 101.25 its age is 250 ms, never
            // below zero.
            var drained = _ready.Select(r => new ImuSecond(r.N, r.Wob, r.Rot, r.RotJ, Math.Max(0, (long)Math.Round((now - (r.Sec + 1)) * 1000)))).ToList();
            _ready.Clear();
            return drained;
        }
    }

    /// <summary>Clears all state between rides.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _aLast = double.NaN; _gLast = double.NaN; _sec = long.MinValue;
            _an = _gn = 0; _wobSq = _rotSum = _rotjSq = 0;
            _ready.Clear(); _aCounts.Clear(); _gCounts.Clear(); _aPeriod = _gPeriod = 0;
        }
    }

    /// <summary>Magnitude response of the band filter to a sine of <paramref name="f"/> Hz.</summary>
    public static double Gain(double f, double lo, double hi)
    {
        // Three high-pass and three low-pass first-order magnitudes multiplied; at f = lo the
        // high-pass part is 0.707³.
        double hp = f / lo / Math.Sqrt(1 + f / lo * (f / lo));
        double lp = 1 / Math.Sqrt(1 + f / hi * (f / hi));
        return hp * hp * hp * lp * lp * lp;
    }
}
