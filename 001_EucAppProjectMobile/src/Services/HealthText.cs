namespace EucAppProject.Mobile.Services;

/// <summary>
/// Слова и общая арифметика здоровья колеса (батарея, шина, нагрев): имена узлов, короткие
/// вердикты, медианы и обратная функция нормального распределения.
/// </summary>
public static class HealthText
{
    public static string Name(HealthKind k) => k switch
    {
        HealthKind.Battery => L.T("ghealth.name.battery"),
        HealthKind.Tire => L.T("ghealth.name.tire"),
        _ => L.T("ghealth.name.heat"),
    };

    /// <summary>Заголовок экрана узла.</summary>
    public static string Caption(HealthKind k) => k switch
    {
        HealthKind.Battery => L.T("ghealth.caption.battery"),
        HealthKind.Tire => L.T("ghealth.caption.tire"),
        _ => L.T("ghealth.caption.heat"),
    };

    public static string Short(HealthLevel l) => l switch
    {
        HealthLevel.Bad => L.T("ghealth.short.bad"),
        HealthLevel.Warn => L.T("ghealth.short.warn"),
        HealthLevel.Ok => L.T("ghealth.short.ok"),
        _ => L.T("ghealth.short.none"),
    };

    /// <summary>Поездки записаны старой версией и для нормы не годятся.</summary>
    public static string StaleWhy => L.T("ghealth.reason.stale");

    /// <summary>« Нужно ещё N …» к причине без вердикта; пусто, если сколько — неизвестно.</summary>
    public static string NeedTail(int needMore, string what)
        => needMore > 0 ? L.F("ghealth.need.tail", needMore, what) : "";

    /// <summary>Число с одной цифрой после запятой, без лишнего нуля: 3 → «3», 2,45 → «2,5».</summary>
    public static string Fmt(double v) => v.ToString("0.#", L.NumCulture);

    /// <summary>Медиана; у чётного числа — среднее двух средних; пусто — NaN.</summary>
    public static double Median(IEnumerable<double> xs) => EucAppProject.Shared.DragMath.Median(xs);

    /// <summary>Медиана известных значений; ни одного — null.</summary>
    public static double? MedianOrNull(IEnumerable<double?> xs)
    {
        var m = Median(xs.Where(x => x.HasValue).Select(x => x!.Value));
        return double.IsNaN(m) ? null : m;
    }

    /// <summary>Квантиль стандартного нормального распределения (приближение Акклема, точность ~1e-9).</summary>
    public static double NormInv(double p)
    {
        if (p <= 0) return double.NegativeInfinity;
        if (p >= 1) return double.PositiveInfinity;
        double[] a = { -3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02, 1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00 };
        double[] b = { -5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02, 6.680131188771972e+01, -1.328068155288572e+01 };
        double[] c = { -7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00, -2.549732539343734e+00, 4.374664141464968e+00, 2.938163982698783e+00 };
        double[] d = { 7.784695709041462e-03, 3.224671290700398e-01, 2.445134137142996e+00, 3.754408661907416e+00 };
        const double lo = 0.02425, hi = 1 - lo;
        if (p < lo)
        {
            double q = Math.Sqrt(-2 * Math.Log(p));
            return (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
        }
        if (p > hi)
        {
            double q = Math.Sqrt(-2 * Math.Log(1 - p));
            return -(((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
        }
        double r = p - 0.5, t = r * r;
        return (((((a[0] * t + a[1]) * t + a[2]) * t + a[3]) * t + a[4]) * t + a[5]) * r / (((((b[0] * t + b[1]) * t + b[2]) * t + b[3]) * t + b[4]) * t + 1);
    }
}
