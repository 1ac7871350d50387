/*
 * Lets the user switch live location broadcasting on or off, pick a role, and cancel all of their
 * hunts. The constructor and LoadValues copy stored LiveBroadcastSettings into the switch and the
 * role binding while _initializing is set, so these programmatic changes are not written back or
 * sent. Turning the switch on needs location permission, then marks settings enabled and starts
 * the recorder's broadcast. The role setter saves the role and, while enabled, asks the service to
 * send at once. OnAppearing redraws the three-state status and the hunt indicator from static
 * service counters.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

public partial class LiveBroadcastPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Resolved from the app's service container and may be null, in which case start and stop are
    /// skipped and the status can never reach the live state.
    /// </summary>
    private readonly TrackRecorder? _recorder;
    /// <summary>
    /// While true, OnMasterToggled returns at once and the SelectedRole setter stops after raising
    /// PropertyChanged, so UI changes made by code do not persist settings or trigger sends.
    /// </summary>
    private bool _initializing;

    public LiveBroadcastPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // The page is its own binding source, so the XAML role selector binds directly to
        // SelectedRole.
        BindingContext = this;
        _recorder = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<TrackRecorder>();

        LoadValues();
        // В-26: «Как охотиться» зависит от региональной единицы (км/м или mi/ft).
        HowToHuntLabel.Text = L.Units == Shared.UnitSystem.Imperial
            ? L.F("live.how_hunt_imp", UnitText.Km(1, decimals: 0), UnitText.Meters(25, decimals: 0))
            : L.T("live.how_hunt");
        // Хлебные крошки
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.live"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.live.fox_hunt"), null));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshStatus();
        RefreshHuntIndicator();
    }

    // =====================================================================
    //   Индикатор «на меня охотятся» + отмена охоты
    // =====================================================================

    private void RefreshHuntIndicator()
    {
        // Both counters are read from static LiveBroadcastService state, so the indicator only
        // reflects what the service last stored.
        int chasing = LiveBroadcastService.HuntersOnMe;
        int myTargets = LiveBroadcastService.MyHuntTargets;
        // Zero or negative on both sides hides the indicator. Otherwise, for example chasing = 2
        // and myTargets = 0, the "on_me" text is formatted with 2.
        if (chasing <= 0 && myTargets <= 0)
        {
            HuntIndicator.IsVisible = false;
            return;
        }
        string text;
        if (chasing > 0 && myTargets > 0)
            text = L.F("live.hunt.both", chasing, myTargets);
        else if (chasing > 0)
            text = L.F("live.hunt.on_me", chasing);
        else
            text = L.F("live.hunt.targets", myTargets);
        HuntIndicatorLabel.Text = text;
        HuntIndicator.IsVisible = true;
    }

    private async void OnCancelHunts(object? sender, EventArgs e)
    {
        // The button stays disabled across every awaited call, and the finally block re-enables it
        // on each exit path, including the early returns.
        CancelHuntButton.IsEnabled = false;
        try
        {
            // Получаем текущие охоты пользователя и отменяем все.
            var hunts = await _api.GetMyHuntsAsync();
            // A null result is shown as a load failure in StatusLabel, and the indicator is left
            // as it was.
            if (hunts == null)
            {
                StatusLabel.Text = L.T("live.status.hunts_failed");
                StatusLabel.IsVisible = true;
                return;
            }
            var toCancel = new List<Guid>();
            if (hunts.AsHunter != null) toCancel.AddRange(hunts.AsHunter.Select(h => h.HuntId));
            if (hunts.AsFox != null) toCancel.AddRange(hunts.AsFox.Select(h => h.HuntId));
            // With no hunts in either role, the indicator is simply hidden and no status message
            // appears.
            if (toCancel.Count == 0) { HuntIndicator.IsVisible = false; return; }

            // Hunts are cancelled one request at a time, first those as hunter and then those as
            // fox. The indicator is hidden only after the loop ends.
            foreach (var id in toCancel)
            {
                await _api.HuntCancelAsync(id);
            }
            HuntIndicator.IsVisible = false;
            StatusLabel.Text = L.T("live.status.hunts_ended");
            StatusLabel.IsVisible = true;
        }
        finally
        {
            CancelHuntButton.IsEnabled = true;
        }
    }

    private void LoadValues()
    {
        _initializing = true;
        MasterSwitch.IsToggled = LiveBroadcastSettings.Enabled;
        // The backing field starts at 0, so a stored role of 0 would otherwise be skipped by the
        // setter's equality check. Using -1 forces the assignment through.
        _selectedRole = -1; // форсируем сеттер при первом выборе
        SelectedRole = LiveBroadcastSettings.Role;
        // обновляем привязку RadioButtonGroup после флага
        Dispatcher.Dispatch(() =>
        {
            _initializing = true;
            OnPropertyChanged(nameof(SelectedRole));
            _initializing = false;
        });
        _initializing = false;
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        bool enabled = LiveBroadcastSettings.Enabled;

        // Визуально различаем «вкл, живая трансляция идёт» (акцент) ·
        // «включено, но wait GPS-fix» (золотой) · «выключено» (серый).
        if (_recorder is not null && _recorder.IsBroadcasting)
        {
            StatusDot.TextColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["Accent"];
            StatusLabel.Text = L.T("live.status.on");
        }
        else if (enabled)
        {
            StatusDot.TextColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["GoldBright"];
            StatusLabel.Text = L.T("live.status.starting");
        }
        else
        {
            StatusDot.TextColor = (Color)Microsoft.Maui.Controls.Application.Current!.Resources["TextFaint"];
            StatusLabel.Text = L.T("live.status.off");
        }
    }

    private async void OnBackClicked(object? sender, EventArgs? e)
    {
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", $"«назад»: {ex.GetType().Name}"); }
    }

    private async void OnMasterToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;

        if (e.Value)
        {
            // Разрешение на геолокацию
            if (!await EnsureLocationPermissionAsync())
            {
                await DisplayAlert(L.T("live.no_loc.title"),
                    L.T("live.no_loc.body"),
                    L.T("common.ok"));
                // The switch is reset under the flag so that the Toggled event this raises does
                // not run the handler again.
                _initializing = true;
                MasterSwitch.IsToggled = false;
                _initializing = false;
                return;
            }
            // Помечаем как «включено» и запускаем трансляцию.
            LiveBroadcastSettings.Enabled = true;
            LiveBroadcastSettings.StartedAtUtc = DateTime.UtcNow;
            if (_recorder is not null)
                await _recorder.StartBroadcastAsync();
            // DelayedStatusRefresh is started without being awaited. About 1200 ms later it
            // repaints the status, which can move it from "starting" to "on" once the recorder
            // reports IsBroadcasting.
            RefreshStatus();
            // ещё раз обновим статус чуть позже
            DelayedStatusRefresh();
        }
        else
        {
            LiveBroadcastSettings.Enabled = false;
            LiveBroadcastSettings.StartedAtUtc = null;
            if (_recorder is not null)
                await _recorder.StopBroadcastAsync();
            RefreshStatus();
        }
    }

    /// <summary>Через 1.2 с обновить статус.</summary>
    private async Task DelayedStatusRefresh()
    {
        await Task.Delay(TimeSpan.FromMilliseconds(1200));
        RefreshStatus();
    }

    private async void OnOpenLeaderboard(object? sender, EventArgs e)
    {
        await Nav.OpenLeaderboard(Navigation, _api);
    }

    /// <summary>
    /// Role codes used by the setter: 0 means none, 1 fox, 2 hunter. The same integer is stored in
    /// LiveBroadcastSettings.Role.
    /// </summary>
    private int _selectedRole; // 0=none, 1=fox, 2=hunter
    public int SelectedRole
    {
        get => _selectedRole;
        set
        {
            // Setting the current value again does nothing at all, with no notification and no
            // persistence.
            if (_selectedRole == value) return;
            _selectedRole = value;
            OnPropertyChanged();
            if (_initializing) return;

            LiveBroadcastSettings.Role = value;

            // Если уже вещаем — применяем роль в реальном времени.
            if (LiveBroadcastSettings.Enabled)
            {
                RequestImmediateLiveSend();
            }
            // если интеграция не включена, но пользователь выбрал роль — показываем
            // подсказку «не забудь включить интеграцию»
            if (value != 0 && !LiveBroadcastSettings.Enabled)
            {
                // The hint appears only when a real role is chosen while broadcasting is off. Any
                // other choice hides StatusLabel.
                StatusLabel.Text = L.T("live.status.role_hint");
                StatusLabel.IsVisible = true;
            }
            else
            {
                StatusLabel.IsVisible = false;
            }
        }
    }

    private static void RequestImmediateLiveSend() => LiveBroadcastService.RequestSendNow();

    /// <summary>Разрешение на геолокацию: LocationWhenInUsePermission достаточно для foreground-трекинга.</summary>
    private static async Task<bool> EnsureLocationPermissionAsync()
    {
        try
        {
            // The user is prompted only when the permission is not already granted. Any exception
            // from the permission API is treated as a denial.
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return status == PermissionStatus.Granted;
        }
        catch { return false; }
    }
}
