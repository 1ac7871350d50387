/*
 * Holds, in one static table, every slider setting that the Settings UI edits. Each entry pairs a
 * name and a SettingSliders definition with a getter and a setter on a static settings class.
 * ToMetric hands this whole table to SettingSliders.NormalizeToMetric, so an entry added here is
 * included in that pass, and the returned total counts every entry, repeats included.
 */
namespace EucAppProject.Mobile.Services;

// Привязки SettingSliders ко всем категориям: UI читает/пишет через эти геттеры/сеттеры.
public static class SettingBindings
{
    /// <summary>Нормализовать все границы категорий в метрику. Возвращает (обновлено, всего).</summary>
    public static (int updated, int total) ToMetric() => SettingSliders.NormalizeToMetric(All);

    /// <summary>
    /// Entries are grouped by category, and names are not unique. GpsAlarmAcc appears three times
    /// with the same slider definition, bound in turn to RecordingSettings, NavigationSettings and
    /// LiveBroadcastSettings. A walk over the whole list therefore reads and writes all three
    /// stores. Code that stops at the first name match would reach only RecordingSettings. Each
    /// getter and setter lambda must point at the property its name describes, because nothing here
    /// checks that pairing.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<SettingSliders.Binding> All = new SettingSliders.Binding[]
    {
        // Запись трека
        new("RecMinStep",     SettingSliders.RecMinStep,     () => RecordingSettings.MinStepMeters,       v => RecordingSettings.MinStepMeters = v),
        new("RecMaxSpeed",    SettingSliders.RecMaxSpeed,    () => RecordingSettings.MaxSpeedKmh,         v => RecordingSettings.MaxSpeedKmh = v),
        new("RecMaxAcc",      SettingSliders.RecMaxAcc,      () => RecordingSettings.MaxAccuracyMeters,   v => RecordingSettings.MaxAccuracyMeters = v),
        new("RecWarmupAcc",   SettingSliders.RecWarmupAcc,   () => RecordingSettings.WarmupAccuracyMeters, v => RecordingSettings.WarmupAccuracyMeters = v),
        new("RecDash",        SettingSliders.RecDash,        () => RecordingSettings.DashThresholdMeters, v => RecordingSettings.DashThresholdMeters = v),

        // Плавающее окно GPS (запись, навигация и трансляция)
        new("GpsAlarmAcc",    SettingSliders.GpsAlarmAcc, () => RecordingSettings.GpsAlarmAccuracyM,     v => RecordingSettings.GpsAlarmAccuracyM = v),
        new("GpsAlarmAcc",    SettingSliders.GpsAlarmAcc, () => NavigationSettings.GpsAlarmAccuracyM,    v => NavigationSettings.GpsAlarmAccuracyM = v),
        new("GpsAlarmAcc",    SettingSliders.GpsAlarmAcc, () => LiveBroadcastSettings.GpsAlarmAccuracyM, v => LiveBroadcastSettings.GpsAlarmAccuracyM = v),

        // Захват
        new("CapMinStep",     SettingSliders.CapMinStep,     () => CaptureSettings.MinStepMeters,       v => CaptureSettings.MinStepMeters = v),
        new("CapMaxAcc",      SettingSliders.CapMaxAcc,      () => CaptureSettings.MaxAccuracyMeters,   v => CaptureSettings.MaxAccuracyMeters = v),
        new("CapMaxSpeed",    SettingSliders.CapMaxSpeed,    () => CaptureSettings.MaxSpeedKmh,         v => CaptureSettings.MaxSpeedKmh = v),
        new("CapClose",       SettingSliders.CapClose,       () => CaptureSettings.CloseMeters,         v => CaptureSettings.CloseMeters = v),
        new("CapTerrAway",    SettingSliders.CapTerrAway,    () => CaptureSettings.TerritoryAwayMeters, v => CaptureSettings.TerritoryAwayMeters = v),
        new("CapMinArea",     SettingSliders.CapMinArea,     () => CaptureSettings.MinAreaHectares,     v => CaptureSettings.MinAreaHectares = v),

        // Падение
        new("FallResume",     SettingSliders.FallResume,     () => FallAlertSettings.ResumeSpeedKmh,    v => FallAlertSettings.ResumeSpeedKmh = v),
        new("FallMinRide",    SettingSliders.FallMinRide,    () => FallAlertSettings.MinRideSpeedKmh,   v => FallAlertSettings.MinRideSpeedKmh = v),
    };
}
