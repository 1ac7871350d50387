using EucAppProject.Mobile.Services;
using EucAppProject.Shared.Protocols;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Jobs 5-13: wheel frames into telemetry, ride stats from a log, presets, garage, open trip.</summary>
public class WheelTests
{
    // Begode-style frame: 55 AA, payload 2..17, class in 18/19, 5A×4.
    static byte[] Bg(byte tag, byte sub, Action<byte[]> fill)
    {
        var f = new byte[24];
        f[0] = 0x55; f[1] = 0xAA; f[18] = tag; f[19] = sub;
        fill(f);
        f[20] = f[21] = f[22] = f[23] = 0x5A;
        return f;
    }
    static void Be16(byte[] f, int i, int v) { f[i] = (byte)(v >> 8); f[i + 1] = (byte)v; }

    [Fact] // job 5/6/55: an SV168 frame stream is recognized and decoded into the ride screen's values
    public void Sv168FramesDecodeIntoTelemetry()
    {
        var r = new WheelProtocolRouter();
        r.SetCellsContext(20, 0, 0);
        r.Push(Bg(0xFF, 0x00, f => f[2] = 1));                       // settings: extreme on → SV168
        r.Push(Bg(0, 0, f => { Be16(f, 2, 6720); Be16(f, 4, 1000); Be16(f, 10, 2000); Be16(f, 14, 500); }));
        r.Push(Bg(4, 0, f => { f[4] = 0x30; f[5] = 0x39; }));         // odometer 12345 m
        Assert.Equal(WheelProtocolKind.Begode, r.Kind);
        var s = r.State;
        Assert.True(s.HasLive && s.HasOdometer && s.HasSettings);
        Assert.Equal(84.0, s.VoltageV, 2);                             // 67.20 on the 16-cell scale, 20 cells
        Assert.Equal(36.0, s.SpeedKmh, 2);
        Assert.Equal(50.0, s.PwmPercent, 2);
        Assert.Equal(10.0, s.BatteryA, 2);                             // 20 A phase at 50 % PWM
        Assert.Equal(12345, s.TotalMeters);
        Assert.Equal(1, s.ExtremeFlag);
    }

    [Fact] // job 5/6: a stock Begode wheel (GW banner) goes to the Begode adapter, not SV168
    public void StockBegodeBannerWinsOverSv()
    {
        var r = new WheelProtocolRouter();
        r.Push(System.Text.Encoding.ASCII.GetBytes("GW1.23"));
        r.Push(Bg(0, 0, f => { Be16(f, 2, 6700); Be16(f, 4, 500); }));
        Assert.Equal(WheelProtocolKind.BegodeStock, r.Kind);
        Assert.Equal(18.0, r.State.SpeedKmh, 2);
    }

    [Fact] // job 5/6: a Veteran frame with its CRC is decoded; a broken CRC is counted, not used
    public void VeteranFrameDecodes()
    {
        var p = new byte[72];
        p[0] = 0xDC; p[1] = 0x5A; p[2] = 0x5C; p[3] = 72;
        Be16(p, 4, 10080); Be16(p, 6, 255); Be16(p, 12, 5000); Be16(p, 18, 3500); Be16(p, 28, 4012);
        var crc = Crc32.Compute(p, 0, 72);
        var frame = p.Concat(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }).ToArray();
        var r = new WheelProtocolRouter();
        r.Push(frame);
        Assert.Equal(WheelProtocolKind.Veteran, r.Kind);
        Assert.Equal(100.8, r.State.VoltageV, 2);
        Assert.Equal(25.5, r.State.SpeedKmh, 2);
        Assert.Equal(5000, r.State.TotalMeters);
        Assert.Equal("Patton", r.Veteran.ModelName);
        Assert.Equal(30, r.State.Cells);
        frame[10] ^= 0xFF;
        r.Veteran.Push(frame);
        Assert.Equal(1, r.Veteran.PacketsBadCrc);
    }

    [Fact] // job 5/6: a KingSong live frame (little-endian, type A9)
    public void KingsongLiveFrameDecodes()
    {
        var f = new byte[20];
        f[0] = 0xAA; f[1] = 0x55; f[16] = 0xA9; f[18] = f[19] = 0x5A;
        f[2] = 0x40; f[3] = 0x1F;                                     // 80.00 V
        f[4] = 0xD0; f[5] = 0x07;                                     // 20.00 km/h
        var k = new KingsongAdapter();
        Assert.Equal(1, k.Push(f));
        Assert.Equal(80.0, k.State.VoltageV, 2);
        Assert.Equal(20.0, k.State.SpeedKmh, 2);
        Assert.True(KingsongAdapter.IsKsName("KS-S22"));
        Assert.Equal(30, KingsongAdapter.CellsOf("KS-S22"));
    }

    static void Le16(byte[] d, int i, int v) { d[i] = (byte)v; d[i + 1] = (byte)(v >> 8); }

    [Fact] // job 5/6: an InMotion V2 model report, then its live frame (V12 layout)
    public void InMotionV2FramesDecode()
    {
        var rt = new byte[56];
        Le16(rt, 0, 8400); Le16(rt, 2, 550); Le16(rt, 4, 3000); Le16(rt, 8, 4000); Le16(rt, 24, 8000); rt[40] = 176 + 40;
        var r = new WheelProtocolRouter();
        r.Push(InMotionV2Adapter.Build(InMotionV2Adapter.FlagDefault, InMotionV2Adapter.CmdMainInfo, new byte[] { 0x01, 0, 7, 1 }));
        r.Push(InMotionV2Adapter.Build(InMotionV2Adapter.FlagDefault, InMotionV2Adapter.CmdRealtime, rt));
        Assert.Equal(WheelProtocolKind.InMotionV2, r.Kind);
        Assert.Equal("InMotion V12 HS", r.State.ModelName);
        Assert.Equal(84.0, r.State.VoltageV, 2);
        Assert.Equal(30.0, r.State.SpeedKmh, 2);
        Assert.Equal(40.0, r.State.PwmPercent, 2);
        Assert.Equal(80.0, r.State.BatteryPercent, 2);
        Assert.Equal(40.0, r.State.TempC, 2);
    }

    [Fact] // job 5/6: an InMotion V1 fast-info reply (CAN frame with 64 extended bytes)
    public void InMotionV1FastInfoDecodes()
    {
        var can = new byte[16 + 64];
        BitConverter.GetBytes(InMotionV1Adapter.IdFast).CopyTo(can, 0);
        can[4] = 64; can[12] = 0xFE;
        var p = new byte[64];
        BitConverter.GetBytes(7624).CopyTo(p, 12); BitConverter.GetBytes(7624).CopyTo(p, 16);   // 2 m/s = 7.2 km/h
        BitConverter.GetBytes(350).CopyTo(p, 20); BitConverter.GetBytes(8400).CopyTo(p, 24); p[32] = 38;
        p.CopyTo(can, 16);
        var r = new WheelProtocolRouter();
        r.Push(InMotionV1Adapter.Frame(can));
        Assert.Equal(WheelProtocolKind.InMotionV1, r.Kind);
        Assert.Equal(7.2, r.State.SpeedKmh, 2);
        Assert.Equal(84.0, r.State.VoltageV, 2);
        Assert.Equal(3.5, r.State.BatteryA, 2);
        Assert.Equal(38, r.State.TempC);
    }

    [Fact] // job 5/6: a Ninebot Z live block answered by the controller
    public void NinebotZLiveDecodes()
    {
        var d = new byte[32];
        Le16(d, 8, 77); Le16(d, 10, 2500); d[14] = 0x40; d[15] = 0xE2; d[16] = 0x01;   // 123456 m
        Le16(d, 22, 350); Le16(d, 24, 8400); Le16(d, 26, 550);
        var r = new WheelProtocolRouter();
        r.Push(NinebotAdapter.ZFrame(NinebotAdapter.AddrController, NinebotAdapter.AddrApp, 0x04, NinebotAdapter.PLive, d));
        Assert.Equal(WheelProtocolKind.NinebotZ, r.Kind);
        Assert.Equal(25.0, r.State.SpeedKmh, 2);
        Assert.Equal(84.0, r.State.VoltageV, 2);
        Assert.Equal(123456, r.State.TotalMeters);
        Assert.Equal(77, r.State.BatteryPercent);
        Assert.Equal(35.0, r.State.TempC, 2);
    }

    [Theory] // job 8: SV168 write frames: two command letters and the wire byte; out of range gives none
    [InlineData("pedal", 2, new byte[] { (byte)'p', (byte)'m', 1 })]
    [InlineData("brake", 40, new byte[] { (byte)'B', (byte)'A', 40 })]
    [InlineData("brake", 101, null)]
    [InlineData("beep", 10, null)]
    public void SvParamCommands(string id, int value, byte[]? want)
        => Assert.Equal(want, WheelParams.Command(WheelParams.Find(id), value));

    static TelemetryLog Log(params (long ms, double kmh)[] pts)
        => OverlayExport.Read(string.Join("\n", pts.Select(p =>
            $"{p.ms};D;84.0;{p.kmh.ToString(System.Globalization.CultureInfo.InvariantCulture)};5;10;30;40;1000")));

    [Fact] // job 10/12: a ride's per-second series and digest from a telemetry log
    public void RideDigestFromLog()
    {
        var pts = new List<(long, double)>();
        for (int i = 0; i < 120; i++) pts.Add((i * 1000L, i is >= 50 and < 55 ? 0 : 25));
        var log = Log(pts.ToArray());
        var sec = RideSeconds.Build(log);
        Assert.Equal(120, sec.Count);
        Assert.True(sec.Moving(10));
        Assert.False(sec.Moving(52));
        var d = RideDigestCalc.Compute(log)!;
        Assert.Equal(1, d.Stops);
        Assert.Equal(25.0, d.KmhP50);
        Assert.Equal(2, d.MinKmh!.Count);
    }

    [Fact] // job 6: on a day whose local midnight is skipped by DST, Today starts at the first local minute
    public void TodayChartStartsAfterASkippedMidnight()
    {
        var saoPaulo = TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");   // 2018-11-04 went 00:00 → 01:00
        var now = new DateTime(2018, 11, 4, 15, 0, 0, DateTimeKind.Utc);
        var (from, _) = ParamChartRule.WindowBounds(ParamChartWindow.Today, now, saoPaulo);
        Assert.Equal(new DateTime(2018, 11, 4, 3, 0, 0, DateTimeKind.Utc), from);       // 01:00 at UTC−2
    }

    [Fact] // job 8: a preset stored, read back by a new store, and its name reported taken
    public void PresetStoredAndReadBack()
    {
        var file = Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"), "wheel-presets.json");
        var p = new WheelParamPreset { Name = "Город", Wheel = "AA:BB", Values = { ["brake"] = 40 } };
        Assert.True(new WheelParamPresetStore(file).Put(p));
        var again = new WheelParamPresetStore(file);
        var got = Assert.Single(again.ForWheel("AA:BB"));
        Assert.Equal(40, got.Values["brake"]);
        Assert.True(again.NameTaken("AA:BB", "город", null));
        Assert.Equal("Город 2", again.SuggestNameFor("AA:BB", "Город"));
        Assert.True(again.DeleteById(got.Id));
        Assert.Empty(new WheelParamPresetStore(file).ForWheel("AA:BB"));
    }

    [Fact] // job 11: a garage record kept in garage.json; a tyre change starts the tyre norm again
    public void GarageRecordKeptInFile()
    {
        var file = Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"), "garage.json");
        var now = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        var g = new GarageBook(file);
        g.Ensure("AA:BB", "Sherman", now);
        Assert.True(g.AddRecord("AA:BB", "tire", now.AddDays(1), 1200, "новая"));
        Assert.False(g.AddRecord("AA:BB", "added", now, null, null));   // auto kinds are not entered by hand
        var w = new GarageBook(file).Find("aa:bb")!;
        Assert.Contains(w.Records, r => r.Kind == "tire" && r.OdoM == 1200 && !r.Auto);
        Assert.Equal(now.AddDays(1), w.NormSince(GarageKinds.ResetsTireNorm, now.AddDays(2)));
        Assert.Null(w.NormSince(GarageKinds.ResetsBatteryNorm, now.AddDays(2)));
    }

    [Fact] // job 10: an open trip survives a restart until it is closed
    public void OpenTripSavedAndClosed()
    {
        var file = Path.Combine(Path.GetTempPath(), "wt-" + Guid.NewGuid().ToString("N"), "trip-open.json");
        var snap = new TripSnapshot { WheelId = "AA:BB", StartedUtc = DateTime.UtcNow, Meters = 5000 };
        new OpenTripStore(file).Save(snap);
        var open = new OpenTripStore(file).LoadOpen()!;
        Assert.Equal(5000, open.Meters);
        new OpenTripStore(file).Close(open);
        Assert.Null(new OpenTripStore(file).LoadOpen());
    }
}

/// <summary>Switches the app's units, so it runs apart from the other classes.</summary>
[Collection("host")]
public class WheelUnitsTests
{
    [Fact] // job 6: with imperial units the energy tile shows Wh per mile
    public void WhPerKmTileInImperialIsPerMile()
    {
        var s = new SvState { HasLive = true, HasOdometer = true, StartMeters = 1000, TotalMeters = 11000 };
        var trip = new WheelTrip { WattHours = 200 };                                  // 200 Wh over 10 km
        var was = L.Book;
        L.Use(was.ForPhone(EucAppProject.Shared.UnitSystem.Imperial, was.NumberCulture!));
        try { Assert.Equal("32", WheelWidgets.Value(WheelWidgetKind.WhPerKm, s, trip)); }   // 20 × 1.609
        finally { L.Use(was); }
    }
}
