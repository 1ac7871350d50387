using System.Collections.Concurrent;
using System.Reflection;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Map.MapLibreWeb;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Storage;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Jobs 17-29: tracks, navigation, own points, the shared map, live riders, capture, stones.</summary>
public class MapJobsTests
{
    public MapJobsTests() => MapPlatform.Install();

    // 53.9 N: a metre north is 1/111 200 of a degree, a metre east 1/65 600.
    const double Lat0 = 53.9, Lon0 = 27.56, MLat = 1 / 111_200.0, MLon = 1 / 65_600.0;
    static (double Lat, double Lon) At(double northM, double eastM) => (Lat0 + northM * MLat, Lon0 + eastM * MLon);

    /// <summary>A square loop of 200 m sides, one point every 20 m, back to the corner it started at.</summary>
    static List<(double Lat, double Lon)> Square()
    {
        var r = new List<(double, double)>();
        for (int i = 0; i < 10; i++) r.Add(At(i * 20, 0));
        for (int i = 0; i < 10; i++) r.Add(At(200, i * 20));
        for (int i = 0; i < 10; i++) r.Add(At(200 - i * 20, 200));
        for (int i = 0; i <= 10; i++) r.Add(At(0, 200 - i * 20));
        return r;
    }

    static CaptureContour Ride(IEnumerable<(double Lat, double Lon)> pts, DateTime t0, int seq0 = 0, CaptureContour? c = null)
    {
        c ??= new CaptureContour();
        if (seq0 == 0) c.BeginSession();
        foreach (var (la, lo) in pts) { seq0++; c.Add(la, lo, t0.AddSeconds(seq0 * 3), seq0, false, double.NaN, 0, 0); }
        return c;
    }

    [Fact] // job 17: a recorded track is kept in tracks.db and read back in order, and resuming continues its numbers
    public async Task RecordedTrackIsStoredAndReadBackFromTheLocalStore()
    {
        var store = new LocalTrackStore();
        var ride = Guid.NewGuid();
        var t0 = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        await store.EnsureRideAsync(ride, "Утро", t0);
        for (int i = 0; i < 3; i++)
        {
            var (la, lo) = At(i * 30, 0);
            await store.AddPointAsync(ride, i, la, lo, t0.AddSeconds(i * 5), 20, 4);
        }
        var back = await store.GetAllPointsAsync(ride);
        Assert.Equal(new[] { 0, 1, 2 }, back.Select(p => p.Seq));
        Assert.Equal(At(60, 0).Lat, back[2].Lat, 9);
        Assert.Equal(t0.AddSeconds(10), back[2].TsUtc);
        Assert.Equal("Утро", (await store.GetRidesAsync()).Single(r => r.ServerRideId == ride.ToString()).Title);
        // Resuming: the server holds up to seq 1, the phone up to 2 — the next point is 3.
        Assert.Equal(3, TrackSafeRule.NextSeq(1, await store.LastSeqAsync(ride)));
    }

    [Fact] // job 17: a far-off jump and a poor-accuracy fix stay out of the track; the good fixes go on under the next seq
    public void BadFixesStayOutOfTheRecordedTrack()
    {
        var t0 = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var filter = new TrackQuarantineFilter(new FilterSettings(), startSeq: 5);
        // One fix a second, 15 m apart (54 km/h), with 5 m accuracy unless told.
        RawFix Fix(int s, double northM, float acc = 5) => new(At(northM, 0).Lat, At(northM, 0).Lon, acc, 36, t0.AddSeconds(s));
        var kept = new List<RidePointDto>();
        kept.AddRange(filter.Accept(Fix(0, 0)));
        kept.AddRange(filter.Accept(Fix(1, 15)));
        kept.AddRange(filter.Accept(Fix(2, 2000)));
        Assert.Equal((FixVerdict.TooFast, TrackState.Quarantine), (filter.LastVerdict, filter.State));
        kept.AddRange(filter.Accept(Fix(3, 45, acc: 200)));
        Assert.Equal(FixVerdict.Accuracy, filter.LastVerdict);
        kept.AddRange(filter.Accept(Fix(4, 60)));
        Assert.Equal(new[] { 5, 6, 7 }, kept.Select(p => p.Seq));
        Assert.Equal(At(60, 0).Lat, kept[^1].Lat, 9);
        Assert.Equal(TrackState.Recording, filter.State);
    }

    sealed class Saver : IFileSaver
    {
        public string Name = "", Text = "";
        public bool IsSupported => true;
        public Task<(bool, string)> SaveTextAsync(string suggestedName, string mimeType, string content)
        { (Name, Text) = (suggestedName, content); return Task.FromResult((true, suggestedName)); }
    }

    [Theory] // job 18: a phone track exported as GPX or KML through IFileSaver is imported back with its points
    [InlineData(TrackIO.Format.Gpx, true)]
    [InlineData(TrackIO.Format.Kml, false)]
    public async Task TrackExportedThroughFileSaverIsImportedBack(TrackIO.Format format, bool keepsTimes)
    {
        var t0 = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        var pts = Enumerable.Range(0, 4).Select(i => new LocalPoint { Seq = i, Lat = At(i * 50, i * 10).Lat, Lon = At(i * 50, i * 10).Lon, TsUtc = t0.AddSeconds(i * 10) }).ToList();
        var saver = new Saver();
        var (ok, _) = await TrackIO.SaveToFileAsync(saver, format, "Вечер у реки", pts, t0);
        Assert.True(ok);
        Assert.EndsWith("." + TrackIO.Extension(format), saver.Name);
        var back = TrackImporter.Parse(saver.Text, saver.Name);
        Assert.True(back.Ok, back.Message);
        Assert.Equal("Вечер у реки", back.Name);
        Assert.Equal(pts.Select(p => (Math.Round(p.Lat, 6), Math.Round(p.Lon, 6))), back.Points.Select(p => (Math.Round(p.Lat, 6), Math.Round(p.Lon, 6))));
        if (keepsTimes) Assert.Equal(pts.Select(p => p.TsUtc), back.Points.Select(p => p.TsUtc));
    }

    [Theory] // job 18: the file the app's saver writes is read by a strict XML reader (the declaration names its encoding)
    [InlineData(TrackIO.Format.Gpx)]
    [InlineData(TrackIO.Format.Kml)]
    public async Task ExportedTrackFileIsReadByXmlReader(TrackIO.Format format)
    {
        var pts = new List<LocalPoint> { new() { Lat = Lat0, Lon = Lon0, TsUtc = DateTime.UtcNow } };
        var (ok, path) = await TrackIO.SaveToFileAsync(new EucAppProject.Mobile.Platforms.Windows.FileSaverWindows(), format, "t" + Guid.NewGuid().ToString("N"), pts, DateTime.UtcNow);
        Assert.True(ok, path);
        try { using var r = System.Xml.XmlReader.Create(path); while (r.Read()) { } }
        finally { File.Delete(path); }
    }

    [Theory] // job 19: moving a cloud ride to the phone keeps the server copy only when it holds something the phone lacks
    [InlineData(3, 3, false)]   // same points: nothing to keep
    [InlineData(3, 5, false)]   // phone has more, the extra not sent yet
    [InlineData(5, 3, true)]    // server has points the phone lacks
    public void ServerCopyIsKeptOnlyWhenThePhoneDoesNotCoverIt(int server, int phone, bool keep)
    {
        var t0 = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        TrackSafeRule.Pt P(int i) => new(At(i * 10, 0).Lat, At(i * 10, 0).Lon, t0.AddSeconds(i), null);
        var s = Enumerable.Range(0, server).Select(P).ToList();
        var l = Enumerable.Range(0, phone).Select(P).ToList();
        Assert.Equal(keep, TrackSafeRule.KeepServerCopy(l, s, l.Select(_ => false).ToList()));
    }

    [Fact] // job 20: points edited in the editor are saved as a new phone track
    public async Task EditedPointsAreSavedAsANewLocalTrack()
    {
        var store = new LocalTrackStore();
        var t0 = new DateTime(2026, 5, 2, 8, 0, 0, DateTimeKind.Utc);
        var src = Enumerable.Range(0, 5).Select(i => new RidePointDto(i, At(i * 20, 0).Lat, At(i * 20, 0).Lon, null, null, t0.AddSeconds(i))).ToList();
        var title = "правка " + Guid.NewGuid().ToString("N")[..6];
        var ed = new TrackEditSession(src, new NewLocalTrackTarget(store, title));
        Assert.True(ed.DeletePoint(2));
        Assert.True(ed.MovePoint(0, At(-5, 0).Lat, At(-5, 0).Lon));
        Assert.True(await ed.SaveAsync());
        var ride = (await store.GetRidesAsync()).Single(r => r.Title == title);
        var pts = await store.GetAllPointsByLocalIdAsync(Guid.Parse(ride.LocalId));
        Assert.Equal(4, pts.Count);
        Assert.Equal(At(-5, 0).Lat, pts[0].Lat, 9);
        Assert.DoesNotContain(pts, p => Math.Abs(p.Lat - At(40, 0).Lat) < 1e-9);
    }

    [Fact] // job 21: a rider following a 1 km track is guided to its end and gets the ride summary
    public void NavigatorGuidesAlongTheTrackToTheFinish()
    {
        var t0 = new DateTime(2026, 5, 3, 8, 0, 0, DateTimeKind.Utc);
        var track = Enumerable.Range(0, 11).Select(i => new RidePointDto(i, At(i * 100, 0).Lat, At(i * 100, 0).Lon, null, null, t0)).ToList();
        var nav = new TrackNavigator(track);
        var now = t0;
        nav.Clock = () => now;
        nav.SetDirection(+1);
        var snaps = new List<NavSnapshot>();
        RideResult? done = null;
        nav.StateChanged += (_, s) => snaps.Add(s);
        nav.Finished += (_, r) => done = r;
        // 20 m every 3.6 s is 20 km/h, 5 m east of the line.
        for (int i = 0; i <= 50; i++)
        {
            now = t0.AddSeconds(i * 3.6);
            var (la, lo) = At(i * 20, 5);
            nav.OnFix(la, lo, 20, 5);
        }
        Assert.Equal(1000, nav.TotalM, 0);
        Assert.True(snaps[10].RemainingM < snaps[5].RemainingM);
        Assert.False(snaps[10].OffTrack);
        Assert.NotNull(done);
        Assert.InRange(done!.DistanceM, 960, 1010);
        Assert.Equal(20, done.AvgKmh, 0);
        Assert.True(snaps[^1].Arrived);
    }

    [Fact] // job 22: an offline find is kept in points.db, listed and deleted
    public async Task OwnPointIsStoredListedAndDeleted()
    {
        var store = new LocalPointStore();
        var title = "родник " + Guid.NewGuid().ToString("N")[..6];
        var p = await store.AddAsync("water", title, "чистая вода", At(10, 10).Lat, At(10, 10).Lon);
        Assert.Contains(await store.GetAllAsync(), x => x.Title == title && x.Kind == "water");
        await store.DeleteAsync(p.Id);
        Assert.DoesNotContain(await store.GetAllAsync(), x => x.Title == title);
    }

    [Fact] // job 24: the map engine is built from the API base, and a track is fitted into the view
    public void MapIsBuiltFromTheApiBaseAndFitsATrack()
    {
        var engine = Assert.IsType<MapLibreWebEngine>(MapEngineFactory.Create(" https://api.example/api/ "));
        Assert.Equal("https://api.example/api/map/style.json", engine.StyleUrl);
        var (center, zoom) = CameraFit.Fit(new[] { new GeoPoint(At(0, 0).Lat, At(0, 0).Lon), new GeoPoint(At(1000, 0).Lat, At(1000, 0).Lon) });
        Assert.Equal(At(500, 0).Lat, center.Lat, 6);
        Assert.InRange(zoom, 13, 16);
    }

    [Fact] // job 25: broadcasting lights the dashboard switch until the auto-off time is due
    public async Task BroadcastSwitchFollowsTheRecorderAndAutoOff()
    {
        var rec = new TrackRecorder(new ApiClient());
        await rec.StartBroadcastAsync();
        Assert.True(BroadcastSwitchRule.Toggle(rec.IsBroadcasting, false, false));
        Assert.False(BroadcastSwitchRule.Toggle(rec.IsBroadcasting, true, autoOffDue: true));
        await rec.StopBroadcastAsync();
        Assert.False(BroadcastSwitchRule.Toggle(rec.IsBroadcasting, false, false));
    }

    [Fact] // job 26: following a rider — lost after two misses and 5 s, back when seen, gone after 2 min; arrival takes two near ticks
    public void FollowedRiderIsLostFoundGoneAndReached()
    {
        var gone = new FollowGoneWatch();
        var t = new DateTime(2026, 5, 4, 8, 0, 0, DateTimeKind.Utc);
        Assert.Equal(FollowGoneWatch.State.Missing, gone.Missed(t));
        Assert.Equal(FollowGoneWatch.State.Lost, gone.Missed(t.AddSeconds(6)));
        Assert.Equal(t, gone.MissingSinceUtc);
        Assert.True(gone.Seen());
        Assert.Null(gone.MissingSinceUtc);
        gone.Missed(t.AddSeconds(10));
        Assert.Equal(FollowGoneWatch.State.Gone, gone.Missed(t.AddSeconds(131)));

        var arrive = new FollowArrival();
        Assert.False(arrive.Tick(20, true, 5, true, 10, 0));
        Assert.False(arrive.Tick(20, false, 5, true, 10, 0));   // own fix went stale: start over
        Assert.False(arrive.Tick(20, true, 5, true, 10, 0));
        Assert.True(arrive.Tick(25, true, 5, true, 10, 0));
    }

    [Theory] // job 27: the hunt is polled every 5 s in a hunt, every 30 s otherwise, at once on request
    [InlineData(true, 4.5, true)]
    [InlineData(true, 3.0, false)]
    [InlineData(false, 29.0, true)]
    [InlineData(false, 20.0, false)]
    public void HuntPollingFollowsTheHuntState(bool inHunt, double sinceSec, bool due)
    {
        var now = new DateTime(2026, 5, 4, 8, 0, 0, DateTimeKind.Utc);
        Assert.Equal(due, HuntPollRule.Due(inHunt, now.AddSeconds(-sinceSec), now));
        HuntPollRule.RequestNow();
        Assert.True(HuntPollRule.TakeNowRequest());
        Assert.False(HuntPollRule.TakeNowRequest());
    }

    [Fact] // job 28: a loop of GPS points closes on its start into an area big enough to send, and is drawn as the current piece
    public void LoopOfGpsPointsClosesIntoACapturedArea()
    {
        var t0 = new DateTime(2026, 5, 5, 8, 0, 0, DateTimeKind.Utc);
        var sq = Square();
        var c = Ride(sq.Take(sq.Count - 1), t0);
        var (la, lo) = sq[^1];
        var close = c.FindClosure(la, lo, 30, 12);
        Assert.Equal(0, close);
        var area = CaptureLoopGate.AreaM2(c.PeekLoop(close));
        Assert.InRange(area, 36_000, 44_000);
        Assert.Equal(LoopGate.Send, CaptureLoopGate.Judge(area, -1, 1000));
        var start = CaptureCloseTargets.Find(c, CaptureTerritory.Empty, 1000, 12).First(t => t.Kind == CloseTargetKind.Start);
        Assert.Equal(0, start.Index);
        var plan = CaptureTrailDraw.Plan(c.Snapshot(), "", 0, 0);
        Assert.Equal(1, plan.CurCount);
        // Credited: the loop up to the last point became land; the trail goes on from its corner, and a
        // far next point starts after a gap.
        c.RemoveSeqs(c.LandSeqs(close, c.Count - 1, null));
        Assert.Equal(1, c.Count);
        Assert.True(c.NeedsSeamGap(At(300, 0).Lat, At(300, 0).Lon));
        Assert.False(c.NeedsSeamGap(At(20, 0).Lat, At(20, 0).Lon));
    }

    [Fact] // job 28: after a pause a loop can't close across the gap, and «Замкнуть» says why
    public void LoopDoesNotCloseAcrossAPause()
    {
        var t0 = new DateTime(2026, 5, 5, 8, 0, 0, DateTimeKind.Utc);
        var sq = Square();
        var c = Ride(sq.Take(20), t0);
        var (la, lo) = sq[20];
        c.Add(la, lo, t0.AddMinutes(30), 21, true, double.NaN, 0, CaptureHoleKind.Pause);
        c.MarkPauseHole(21, t0.AddMinutes(30));
        Ride(sq.Skip(21).Take(sq.Count - 22), t0.AddMinutes(30), 21, c);
        Assert.Equal(20, c.PauseFloor);
        Assert.Equal(-1, c.FindClosure(sq[^1].Lat, sq[^1].Lon, 30, 12));
        var why = CaptureCloseTargets.WhyNothing(c, CaptureTerritory.Empty);
        Assert.Equal(CloseRefuseKind.BehindPause, why.Kind);
        Assert.True(CaptureFormat.IsStartBreak(why));
    }

    [Theory] // job 28: an outing stays open after a loop on the way or a return onto another piece of own land
    [InlineData(true, false, null, false, true)]      // loop on the way during an outing
    [InlineData(true, false, null, true, false)]      // the loop began at the leave mark: the outing is spent
    [InlineData(false, true, "other", false, true)]   // back onto another piece of land
    [InlineData(false, true, "same", false, false)]   // back where it left
    public void OutingIsKeptOnlyOnTheWayOrOnAnotherPiece(bool keepLeave, bool territory, string? piece, bool nearLeave, bool kept)
        => Assert.Equal(kept, VylazkaRule.KeepsVylazka(keepLeave, territory, piece, nearLeave));

    [Fact] // job 28: points taken out of the middle of the trail leave a gap the length doesn't cross
    public void CreditInTheMiddleLeavesAGap()
    {
        var c = Ride(Enumerable.Range(0, 6).Select(i => At(i * 20, 0)), DateTime.UtcNow);
        var del = c.RemoveSeqs(new[] { 3, 4 });
        Assert.Equal(2, del.Removed);
        Assert.Equal(new[] { 5 }, del.GapSeqs);
        Assert.Equal(new[] { 2 }, c.Snapshot().Breaks);
        Assert.Equal(40, c.LengthM(), 0);
        Assert.Equal(100, c.LoopLengthM(0), 0);
    }

    [Fact] // job 29: a fresh accurate fix next to a live stone while riding asks to claim it; a far one doesn't
    public void StoneNearbyIsClaimedOnlyWhenCloseAndRiding()
    {
        var now = DateTime.UtcNow;
        var (sLat, sLon) = At(100, 100);
        var stone = new ArtifactDto(7, 3, sLat, sLon, now.AddHours(-1), now.AddHours(5));
        var near = new ArtifactWatchRule().TickFixes(now, new[] { new ArtifactWatchRule.Fix(At(95, 100).Lat, At(95, 100).Lon, 5, 1) }, 1, 15, true, new[] { stone });
        Assert.Equal((7L, 7L), (near.NearId, near.ClaimId));
        var far = new ArtifactWatchRule().TickFixes(now, new[] { new ArtifactWatchRule.Fix(At(0, 0).Lat, At(0, 0).Lon, 5, 1) }, 1, 15, true, new[] { stone });
        Assert.Equal(0, far.ClaimId);
        Assert.Equal(5.0 / 6, ArtifactMapLayer.LeftShare(stone, now), 3);
    }
}

/// <summary>Jobs 19, 23, 28 and 56 against the backend stand-in (stubs/Backend) through the app's ApiClient.</summary>
[Collection("token")]
public class MapServerTests
{
    public MapServerTests() => MapPlatform.Install();

    internal static async Task<(ApiClient Api, IAsyncDisposable App)> SignedIn()
    {
        var app = await EucAppProject.Backend.Api.StartAsync();
        var api = new ApiClient();
        api.SetBaseUrl(app.Urls.First() + "/api/");
        Assert.True(await api.RegisterAsync("m" + Guid.NewGuid().ToString("N")[..8], "secret1"));
        return (api, app);
    }

    static List<RidePointDto> Line(int n) => Enumerable.Range(0, n)
        .Select(i => new RidePointDto(i, 53.9 + i * 0.0002, 27.56, 20, 5, new DateTime(2026, 5, 6, 8, 0, 0, DateTimeKind.Utc).AddSeconds(i))).ToList();

    [Fact] // job 19: a cloud ride is renamed, then moved to the phone with all its points
    public async Task CloudRideIsRenamedAndMovedToThePhone()
    {
        var (api, app) = await SignedIn();
        await using var _ = app;
        var ride = (await api.CreateRideExAsync("черновик")).Ride!;
        var points = Line(5);
        points[3] = points[3] with { GapReason = 2, Confidence = 40 };
        Assert.Equal(5, await api.ReplaceRidePointsAsync(ride.RideId, points));
        Assert.True(await api.RenameRideAsync(ride.RideId, "Набережная"));
        var listed = (await api.GetRidesAsync()).Single();
        Assert.Equal("Набережная", listed.Title);
        var store = new LocalTrackStore();
        var moved = await new TrackMover(store, api).MoveCloudToLocalAsync(listed.Id, listed.Title, listed.StartedAt);
        Assert.True(moved.Ok, moved.Message);
        var kept = await store.GetAllPointsByLocalIdAsync(moved.NewId!.Value);
        Assert.Equal(5, kept.Count);
        // The server copy is deleted, so a gap mark and confidence must come along.
        Assert.Equal(((short?)2, (short?)40), (kept[3].GapReason, kept[3].Confidence));
    }

    [Fact] // job 56: points the phone kept unsent are caught up to the server in batches of 200 and marked sent
    public async Task UnsentPointsAreCaughtUpToTheServer()
    {
        var (api, app) = await SignedIn();
        await using var _ = app;
        var ride = (await api.CreateRideExAsync("хвост")).Ride!;
        var store = new LocalTrackStore();
        await store.EnsureRideAsync(ride.RideId, "хвост", DateTime.UtcNow);
        await store.AddPointsAsync(ride.RideId, Line(250).Select(p => new LocalPoint { Seq = p.Seq, Lat = p.Lat, Lon = p.Lon, TsUtc = p.Ts }));
        await new CatchUpUploader(store, api).RunAsync();
        Assert.Equal(Enumerable.Range(0, 250), (await api.GetRidePointsAsync(ride.RideId)).Select(p => p.Seq));
        Assert.Equal(0, await store.CountUnsentAsync(ride.RideId));
    }

    sealed class Gps(IReadOnlyList<(double Lat, double Lon)> pts) : ICaptureLocationSource
    {
        int _i = -1;
        public bool SupportsAllSources => false;
        public bool Start(bool allSources, int minTimeMs) => true;
        public void Stop() { }
        public string Describe() => "test";
        // Each read is the next fix of the ride; the last one repeats once the ride is over.
        public bool TryGetLatest(out double lat, out double lon, out double? accuracyM, out long ageMs)
        {
            (lat, lon) = pts[Math.Min(Interlocked.Increment(ref _i), pts.Count - 1)];
            (accuracyM, ageMs) = (5, 0);
            return true;
        }
    }

    [Fact] // job 28: a loop ridden with the capture on is closed and credited by the server as land
    public async Task RiddenLoopIsCreditedAsCapturedLand()
    {
        var (api, app) = await SignedIn();
        await using var _ = app;
        (CaptureSettings.PollSeconds, CaptureSettings.MaxSpeedKmh, CaptureSettings.MinPointsBack) = (1, 0, 4);
        // A 100 m square, a fix every 50 m, ending where it began (53.9 N: 1 m = 1/111 200° north, 1/65 600° east).
        var ride = new[] { (0, 0), (50, 0), (100, 0), (100, 50), (100, 100), (50, 100), (0, 100), (0, 50), (0, 0) }
            .Select(p => (53.9 + p.Item1 / 111_200.0, 27.56 + p.Item2 / 65_600.0)).ToList();
        var session = new CaptureSession(api, new Gps(ride));
        var credited = new TaskCompletionSource<CaptureLoopResponse>();
        session.LoopCaptured += (_, r) => credited.TrySetResult(r);
        session.Start();
        var first = await Task.WhenAny(credited.Task, Task.Delay(30_000));
        session.Stop();
        Assert.Same(credited.Task, first);
        Assert.InRange(credited.Task.Result.GainedM2, 9_000, 11_000);
    }

    [Fact] // job 23: a track published to the shared map is listed in «Публикации» waiting for moderation
    public async Task PublishedTrackWaitsForModerationInMyPublications()
    {
        var (api, app) = await SignedIn();
        await using var _ = app;
        var pts = Line(4).Select(p => new MapTrackPointDto(p.Lat, p.Lon)).ToList();
        var (resp, err) = await api.SubmitMapTrackExAsync(new MapTrackSubmitRequest("Вдоль реки", "ровный асфальт", pts));
        Assert.True(resp is not null, err);
        var mine = await api.GetMyMapTracksAsync();
        Assert.Equal(("Вдоль реки", "pending", 4), (mine!.Single().Title, mine.Single().Status, mine.Single().PointCount));
    }
}

/// <summary>What the phone gives these services in a test: preferences in memory, app folders in a temp dir, SQLite.</summary>
static class MapPlatform
{
    static readonly object Gate = new();
    static bool _done;

    public static void Install()
    {
        lock (Gate)
        {
            if (_done) return;
            SQLitePCL.Batteries_V2.Init();
            try { Preferences.Default.ContainsKey("probe"); }
            catch { Hook(typeof(Preferences), "SetDefault", new Prefs()); }
            try { _ = FileSystem.Current.AppDataDirectory; }
            catch { Hook(typeof(FileSystem), "SetCurrent", new Folders(Directory.CreateTempSubdirectory("m-map").FullName)); }
            _done = true;
        }
    }

    static void Hook(Type t, string name, object arg) =>
        t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, new[] { arg });

    sealed class Prefs : IPreferences
    {
        readonly ConcurrentDictionary<string, object?> _v = new();
        public bool ContainsKey(string key, string? sharedName = null) => _v.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => _v.TryRemove(key, out _);
        public void Clear(string? sharedName = null) => _v.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => _v[key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => _v.TryGetValue(key, out var o) && o is T t ? t : defaultValue;
    }

    sealed class Folders(string dir) : IFileSystem
    {
        public string CacheDirectory => dir;
        public string AppDataDirectory => dir;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(dir, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(dir, filename)));
    }
}
