using System.Text.Json;
using EucAppProject.Host;
using EucAppProject.Mobile;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map.MapLibreWeb;
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>The ride, profile, map and drag hub pages in the headless host, against the backend stand-in.</summary>
[Collection("host")]
public class HostPageTests
{
    static TextView Start(string? api = null)
    {
        HeadlessPlatform.Install(Path.Combine(Path.GetTempPath(), "euc-host-test-" + Guid.NewGuid().ToString("N")));
        if (api != null)
        {
            var cfg = new RemoteConfig().LoadSavedNow();
            cfg.ApiBaseUrl = api + "/api/";
            Preferences.Set("app_config_json", JsonSerializer.Serialize(cfg));
        }
        var view = new TextView(HeadlessPlatform.Start(MauiProgram.CreateMauiApp));
        Settle(view, 500);
        return view;
    }

    static T Get<T>() where T : notnull => IPlatformApplication.Current!.Services.GetRequiredService<T>();

    // The main loop runs while waiting, as the host's does; the shown page gets its handler.
    static void Settle(TextView view, int ms, Func<bool>? until = null)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end && until?.Invoke() != true) { HeadlessPlatform.Main.RunOne(50); HeadlessPlatform.Show(view.Current); }
    }

    static IEnumerable<string> Texts(TextView view) => view.Current.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text);

    /// <summary>The backend stand-in on a free loopback port, started and stopped off the host's main loop.</summary>
    sealed class Backend : IDisposable
    {
        readonly Microsoft.AspNetCore.Builder.WebApplication _app = Task.Run(() => EucAppProject.Backend.Api.StartAsync()).Result;
        public string Url => _app.Urls.First();
        public void Dispose() => Task.Run(() => _app.DisposeAsync().AsTask()).Wait();
    }

    // The test thread is the host's main thread: awaited work goes on while it is pumped.
    internal static T Wait<T>(Task<T> t) { while (!t.IsCompleted) HeadlessPlatform.Main.RunOne(50); return t.Result; }
    internal static void Wait(Task t) => Wait(t.ContinueWith(_ => 0));

    static void Go(TextView view, string route) { Wait(Shell.Current.GoToAsync(route)); Settle(view, 800); }

    [Fact] // job 4: with no saved wheel the switch turns back and says so, instead of "disconnected"
    public void A_refused_ride_switch_turns_back_without_acting_as_switched_off()
    {
        var view = Start();
        var ride = Assert.IsType<RidePage>(view.Current);
        var wheel = ride.GetVisualTreeDescendants().OfType<Switch>().First();
        wheel.IsToggled = true;
        Settle(view, 500);
        var said = ride.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList();
        Assert.False(wheel.IsToggled);
        Assert.Contains(L.T("control.switch.wheel_none"), said);
        Assert.DoesNotContain(L.T("control.switch.wheel_off"), said);
    }

    [Fact] // job 1: after logging out and signing in as another rider, profile and ride header show the new one
    public void The_profile_and_ride_header_follow_another_sign_in()
    {
        using var backend = new Backend();
        var view = Start(backend.Url);
        var api = Get<ApiClient>();
        foreach (var nick in new[] { "ann", "ben" })
        {
            Wait(api.LogoutAsync());
            Assert.True(Wait(api.RegisterAsync(nick, "secret1")));
            Go(view, "//profile");
            Assert.Contains(L.F("profile.login.sub", nick), Texts(view));
            Go(view, "//main");
            Settle(view, 1500);
            Assert.Contains(nick, Texts(view));
        }
    }

    [Fact] // job 2: "‹" leaves the profile, a Shell root page, for the main page
    public void The_profile_back_button_leaves_for_main()
    {
        using var backend = new Backend();
        var view = Start(backend.Url);
        Assert.True(Wait(Get<ApiClient>().RegisterAsync("eve", "secret1")));
        Go(view, "//profile");
        var back = Assert.IsType<ProfilePage>(view.Current).GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "‹");
        ((IButtonController)back).SendClicked();
        Settle(view, 800);
        Assert.IsType<RidePage>(view.Current);
    }

    [Fact] // job 24: the phone's finds and the rider's cloud points are drawn when the map appears
    public void The_shared_map_draws_own_points_when_it_appears()
    {
        using var backend = new Backend();
        var view = Start(backend.Url);
        var api = Get<ApiClient>();
        Assert.True(Wait(api.RegisterAsync("cat", "secret1")));
        Wait(Get<LocalPointStore>().AddAsync("water", "Родник", "", 53.9, 27.56));
        Assert.NotNull(Wait(api.CreateUserPointAsync(new CreateUserPointRequest("danger", "Яма", null, 53.91, 27.57))));
        Go(view, "//maptest");
        var map = view.Current.GetVisualTreeDescendants().OfType<MapLibreWebEngine.MapWebView>().Single().Engine;
        Assert.Equal(new[] { "Родник", "Яма" }, map.Markers.Select(m => m.Title).Order());
    }

    [Fact] // job 16: a drag run queued offline goes out when the drag hub opens
    public void The_drag_hub_sends_a_queued_run_when_it_opens()
    {
        using var backend = new Backend();
        var view = Start(backend.Url);
        var api = Get<ApiClient>();
        Assert.True(Wait(api.RegisterAsync("dan", "secret1")));
        Assert.NotNull(Wait(api.GetMe2Async()));
        var store = Get<DragStore>();
        store.AddPending(api.DragOwner, new DragRunUploadDto(Guid.NewGuid(),
            new DragRunMetrics("s30", true, 2.7, 10, 30, 0.1, "", 10, 2, 0.1, 1, 0.1, true, 80), "Pixel 8", "Begode", "Master", "1.0", DateTime.UtcNow));
        Wait(Nav.OpenTesting(view.Current.Navigation));   // the wheel tab's «Драг-заезд» tile
        Settle(view, 5000, () => store.Pending(api.DragOwner).Count == 0);
        Assert.IsType<DragHubPage>(view.Current);
        Assert.Empty(store.Pending(api.DragOwner));
        Assert.Single(Wait(api.GetMyDragRunsAsync()).Value!);
    }

    [Fact] // job 38: a failed reload over shown riders says so instead of the plain count
    public void A_failed_people_reload_keeps_the_rows_and_says_they_are_stale()
    {
        var backend = new Backend();
        var view = Start(backend.Url);
        Assert.True(Wait(Get<ApiClient>().RegisterAsync("fay", "secret1")));
        Wait(Nav.OpenUserSearch(view.Current.Navigation, Get<ApiClient>()));
        Settle(view, 3000, () => Texts(view).Contains(L.F("usearch.total", 1)));
        backend.Dispose();
        var byDate = view.Current.GetVisualTreeDescendants().OfType<Button>().Single(b => b.ClassId == "date");
        ((IButtonController)byDate).SendClicked();
        Settle(view, 3000, () => Texts(view).Any(t => t?.EndsWith(L.T("usearch.stale")) == true));
        Assert.Contains(Texts(view), t => t?.EndsWith(L.T("usearch.stale")) == true);
        Assert.Contains("fay", Texts(view));
    }
}
