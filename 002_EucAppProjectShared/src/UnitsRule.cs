/*
 * Converts between stored metric values and what the user sees. UnitsRule chooses metric or
 * imperial from a saved preference or a region code, converts values both ways, and picks display
 * units and decimals. UnitSlider builds on those conversions to drive a setting slider. In
 * imperial mode it scales the stored value, converts it, snaps it to a step and clamps it to a
 * range. Store then reverses this. In metric mode, caller-supplied functions do the storing and
 * snapping.
 */
namespace EucAppProject.Shared;

/// <summary>
/// The bounds and steps are not checked. Math.Clamp throws if MinMetric is greater than MaxMetric,
/// and the default snapping divides by StepImperial or MetricStep.
/// </summary>
public sealed class UnitSlider
{
    /// <summary>
    /// Used only by Store in metric mode, where it fully decides the stored value.
    /// </summary>
    private readonly Func<double, double> _store;
    private readonly Func<double, double>? _imperialSnap;
    private readonly (double Min, double Max)? _imperialRange;

    public UnitKind Kind { get; }
    public double MinMetric { get; }
    public double MaxMetric { get; }
    public double StepImperial { get; }
    /// <summary>
    /// The stored value is multiplied by Scale before ToUser and divided by it after FromUser.
    /// Metric mode never applies it.
    /// </summary>
    public double Scale { get; }

    public double MetricStep { get; }

    private readonly Func<double, double>? _metricSnap;

    public UnitSlider(UnitKind kind, double minMetric, double maxMetric, double stepImperial,
        Func<double, double> metricStore, double scale = 1,
        Func<double, double>? imperialSnap = null,
        (double Min, double Max)? imperialRange = null,
        double metricStep = 1,
        Func<double, double>? metricSnap = null)
    {
        Kind = kind;
        MinMetric = minMetric;
        MaxMetric = maxMetric;
        StepImperial = stepImperial;
        Scale = scale;
        _store = metricStore;
        _imperialSnap = imperialSnap;
        _imperialRange = imperialRange;
        MetricStep = metricStep;
        _metricSnap = metricSnap;
    }

    public (double Min, double Max) Range(UnitSystem u)
    {
        // Any system other than Imperial gets the metric bounds unchanged.
        if (u != UnitSystem.Imperial)
        {
            return (MinMetric, MaxMetric);
        }
        if (_imperialRange is { } r)
        {
            return r;
        }
        // Worked case: Distance 0–100 km, Scale 1, step 0.5. The upper bound is 62.137 mi, or
        // 124.27 steps, floored to 124, giving 62.0. The 1e-9 margin stops a bound that is a whole
        // step, apart from float error, from moving one step inward.
        var lo = UnitsRule.ToUser(Kind, MinMetric * Scale, UnitSystem.Imperial) / StepImperial;
        var hi = UnitsRule.ToUser(Kind, MaxMetric * Scale, UnitSystem.Imperial) / StepImperial;
        return (Tidy(Math.Ceiling(lo - 1e-9) * StepImperial), Tidy(Math.Floor(hi + 1e-9) * StepImperial));
    }

    /// <summary>
    /// Neither mode snaps or clamps here.
    /// </summary>
    public double ToSlider(double stored, UnitSystem u)
    {
        return u == UnitSystem.Imperial
            ? UnitsRule.ToUser(Kind, stored * Scale, UnitSystem.Imperial)
            : stored;
    }

    /// <summary>
    /// Always uses the imperial range. A non-finite input returns the lower bound. With step 0.5,
    /// 3.26 gives 6.52 steps, rounds to 7, and becomes 3.5. A custom snap replaces this rounding,
    /// but its result is still clamped.
    /// </summary>
    public double Snap(double user)
    {
        var (lo, hi) = Range(UnitSystem.Imperial);
        if (!double.IsFinite(user))
            return lo;

        var n = _imperialSnap != null
            ? _imperialSnap(user)
            : Math.Round(user / StepImperial, MidpointRounding.AwayFromZero) * StepImperial;
        return Tidy(Math.Clamp(n, lo, hi));
    }

    public double Store(double sliderValue, UnitSystem u)
    {
        if (u == UnitSystem.Imperial)
        {
            // Snaps first, then converts back and divides by Scale. The result is not rounded to
            // any metric step.
            return UnitsRule.FromUser(Kind, Snap(sliderValue), UnitSystem.Imperial) / Scale;
        }
        return _store(sliderValue);
    }

    /// <summary>
    /// NaN and infinities pass through untouched.
    /// </summary>
    public double NormalizeMetric(double stored)
    {
        if (!double.IsFinite(stored))
        {
            return stored;
        }
        var v = Math.Clamp(stored, MinMetric, MaxMetric);
        v = _metricSnap != null
            ? _metricSnap(v)
            : Math.Round(v / MetricStep, MidpointRounding.AwayFromZero) * MetricStep;
        // Clamping again matters because snapping can overshoot. With range 0–9 and step 2, 9
        // gives 4.5 steps, rounds to 5, and becomes 10, which clamps back to 9.
        return Tidy(Math.Clamp(v, MinMetric, MaxMetric));
    }

    /// <summary>
    /// Nine decimals removes float noise such as 0.30000000000000004 left by step arithmetic.
    /// </summary>
    private static double Tidy(double v)
    {
        return Math.Round(v, 9);
    }

}

public static class UnitsRule
{
    public const string PrefKey = "ui_units";
    public const string Auto = "auto";
    public const string MetricKey = "metric";
    public const string ImperialKey = "imperial";

    public const double MetersPerMile = 1609.344;
    public const double MetersPerFoot = 0.3048;
    public const double KgPerPound = 0.45359237;
    public const double M2PerAcre = 4046.8564224;
    public const double M2PerSqMile = 2.589988110336e6;
    public const double M2PerSqFoot = 0.09290304;
    public const double PsiPerBar = 14.503773773022;
    public const double KmhPerMph = 1.609344;

    public static readonly IReadOnlyList<string> Choices = [Auto, MetricKey, ImperialKey];
    /// <summary>
    /// Matched case-sensitively against the uppercase codes that RegionOf returns.
    /// </summary>
    public static readonly IReadOnlyList<string> ImperialRegions = ["US", "LR", "MM"];

    /// <summary>
    /// Returns "metric" only for an app that launched before with no saved preference. A first
    /// launch gets null.
    /// </summary>
    public static string? FirstRun(bool launchedBefore, string? unitsPref)
    {
        return launchedBefore && string.IsNullOrWhiteSpace(unitsPref) ? MetricKey : null;
    }

    public static string ChoiceKey(string? pref)
    {
        // " Imperial " becomes "imperial". Null, blank or unknown values become "auto".
        var p = (pref ?? "").Trim().ToLowerInvariant();
        return p is MetricKey or ImperialKey ? p : Auto;
    }

    /// <summary>
    /// An explicit choice wins. Otherwise the region alone decides, and an unknown region gives
    /// metric.
    /// </summary>
    public static UnitSystem Pick(string? pref, string? lang, string? region)
    {
        var choice = ChoiceKey(pref);
        if (choice == MetricKey)
        {
            return UnitSystem.Metric;
        }
        if (choice == ImperialKey)
        {
            return UnitSystem.Imperial;
        }
        var r = RegionOf(region);
        return r.Length > 0 && ImperialRegions.Contains(r) ? UnitSystem.Imperial : UnitSystem.Metric;
    }

    /// <summary>
    /// "en_US" becomes "en-US" and returns "US", and "en-us" also returns "US". A bare "US" is
    /// kept, but a bare "us" returns "" because it must already be uppercase. "zh-Hant" returns ""
    /// because "HANT" is not two letters.
    /// </summary>
    public static string RegionOf(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }
        var t = s.Trim().Replace('_', '-');
        var dash = t.LastIndexOf('-');
        var r = dash >= 0
            ? t[(dash + 1)..]
            : t.Length == 2 && char.IsUpper(t[0]) && char.IsUpper(t[1]) ? t : "";
        r = r.ToUpperInvariant();
        return r.Length == 2 && char.IsLetter(r[0]) && char.IsLetter(r[1]) ? r : "";
    }

    public static (double Value, string UnitKey) Distance(double meters, UnitSystem u)
    {
        if (u == UnitSystem.Imperial)
        {
            var mi = meters / MetersPerMile;
            // Below 0.1 mile, about 160.9 m, the value is shown in feet, so 100 m shows as 328.08
            // ft. Metric switches from metres to kilometres at 1000 m.
            return Math.Abs(mi) < 0.1 ? (meters / MetersPerFoot, "unit.ft") : (mi, "unit.mi");
        }
        return Math.Abs(meters) < 1000 ? (meters, "unit.m") : (meters / 1000.0, "unit.km");
    }

    /// <summary>
    /// The input is in kilometres, and the result never drops to feet or metres.
    /// </summary>
    public static (double Value, string UnitKey) DistanceLong(double km, UnitSystem u)
    {
        return u == UnitSystem.Imperial ? (km * 1000 / MetersPerMile, "unit.mi") : (km, "unit.km");
    }

    public static (double Value, string UnitKey) Speed(double kmh, UnitSystem u)
    {
        return u == UnitSystem.Imperial ? (kmh / KmhPerMph, "unit.mph") : (kmh, "unit.kmh");
    }

    public static (double Value, string UnitKey) Temp(double celsius, UnitSystem u)
    {
        return u == UnitSystem.Imperial ? (celsius * 9 / 5 + 32, "unit.f") : (celsius, "unit.c");
    }

    public static (double Value, string UnitKey) Weight(double kg, UnitSystem u)
    {
        return u == UnitSystem.Imperial ? (kg / KgPerPound, "unit.lb") : (kg, "unit.kg");
    }

    public static (double Value, string UnitKey) Area(double m2, UnitSystem u)
    {
        // Imperial uses square feet below a tenth of an acre (about 404.7 m²), acres below one
        // square mile, and square miles above that. Metric uses m² below 1 ha, hectares below 1
        // km², and km² above that.
        var a = Math.Abs(m2);
        if (u == UnitSystem.Imperial)
        {
            return a < M2PerAcre / 10 ? (m2 / M2PerSqFoot, "unit.ft2")
                : a < M2PerSqMile ? (m2 / M2PerAcre, "unit.acre")
                : (m2 / M2PerSqMile, "unit.mi2");
        }
        return a < 10_000 ? (m2, "unit.m2") : a < 1_000_000 ? (m2 / 10_000, "unit.ha") : (m2 / 1_000_000, "unit.km2");
    }

    public static (double Value, string UnitKey) Pressure(double bar, UnitSystem u)
    {
        return u == UnitSystem.Imperial ? (bar * PsiPerBar, "unit.psi") : (bar, "unit.bar");
    }

    /// <summary>
    /// An unrecognised kind falls back to "unit.bar".
    /// </summary>
    public static string InputUnitKey(UnitKind k, UnitSystem u)
    {
        return k switch
        {
            UnitKind.Distance => u == UnitSystem.Imperial ? "unit.mi" : "unit.km",
            UnitKind.Speed => u == UnitSystem.Imperial ? "unit.mph" : "unit.kmh",
            UnitKind.Temp => u == UnitSystem.Imperial ? "unit.f" : "unit.c",
            UnitKind.Weight => u == UnitSystem.Imperial ? "unit.lb" : "unit.kg",
            UnitKind.Area => u == UnitSystem.Imperial ? "unit.acre" : "unit.ha",
            UnitKind.Pressure => u == UnitSystem.Imperial ? "unit.psi" : "unit.bar",
            UnitKind.Length => u == UnitSystem.Imperial ? "unit.ft" : "unit.m",
            _ => "unit.bar",
        };
    }

    /// <summary>
    /// Distance is taken in kilometres and Length in metres. Area is held in m², so even in metric
    /// mode it is shown in hectares. FromUser applies the exact inverse formulas.
    /// </summary>
    public static double ToUser(UnitKind k, double metric, UnitSystem u)
    {
        if (u == UnitSystem.Metric)
        {
            return k == UnitKind.Area ? metric / 10_000 : metric;
        }
        return k switch
        {
            UnitKind.Distance => metric * 1000 / MetersPerMile,
            UnitKind.Speed => metric / KmhPerMph,
            UnitKind.Temp => metric * 9 / 5 + 32,
            UnitKind.Weight => metric / KgPerPound,
            UnitKind.Area => metric / M2PerAcre,
            UnitKind.Pressure => metric * PsiPerBar,
            UnitKind.Length => metric / MetersPerFoot,
            _ => metric,
        };
    }

    public static double FromUser(UnitKind k, double user, UnitSystem u)
    {
        if (u == UnitSystem.Metric)
        {
            return k == UnitKind.Area ? user * 10_000 : user;
        }
        return k switch
        {
            UnitKind.Distance => user * MetersPerMile / 1000,
            UnitKind.Speed => user * KmhPerMph,
            UnitKind.Temp => (user - 32) * 5 / 9,
            UnitKind.Weight => user * KgPerPound,
            UnitKind.Area => user * M2PerAcre,
            UnitKind.Pressure => user / PsiPerBar,
            UnitKind.Length => user * MetersPerFoot,
            _ => user,
        };
    }

    /// <summary>
    /// Worked case: 10 km in imperial shows as 6.2 mi. Stepping up gives 6.7 mi, which is 10.78 km.
    /// In metric, 10 km steps to 10.5. The shown value is rounded before stepping so that it lands
    /// on tenths, and it never goes below 0.
    /// </summary>
    public static double PulseStepKm(double storedKm, int dir, UnitSystem u)
    {
        var shown = Round(Round(ToUser(UnitKind.Distance, storedKm, u), 1) + (dir < 0 ? -0.5 : 0.5), 1);
        if (shown < 0)
        {
            shown = 0;
        }
        return FromUser(UnitKind.Distance, shown, u);
    }

    /// <summary>
    /// Digits are clamped to 0–6, midpoints round away from zero, and non-finite values pass
    /// through.
    /// </summary>
    public static double Round(double v, int digits)
    {
        if (!double.IsFinite(v))
        {
            return v;
        }
        var d = Math.Clamp(digits, 0, 6);
        return Math.Round(v, d, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Values under 10 in magnitude get one decimal. All others get none.
    /// </summary>
    public static int DigitsFor(double v)
    {
        return Math.Abs(v) < 10 ? 1 : 0;
    }

    /// <summary>
    /// Gives the value a typed input will display once it has been stored and read back.
    /// </summary>
    public static double RoundTrip(UnitKind k, double userInput, UnitSystem u, int digits)
    {
        return Round(ToUser(k, FromUser(k, userInput, u), u), digits);
    }

    /// <summary>
    /// Starting digits: weight uses 0, acres use 2 below 10 and 1 above, and everything else uses
    /// DigitsFor.
    /// </summary>
    public static (double Value, string UnitKey) SettingImperial(UnitKind k, double metric, double stepMetric = 0, int minDigits = 0)
    {
        var (raw, unitKey) = SettingRaw(k, metric);
        var digits = k == UnitKind.Weight ? 0
            : unitKey == "unit.acre" ? Math.Abs(raw) < 10 ? 2 : 1
            : DigitsFor(raw);
        if (stepMetric > 0 && k != UnitKind.Weight)
        {
            // If the next step keeps the same unit, decimals are added, up to 2, until one step
            // changes the value by a whole last digit. Example: 0.5 km with a 0.1 step is 0.311 mi
            // and the next is 0.373 mi. Their difference of 0.062 needs 2 digits, giving 0.31.
            var (asNext, nextKey) = SettingRaw(k, metric + stepMetric);
            if (nextKey == unitKey)
            {
                while (digits < 2 && Math.Abs(asNext - raw) < Math.Pow(10, -digits) * 0.999)
                {
                    digits++;
                }
            }
        }
        // minDigits, clamped to 0–2, acts only as a floor.
        digits = Math.Max(digits, Math.Clamp(minDigits, 0, 2));
        return (Round(raw, digits), unitKey);
    }

    /// <summary>
    /// Distance arrives in kilometres and is passed on as metres, so short values come out in feet.
    /// Area picks ft², acres or mi². Other kinds use their input unit.
    /// </summary>
    private static (double Value, string UnitKey) SettingRaw(UnitKind k, double metric)
    {
        return k switch
        {
            UnitKind.Distance => Distance(metric * 1000, UnitSystem.Imperial),
            UnitKind.Area => Area(metric, UnitSystem.Imperial),
            _ => (ToUser(k, metric, UnitSystem.Imperial), InputUnitKey(k, UnitSystem.Imperial)),
        };
    }

    /// <summary>
    /// In metric mode the bounds are converted without rounding. In imperial mode the minimum is
    /// rounded up and the maximum down, so both stay inside the metric range. For example, 1–5 bar
    /// with 0 digits becomes 15–72 psi.
    /// </summary>
    public static (double Min, double Max) RangeUser(UnitKind k, double minMetric, double maxMetric, UnitSystem u, int digits)
    {
        if (u == UnitSystem.Metric)
        {
            return (ToUser(k, minMetric, u), ToUser(k, maxMetric, u));
        }
        var d = Math.Clamp(digits, 0, 6);
        var step = Math.Pow(10, d);
        var lo = Math.Ceiling(ToUser(k, minMetric, u) * step - 1e-9) / step;
        var hi = Math.Floor(ToUser(k, maxMetric, u) * step + 1e-9) / step;
        return (lo, hi);
    }

}
