using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile;

/// <summary>
/// The application: the dark palette from Resources/Styles/DarkTheme.xaml, one window holding the
/// AppShell, and the start-up of what MauiProgram registers and the pages read.
/// </summary>
public partial class App : Application
{
    /// <summary>The running application; null before it is built.</summary>
    public static App? Instance { get; private set; }

    readonly IServiceProvider _services;
    /// <summary>Kept here: its timer lives as long as the app.</summary>
    readonly ActivityReporter _activity;

    public App(IServiceProvider services)
    {
        Instance = this;
        _services = services;
        // Language, diagnostics and the crash file come first: everything after them may log or
        // read a translation.
        L.Init();
        DiagLog.Init();
        CrashCatcher.Init(FileSystem.AppDataDirectory, EucAppProject.Shared.AppInfo.ProjectVersion);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) CrashCatcher.Write(ex, "AppDomain.UnhandledException");
        };
        AppUpdateLog.NoteLaunch(EucAppProject.Shared.AppInfo.ProjectVersion);
        InitializeComponent();
        // The saved text scale: the pages read the Fs* sizes from the resources.
        FontSizes.Apply();

        // The saved config answers at once; the fresh one follows from the network.
        var api = services.GetRequiredService<ApiClient>();
        var config = services.GetRequiredService<RemoteConfig>();
        api.SetBaseUrl(config.LoadSavedNow().ApiBaseUrl);
        _ = Task.Run(async () => api.SetBaseUrl((await config.LoadAsync()).ApiBaseUrl));
        // Once per application lifetime: binds the sign-in and sign-out hooks to the API client.
        services.GetRequiredService<LogoutHooks>();
        AppLogUploader.Start(api.PostAppLogBatchAsync, () => api.State?.CanGoOnline == true,
            () => Preferences.Get("device_id", ""), api.PostAppLogBatchGzAsync);
        _ = Task.Run(() => services.GetRequiredService<CatchUpUploader>().RunAsync());
        services.GetRequiredService<ArtifactWatch>().Start();
        services.GetRequiredService<DragAutoCalib>().Start();
        var rec = services.GetRequiredService<TrackRecorder>();
        // Тревога падения открывается поверх того, что сейчас на экране.
        rec.FallAlarmRaised += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (Shell.Current?.Navigation is { } nav)
                _ = Nav.Push(nav, new Pages.FallAlarmPage(rec, services.GetRequiredService<FallAlertSender>()));
        });
        // Объявление администратора показывается поверх того, что сейчас на экране.
        services.GetRequiredService<RealtimeService>().OnBroadcastNotice += (title, text) => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (Shell.Current?.CurrentPage is { } page) _ = page.DisplayAlertAsync(title, text, "OK");
        });
        _activity = new ActivityReporter(api, () => rec.IsBroadcasting, () => rec.IsRecording,
            () => new CaptureRunner(api).IsRunning, () => services.GetRequiredService<WheelSession>().IsConnected);
        _activity.Start();
    }

    protected override Window CreateWindow(IActivationState? activationState) => new Window(new AppShell());

    /// <summary>A ride the last run left unfinished: RecordingResumeManager decides, the app applies it.</summary>
    protected override void OnStart() => _ = Task.Run(async () =>
    {
        try
        {
            var rec = _services.GetRequiredService<TrackRecorder>();
            var d = await _services.GetRequiredService<RecordingResumeManager>().EvaluateAsync(rec.IsRecording);
            if (d.UnfinishedRide is not { } ride) return;
            // Asked: finishing closes it on the server, otherwise it goes on.
            if (d.Action == ResumeAction.AskUser && await MainThread.InvokeOnMainThreadAsync(() => Windows[0].Page!.DisplayAlertAsync(
                    L.T("app.resume.finish"), ride.Title, L.T("notif.nav.action_end"), L.T("common.continue"))))
                await _services.GetRequiredService<ApiClient>().FinishRideAsync(ride.Id);
            else await rec.ResumeAsync(ride.Id);
        }
        catch (Exception ex) { AppLog.Warn("REC", "прошлая поездка: " + ex.GetType().Name); }
    });

    /// <summary>Back in the app: the speech engine is asked again, an open chat gets its hub back.</summary>
    protected override void OnResume()
    {
        SpeechStatus.OnResumed();
        _ = _services.GetRequiredService<RealtimeService>().EnsureAliveAsync();
    }

    /// <summary>What keeps the look from changing now; null — nothing.</summary>
    public string? ThemeBusy()
    {
        var rec = _services.GetService<TrackRecorder>();
        var wheel = _services.GetService<WheelSession>();
        // The capture session is one for the app, whichever runner asks.
        var capture = new CaptureRunner(_services.GetRequiredService<ApiClient>()).IsRunning;
        return UiThemeSwitchRule.Busy(new UiThemeSwitchRule.BusyState(
            rec?.IsRecording == true, capture, false, NavigationSession.IsActive,
            RiderFollow: RiderFollow.IsGoing, Broadcast: rec?.IsBroadcasting == true,
            WheelConnected: wheel?.IsConnected == true, WheelKmh: wheel?.State.SpeedKmh ?? 0));
    }

    /// <summary>Applies the chosen palette and accent: resources are rewritten and the Shell is
    /// rebuilt on them. False when something is busy (see <see cref="ThemeBusy"/>).</summary>
    public Task<bool> ApplyThemeAsync(string why)
    {
        if (ThemeBusy() is { } busy)
        {
            AppLog.Info("UI", $"тема отложена ({why}): {busy}");
            return Task.FromResult(false);
        }
        var wasLight = UiTheme.P.IsLight;
        var from = UiTheme.P.Key;
        UiTheme.Reload();
        if (UiThemeSwitchRule.MapFollowNeeded(wasLight, UiTheme.P.IsLight)) MapThemeStore.FollowApp(UiTheme.P.IsLight);
        AppLog.Info("UI", UiThemeSwitchRule.LogLine(from, UiTheme.P.Key) + $" ({why})");
        RebuildShell();
        return Task.FromResult(true);
    }

    /// <summary>Applies the chosen language and units: the book is reloaded and the Shell is
    /// rebuilt on it. False when something is busy.</summary>
    public Task<bool> ApplyLanguageAsync(string why)
    {
        if (ThemeBusy() is { } busy)
        {
            AppLog.Info("LANG", $"язык отложен ({why}): {busy}");
            return Task.FromResult(false);
        }
        L.Reload();
        AppLog.Info("LANG", $"язык {L.Lang} ({why})");
        RebuildShell();
        return Task.FromResult(true);
    }

    public async Task ThemeFailedAsync(Exception ex, string why)
    {
        AppLog.Warn("UI", $"тема не применилась ({why}): {ex.GetType().Name}");
        await Alert(UiThemeSwitchRule.FailMessage);
    }

    public async Task LanguageFailedAsync(Exception ex, string why)
    {
        AppLog.Warn("LANG", $"язык не применился ({why}): {ex.GetType().Name}");
        await Alert(UiThemeSwitchRule.FailMessage);
    }

    void RebuildShell()
    {
        if (Windows.FirstOrDefault() is { } window) window.Page = new AppShell();
    }

    async Task Alert(string text)
    {
        try { if (Windows.FirstOrDefault()?.Page is { } page) await page.DisplayAlert("", text, "OK"); }
        catch { }
    }
}
