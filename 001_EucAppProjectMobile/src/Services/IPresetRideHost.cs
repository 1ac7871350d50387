namespace EucAppProject.Mobile.Services;

/// <summary>Что модуль наборов M_n берёт у сессии колеса: адрес, связь, запись параметра и журнал.</summary>
public interface IPresetRideHost
{
    /// <summary>Колесо, чьи наборы на кнопках (подключённое, желанное или последнее).</summary>
    string? ButtonsWheel { get; }
    string? ButtonsWheelTitle { get; }
    /// <summary>Адрес колеса с живой телеметрией, иначе null.</summary>
    string? LiveWheel { get; }
    IWheelAdapter? Adapter { get; }
    double SpeedKmh { get; }
    bool CanWrite(out string why);
    Task<WheelWriteResult> WriteAsync(WheelParam p, int value);
    void Log(string line);
}
