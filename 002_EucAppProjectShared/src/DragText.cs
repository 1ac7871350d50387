/*
 * Russian-style display formatting for drag values: comma decimal separator, halves rounded away
 * from zero, and a dash for unknown numbers. Each numeric helper goes through Num, so times,
 * speeds, distances and charge share one rounding rule.
 */
using System.Globalization;

namespace EucAppProject.Shared;

public static class DragText
{
    /// <summary>
    /// E.g. 2.5 with no digits prints 3 where banker's rounding would give 2, and 1.25 with one
    /// digit prints 1,3.
    /// </summary>
    public static string Num(double v, int digits)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
            return "—";
        return Math.Round(v, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, Ru);
    }

    public static string Time(double sec) => Num(sec, 2);

    public static string TimeSec(double sec) => Time(sec) + " с";

    public static string Hz(double hz)
    {
        if (double.IsNaN(hz) || hz <= 0d)
            return "0 раз";
        double r = hz >= 9.5 ? Math.Round(hz) : Math.Round(hz, 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(r - Math.Round(r)) > 1e-9)
            return Num(r, 1) + " раза";
        long n = (long)Math.Round(r);
        long last = n % 10L;
        long lastTwo = n % 100L;
        // Russian plural: endings 2–4 take the few form unless the last two digits are 12–14; e.g.
        // 3 and 22 are few, 13 is not. Fractional rates always use the few form.
        bool few = last >= 2L && last <= 4L && (lastTwo < 12L || lastTwo > 14L);
        return n.ToString(CultureInfo.InvariantCulture) + (few ? " раза" : " раз");
    }

    public static string Slope(double pct)
    {
        if (Math.Abs(pct) < 0.05)
            return "0 % — ровно";
        return Num(Math.Abs(pct), 1) + (pct > 0d ? " % в горку" : " % под горку");
    }

    public static string Kmh(double kmh) => Num(kmh, 0) + " км/ч";

    public static string Meters(double m) => Num(m, 0) + " м";

    /// <summary>
    /// A negative value, the unknown marker, or NaN prints a dash; values above 100 are capped.
    /// </summary>
    public static string Charge(double pct)
    {
        if (pct < 0d || double.IsNaN(pct))
            return "—";
        return Num(Math.Clamp(pct, 0d, 100d), 0) + " %";
    }

    public static string Place(int place, int total) => place + "-е из " + total;

    static readonly NumberFormatInfo Ru = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = " " };
}
