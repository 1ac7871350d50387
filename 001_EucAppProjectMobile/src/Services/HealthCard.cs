namespace EucAppProject.Mobile.Services;

/// <summary>
/// Карточка здоровья узла колеса (батарея, шина, нагрев): вердикт, слова к нему и точки графика.
/// </summary>
public sealed class HealthCard
{
    public HealthKind Kind { get; init; }
    public HealthLevel Level { get; init; }
    public string Title { get; init; } = "";
    /// <summary>Одна строка с цифрой под вердиктом.</summary>
    public string Detail { get; init; } = "";
    /// <summary>Короткая строка для списка гаража.</summary>
    public string Sub { get; init; } = "";
    /// <summary>Строка тревоги на карточке колеса.</summary>
    public string Banner { get; init; } = "";
    public string Why { get; init; } = "";
    public string Advice { get; init; } = "";
    /// <summary>Чего не хватает до вердикта (поездок, секунд); пусто — хватает.</summary>
    public string Need { get; init; } = "";
    public string AxisTitle { get; init; } = "";
    /// <summary>Единица значений графика: «%», « °C», « мОм».</summary>
    public string Unit { get; init; } = "";
    /// <summary>Точки графика по поездкам: время и значение.</summary>
    public IReadOnlyList<(DateTime Utc, double Value)> Points { get; init; } = Array.Empty<(DateTime, double)>();
    /// <summary>Полоса нормы на графике; null — нормы ещё нет.</summary>
    public double? NormLo { get; init; }
    public double? NormHi { get; init; }
}
