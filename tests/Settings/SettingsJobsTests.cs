using System.Reflection;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Resources.Styles;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Jobs 4, 43, 44 and 45: the dashboard's switches and strip, the app settings, diagnostics, help.</summary>
// Pages need the process-wide hooks (Essentials, dispatcher) that the host test also sets.
[Collection("host")]
public class SettingsJobsTests
{
    public SettingsJobsTests() => PagePlatform.Install();

    [Fact] // job 43: the voice volume set on the settings page is the one VoiceOut speaks with
    public void VoiceVolumeAndDuckingSetOnSettingsPageAreReadByVoiceOut()
    {
        var page = new SettingsPage(SettingsPart.Voice);
        page.FindByName<Slider>("VoiceVolumeSlider").Value = 40;
        page.FindByName<Picker>("VoiceDuckPicker").SelectedIndex = VoiceAudioRule.All.Length - 1;
        Assert.Equal(40, VoiceSettings.VolumePercent);
        Assert.Equal(VoiceAudioRule.All[^1], VoiceSettings.Duck);
    }

    [Fact] // opening the page shows the stored values and writes nothing back
    public void OpeningSettingsPagesKeepsStoredValues()
    {
        VoiceSettings.VolumePercent = 70;
        RecordingSettings.GpsIntervalMs = 2000;
        var voice = new SettingsPage(SettingsPart.Voice);
        var rec = new RecordingSettingsPage();
        Assert.Equal(70, voice.FindByName<Slider>("VoiceVolumeSlider").Value);
        Assert.Equal(70, VoiceSettings.VolumePercent);
        Assert.Equal(2000, rec.FindByName<Slider>("GpsSlider").Value);
        Assert.Equal(2000, RecordingSettings.GpsIntervalMs);
    }

    [Fact] // a recording threshold set on its page reaches the filter the recorder is built with
    public void RecordingThresholdReachesTheTrackFilter()
    {
        var page = new RecordingSettingsPage();
        page.FindByName<Slider>("MinStepSlider").Value = 20;
        Assert.Equal(20, RecordingSettings.BuildFilterSettings().MinStepMeters);
    }

    [Fact] // job 44: the diagnostics switch turns the diagnostic log on and is remembered
    public void DiagnosticsSwitchTurnsTheLogOn()
    {
        var page = new SettingsPage(SettingsPart.Diagnostics);
        Assert.True(page.FindByName<Border>("DiagCard").IsVisible);
        Assert.False(page.FindByName<Border>("VoiceCard").IsVisible);
        page.FindByName<Switch>("MapDebugSwitch").IsToggled = true;
        Assert.True(DiagLog.IsEnabled);
        Assert.True(RecordingSettings.MapDebugLog);
    }

    [Fact] // job 45: the help markdown is rendered offline into collapsible sections, opened at the asked one
    public async Task HelpMarkdownIsRenderedToHtmlAndOpensAtItsSection()
    {
        var md = Path.Combine(Directory.CreateTempSubdirectory("help").FullName, "HELP.md");
        File.WriteAllText(md, "# Справка\n## Сборка {#build}\nНажмите **Пуск**.\n- первый\n- второй\n");
        var page = new HelpPage(md, "Справка", "build");
        await (Task)typeof(HelpPage).GetMethod("LoadHelpAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, null)!;
        var html = ((HtmlWebViewSource)((WebView)page.FindByName<ContentView>("HelpHost").Content).Source).Html;
        Assert.Contains("<details class=\"sec\" id=\"build\">", html);
        Assert.Contains("<p>Нажмите <strong>Пуск</strong>.</p>\n<ul>\n<li>первый</li>", html);
        Assert.Contains("goTo('build');", html);
    }

    [Fact] // job 4: broadcast can't be switched on signed out, and the switch then shows off
    public async Task BroadcastSwitchSignedOutAsksForSignInAndStaysOff()
    {
        var api = new ApiClient { State = new AppState() };
        var rec = new TrackRecorder(api);
        var (result, _) = await RideSwitches.BroadcastAsync(api, rec, true);
        Assert.Equal(SwitchResult.NeedLogin, result);
        Assert.False(BroadcastSwitchRule.Toggle(rec.IsBroadcasting, LiveBroadcastSettings.Enabled, false));
    }

    [Theory] // the strip under the tabs: catch-up text first, then offline, else hidden
    [InlineData("  3 tracks  ", AppLink.SignedInOffline, StripKind.CatchUp, "3 tracks")]
    [InlineData(" ", AppLink.SignedInOffline, StripKind.Offline, StatusStripRule.OfflineText)]
    [InlineData(null, AppLink.SignedInOnline, StripKind.Hidden, "")]
    public void StatusStripPicksWhatToShow(string? catchUp, AppLink link, StripKind kind, string text)
        => Assert.Equal((kind, text), StatusStripRule.Pick(catchUp!, link));
}

/// <summary>What the phone gives pages in a test: preferences and folders in memory and a temp
/// folder, a main thread that runs at once, and the app's palette.</summary>
static class PagePlatform
{
    static readonly object Gate = new();

    public static void Install()
    {
        lock (Gate)
        {
            MapPlatform.Install();   // preferences and folders (tests/Map)
            Hook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => true), (Action<Action>)(a => a()));
            DispatcherProvider.SetCurrent(new Inline());
            if (Application.Current != null) return;
            Application.Current = new Application();
            Application.Current.Resources.MergedDictionaries.Add(new DarkTheme());
        }
    }

    static void Hook(Type t, string name, params object[] args) =>
        t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    sealed class Inline : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        public IDispatcher? GetForCurrentThread() => this;
    }
}
