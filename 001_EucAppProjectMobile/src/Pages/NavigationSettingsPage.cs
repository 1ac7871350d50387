/*
 * Shows and edits the stored navigation settings: GPS interval, GPS sources, wake lock, screen-on,
 * file log, GPS alarm, heartbeat chips and battery optimization status. The constructor loads
 * values from NavigationSettings into the controls while _initializing is raised, so the change
 * handlers fired by that load do not write back. After that, each handler clamps or converts the
 * new value, writes it straight to NavigationSettings and refreshes its label. Battery controls go
 * through an optional IBatteryOptimization service, whose status is read again on every
 * appearance.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class NavigationSettingsPage : ContentPage
{
    /// <summary>
    /// True only while the constructor fills the controls; every change handler checks it so that
    /// loading values does not save them again.
    /// </summary>
    bool _initializing;
    readonly UnitSystem _units = L.Units;
    /// <summary>
    /// Null when there is no current platform application or no registered service; every use below
    /// checks for null first.
    /// </summary>
    readonly IBatteryOptimization? _battery =
        IPlatformApplication.Current?.Services.GetService<IBatteryOptimization>();

    public NavigationSettingsPage()
    {
        InitializeComponent();

        // Кнопку производителя показываем только там, где она нужна.
        if (_battery is { HasVendorAutostart: true })
        {
            VendorAutostartCard.IsVisible = true;
            VendorAutostartButton.Text = L.F("settings.autostart.open_vendor", _battery.VendorName);
        }
        Crumbs.SetPath([
            (L.T("tab.home"), () => Nav.GoHome(Navigation)!),
            (L.T("tab.tracks"), () => Nav.GoToSection(Navigation)),
            (L.T("nav_settings.title"), null),
        ]);

        // Setting a control's Value or IsToggled raises its change event. Without the flag, those
        // events would store rounded, clamped or converted values over the saved ones.
        _initializing = true;
        GpsIntervalSlider.Value = NavigationSettings.GpsIntervalMs;
        AllSourcesSwitch.IsToggled = NavigationSettings.GpsAllSources;
        WakeLockSwitch.IsToggled = NavigationSettings.WakeLock;
        KeepScreenSwitch.IsToggled = NavigationSettings.NavKeepScreenOn;
        FileLogSwitch.IsToggled = NavigationSettings.FileLog;
        GpsAlarmSwitch.IsToggled = NavigationSettings.GpsAlarm;
        GpsAlarmSilenceSlider.Value = NavigationSettings.GpsAlarmSilenceSec;
        UnitSliders.Put(GpsAlarmAccSlider, SettingSliders.GpsAlarmAcc,
            NavigationSettings.GpsAlarmAccuracyM, _units);
        _initializing = false;

        // Labels are refreshed once the flag is down, because during loading only the silence and
        // accuracy handlers refresh them.
        RefreshGpsIntervalLabel();
        RefreshGpsAlarmLabels();
        // Цикл «осталось» — два ряда простых чипов.
        BuildHbChips();
        RefreshBatteryStatus();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Вернулись из настроек батареи — обновим плашку статуса.
        RefreshBatteryStatus();
    }

    void OnGpsIntervalChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing)
            return;

        // Квант 100 мс.
        NavigationSettings.GpsIntervalMs = Math.Clamp((int)Math.Round(e.NewValue / 100.0) * 100, 500, 5000);
        RefreshGpsIntervalLabel();
    }

    void RefreshGpsIntervalLabel() => GpsIntervalLabel.Text = L.Unit(NavigationSettings.GpsIntervalMs.ToString(L.NumCulture), "unit.ms");

    void BuildHbChips()
    {
        // Метры и минуты — две части цикла.
        Chips.Fill(HbMetersChips, SettingsSummary.HeartbeatMeterChips(NavigationSettings.HeartbeatMeters),
            m => m == NavigationSettings.HeartbeatMeters, m => SettingsSummary.MetersChipUi(m),
            L.T("nav_settings.remaining.describe"), m =>
        {
            NavigationSettings.HeartbeatMeters = m;
            AppLog.Info("SET", $"навигация: «осталось» каждые {SettingsSummary.MetersChip(m)}");
            BuildHbChips();
        });
        Chips.Fill(HbMinutesChips, SettingsSummary.HeartbeatMinuteChips(NavigationSettings.HeartbeatMinutes),
            m => m == NavigationSettings.HeartbeatMinutes, SettingsSummary.PulseChip,
            L.T("nav_settings.quiet.title"), m =>
        {
            NavigationSettings.HeartbeatMinutes = m;
            AppLog.Info("SET", $"навигация: «осталось» после тишины {SettingsSummary.PulseChip(m)}");
            BuildHbChips();
        });
    }

    void OnGpsAlarmToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;

        NavigationSettings.GpsAlarm = e.Value;
    }

    void OnGpsAlarmSilenceChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing)
        {
            // Перестройка значения слайдера зовёт обработчик в момент построения
            // страницы; ярлык должен показать сохранённое, не стирая его дефолтом.
            RefreshGpsAlarmLabels();
            return;
        }

        // The value is rounded to 5-second steps and kept within 5–60. For example, 22 gives 4.4,
        // which rounds to 4 and stores 20. A value of 2 gives 0.4, which rounds to 0 and is
        // clamped up to 5.
        NavigationSettings.GpsAlarmSilenceSec = Math.Clamp((int)Math.Round(e.NewValue / 5.0) * 5, 5, 60);
        RefreshGpsAlarmLabels();
    }

    void OnGpsAlarmAccChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing)
        {
            RefreshGpsAlarmLabels();
            return;
        }

        // This passes the same unit system that Put received when the slider was filled, so
        // reading and writing use one conversion.
        NavigationSettings.GpsAlarmAccuracyM =
            SettingSliders.GpsAlarmAcc.Store(e.NewValue, _units);
        RefreshGpsAlarmLabels();
    }

    void RefreshGpsAlarmLabels()
    {
        GpsAlarmSilenceLabel.Text = L.Unit(NavigationSettings.GpsAlarmSilenceSec.ToString(L.NumCulture), "unit.sec");
        GpsAlarmAccLabel.Text = SettingLabels.GpsMeters(NavigationSettings.GpsAlarmAccuracyM);
    }

    void OnAllSourcesToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;

        NavigationSettings.GpsAllSources = e.Value;
    }

    void OnWakeLockToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;

        NavigationSettings.WakeLock = e.Value;
    }

    void OnFileLogToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;

        NavigationSettings.FileLog = e.Value;
    }

    void OnKeepScreenToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing)
            return;

        NavigationSettings.NavKeepScreenOn = e.Value;
    }

    void RefreshBatteryStatus()
    {
        // When the service is missing or reports no support, the label shows the "none" text and
        // nothing else is queried.
        if (_battery == null || !_battery.IsSupported)
        {
            BatteryStatusLabel.Text = L.T("settings.battery.none");
            return;
        }

        BatteryStatusLabel.Text = _battery.IsIgnoringBatteryOptimizations()
            ? L.T("settings.battery.ok")
            : L.T("settings.battery.limited");
    }

    /// <summary>
    /// These buttons do nothing when the service is absent.
    /// </summary>
    void OnBatteryRequestClicked(object? sender, EventArgs e) => _battery?.RequestIgnore();

    void OnBatteryOpenClicked(object? sender, EventArgs e) => _battery?.OpenBatterySettings();

    void OnVendorAutostartClicked(object? sender, EventArgs e) => _battery?.OpenVendorAutostartSettings();

    /// <summary>
    /// Uses async void because it is an event handler, so an exception from Nav.Back is not
    /// returned to a caller.
    /// </summary>
    async void OnBackClicked(object? sender, EventArgs e)
    {
        await Nav.Back(Navigation, this);
    }

    async void OnMenuClicked(object? sender, EventArgs e) => await Shell.Current.GoToAsync("//main");

    async void OnHintClicked(object? sender, EventArgs e)
    {
        // The button's ClassId is used as the hint key, and buttons without one are ignored.
        if (sender is Button b && !string.IsNullOrEmpty(b.ClassId))
            await SettingsHints.ShowAsync(this, b.ClassId);
    }
}
