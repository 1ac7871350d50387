namespace EucAppProject.Mobile.Services;

/// <summary>One ride: when it started, its lead (%) and its trip Wh/km; null Wh/km means no energy
/// figure was available for that ride.</summary>
public sealed record TirePoint(DateTime StartedUtc, double LeadPct, double? WhPerKm);

/// <summary>A machine's verdict plus the evidence it was read from, surfaced in the UI.
/// <list type="bullet">
/// <item><c>RecentPct</c> / <c>RefPct</c> — lead now vs historically;
/// <c>DeltaPct</c> is their difference;</item>
/// <item><c>RecentWhPerKm</c> / <c>RefWhPerKm</c> — trip Wh/km over the recent vs reference span,
/// with <c>WhChangePct</c> as the relative change.</item></list></summary>
public sealed class TireHealth {
    public HealthLevel Level;
    public double? RecentPct, RefPct, DeltaPct;
    public double? RecentWhPerKm, RefWhPerKm;
    public double? WarnAtPct;
    /// <summary>Speed-band lower bound (km/h).</summary>
    public int? BandLoKmh;
    public bool Noisy;
    public DateTime? EpochUtc;
    public int NeedMore;
    public int HeldRides;
    public bool Holding;
    // UI convenience:
    public double? WhChangePct => RecentWhPerKm is { } w && RefWhPerKm is { } r && r > 0 ? (w / r - 1.0) * 100.0 : null;

    /// <summary>
    /// Starts empty rather than null, so callers can enumerate it without a check.
    /// </summary>
    public List<TirePoint> Points = [];
    /// <summary>
    /// Defaults to an empty string, never null.
    /// </summary>
    public string Why = "";
}
