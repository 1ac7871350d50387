using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Jobs 5-13, 54-55: connect card, alerts, logs/overlay, ride history, skill, health, unknown data.</summary>
[Collection("token")]
public class WheelJobsTests
{
    const string Ffe0 = "0000ffe0-0000-1000-8000-00805f9b34fb";

    static string D(long ms, double kmh, double volts = 84, double pwm = 40, long odo = 1000, string gps = "")
        => (gps.Length > 0 ? $"{ms};G;{gps}\n" : "")
         + string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ms};D;{volts};{kmh};5;10;30;{pwm};{odo}");

    static string Ride(int seconds, Func<int, double> kmh, bool gps = false)
        => "#started 2026-05-01T10:00:00Z\n#device name=Sherman addr=AA:BB\n"
         + string.Join("\n", Enumerable.Range(0, seconds).Select(i =>
               D(i * 1000L, kmh(i), odo: 1000 + i * 7, gps: gps ? $"{53.9 + i * 1e-4:F6};27.5;{kmh(i)}".Replace(',', '.') : "")));

    [Fact] // job 5: the router ranks the adapters for an advertised wheel; the card shows the live link
    public void CandidatesAndOnlineCard()
    {
        var r = new WheelProtocolRouter();
        var c = r.Candidates("KS-S22", new[] { Ffe0 });
        Assert.IsType<KingsongAdapter>(c[0]);
        Assert.True(r.KnownWheelName("Sherman", new[] { Ffe0 }));
        Assert.Empty(r.Candidates("Sherman", Array.Empty<string>()));

        var card = ConnectView.Card(new ConnectInput { Supported = true, AdapterOn = true, Connected = true, HasLive = true, ConnectedTitle = "Patton", Rssi = -60 });
        Assert.Equal(ConnectKind.Online, card.Kind);
        Assert.Equal(ConnectAction.Disconnect, card.Action);
        Assert.True(card.Green);
        Assert.Equal(ConnectKind.Unsupported, ConnectView.Card(new ConnectInput { Supported = false }).Kind);
    }

    [Fact] // job 7: critical PWM speaks at once even standing; then waits out its repeat window
    public void PwmCriticalAlertAndRepeat()
    {
        var now = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var a = new WheelAlerts { NowUtc = () => now };
        var s = new SvState { HasLive = true, SpeedKmh = 1, PwmPercent = 91 };
        Assert.Equal(WheelAlertKind.PwmCritical, a.Tick(s, 0)!.Kind);
        now = now.AddSeconds(1);
        Assert.Null(a.Tick(s, 0));
        s.PwmPercent = 130;                                           // not a real reading: never alarms
        now = now.AddSeconds(30);
        Assert.Null(a.Tick(s, 0));
        Assert.True(a.ImplausiblePwmSeen);
    }

    [Fact] // job 9: a log with a sync mark exported to CSV in clip time
    public void OverlayCsvShiftedToTheFlash()
    {
        var log = OverlayExport.Read(D(0, 10) + "\n" + D(1000, 20) + "\n2000;E;СИНХРО-МЕТКА: вспышка и сигнал\n" + D(3000, 30));
        Assert.Equal(2000, log.SyncMarkMs);
        long off = OverlayExport.OffsetMs(log, 5.0);                  // the flash is at 5 s in the clip
        Assert.Equal(3000, off);
        var csv = OverlayExport.Build(log, OverlayFormat.Csv, off).Split('\n');
        Assert.StartsWith("3.00,,,10.00,84.00", csv[1]);
        Assert.StartsWith("6.00,,,30.00", csv[3]);
    }

    [Fact] // job 10: a ride log becomes a summary once, kept beside the log and read back
    public void RideHistoryScannedAndKept()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var log = Path.Combine(dir, "ride1.csv");
        File.WriteAllText(log, Ride(120, i => i < 100 ? 30 : 0));
        var seen = new List<(int Count, int Left)>();
        RideLibrary.Scan(new[] { log }, () => false, (sums, left) => seen.Add((sums.Count, left)));
        Assert.Equal((0, 1), seen[0]);
        Assert.Equal((1, 0), seen[^1]);
        var r = Assert.Single(RideLibrary.LoadReady(new[] { log }));
        Assert.Equal(30, r.MaxKmh, 1);
        Assert.Equal("AA:BB", r.Address);
        Assert.True(File.Exists(RideIndex.SidecarPath(log)));
    }

    [Fact] // job 10: two files of one ride are joined on the clock of the first
    public void RideFilesJoined()
    {
        var a = OverlayExport.Read("#started 2026-05-01T10:00:00Z\n" + D(0, 10) + "\n" + D(1000, 10));
        var b = OverlayExport.Read("#started 2026-05-01T10:01:00Z\n" + D(0, 20) + "\n" + D(1000, 20));
        var j = RideJoin.Join(new[] { a, b });
        Assert.Equal(new long[] { 0, 1000, 60000, 61000 }, j.Samples.Select(s => s.Ms));
        var st = RideScreen.Build(j, 800);
        Assert.Equal(5, st.Charts.Count);
        Assert.Equal(20, st.Charts[0].Lines[0].Values[^1]);
        Assert.Equal(2, st.IndexAtFraction(0.99));
    }

    [Fact] // job 10: GPS fixes and gaps of the ride screen band and the drawn track
    public void RideScreenGpsBandAndTrack()
    {
        var text = string.Join("\n", new[] { 0, 1, 2, 20, 21 }.Select(s => D(s * 1000L, 25, gps: $"53.9{s:D2};27.5;25")));
        var log = OverlayExport.Read(text);
        var st = RideScreen.Build(log, 800);
        Assert.Equal(new[] { (0L, 2000L), (20000L, 21000L) }, st.GpsSegs.Select(x => (x.From, x.To)));
        Assert.Equal((2000L, 20000L), (st.GpsGaps[0].From, st.GpsGaps[0].To));
        var t = RideScreen.Track(log, 200, 200, 12, cursorMs: 21000);
        Assert.Equal(2, t.Segments.Count);
        Assert.Single(t.GapLinks);
        Assert.True(t.HasCursor && !t.CurStale);
    }

    [Fact] // job 12: a ride's skill sub-scores from its log
    public void SkillFromRideLog()
    {
        var log = OverlayExport.Read(Ride(300, i => 20 + (i % 10)));
        var sk = RideSkillCalc.Compute(log)!;
        Assert.Equal(300, sk.MovingSec);
    }

    [Fact] // job 11: health cards of a wheel with no rides yet say nothing alarming, and each has its ack mark
    public void HealthCardsWithoutRides()
    {
        var w = new GarageWheel { Address = "AA:BB", Name = "Sherman" };
        var cards = GarageHealth.All(w, Array.Empty<RideSummary>(), new[] { w }, DateTime.UtcNow);
        Assert.Equal(new[] { HealthKind.Tire, HealthKind.Battery, HealthKind.Heat }, cards.Select(c => c.Kind));
        Assert.All(cards, c => Assert.True(c.Level < HealthLevel.Warn));
        Assert.Null(GarageHealth.PickVoice(cards));
        Assert.Equal("notflat", GarageHealth.AckKind(HealthKind.Tire));
        Assert.Contains("notflat", GarageKinds.Marks);
    }

    [Fact] // job 13: the spoken routine logs from connect to its last step, then the archive goes to support
    public async Task WheelHelpRoutineIsRecordedAndSent()
    {
        var t = DateTime.UtcNow;
        var s = new WheelHelpScript();
        s.Begin(t);
        Assert.True(s.Tick(t, true).StartLog);
        var cue = s.Tick(t, true);
        for (int i = 1; i <= WheelHelpScript.TotalSeconds + WheelHelpScript.Steps.Count && !cue.StopLog; i++) cue = s.Tick(t.AddSeconds(i), true);
        Assert.Equal((WheelHelpPhase.Done, true), (s.Phase, s.CanSend));
        var zip = new byte[] { (byte)'P', (byte)'K', 3, 4 };
        Assert.Null(WheelHelpUpload.Validate(zip, "дёргается"));
        var fake = new FakeApi().Json("POST support/wheel-help", new EucAppProject.Shared.WheelHelpResponse(42, t));
        var (ok, msg) = await fake.Client().SendWheelHelpAsync(new("Sherman", "veteran", null, "дёргается", "1.0", zip));
        Assert.True(ok);
        Assert.Contains("42", msg);
    }

    [Fact] // job 54: a sniffed wheel's GATT tree and frames go into a part file, and the zip carries it
    public void SniffedFramesAreWrittenAndExported()
    {
        var log = new WheelSniffLog(Directory.CreateTempSubdirectory("sniff").FullName);
        log.Start("Mystery", "AA:BB", "svc ffe0\nchr ffe1", "1.0");
        log.Frame("ffe1", WheelSniffLog.ParseHex("0x55 aa:01")!);
        log.Stop();
        var text = File.ReadAllText(Assert.Single(log.Files()));
        Assert.Contains("#  chr ffe1", text);
        Assert.Contains(";F;ffe1;55AA01", text);
        using var zip = System.IO.Compression.ZipFile.OpenRead(log.ExportZip()!);
        Assert.Single(zip.Entries);
    }

    [Fact] // job 55: the test page's decoder line and stats from an SV168 frame
    public void WheelTestDecoderLine()
    {
        var f = new byte[24];
        f[0] = 0x55; f[1] = 0xAA; f[2] = 0x1A; f[3] = 0x40; f[20] = f[21] = f[22] = f[23] = 0x5A;   // 67.20 V
        var d = new SvDecoder();
        Assert.Equal(1, d.Push(f.Take(10).ToArray()) + d.Push(f.Skip(10).ToArray()));                // split notification
        Assert.True(d.Recognized);
        Assert.StartsWith("V=67.20 kmh=0.0", d.LogLine());
        Assert.Contains("0000×1", d.Stats());
    }
}
