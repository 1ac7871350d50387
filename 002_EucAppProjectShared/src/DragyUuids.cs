namespace EucAppProject.Shared;

public static class DragyUuids
{
    /// <summary>
    /// All ids use the Bluetooth base UUID, so only the 16-bit part before "-0000" differs.
    /// </summary>
    public const string Service = "0000fd00-0000-1000-8000-00805f9b34fb";
    public const string Stream = "0000fd02-0000-1000-8000-00805f9b34fb";
    public const string Shake = "0000fd03-0000-1000-8000-00805f9b34fb";
    public const string Status = "0000fd04-0000-1000-8000-00805f9b34fb";
    /// <summary>
    /// This is the standard Client Characteristic Configuration descriptor. Writing it turns
    /// notifications or indications on or off for a characteristic.
    /// </summary>
    public const string Cccd = "00002902-0000-1000-8000-00805f9b34fb";
}

public enum DragWait
{
    /// Всё зелёное → едет отсчёт.
    None,
    NoWheel,
    /// Колесо ещё едет — ждём полной остановки.
    WheelMoving,
    /// GPS мёртвый/без карты.
    NoGps,
    /// Шумный GPS — разгоняться рано, ложный старт.
    GpsWeak,
    /// <summary>
    /// Members keep their implicit order, so the numbers shift if one is inserted.
    /// </summary>
    Standing,
    Baro,
    Held,
}

public enum LiveRole
{
    None,
    Fox,
    Hunter,
}

public enum DragGaugeState
{
    /// Точку ещё не показывали.
    NoData,
    Outside,
    Settling,
    Steady,
    Done,
    /// Замер выключен (страница ещё не слушает датчики).
    Off,
}

public enum DragKind
{
    /// ДО скорости (0–30). Стандарт сравнения.
    Speed,
    /// По метрам (0–¼ мили).
    Distance,
}

/// Фаза заезда. Числа в ABI — не менять порядок.
public enum DragPhase
{
    /// <summary>
    /// Each value's number is its position, so inserting or moving a member changes the numbers.
    /// </summary>
    NotReady,
    /// Готовы, ждём старта.
    Ready,
    Running,
    Braking,
    Done,
    Aborted,
}

public enum DragSignal
{
    None,
    NotReady,
    Ready,
    Started,
    Finished,
    Done,
    Aborted,
}

public static class DragIssueCodes
{
    public const string NotFinished = "not_finished";
    public const string OwnTarget = "own_target";
    public const string PhoneUnchecked = "phone_unchecked";
    /// В тренировочном режиме телефон не годится для рекорда.
    public const string PhoneTraining = "phone_training";
    public const string PhoneUnfit = "phone_unfit";
    /// Телефон этой марки/модели в чёрном списке.
    public const string PhoneBanned = "phone_banned";
    /// Годятся только разрешённые марки/модели телефонов.
    public const string PhoneNotAllowed = "phone_not_allowed";
    public const string NotStill = "not_still";
    public const string GpsRate = "gps_rate";
    public const string GpsWeak = "gps_weak";
    public const string Slope = "slope";
    public const string SlopeUnknown = "slope_unknown";
    public const string WheelLost = "wheel_lost";
    public const string WheelGps = "wheel_gps";
    public const string ChargeUnknown = "charge_unknown";
    public const string CalibOld = "calib_old";
    public const string CalibRange = "calib_range";
    public const string CalibDrift = "calib_drift";
    public const string WheelRate = "wheel_rate";
    public const string DragyDrift = "dragy_drift";
    /// Колесо ещё ни разу не калибровали.
    public const string CalibNone = "calib_none";
}
