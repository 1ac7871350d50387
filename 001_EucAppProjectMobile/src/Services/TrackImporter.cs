using System.Globalization;
using System.Xml.Linq;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Import externí trasy ze souboru <b>GPX</b> nebo <b>KML</b>.
///
/// Import bere <b>polohu a čas</b> (lat/lon/time); rychlost z GPX extensions
/// (m/s) jde do <see cref="LocalPoint.SpeedKmh"/> v km/h.
///
/// Služba nedělá IO, jen převádí XML na body; uložení je v
/// <c>LocalTrackStore</c>.
/// </summary>
public static class TrackImporter
{
    /// <summary>
    /// Výsledek importu; při <c>Ok</c>=false je v <see cref="Message"/> důvod.
    /// Při <c>Ok</c>=true obsahuje <see cref="Points"/> a <see cref="Name"/> a index
    /// <see cref="LocalPoint.Seq"/> je vypočítán 0..n-1.
    /// </summary>
    public readonly record struct ImportResult(bool Ok, string Message, string? Name, List<LocalPoint> Points);

    /// <summary>Načte obsah GPX/KML souboru. <paramref name="fileName"/> slouží jako náhrada názvu trasy.</summary>
    public static ImportResult Parse(string content, string fileName)
    {
        if (string.IsNullOrWhiteSpace(content))
            return new ImportResult(false, L.T("trkimp.file_empty"), null, new List<LocalPoint>());

        XDocument doc;
        try { doc = XDocument.Parse(content); }
        catch (Exception ex) { return new ImportResult(false, L.F("trkimp.parse_fail", ex.Message), null, new List<LocalPoint>()); }

        var root = doc.Root;
        if (root == null) return new ImportResult(false, L.T("trkimp.doc_empty"), null, new List<LocalPoint>());

        // GPX i KML nesou jmenný prostor. Vše hledej jako localName,
        // ať na prostoru nezáleží.
        var name = root.Name.LocalName.ToLowerInvariant();
        List<LocalPoint> points;
        string? sourceName;
        if (name == "gpx")
            (points, sourceName) = ParseGpx(root);
        else if (name == "kml")
            (points, sourceName) = ParseKml(root);
        else
        {
            // Neznámá obálka — zkus oba parsery.
            (points, sourceName) = ParseGpx(root);
            // For an unknown root, KML is tried only when GPX finds no points, and its result
            // replaces the GPX name as well.
            if (points.Count == 0) (points, sourceName) = ParseKml(root);
        }

        if (points.Count == 0)
            return new ImportResult(false, L.T("trkimp.no_points"), null, new List<LocalPoint>());

        // Vyhoď body souřadnic mimo rozsah (NaN/Infinity/±90/±180).
        var dropped = points.RemoveAll(p =>
            double.IsNaN(p.Lat) || double.IsNaN(p.Lon) ||
            double.IsInfinity(p.Lat) || double.IsInfinity(p.Lon) ||
            p.Lat < -90 || p.Lat > 90 || p.Lon < -180 || p.Lon > 180);
        if (points.Count == 0)
            return new ImportResult(false, L.T("trkimp.all_bad"), null, new List<LocalPoint>());

        if (string.IsNullOrWhiteSpace(sourceName))
            sourceName = NameFromFile(fileName);

        FinalizeSeqAndTime(points);
        string finalMessage = dropped > 0
            ? L.F("trkimp.dropped", dropped)
            : "";
        return new ImportResult(true, finalMessage, sourceName, points);
    }

    // ------------------------------------------------------------------
    // GPX 1.1: <gpx><trk><trkseg><trkpt lat= lon=><time/><extensions>

    private static (List<LocalPoint> pts, string? name) ParseGpx(XElement root)
    {
        var pts = new List<LocalPoint>();
        // LocalElem falls back to a search of the whole subtree, so the name may come from a
        // deeper trk element than the first direct child.
        string? name = LocalElem(root, "trk")?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;

        var trkpts = Descendants(root, "trkpt");
        // Bez trkpt zkus body trasy (rtept), pak waypointy.
        if (trkpts.Count == 0) trkpts = Descendants(root, "rtept");
        if (trkpts.Count == 0) trkpts = Descendants(root, "wpt");

        foreach (var pt in trkpts)
        {
            if (!TryAttrDouble(pt, "lat", out double lat) || !TryAttrDouble(pt, "lon", out double lon))
                continue;

            DateTime? t = null;
            string? timeStr = LocalElem(pt, "time")?.Value;
            // A time without a zone is taken as UTC; a point with an unparsable time keeps
            // MinValue and gets one in FinalizeSeqAndTime.
            if (!string.IsNullOrWhiteSpace(timeStr) &&
                DateTime.TryParse(timeStr, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                t = DateTime.SpecifyKind(dt, DateTimeKind.Utc);

            // Rychlost z <extensions>…<speed> v m/s → km/h. Bez ní žádná rychlost.
            float? speed = null;
            var ext = LocalElem(pt, "extensions");
            string? spStr = ext?.Descendants().FirstOrDefault(e => e.Name.LocalName == "speed")?.Value;
            if (!string.IsNullOrWhiteSpace(spStr) && float.TryParse(spStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float ms))
                speed = ms * 3.6f;

            pts.Add(new LocalPoint
            {
                Lat = lat,
                Lon = lon,
                TsUtc = t ?? DateTime.MinValue,
                SpeedKmh = speed,
                AccuracyM = null,
            });
        }

        return (pts, name);
    }

    // ------------------------------------------------------------------
    // KML: <kml><Document><Placemark>
    // <LineString><coordinates>lon,lat[,alt] ... </coordinates></LineString>

    private static (List<LocalPoint> pts, string? name) ParseKml(XElement root)
    {
        var pts = new List<LocalPoint>();
        // Jméno trasy: první <name> v podstromu.
        string? name = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;

        // Points from every coordinates element are joined in document order into one track.
        foreach (var coords in root.Descendants().Where(e => e.Name.LocalName == "coordinates").ToList())
            AppendKmlCoordinates(coords.Value, pts);

        // Záloha: <gx:coord>lon lat alt</gx:coord>.
        if (pts.Count == 0)
        {
            foreach (var c in root.Descendants().Where(e => e.Name.LocalName == "coord").ToList())
            {
                var parts = c.Value.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 &&
                    double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lonV) &&
                    double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double latV))
                    pts.Add(new LocalPoint { Lat = latV, Lon = lonV, TsUtc = DateTime.MinValue });
            }
        }

        return (pts, name);
    }

    /// <summary>Rozparsuje KML blok <c>lon,lat,alt  lon,lat,alt ...</c>.</summary>
    private static void AppendKmlCoordinates(string raw, List<LocalPoint> pts)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        // KML souřadnice mají formát lon,lat[,alt] oddělené mezerou nebo novým řádkem.
        var tokens = raw.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var tok in tokens)
        {
            var parts = tok.Split(',');
            // A token needs at least lon and lat; altitude and extra fields are ignored, and a bad
            // token is skipped.
            if (parts.Length >= 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat))
            {
                pts.Add(new LocalPoint { Lat = lat, Lon = lon, TsUtc = DateTime.MinValue });
            }
        }
    }

    // ------------------------------------------------------------------
    // Pomocné metody XML

    /// <summary>Všechny potomky v podstromu s daným localName (bez ohledu na jmenný prostor).</summary>
    private static List<XElement> Descendants(XElement root, string localName) =>
        root.Descendants().Where(e => e.Name.LocalName == localName).ToList();

    /// <summary>První přímý potomek s daným localName, jinak první takový v celém podstromu.</summary>
    private static XElement? LocalElem(XElement parent, string localName) =>
        parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)
        ?? parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>Načte hodnotu atributu s daným localName jako double (invariantní kultura).</summary>
    private static bool TryAttrDouble(XElement el, string attrLocalName, out double value)
    {
        value = 0;
        var attr = el.Attributes().FirstOrDefault(a => a.Name.LocalName == attrLocalName);
        if (attr == null) return false;
        return double.TryParse(attr.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // ------------------------------------------------------------------
    // Dokončení

    /// <summary>Název souboru bez přípony jako náhradní název trasy; při prázdném výchozí název.</summary>
    private static string NameFromFile(string fileName)
    {
        try
        {
            string bare = Path.GetFileNameWithoutExtension(fileName);
            return string.IsNullOrWhiteSpace(bare) ? L.T("trkimp.default_name") : bare;
        }
        catch { return L.T("trkimp.default_name"); }
    }

    /// <summary>
    /// Přiřadí <see cref="LocalPoint.Seq"/> a doplní chybějící čas.
    /// Body s platným časem ho zachovají; body bez času dostanou čas po sekundách
    /// od nejbližšího předchozího platného času (před prvním platným časem zpětně).
    /// </summary>
    private static void FinalizeSeqAndTime(List<LocalPoint> pts)
    {
        // When no point has a time, the points are spaced one second apart and end about now.
        // Example: 3 points get now−3 s, now−2 s and now−1 s.
        if (!pts.Any(p => p.TsUtc != DateTime.MinValue))
        {
            // Import bez časů (např. KML jen se souřadnicemi): po sekundách, konec v současnosti.
            var now = DateTime.UtcNow.AddSeconds(-pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                pts[i].Seq = i;
                pts[i].TsUtc = now.AddSeconds(i);
            }
            return;
        }

        int firstTimedIdx = pts.FindIndex(p => p.TsUtc != DateTime.MinValue);
        var firstTime = pts[firstTimedIdx].TsUtc;
        // Body před prvním bodem s časem dostanou čas zpětně po sekundách.
        for (int i = 0; i < firstTimedIdx; i++)
            pts[i].TsUtc = firstTime.AddSeconds(i - firstTimedIdx);

        // Dál: bod bez času = předchozí čas + 1 s.
        var lastTime = firstTime;
        for (int i = 0; i < pts.Count; i++)
        {
            pts[i].Seq = i;
            // A point without a time gets the previous time plus 1 s. Times that are present are
            // kept even when they go backwards.
            if (pts[i].TsUtc == DateTime.MinValue)
                pts[i].TsUtc = lastTime.AddSeconds(1);
            lastTime = pts[i].TsUtc;
        }
    }
}
