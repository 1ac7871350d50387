/*
 * Shows the recording settings as switches and sliders and writes each change back to
 * RecordingSettings as it happens. The constructor fills the controls while `_initializing` is
 * set, so the change events this raises do not store anything. It then clears the flag and builds
 * the labels from the stored values. Each handler stores its one value and updates its own label.
 * Distance and speed sliders pass through UnitSliders.Put and SettingSliders.*.Store in both
 * directions. The voice sliders hold an index into a step array rather than the value itself.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Controls;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
namespace EucAppProject.Mobile.Pages;

public partial class RecordingSettingsPage
{
    /// <summary>
    /// True only while the constructor assigns control values; every handler checks it so those
    /// programmatic changes do not store anything. The voice and GPS-alarm handlers still refresh
    /// their labels during this phase.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Read once when the page is built; a unit change made elsewhere reaches this page only when
    /// it is built again.
    /// </summary>
    private readonly EucAppProject.Shared.UnitSystem _units = L.Units;
    /// <summary>
    /// Null when there is no current platform application or no IBatteryOptimization service is
    /// registered.
    /// </summary>
    private readonly IBatteryOptimization? _battery =
        Microsoft.Maui.IPlatformApplication.Current?.Services
            .GetService<IBatteryOptimization>();
    public RecordingSettingsPage()
    {
        InitializeComponent();
        // The property pattern is false for a null `_battery`, so the vendor card stays hidden in
        // that case.
        if (_battery is { HasVendorAutostart: true })
        {
            VendorAutostartCard.IsVisible = true;
            VendorAutostartButton.Text = L.F("settings.autostart.open_vendor", _battery.VendorName);
        }
        // The last crumb has no action because it stands for this page.
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)), (L.T("tab.tracks"), () => Nav.GoToSection(Navigation)), (L.T("tab.tracks.settings"), null));
        _initializing = true;
        AutoResumeSwitch.IsToggled = RecordingSettings.AutoResume;
        FreshnessSlider.Value = RecordingSettings.AutoResumeFreshnessMinutes;
        ChainSlider.Value = RecordingSettings.ConfirmChainLength;
        // Units: distances converted for the slider position/label; thresholds are stored in meters.
        UnitSliders.Put(MinStepSlider, SettingSliders.RecMinStep, RecordingSettings.MinStepMeters, _units);
        UnitSliders.Put(MaxSpeedSlider, SettingSliders.RecMaxSpeed, RecordingSettings.MaxSpeedKmh, _units);
        UnitSliders.Put(MaxAccSlider, SettingSliders.RecMaxAcc, RecordingSettings.MaxAccuracyMeters, _units);
        WarmupSwitch.IsToggled = RecordingSettings.WarmupEnabled;
        WarmupChainSlider.Value = RecordingSettings.WarmupChainLength;
        UnitSliders.Put(WarmupAccSlider, SettingSliders.RecWarmupAcc, RecordingSettings.WarmupAccuracyMeters, _units);
        FollowCameraSwitch.IsToggled = RecordingSettings.FollowCameraWhileRecording;
        UnitSliders.Put(DashSlider, SettingSliders.RecDash, RecordingSettings.DashThresholdMeters, _units);
        FlushSecSlider.Value = RecordingSettings.FlushSeconds;
        FlushCountSlider.Value = RecordingSettings.FlushCount;
        GpsSlider.Value = RecordingSettings.GpsIntervalMs;
        GpsAllSourcesSwitch.IsToggled = RecordingSettings.GpsAllSources;
        KeepScreenSwitch.IsToggled = RecordingSettings.KeepScreenOn;
        WakeLockSwitch.IsToggled = RecordingSettings.WakeLock;
        AutoRestartSwitch.IsToggled = RecordingSettings.AutoRestartRecording;
        FileLogSwitch.IsToggled = RecordingSettings.FileLog;
        GpsAlarmSwitch.IsToggled = RecordingSettings.GpsAlarm;
        GpsAlarmSilenceSlider.Value = RecordingSettings.GpsAlarmSilenceSec;
        // GPS-alarm accuracy: stored in meters, shown converted.
        UnitSliders.Put(GpsAlarmAccSlider, SettingSliders.GpsAlarmAcc, RecordingSettings.GpsAlarmAccuracyM, _units);
        VoiceSwitch.IsToggled = RecordingSettings.Voice;
        // Stores a step index, not the minutes or kilometres. VIndexOf returns 0 when the stored
        // value is not in the step array.
        VoiceMsSlider.Value = VIndexOf(VoiceMsSteps, RecordingSettings.VoiceMilestoneKm);
        VoiceStillSlider.Value = VIndexOf(VoiceStillSteps, RecordingSettings.VoiceStillMin);
        VoicePulseSlider.Value = VIndexOf(VoicePulseSteps, RecordingSettings.VoicePulseMinutes);
        _initializing = false;
        // Runs after the guard is cleared, so every label comes from the loaded values in one
        // pass.
        RefreshAllLabels();
        RefreshGpsAlarmLabels();
        RefreshVoiceLabels();
    }

    /// Shown value in the current units: the slider position, or the stored meters for imperial units.
    private double Shown(Slider s, double stored) => _units != UnitSystem.Imperial ? (int)s.Value : stored;

    private static string M(double v) => SettingLabels.IntMeters(v);


    private static string Kmh(double v) => SettingLabels.IntKmh(v);

    /// Recomputes every slider label from its stored value.
    private void RefreshAllLabels()
    {
        // Labels without a unit conversion read the slider position truncated to an int.
        FreshnessLabel.Text = L.Unit(((int)FreshnessSlider.Value).ToString(L.NumCulture), "unit.min");
        RefreshResumeSub();
        ChainLabel.Text = $"{(int)ChainSlider.Value}";
        MinStepLabel.Text = M(Shown(MinStepSlider, RecordingSettings.MinStepMeters));
        MaxSpeedLabel.Text = Kmh(Shown(MaxSpeedSlider, RecordingSettings.MaxSpeedKmh));
        MaxAccLabel.Text = M(Shown(MaxAccSlider, RecordingSettings.MaxAccuracyMeters));
        WarmupChainLabel.Text = $"{(int)WarmupChainSlider.Value}";
        WarmupAccLabel.Text = M(Shown(WarmupAccSlider, RecordingSettings.WarmupAccuracyMeters));
        DashLabel.Text = M(Shown(DashSlider, RecordingSettings.DashThresholdMeters));
        FlushSecLabel.Text = FormatFlushSec((int)FlushSecSlider.Value);
        FlushCountLabel.Text = $"{(int)FlushCountSlider.Value}";
        // The slider holds milliseconds; 1500 is shown with one decimal as 1.5 followed by the
        // seconds unit.
        GpsLabel.Text = L.Unit((GpsSlider.Value / 1000.0).ToString("0.0", L.NumCulture), "unit.sec");
    }

    /// min+sec mix ("2 min 30 sec") instead of showing "0" for the 1–59 s part of the interval.
    private static string FormatFlushSec(int sec)
    {
        // Example: 150 s gives 2 and 30 to "recording.min_sec". 120 s gives "2" minutes, and 45 s
        // falls through to seconds.
        if (sec >= 60)
            return sec % 60 == 0
                ? L.Unit((sec / 60).ToString(L.NumCulture), "unit.min")
                : L.F("recording.min_sec", sec / 60, sec % 60);
        return L.Unit(sec.ToString(L.NumCulture), "unit.sec");
    }

    private void OnAutoResumeToggled(object sender, ToggledEventArgs e)
    {
        // Ignores the Toggled event raised when the constructor sets IsToggled.
        if (_initializing)
            return;
        RecordingSettings.AutoResume = e.Value;
        // The summary depends on both the switch and the freshness minutes, so both handlers
        // refresh it.
        RefreshResumeSub();
    }

    /// "Resume" line summary.
    private void RefreshResumeSub()
        => AutoResumeSub.Text = SettingsSummary.ResumeSub(RecordingSettings.AutoResume, RecordingSettings.AutoResumeFreshnessMinutes);

    private void OnFreshnessChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.AutoResumeFreshnessMinutes = (int)e.NewValue;
        FreshnessLabel.Text = L.Unit(((int)e.NewValue).ToString(L.NumCulture), "unit.min");
        RefreshResumeSub();
    }

    private void OnChainChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.ConfirmChainLength = (int)e.NewValue;
        ChainLabel.Text = $"{(int)e.NewValue}";
    }

    private void OnMinStepChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        // Store turns the slider position into the stored threshold for the current units.
        RecordingSettings.MinStepMeters = SettingSliders.RecMinStep.Store(e.NewValue, _units);
        // Imperial shows the stored result, which M formats; metric shows the slider position cut
        // to an int.
        MinStepLabel.Text = M(_units == UnitSystem.Imperial ? RecordingSettings.MinStepMeters : (int)e.NewValue);
    }

    private void OnMaxSpeedChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        // Same pattern as min step, but Kmh does the formatting.
        RecordingSettings.MaxSpeedKmh = SettingSliders.RecMaxSpeed.Store(e.NewValue, _units);
        MaxSpeedLabel.Text = Kmh(_units == UnitSystem.Imperial ? RecordingSettings.MaxSpeedKmh : (int)e.NewValue);
    }

    private void OnMaxAccChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.MaxAccuracyMeters = SettingSliders.RecMaxAcc.Store(e.NewValue, _units);
        MaxAccLabel.Text = M(_units == UnitSystem.Imperial ? RecordingSettings.MaxAccuracyMeters : (int)e.NewValue);
    }

    private void OnWarmupToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.WarmupEnabled = e.Value;
    }

    private void OnWarmupChainChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.WarmupChainLength = (int)e.NewValue;
        WarmupChainLabel.Text = $"{(int)e.NewValue}";
    }

    private void OnWarmupAccChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.WarmupAccuracyMeters = SettingSliders.RecWarmupAcc.Store(e.NewValue, _units);
        WarmupAccLabel.Text = M(_units == UnitSystem.Imperial ? RecordingSettings.WarmupAccuracyMeters : (int)e.NewValue);
    }

    private void OnFollowCameraToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.FollowCameraWhileRecording = e.Value;
    }

    private void OnDashChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        // Same store-then-label pattern as the other unit-aware sliders.
        RecordingSettings.DashThresholdMeters = SettingSliders.RecDash.Store(e.NewValue, _units);
        DashLabel.Text = M(_units == UnitSystem.Imperial ? RecordingSettings.DashThresholdMeters : (int)e.NewValue);
    }

    private void OnFlushSecChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        // Stored as whole seconds; FormatFlushSec switches to minutes from 60 upward.
        RecordingSettings.FlushSeconds = (int)e.NewValue;
        FlushSecLabel.Text = FormatFlushSec((int)e.NewValue);
    }

    private void OnFlushCountChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.FlushCount = (int)e.NewValue;
        FlushCountLabel.Text = $"{(int)e.NewValue}";
    }

    private void OnGpsChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;
        // Stored in milliseconds, truncated to an int.
        RecordingSettings.GpsIntervalMs = (int)e.NewValue;
        GpsLabel.Text = L.Unit((e.NewValue / 1000.0).ToString("0.0", L.NumCulture), "unit.sec");
    }

    // ---- Voice coach ------------------------------------------------------
    private static int VIndexOf(int[] steps, int value) { int i = Array.IndexOf(steps, value); return i < 0 ? 0 : i; }
    /// <summary>
    /// Only stores the flag; the step sliders stay usable either way.
    /// </summary>
    private void OnVoiceToggled(object? sender, ToggledEventArgs e) { if (_initializing) return; RecordingSettings.Voice = e.Value; }
    /// <summary>
    /// During initialization the labels are refreshed from stored values instead of the slider.
    /// </summary>
    private void OnVoiceMsChanged(object? sender, ValueChangedEventArgs e)
    { if (_initializing) { RefreshVoiceLabels(); return; }
      // Rounds the slider position to the nearest index and clamps it into the array. Example: 2.6
      // becomes 3, and anything above the last index becomes Length - 1.
      int i = Math.Clamp((int)Math.Round(e.NewValue), 0, VoiceMsSteps.Length - 1);
      RecordingSettings.VoiceMilestoneKm = VoiceMsSteps[i]; RefreshVoiceLabels(); }
    private void OnVoiceStillChanged(object? sender, ValueChangedEventArgs e)
    { if (_initializing) { RefreshVoiceLabels(); return; }
      int i = Math.Clamp((int)Math.Round(e.NewValue), 0, VoiceStillSteps.Length - 1);
      RecordingSettings.VoiceStillMin = VoiceStillSteps[i]; RefreshVoiceLabels(); }
    private void OnVoicePulseChanged(object? sender, ValueChangedEventArgs e)
    { if (_initializing) { RefreshVoiceLabels(); return; }
      int i = Math.Clamp((int)Math.Round(e.NewValue), 0, VoicePulseSteps.Length - 1);
      RecordingSettings.VoicePulseMinutes = VoicePulseSteps[i]; RefreshVoiceLabels(); }
    private void RefreshVoiceLabels()
    {
        // A value of 0 in any of these three settings is shown as the "off" text.
        int ms = RecordingSettings.VoiceMilestoneKm, still = RecordingSettings.VoiceStillMin, pulse = RecordingSettings.VoicePulseMinutes;
        // UnitText.Km receives the kilometre count and a ready-made text in km.
        VoiceMsLabel.Text = ms > 0 ? UnitText.Km(ms, L.Unit(ms.ToString(L.NumCulture), "unit.km")) : L.T("common.off");
        VoiceStillLabel.Text = still > 0 ? L.Unit(still.ToString(L.NumCulture), "unit.min") : L.T("common.off");
        VoicePulseLabel.Text = pulse > 0 ? L.Unit(pulse.ToString(L.NumCulture), "unit.min") : L.T("common.off");
    }

    // ---- GPS alarm ---------------------------------------------------------
    private void OnGpsAlarmToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.GpsAlarm = e.Value;
    }

    /// Steps of 5 s: 5–60 s.
    private void OnGpsAlarmSilenceChanged(object sender, ValueChangedEventArgs e)
    {
        // Labels are rebuilt from the stored value, so they match even before the user touches the
        // slider.
        if (_initializing) { RefreshGpsAlarmLabels(); return; }
        // Snaps to multiples of 5 within 5–60. Example: 23 → 4.6 → 5 → 25; 2 → 0.4 → 0 → clamped
        // to 5; 64 → 12.8 → 13 → 65 → clamped to 60. Math.Round rounds halves to even, so 62.5 →
        // 12.5 → 12 → 60.
        RecordingSettings.GpsAlarmSilenceSec = Math.Clamp((int)Math.Round(e.NewValue / 5.0) * 5, 5, 60);
        RefreshGpsAlarmLabels();
    }

    private void OnGpsAlarmAccChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) { RefreshGpsAlarmLabels(); return; }
        // Unlike the recording thresholds, the label is rebuilt by RefreshGpsAlarmLabels from the
        // stored value in every unit system.
        RecordingSettings.GpsAlarmAccuracyM = SettingSliders.GpsAlarmAcc.Store(e.NewValue, _units);
        RefreshGpsAlarmLabels();
    }

    /// <summary>
    /// Both labels read RecordingSettings, not the sliders, so they show exactly what was stored
    /// after snapping or conversion.
    /// </summary>
    private void RefreshGpsAlarmLabels()
    {
        GpsAlarmSilenceLabel.Text = L.Unit(RecordingSettings.GpsAlarmSilenceSec.ToString(L.NumCulture), "unit.sec");
        // SettingLabels.GpsMeters formats the stored accuracy value.
        GpsAlarmAccLabel.Text = SettingLabels.GpsMeters(RecordingSettings.GpsAlarmAccuracyM);
    }

    private void OnFileLogToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        RecordingSettings.FileLog = e.Value;
    }

    private void OnGpsAllSourcesToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        // The setting is stored before the resubscribe attempt, so it persists even if the next
        // step fails.
        RecordingSettings.GpsAllSources = e.Value;
        // Take effect immediately: resubscribe the running location updates.
        try
        {
            // Does nothing when no TrackRecorder service is available. Any exception from the
            // lookup or the resubscribe is discarded, so the toggle handler always returns
            // normally.
            Microsoft.Maui.IPlatformApplication.Current?.Services
                .GetService<Services.TrackRecorder>()?.ResubscribeLocation();
        }
        catch { }
    }

    private void OnKeepScreenToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        // Only stores the flag; this page applies nothing to the screen itself.
        RecordingSettings.KeepScreenOn = e.Value;
    }

    private void OnWakeLockToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        // Stored only; nothing on this page acquires or releases a wake lock.
        RecordingSettings.WakeLock = e.Value;
    }

    private void OnAutoRestartToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;
        // Stored only, like the other plain switches, and ignored while initializing.
        RecordingSettings.AutoRestartRecording = e.Value;
    }
}
