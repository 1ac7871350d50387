namespace EucAppProject.Shared
{
    /// <summary>
    /// Точка траектории дрэг-отсчёта: TowSec — время iTOW, T — время часов телефона для того же
    /// события, Fix — измерения, Epoch — эпоха часов. Точки разных эпох сравнивать нельзя.
    /// </summary>
    public readonly record struct DragyPoint(double TowSec, double T, DragyFix Fix, int Epoch = 0);
}
