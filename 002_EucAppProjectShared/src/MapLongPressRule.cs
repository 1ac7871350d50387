namespace EucAppProject.Shared;

/// <summary>
/// Чистый порог для долгого нажатия на точку на карте: одно и то же
/// на WebView‑карте и на мобильной MapsUI.
/// </summary>
public static class MapLongPressRule
{
    /// <summary>Сколько держать палец, прежде чем точка считается удержанной.</summary>
    public const int HoldMs = 550;

    /// <summary>Допуск на дрожание пальца, пикселей карты.</summary>
    public const int SlopPx = 12;

    /// <summary>Долгое нажатие сработало: палец удержали, он почти не двигался.</summary>
    public static bool Fired(double dxPx, double dyPx, double heldMs)
        => heldMs >= HoldMs && Moved(dxPx, dyPx) <= SlopPx;

    /// <summary>Сдвинули сильнее допуска - дальше это уже карта, а не нажатие.</summary>
    public static bool Cancelled(double dxPx, double dyPx) => Moved(dxPx, dyPx) > SlopPx;

    /// <summary>Смещение пальца от точки нажатия, пикселей карты.</summary>
    public static double Moved(double dxPx, double dyPx) => Math.Sqrt(dxPx * dxPx + dyPx * dyPx);
}
