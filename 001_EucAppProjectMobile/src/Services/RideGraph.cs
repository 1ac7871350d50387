namespace EucAppProject.Mobile.Services;

/// <summary>
/// Точки графика поездки в поле w×h: скорость (ось — до круглого максимума), ШИМ (0..100 %),
/// метки событий по X; и мини-маршрут по координатам.
/// </summary>
public static class RideGraph
{
    /// <summary>ШИМ, выше которого — опасная зона (пунктир).</summary>
    public const double DangerPwm = 80;

    public sealed class Graph
    {
        public bool Empty => Speed.Count == 0;
        public List<Controls.GraphPoint> Speed { get; } = new();
        public List<Controls.GraphPoint> Pwm { get; } = new();
        public List<(float, string)> Events { get; } = new();
        /// <summary>Верх оси скорости, км/ч.</summary>
        public double MaxKmh { get; set; }
    }

    /// <summary>Y пунктира опасного ШИМ в поле высоты h.</summary>
    public static float DangerY(float h) => (float)(h * (1 - DangerPwm / 100));

    public static Graph Build(TelemetryLog log, float w, float h)
    {
        var g = new Graph();
        var s = log.Samples;
        if (s.Count < 2 || w <= 0 || h <= 0) return g;
        long t0 = s[0].Ms, span = Math.Max(1, s[^1].Ms - t0);
        double max = s.Max(x => Math.Abs(x.SpeedKmh));
        g.MaxKmh = Math.Max(10, Math.Ceiling(max / 10) * 10);
        // At most one point per pixel column keeps long rides light.
        int step = Math.Max(1, (int)(s.Count / Math.Max(1, w)));
        for (int i = 0; i < s.Count; i += step)
        {
            float x = (float)(s[i].Ms - t0) / span * w;
            g.Speed.Add(new Controls.GraphPoint(x, (float)(h * (1 - Math.Abs(s[i].SpeedKmh) / g.MaxKmh))));
            g.Pwm.Add(new Controls.GraphPoint(x, (float)(h * (1 - Math.Clamp(s[i].PwmPercent, 0, 100) / 100))));
        }
        foreach (var (ms, text) in log.Marks)
            if (ms >= t0 && ms <= s[^1].Ms) g.Events.Add(((float)(ms - t0) / span * w, text));
        return g;
    }

    /// <summary>Мини-маршрут: координаты, вписанные в w×h с отступом pad, север сверху.</summary>
    public static List<Controls.GraphPoint> Mini(IReadOnlyList<double> lat, IReadOnlyList<double> lon, float w, float h, float pad)
    {
        var pts = new List<Controls.GraphPoint>();
        int n = Math.Min(lat.Count, lon.Count);
        if (n == 0 || w <= 2 * pad || h <= 2 * pad) return pts;
        double k = Math.Cos(lat.Take(n).Average() * Math.PI / 180);
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            minX = Math.Min(minX, lon[i] * k); maxX = Math.Max(maxX, lon[i] * k);
            minY = Math.Min(minY, lat[i]); maxY = Math.Max(maxY, lat[i]);
        }
        double span = Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-9);
        double scale = Math.Min(w - 2 * pad, h - 2 * pad) / span;
        double offX = pad + (w - 2 * pad - (maxX - minX) * scale) / 2, offY = pad + (h - 2 * pad - (maxY - minY) * scale) / 2;
        for (int i = 0; i < n; i++)
            pts.Add(new Controls.GraphPoint((float)(offX + (lon[i] * k - minX) * scale), (float)(offY + (maxY - lat[i]) * scale)));
        return pts;
    }
}
