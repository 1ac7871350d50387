namespace EucAppProject.Mobile.Services;

/// <summary>
/// Оптимизация батареи телефона: исключение приложения из неё и автозапуск у производителя.
/// Устройство — без таких настроек регистрируется <see cref="BatteryOptimizationNoop"/>.
/// </summary>
public interface IBatteryOptimization
{
    bool IsSupported { get; }
    bool IsIgnoringBatteryOptimizations();
    void RequestIgnore();
    void OpenBatterySettings();
    string VendorName { get; }
    bool HasVendorAutostart { get; }
    void OpenVendorAutostartSettings();
}
