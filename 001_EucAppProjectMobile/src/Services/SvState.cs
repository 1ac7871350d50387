namespace EucAppProject.Mobile.Services;

/// <summary>
/// Память модели и живые значения колеса, общие для всех адаптеров: адаптер пишет сюда
/// разобранные кадры, экран, журнал и оповещения читают.
/// </summary>
public sealed class SvState
{
    // ---- живые значения ----
    public bool HasLive { get; set; }
    public DateTime LiveUtc { get; set; }
    public double VoltageV { get; set; }
    public double SpeedKmh { get; set; }
    public double PwmPercent { get; set; }
    public double PhaseA { get; set; }
    public double TempC { get; set; }
    /// <summary>Ток батареи как его дал адаптер, без знака из профиля.</summary>
    public double BatteryARaw { get; private set; }
    /// <summary>Ток батареи со знаком из профиля (CurrentSign).</summary>
    public double BatteryA { get => BatteryARaw * CurrentSign; set => BatteryARaw = value; }
    public double PowerW => VoltageV * BatteryA;
    /// <summary>Байт 7 живого кадра SV168, смысл не разобран; бит 0 отличает SV168.</summary>
    public int LiveUnknown7 { get; set; }
    public double PitchDeg { get; set; }
    public bool Charging { get; set; }
    public double GpsKmh { get; set; }

    // ---- пробег ----
    public bool HasOdometer { get; set; }
    public long TotalMeters { get; set; }
    /// <summary>Одометр в начале сессии; −1 — ещё не видели.</summary>
    public long StartMeters { get; set; } = -1;
    public long TripMeters => HasOdometer && StartMeters >= 0 ? Math.Max(0, TotalMeters - StartMeters) : 0;

    // ---- батарея ----
    /// <summary>Процент, что прислало само колесо; −1 — колесо процента не шлёт.</summary>
    public double BatteryPercentFromWheel { get; set; } = -1;
    /// <summary>Напряжение в покое, что насчитала сессия; 0 — нет.</summary>
    public double RestingVolts { get; set; }
    public bool HasBatteryTemp { get; set; }
    public double BatteryTempC { get; set; }
    public double BatteryTempMinC { get; set; }
    public double BatteryTempMaxC { get; set; }
    public BmsPackState[] BmsPacks { get; } = { new BmsPackState(1), new BmsPackState(2) };

    // ---- банки ----
    public int CellsManual { get; set; }
    public int CellsByName { get; set; }
    public int CellsLegacy { get; set; }
    /// <summary>Банки, что сообщило колесо (модель или BMS); 0 — не сообщило.</summary>
    public int CellsOverride { get; set; }
    public CellsSource CellsOverrideSource { get; set; } = CellsSource.Wheel;
    public int Cells => WheelCells.Resolve(CellsManual, CellsOverride, CellsOverrideSource, CellsByName, CellsLegacy).Cells;
    public CellsSource CellsSourceNow => WheelCells.Resolve(CellsManual, CellsOverride, CellsOverrideSource, CellsByName, CellsLegacy).Source;
    /// <summary>Банки для расчётов на банку; 0 — неизвестно.</summary>
    public int CalcCells => Cells;
    /// <summary>
    /// Напряжение приходит в масштабе, который зависит от числа банок (Begode): его пересчитывают
    /// по ScaleCells.
    /// </summary>
    public bool ScaledVolts { get; set; }
    /// <summary>Банки, под которые пересчитано напряжение; 0 — без пересчёта.</summary>
    public int ScaleCells => ScaledVolts ? Cells : 0;
    /// <summary>Растёт при каждой смене масштаба напряжения.</summary>
    public int ScaleEpoch { get; set; }
    /// <summary>Напряжение пакета настоящее: без масштаба или масштаб известен.</summary>
    public bool PackVoltsKnown => HasLive && (!ScaledVolts || ScaleCells > 0);
    public double CellVolts => CalcCells > 0 && VoltageV > 0 ? VoltageV / CalcCells : 0;
    public double CellVoltsResting => CalcCells > 0 && RestingVolts > 0 ? RestingVolts / CalcCells : 0;
    public bool BatteryKnown => BatteryPercentFromWheel >= 0 || (PackVoltsKnown && CalcCells > 0);
    public double BatteryPercent => BatteryPercentFromWheel >= 0 ? BatteryPercentFromWheel
        : CalcCells > 0 ? BatteryCurve.Percent(RestingVolts > 0 ? RestingVolts : VoltageV, CalcCells) : 0;

    // ---- знак тока ----
    public int CurrentSign { get; set; } = 1;

    // ---- модель и настройки ----
    public string ModelName { get; set; } = "";
    public string FirmwareText { get; set; } = "";
    public bool HasSettings { get; set; }
    /// <summary>Кадр настроек SV168, 16 байт.</summary>
    public byte[] Settings { get; set; } = new byte[16];
    public bool HasModes { get; set; }
    /// <summary>Кадр режимов SV168, 16 байт.</summary>
    public byte[] Modes { get; set; } = new byte[16];
    public int ExtremeFlag => HasSettings ? Settings[0] : 0;
    public int BrakePercent => HasSettings ? Settings[1] : 0;
    /// <summary>Тормозной ток при текущем проценте: процент от 60 А.</summary>
    public double BrakeCurrentA => BrakePercent * 0.6;
    public int PedalMode => HasModes ? Modes[4] : 0;
    public int PwmBeepPercent => HasModes ? Modes[1] : 0;
    public double TiltbackKmh { get; set; }
    public double AlarmKmh { get; set; }
    public int SleepSeconds { get; set; }

    /// <summary>
    /// Забывает всё про колесо; контекст банок, знак тока и масштаб напряжения остаются: их
    /// ставит сессия, а не кадры.
    /// </summary>
    public void Reset()
    {
        HasLive = false; LiveUtc = default; VoltageV = SpeedKmh = PwmPercent = PhaseA = TempC = 0;
        BatteryARaw = 0; LiveUnknown7 = 0; PitchDeg = 0; Charging = false; GpsKmh = 0;
        HasOdometer = false; TotalMeters = 0; StartMeters = -1;
        BatteryPercentFromWheel = -1; RestingVolts = 0;
        HasBatteryTemp = false; BatteryTempC = BatteryTempMinC = BatteryTempMaxC = 0;
        foreach (var p in BmsPacks) p.Reset();
        CellsOverride = 0; CellsOverrideSource = CellsSource.Wheel;
        ModelName = ""; FirmwareText = "";
        HasSettings = false; Settings = new byte[16];
        HasModes = false; Modes = new byte[16];
        TiltbackKmh = AlarmKmh = SleepSeconds = 0;
    }
}
