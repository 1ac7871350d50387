/*
 * Turns a setting value into display text in meters, km/h or hectares. Each method picks a
 * language text source, formats the number with that language's culture, and wraps it in the
 * "unit.value" template with a translated metric unit. It then passes the raw value and this
 * metric label to UnitText along with a trailing 0 or 1.
 */
using System;
using System.Globalization;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Форматирование границ значений в выбранной единице измерения. Число форматируется
/// культурой языка, если она задана, иначе — текущей культурой.</summary>
public static class SettingLabels
{
    /// <summary>
    /// A null text source falls back to L.Book, so callers may omit the argument.
    /// </summary>
    static ILangText B(ILangText tx) => tx ?? L.Book;

    static IFormatProvider Num(ILangText t) =>
        t.NumberCulture ?? CultureInfo.CurrentCulture;
    static string U(ILangText t, string num, string key) =>
        t.F("unit.value", num, t.T(key));

    /// <summary>
    /// The int cast truncates toward zero, so 12.9 gives "12". The "0" and "F0" formats below round
    /// instead, so 12.6 gives "13".
    /// </summary>
    public static string IntMeters(double v, ILangText tx = null) { var t = B(tx); return UnitText.Meters(v, U(t, ((int)v).ToString(Num(t)), "unit.m"), t, 0d); }
    public static string IntKmh(double v, ILangText tx = null)    { var t = B(tx); return UnitText.Kmh(v, U(t, ((int)v).ToString(Num(t)), "unit.kmh"), t, 1d); }
    public static string GpsMeters(double m, ILangText tx = null) { var t = B(tx); return UnitText.Meters(m, U(t, m.ToString("0", Num(t)), "unit.m"), t, 0d); }
    public static string F0Meters(double m, ILangText tx = null)  { var t = B(tx); return UnitText.Meters(m, U(t, m.ToString("F0", Num(t)), "unit.m"), t, 0d); }
    public static string F0Kmh(double kmh, ILangText tx = null)   { var t = B(tx); return UnitText.Kmh(kmh, U(t, kmh.ToString("F0", Num(t)), "unit.kmh"), t, 0d); }
    public static string FallKmh(double v, ILangText tx = null)   { var t = B(tx); return UnitText.Kmh(v, U(t, v.ToString("0", Num(t)), "unit.kmh"), t, 1d); }
    public static string Hectares(double ha, ILangText tx = null)
    {
        var t = B(tx);
        // Values below one hectare are shown in square meters, so 0.25 becomes "2500" m². From one
        // hectare up, at most two decimals are kept, so 1.5 gives "1.5" and 2.0 gives "2".
        return UnitText.Hectares(ha,
            ha < 1d ? U(t, (ha * 10000d).ToString("0", Num(t)), "unit.m2") : U(t, ha.ToString("0.##", Num(t)), "unit.ha"), t, 0d);
    }
}
