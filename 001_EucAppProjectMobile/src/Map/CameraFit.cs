namespace EucAppProject.Mobile.Map;

/// <summary>Вписать маршрут в зону видимости. Чистая математика для юнит-тестов.</summary>
public static class CameraFit
{
    /// <summary>Центр — в середине; зум — чтобы все точки влезли по большей оси. padding — запас к краям экрана.</summary>
    public static (GeoPoint center, double zoom) Fit(IReadOnlyList<GeoPoint> pts, double padding = 0.6)
    {
        // Null or empty input gives a fixed fallback camera at (0, 0), zoom 12, rather than
        // throwing.
        if (pts == null || pts.Count == 0)
            return (new GeoPoint(0, 0), 12);
        double minLat = double.MaxValue, maxLat = double.MinValue, minLon = double.MaxValue, maxLon = double.MinValue;
        foreach (var p in pts)
        {
            if (p.Lat < minLat) minLat = p.Lat;
            if (p.Lat > maxLat) maxLat = p.Lat;
            if (p.Lon < minLon) minLon = p.Lon;
            if (p.Lon > maxLon) maxLon = p.Lon;
        }
        var center = new GeoPoint((minLat + maxLat) / 2.0, (minLon + maxLon) / 2.0);
        // A floor of 0.0005 degrees keeps a single point or identical points from giving a zero
        // span, which would make log2(360/span) infinite.
        var dLat = Math.Max(maxLat - minLat, 0.0005);
        var dLon = Math.Max(maxLon - minLon, 0.0005);
        // градус долготы на этой широте короче градуса широты: приводим долготу к той же единице, что и широту
        var latRad = center.Lat * Math.PI / 180.0;
        var dLonScaled = dLon * Math.Cos(latRad);
        var span = Math.Max(dLat, dLonScaled);
        // Only a negative cosine at latitudes past 90 degrees can reach here; this keeps the
        // logarithm finite.
        if (span <= 0) span = 0.0005;
        // 360/span — сколько раз span укладывается в полный оборот; log2 — уровень зума; padding даёт запас
        var zoom = Math.Log2(360.0 / span) - padding;
        // Zoom is always kept within 3..16, whatever the span.
        zoom = Math.Clamp(zoom, 3.0, 16.0);
        return (center, zoom);
    }
}
