/*
 * Handles the recording settings page's buttons: restoring defaults, opening the vendor autostart
 * screen, leaving the page and showing section hints. The reset handler first asks for
 * confirmation. It then writes a fixed default into each RecordingSettings property and copies the
 * stored values back onto the switches and sliders. Last, it refreshes the labels. Distance and
 * speed sliders are set through UnitSliders with the page's _units, while the voice sliders take
 * an index into their step arrays. Navigation goes either back through Nav or to the main Shell
 * route.
 */
using System;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Все параметры ведения маршрута — наружу из TrackRecorder'а. Синглтон
/// RecordingSettings → Preferences.
/// </summary>
public partial class RecordingSettingsPage : ContentPage
{
    /// <summary>Открыть настройку автозапуска у производителя (Honor/Xiaomi/
    /// Huawei/Oppo). Без неё фоной отслеживание маршрута прибивается.</summary>
    void OnVendorAutostartClicked(object sender, EventArgs e)
        => _battery?.OpenVendorAutostartSettings();

    /// <summary>
    /// Restores the recording options to built-in defaults after the user confirms; settings are
    /// written first, then controls, then labels, so the controls read the values just written.
    /// </summary>
    async void OnResetClicked(object? sender, EventArgs e)
    {
        // The alert returns true only for the reset button; cancelling or dismissing it leaves all
        // settings untouched.
        if (!await PageDialogs.Host(this).DisplayAlert(L.T("recording.reset.title"), L.T("recording.reset.ask"), L.T("common.reset"), L.T("common.cancel")))
            return;
        // Stays true across all the control assignments below and is cleared before the label
        // refresh, so the three refresh calls run with it false.
        _initializing = true;
        RecordingSettings.AutoResume                = true;
        RecordingSettings.AutoResumeFreshnessMinutes = 15;
        RecordingSettings.ConfirmChainLength          = 5;
        RecordingSettings.MinStepMeters               = 10;
        RecordingSettings.MaxSpeedKmh                 = 120;
        RecordingSettings.MaxAccuracyMeters           = 50;
        RecordingSettings.FollowCameraWhileRecording  = true;
        RecordingSettings.DashThresholdMeters         = 40;
        RecordingSettings.FlushSeconds                = 300;
        RecordingSettings.FlushCount                  = 20;
        RecordingSettings.GpsIntervalMs               = 1000;
        RecordingSettings.GpsAllSources               = false;
        RecordingSettings.KeepScreenOn                = false;
        RecordingSettings.WakeLock                    = true;
        RecordingSettings.GpsAlarm                    = true;
        RecordingSettings.GpsAlarmSilenceSec           = 15;
        RecordingSettings.GpsAlarmAccuracyM            = 50;
        RecordingSettings.Voice                       = true;
        RecordingSettings.VoiceMilestoneKm             = 1;
        RecordingSettings.VoiceStillMin                = 7;
        RecordingSettings.WarmupEnabled                = true;
        RecordingSettings.AutoRestartRecording         = false;
        RecordingSettings.WarmupChainLength            = 3;
        RecordingSettings.WarmupAccuracyMeters         = 30;
        RecordingSettings.VoicePulseMinutes            = 10;
        AutoResumeSwitch.IsToggled = RecordingSettings.AutoResume;
        FreshnessSlider.Value      = RecordingSettings.AutoResumeFreshnessMinutes;
        ChainSlider.Value          = RecordingSettings.ConfirmChainLength;
        // Put receives the stored value together with a SettingSliders entry and _units, rather
        // than having Value set directly like the plain sliders.
        UnitSliders.Put(MinStepSlider, SettingSliders.RecMinStep, RecordingSettings.MinStepMeters, _units);
        UnitSliders.Put(MaxSpeedSlider, SettingSliders.RecMaxSpeed, RecordingSettings.MaxSpeedKmh, _units);
        UnitSliders.Put(MaxAccSlider, SettingSliders.RecMaxAcc, RecordingSettings.MaxAccuracyMeters, _units);
        FollowCameraSwitch.IsToggled = RecordingSettings.FollowCameraWhileRecording;
        UnitSliders.Put(DashSlider, SettingSliders.RecDash, RecordingSettings.DashThresholdMeters, _units);
        FlushSecSlider.Value        = RecordingSettings.FlushSeconds;
        FlushCountSlider.Value      = RecordingSettings.FlushCount;
        GpsSlider.Value             = RecordingSettings.GpsIntervalMs;
        GpsAllSourcesSwitch.IsToggled = RecordingSettings.GpsAllSources;
        KeepScreenSwitch.IsToggled  = RecordingSettings.KeepScreenOn;
        WakeLockSwitch.IsToggled    = RecordingSettings.WakeLock;
        AutoRestartSwitch.IsToggled  = RecordingSettings.AutoRestartRecording;
        WarmupChainSlider.Value      = RecordingSettings.WarmupChainLength;
        UnitSliders.Put(WarmupAccSlider, SettingSliders.RecWarmupAcc, RecordingSettings.WarmupAccuracyMeters, _units);
        // FileLog is not among the reset values above, so this switch just takes whatever value is
        // currently stored.
        FileLogSwitch.IsToggled     = RecordingSettings.FileLog;
        GpsAlarmSwitch.IsToggled     = RecordingSettings.GpsAlarm;
        GpsAlarmSilenceSlider.Value   = RecordingSettings.GpsAlarmSilenceSec;
        UnitSliders.Put(GpsAlarmAccSlider, SettingSliders.GpsAlarmAcc, RecordingSettings.GpsAlarmAccuracyM, _units);
        VoiceSwitch.IsToggled        = RecordingSettings.Voice;
        // Voice sliders hold a position in their step arrays; VIndexOf turns the stored value, for
        // example 1 km, into that index.
        VoiceMsSlider.Value          = VIndexOf(VoiceMsSteps, RecordingSettings.VoiceMilestoneKm);
        VoiceStillSlider.Value        = VIndexOf(VoiceStillSteps, RecordingSettings.VoiceStillMin);
        VoicePulseSlider.Value        = VIndexOf(VoicePulseSteps, RecordingSettings.VoicePulseMinutes);
        _initializing = false;
        RefreshAllLabels();
        RefreshGpsAlarmLabels();
        RefreshVoiceLabels();
    }

    async void OnBackClicked(object? sender, EventArgs e)
        => await EucAppProject.Mobile.Controls.Nav.Back(Navigation, this);

    /// <summary>
    /// The leading slashes make this an absolute Shell route to main rather than a push onto the
    /// current stack.
    /// </summary>
    async void OnMenuClicked(object? sender, EventArgs e)
        => await Shell.Current.GoToAsync("//main");

    /// <summary>Подсказка (i) у раздела: ClassId кнопки задаёт раздел SettingsHints.</summary>
    async void OnHintClicked(object? sender, EventArgs e)
    {
        // Only a Button with a non-empty ClassId opens a hint; any other sender does nothing.
        if (sender is Button b && !string.IsNullOrEmpty(b.ClassId))
            await EucAppProject.Mobile.Services.SettingsHints.ShowAsync(this, b.ClassId);
    }
}
