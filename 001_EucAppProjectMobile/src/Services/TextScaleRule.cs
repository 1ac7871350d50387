namespace EucAppProject.Mobile.Services;

/// <summary>
/// 'Масштаб текста': числа, пределы и тексты, отдельно от окна MAUI, чтобы их можно было
/// проверять.
/// </summary>
public static class TextScaleRule
{
    // ─── числа ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Границы и шаг 'Масштаба текста'.
    /// </summary>
    public const double Min = 0.8, Max = 1.6, Step = 0.05;

    /// <summary>Разница меньше этой считается той же самой.</summary>
    public const double Same = 0.001;

    /// <summary>
    /// Потолок итогового масштаба, когда шкала телефона сама не крупнее.
    /// </summary>
    public const double MaxEffective = 2.0;

    /// <summary>True, когда выбранный масштаб упирается в потолок итога.</summary>
    public static bool AtCap(double systemFontScale, double appScale) =>
        Phone(systemFontScale) * Clamp(appScale) > Math.Max(Phone(systemFontScale), MaxEffective) + Same;

    /// <summary>
    /// Сжать в допуск; NaN даёт 1.
    /// </summary>
    public static double Clamp(double v)
    {
        // Values below Min and above Max clamp to the bounds; NaN goes to 1 since it fails both
        // comparisons.
        if (double.IsNaN(v)) return 1;
        if (v < Min) return Min;
        if (v > Max) return Max;
        return v;
    }

    /// <summary>
    /// К делениям <see cref="Step"/>.
    /// </summary>
    public static double Snap(double v) => Clamp(Math.Round(Clamp(v) / Step, MidpointRounding.AwayFromZero) * Step);

    /// <summary>
    /// Шкала шрифта телефона; NaN, ноль, отрицательное и больше четырёх считаются за 1.
    /// </summary>
    public static double Phone(double fontScale) =>
        double.IsNaN(fontScale) || fontScale <= 0 || fontScale > 4 ? 1 : fontScale;

    /// <summary>
    /// Множитель ресурсов: шкала приложения, когда окно само не масштабирует, иначе 1.
    /// </summary>
    /// <param name="windowScales">
    /// True, когда окно масштабирует само.
    /// </param>
    public static double ResourceFactor(bool windowScales, double appScale) =>
        windowScales ? 1 : Clamp(appScale);

    /// <summary>
    /// 'Применить' нужно, только когда окно масштабирует и итог заметно меняется.
    /// </summary>
    public static bool NeedsApply(bool windowScales, double systemFontScale, double applied, double chosen)
        => windowScales && Math.Abs(Effective(systemFontScale, applied) - Effective(systemFontScale, chosen)) > Same;

    /// <summary>Итоговый размер образца шрифта.</summary>
    public static double SampleSize(double baseSize, double systemFontScale, double chosen) => baseSize *
        Effective(systemFontScale, chosen);

    /// <summary>Целые проценты для подписи и лога.</summary>
    public static int Percent(double v) => (int)Math.Round(Clamp(v) * 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Always formatted with the ru-RU culture, so the decimal separator is a comma: ×1,25.
    /// </summary>
    private static string X(double v) => "×" + v.ToString("0.00", Lc);
    private static System.Globalization.CultureInfo Lc => System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Итоговый масштаб: произведение шкалы телефона и шкалы приложения, не выше большего из
    /// шкалы телефона и <see cref="MaxEffective"/>.</summary>
    public static double Effective(double systemFontScale, double appScale) =>
        Math.Min(Phone(systemFontScale) * Clamp(appScale), Math.Max(Phone(systemFontScale), MaxEffective));

    /// <summary>
    /// Строка 'Текущий масштаб' под слайдером.
    /// </summary>
    public static string Info(double systemFontScale, double chosen)
    {
        // The phone scale is sanitised once and reused below, so Effective and AtCap see the same
        // value.
        double p = Phone(systemFontScale);
        // A phone scale within 0.02 of 1 is described as normal rather than as a tiny change.
        string phone = Math.Abs(p - 1) <= 0.02 ? L.T("tscale.phone.normal")
            : p > 1 ? L.F("tscale.phone.bigger", X(p))
            : L.F("tscale.phone.smaller", X(p));
        // Example: phone 1.3 and app 1.6 give 2.08, capped to 2.0, so the capped note is appended.
        return L.F("tscale.info.total", phone, X(Effective(p, chosen))) + (AtCap(p, chosen) ? L.T("tscale.info.capped") : "");
    }

    /// <summary>'портретное окно — размер только у телефона'.</summary>
    public static string InfoDesktop => L.T("tscale.info.desktop");

    /// <summary>'телефон не отдал размер шрифта'.</summary>
    public static string InfoFailed => L.T("tscale.info.failed");

    /// <summary>Строка журнала о масштабе окна со счётом каждой шкалы.</summary>
    public static string LogWindow(double systemFontScale, double appScale, double windowFontScale,
        int widthDp) =>
        "масштаб текста: телефон " + X(Phone(systemFontScale)) + ", в приложении " + Percent(appScale) +
        " % → " + X(Effective(systemFontScale, appScale)) + "; окно " + X(Phone(windowFontScale)) +
        ", экран " + widthDp + " dp";

    /// <summary>Строка журнала о смене масштаба.</summary>
    public static string LogApply(double from, double to) =>
        "масштаб текста: " + Percent(from) + " % → " + Percent(to) + " % (применить — окно пересоздаётся)";
}
