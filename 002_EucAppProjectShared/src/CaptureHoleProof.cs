using System.Globalization;
using System.Text;

namespace EucAppProject.Shared;

/// <summary>
/// Доказательство разрыва трека по одометру колеса: эллипс с фокусами в опорных точках A и B,
/// сумма расстояний до фокусов которого равна пройденному колесом пути с запасом.
/// Всё, что колесо проехало между A и B, лежит внутри этого эллипса.
/// </summary>
public static class CaptureHoleProof
{
    /// <summary>
    /// Доля идеального качения: колесо обязано проехать не меньше этой доли пути по точкам трека
    /// (за вычетом люфта одометра).
    /// </summary>
    public const double MinRollShare = 0.95;

    /// <summary>Люфт одометра на любой хорде, в метрах.</summary>
    public const double OdoSlackM = 50.0;

    /// <summary>Потолок скорости колеса, m/s = 130 km/h.</summary>
    public const double MaxWheelMps = 36.11111111111111;

    /// <summary>Потолок пути колеса через одну дыру, в метрах.</summary>
    public const double MaxWheelM = 100_000.0;

    /// <summary>Запас к большой оси эллипса, доля.</summary>
    public const double MarginShare = 0.03;

    /// <summary>Через какое время уже нет смысла искать опорную точку одометра на том конце.</summary>
    public const double ReachSec = 60.0;

    /// <summary>Сколько точек пройти в поисках опорной точки одометра.</summary>
    public const int ReachPoints = 30;

    /// <summary>Число вершин эллипса на карте.</summary>
    public const int Vertices = 64;

    /// <summary>
    /// Полухорда в метрах, ниже которой направление A→B не считается: фокусы совпадают, эллипс — круг.
    /// </summary>
    public const double GrowShare = 0.01;

    /// <summary>Предел широты опорных точек по модулю, в градусах.</summary>
    public const double MaxAbsLat = 80.0;

    public static bool HasOdo(CapturePointDto p)
        => p.WheelM is { } w && !double.IsNaN(w) && !double.IsInfinity(w) && w >= 0 && p.WheelTag is { } t && t != 0;

    /// <summary>
    /// Тег серии одометра по адресу устройства: FNV-1a по адресу без пробелов по краям
    /// в верхнем регистре, значения 1..65535. 0 — адрес не задан.
    /// </summary>
    public static int TagFor(string address)
    {
        // A missing address gives tag 0, which HasOdo treats as no odometer series.
        if (string.IsNullOrWhiteSpace(address)) return 0;
        uint h = 2166136261;
        var cleaned = address.Trim().ToUpperInvariant();
        for (var i = 0; i < cleaned.Length; i++) { h ^= cleaned[i]; h *= 16777619; }
        // Modulo 65535 plus one keeps the tag in 1..65535, so a real address never gets 0.
        return (int)(h % 65535) + 1;
    }

    /// <summary>Доказательство дыры между точками i-1 и i готового списка.</summary>
    public static Proof? Find(IReadOnlyList<CapturePointDto>? pts, int i)
        => pts == null ? null : Find(pts.Count, k => pts[k], i);

    /// <summary>
    /// Доказательство дыры между точками i-1 и i при доступе к точкам по индексу, без копии списка.
    /// </summary>
    public static Proof? Find(int count, Func<int, CapturePointDto> at, int i)
    {
        if (at == null || i <= 0 || i >= count) return null;
        var a = at(i - 1);
        var b = at(i);
        var beforeIdx = -1;
        var afterIdx = -1;
        for (int k = i - 1, s = 0; k >= 0 && s < ReachPoints; k--, s++)
        {
            var p = at(k);
            // Searching stops once a point is more than ReachSec from A, so an odometer reading
            // from another stretch of the ride is never taken as the anchor.
            if (Math.Abs((a.Ts - p.Ts).TotalSeconds) > ReachSec) break;
            if (HasOdo(p)) { beforeIdx = k; break; }
        }
        for (int k = i, s = 0; k < count && s < ReachPoints; k++, s++)
        {
            var p = at(k);
            if (Math.Abs((p.Ts - b.Ts).TotalSeconds) > ReachSec) break;
            if (HasOdo(p)) { afterIdx = k; break; }
        }
        if (beforeIdx < 0 || afterIdx < 0) return null;
        var before = at(beforeIdx);
        var after = at(afterIdx);
        // Readings from different odometer series, for example another wheel, cannot be
        // subtracted, so no proof is given.
        if (before.WheelTag != after.WheelTag) return null;
        if (Math.Abs(before.Lat) > MaxAbsLat || Math.Abs(after.Lat) > MaxAbsLat) return null;
        // WheelM is non-null here because HasOdo accepted both anchors.
        var wheel = after.WheelM!.Value - before.WheelM!.Value;
        var dt = (after.Ts - before.Ts).TotalSeconds;
        var chord = CaptureTrackRules.HaversineM(before.Lat, before.Lon, after.Lat, after.Lon);
        var path = 0.0; // путь по точкам трека между опорными точками
        // Track distance spans the anchors, not just A and B, so it is comparable with the
        // odometer difference measured between the same points.
        for (var k = beforeIdx; k < afterIdx; k++)
        {
            var q = at(k); var r = at(k + 1);
            path += CaptureTrackRules.HaversineM(q.Lat, q.Lon, r.Lat, r.Lon);
        }
        if (double.IsNaN(path) || !Ok(wheel, path, dt)) return null;
        // The major axis covers both the odometer and the track distance plus the margin and
        // slack, and always exceeds the chord by at least a metre. Example: wheel 1000, path 900,
        // chord 800 gives max(1000·1.03+50, 801) = 1080 m.
        var major = Math.Max(Math.Max(wheel, path) * (1 + MarginShare) + OdoSlackM, chord + 1);
        return new Proof(beforeIdx, afterIdx, wheel, chord, major, dt, path, before.Lat, before.Lon, after.Lat, after.Lon);
    }

    /// <summary>Достоверность: колесо не меньше почти идеального качения по пути, не быстрее потолка скорости и не дальше потолка пути.</summary>
    public static bool Ok(double wheelM, double pathM, double dtSec)
        => !double.IsNaN(wheelM) && !double.IsNaN(pathM) && wheelM >= 0 && dtSec > 0
           && wheelM >= MinRollShare * pathM - OdoSlackM
           && wheelM <= dtSec * MaxWheelMps + OdoSlackM
           && wheelM <= MaxWheelM;

    /// <summary>
    /// n вершин эллипса доказательства в градусах: по координатам опорных точек, если они есть,
    /// иначе по точкам A и B списка.
    /// </summary>
    public static (double lat, double lon)[] Ellipse(IReadOnlyList<CapturePointDto> pts, Proof p, int n = Vertices)
        => p.Located ? Ellipse(p.ALat, p.ALon, p.BLat, p.BLon, p.MajorM, n)
                     : Ellipse(pts[p.A].Lat, pts[p.A].Lon, pts[p.B].Lat, pts[p.B].Lon, p.MajorM, n);

    /// <summary>
    /// n вершин эллипса в градусах с фокусами A и B и суммой расстояний до фокусов majorM.
    /// Вершины чуть вынесены наружу, чтобы многоугольник покрывал эллипс целиком.
    /// </summary>
    public static (double lat, double lon)[] Ellipse(double aLat, double aLon, double bLat, double bLon, double majorM, int n = Vertices)
    {
        n = Math.Max(8, n);
        var aa = aLat * D2R; var ba = bLat * D2R; var dla = (bLon - aLon) * D2R;
        var bx = Math.Cos(ba) * Math.Cos(dla);
        var by = Math.Cos(ba) * Math.Sin(dla);
        // Midpoint of the great-circle arc A→B on the sphere; the ellipse is centred there, not at
        // the plain average of the coordinates.
        var midLat = Math.Atan2(Math.Sin(aa) + Math.Sin(ba), Math.Sqrt((Math.Cos(aa) + bx) * (Math.Cos(aa) + bx) + by * by)) / D2R;
        var midLon = aLon + Math.Atan2(by, Math.Cos(aa) + bx) / D2R;
        var chord = CaptureTrackRules.HaversineM(aLat, aLon, bLat, bLon);
        // The semi-major axis never drops below half the chord plus half a metre, so the foci
        // always lie inside and b stays real.
        var a = Math.Max(majorM / 2, chord / 2 + .5);
        // The floor of 0.25 under the square root keeps the minor semi-axis at least half a metre
        // even when the foci sit on the ellipse's ends.
        var b = Math.Sqrt(Math.Max(a * a - chord * chord / 4, .25));
        var cLat = midLat * D2R;
        var cLat2 = bLat * D2R;
        var dlo = (bLon - midLon) * D2R;
        // Below GrowShare the bearing from the midpoint to B is numerically meaningless, so it is
        // fixed at north and the nearly coincident foci give a near-circle.
        double bearing = chord / 2 < GrowShare ? 0 : Math.Atan2(Math.Sin(dlo) * Math.Cos(cLat2), Math.Cos(cLat) * Math.Sin(cLat2) - Math.Sin(cLat) * Math.Cos(cLat2) * Math.Cos(dlo));
        var sB = Math.Sin(bearing); var cB = Math.Cos(bearing);
        var sfx = -cB; var sfy = sB;
        // A regular n-gon inscribed in a circle falls short of it by the factor cos(π/n); dividing
        // by that plus 1 % pushes the vertices out so the polygon covers the ellipse. For n = 64
        // the scale is about 1.0112.
        var scale = 1 / Math.Cos(Math.PI / n) * 1.01;
        var pts = new (double, double)[n];
        for (var i = 0; i < n; i++)
        {
            var th = 2 * Math.PI * i / n; // последняя вершина не повторяет первую
            var dx = a * Math.Cos(th) * scale; var dy = b * Math.Sin(th) * scale;
            // Rotates the local (major, minor) offsets into (east, north) by the bearing of A→B,
            // so the major axis runs along the chord.
            var ex = dx * sB + dy * sfx; var ey = dx * cB + dy * sfy;
            var d = Math.Sqrt(ex * ex + ey * ey);
            var brg = Math.Atan2(ex, ey);
            // Converts metres to an angular distance on a sphere of radius 6371000 m for the
            // destination-point formula that follows.
            var dr = d / 6371000;
            var lat = Math.Asin(Math.Sin(cLat) * Math.Cos(dr) + Math.Cos(cLat) * Math.Sin(dr) * Math.Cos(brg));
            var lon = midLon * D2R + Math.Atan2(Math.Sin(brg) * Math.Sin(dr) * Math.Cos(cLat), Math.Cos(dr) - Math.Sin(cLat) * Math.Sin(lat));
            pts[i] = (lat / D2R, lon / D2R);
        }
        return pts;
    }

    /// <summary>
    /// Эллипсы доказательств одним MULTIPOLYGON в EWKT WGS-84, кольца замкнуты.
    /// null, если доказательств нет.
    /// </summary>
    public static string? Ewkt(IReadOnlyList<CapturePointDto> pts, IEnumerable<Proof> cuts)
    {
        if (cuts == null) return null;
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("SRID=4326;MULTIPOLYGON(");
        var count = 0;
        foreach (var cut in cuts)
        {
            var ring = Ellipse(pts, cut, Vertices);
            sb.Append(count++ == 0 ? "((" : ",((");
            // Runs one past the end so the ring repeats its first vertex and is closed, as WKT
            // requires.
            for (var i = 0; i <= ring.Length; i++)
            {
                var v = ring[i % ring.Length];
                if (i > 0) sb.Append(',');
                // WKT takes longitude first, and the invariant culture keeps the decimal point
                // from becoming a comma.
                sb.Append(v.lon.ToString("F7", inv)).Append(' ').Append(v.lat.ToString("F7", inv));
            }
            sb.Append("))");
        }
        // An empty sequence of cuts yields null rather than an empty MULTIPOLYGON.
        if (count == 0) return null;
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Есть ли точка в многоугольнике: счёт пересечений луча с рёбрами.
    /// </summary>
    public static bool Inside((double lat, double lon)[] poly, double lat, double lon)
    {
        var inside = false;
        // Treats latitude and longitude as plane coordinates; j trails i so every edge, including
        // the closing one, is tested once.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if ((poly[i].lat > lat) != (poly[j].lat > lat) && lon < (poly[j].lon - poly[i].lon) * (lat - poly[i].lat) / (poly[j].lat - poly[i].lat) + poly[i].lon)
                inside = !inside;
        return inside;
    }

    /// <summary>
    /// Подпись доказательства для человека.
    /// </summary>
    public static string Describe(Proof p)
        => FormattableString.Invariant($"колесо {p.WheelM / 1000:F2} км при прямой {p.ChordM / 1000:F2} км, полоса до {p.SideM:F0} м");

    private const double D2R = Math.PI / 180.0;

    public readonly record struct Proof(int A, int B, double WheelM, double ChordM, double MajorM, double DtSec, double PathM = 0, double ALat = double.NaN, double ALon = double.NaN, double BLat = double.NaN, double BLon = double.NaN)
    {
        /// <summary>Координаты опорных точек заданы: эллипс строится по ним, а не по индексам в списке.</summary>
        public bool Located => !double.IsNaN(ALat) && !double.IsNaN(ALon) && !double.IsNaN(BLat) && !double.IsNaN(BLon);

        /// <summary>Большая полуось эллипса.</summary>
        public double SemiMajorM => MajorM / 2.0;

        /// <summary>Малая полуось эллипса, она же максимальное отклонение от прямой A→B.</summary>
        public double SemiMinorM => Math.Sqrt(Math.Max(0, SemiMajorM * SemiMajorM - (ChordM / 2.0) * (ChordM / 2.0)));

        /// <summary>
        /// Площадь эллипса, π · a · b.
        /// </summary>
        public double AreaM2 => Math.PI * SemiMajorM * SemiMinorM;

        /// <summary>Ширина полосы по обе стороны прямой A→B: малая полуось.</summary>
        public double SideM => SemiMinorM;
    }
}
