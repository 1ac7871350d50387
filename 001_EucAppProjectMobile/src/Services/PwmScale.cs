namespace EucAppProject.Mobile.Services;

/// <summary>
/// Шкала загрузки (ШИМ) 0–100 %: дуга в 240° от 210° (0 %) до −30° (100 %) по часовой, 40 сегментов
/// по 2,5 %, зоны «спокойно / внимание / опасно» по порогам циферблата (RideDial) и проверка,
/// что значение ШИМ вообще правдоподобно.
/// </summary>
public static class PwmScale
{
    public const int Segments = 40;
    public const double StartDeg = 210, SweepDeg = 240;
    /// <summary>Зазор между сегментами, градусы.</summary>
    public const double GapDeg = 1.2;
    public const double SegmentSpan = 100.0 / Segments;

    public static double Clamp(double p) => double.IsNaN(p) ? 0 : Math.Clamp(p, 0, 100);

    /// <summary>Значение, которое может дать колесо: конечное, от 0 до 100 %.</summary>
    public static bool Plausible(double p) => !double.IsNaN(p) && !double.IsInfinity(p) && p >= 0 && p <= 100;

    /// <summary>Угол на дуге для процента, градусы (математические: 0 — вправо, против часовой).</summary>
    public static double AngleAt(double p) => StartDeg - Clamp(p) / 100 * SweepDeg;

    public static double Rad(double deg) => deg * Math.PI / 180;

    /// <summary>Начало и конец сегмента i, градусы, с зазором.</summary>
    public static (double From, double To) SegmentAngles(int i)
    {
        double a = AngleAt(i * SegmentSpan), b = AngleAt((i + 1) * SegmentSpan);
        return (a - GapDeg / 2, b + GapDeg / 2);
    }

    /// <summary>Процент конца сегмента i.</summary>
    public static double SegmentPercent(int i) => (i + 1) * SegmentSpan;

    /// <summary>Сегмент в красной зоне (от порога «опасно»).</summary>
    public static bool SegmentInWarnZone(int i) => i * SegmentSpan >= RideDial.HotPwm;

    /// <summary>Сколько сегментов закрашено при значении p.</summary>
    public static int LitSegments(double p) => Math.Clamp((int)Math.Ceiling(Clamp(p) / SegmentSpan), 0, Segments);

    /// <summary>0 — спокойно, 1 — внимание, 2 — опасно.</summary>
    public static int Zone(double p) => p >= RideDial.HotPwm ? 2 : p >= RideDial.WarnPwm ? 1 : 0;

    /// <summary>Теплота спокойной зоны: 0 в нуле, 1 у порога «внимание».</summary>
    public static double WarmT(double p) => Math.Clamp(Clamp(p) / RideDial.WarnPwm, 0, 1);
}
