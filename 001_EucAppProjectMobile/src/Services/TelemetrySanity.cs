namespace EucAppProject.Mobile.Services;

/// <summary>
/// Telemetry this app draws and hands on is sanity-checked here before it is believed.
/// </summary>
public static class TelemetrySanity
{
    /// <summary>Lowest believable voltage per cell.</summary>
    public const double MinCellVolts = 2.5;

    /// <summary>Highest believable voltage per cell.</summary>
    public const double MaxCellVolts = 4.45;

    /// <summary>Largest believable change of the pack voltage per second.</summary>
    public const double MaxVoltsPerSecond = 25.0;

    /// <summary>
    /// Pack voltage divided by the cell count must sit in 2.5–4.45 V: a 20-cell pack is believable
    /// from 50 V to 89 V.
    /// </summary>
    public static bool CellVoltsOk(double packVolts, int cells)
    {
        // With no cell count, any positive reading passes; zero, negative and NaN fail because the
        // comparison with NaN is false.
        if (cells <= 0) return packVolts > 0;   // cell count not yet read: only the crash guard remains
        // Infinity would otherwise divide to infinity and slip past no bound check, so it is
        // rejected explicitly.
        if (double.IsNaN(packVolts) || double.IsInfinity(packVolts)) return false;
        double per = packVolts / cells;
        return per >= MinCellVolts && per <= MaxCellVolts;
    }
}

/// <summary>
/// A received pack reading has to earn its place: it must lie in a sound cell window and must not
/// move faster than <see cref="TelemetrySanity.MaxVoltsPerSecond"/> from the last accepted reading.
/// </summary>
public sealed class VoltageGuard
{
    /// <summary>
    /// Counts rejected readings since the last Reset; ForgetLast leaves it untouched.
    /// </summary>
    public int Rejected { get; private set; }
    public double LastRejectedVolts { get; private set; }

    double _lastOk;
    DateTime _lastOkUtc = DateTime.MinValue;

    /// <summary>New connection, new pack: the next reading is judged by the cell window only.</summary>
    public void Reset()
    {
        _lastOk = 0;
        _lastOkUtc = DateTime.MinValue;
        Rejected = 0;
        LastRejectedVolts = 0;
    }

    /// <summary>
    /// Drops only the rate reference, so the next reading is judged by the cell window alone while
    /// the rejection counters survive.
    /// </summary>
    public void ForgetLast()
    {
        _lastOk = 0;
        _lastOkUtc = DateTime.MinValue;
    }

    public bool Accept(double packVolts, int cells, DateTime nowUtc)
    {
        // The cell window is checked first; a reading failing it never becomes the reference for
        // the rate check.
        if (!TelemetrySanity.CellVoltsOk(packVolts, cells))
        {
            Rejected++;
            LastRejectedVolts = packVolts;
            return false;
        }
        // MinValue marks no accepted reading yet; the first one is judged by the window alone.
        if (_lastOkUtc != DateTime.MinValue)
        {
            double secs = (nowUtc - _lastOkUtc).TotalSeconds;
            // Gaps under a second, including a clock that went backwards, get a full second's
            // budget, so close frames are allowed up to 25 V of change.
            if (secs < 1.0) secs = 1.0;
            // The budget grows with the gap: 4 s since the last accepted reading allows 100 V.
            double budget = TelemetrySanity.MaxVoltsPerSecond * secs;
            if (Math.Abs(packVolts - _lastOk) > budget)
            {
                Rejected++;
                LastRejectedVolts = packVolts;
                return false;
            }
        }
        // Only accepted readings move the reference, so one wild value cannot drag the baseline
        // after it.
        _lastOk = packVolts;
        _lastOkUtc = nowUtc;
        return true;
    }
}

/// <summary>
/// Decides whether a live telemetry line is written, and names the moments the stream freezes and
/// comes back: 'телеметрия: замерла' and 'телеметрия: снова живая'.
/// </summary>
public sealed class LiveLogGate
{
    /// <summary>
    /// A frame older than this many seconds counts as stale.
    /// </summary>
    public const int StaleAfterSec = 3;

    /// <summary>
    /// Set on the first fresh frame; without it a link that opens stale would announce a freeze
    /// with no prior live spell.
    /// </summary>
    bool _everFresh;
    bool _staleDeclared;

    /// <summary>True once a freeze has been declared and the stream has not come back yet.</summary>
    public bool Stale => _staleDeclared;

    long _lastFreshMs = long.MinValue;

    public void Reset()
    {
        _lastFreshMs = long.MinValue;
        _everFresh = false;
        _staleDeclared = false;
    }

    public Decision Tick(long nowMs, bool hasLive, long frameAgeMs)
    {
        if (!hasLive)
            return new Decision(false, null);

        // A frame exactly 3000 ms old still counts as fresh.
        if (frameAgeMs <= StaleAfterSec * 1000L)
        {
            string? mark = null;
            if (_staleDeclared)
            {
                // The pause is measured from the last fresh frame to now in whole seconds,
                // truncated: 7 900 ms gives 'пауза 7 с'.
                long r = (nowMs - _lastFreshMs) / 1000L;
                mark = $"телеметрия: снова живая (пауза {r} с)";
                _staleDeclared = false;
            }
            _lastFreshMs = nowMs;
            _everFresh = true;
            return new Decision(true, mark);
        }

        // Only after a fresh spell: a connection that opens on an already-stale frame
        // has no gap to name.
        if (_everFresh && !_staleDeclared)
        {
            // The freeze is announced once; further stale ticks return no mark until fresh data
            // clears the flag.
            _staleDeclared = true;
            return new Decision(false, "телеметрия: замерла");
        }
        return new Decision(false, null);
    }

    public readonly record struct Decision(bool Write, string? Mark);
}
