/*
 * Picks map colors for other players so that each new one lies as far as possible, in OKLab
 * distance, from the accent and from colors already taken. Build runs once through the Lazy field.
 * For each lightness level and each hue step it lowers chroma until the color fits sRGB, then
 * converts it to hex. It drops colors too close to the accent and hex duplicates. Pick then scans
 * that fixed list. Every incoming hex passes through Normalize first, and OkLab throws on anything
 * Normalize rejects.
 */
using System.Globalization;

namespace EucAppProject.Shared;

/// <summary>
/// Цвета на карте: бирюзовый - свой, остальные выбирает сама программа из
/// палитры в OKLab, где евклидово расстояние близко к видимой разнице.
/// Кандидаты - три уровня светлоты по кругу оттенков с наибольшей
/// насыщенностью, что ещё помещается в sRGB; слишком близкие к бирюзовому
/// отброшены.
/// </summary>
public static class PlayerColors
{
    /// <summary>Цвет самого пользователя - всегда бирюзовый, в кандидаты не входит.</summary>
    public const string Accent = "#2DD4BF";

    /// <summary>Наименьшая разница в OKLab между кандидатом и бирюзовым.</summary>
    public const double AccentGap = 0.06;

    private static readonly double[] Levels = [0.62, 0.70, 0.78];
    private const double MinChroma = 0.12;
    private const double MaxChroma = 0.19;
    private const double ChromaStep = 0.005;
    private const int HueStep = 3;

    /// <summary>
    /// Build runs on the first use of Candidates or Pick, and the resulting order stays fixed,
    /// which keeps Pick deterministic.
    /// </summary>
    private static readonly Lazy<(string Hex, (double L, double A, double B) Lab)[]> Cands
        = new(Build);

    /// <summary>Кандидаты по порядку взятия.</summary>
    public static IReadOnlyList<string> Candidates
        => Array.ConvertAll(Cands.Value, c => c.Hex);

    /// <summary>Брать цвет пришедшей метки только в таком виде: «#RRGGBB». Иначе null.</summary>
    public static string? Normalize(string? s)
    {
        if (s is null) return null;
        s = s.Trim();
        // Only exact "#RRGGBB" after trimming passes; " #2dd4bf " becomes "#2DD4BF", so the
        // ordinal HashSet in Pick treats case variants as one color.
        if (s.Length != 7 || s[0] != '#') return null;
        for (var i = 1; i < 7; i++)
            if (!Uri.IsHexDigit(s[i])) return null;
        return s.ToUpperInvariant();
    }

    public static double Distance(string a, string b) => Dist(OkLab(a), OkLab(b));

    /// <summary>
    /// Кандидат, который дальше всех от ближайшего из уже взятых цветов и от
    /// бирюзового. При равной разнице остаётся первый по порядку, так что
    /// выбор детерминирован.
    /// </summary>
    public static string Pick(IEnumerable<string> taken)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The accent always counts as taken, so with an empty list the winner is simply the
        // candidate farthest from the accent.
        var points = new List<(double L, double A, double B)> { OkLab(Accent) };
        foreach (var t in taken)
        {
            var h = Normalize(t);
            // Invalid or repeated entries are skipped; a repeat could not change any nearest
            // distance anyway.
            if (h is not null && seen.Add(h))
                points.Add(OkLab(h));
        }
        string best = Cands.Value[0].Hex;
        // Distances are never negative, so the first candidate always replaces this starting
        // value.
        var bestDist = -1.0;
        foreach (var (hex, lab) in Cands.Value)
        {
            var near = double.MaxValue;
            foreach (var p in points)
            {
                var d = Dist(lab, p);
                if (d < near) near = d;
            }
            // The 1e-12 margin means a later candidate must be farther by more than rounding
            // noise, so near ties keep the earlier one.
            if (near > bestDist + 1e-12)
            {
                bestDist = near;
                best = hex;
            }
        }
        return best;
    }

    public static (double L, double A, double B) OkLab(string hex)
    {
        var n = Normalize(hex);
        if (n is null) throw new ArgumentException("не цвет: " + hex);
        // After Normalize each two-digit slice is valid hex, so the parse yields 0..255 for each
        // channel.
        double r = ToLinear(int.Parse(n.AsSpan(1, 2), NumberStyles.HexNumber));
        double g = ToLinear(int.Parse(n.AsSpan(3, 2), NumberStyles.HexNumber));
        double b = ToLinear(int.Parse(n.AsSpan(5, 2), NumberStyles.HexNumber));

        // Cube roots of the three cone-like mixes, then a linear mix, give OKLab L, a and b.
        double l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        double m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        double s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);

        return (0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
                1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
                0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    internal static double Dist((double L, double A, double B) x, (double L, double A, double B) y)
    {
        var dL = x.L - y.L;
        var dA = x.A - y.A;
        var dB = x.B - y.B;
        return Math.Sqrt(dL * dL + dA * dA + dB * dB);
    }

    private static double ToLinear(int c8)
    {
        // sRGB decoding: for example, 10/255 ≈ 0.039 is at or below 0.04045, so it takes the
        // linear branch and gives about 0.0030.
        var c = c8 / 255.0;
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Inverse of ToLinear, used only when turning candidates into hex.
    /// </summary>
    private static double ToSrgb(double x)
        => x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1.0 / 2.4) - 0.055;

    /// <summary>OKLab LCH -> линейный sRGB.</summary>
    internal static (double Lr, double Lg, double Lb) FromLch(double L, double C, double hDeg)
    {
        // Hue in degrees becomes a and b; for example, C = 0.19 at 90° gives a ≈ 0 and b = 0.19.
        var rad = hDeg * Math.PI / 180.0;
        double a = C * Math.Cos(rad);
        double b = C * Math.Sin(rad);

        double l = L + 0.3963377774 * a + 0.2158037573 * b;
        double m = L - 0.1055613458 * a - 0.0638541728 * b;
        double s = L - 0.0894841775 * a - 1.2914855480 * b;
        // Cubing undoes the cube roots applied in OkLab.
        l = l * l * l; m = m * m * m; s = s * s * s;

        return (4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s,
               -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s,
               -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s);
    }

    /// <summary>
    /// The 1e-6 tolerance keeps float noise at the gamut edge from rejecting colors that round
    /// correctly.
    /// </summary>
    internal static bool InGamut((double R, double G, double B) c)
        => c.R is >= -1e-6 and <= 1.000001
        && c.G is >= -1e-6 and <= 1.000001
        && c.B is >= -1e-6 and <= 1.000001;

    internal static string Hex((double R, double G, double B) c)
    {
        // The inner clamp keeps Pow off negative input, and uppercase X2 matches the form
        // Normalize returns.
        int B8(double x) => (int)Math.Round(Math.Clamp(ToSrgb(Math.Clamp(x, 0, 1)), 0, 1) * 255);
        return "#" + B8(c.R).ToString("X2") + B8(c.G).ToString("X2") + B8(c.B).ToString("X2");
    }

    private static (string Hex, (double L, double A, double B) Lab)[] Build()
    {
        var list = new List<(string Hex, (double L, double A, double B) Lab)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var accentLab = OkLab(Accent);

        foreach (var lvl in Levels)
            for (var hue = 0; hue < 360; hue += HueStep)
            {
                var c = MaxChroma;
                // If chroma falls below MinChroma before the color fits, this hue is skipped at
                // this level.
                while (c >= MinChroma && !InGamut(FromLch(lvl, c, hue)))
                    c -= ChromaStep;
                if (c < MinChroma) continue;

                var hex = Hex(FromLch(lvl, c, hue));
                // Lab is recomputed from the rounded hex, so stored distances match what Pick
                // computes from hex inputs.
                var lab = OkLab(hex);
                if (Dist(lab, accentLab) < AccentGap) continue;
                if (!seen.Add(hex)) continue; // sRGB схлопывает соседние (L, h)
                list.Add((hex, lab));
            }
        return list.ToArray();
    }
}
