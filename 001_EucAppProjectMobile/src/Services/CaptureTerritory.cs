/*
 * Loads territory polygons from a GeoJSON geometry and answers point queries against them:
 * containment, nearest piece, distance to the boundary, nearby boundary points and outline chains
 * for drawing. FromGeoJson walks the geometry through ReadGeometry, ReadPolygon and ReadRing into
 * Poly pieces, each holding an outer Ring, its holes and a bounding box of the outer ring. After
 * construction the piece list is only read. Distance queries project coordinates into a flat metre
 * frame centred on the query point, where RingDist, SegDist and SegClosest measure against the
 * origin; InRing tests containment in raw degrees.
 */
namespace EucAppProject.Mobile.Services;

using System.Text.Json;
using EucAppProject.Shared;

/// <summary>Read-only territory polygons parsed from GeoJSON. Each polygon
/// carries its bounding box so point tests do a cheap box check before the
/// real point-in-polygon math.</summary>
public sealed class CaptureTerritory
{
    /// <summary>No polygon loaded.</summary>
    public static readonly CaptureTerritory Empty = new(new List<Poly>());

    /// <summary>
    /// Pieces in the order they were read, so the indexes PieceNear returns follow that order; no
    /// member of this class changes the list after construction.
    /// </summary>
    private readonly List<Poly> _polys;

    /// <summary>
    /// Private, so instances come only from FromGeoJson or Empty, and a geometry that yields no
    /// polygon gets the shared Empty instance.
    /// </summary>
    private CaptureTerritory(List<Poly> polys) => _polys = polys;

    /// <summary>True when there are no polygons to test against.</summary>
    public bool IsEmpty => _polys.Count == 0;

    /// <summary>How many polygon pieces the geometry held (MultiPolygon /
    /// GeometryCollection can hold several).</summary>
    public int PieceCount => _polys.Count;

    /// <summary>Parses a GeoJSON geometry string. On any parse failure
    /// returns <see cref="Empty"/> rather than throwing.</summary>
    public static CaptureTerritory FromGeoJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        // A non-number coordinate (GetDouble) or a non-string type (GetString) throws, which drops
        // the whole geometry rather than just the bad piece.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var list = new List<Poly>();
            ReadGeometry(doc.RootElement, list);
            return list.Count == 0 ? Empty : new CaptureTerritory(list);
        }
        catch
        {
            return Empty;
        }
    }

    /// <summary>Recursively walks any geometry object, dispatching Polygon /
    /// MultiPolygon / GeometryCollection into polygons. Unknown types are
    /// silently skipped.</summary>
    private static void ReadGeometry(JsonElement el, List<Poly> into)
    {
        if (el.ValueKind != JsonValueKind.Object) return;
        // Only the type member is read at this level, so a Feature or FeatureCollection wrapper
        // produces no polygon and ends as Empty.
        if (!el.TryGetProperty("type", out var tEl)) return;
        string type = tEl.GetString() ?? "";
        if (type == "GeometryCollection")
        {
            if (el.TryGetProperty("geometries", out var geos) &&
                geos.ValueKind == JsonValueKind.Array)
                foreach (var g in geos.EnumerateArray()) ReadGeometry(g, into);
            return;
        }
        if (!el.TryGetProperty("coordinates", out var coords) ||
            coords.ValueKind != JsonValueKind.Array) return;
        if (type == "Polygon")
        {
            var p = ReadPolygon(coords);
            if (p != null) into.Add(p);
        }
        else if (type == "MultiPolygon")
        {
            // MultiPolygon coordinates are an array of polygons, each an array of rings, while a
            // Polygon's coordinates are its rings directly.
            foreach (var poly in coords.EnumerateArray())
            {
                var p = ReadPolygon(poly);
                if (p != null) into.Add(p);
            }
        }
    }

    /// <summary>Index of the polygon piece that contains the point, or else
    /// of the nearest piece whose outer ring lies within <paramref name="maxM"/>
    /// metres; -1 when none.</summary>
    public int PieceNear(double lat, double lon, double maxM)
    {
        // First pass: the first piece whose outer ring holds the point wins. Holes are not checked
        // here, so a point inside a hole still maps to that piece.
        for (int i = 0; i < _polys.Count; i++)
        {
            var p = _polys[i];
            if (lat < p.MinLat || lat > p.MaxLat || lon < p.MinLon || lon > p.MaxLon) continue;
            if (InRing(p.Outer, lat, lon)) return i;
        }
        // Equirectangular metres per degree at the query latitude; at 60° cos is 0.5, so one
        // degree of longitude counts as 55,660 m while one degree of latitude stays 110,540 m.
        double kx = 111320.0 * Math.Cos(lat * Math.PI / 180.0), ky = 110540.0;
        int best = -1;
        // Starting at maxM means a ring farther than maxM is never chosen; the test is <=, so a
        // ring exactly maxM away counts and on equal distances the later piece wins.
        double bestD = maxM;
        for (int i = 0; i < _polys.Count; i++)
        {
            double d = RingDist(_polys[i].Outer, lat, lon, kx, ky, double.MaxValue);
            if (d <= bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>True when (lat, lon) falls inside any polygon's outer ring
    /// and outside its holes.</summary>
    public bool Contains(double lat, double lon)
    {
        for (int p = 0; p < _polys.Count; p++)
        {
            var poly = _polys[p];
            if (lat < poly.MinLat || lat > poly.MaxLat ||
                lon < poly.MinLon || lon > poly.MaxLon) continue;
            if (!InRing(poly.Outer, lat, lon)) continue;
            bool inHole = false;
            // A point in a hole of one piece can still be reported inside through another piece.
            for (int h = 0; h < poly.Holes.Count && !inHole; h++)
                if (InRing(poly.Holes[h], lat, lon)) inHole = true;
            if (!inHole) return true;
        }
        return false;
    }

    // Distance in metres from the point to the nearest edge (holes included).
    public double DistanceToEdgeM(double lat, double lon)
    {
        // The result is unsigned: a point just inside and one just outside the same edge get the
        // same distance.
        if (_polys.Count == 0) return double.MaxValue;
        double kx = 111320.0 * Math.Cos(lat * Math.PI / 180.0), ky = 110540.0;
        double best = double.MaxValue;
        for (int p = 0; p < _polys.Count; p++)
        {
            var poly = _polys[p];
            // Passing best in lets RingDist return the running minimum, so the Math.Min around it
            // never lowers the value further.
            best = Math.Min(best, RingDist(poly.Outer, lat, lon, kx, ky, best));
            for (int h = 0; h < poly.Holes.Count; h++)
                best = Math.Min(best, RingDist(poly.Holes[h], lat, lon, kx, ky, best));
        }
        return best;
    }

    private static double RingDist(Ring r, double lat, double lon,
                                   double kx, double ky, double best)
    {
        int n = r.Lat.Length;
        // j trails i, starting at the last vertex, so the closing edge from last to first is
        // measured too; for an explicitly closed ring that edge has zero length and SegDist's
        // degenerate branch handles it.
        int i = 0, j = n - 1;
        while (i < n)
        {
            double ax = (r.Lon[j] - lon) * kx, ay = (r.Lat[j] - lat) * ky;
            double bx = (r.Lon[i] - lon) * kx, by = (r.Lat[i] - lat) * ky;
            double d = SegDist(ax, ay, bx, by);
            if (d < best) best = d;
            j = i++;
        }
        return best;
    }

    private static (double X, double Y) SegClosest(double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay;
        double vv = vx * vx + vy * vy;
        if (vv <= 1e-9) return (ax, ay);
        // Projects the origin (the query point) onto segment a→b and clamps to the segment.
        // Example: a=(-10,5), b=(10,5) gives v=(20,0), vv=400, t=200/400=0.5 and closest point
        // (0,5), 5 m away.
        double t = -(ax * vx + ay * vy) / vv;
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        return (ax + t * vx, ay + t * vy);
    }

    /// <summary>Up to <paramref name="maxCount"/> nearest edge points within
    /// <paramref name="maxM"/> metres, one per ring (holes included), sorted by
    /// distance and at least <paramref name="minApartM"/> metres apart.</summary>
    public List<(double Lat, double Lon, double Dist)> NearestEdgePoints(
        double lat, double lon, double maxM, double minApartM = 100, int maxCount = 3)
    {
        if (_polys.Count == 0) return new();
        double kx = 111320.0 * Math.Cos(lat * Math.PI / 180.0), ky = 110540.0;
        var all = new List<(double, double, double)>();
        void AddRing(Ring r)
        {
            int n = r.Lat.Length;
            if (n < 2) return;
            double best = double.MaxValue, bxm = 0, bym = 0;
            int i = 0, j = n - 1;
            while (i < n)
            {
                double ax = (r.Lon[j] - lon) * kx, ay = (r.Lat[j] - lat) * ky;
                double bx = (r.Lon[i] - lon) * kx, by = (r.Lat[i] - lat) * ky;
                var closest = SegClosest(ax, ay, bx, by);
                double cx = closest.X, cy = closest.Y;
                double d = Math.Sqrt(cx * cx + cy * cy);
                if (d < best) { best = d; bxm = cx; bym = cy; }
                j = i++;
            }
            // The local offsets are converted back to degrees by dividing by the same kx and ky,
            // giving the edge point's latitude and longitude.
            if (best <= maxM) all.Add((lat + bym / ky, lon + bxm / kx, best));
        }
        foreach (var poly in _polys)
        {
            AddRing(poly.Outer);
            foreach (var h in poly.Holes) AddRing(h);
        }
        // Candidates are sorted nearest first, then taken greedily, so a candidate within
        // minApartM of an already picked, nearer one is dropped.
        all.Sort((a, b) => a.Item3.CompareTo(b.Item3));
        var picked = new List<(double, double, double)>();
        foreach (var c in all)
        {
            bool ok = true;
            foreach (var q in picked)
            {
                double ex = (c.Item2 - q.Item2) * kx, ey = (c.Item1 - q.Item1) * ky;
                if (Math.Sqrt(ex * ex + ey * ey) < minApartM) { ok = false; break; }
            }
            if (ok) picked.Add(c);
            if (picked.Count >= maxCount) break;
        }
        return picked;
    }

    private static double SegDist(double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay;
        double vv = vx * vx + vy * vy;
        // A segment shorter than about 3e-5 m is treated as the point a.
        if (vv <= 1e-9) return Math.Sqrt(ax * ax + ay * ay);
        double t = -(ax * vx + ay * vy) / vv;
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        double px = ax + t * vx, py = ay + t * vy;
        return Math.Sqrt(px * px + py * py);
    }

    /// <summary>Territory boundary rings (outer + holes) as closed chains of
    /// points, for drawing the territory outline.</summary>
    public List<List<CapturePointDto>> Boundaries()
    {
        var result = new List<List<CapturePointDto>>();
        // Taken once, so every outline point carries the same timestamp.
        DateTime now = DateTime.UtcNow;
        void AddRing(List<List<CapturePointDto>> into, Ring r, DateTime t)
        {
            if (r.Lat.Length < 3) return;
            var pts = new List<CapturePointDto>(r.Lat.Length + 1);
            for (int i = 0; i < r.Lat.Length; i++)
                pts.Add(new CapturePointDto(r.Lat[i], r.Lon[i], t));
            // close the ring by repeating the first vertex when needed
            if (r.Lat[0] != r.Lat[^1] || r.Lon[0] != r.Lon[^1])
                pts.Add(new CapturePointDto(r.Lat[0], r.Lon[0], t));
            into.Add(pts);
        }
        foreach (var poly in _polys)
        {
            AddRing(result, poly.Outer, now);
            foreach (var h in poly.Holes) AddRing(result, h, now);
        }
        return result;
    }

    private sealed class Ring
    {
        /// <summary>
        /// Lat and Lon are parallel arrays of equal length, filled together in ReadRing.
        /// </summary>
        public double[] Lat = Array.Empty<double>();
        public double[] Lon = Array.Empty<double>();
    }

    private sealed class Poly
    {
        public Ring Outer = new Ring();
        public List<Ring> Holes = new List<Ring>();
        /// <summary>
        /// The box covers only the outer ring, which is enough for the early rejection in Contains
        /// and PieceNear because holes lie inside it.
        /// </summary>
        public double MinLat, MaxLat, MinLon, MaxLon;
    }

    private static Poly? ReadPolygon(JsonElement rings)
    {
        if (rings.ValueKind != JsonValueKind.Array) return null;
        Poly? p = null;
        foreach (var ring in rings.EnumerateArray())
        {
            var r = ReadRing(ring);
            if (r == null) continue;
            // The first ring that reads successfully becomes the outer boundary and each later one
            // a hole, following GeoJSON ring order; unreadable rings are skipped.
            if (p == null) p = new Poly { Outer = r };
            else p.Holes.Add(r);
        }
        if (p == null || p.Outer.Lat.Length < 3) return null;
        p.MinLat = p.MaxLat = p.Outer.Lat[0];
        p.MinLon = p.MaxLon = p.Outer.Lon[0];
        for (int i = 1; i < p.Outer.Lat.Length; i++)
        {
            if (p.Outer.Lat[i] < p.MinLat) p.MinLat = p.Outer.Lat[i];
            if (p.Outer.Lat[i] > p.MaxLat) p.MaxLat = p.Outer.Lat[i];
            if (p.Outer.Lon[i] < p.MinLon) p.MinLon = p.Outer.Lon[i];
            if (p.Outer.Lon[i] > p.MaxLon) p.MaxLon = p.Outer.Lon[i];
        }
        return p;
    }

    private static Ring? ReadRing(JsonElement ring)
    {
        if (ring.ValueKind != JsonValueKind.Array) return null;
        var lats = new List<double>();
        var lons = new List<double>();
        foreach (var pt in ring.EnumerateArray())
        {
            if (pt.ValueKind != JsonValueKind.Array) continue;
            var it = pt.EnumerateArray();
            if (!it.MoveNext()) continue;
            // GeoJSON positions are [lon, lat, ...]; any third member such as altitude is ignored,
            // and positions with fewer than two members are skipped.
            double lon = it.Current.GetDouble();
            if (!it.MoveNext()) continue;
            double lat = it.Current.GetDouble();
            lons.Add(lon);
            lats.Add(lat);
        }
        // Fewer than three usable positions cannot enclose an area, so the ring is discarded.
        if (lats.Count < 3) return null;
        return new Ring { Lat = lats.ToArray(), Lon = lons.ToArray() };
    }

    private static bool InRing(Ring r, double lat, double lon)
    {
        bool inside = false;
        int n = r.Lat.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double li = r.Lat[i], loI = r.Lon[i];
            double lj = r.Lat[j], loJ = r.Lon[j];
            // Even-odd ray cast towards increasing longitude: each edge that straddles the point's
            // latitude and crosses east of it flips the result. The straddle test also guarantees
            // lj != li, so the division never divides by zero. Points exactly on an edge may fall
            // either way.
            if ((li > lat) != (lj > lat))
            {
                double xCross = (loJ - loI) * (lat - li) / (lj - li) + loI;
                if (lon < xCross) inside = !inside;
            }
        }
        return inside;
    }
}
