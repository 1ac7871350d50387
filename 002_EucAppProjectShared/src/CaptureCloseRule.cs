using System.Globalization;

namespace EucAppProject.Shared;

/// <summary>Гейт замыкания петли без найденного кольца: расстояние старт→финиш по прямой
/// сравнивается с пределом, отказ получает код и готовый текст.</summary>
public static class CaptureCloseRule
{
    /// Наибольшее расстояние старт→финиш, при котором петлю ещё можно замкнуть.
    public const double MaxGapM = 500.0;
    /// <summary>
    /// Stable machine code returned to clients, so the text can change without breaking client
    /// matching.
    /// </summary>
    public const string RejectCode = "loop_gap_too_far";

    /// <summary>
    /// Russian culture gives the comma decimal separator, for example "1,2 км".
    /// </summary>
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Меньше километра — метры с шагом 10 м, дальше — километры до десятых.</summary>
    public static string Written(double m)
    {
        // Non-finite input gets a placeholder instead of text such as "NaN м".
        if (double.IsNaN(m) || double.IsInfinity(m)) return "?";
        // The value is rounded to 10 m before the unit is chosen, so 995 m becomes 1000 and
        // switches to km ("1,0 км") instead of printing "1000 м". The km branch formats the
        // unrounded m.
        double r = Math.Round(m / 10.0, MidpointRounding.AwayFromZero) * 10.0;
        return r < 1000.0 ? r.ToString("0", Ru) + " м" : (m / 1000.0).ToString("0.0", Ru) + " км";
    }

    /// <summary>Расстояние старт→финиш по прямой; меньше двух точек — null.</summary>
    public static double? GapOf(IReadOnlyList<CapturePointDto>? pts)
        => pts is not null && pts.Count >= 2
            ? CaptureTrackRules.HaversineM(pts[0].Lat, pts[0].Lon, pts[pts.Count - 1].Lat, pts[pts.Count - 1].Lon)
            : null;

    /// <summary>Гейт действует, только если кольцо не найдено и режим не «territory».</summary>
    public static bool AppliesTo(string mode, bool ringFound)
        => !ringFound && !string.Equals(mode, "territory", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The limit is inclusive: exactly 500 m is still accepted.
    /// </summary>
    public static bool Allowed(double gapM) => gapM <= MaxGapM;

    /// <summary>Отказ для сервера; null, если гейт не применим или расстояние допустимо.</summary>
    public static CaptureRejectInfo? ServerCheck(CaptureLoopRequest req)
    {
        if (req is null || !AppliesTo(req.Mode, req.RingFound)) return null;
        // Fewer than two points means there is no gap to judge, so the gate lets the request
        // through instead of rejecting it.
        if (GapOf(req.Points) is not { } gap) return null;
        return Allowed(gap) ? null : new CaptureRejectInfo(
            RejectCode, ServerText(gap), null, null);
    }

    /// <summary>Текст отказа: расстояние до старта и допустимый предел.</summary>
    public static string ServerText(double gapM)
        => $"Петля не замкнута: до старта {Written(gapM)} по прямой, а замкнуть вручную " +
           $"можно не дальше {Written(MaxGapM)}. Подъезжайте ближе к старту";
}
