using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Drag readiness, the offline run queue and the admin phone decision.</summary>
public class DragPrepTests
{
    /// <summary>
    /// A fixed UTC instant passed as NowUtc, so the ages of the calibration and the phone test come
    /// out as exact day counts.
    /// </summary>
    static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The calibration is made the given number of days before Now; the default of one day is
    /// fresh, while 40 days reads as old in the first test.
    /// </summary>
    static DragCalibration Calib(int days = 1) => new("AA:BB", "Begode Master", "Pixel 8", Now.AddDays(-days), 50,
        [new DragCalibBand(20, 1.02, 40, 20, 1, 0.1, 2), new DragCalibBand(30, 1.03, 40, 20, 1, 0.1, 2)]);

    /// <summary>
    /// Every field is set so that all steps are Ok and the run counts; the tests vary one field
    /// from here.
    /// </summary>
    static DragStepsInput Ready => new()
    {
        WheelLive = true, WheelTitle = "Begode Master", BatteryPct = 80, Verdict = PhoneVerdict.Records,
        PhoneTestAtUtc = Now.AddDays(-3), Calib = Calib(), Admin = DragAdminModel.Open, Gps = DragGpsNow.Ok,
        GpsAccM = 2, GpsHz = 10, NowUtc = Now,
    };

    /// <summary>
    /// Single throws when the key is missing or repeated, so each key must name exactly one step.
    /// </summary>
    static DragStepState StateOf(DragSteps s, string key) => s.Items.Single(x => x.Key == key).State;

    [Fact]
    public void ReadinessCountsOnlyWithTestedPhoneAndFreshCalibration()
    {
        var ok = DragStepsRule.Build(Ready);
        Assert.True(ok.CanCount);
        Assert.All(ok.Items, x => Assert.Equal(DragStepState.Ok, x.State));

        // Old calibration: the run may go, timed by GPS as training.
        var old = DragStepsRule.Build(Ready with { Calib = Calib(40) });
        Assert.Equal((true, false, DragStepState.Todo), (old.CanRide, old.CanCount, StateOf(old, "calib")));

        // An unfit phone blocks both the phone step and the run, and that step offers the phone
        // test as its action.
        var unfit = DragStepsRule.Build(Ready with { Verdict = PhoneVerdict.Unfit, UnfitWhy = "нет акселерометра" });
        Assert.Equal((false, DragStepState.Blocked), (unfit.CanRide, StateOf(unfit, "phone")));
        Assert.Equal(DragStepAction.PhoneTest, unfit.Items.Single(x => x.Key == "phone").Action);
    }

    [Theory]
    [InlineData(DragPhoneStatus.Ok, true, DragAdminModel.Allowed, null)]
    [InlineData(DragPhoneStatus.None, false, DragAdminModel.Open, null)]
    [InlineData(DragPhoneStatus.None, true, DragAdminModel.NotAllowed, "phone_not_allowed")]
    [InlineData(DragPhoneStatus.Ban, false, DragAdminModel.Banned, "phone_banned")]
    public void AdminPhoneDecisionGatesTheRun(string status, bool onlyAllowed, DragAdminModel model, string? issue)
    {
        // The rows trace the status: "ok" with only-allowed on gives Allowed, "none" without it
        // gives Open, "none" with it gives NotAllowed, and "ban" gives Banned; only Open and
        // Allowed let the run count.
        Assert.Equal(model, DragStepsRule.AdminOf(status, onlyAllowed));
        Assert.Equal(model is DragAdminModel.Open or DragAdminModel.Allowed,
            DragStepsRule.Build(Ready with { Admin = model }).CanCount);
        // A finished run with a still start, so the admin status is the only source of issues.
        var m = new DragRunMetrics("s30", true, 2.7, 10, 30, 0.1, "", 10, 2, 0.1, 1, 0.1, true, 80);
        var codes = DragRules.Issues(m, DragThresholds.Default, PhoneVerdict.Records, status, onlyAllowed).Select(i => i.Code);
        Assert.Equal(issue is null ? [] : new[] { issue }, codes);
    }

    [Fact]
    public void AdminButtonCyclesAllowedNoneBanned()
        => Assert.Equal(new[] { "none", "ban", "ok" },
            new[] { "ok", "none", "ban" }.Select(DragPhoneStatus.Next));

    [Fact] // job 15: a Dragy box named with a longer device number still gives its model
    public void DragyNameWithALongerDeviceNumberGivesItsModel()
        => Assert.Equal("DRG10", DragyProtocol.ModelOf("DRG1055BP-UP"));

    /// <summary>
    /// Each call makes a new client run id, which keeps the runs apart in the queue.
    /// </summary>
    static DragRunUploadDto Run() => new(Guid.NewGuid(), new DragRunMetrics("s30", true, 2.7, 10, 30, 0.1, "", 10, 2, 0.1, 1, 0.1, true, 80),
        "Pixel 8", "Begode", "Master", "1.0", Now);

    [Fact]
    public async Task QueuedRunsFlushInOrderAndStayQueuedAfterAFailure()
    {
        var file = Path.Combine(Path.GetTempPath(), "drag-" + Guid.NewGuid() + ".json");
        var store = new DragStore(file);
        var (a, b) = (Run(), Run());
        store.AddPending("me", a);
        store.AddPending("me", b);
        store.AddPending("me", a);                               // the same run again is ignored
        Assert.Equal(2, store.Pending("me").Count);
        // Runs are queued per user, so flushing for an empty user sends nothing.
        Assert.Equal(0, await store.FlushAsync("", _ => Task.FromResult(true)));

        var sent = new List<Guid>();
        // The sender accepts only a, yet b is still tried after it in order; the count is of
        // accepted runs, and only those leave the queue.
        var n = await store.FlushAsync("me", r => { sent.Add(r.ClientRunId); return Task.FromResult(r == a); });
        Assert.Equal(1, n);
        Assert.Equal(new[] { a.ClientRunId, b.ClientRunId }, sent);
        // What stays queued survives a restart.
        Assert.Equal(b.ClientRunId, new DragStore(file).Pending("me").Single().ClientRunId);
        File.Delete(file);
    }
}
