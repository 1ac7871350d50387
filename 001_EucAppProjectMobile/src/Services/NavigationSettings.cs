/*
 * Keeps navigation options on the device as static properties. Each property reads or writes
 * Preferences directly on every access, so a set value is seen by the next get with no caching.
 * When nothing is stored, the default written in the getter is returned. GpsAlarmAccuracyM is the
 * one exception: it goes through PrefNumber with MauiNumPrefs.Instance.
 */
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Настройки навигации, хранимые на устройстве.
/// </summary>
public static class NavigationSettings
{
    /// <summary>
    /// These strings are the stored identity of each setting. Renaming one leaves the old saved
    /// value unread, and its default comes back.
    /// </summary>
    const string KGpsIntervalMs = "nav_gps_interval_ms";
    const string KGpsAllSources = "nav_gps_all_sources";
    const string KWakeLock = "nav_wakelock";
    const string KKeepScreenOn = "nav_keep_screen_on";
    const string KFileLog = "nav_file_log";
    const string KGpsAlarm = "nav_gps_alarm";
    const string KGpsAlarmSilence = "nav_gps_alarm_silence";
    const string KGpsAlarmAccuracy = "nav_gps_alarm_accuracy";
    const string KHeartbeatMeters = "nav_heartbeat_m";
    const string KHeartbeatMinutes = "nav_heartbeat_min";

    /// <summary>
    /// When nothing is stored, the interval is 1000 ms.
    /// </summary>
    public static int GpsIntervalMs { get => Preferences.Get(KGpsIntervalMs, 1000); set => Preferences.Set(KGpsIntervalMs, value); }
    public static bool GpsAllSources { get => Preferences.Get(KGpsAllSources, false); set => Preferences.Set(KGpsAllSources, value); }
    public static bool WakeLock { get => Preferences.Get(KWakeLock, false); set => Preferences.Set(KWakeLock, value); }
    public static bool FileLog { get => Preferences.Get(KFileLog, false); set => Preferences.Set(KFileLog, value); }
    public static bool GpsAlarm { get => Preferences.Get(KGpsAlarm, true); set => Preferences.Set(KGpsAlarm, value); }
    /// <summary>
    /// When nothing is stored, the silence is 15 seconds.
    /// </summary>
    public static int GpsAlarmSilenceSec { get => Preferences.Get(KGpsAlarmSilence, 15); set => Preferences.Set(KGpsAlarmSilence, value); }
    // Единица — метры.
    public static double GpsAlarmAccuracyM { get => PrefNumber.Read(MauiNumPrefs.Instance, KGpsAlarmAccuracy, 50); set => PrefNumber.Write(MauiNumPrefs.Instance, KGpsAlarmAccuracy, value); }
    /// <summary>
    /// When nothing is stored, these are 700 and 5.
    /// </summary>
    public static int HeartbeatMeters { get => Preferences.Get(KHeartbeatMeters, 700); set => Preferences.Set(KHeartbeatMeters, value); }
    public static int HeartbeatMinutes { get => Preferences.Get(KHeartbeatMinutes, 5); set => Preferences.Set(KHeartbeatMinutes, value); }
    public static bool NavKeepScreenOn { get => Preferences.Get(KKeepScreenOn, true); set => Preferences.Set(KKeepScreenOn, value); }
}
