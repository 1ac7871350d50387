using EucAppProject.Host;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Job 17 through the headless host's location and the backend stand-in.</summary>
[Collection("host")]
public class TrackRecorderTests
{
    [Fact] // job 17: a ride recorded from GPS fixes keeps the good points on the phone and in the cloud, the marker on its point
    public void RecordedRideIsStoredAndSentWithItsMarker()
    {
        HeadlessPlatform.Install(Path.Combine(Path.GetTempPath(), "euc-rec-test-" + Guid.NewGuid().ToString("N")));
        // Off the host's main-thread loop: the recorder needs no UI thread.
        Task.Run(async () =>
        {
            var (api, app) = await MapServerTests.SignedIn();
            await using var _ = app;
            var rec = new TrackRecorder(api);
            var accepted = new List<RidePointDto>();
            rec.PointAccepted += (_, p) => { lock (accepted) accepted.Add(p); };
            Assert.True(await rec.StartAsync());
            Assert.False(rec.PlaceMarker(TrackMarkers.Danger));
            // 15 m north every 0.8 s (about 70 km/h); the third fix jumps 2 km east.
            var (north, east) = (1 / 111_200.0, 1 / 65_600.0);
            double[] m = [0, 15, 30, 45, 60, 75];
            for (int i = 0; i < m.Length; i++)
            {
                HeadlessPlatform.Gps(53.9 + m[i] * north, 27.56 + (i == 2 ? 2000 * east : 0), 50, 5);
                await Task.Delay(800);
                if (i == 4) Assert.True(rec.PlaceMarker(TrackMarkers.Danger));
            }
            await rec.StopAsync();

            var id = rec.RideId!.Value;
            var cloud = await api.GetRidePointsAsync(id);
            // The recorder's store: the running app's, if an earlier test started one in this process.
            var store = IPlatformApplication.Current?.Services.GetService(typeof(LocalTrackStore)) as LocalTrackStore ?? new LocalTrackStore();
            var phone = await store.GetAllPointsAsync(id);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, accepted.Select(p => p.Seq));
            Assert.Equal(accepted.Select(p => (p.Seq, p.Lat, p.Lon)), cloud.Select(p => (p.Seq, p.Lat, p.Lon)));
            Assert.Equal(cloud.Select(p => (p.Seq, p.Lat, p.Lon, p.Marker)), phone.Select(p => (p.Seq, p.Lat, p.Lon, p.Marker)));
            Assert.Equal(TrackMarkers.Danger, cloud.Single(p => p.Marker != null && p.Seq == 3).Marker);
            Assert.All(phone, p => Assert.True(p.Sent));
        }).GetAwaiter().GetResult();
    }
}
