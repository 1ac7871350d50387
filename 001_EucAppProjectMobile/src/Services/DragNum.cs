/*
 * Formats drag-race numbers as localized strings. Every method builds on Num, which rounds half
 * away from zero, uses Russian number formatting, and shows a dash for NaN or infinity.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Форматы чисел драга.</summary>
public static class DragNum
{
    public static string Num(double v, int digits)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "—";
        return Math.Round(v, digits, MidpointRounding.AwayFromZero)
            .ToString("F" + digits, L.NumCultureRu);
    }

    public static string Time(double sec) => Num(sec, 2);

    public static string TimeSec(double sec) => L.Unit(Time(sec), "unit.sec");

    public static string KmhFixed(double kmh) => L.Unit(Num(kmh, 0), "unit.kmh");

    public static string Pct(double v, int digits) => L.F("drag.pct", Num(v, digits));

    /// <summary>
    /// A negative or NaN charge shows a dash, and anything above 100 is clamped to 100.
    /// </summary>
    public static string Charge(double pct)
        => pct < 0 || double.IsNaN(pct) ? "—" : Pct(Math.Clamp(pct, 0, 100), 0);

    /// <summary>
    /// Grades under 0.05 % either way count as flat; a grade of -2.34 uses the downhill text with
    /// 2.3.
    /// </summary>
    public static string Slope(double pct)
        => Math.Abs(pct) < 0.05 ? L.T("drag.slope.flat")
            : L.F(pct > 0 ? "drag.slope.up" : "drag.slope.down",
                Num(Math.Abs(pct), 1));

    public static string Hz(double hz)
    {
        if (double.IsNaN(hz) || hz <= 0) return L.N("drag.hz.n", 0);

        // At 9.5 Hz and above the rate is rounded to a whole number, below that to one decimal. So
        // 4.96 becomes 5.0 and prints as the integer 5, while 4.25 prints as the fraction 4.3.
        double rounded = hz >= 9.5 ? Math.Round(hz)
                                   : Math.Round(hz, 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded - Math.Round(rounded)) > 1e-9)
            return L.F("drag.hz.frac", Num(rounded, 1));
        return L.N("drag.hz.n", (long)Math.Round(rounded));
    }

    /// <summary>Скорость км/ч → в выбранной единице скорости.</summary>
    public static string Kmh(double kmh)
    {
        // Only a non-finite value with imperial units chosen takes the dash branch; everything
        // else goes to UnitText along with an already formatted metric text.
        if (double.IsFinite(kmh) || L.Book.Units != UnitSystem.Imperial)
            return UnitText.Kmh(kmh, L.Unit(Num(kmh, 0), "unit.kmh"));
        return L.Unit("—", UnitsRule.InputUnitKey(UnitKind.Speed, UnitSystem.Imperial));
    }

    /// <summary>Дистанция м → в выбранной единице длины.</summary>
    public static string Meters(double m, int digits = 0)
    {
        if (double.IsFinite(m) || L.Book.Units != UnitSystem.Imperial)
            return UnitText.Meters(m, L.Unit(Num(m, digits), "unit.m"));
        return L.Unit("—", UnitsRule.InputUnitKey(UnitKind.Length, UnitSystem.Imperial));
    }
}
