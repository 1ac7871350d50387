namespace EucAppProject.Mobile.Services;

/// <summary>
/// Правила плана подключения: когда можно искать колёса, какие характеристики стандартные
/// (не колёсные), и разрешение разведке подключаться к любому устройству.
/// </summary>
public static class ConnectPlan
{
    /// <summary>
    /// Разведка (админские страницы BLE и теста телеметрии) подключается к любому устройству,
    /// а не только к узнанному колесу. Ставится на время одного подключения.
    /// </summary>
    public static volatile bool ExploreAnyDevice;

    /// <summary>Поиск нельзя, пока колесо на связи или идёт подключение: радио занято.</summary>
    public static bool CanScan(bool connected, bool busy, out string why)
    {
        if (connected) { why = L.T("connplan.scan.connected"); return false; }
        if (busy) { why = L.T("connplan.scan.busy"); return false; }
        why = "";
        return true;
    }

    /// <summary>
    /// Стандартная характеристика Bluetooth SIG (0x2Axx на базовом UUID: имя, батарея, версия
    /// прошивки): её байты — не кадры колеса.
    /// </summary>
    public static bool IsStandardChar(string? uuid)
    {
        var u = (uuid ?? "").Trim().ToLowerInvariant();
        if (u.Length == 4) return u.StartsWith("2a", StringComparison.Ordinal);
        return u.Length == 36 && u.StartsWith("00002a", StringComparison.Ordinal)
            && u.EndsWith("-0000-1000-8000-00805f9b34fb", StringComparison.Ordinal);
    }
}
