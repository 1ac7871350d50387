/*
 * Flags a wheel whose cells run hotter than usual by comparing the peak temperature of recent ride
 * chains with the peak of older ones. Check keeps this wheel's rides since its norm epoch, turns
 * each chain with enough moving time and a valid reading into one HeatPoint and passes the sorted
 * points to Verdict, which fills the figures and level. Without a verdict it pads copies of the
 * latest point to count the extra rides needed and builds the Why text.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

// 電芯發燙 — 每條騎行鏈取峰值溫,近期同平時比。
public sealed record HeatPoint(DateTime StartedUtc, double MaxTempC);

public sealed class HeatHealth
{
    public HealthLevel Level;
    public double? RecentMaxC, UsualMaxC, DeltaC;
    public DateTime? EpochUtc;
    public int NeedMore;
    public List<HeatPoint> Points = new();
    public string Why = "";
}

public static class HeatRule
{
    public const double WarnC = 8, BadC = 15;
    public const int MinMovingSec = 600;
    public const int RecentCount = 3, RecentMin = 2, RecentDays = 14, RefMin = 5, RefMaxDays = 120;
    public const int NoDataRides = 5;

    public static bool ResetsNorm(string kind) => GarageKinds.ResetsHeatNorm(kind);

    public static HeatHealth Check(GarageWheel w, IEnumerable<RideSummary> rides, IReadOnlyList<GarageWheel> all, DateTime nowUtc)
    {
        var h = new HeatHealth { EpochUtc = w.NormSince(ResetsNorm, nowUtc.AddMinutes(10)) };
        var own = new List<RideSummary>();
        foreach (var r in rides)
        {
            if (r == null || !GarageMatch.Belongs(r, w, all)) continue;
            if (h.EpochUtc is { } ep && r.StartedUtc < ep) continue;
            if (r.StartedUtc > nowUtc.AddMinutes(5)) continue;
            own.Add(r);
        }

        var pts = new List<HeatPoint>();
        int timed = 0;
        foreach (var chain in RideStitch.Chains(own))
        {
            // peak stays at double.MinValue when no segment has a nonzero reading that passes
            // RideMetrics.TempOk, and such a chain gives no point.
            int moving = 0; double peak = double.MinValue;
            foreach (var s in chain)
            {
                moving += Math.Max(0, s.MovingSec);
                if (s.TempHighC is { } t && t != 0 && RideMetrics.TempOk(t) && t > peak) peak = t;
            }
            // Short chains are dropped before they can count as timed.
            if (moving < MinMovingSec) continue;
            // Chains without any temperature still count, so the no_temp reason can be told apart
            // from too few rides.
            if (chain.All(x => x.Schema >= RideSummary.SchemaGarage)) timed++;
            if (peak == double.MinValue) continue;
            pts.Add(new HeatPoint(chain[0].StartedUtc, peak));
        }
        pts.Sort((a, b) => a.StartedUtc.CompareTo(b.StartedUtc));
        h.Points = pts;

        if (!Verdict(pts, nowUtc, h))
        {
            h.Level = HealthLevel.None;
            if (pts.Count == 0 && own.Any(x => x.Schema < RideSummary.SchemaGarage)) h.Why = HealthText.StaleWhy;
            else if (pts.Count == 0 && timed >= NoDataRides) h.Why = L.T("ghealth.heat.why.no_temp");
            else
            {
                // Tries 1 to 10 copies of the latest peak, or 40 when there are no points, stamped
                // just after now; NeedMore is the first count that gives a verdict and stays 0 if
                // none does.
                for (int k = 1; k <= 10 && h.NeedMore == 0; k++)
                {
                    var cand = new List<HeatPoint>(pts);
                    double last = pts.Count > 0 ? pts[pts.Count - 1].MaxTempC : 40;
                    for (int j = 0; j < k; j++) cand.Add(new HeatPoint(nowUtc.AddSeconds(j + 1), last));
                    if (Verdict(cand, nowUtc.AddSeconds(k + 1), null)) h.NeedMore = k;
                }
                string reason = pts.Count == 0 ? (h.EpochUtc is null ? L.T("ghealth.reason.little") : L.T("ghealth.heat.reason.restarted"))
                    : (nowUtc - pts[pts.Count - 1].StartedUtc).TotalDays > RecentDays ? L.T("ghealth.heat.reason.stale2w")
                    : L.T("ghealth.heat.reason.forming");
                h.Why = reason + HealthText.NeedTail(h.NeedMore, L.T("ghealth.heat.need.what"));
            }
        }
        return h;
    }

    static bool Verdict(List<HeatPoint> pts, DateTime nowUtc, HeatHealth? h)
    {
        // Refuses when the newest point is more than RecentDays old; ages below are measured from
        // that newest point, not from now.
        if (pts.Count == 0 || (nowUtc - pts[pts.Count - 1].StartedUtc).TotalDays > RecentDays) return false;
        var asOf = pts[pts.Count - 1].StartedUtc;
        double ageD(HeatPoint p) => (asOf - p.StartedUtc).TotalDays;
        // With 7 points, Clamp(7 - 5, 2, 3) = 2, so the newest two points within 14 days of the
        // newest are recent.
        var recent = pts.Where(p => ageD(p) <= RecentDays)
                        .TakeLast(Math.Clamp(pts.Count - RefMin, RecentMin, RecentCount)).ToList();
        if (recent.Count < RecentMin) return false;
        // References are 14 to 120 days older than the newest point; if fewer than five, any point
        // before the first recent one and within 120 days is used.
        var refs = pts.Where(p => ageD(p) > RecentDays && ageD(p) <= RefMaxDays).ToList();
        if (refs.Count < RefMin) refs = pts.Where(p => p.StartedUtc < recent[0].StartedUtc && ageD(p) <= RefMaxDays).ToList();
        if (refs.Count < RefMin) return false;

        // Both sides take the maximum: recent peaks of 52 and 49 against a usual 42 give a delta
        // of 10, which reaches WarnC; 15 or more is Bad.
        double rm = recent.Max(p => p.MaxTempC);
        double usual = refs.Max(p => p.MaxTempC);
        if (h != null)
        {
            h.RecentMaxC = rm; h.UsualMaxC = usual; h.DeltaC = rm - usual;
            h.Level = rm - usual >= BadC ? HealthLevel.Bad : rm - usual >= WarnC ? HealthLevel.Warn : HealthLevel.Ok;
        }
        return true;
    }

    public static string Title(HealthLevel l) => l switch
    {
        HealthLevel.Bad => L.T("ghealth.heat.title.bad"),
        HealthLevel.Warn => L.T("ghealth.heat.title.warn"),
        HealthLevel.Ok => L.T("ghealth.heat.title.ok"),
        _ => L.T("ghealth.heat.title.none"),
    };

    public static string Detail(HeatHealth h)
        => h.Level == HealthLevel.None ? h.Why
        : L.F("ghealth.heat.detail", Math.Round(h.RecentMaxC.GetValueOrDefault()), Math.Round(h.UsualMaxC.GetValueOrDefault()));

    public static string Sub(HeatHealth h) => h.Level switch
    {
        HealthLevel.Ok => L.F("ghealth.heat.sub.ok", Math.Round(h.RecentMaxC.GetValueOrDefault())),
        HealthLevel.Warn or HealthLevel.Bad => L.F("ghealth.heat.sub.bad", Math.Round(h.RecentMaxC.GetValueOrDefault()), Math.Round(h.DeltaC.GetValueOrDefault())),
        _ => h.Why,
    };

    public static string Banner(HealthLevel l) => L.F("ghealth.heat.banner", l == HealthLevel.Bad ? L.T("ghealth.heat.banner.bad") : L.T("ghealth.heat.banner.warn"));
    public static string Why => L.T("ghealth.heat.why");
    public static string Advice => L.T("ghealth.heat.advice");
    public static string Need => L.T("ghealth.heat.need");
}
