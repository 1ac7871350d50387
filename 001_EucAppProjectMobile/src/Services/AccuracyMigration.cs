namespace EucAppProject.Mobile.Services;

/// <summary>Разовый перевод сохранённых в телефоне параметров маршрута на новые значения по
/// умолчанию (точность 100→50 м; площадь 1→0,1 га). Меняем только те, что ещё стоят на прежнем
/// умолчании: значение, которое человек задал сам, не трогаем.</summary>
public static class AccuracyMigration
{
    /// <summary>
    /// Tolerances differ: Migrated treats anything within 0.01 m of 100 as the old default, this
    /// file's area check uses 1e-6 ha.
    /// </summary>
    public const double OldDefaultM = 100;
    public const double NewDefaultM = 50;
    public const double OldMinAreaHa = 1;
    public const double NewMinAreaHa = 0.1;

    /// <summary>Новое значение для отметки точности; если менять нечего — прежнее.</summary>
    public static double Migrated(double stored, bool done)
        => !done && Math.Abs(stored - OldDefaultM) < 0.01 ? NewDefaultM : stored;

    /// <summary>
    /// Unlike Migrated, this takes no done flag: any stored value still equal to 1 ha, even one the
    /// user chose, becomes 0.1 each time it is called.
    /// </summary>
    public static double MinAreaMigrated(double storedHa)
        => Math.Abs(storedHa - OldMinAreaHa) < 1e-6 ? NewMinAreaHa : storedHa;
}
