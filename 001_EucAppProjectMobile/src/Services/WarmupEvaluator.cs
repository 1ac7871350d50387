using EucAppProject.Mobile.Map;

namespace EucAppProject.Mobile.Services;

/// <summary>Warm-up gate tuning — one source, the store defaults.</summary>
public sealed class WarmupSettings
{
    /// <summary>Ride start is ARMED only when fixes agree: each point within
    /// <see cref="AccuracyMeters"/> (self-reported radius) and within
    /// <see cref="ConsistencyMeters"/> of the previous good point. Three in a row, so a single
    /// lucky reading does not start the timer.</summary>
    public int ChainLength { get; set; } = 3;
    /// <summary>
    /// Fixes whose reported radius is above this, or unknown, reset the chain.
    /// </summary>
    public double AccuracyMeters { get; set; } = 30;
    /// <summary>
    /// Distance in meters from the previous good fix that still continues the chain.
    /// </summary>
    public double ConsistencyMeters { get; set; } = 25;
}

/// <summary>One fix's verdict for the badge (§rule.surface_parity — the numbers are shown,
/// not inferred from "armed or not").</summary>
public readonly record struct WarmupStatus(
    GeoPoint Here, bool Converged, int ChainHave, int ChainNeed, double? LastAccuracy,
    bool LastPassedGate);

/// <summary>Feeds raw fixes through the warm-up gate: a chain of accurate, mutually
/// consistent fixes arms the start and pins the anchor.</summary>
public sealed class WarmupEvaluator
{
    private readonly WarmupSettings _s;
    private RawFix? _lastGood;
    private int _chain;
    private GeoPoint? _here;
    private bool _converged;
    private RawFix? _anchor;

    public WarmupEvaluator(WarmupSettings? settings = null)
    {
        _s = settings ?? new WarmupSettings();
    }

    public bool Converged => _converged;

    /// <summary>The fix that completed the chain; null until converged.</summary>
    public RawFix? AnchorFix => _converged ? _anchor : null;

    public GeoPoint? Anchor => AnchorFix is RawFix a ? new GeoPoint(a.Lat, a.Lon) : null;

    /// <summary>
    /// At least two fixes are required, so a setting of 0 or 1 cannot arm on a single fix.
    /// </summary>
    private int Need => Math.Max(2, _s.ChainLength);

    public WarmupStatus Feed(RawFix fix)
    {
        _here = new GeoPoint(fix.Lat, fix.Lon);
        double? acc = fix.Accuracy;
        // Negated on purpose: a null accuracy compares false, so unknown accuracy fails the gate
        // like a wide one.
        if (!(fix.Accuracy <= _s.AccuracyMeters))
        {
            // An unknown or too-wide radius breaks the chain outright
            _chain = 0;
            _lastGood = null;
            _converged = false;
            _anchor = null;
            return Status(acc, false);
        }
        if (_lastGood is RawFix last)
        {
            // A jump breaks the run, but this fix is accurate, so it starts a new chain at 1
            // rather than 0.
            if (Geo.DistanceMeters(last.Lat, last.Lon, fix.Lat, fix.Lon) <= _s.ConsistencyMeters)
                _chain++;
            else
                _chain = 1;
        }
        else
        {
            _chain = 1;
        }
        _lastGood = fix;
        // With the defaults, three fixes each at most 30 m accurate and at most 25 m apart arm the
        // start; the third becomes the anchor.
        _converged = _chain >= Need;
        // The anchor moves with every later good fix while the evaluator stays converged.
        _anchor = _converged ? fix : null;
        return Status(acc, true);
    }

    /// <summary>
    /// The chain count shown is capped at Need, so the badge reads 3/3 and never 5/3.
    /// </summary>
    private WarmupStatus Status(double? acc, bool passed) =>
        new(_here!, _converged, Math.Min(_chain, Need), Need, acc, passed);

    /// <summary>
    /// This clears the last position too, so Status must not be called before the next Feed.
    /// </summary>
    public void Reset()
    {
        _lastGood = null;
        _chain = 0;
        _here = null;
        _converged = false;
        _anchor = null;
    }
}
