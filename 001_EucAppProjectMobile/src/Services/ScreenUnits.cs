/*
 * Formats distances, speeds and areas as localized number-plus-unit text through L and UnitText.
 */
using System;

namespace EucAppProject.Mobile.Services;

public static class ScreenUnits
{
    /// <summary>
    /// With invariantRu set, invariant formatting is used only when the language book has no number
    /// culture of its own; otherwise L.NumCulture applies.
    /// </summary>
    private static IFormatProvider Culture(bool invariantRu) =>
        invariantRu && L.Book.NumberCulture == null ? System.Globalization.CultureInfo.InvariantCulture : L.NumCulture;

    public static string Km(double km, string fmt = "0.0", bool invariantRu = false) =>
        UnitText.Km(km, L.Unit(km.ToString(fmt, Culture(invariantRu)), "unit.km"));

    public static string M(double m, string fmt = "0", bool invariantRu = false) =>
        UnitText.Meters(m, L.Unit(m.ToString(fmt, Culture(invariantRu)), "unit.m"));

    public static string Kmh(double kmh, string fmt = "0", bool invariantRu = false) =>
        UnitText.Kmh(kmh, L.Unit(kmh.ToString(fmt, Culture(invariantRu)), "unit.kmh"));

    /// <summary>
    /// Below 950 m the value shows as whole metres; from 950 m up it shows as kilometres with one
    /// decimal, e.g. 1500 gives 1.5.
    /// </summary>
    public static string Dist950(double m, bool invariantRu = false) =>
        m < 950 ? M(m, "0", invariantRu) : Km(m / 1000.0, "0.0", invariantRu);

    public static string Ha(double ha, string fmt = "0.##", bool invariantRu = false) =>
        UnitText.Hectares(ha, L.Unit(ha.ToString(fmt, Culture(invariantRu)), "unit.ha"));
}
