/*
 * A settings page for location capture. It edits the static CaptureSettings store. On construction
 * it copies each stored value into its switch, slider or chip row. Each user change is written
 * back at once and the text labels are redrawn from the stored value. A single _initializing flag
 * stops the change handlers from firing while the page itself sets controls. The optional
 * battery-optimization service drives the battery status text, the vendor autostart card and three
 * buttons. The preset and reset actions rewrite the store first, then reload the controls under
 * the same flag.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using L = EucAppProject.Mobile.Services.L;
namespace EucAppProject.Mobile.Pages;

public partial class CaptureSettingsPage : ContentPage
{
    /// <summary>
    /// Set while code pushes stored values into controls. Setting a Slider.Value or
    /// Switch.IsToggled raises ValueChanged/Toggled, so every handler returns early while this is
    /// true. Without it, loading would write rounded or unit-converted values back into
    /// CaptureSettings.
    /// </summary>
    bool _initializing;
    /// <summary>
    /// Read once, so Put at load time and Store in the handlers always use the same unit system for
    /// the life of this page.
    /// </summary>
    readonly UnitSystem _units;
    /// <summary>
    /// Null when there is no current application or the service is not registered. Every use below
    /// is guarded by ?. or a property pattern.
    /// </summary>
    readonly IBatteryOptimization? _battery;

    public CaptureSettingsPage()
    {
        _units = L.Units;
        _battery = IPlatformApplication.Current?.Services.GetService<IBatteryOptimization>();

        InitializeComponent();
        // The card stays hidden unless the service exists and reports vendor autostart.
        if (_battery is { HasVendorAutostart: true })
        {
            VendorAutostartCard.IsVisible = true;
            VendorAutostartButton.Text = L.F("settings.autostart.open_vendor", _battery.VendorName);
        }
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.live"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.live.capture_settings"), null));   // последний сегмент — текущая страница, не кликается
        // If the source reports that it cannot use all sources, the switch is disabled and
        // explained. It is still set to the stored value below. If the service is absent, the
        // pattern fails and the switch stays enabled.
        if (IPlatformApplication.Current?.Services.GetService<EucAppProject.Mobile.Services.ICaptureLocationSource>() is { SupportsAllSources: false })
        {
            AllSourcesSwitch.IsEnabled = false;
            AllSourcesNote.Text = L.T("capture.sources.unsupported");
        }

        // Controls are loaded with handlers muted. Labels, chips and the spoken summary are built
        // once afterwards, from the stored values.
        _initializing = true;
        AllSourcesSwitch.IsToggled = CaptureSettings.GpsAllSources;
        MaxAgeSlider.Value = CaptureSettings.MaxFixAgeSeconds;
        PollSlider.Value = CaptureSettings.PollSeconds;
        UnitSliders.Put(MinStepSlider, SettingSliders.CapMinStep, CaptureSettings.MinStepMeters, _units);
        UnitSliders.Put(MaxAccSlider, SettingSliders.CapMaxAcc, CaptureSettings.MaxAccuracyMeters, _units);
        UnitSliders.Put(MaxSpeedSlider, SettingSliders.CapMaxSpeed, CaptureSettings.MaxSpeedKmh, _units);
        UnitSliders.Put(CloseSlider, SettingSliders.CapClose, CaptureSettings.CloseMeters, _units);
        BackSlider.Value = CaptureSettings.MinPointsBack;
        UnitSliders.Put(MinAreaSlider, SettingSliders.CapMinArea, CaptureSettings.MinAreaHectares, _units);
        LoadVoiceSwitches();
        UnitSliders.Put(TerrAwaySlider, SettingSliders.CapTerrAway, CaptureSettings.TerritoryAwayMeters, _units);
        KeepScreenSwitch.IsToggled = CaptureSettings.KeepScreenOn;
        WakeLockSwitch.IsToggled = CaptureSettings.WakeLock;
        FlashesSwitch.IsToggled = CaptureSettings.ShowFixFlashes;
        FileLogSwitch.IsToggled = CaptureSettings.FileLog;
        _initializing = false;
        RefreshLabels();
        BuildVoiceChips();
        RefreshSpoken();
        RefreshBatteryStatus();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshBatteryStatus();   // вышел из настроек системы — показ свежий
    }

    void OnAllSourcesToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.GpsAllSources = e.Value;
    }

    void OnMaxAgeChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // Snaps to the nearest multiple of 15, e.g. 52 gives 3.47 → 3 → 45 and 53 gives 3.53 → 4 →
        // 60. Math.Round defaults to banker's rounding, so an exact midpoint like 37.5 (2.5 steps)
        // goes to the even step, 30.
        CaptureSettings.MaxFixAgeSeconds = (int)Math.Round(e.NewValue / 15) * 15; // 15-сек шаг
        RefreshLabels();
    }

    void OnPollChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // Stored as whole seconds; the label then shows this rounded value rather than the raw
        // slider position.
        CaptureSettings.PollSeconds = (int)Math.Round(e.NewValue);
        RefreshLabels();
    }

    void OnMinStepChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // Converts the slider position back through the same CapMinStep descriptor and _units that
        // Put used when loading, so display units and stored units stay paired.
        CaptureSettings.MinStepMeters = SettingSliders.CapMinStep.Store(e.NewValue, _units);
        RefreshLabels();
    }

    void OnMaxAccChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.MaxAccuracyMeters = SettingSliders.CapMaxAcc.Store(e.NewValue, _units);
        RefreshLabels();
    }

    void OnMaxSpeedChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.MaxSpeedKmh = SettingSliders.CapMaxSpeed.Store(e.NewValue, _units);
        RefreshLabels();
    }

    /// <summary>
    /// Fills both chip rows from the current stored values. The milestone selection is checked with
    /// SameKm, while the pulse selection uses plain integer equality. Picking a chip stores and
    /// logs the value, then rebuilds both rows so the highlighted chip follows the new value.
    /// </summary>
    void BuildVoiceChips()
    {
        MilestoneChips.Fill(SettingsSummary.MilestoneChips(CaptureSettings.VoiceMilestoneKm),
            km => SettingsSummary.SameKm(km, CaptureSettings.VoiceMilestoneKm),
            km => SettingsSummary.MilestoneChipUi(km), L.T("capture.voice_milestone.title"),
            km =>
            {
                CaptureSettings.VoiceMilestoneKm = km;
                AppLog.Info("SET", "захват: веха по пути — " + SettingsSummary.MilestoneChip(km));
                BuildVoiceChips();
            });

        PulseChips.Fill(SettingsSummary.PulseChips(CaptureSettings.VoicePulseMinutes),
            m => m == CaptureSettings.VoicePulseMinutes,
            m => SettingsSummary.PulseChip(m), L.T("capture.voice_pulse.title"),
            m =>
            {
                CaptureSettings.VoicePulseMinutes = m;
                AppLog.Info("SET", "захват: пульс по времени — " + SettingsSummary.PulseChip(m));
                BuildVoiceChips();
            });
    }

    /// <summary>
    /// Pairs each CaptureVoice entry's title with whether that voice kind is currently on, and
    /// hands the list to SettingsSummary for the subtitle.
    /// </summary>
    void RefreshSpoken() =>
        SpokenFine.Sub = SettingsSummary.Spoken(CaptureVoice.All.Select(a => (a.TitleRef, CaptureSettings.VoiceOn(a.Kind))));

    void OnCloseChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.CloseMeters = SettingSliders.CapClose.Store(e.NewValue, _units);
        RefreshLabels();
    }

    void OnBackChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.MinPointsBack = (int)Math.Round(e.NewValue);
        RefreshLabels();
    }

    void OnMinAreaChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.MinAreaHectares = SettingSliders.CapMinArea.Store(e.NewValue, _units);
        RefreshLabels();
    }

    /// <summary>
    /// A new array on each access. Each switch is tied to a voice kind only through its ClassId,
    /// which must equal a CaptureVoice.All key.
    /// </summary>
    Switch[] VoiceSwitches => [VoiceStartStopSwitch, VoiceCapturedSwitch, VoiceRejectSwitch,
        VoiceTerrSwitch, VoiceLeaveSwitch, VoiceHolesSwitch];

    /// <summary>
    /// Switches whose ClassId matches no key are left as they are.
    /// </summary>
    void LoadVoiceSwitches()
    {
        foreach (var s in VoiceSwitches)
            if (KindOf(s.ClassId) is { } k)
                s.IsToggled = CaptureSettings.VoiceOn(k);
    }

    /// <summary>
    /// Linear search over CaptureVoice.All. The first matching key wins, and null means the switch
    /// maps to no voice kind.
    /// </summary>
    static CaptureVoiceKind? KindOf(string key)
    {
        foreach (var a in CaptureVoice.All)
            if (a.Key == key) return a.Kind;
        return null;
    }

    void OnVoiceKindToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        // An unmatched switch stores nothing, but the spoken summary is still refreshed.
        if (sender is Switch s && KindOf(s.ClassId) is { } k)
            CaptureSettings.SetVoiceOn(k, e.Value);
        RefreshSpoken();
    }

    void OnTerrAwayChanged(object sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.TerritoryAwayMeters = SettingSliders.CapTerrAway.Store(e.NewValue, _units);
        RefreshLabels();
    }

    /// <summary>
    /// Every label is built from CaptureSettings, not from the sliders, so it shows what was
    /// actually saved after rounding or conversion.
    /// </summary>
    void RefreshLabels()
    {
        PollLabel.Text = L.Unit(CaptureSettings.PollSeconds.ToString(L.NumCulture), "unit.sec");
        var ageS = CaptureSettings.MaxFixAgeSeconds;
        // Zero or less means off, under a minute shows seconds, and above that shows minutes with
        // at most one decimal, e.g. 90 → "1.5" min and 120 → "2" min.
        MaxAgeLabel.Text = ageS <= 0
            ? L.T("common.off")
            : ageS < 60
                ? L.Unit(ageS.ToString(L.NumCulture), "unit.sec")
                : L.Unit((ageS / 60.0).ToString("0.#", L.NumCulture), "unit.min");
        MinStepLabel.Text = SettingLabels.F0Meters(CaptureSettings.MinStepMeters);
        // Accuracy and speed treat zero or less as off. The step, close and territory distances
        // have no off case and always show a number.
        MaxAccLabel.Text = CaptureSettings.MaxAccuracyMeters <= 0
            ? L.T("common.off")
            : SettingLabels.F0Meters(CaptureSettings.MaxAccuracyMeters);
        MaxSpeedLabel.Text = CaptureSettings.MaxSpeedKmh <= 0
            ? L.T("common.off")
            : SettingLabels.F0Kmh(CaptureSettings.MaxSpeedKmh);
        CloseLabel.Text = SettingLabels.F0Meters(CaptureSettings.CloseMeters);
        BackLabel.Text = CaptureSettings.MinPointsBack.ToString();
        TerrAwayLabel.Text = SettingLabels.F0Meters(CaptureSettings.TerritoryAwayMeters);
        MinAreaLabel.Text = SettingLabels.Hectares(CaptureSettings.MinAreaHectares);
    }
    void OnKeepScreenToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.KeepScreenOn = e.Value;  
    }

void OnWakeLockToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.WakeLock = e.Value;
    }

    void OnFlashesToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.ShowFixFlashes = e.Value;
    }

    void OnFileLogToggled(object sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        CaptureSettings.FileLog = e.Value;
    }

    /// <summary>
    /// Three states: the service is absent or unsupported, the app already ignores battery
    /// optimizations, or the app is limited. It is re-queried from OnAppearing, because the buttons
    /// below send the user to system screens.
    /// </summary>
    void RefreshBatteryStatus()
        => BatteryStatusLabel.Text = _battery is not { IsSupported: true } ? L.T("settings.battery.none")
            : _battery.IsIgnoringBatteryOptimizations() ? L.T("settings.battery.ok")
            : L.T("settings.battery.limited");

    /// <summary>
    /// With no service, these buttons do nothing.
    /// </summary>
    void OnBatteryRequestClicked(object sender, EventArgs e) => _battery?.RequestIgnore();
    void OnBatteryOpenClicked(object sender, EventArgs e) => _battery?.OpenBatterySettings();
    void OnVendorAutostartClicked(object sender, EventArgs e) => _battery?.OpenVendorAutostartSettings();

    /// <summary>
    /// After confirmation, applies the preset and reloads only the sources switch and the five
    /// sliders from age to speed, again with handlers muted. The remaining controls, chips and the
    /// spoken summary are not reloaded here.
    /// </summary>
    async void OnSoftPresetClicked(object sender, EventArgs e)
    {
        if (!await this.Host().DisplayAlert(
                L.T("capture.soft.title"), L.T("capture.soft.ask"),
                L.T("capture.soft.apply"), L.T("common.cancel"))) return;
        CaptureSettings.ApplyGamePreset();
        _initializing = true;
        AllSourcesSwitch.IsToggled = CaptureSettings.GpsAllSources;
        MaxAgeSlider.Value = CaptureSettings.MaxFixAgeSeconds;
        PollSlider.Value = CaptureSettings.PollSeconds;
        UnitSliders.Put(MinStepSlider, SettingSliders.CapMinStep, CaptureSettings.MinStepMeters, _units);
        UnitSliders.Put(MaxAccSlider, SettingSliders.CapMaxAcc, CaptureSettings.MaxAccuracyMeters, _units);
        UnitSliders.Put(MaxSpeedSlider, SettingSliders.CapMaxSpeed, CaptureSettings.MaxSpeedKmh, _units);
        _initializing = false;
        RefreshLabels();
    }
    /// <summary>
    /// After confirmation, resets the store and reloads every control in the same order as the
    /// constructor. It then rebuilds the labels, chips and spoken summary; the battery status is
    /// not touched.
    /// </summary>
    async void OnResetClicked(object sender, EventArgs e)
    {
        if (!await this.Host().DisplayAlert(
                L.T("capture.reset.title"), L.T("capture.reset.ask"),
                L.T("common.reset"), L.T("common.cancel"))) return;
        CaptureSettings.ResetToDefaults();
        _initializing = true;
        AllSourcesSwitch.IsToggled = CaptureSettings.GpsAllSources;
        MaxAgeSlider.Value = CaptureSettings.MaxFixAgeSeconds;
        PollSlider.Value = CaptureSettings.PollSeconds;
        UnitSliders.Put(MinStepSlider, SettingSliders.CapMinStep, CaptureSettings.MinStepMeters, _units);
        UnitSliders.Put(MaxAccSlider, SettingSliders.CapMaxAcc, CaptureSettings.MaxAccuracyMeters, _units);
        UnitSliders.Put(MaxSpeedSlider, SettingSliders.CapMaxSpeed, CaptureSettings.MaxSpeedKmh, _units);
        UnitSliders.Put(CloseSlider, SettingSliders.CapClose, CaptureSettings.CloseMeters, _units);
        BackSlider.Value = CaptureSettings.MinPointsBack;
        UnitSliders.Put(MinAreaSlider, SettingSliders.CapMinArea, CaptureSettings.MinAreaHectares, _units);
        LoadVoiceSwitches();
        UnitSliders.Put(TerrAwaySlider, SettingSliders.CapTerrAway, CaptureSettings.TerritoryAwayMeters, _units);
        KeepScreenSwitch.IsToggled = CaptureSettings.KeepScreenOn;
        WakeLockSwitch.IsToggled = CaptureSettings.WakeLock;
        FlashesSwitch.IsToggled = CaptureSettings.ShowFixFlashes;
        FileLogSwitch.IsToggled = CaptureSettings.FileLog;
        _initializing = false;
        RefreshLabels();
        BuildVoiceChips();
        RefreshSpoken();
    }

    /// <summary>
    /// Navigation back is delegated to Nav.Back, which receives both the navigation stack and this
    /// page.
    /// </summary>
    async void OnBackClicked(object sender, EventArgs e)
        => await Nav.Back(Navigation, this);
}
