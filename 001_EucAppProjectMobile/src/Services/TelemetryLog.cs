namespace EucAppProject.Mobile.Services;

/// <summary>
/// Журнал поездки, прочитанный из файла колеса (<see cref="OverlayExport.Read"/>):
/// живые снимки, метки, точки «ШИМ у предела» и секунды датчиков телефона.
/// </summary>
public sealed class TelemetryLog
{
    public const string SyncMarkText = "СИНХРО-МЕТКА";

    public string Source { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public string DeviceName { get; set; } = "";
    public string DeviceAddress { get; set; } = "";
    /// <summary>Журнал хранит сырые кадры, снимки получены их разбором.</summary>
    public bool FromRawFrames { get; set; }
    /// <summary>Хоть один снимок без настоящего напряжения пакета.</summary>
    public bool VoltsUnknown { get; set; }
    /// <summary>В заголовке столбцов есть строка «ШИМ у предела»: отсутствие таких строк что-то значит.</summary>
    public bool PwmNearKnown { get; set; }
    public List<TelemetrySample> Samples { get; } = new();
    public List<(long Ms, string Text)> Marks { get; } = new();
    public List<long> PwmNear { get; } = new();
    public List<ImuSample> Imu { get; } = new();

    /// <summary>От первого снимка до последнего, мс.</summary>
    public long DurationMs => Samples.Count < 2 ? 0 : Samples[^1].Ms - Samples[0].Ms;

    /// <summary>Время первой синхро-метки (вспышка для видео) или null.</summary>
    public long? SyncMarkMs
    {
        get
        {
            foreach (var (ms, text) in Marks)
                if (text.StartsWith(SyncMarkText, StringComparison.Ordinal)) return ms;
            return null;
        }
    }
}

/// <summary>Один живой снимок журнала; Ms — от начала записи.</summary>
public sealed class TelemetrySample
{
    public long Ms { get; set; }
    public double VoltageV { get; set; }
    public double SpeedKmh { get; set; }
    public double PwmPercent { get; set; }
    public double BatteryA { get; set; }
    public double PhaseA { get; set; }
    public double TempC { get; set; }
    public long TotalMeters { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public double? GpsKmh { get; set; }
    public double PowerW => VoltageV * BatteryA;
}
