/*
 * Turns numbers into pieces of spoken phrases: distances, percentages, speed, degrees and
 * durations. Each value is first rounded, to an integer or to one decimal. It is then passed with
 * a string key to L.F, L.N or L.T, or given a unit from L.T.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Числа для голосовых фраз: километры, проценты, скорость, градусы, длительность.
/// </summary>
public static class RuNum
{
    /// <summary>
    /// Picks the Russian plural form from the last two digits. For example, 21 → one, 12 → many
    /// (the 11–14 range), −3 → few, and 25 → many.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        int rest100 = Math.Abs(n) % 100;
        if (rest100 >= 11 && rest100 <= 14) return many;
        return (rest100 % 10) switch
        {
            1 => one,
            2 or 3 or 4 => few,
            _ => many,
        };
    }

    /// Одна цифра после запятой; целое — без дробной части.
    private static (string Text, bool Fraction) Num1(double v)
    {
        // r already lies on a 0.1 grid, so the 0.05 tolerance only absorbs floating-point error.
        // For example, 4.96 → 5.0 → ("5", false), while 4.94 → 4.9, formatted with L.NumCultureRu.
        double r = Math.Round(v, 1);
        if (Math.Abs(r - Math.Round(r)) < 0.05)
            return (((int)Math.Round(r)).ToString(System.Globalization.CultureInfo.InvariantCulture), false);
        return (r.ToString("0.0", L.NumCultureRu), true);
    }

    public static string Km(double km)
    {
        var (text, fraction) = Num1(km);
        if (fraction) return L.F("voice.wpulse.unit.km_frac", text);
        // The whole-number text was written with the invariant culture, so parsing it back with
        // the same culture always succeeds.
        return L.N("voice.wpulse.unit.km.n", long.Parse(text, System.Globalization.CultureInfo.InvariantCulture));
    }

    public static string Percent(double p)
    {
        int n = (int)Math.Round(p);
        return L.N("voice.wpulse.unit.percent.n", n);
    }

    public static string Kmh(double kmh)
    {
        var (text, _) = Num1(kmh);
        return text + " " + L.T("voice.wpulse.unit.kmh");
    }

    public static string Degrees(double c)
    {
        int n = (int)Math.Round(c);
        return L.N("voice.wpulse.unit.deg.n", n);
    }

    public static string Duration(int seconds)
    {
        // Negative input counts as zero, and leftover seconds are dropped. For example, 3725 s →
        // 62 min → 1 h 2 min, and 3600 s gives only the hour part. Under a minute, with no hours,
        // it gives a zero-minutes phrase.
        int minutes = Math.Max(0, seconds) / 60;
        int hours = minutes / 60;
        minutes %= 60;
        var sb = new System.Text.StringBuilder();
        if (hours > 0)
            sb.Append(L.N("voice.wpulse.unit.hour.n", hours));
        if (minutes > 0 || hours == 0)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(L.N("voice.wpulse.unit.min.n", minutes));
        }
        return sb.ToString();
    }
}
