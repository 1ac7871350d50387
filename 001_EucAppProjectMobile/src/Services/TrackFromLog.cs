using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Vytvoří trasu z GPS bodů uložených v logu jízdy (<see cref="TelemetryLog"/>),
/// když se trasa sama neuložila.
///
/// Vzorky nesou jen časový posun v milisekundách; absolutní čas se skládá se
/// startem jízdy. Body procházejí <see cref="TrackQuarantineFilter"/> s nastavením
/// <see cref="FilterSettings"/>; po sobě jdoucí fixy blíž než <see cref="SameFixMeters"/>
/// se berou jako duplicitní.
/// </summary>
public static class TrackFromLog
{
    /// <summary>Dva po sobě jdoucí fixy blíž než tyto metry se berou jako duplicitní záznam.</summary>
    public const double SameFixMeters = 0.5;

    public static Result Extract(TelemetryLog log, FilterSettings? settings = null,
        DateTime startedUtc = default)
    {
        var res = new Result();
        if (log == null || log.Samples.Count == 0) return res;

        // Čas startu: parametr, jinak z logu, jinak teď.
        var t0 = startedUtc != default ? startedUtc
            : (log.StartedUtc != default ? log.StartedUtc : DateTime.UtcNow);

        var filter = new TrackQuarantineFilter(settings ?? new FilterSettings());
        double prevLat = double.NaN, prevLon = double.NaN;

        foreach (var s in log.Samples)
        {
            // Samples without both latitude and longitude are skipped and do not count as fed or
            // duplicate.
            if (s.Lat is not double lat || s.Lon is not double lon) continue;

            // Duplicitní fix z logu přeskoč.
            if (!double.IsNaN(prevLat)
                && Geo.DistanceMeters(prevLat, prevLon, lat, lon) < SameFixMeters)
            { res.Duplicates++; continue; }
            // The previous fix is updated only for accepted fixes, so a slow drift in under 0.5 m
            // steps keeps comparing against the last kept fix.
            prevLat = lat; prevLon = lon;
            res.FedFixes++;

            var fix = new RawFix(lat, lon, null,
                s.GpsKmh is double g ? (float?)g : null,
                t0.AddMilliseconds(s.Ms));

            // The filter can return zero or more points for one fix, so Points may be shorter than
            // FedFixes.
            foreach (var p in filter.Accept(fix))
                res.Points.Add(p);
        }

        // The length is summed over the filtered points, not over the raw fixes.
        double m = 0;
        for (int i = 1; i < res.Points.Count; i++)
            m += Geo.DistanceMeters(res.Points[i - 1].Lat, res.Points[i - 1].Lon,
                                    res.Points[i].Lat, res.Points[i].Lon);
        res.MetersByTrack = m;

        if (res.Points.Count > 0)
        { res.FirstUtc = res.Points[0].Ts; res.LastUtc = res.Points[^1].Ts; }

        return res;
    }

    /// <summary>Název pro obnovenou trasu.</summary>
    public static string TitleFor(DateTime startedLocal, double km)
        => L.F("tracklog.title", startedLocal.ToString("dd.MM HH:mm", L.Culture),
            km.ToString("F1", L.NumCulture));

    public sealed class Result
    {
        public List<RidePointDto> Points { get; set; } = new();
        /// <summary>Kolik fixů prošlo do filtru.</summary>
        public int FedFixes { get; set; }
        public int Duplicates { get; set; }
        public int Count => Points.Count;
        public double MetersByTrack { get; set; }
        public double Km => MetersByTrack / 1000.0;
        public DateTime FirstUtc { get; set; }
        public DateTime LastUtc { get; set; }

        /// <summary>Řádek do seznamu, s porovnáním s kilometráží kola.</summary>
        public string Describe(double odometerKm)
        {
            if (Points.Count < 2) return L.T("tracklog.short.none");
            string s = L.N("tracklog.short.count.n", Points.Count, Km.ToString("F1", L.NumCulture));
            // The percentage needs an odometer above 0.1 km; this also avoids dividing by zero.
            // Example: 10.5 km by track against 10.0 km gives +5.0.
            if (odometerKm > 0.1)
            {
                double delta = (Km - odometerKm) / odometerKm * 100.0;
                s += L.F("tracklog.short.wheel", odometerKm.ToString("F1", L.NumCulture),
                    delta.ToString("+0.0;-0.0;0", L.NumCulture));
            }
            return s;
        }
    }
}
