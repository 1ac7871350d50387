/*
 * Binds the live broadcast settings screen to two persisted stores, RecordingSettings and
 * LiveBroadcastSettings. The constructor and the reset handler follow the same order: raise
 * _initializing, push stored values into the switches and sliders, lower the flag, then rebuild
 * the auto-off chips and every value label. While the flag is up, the change handlers store
 * nothing, so filling the controls never writes back. Afterwards each handler writes its control's
 * value to its setting and updates the matching label. Two sliders map positions to stored values:
 * the voice pulse slider picks an index into VoicePulseSteps, and the silence slider snaps to 5 s
 * steps.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Xaml;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Настройки вкладки «Трансляция».
/// </summary>
[XamlCompilation(XamlCompilationOptions.Skip)]
public partial class BroadcastSettingsPage : ContentPage
{
    readonly ApiClient _api;
    /// <summary>
    /// True while code fills the controls from stored settings. Handlers check it first so that
    /// programmatic IsToggled or Value assignments do not write back or re-round stored values.
    /// </summary>
    bool _initializing;
    /// <summary>
    /// Captured once per page. The accuracy slider is filled and read back with this same value, so
    /// slider position and stored meters agree for the page's lifetime.
    /// </summary>
    readonly UnitSystem _units = L.Units;

    // Раздел «Автозапуск у производителя»; скрыт, если у производителя его нет.
    readonly IBatteryOptimization? _battery = IPlatformApplication.Current?.Services
    .GetService<IBatteryOptimization>();

    public BroadcastSettingsPage(ApiClient api)
    {
        // Named controls exist only after this call, so it must come before any use of the card,
        // the crumbs or the sliders.
        InitializeComponent();
        _api = api;
        // _battery is null when there is no current application or no registered
        // IBatteryOptimization. The pattern test then fails and the card keeps its XAML
        // visibility.
        if (_battery is { HasVendorAutostart: true })
        {
            VendorAutostartCard.IsVisible = true;
            VendorAutostartButton.Text = L.F("settings.autostart.open_vendor", _battery.VendorName);
        }
        // The last crumb is the current page, so it gets no action.
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)!),
                       (L.T("tab.live"), () => Nav.GoToSection(Navigation)!),
                       (L.T("tab.live.broadcast_settings"), null));
        _initializing = true; // собрать UI без побочных эффектов

        PulseSwitch.IsToggled = RecordingSettings.PulseEnabled;
        PulseEveryNSlider.Value = RecordingSettings.PulseEveryN;
        PulseDurationSlider.Value = RecordingSettings.PulseDurationMs;
        PulseIntensitySlider.Value = RecordingSettings.PulseIntensity;
        FollowCameraSwitch.IsToggled = LiveBroadcastSettings.FollowCamera;
        GpsAllSourcesSwitch.IsToggled = RecordingSettings.GpsAllSourcesBroadcast;
        KeepScreenSwitch.IsToggled = RecordingSettings.KeepScreenOnBroadcast;
        WakeLockSwitch.IsToggled = RecordingSettings.WakeLockBroadcast;
        FileLogSwitch.IsToggled = LiveBroadcastSettings.FileLog;
        VoiceSwitch.IsToggled = LiveBroadcastSettings.Voice;
        VoiceHuntSwitch.IsToggled = LiveBroadcastSettings.VoiceHunt;
        // The slider holds an index, not minutes. A stored value that is missing from
        // VoicePulseSteps puts it at index 0.
        VoicePulseSlider.Value = VIndexOf(VoicePulseSteps, LiveBroadcastSettings.VoicePulseMinutes);
        GpsAlarmSwitch.IsToggled = LiveBroadcastSettings.GpsAlarm;
        GpsAlarmSilenceSlider.Value = LiveBroadcastSettings.GpsAlarmSilenceSec;
        UnitSliders.Put(GpsAlarmAccSlider, SettingSliders.GpsAlarmAcc, LiveBroadcastSettings.GpsAlarmAccuracyM, _units);
        _initializing = false;
        // Labels are refreshed explicitly here because, while the flag was up, most handlers
        // returned early and the rest only refreshed their own labels.
        BuildAutoOffChips();
        RefreshAllLabels();
        RefreshGpsAlarmLabels();
    }

    private void RefreshAllLabels()
    {
        // Pulse labels read from the sliders, so they match what is shown.
        PulseEveryNLabel.Text = FormatPulseEveryN((int)PulseEveryNSlider.Value);
        // Milliseconds are shown as seconds with one decimal, so 1500 gives 1.5.
        PulseDurationLabel.Text = L.Unit(
            (PulseDurationSlider.Value / 1000.0).ToString("0.0", L.NumCulture), "unit.sec");
        PulseIntensityLabel.Text = $"{(int)PulseIntensitySlider.Value}";
        // This label comes from the stored minutes rather than the slider index; 0 or less shows
        // as off.
        int m = LiveBroadcastSettings.VoicePulseMinutes;
        VoicePulseLabel.Text = m > 0
            ? L.Unit(m.ToString(L.NumCulture), "unit.min")
            : L.T("common.off");
    }

    /// <summary>Чипы «сама выключится».</summary>
    void BuildAutoOffChips()
    {
        // The chip list is built from the current hours, and the predicate marks the chip equal to
        // the stored value as selected.
        Chips.Fill(AutoOffChips, SettingsSummary.AutoOffChips(LiveBroadcastSettings.AutoOffHours),
            h => h == LiveBroadcastSettings.AutoOffHours,
            SettingsSummary.AutoOffChip,
            L.T("broadcast.auto_off.title"), h =>
            {
                LiveBroadcastSettings.AutoOffHours = h;
                AppLog.Info("SET", "трансляция: сама выключится через " + SettingsSummary.AutoOffChip(h));
                // Rebuilding after a pick moves the selection mark to the new value.
                BuildAutoOffChips();
            });
    }

    // Переход на вкладку «Люди».
    private async void OnPeopleTabTapped(object sender, TappedEventArgs e)
    {
        // An exception escaping an async void handler has no caller to observe it, so navigation
        // failures are caught here and logged by type name only.
        try
        {
            await Shell.Current.GoToAsync(AppTabs.Uri("tab_people"));
        }
        catch (Exception ex)
        {
            AppLog.Warn("NAV", "«Люди» из настроек трансляции: " + ex.GetType().Name);
        }
    }

    // Шаг ×N в человечьих словах, а не «×1».
    private static string FormatPulseEveryN(int n) =>
        n > 1 ? L.F("broadcast.pulse_every.step", n) : L.T("broadcast.pulse_every.one");

    /// <summary>
    /// Each toggle handler below follows this pattern: ignore the event during filling, otherwise
    /// store the new value as is.
    /// </summary>
    private void OnPulseToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.PulseEnabled = e.Value;
    }

    private void OnPulseEveryNChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // The cast truncates toward zero, so a position of 3.9 stores 3.
        int v = (int)e.NewValue;
        RecordingSettings.PulseEveryN = v;
        PulseEveryNLabel.Text = FormatPulseEveryN(v);
    }

    private void OnPulseDurationChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.PulseDurationMs = (int)e.NewValue;
        PulseDurationLabel.Text = L.Unit(
            (e.NewValue / 1000.0).ToString("0.0", L.NumCulture), "unit.sec");
    }

    private void OnPulseIntensityChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.PulseIntensity = (int)e.NewValue;
        PulseIntensityLabel.Text = $"{(int)e.NewValue}";
    }

    private void OnTestPulse(object sender, EventArgs e)
    {
    }

    private void OnFollowCameraToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        LiveBroadcastSettings.FollowCamera = e.Value;
    }

    private void OnGpsAllSourcesToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.GpsAllSourcesBroadcast = e.Value;
    }

    private void OnKeepScreenToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.KeepScreenOnBroadcast = e.Value;
    }

    private void OnVoiceToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        LiveBroadcastSettings.Voice = e.Value;
    }

    private void OnVoiceHuntToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        LiveBroadcastSettings.VoiceHunt = e.Value;
    }

    // ── быстрые озвучки: ползунок по фиксированным шагам ──
    static int VIndexOf(int[] steps, int value)
    {
        // Array.IndexOf returns -1 when the value is absent, and that case falls back to the first
        // step.
        int i = Array.IndexOf(steps, value);
        return i < 0 ? 0 : i;
    }

    private void OnVoicePulseChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
        {
            // During filling only the label is refreshed; the stored minutes stay as they are.
            RefreshAllLabels();
            return;
        }
        // The position is rounded to the nearest index and clamped, so 2.6 selects step 3, and
        // positions past either end select the first or last step.
        int i = Math.Clamp((int)Math.Round(e.NewValue), 0, VoicePulseSteps.Length - 1);
        LiveBroadcastSettings.VoicePulseMinutes = VoicePulseSteps[i];
        RefreshAllLabels();
    }

    // ── GPS-сигнал потери связи ──
    private void OnGpsAlarmToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        LiveBroadcastSettings.GpsAlarm = e.Value;
    }

    private void OnGpsAlarmSilenceChanged(object sender, ValueChangedEventArgs e)
    {
        // Outside filling, the value is snapped to a multiple of 5 and clamped: 23 gives 25, 2
        // gives 5, and 70 gives 60. Math.Round rounds halves to even, so 12.5 becomes 2.5, then 2,
        // then 10.
        if (_initializing)
        {
            RefreshGpsAlarmLabels();
            return;
        }
        // округление до шага 5 с, в пределах 5–60
        LiveBroadcastSettings.GpsAlarmSilenceSec =
            Math.Clamp((int)Math.Round(e.NewValue / 5.0) * 5, 5, 60);
        RefreshGpsAlarmLabels();
    }

    private void OnGpsAlarmAccChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing)
        {
            RefreshGpsAlarmLabels();
            return;
        }
        // Store turns the slider position into stored meters using the page's unit system; the
        // label then reads the stored value back.
        LiveBroadcastSettings.GpsAlarmAccuracyM = SettingSliders.GpsAlarmAcc.Store(e.NewValue, _units);
        RefreshGpsAlarmLabels();
    }

    private void RefreshGpsAlarmLabels()
    {
        GpsAlarmSilenceLabel.Text = L.Unit(
            LiveBroadcastSettings.GpsAlarmSilenceSec.ToString(L.NumCulture), "unit.sec");
        // Both labels show stored values, so they reflect any rounding done by the handlers.
        GpsAlarmAccLabel.Text = SettingLabels.GpsMeters(LiveBroadcastSettings.GpsAlarmAccuracyM);
    }

    // ── тумблер файлового журнала ──
    private void OnFileLogToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        LiveBroadcastSettings.FileLog = e.Value;
    }

    private void OnWakeLockToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.WakeLockBroadcast = e.Value;
    }

    // ── Фоновый раздел: автозапуск у производителя ──
    private void OnVendorAutostartClicked(object sender, EventArgs e)
    {
        // Does nothing when no battery service was resolved.
        _battery?.OpenVendorAutostartSettings();
    }

    // ── Сброс к факторным для этой страницы ──
    private async void OnResetClicked(object sender, EventArgs e)
    {
        // Cancelling or dismissing the dialog leaves all settings untouched.
        if (!await PageDialogs.Host(this).DisplayAlert(L.T("broadcast.reset.title"), L.T("broadcast.reset.ask"),
            L.T("common.reset"), L.T("common.cancel"))) return;

        // Defaults are written to the stores first, then copied into the controls with the flag
        // up, so the handlers do not store or round them a second time.
        _initializing = true;
        RecordingSettings.PulseEnabled = false;
        RecordingSettings.PulseEveryN = 1;
        RecordingSettings.PulseDurationMs = 1000;
        RecordingSettings.PulseIntensity = 200;
        LiveBroadcastSettings.FollowCamera = true;
        RecordingSettings.GpsAllSourcesBroadcast = false;
        RecordingSettings.KeepScreenOnBroadcast = false;
        RecordingSettings.WakeLockBroadcast = false;       // по умолчанию выкл
        LiveBroadcastSettings.AutoOffHours = 4;
        LiveBroadcastSettings.Voice = true;
        LiveBroadcastSettings.VoiceHunt = true;
        LiveBroadcastSettings.GpsAlarm = true;
        LiveBroadcastSettings.GpsAlarmSilenceSec = 15;
        LiveBroadcastSettings.GpsAlarmAccuracyM = 50;
        PulseSwitch.IsToggled = RecordingSettings.PulseEnabled;
        PulseEveryNSlider.Value = RecordingSettings.PulseEveryN;
        PulseDurationSlider.Value = RecordingSettings.PulseDurationMs;
        PulseIntensitySlider.Value = RecordingSettings.PulseIntensity;
        FollowCameraSwitch.IsToggled = LiveBroadcastSettings.FollowCamera;
        GpsAllSourcesSwitch.IsToggled = RecordingSettings.GpsAllSourcesBroadcast;
        KeepScreenSwitch.IsToggled = RecordingSettings.KeepScreenOnBroadcast;
        WakeLockSwitch.IsToggled = RecordingSettings.WakeLockBroadcast;
        FileLogSwitch.IsToggled = LiveBroadcastSettings.FileLog;
        VoiceSwitch.IsToggled = LiveBroadcastSettings.Voice;
        VoiceHuntSwitch.IsToggled = LiveBroadcastSettings.VoiceHunt;
        GpsAlarmSwitch.IsToggled = LiveBroadcastSettings.GpsAlarm;
        GpsAlarmSilenceSlider.Value = LiveBroadcastSettings.GpsAlarmSilenceSec;
        UnitSliders.Put(GpsAlarmAccSlider, SettingSliders.GpsAlarmAcc, LiveBroadcastSettings.GpsAlarmAccuracyM, _units);
        _initializing = false;
        // Chips are rebuilt after the flag drops so that the chip for 4 hours shows as selected.
        // Labels are refreshed because the handlers skipped them.
        BuildAutoOffChips();
        RefreshAllLabels();
        RefreshGpsAlarmLabels();
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Nav.Back(Navigation, this);
    }

    private async void OnMenuClicked(object sender, EventArgs e)
    {
        // A Shell route that starts with // is absolute, so this replaces the navigation stack
        // instead of pushing a page.
        await Shell.Current.GoToAsync("//main");
    }

    /// <summary>
    /// Senders that are not buttons, and buttons without a ClassId, are ignored.
    /// </summary>
    private async void OnHintClicked(object sender, EventArgs e)
    {
        // ClassId кнопки-ⓘ — ключ подсказки в SettingsHints.
        if (sender is Button b && !string.IsNullOrEmpty(b.ClassId))
            await SettingsHints.ShowAsync(this, b.ClassId);
    }
}
