using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Devices.Sensors;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Job 25: broadcasting my location through the app's ApiClient, against the FakeApi HTTP stand-in.
/// The hunt counters and HuntPollRule's flag are process-wide, so this runs alone.</summary>
[Collection("host")]
public class LiveBroadcastTests
{
    public LiveBroadcastTests() => MapPlatform.Install();

    static int Count(FakeApi fake, string key)
        => fake.Calls.ToArray().Count(c => c.Key == key);

    static async Task Until(Func<bool> done, int ms = 6000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done() && DateTime.UtcNow < end;)
            await Task.Delay(50);
    }

    [Fact] // a fox on the air: went-live with the role, a ping per fix at the hunt's pace once hunted, live/stop at the end
    public async Task FixesGoOutAsPacedPingsAndStopEndsTheBroadcast()
    {
        var fake = new FakeApi().Json("POST live/went-live", new { })
            .Json("POST live/ping", new LivePingResponse("ok", 120))
            .Json("POST live/stop", new { })
            .Json("GET live/hunt/mine", new MyHuntsResponse([], [new ActiveHuntDto(Guid.NewGuid(), "fox", Guid.NewGuid(), "охотник", DateTime.UtcNow, 1)]));
        LiveBroadcastSettings.Role = LiveBroadcastSettings.RoleFox;
        var live = new LiveBroadcastService(fake.Client(), () => Task.CompletedTask);
        await live.StartAsync();
        Assert.Equal("?role=1", fake.Last("POST live/went-live").Query);

        // 5 m/s is riding; the hunt poll finds one hunter after the fox.
        live.OnFix(new Location(53.9, 27.56, DateTimeOffset.UtcNow) { Speed = 5 });
        await Until(() => Count(fake, "POST live/ping") == 1 && LiveBroadcastService.HuntersOnMe == 1);
        Assert.Contains("\"role\":1", fake.Last("POST live/ping").Body);
        var first = DateTime.UtcNow;
        live.OnFix(new Location(53.9001, 27.56, DateTimeOffset.UtcNow) { Speed = 5 });
        // In a hunt the next ping goes after 2.5 s, not after the 12 s of plain riding.
        await Until(() => Count(fake, "POST live/ping") == 2);
        Assert.Equal(2, Count(fake, "POST live/ping"));
        Assert.InRange((DateTime.UtcNow - first).TotalSeconds, 2.0, 4.5);
        Assert.Contains("53.9001", fake.Last("POST live/ping").Body);

        await live.StopAsync();
        Assert.Equal(1, Count(fake, "POST live/stop"));
        Assert.Equal(0, LiveBroadcastService.HuntersOnMe);
    }
}
