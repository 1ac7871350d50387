/*
 * Keeps the track-recording, GPS-filter, alert and display options in the MAUI Preferences store
 * under one string key per option, so every property read goes to storage and every assignment is
 * saved at once. Most setters clamp the value into a fixed range before saving, while getters
 * return the stored value, or the default passed to Preferences.Get when the key is absent.
 * BuildFilterSettings and BuildWarmupSettings turn the current values into new settings objects,
 * and RefreshInto copies the filter values into an object that already exists, so edits made
 * during recording reach the filter on the next RefreshInto call. ResetToDefaults deletes the
 * listed keys, after which those getters fall back to their defaults.
 */
using EucAppProject.Shared;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>Параметры записи трека и фильтра GPS.
/// Можно менять и <b>во время записи</b> — <b>RefreshInto</b> накатывает <i>актуальные значения</i>
/// в <b>FilterSettings</b>.</summary>
public static class RecordingSettings
{
    /// <summary>
    /// Keys of the stored values; renaming a string leaves the value saved under the old name
    /// unread, and the getter then returns its default.
    /// </summary>
    private const string KAutoResume = "rec_auto_resume";
    private const string KAutoRestart = "rec_auto_restart";
    private const string KPaused = "rec_paused";             // true = следим и пишем, но не делаем переключений сами
    private const string KFreshnessMin = "rec_freshness_min";
    private const string KChainLen = "rec_chain_len";
    private const string KMinInterval = "rec_min_interval_s";
    private const string KMinStep = "rec_min_step_m";
    private const string KMaxSpeed = "rec_max_speed_kmh";
    private const string KMaxAccuracy = "rec_max_accuracy_m";
    private const string KDegradeEnabled = "rec_degrade_enabled";
    private const string KDegradeMisses = "rec_degrade_misses";
    private const string KDegradeAcc2 = "rec_degrade_acc2_m";
    private const string KDegradeSpeedF = "rec_degrade_speed_factor";
    private const string KWarmupEnabled = "rec_warmup_enabled";
    private const string KWarmupChain = "rec_warmup_chain";
    private const string KWarmupAcc = "rec_warmup_acc_m";
    private const string KWarmupConsist = "rec_warmup_consistency_m";
    private const string KDashThreshold = "rec_dash_threshold_m";
    private const string KFlushSeconds = "rec_flush_seconds";
    private const string KFlushCount = "rec_flush_count";
    private const string KGpsIntervalMs = "rec_gps_interval_ms";
    private const string KGpsAllSources = "rec_gps_all_sources";
    /// <summary>
    /// The three live_ keys are stored apart from their rec_ counterparts, so the broadcast flags
    /// for all-sources GPS, screen-on and wake lock can differ from the recording flags.
    /// </summary>
    private const string KGpsAllSourcesBcast = "live_gps_all_sources";
    private const string KKeepScreenOnBcast = "live_keep_screen_on";
    private const string KWakeLockBcast = "live_wakelock";
    private const string KKeepScreenOn = "rec_keep_screen_on";
    private const string KMapDebugLog = "rec_map_debug_log";
    private const string KFileLog = "rec_file_log";
    private const string KGpsAlarm = "rec_gps_alarm";
    private const string KGpsAlarmSilence = "rec_gps_alarm_silence";
    private const string KGpsAlarmAccuracy = "rec_gps_alarm_accuracy";
    private const string KVoice = "rec_voice";
    private const string KVoiceMilestoneKm = "rec_voice_milestone_km";
    private const string KVoiceStillMin = "rec_voice_still_min";
    private const string KVoicePulseMin = "rec_voice_pulse_min";
    private const string KMapTextScale = "rec_map_text_scale";
    private const string KAutoScale = "rec_auto_scale";
    private const string KFollowCamera = "rec_follow_camera";
    private const string KPulseEnabled = "rec_pulse_enabled";
    private const string KPulseEveryN = "rec_pulse_every_n";
    private const string KPulseDurationMs = "rec_pulse_duration_ms";
    private const string KPulseIntensity = "rec_pulse_intensity";
    private const string KWakeLock = "rec_wakelock";
    /// <summary>Границы ползунка размера текста карты.</summary>
    public const double MapTextScaleMin = 0.8;
    /// <summary>
    /// Both the getter and the setter of MapTextScale use these bounds, so changing them also
    /// re-clamps a value that is already stored.
    /// </summary>
    public const double MapTextScaleMax = 1.6;

    /// <summary>Минимальный интервал точек = часть интервала запросов GPS.
    /// По умолчанию: 1000 мс × 0.7 = 0.7 с.</summary>
    private const double MinIntervalFraction = 0.7;

    public static bool AutoResume
    {
        // The true here is what is returned when the key was never written or was removed by
        // ResetToDefaults.
        get => Preferences.Get(KAutoResume, true);
        set => Preferences.Set(KAutoResume, value);
    }

    /// <summary>💤 «На паузу»: пока включено — следим и пишем, но <b>не</b> делаем
    /// переключений сами.</summary>
    public static bool Paused
    {
        get => Preferences.Get(KPaused, false);
        set => Preferences.Set(KPaused, value);
    }

    public static int AutoResumeFreshnessMinutes
    {
        get => Preferences.Get(KFreshnessMin, 15);
        // The clamp runs only on write: 0 is saved as 1 and 500 as 240, and the getter returns
        // whatever is stored.
        set => Preferences.Set(KFreshnessMin, Clamp(value, 1, 240));
    }

    public static int ConfirmChainLength
    {
        get => Preferences.Get(KChainLen, 5);
        set => Preferences.Set(KChainLen, Clamp(value, 2, 20));
    }

    /// <summary>
    /// BuildFilterSettings and RefreshInto do not read this value; they derive the filter's minimum
    /// interval from GpsIntervalMs.
    /// </summary>
    public static double MinIntervalSeconds
    {
        get => Preferences.Get(KMinInterval, 1.0);
        set => Preferences.Set(KMinInterval, ClampD(value, 0.2, 10.0));
    }

    public static double MinStepMeters
    {
        get => Preferences.Get(KMinStep, 10.0);
        set => Preferences.Set(KMinStep, ClampD(value, 1.0, 100.0));
    }

    public static double MaxSpeedKmh
    {
        get => Preferences.Get(KMaxSpeed, 120.0);
        set => Preferences.Set(KMaxSpeed, ClampD(value, 20.0, 300.0));
    }

    public static double MaxAccuracyMeters
    {
        get => Preferences.Get(KMaxAccuracy, 50.0);
        set => Preferences.Set(KMaxAccuracy, ClampD(value, 5.0, 200.0));
    }

    public static bool DegradeEnabled
    {
        get => Preferences.Get(KDegradeEnabled, true);
        set => Preferences.Set(KDegradeEnabled, value);
    }

    public static int DegradeAfterMisses
    {
        get => Preferences.Get(KDegradeMisses, 8);
        set => Preferences.Set(KDegradeMisses, Clamp(value, 2, 50));
    }

    public static double DegradedAccuracyMeters2
    {
        get => Preferences.Get(KDegradeAcc2, 120.0);
        set => Preferences.Set(KDegradeAcc2, ClampD(value, 50.0, 500.0));
    }

    public static double DegradeSpeedFactor
    {
        get => Preferences.Get(KDegradeSpeedF, 2.0);
        set => Preferences.Set(KDegradeSpeedF, ClampD(value, 1.0, 5.0));
    }

    public static bool WarmupEnabled
    {
        get => Preferences.Get(KWarmupEnabled, true);
        set => Preferences.Set(KWarmupEnabled, value);
    }

    public static int WarmupChainLength
    {
        get => Preferences.Get(KWarmupChain, 3);
        set => Preferences.Set(KWarmupChain, Clamp(value, 2, 10));
    }

    public static double WarmupAccuracyMeters
    {
        get => Preferences.Get(KWarmupAcc, 30.0);
        set => Preferences.Set(KWarmupAcc, ClampD(value, 5.0, 100.0));
    }

    public static double WarmupConsistencyMeters
    {
        get => Preferences.Get(KWarmupConsist, 25.0);
        set => Preferences.Set(KWarmupConsist, ClampD(value, 5.0, 100.0));
    }

    public static double DashThresholdMeters
    {
        get => Preferences.Get(KDashThreshold, 40.0);
        set => Preferences.Set(KDashThreshold, ClampD(value, 15.0, 500.0));
    }

    /// <summary>📌 Следовать камерой карты за треком во время записи.</summary>
    public static bool FollowCameraWhileRecording
    {
        get => Preferences.Get(KFollowCamera, true);
        set => Preferences.Set(KFollowCamera, value);
    }

    /// <summary>Интервал сброса накопленных точек трека, с.</summary>
    public static int FlushSeconds
    {
        get => Preferences.Get(KFlushSeconds, 300);
        set => Preferences.Set(KFlushSeconds, Clamp(value, 3, 600));
    }

    /// <summary>Сбрасывать всё, что накопилось, при достижении этого числа фиксов — без ожидания интервала.</summary>
    public static int FlushCount
    {
        get => Preferences.Get(KFlushCount, 20);
        set => Preferences.Set(KFlushCount, Clamp(value, 5, 200));
    }

    /// <summary>Интервал запросов GPS, мс (250–10000).</summary>
    public static int GpsIntervalMs
    {
        get => Preferences.Get(KGpsIntervalMs, 1000);
        // Also sets the filter's minimum point interval. The default of 1000 ms gives 1000 /
        // 1000.0 × 0.7 = 0.7 s, and the clamp bounds give a range of 0.175 s to 7 s.
        set => Preferences.Set(KGpsIntervalMs, Clamp(value, 250, 10000));
    }

    /// <summary>Слушать все источники GPS.</summary>
    public static bool GpsAllSources
    {
        get => Preferences.Get(KGpsAllSources, false);
        set => Preferences.Set(KGpsAllSources, value);
    }

    public static bool GpsAllSourcesBroadcast
    {
        get => Preferences.Get(KGpsAllSourcesBcast, false);
        set => Preferences.Set(KGpsAllSourcesBcast, value);
    }

    /// <summary>Держать экран включённым во время записи трека.</summary>
    public static bool KeepScreenOn
    {
        get => Preferences.Get(KKeepScreenOn, false);
        set => Preferences.Set(KKeepScreenOn, value);
    }

    public static bool KeepScreenOnBroadcast
    {
        get => Preferences.Get(KKeepScreenOnBcast, false);
        set => Preferences.Set(KKeepScreenOnBcast, value);
    }

    public static bool MapDebugLog
    {
        get => Preferences.Get(KMapDebugLog, false);
        set => Preferences.Set(KMapDebugLog, value);
    }

    /// <summary>Голосовые анонсы (TTS).</summary>
    public static bool Voice
    {
        get => Preferences.Get(KVoice, true);
        set => Preferences.Set(KVoice, value);
    }

    public static int VoiceMilestoneKm
    {
        get => Preferences.Get(KVoiceMilestoneKm, 1);
        // Unlike most setters, the voice values and GpsAlarmSilenceSec are saved without a range,
        // so zero or negative input is stored as given.
        set => Preferences.Set(KVoiceMilestoneKm, value);
    }

    public static int VoiceStillMin
    {
        get => Preferences.Get(KVoiceStillMin, 7);
        set => Preferences.Set(KVoiceStillMin, value);
    }

    public static int VoicePulseMinutes
    {
        get => Preferences.Get(KVoicePulseMin, 10);
        set => Preferences.Set(KVoicePulseMin, value);
    }

    /// <summary>Звуковое предупреждение о пропаже GPS.</summary>
    public static bool GpsAlarm
    {
        get => Preferences.Get(KGpsAlarm, true);
        set => Preferences.Set(KGpsAlarm, value);
    }

    public static int GpsAlarmSilenceSec
    {
        get => Preferences.Get(KGpsAlarmSilence, 15);
        set => Preferences.Set(KGpsAlarmSilence, value);
    }

    /// <summary>Порог точности GPS для предупреждения, м. Хранится через PrefNumber.
    /// По умолчанию 50 м.</summary>
    public static double GpsAlarmAccuracyM
    {
        // The value is written without a range check, and ResetToDefaults leaves this key in
        // place.
        get => PrefNumber.Read(MauiNumPrefs.Instance, KGpsAlarmAccuracy, 50);
        set => PrefNumber.Write(MauiNumPrefs.Instance, KGpsAlarmAccuracy, value);
    }

    /// <summary>Журнал GPS в файл.</summary>
    public static bool FileLog
    {
        get => Preferences.Get(KFileLog, false);
        set => Preferences.Set(KFileLog, value);
    }

    /// <summary>🅰️ Множитель размера текста на карте.</summary>
    public static double MapTextScale
    {
        // This is the only stored option whose getter clamps as well, so a value stored out of
        // range, for example 2.0, is returned as 1.6.
        get => ClampD(Preferences.Get(KMapTextScale, 1.0), MapTextScaleMin, MapTextScaleMax);
        set => Preferences.Set(KMapTextScale, ClampD(value, MapTextScaleMin, MapTextScaleMax));
    }

    public static bool AutoScaleWhileRecording
    {
        get => Preferences.Get(KAutoScale, false);
        set => Preferences.Set(KAutoScale, value);
    }

    /// <summary>Снимок текущих настроек для <b>нового</b> FilterSettings (начало записи).</summary>
    public static FilterSettings BuildFilterSettings() => new()
    {
        ConfirmChainLength = ConfirmChainLength,
        MinIntervalSeconds = GpsIntervalMs / 1000.0 * MinIntervalFraction,
        MinStepMeters = MinStepMeters,
        MaxSpeedKmh = MaxSpeedKmh,
        MaxAccuracyMeters = MaxAccuracyMeters,
        DegradeEnabled = DegradeEnabled,
        DegradeAfterMisses = DegradeAfterMisses,
        DegradedAccuracyMeters2 = DegradedAccuracyMeters2,
        DegradeSpeedFactor = DegradeSpeedFactor,
    };

    /// <summary>Накатить текущие настройки в <b>работающий</b> фильтр записи.</summary>
    public static void RefreshInto(FilterSettings s)
    {
        // This assigns the same fields as BuildFilterSettings, one for one. A field added to only
        // one of them makes a running filter and a freshly built one disagree. The object is
        // changed in place, so a null s throws.
        s.ConfirmChainLength = ConfirmChainLength;
        s.MinIntervalSeconds = GpsIntervalMs / 1000.0 * MinIntervalFraction;
        s.MinStepMeters = MinStepMeters;
        s.MaxSpeedKmh = MaxSpeedKmh;
        s.MaxAccuracyMeters = MaxAccuracyMeters;
        s.DegradeEnabled = DegradeEnabled;
        s.DegradeAfterMisses = DegradeAfterMisses;
        s.DegradedAccuracyMeters2 = DegradedAccuracyMeters2;
        s.DegradeSpeedFactor = DegradeSpeedFactor;
    }

    /// <summary>
    /// Each call returns a new snapshot of the three warm-up values. There is no in-place
    /// counterpart like RefreshInto, and WarmupEnabled is not part of the snapshot.
    /// </summary>
    public static WarmupSettings BuildWarmupSettings() => new()
    {
        ChainLength = WarmupChainLength,
        AccuracyMeters = WarmupAccuracyMeters,
        ConsistencyMeters = WarmupConsistencyMeters,
    };

    /// <summary>Вибро: каждый N-й фикс записи — короткая вибрация. По умолчанию выкл.</summary>
    public static bool PulseEnabled
    {
        get => Preferences.Get(KPulseEnabled, false);
        set => Preferences.Set(KPulseEnabled, value);
    }

    public static int PulseEveryN
    {
        get => Preferences.Get(KPulseEveryN, 1);
        set => Preferences.Set(KPulseEveryN, Clamp(value, 1, 10));
    }

    /// <summary>
    /// The slider value is multiplied by 5, so PulseEveryN 2 gives 10. With the setter's range of
    /// 1–10 the result stays between 5 and 50, and the 1–200 clamp only matters for a stored value
    /// outside that range.
    /// </summary>
    public static int PulseEveryNForRecording => Clamp(PulseEveryN * 5, 1, 200);

    public static int PulseDurationMs
    {
        get => Preferences.Get(KPulseDurationMs, 1000);
        set => Preferences.Set(KPulseDurationMs, Clamp(value, 50, 3000));
    }

    public static int PulseIntensity
    {
        get => Preferences.Get(KPulseIntensity, 200);
        set => Preferences.Set(KPulseIntensity, Clamp(value, 1, 255));
    }

    /// <summary>WakeLock (удержание CPU). По умолчанию включено.</summary>
    public static bool WakeLock
    {
        get => Preferences.Get(KWakeLock, true);
        set => Preferences.Set(KWakeLock, value);
    }

    public static bool WakeLockBroadcast
    {
        get => Preferences.Get(KWakeLockBcast, false);
        set => Preferences.Set(KWakeLockBcast, value);
    }

    /// <summary>Авторестарт незавершённой записи. По умолчанию выкл.</summary>
    public static bool AutoRestartRecording
    {
        get => Preferences.Get(KAutoRestart, false);
        set => Preferences.Set(KAutoRestart, value);
    }

    /// <summary>«Сбросить всё»: параметры записи → значения по умолчанию.</summary>
    public static void ResetToDefaults()
    {
        // Only these keys are removed. The pause, auto-restart, broadcast, file-log, GPS-alarm and
        // voice keys keep their stored values.
        foreach (var key in new[]
        {
            KAutoResume, KFreshnessMin, KChainLen, KMinInterval, KMinStep, KMaxSpeed, KMaxAccuracy,
            KDashThreshold, KFlushSeconds, KFlushCount, KGpsIntervalMs, KGpsAllSources, KKeepScreenOn,
            KMapDebugLog,
            KMapTextScale, KAutoScale, KFollowCamera, KDegradeEnabled, KDegradeMisses, KDegradeAcc2,
            KDegradeSpeedF, KWarmupEnabled, KWarmupChain, KWarmupAcc, KWarmupConsist,
            KPulseEnabled, KPulseEveryN, KPulseDurationMs, KPulseIntensity, KWakeLock,
        })
        {
            // Removing a key instead of writing a default lets each getter supply the default from
            // its own Preferences.Get call, so every default is written in one place.
            Preferences.Remove(key);
        }
    }

    /// <summary>
    /// Both bounds are inclusive: Clamp(20, 2, 20) returns 20, Clamp(21, 2, 20) returns 20, and
    /// Clamp(1, 2, 20) returns 2.
    /// </summary>
    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    /// <summary>
    /// For NaN both comparisons are false, so NaN is returned unchanged and would be stored as NaN.
    /// </summary>
    private static double ClampD(double v, double min, double max) => v < min ? min : v > max ? max : v;
}
