/*
 * Keeps a JSON sidecar file holding a RideSummary next to each ride log, and totals summaries per
 * wheel. Save writes the sidecar beside a log. Load reads it back and corrects two cases in older
 * data. Garage.Build turns any sequence of summaries into one entry per wheel, sorted by longest
 * distance first.
 */
using System.Linq;
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

public sealed class GarageEntry {
    public string Wheel = "";
    public int Rides;
    public double Km => this.DistanceM / 1000.0;
    public long DistanceM;
    public int MovingSec;
    public double MaxKmh;
    public double Wh;
    /// <summary>
    /// Below 500 m the ratio is 0; otherwise it is Wh over km, e.g. 20000 m and 400 Wh give 400 /
    /// 20 = 20 Wh per km.
    /// </summary>
    public double WhPerKm => this.DistanceM < 500 ? 0 : this.Wh / this.Km;
    public int Alarms;
}

public static class Garage {
    public static System.Collections.Generic.List<GarageEntry> Build(System.Collections.Generic.IEnumerable<RideSummary> rides) {
        // Wheel names are grouped ignoring case, and each entry keeps the spelling from the first
        // ride seen for that wheel.
        var map = new System.Collections.Generic.Dictionary<string, GarageEntry>(System.StringComparer.OrdinalIgnoreCase);
        foreach (RideSummary r in rides) {
            if (r == null) continue;
            // Rides with a blank wheel name all go into one entry under the localized no-name
            // label.
            string key = string.IsNullOrWhiteSpace(r.Wheel) ? L.T("ridest.wheel.noname") : r.Wheel;
            if (!map.TryGetValue(key, out GarageEntry? g)) map[key] = g = new GarageEntry { Wheel = key };
            g.Rides++;
            g.DistanceM += r.DistanceM;
            g.MovingSec += r.MovingSec;
            g.Wh += r.Wh;
            g.Alarms += r.AlarmCount;
            // MaxKmh starts at 0, so it ends as the highest ride maximum, or 0 if no ride had a
            // positive one.
            if (r.MaxKmh > g.MaxKmh) g.MaxKmh = r.MaxKmh;
        }
        return map.Values.OrderByDescending(g => g.DistanceM).ToList();
    }
}
public static class RideIndex {
    public const string Ext = ".ride.json";
    static readonly JsonSerializerOptions Opts = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The sidecar sits beside the log: "a.log" becomes "a.log.ride.json".
    /// </summary>
    public static string SidecarPath(string logPath) => logPath + RideIndex.Ext;

    /// <summary>
    /// Summaries written with a schema below RideSummary.SchemaNow are reported as stale.
    /// </summary>
    public static bool IsStale(RideSummary r) => r.Schema < RideSummary.SchemaNow;

    public static void Save(RideSummary r, string logPath) {
        try { System.IO.File.WriteAllText(SidecarPath(logPath), JsonSerializer.Serialize(r, Opts)); } catch { /* индекс не критичен */ }
    }

    public static RideSummary? Load(string logPath) {
        try {
            string p = SidecarPath(logPath);
            if (!System.IO.File.Exists(p)) return null;
            var r = JsonSerializer.Deserialize<RideSummary>(System.IO.File.ReadAllText(p), RideIndex.Opts);
            // When voltage is known and CurrentSignRule.LooksInverted flags the energy for this
            // distance, the sign of Wh is flipped before the summary is returned.
            if (r is not null && !r.VoltsUnknown && CurrentSignRule.LooksInverted(r.Wh, r.DistanceM / 1000.0)) r.Wh = -r.Wh;
            // For schemas before 3, a stored GPS speed ratio of 0 or below becomes null. Any read
            // or parse error returns null, the same as a missing file.
            if (r is not null && r.Schema < 3 && r.GpsSpeedRatio is <= 0) r.GpsSpeedRatio = null;
            return r;
        } catch {
            return null;
        }
    }
}
