/*
 * Supplies geometric helpers for capture: point tests against territories with a 15 m edge
 * tolerance, a centre-and-radius search box around a track, and a plain haversine distance used by
 * that box.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public static class CaptureLand
{
    public const double TolM = 15;
    public const double MaxBoxKm = 25;

    /// <summary>
    /// A point counts as on the land if it lies inside or within tolM of the edge, so GPS noise
    /// along a border still matches.
    /// </summary>
    public static Func<double, double, bool> Test(CaptureTerritory land, double tolM = TolM)
        => (lat, lon) => land.Contains(lat, lon) || land.DistanceToEdgeM(lat, lon) <= tolM;

    /// <summary>
    /// Combines two territories into one test that passes when either one matches.
    /// </summary>
    public static Func<double, double, bool> Test(CaptureTerritory a, CaptureTerritory b, double tolM = TolM)
    {
        var ta = Test(a, tolM);
        var tb = Test(b, tolM);
        return (lat, lon) => ta(lat, lon) || tb(lat, lon);
    }

    /// <summary>
    /// Returns null for no points, or when the radius exceeds MaxBoxKm (25 km), so a sprawling
    /// track yields no box.
    /// </summary>
    public static (double Lat, double Lon, double RadiusKm)? Box(IReadOnlyList<CapturePointDto> pts)
    {
        if (pts.Count == 0) return null;
        double minLat = double.MaxValue, maxLat = double.MinValue, minLon = double.MaxValue, maxLon = double.MinValue;
        foreach (var p in pts)
        {
            if (p.Lat < minLat) minLat = p.Lat;
            if (p.Lat > maxLat) maxLat = p.Lat;
            if (p.Lon < minLon) minLon = p.Lon;
            if (p.Lon > maxLon) maxLon = p.Lon;
        }
        var lat = (minLat + maxLat) / 2;
        var lon = (minLon + maxLon) / 2;
        // The radius is half the larger of the latitude and longitude spans, in km, plus 1 km. A
        // 10 km by 4 km track gives 10000 / 2000 + 1 = 6 km.
        var rKm = Math.Max(Haversine.M(minLat, lon, maxLat, lon), Haversine.M(lat, minLon, lat, maxLon)) / 2000 + 1;
        return rKm > MaxBoxKm ? null : (lat, lon, Math.Max(1.0, rKm));
    }
}

public static class Haversine
{
    /// <summary>
    /// Same haversine formula as CaptureJumpGuard.HaversineM, returning metres.
    /// </summary>
    public static double M(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6371000 * 2 * Math.Asin(Math.Sqrt(a));
    }
}
