using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Pages;

namespace EucAppProject.Mobile;

/// <summary>
/// Composition root for the desktop build: platform-only services are registered as no-op or "None"
/// implementations, so features depending on them stay inert instead of failing to resolve.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Initialises the bundled SQLite native library. Must run before any DB
        // access.
        SQLitePCL.Batteries_V2.Init();
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        builder.Services.AddSingleton<RemoteConfig>();
        builder.Services.AddSingleton<AppState>(_ =>
        {
            var st = new AppState
            {
                // Recompute on every re-check too, so turning Wi-Fi/Data off and
                // back on is picked up as soon as the next check runs.
                PlatformConnected = () =>
                    { try { return Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet; } catch { return true; } },
            };
            // Re-check instantly the moment the OS reports a network change (Wi-Fi toggled
            // in settings) rather than waiting out the poll interval.
            try { Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged +=
                      (_, __) => st.Poke(); } catch { }
            return st;
        });
        builder.Services.AddSingleton<ApiClient>(sp =>
        {
            var a = new ApiClient();
            a.State = sp.GetRequiredService<AppState>();
            // Restore the persisted sign-in + cached profile, so the last run's data
            // shows without a re-login.
            a.Profile = new ProfileCache(Path.Combine(FileSystem.AppDataDirectory, "profile.json"));
            // Chat cache location and logging are set on static members as a side effect of the
            // first ApiClient resolution, so they are unset until something requests ApiClient.
            ChatCache.Root = Path.Combine(FileSystem.CacheDirectory, "chatcache");
            ChatCache.Note = m => AppLog.Info("CHAT", m);
            return a;
        });
        builder.Services.AddSingleton<RealtimeService>();
        builder.Services.AddSingleton<PushService>();
        builder.Services.AddSingleton<LogoutHooks>();
        builder.Services.AddSingleton<IBatteryOptimization, BatteryOptimizationNoop>();
        builder.Services.AddSingleton<INotifyAccess, NotifyAccessNoop>();
        builder.Services.AddSingleton<IVoiceEngines, VoiceEnginesNoop>();
        builder.Services.AddSingleton<IVoiceFocus, VoiceFocusNoop>();
        builder.Services.AddSingleton<ICaptureLocationSource, CaptureLocationSourceDefault>();
        // The shared wrapper around the empty sensor source gives every consumer of IDragSensors
        // the same instance.
        builder.Services.AddSingleton<IDragSensors>(_ => new DragSensorsShared(new DragSensorsNone()));
        // Registered before DragStore and WheelSession but resolved lazily, so registration order
        // does not matter; both are singletons, so the calibrator and the rest of the app share
        // one store and one session.
        builder.Services.AddSingleton<DragAutoCalib>(sp => new DragAutoCalib(
            sp.GetRequiredService<IDragSensors>(), new DragWheelFeed(sp.GetRequiredService<WheelSession>()),
            sp.GetRequiredService<DragStore>(), FileSystem.AppDataDirectory,
            t => DragVoice.Say(t, true),
            DragAutoCalibPermission.LocationGranted,
            // Read the store's current thresholds, so learned values accumulate rather
            // than being reset each time.
            sp.GetRequiredService<DragStore>().AutoCalibThresholds));
        builder.Services.AddSingleton<ArtifactWatch>(sp => new ArtifactWatch(sp.GetRequiredService<ApiClient>(),
            sp.GetRequiredService<ICaptureLocationSource>(), sp.GetRequiredService<WheelSession>()));
        builder.Services.AddSingleton<DragStore>(_ => new DragStore(Path.Combine(FileSystem.AppDataDirectory, "drag.json")));
        builder.Services.AddSingleton<IDragyLink, DragyLinkNone>();
        builder.Services.AddSingleton<DragySession>();
        builder.Services.AddSingleton<IWheelLink, WheelLinkNoop>();
        builder.Services.AddSingleton<IFileSaver, Platforms.Windows.FileSaverWindows>();
        builder.Services.AddSingleton<IWebViewRuntime, WebViewRuntimeNoop>();
        builder.Services.AddSingleton<TrackRecorder>();
        builder.Services.AddSingleton<ISmsSender, SmsSenderNoop>();
        builder.Services.AddSingleton<FallAlertSender>();
        builder.Services.AddSingleton<LocalTrackStore>();
        builder.Services.AddSingleton<LocalPointStore>();
        builder.Services.AddSingleton<CatchUpUploader>();
        // Both callbacks are inert here: the first always reports false and the second does
        // nothing.
        builder.Services.AddSingleton<RecordingResumeManager>(sp => new RecordingResumeManager(
            sp.GetRequiredService<ApiClient>(),
            () => false,
            () => { }));
        builder.Services.AddSingleton<WheelSession>(sp =>
        {
            var link = sp.GetRequiredService<IWheelLink>();
            var source = sp.GetRequiredService<ICaptureLocationSource>();
            var s = new WheelSession(link, source, FileSystem.AppDataDirectory)
            { LogLevel = WheelSettings.LogLevel, Motion = new RideMotionMaui() };
            // Skill announcements are gated on the on-device voice setting.
            s.SkillVoiceOn = () => SkillPrefs.Voice;
            // The hub gets a factory, not the client itself, so ApiClient is looked up only when
            // needed; GetService returns null rather than throwing if it cannot be resolved.
            SkillHub.Attach(s, () => sp.GetService<ApiClient>());
            WheelRideStatsSync.Attach(s, () => sp.GetService<ApiClient>(), FileSystem.AppDataDirectory);
            // Alerts: seed the session's thresholds + enabled flags.
            WheelAlertSettings.Apply(s.Alerts);
            s.ManualCellsFor = WheelAlertSettings.ManualCellsFor;
            s.LegacyCells = () => WheelAlertSettings.LegacyCells;
            // Current-draw warning threshold (per wheel), remembered so the status row
            // can tint itself live instead of only at connect-time.
            s.CurrentSignFor = WheelAlertSettings.CurrentSignFor;
            s.SaveCurrentSign = WheelAlertSettings.SetCurrentSign;
            WheelPulseSettings.Apply(s.Pulse);
            WheelSettings.Apply(s);
            // The fourth argument separates ordinary announcements (false) from urgent ones
            // (true); SpeakAs also passes a log tag.
            s.Speak = text => VoiceOut.Speak("WHEEL", text, true, false); // the rider's "voice" setting
            s.SpeakUrgent = text => VoiceOut.Speak("WHEEL", text, true, true); // safety: bypass it, interrupt
            s.SpeakAs = (text, logAs) => VoiceOut.Speak("WHEEL", text, true, false, logAs);
            // Keeping the app alive while a wheel is connected is a no-op here.
            s.KeepAlive = _ => { };
            return s;
        });

        builder.Services.AddTransient<LoginPage>();
        builder.Services.AddTransient<RidePage>();
        builder.Services.AddTransient<TabMapPage>();
        builder.Services.AddTransient<TabLivePage>();
        builder.Services.AddTransient<TabTracksPage>();
        builder.Services.AddTransient<TabPeoplePage>();
        builder.Services.AddTransient<TabWheelPage>();
        builder.Services.AddTransient<MapTestPage>();
        builder.Services.AddTransient<MapRecordPage>();
        builder.Services.AddTransient<MapLivePage>();
        builder.Services.AddTransient<CommunityPage>();

        // Static hooks below are set only after Build, so nothing resolved during registration can
        // rely on them.
        var app = builder.Build();
        // The overlay export uses the same per-wheel cell counts as the alerts.
        OverlayExport.ManualCellsFor = WheelAlertSettings.ManualCellsFor;
        OverlayExport.LegacyCells = () => WheelAlertSettings.LegacyCells;
        // The WebView chat player's announcements are "side" messages → through the focus
        // so a call/music/nav ducks only 'auto' ones and resumes with 'wait' after a beep.
        try { VoiceOut.UseFocus(app.Services.GetRequiredService<IVoiceFocus>()); } catch { }
        return app;
    }
}
