using EucAppProject.Shared;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Drag runs analysed from recorded samples, the calibration gauge and the phone test.</summary>
public class DragRunTests
{
    // Stands 2 s, then speeds up at 3 m/s² to 15 m/s and holds it; GPS every 1/hz s, wheel at 20 Hz.
    static double V(double t) => Math.Clamp((t - 2) * 3, 0, 15);
    static double S(double t) => t < 2 ? 0 : t < 7 ? 1.5 * (t - 2) * (t - 2) : 37.5 + 15 * (t - 7);

    static DragRecording Run(double hz = 10, Func<double, bool>? gpsGone = null)
    {
        var rec = new DragRecording { TriggerT = 2.1 };
        for (var i = 0; i <= 15 * hz; i++)
            if (gpsGone?.Invoke(i / hz) != true) rec.Gps.Add(new DragGps(i / hz, 53.9 + S(i / hz) / 110540, 27.5, V(i / hz), 2));
        for (var i = 0; i <= 300; i++) rec.Wheel.Add(new DragWheel(i * 0.05, V(i * 0.05) * 3.6, 80));
        return rec;
    }

    static DragRunMetrics Analyse(DragRecording rec, DragDiscipline? d = null) =>
        DragRules.Sanitize(DragCalibUse.Analyze(d ?? DragDisciplines.S30, rec, null!, DragThresholds.Default, DateTime.UtcNow).Metrics);

    static List<string> Issues(DragRunMetrics m) =>
        DragRules.Issues(m, DragThresholds.Default, PhoneVerdict.Records, DragPhoneStatus.Ok, false).Select(i => i.Code).ToList();

    [Fact]
    public void GpsRunIsTimedFromStartToTargetAndOnlyTheMissingSlopeIsAnIssue()
    {
        var m = Analyse(Run());
        Assert.True(m.Finished);
        Assert.Equal("gps", m.TimeSource);
        // 1 km/h is crossed 0.093 s after rest, 30 km/h 2.778 s after it.
        Assert.Equal(30 / 3.6 / 3 - 1 / 3.6 / 3, m.TimeSec, 2);
        Assert.True(m.StartStill);
        Assert.Equal(80, m.ChargePct);
        Assert.InRange(m.GpsHz, 9, 11);
        Assert.Equal(new[] { "slope_unknown" }, Issues(m));
    }

    [Fact]
    public void DistanceRunCoversTheMetres()
    {
        var m = Analyse(Run(), DragDisciplines.D100);
        Assert.True(m.Finished);
        // 37.5 m in the 5 s of speeding up, then 62.5 m at 15 m/s; timed from the 1 km/h crossing.
        Assert.Equal(5 + 62.5 / 15 - 1 / 3.6 / 3, m.TimeSec, 2);
        Assert.Equal(100, m.DistanceM, 0);
    }

    [Theory]
    [InlineData(2.0, false, "gps_rate")]   // 2 Hz is below the 5 Hz minimum
    [InlineData(10.0, true, "gps_weak")]   // a 1.5 s hole in the middle of the run
    public void PoorGpsIsReported(double hz, bool hole, string code)
    {
        var m = Analyse(Run(hz, hole ? t => t > 3 && t < 4.5 : null));
        Assert.True(m.Finished);
        Assert.Contains(code, Issues(m));
    }

    [Fact]
    public void RunThatNeverReachesTheTargetIsNotFinished()
    {
        var m = Analyse(Run(), DragDisciplines.S100);
        Assert.False(m.Finished);
        Assert.Contains("not_finished", Issues(m));
    }

    [Fact] // job 16: the live distance of a GPS-only run starts at its trigger
    public void LiveGpsDistanceStartsAtTheTriggerNotAtTheFixBeforeIt()
    {
        // No calibration, so distance comes from GPS (5 Hz); the wheel (20 Hz) passes 3 km/h at 2.3 s,
        // between the fixes at 2.2 and 2.4 s.
        var live = new DragLive(DragDisciplines.D100, DragThresholds.Default, false);
        for (var i = 0; i <= 60; i++)
        {
            var t = i * 0.05;
            live.OnWheel(new DragWheel(t, V(t) * 3.6, 80));
            if (i % 4 == 0) live.OnGps(new DragGps(t, 53.9, 27.5, V(t), 2));
        }
        Assert.Equal(DragPhase.Running, live.Phase);
        Assert.Equal(2.3, live.Rec.TriggerT, 3);
        // From 2.3 s at the 0.6 m/s of the last fix: 0.09 m to the fix at 2.4 s, then 1.26 m to 3.0 s.
        Assert.Equal(0.09 + 1.26, live.LiveDistanceM, 3);
    }

    [Fact]
    public void CalibrationGaugeMovesFromNoDataThroughTheBandToReadyAndDone()
    {
        var g = new DragCalibGauge();
        var band = new List<DragCalibProgress> { new(20, 0, 0, double.NaN, 0, 0, false, "") };
        g.Update(0, band, 1);
        Assert.Equal(DragGaugeState.NoData, g.State);            // wheel silent

        var i = 0;
        double t = 0;
        void Ride(double kmh, double sec)
        {
            for (var n = 0; n < sec * 20; n++, i++)
            {
                t = i * 0.05;
                g.OnWheel(new DragWheel(t, kmh, 80));
                if (i % 2 == 0) g.OnGps(new DragGps(t, 0, 0, kmh / 3.6, 2));
                g.Update(t, band, 1);
            }
        }
        Ride(12, 1);
        Assert.Equal(DragGaugeState.Outside, g.State);
        Assert.Equal("faster", g.WhyCode);
        Ride(25, 1);
        Assert.Equal(DragGaugeState.Settling, g.State);          // in the band, ring filling
        Ride(25, 7);                                             // 3 s to judge steadiness, 3 s to fill
        Assert.Equal(DragGaugeState.Steady, g.State);
        Assert.Equal(1, g.Ring);
        g.Update(t, new List<DragCalibProgress> { band[0] with { Done = true } }, 1);
        Assert.Equal(DragGaugeState.Done, g.State);
    }

    [Fact]
    public void PhoneTestStandsTwentySecondsThenRidesUntilStopped()
    {
        var f = new PhoneTestFlow(true, true, true, 0);
        Assert.Equal(PhoneTestPhase.Still, f.Tick(19.9));
        Assert.Equal(PhoneTestPhase.Ride, f.Tick(20));
        f.OnWheel(new DragWheel(21, 20, 80));
        f.Tick(21);
        f.OnWheel(new DragWheel(25, 1, 80));
        Assert.Equal(PhoneTestPhase.Ride, f.Tick(25));
        Assert.Equal(PhoneTestPhase.Done, f.Tick(26));
        Assert.Single(f.Rec.WheelRide, w => w.Kmh > 15);
    }
}
