using System.Globalization;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Величина текстом в единицах человека. В метрике — готовый метрический текст вызывающего
/// (он сам решил, сколько знаков показать); в имперских — значение переводится правилом
/// <see cref="UnitsRule"/> и подписывается единицей из словаря. t — словарь (по умолчанию текущий).</summary>
public static class UnitText
{
    static ILangText B(ILangText? t) => t ?? L.Book;

    static bool Imperial(ILangText t) => t.Units == UnitSystem.Imperial;

    static string Fmt(ILangText t, double value, int digits, string unitKey)
    {
        var num = UnitsRule.Round(value, digits).ToString(digits > 0 ? "0." + new string('#', digits) : "0",
            t.NumberCulture ?? CultureInfo.CurrentCulture);
        return t.F("unit.value", num, t.T(unitKey));
    }

    /// <summary>Значение настройки: metric — в метрических единицах kind (расстояние в км, площадь в м²);
    /// step — шаг настройки в метрике, чтобы соседние значения не сливались; minDigits — не меньше знаков.</summary>
    public static string Setting(UnitKind kind, double metric, string metricText, ILangText? t = null, double step = 0, int minDigits = 0)
    {
        var b = B(t);
        if (!Imperial(b)) return metricText;
        var (v, key) = UnitsRule.SettingImperial(kind, metric, step, minDigits);
        return Fmt(b, v, Math.Max(minDigits, Digits(v)), key);
    }

    static int Digits(double v)
    {
        // SettingImperial has already rounded; show the digits it kept, at most two.
        for (int d = 0; d < 2; d++)
            if (Math.Abs(v - Math.Round(v, d)) < 1e-9) return d;
        return 2;
    }

    static string Metric(ILangText t, double v, int? decimals, string key)
        => Fmt(t, v, decimals ?? UnitsRule.DigitsFor(v), key);

    public static string Km(double km, string? metricText = null, ILangText? t = null, double step = 0, int? decimals = null)
    {
        var b = B(t);
        return Setting(UnitKind.Distance, km, metricText ?? Metric(b, km, decimals, "unit.km"), b, step, decimals ?? 0);
    }

    public static string Meters(double m, string? metricText = null, ILangText? t = null, double step = 0, int? decimals = null)
    {
        var b = B(t);
        return Setting(UnitKind.Distance, m / 1000.0, metricText ?? Metric(b, m, decimals ?? 0, "unit.m"), b, step / 1000.0, decimals ?? 0);
    }

    public static string Kmh(double kmh, string? metricText = null, ILangText? t = null, double step = 0, int? decimals = null)
    {
        var b = B(t);
        return Setting(UnitKind.Speed, kmh, metricText ?? Metric(b, kmh, decimals, "unit.kmh"), b, step, decimals ?? 0);
    }

    public static string Hectares(double ha, string? metricText = null, ILangText? t = null, double step = 0)
    {
        var b = B(t);
        return Setting(UnitKind.Area, ha * 10_000, metricText ?? Metric(b, ha, null, "unit.ha"), b, step * 10_000);
    }

    /// <summary>Длинное расстояние (запас хода, пробег): всегда км или мили, без перехода на футы.</summary>
    public static string KmLong(double km, string? metricText = null, ILangText? t = null)
    {
        var b = B(t);
        if (!Imperial(b)) return metricText ?? Metric(b, km, null, "unit.km");
        var (v, key) = UnitsRule.DistanceLong(km, UnitSystem.Imperial);
        return Fmt(b, v, UnitsRule.DigitsFor(v), key);
    }

    public static string Kg(double kg, string? metricText = null, ILangText? t = null)
    {
        var b = B(t);
        if (!Imperial(b)) return metricText ?? Metric(b, kg, null, "unit.kg");
        var (v, key) = UnitsRule.Weight(kg, UnitSystem.Imperial);
        return Fmt(b, v, 0, key);
    }

    /// <summary>Температура целыми градусами.</summary>
    public static string Temp(double celsius, ILangText? t = null)
    {
        var b = B(t);
        var (v, key) = UnitsRule.Temp(celsius, b.Units);
        return Fmt(b, v, 0, key);
    }

    /// <summary>Пробег колеса (одометр) целыми км или милями.</summary>
    public static string Odo(double meters, ILangText? t = null)
    {
        var b = B(t);
        var (v, key) = UnitsRule.DistanceLong(meters / 1000.0, b.Units);
        return Fmt(b, v, 0, key);
    }
}
