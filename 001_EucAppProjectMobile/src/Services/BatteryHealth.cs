/*
 * Judges battery wear for one wheel by comparing the internal resistance of recent ride chains
 * with older chains ridden at a similar temperature. Check keeps this wheel's rides since its norm
 * epoch, turns each stitched chain into one BatteryPoint and passes the sorted points to Verdict,
 * which fills the figures and level. Without a verdict, Check reruns Verdict on padded copies of
 * the points to count the extra rides needed and builds the Why text.
 */
using EucAppProject.Shared;
using System.Globalization;

namespace EucAppProject.Mobile.Services;

// 每條騎行鏈按窗數加權平均內阻;無欄位者不進。
public sealed record BatteryPoint(DateTime StartedUtc, double MilliOhm, double? TempC);

/// <summary>
/// The resistance figures and TempBandC are written only when a verdict is reached; otherwise Level
/// is None and Why, NeedMore, OtherWeather and NoTemp explain why.
/// </summary>
public sealed class BatteryHealth
{
    public HealthLevel Level;
    public double? RecentMilliOhm, RefMilliOhm, RisePct, RecentTempC;
    public double TempBandC = 3;
    public bool OtherWeather, NoTemp;
    public DateTime? EpochUtc;
    /// <summary>
    /// Smallest count of extra rides, from 1 to MinWindows, that would give a verdict; it stays 0
    /// when no count in that range works or it was not computed.
    /// </summary>
    public int NeedMore;
    public List<BatteryPoint> Points = new();
    public string Why = "";
}

public static class BatteryRule
{
    public const double WarnRisePct = 35, BadRisePct = 70;
    public const int MinWindows = 12, RecentCount = 5, RecentMin = 3, RecentDays = 30, RefCount = 10, RefMin = 3;
    public const double TempBandC = 3, TempBandWideC = 5;
    public const int NoDataRides = 5, MinMovingSec = 600;

    public static bool ResetsNorm(string kind) => GarageKinds.ResetsBatteryNorm(kind);

    public static BatteryHealth Check(GarageWheel w, IEnumerable<RideSummary> rides, IReadOnlyList<GarageWheel> all, DateTime nowUtc)
    {
        var h = new BatteryHealth { EpochUtc = w.NormSince(ResetsNorm, nowUtc.AddMinutes(10)) };
        var own = new List<RideSummary>();
        foreach (var r in rides)
        {
            if (r == null || !GarageMatch.Belongs(r, w, all)) continue;
            if (h.EpochUtc is { } ep && r.StartedUtc < ep) continue;
            if (r.StartedUtc > nowUtc.AddMinutes(5)) continue;
            own.Add(r);
        }

        var pts = new List<BatteryPoint>();
        int timed = 0;
        foreach (var chain in RideStitch.Chains(own))
        {
            double n = 0, o = 0, t = 0, ts = 0;
            foreach (var s in chain)
            {
                // A chain's resistance is the window-weighted mean over segments with positive
                // values, e.g. 40 mΩ over 10 windows plus 50 mΩ over 30 windows gives 47.5 mΩ.
                if (s.BatteryMilliOhm is { } v && s.BatteryWindows is { } ws && ws > 0 && v > 0)
                {
                    n += ws; o += v * ws;
                    // Temperature is weighted by duration over only those same segments, so TempC
                    // is null when none of them has a timed reading.
                    if (s.TempMedianC is { } tc && s.DurationSec > 0) { ts += s.DurationSec; t += tc * s.DurationSec; }
                }
            }
            // A chain counts as timed even when it carried no resistance, which lets the no_ohm
            // reason tell missing data apart from too few rides.
            if (chain.All(x => x.Schema >= RideSummary.SchemaGarage) && chain.Sum(x => Math.Max(0, x.MovingSec)) >= MinMovingSec) timed++;
            if (n < MinWindows) continue;
            pts.Add(new BatteryPoint(chain[0].StartedUtc, o / n, ts > 0 ? t / ts : null));
        }
        // Verdict depends on ascending start order for TakeLast, the cut to older points and
        // Take(RefCount).
        pts.Sort((a, b) => a.StartedUtc.CompareTo(b.StartedUtc));
        h.Points = pts;

        // 冇足夠舊數作對照嗰刻 verdict 唔出 — Level 一直係 None,數等緊人積夠。要睇 Why,唔係靜靜零警告
        var v0 = Verdict(pts, nowUtc, h);
        if (v0 != Outcome.Verdict)
        {
            h.Level = HealthLevel.None;
            h.OtherWeather = v0 == Outcome.OtherWeather;
            if (v0 == Outcome.NoTemp) { h.NoTemp = true; h.Why = L.T("ghealth.batt.why.no_temp"); }
            else if (pts.Count == 0 && own.Any(x => x.Schema < RideSummary.SchemaGarage)) h.Why = HealthText.StaleWhy;
            else if (pts.Count == 0 && timed >= NoDataRides) h.Why = L.T("ghealth.batt.why.no_ohm");
            else
            {
                // Pads the points with k copies of the latest one, stamped just after now, and
                // keeps the first k that gives a verdict; the loop is skipped when OtherWeather is
                // already set.
                for (int k = 1; k <= MinWindows; k++)
                {
                    if (h.NeedMore != 0 || h.OtherWeather) break;
                    var cand = new List<BatteryPoint>(pts);
                    var last = pts.Count > 0 ? pts[pts.Count - 1] : new BatteryPoint(nowUtc, 100, 20);
                    for (int j = 0; j < k; j++) cand.Add(new BatteryPoint(nowUtc.AddSeconds(j + 1), last.MilliOhm, last.TempC));
                    // A null result keeps trial runs from writing figures or a level, and now is
                    // moved past the padded points so they count as recent.
                    if (Verdict(cand, nowUtc.AddSeconds(k + 1), null) == Outcome.Verdict) h.NeedMore = k;
                }
                string reason = pts.Count == 0 ? (h.EpochUtc is null ? L.T("ghealth.reason.little") : L.T("ghealth.batt.reason.restarted"))
                    : h.OtherWeather ? L.T("ghealth.batt.reason.other_weather")
                    : !pts.Any(p => (nowUtc - p.StartedUtc).TotalDays <= RecentDays) ? L.T("ghealth.batt.reason.stale1m")
                    : L.T("ghealth.batt.reason.forming");
                h.Why = h.OtherWeather
                    ? reason + L.T("ghealth.batt.reason.need_same_temp")
                    : reason + HealthText.NeedTail(h.NeedMore, L.T("ghealth.batt.need.what"));
            }
        }
        return h;
    }

    enum Outcome { None, NoTemp, OtherWeather, Verdict }
    /// <summary>
    /// None means too few recent or older points, NoTemp means the recent points have no
    /// temperature, and OtherWeather means older points exist but not at a similar temperature.
    /// </summary>
    static Outcome Verdict(List<BatteryPoint> pts, DateTime nowUtc, BatteryHealth? h)
    {
        // Leaves RefMin points for the reference: with 7 points, Clamp(7 - 3, 3, 5) = 4, so the
        // newest 4 points from the last 30 days are used.
        var recent = pts.Where(p => (nowUtc - p.StartedUtc).TotalDays <= RecentDays)
                        .TakeLast(Math.Clamp(pts.Count - RefMin, RecentMin, RecentCount)).ToList();
        if (recent.Count < RecentMin) return Outcome.None;

        if (HealthText.MedianOrNull(recent.Select(p => p.TempC)) is not { } t) return Outcome.NoTemp;
        var older = pts.Where(p => p.StartedUtc < recent[0].StartedUtc).ToList();
        double band = TempBandC;
        // Points are in ascending order, so Take keeps the oldest ten within 3 °C of the recent
        // median temperature; the next line widens the band to 5 °C when fewer than three match.
        var refs = older.Where(p => p.TempC is { } c && Math.Abs(c - t) <= band).Take(RefCount).ToList();
        if (refs.Count < RefMin) { band = TempBandWideC; refs = older.Where(p => p.TempC is { } c && Math.Abs(c - t) <= band).Take(RefCount).ToList(); }
        if (refs.Count < RefMin)
            return older.Count < RefMin ? Outcome.None : Outcome.OtherWeather;

        double rec = HealthText.Median(recent.Select(p => p.MilliOhm));
        double refM = HealthText.Median(refs.Select(p => p.MilliOhm));
        if (refM <= 0) return Outcome.None;
        // E.g. a recent median of 54 mΩ against a reference of 40 mΩ gives a 35 % rise, which
        // reaches WarnRisePct; 70 % or more is Bad.
        double rise = (rec / refM - 1) * 100;
        if (h is not null)
        {
            h.RecentMilliOhm = rec; h.RefMilliOhm = refM; h.RisePct = rise; h.RecentTempC = t; h.TempBandC = band;
            h.Level = rise >= BadRisePct ? HealthLevel.Bad : rise >= WarnRisePct ? HealthLevel.Warn : HealthLevel.Ok;
        }
        return Outcome.Verdict;
    }

    public static string Title(HealthLevel l) => l switch
    {
        HealthLevel.Bad => L.T("ghealth.batt.title.bad"),
        HealthLevel.Warn => L.T("ghealth.batt.title.warn"),
        HealthLevel.Ok => L.T("ghealth.batt.title.ok"),
        _ => L.T("ghealth.batt.title.none"),
    };

    /// <summary>
    /// Rounds the magnitude with invariant digits and adds the sign, so 35.6 becomes "+36%" and
    /// -4.2 becomes "−4%".
    /// </summary>
    public static string Signed(double pct) => (pct >= 0 ? "+" : "−") + Math.Round(Math.Abs(pct)).ToString(CultureInfo.InvariantCulture) + "%";

    public static string Detail(BatteryHealth h)
        => h.Level == HealthLevel.None ? h.Why
        : L.F("ghealth.batt.detail", Math.Round(h.RecentMilliOhm.GetValueOrDefault()), Math.Round(h.RefMilliOhm.GetValueOrDefault()), Signed(h.RisePct.GetValueOrDefault()));

    public static string Sub(BatteryHealth h) => h.Level switch
    {
        HealthLevel.Ok => L.F("ghealth.batt.sub.ok", Signed(h.RisePct.GetValueOrDefault())),
        HealthLevel.Warn or HealthLevel.Bad => L.F("ghealth.batt.sub.bad", Signed(h.RisePct.GetValueOrDefault())),
        _ => h.Why,
    };

    public static string Banner(HealthLevel l) => L.F("ghealth.batt.banner", l == HealthLevel.Bad ? L.T("ghealth.batt.banner.bad") : L.T("ghealth.batt.banner.warn"));
    public static string Why => L.T("ghealth.batt.why");
    public static string Advice => L.T("ghealth.batt.advice");
    public static string Need => L.T("ghealth.batt.need");
}
