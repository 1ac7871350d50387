namespace EucAppProject.Mobile.Services;

/// <summary>Откуда взято число банок батареи.</summary>
public enum CellsSource { None, Manual, Wheel, Bms, BleName, Legacy }

/// <summary>Плитки и графики экрана колеса.</summary>
public enum WheelWidgetKind
{
    GaugeCluster, Pwm, Speed, Voltage, CellVolts, BatteryPercent, BatteryCurrent, PhaseCurrent, Temperature,
    BatteryTemp, Power, OdoTotal, TripDistance, MaxSpeed, MaxPwm, MaxTemp, MaxBatteryCurrent, MaxPhaseCurrent,
    MaxPower, MinVoltage, WattHours, WhPerKm, RangeLeft, AvgMovingSpeed, MovingTime, TotalTime, PedalMode,
    PwmBeep, BrakePercent, ExtremeFlag, FramesPerSec, LinkState, PackVoltage, TemperatureFet, TemperatureWheel,
}

/// <summary>Откуда берётся значение плитки.</summary>
public enum WidgetSource { FromWheel, Computed, Phone, Stub }

/// <summary>Голосовые оповещения колеса.</summary>
public enum WheelAlertKind { Speed, PwmWarn, PwmCritical, TempWarn, TempCritical, CellLow, CellCritical, VoltageSag }

/// <summary>Подробность журнала колеса.</summary>
public enum WheelLogLevel { Off, Brief, Full }

/// <summary>Итог записи параметра в колесо.</summary>
public enum WheelWriteStatus
{
    Ok, Sent, Confirmed, Unchanged, Saved, NoEcho, Mismatch, SentButWrongEcho, IgnoredByWheel,
    NotAllowed, OutOfRange, ReadOnly, SendFailed,
}

/// <summary>Вспышка экрана после записи (для синхронизации видео).</summary>
public enum WheelFlash { None, Sent, Ok, Bad }

/// <summary>Прошивка стокового Begode по баннеру.</summary>
public enum BegodeFirmware { Unknown, Gotway, ExtremeBull, Freestyl3r, Smirnov }

/// <summary>Раскладка кадров InMotion V2 по модели.</summary>
public enum InMotionV2Layout { Unknown, V11Old, V11New, V12, V14 }

/// <summary>Состояние карточки подключения.</summary>
public enum ConnectKind { Off, Unsupported, NoWheels, Waiting, Connecting, Online, Lost }

/// <summary>Что делает главная кнопка карточки подключения.</summary>
public enum ConnectAction { None, Search, StopSearch, ConnectLast, Cancel, Disconnect }

/// <summary>Состояние колеса в шапке вкладки «Колесо».</summary>
public enum TabWheelKind { Off, Waiting, Online }

/// <summary>Тон стрелки по ШИМ.</summary>
public enum PwmTone { Calm, Warn, Hot }

/// <summary>Как начать поездку при подключении.</summary>
public enum TripStart { Ask, ContinueSilent, NewSilent }

/// <summary>Что делать с открытой поездкой после возврата связи.</summary>
public enum TripResume { Same, KeepOld, Redecide }

/// <summary>Окно графика параметров.</summary>
public enum ParamChartWindow { Min10, Hour1, Today, Days7, All }

/// <summary>Вид графика.</summary>
public enum ParamChartStyle { Area, Line, Bars }

/// <summary>Цветовой слот следа: 0 — акцент, дальше по порядку.</summary>
public enum ParamTrackSlot { Accent, Amber, Violet, Sky }

/// <summary>Тон серии графика.</summary>
public enum ParamSeriesTone { Accent, Warn, Hot, Calm }

/// <summary>Состояние кнопки набора M_n.</summary>
public enum PresetBtnKind { Empty, Stored, Offline, Active, Pending, Writing }

/// <summary>Что делать странице после касания кнопки набора.</summary>
public enum PresetTap { None, OpenSheet }

/// <summary>Цвет тоста набора.</summary>
public enum PresetToastTone { Gray, Green, Amber, Blue }

/// <summary>Формат наложения телеметрии на видео.</summary>
public enum OverlayFormat { Csv, Gpx, Srt, Ass }

/// <summary>Уровень здоровья узла.</summary>
public enum HealthLevel { None, Ok, Warn, Bad }

/// <summary>Узел, чьё здоровье оценивается.</summary>
public enum HealthKind { Battery, Tire, Heat }

/// <summary>Последний итог отправки навыка в таблицы.</summary>
public enum SkillStatus { None, Ok, Pending, Left, NotNeeded, NeedSignIn, Offline, Refused, LeaveFailed }

/// <summary>Что делать дозору переподключения на этом шаге.</summary>
public enum ReconnectAction { Idle, Sleep, Listen, Connect }
