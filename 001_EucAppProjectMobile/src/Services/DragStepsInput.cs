/*
 * Holds every input the readiness checklist is decided from as one immutable record: sign-in,
 * wheel, block test, sensors, calibration, server, GPS and thresholds. Values are set through
 * object initializers or with-expressions. Android, SignedIn, HasAccel, HasBaro, ServerWheelTime
 * and Rules214 default to true, so a caller sets only what differs.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>The facts the readiness checklist is decided from, gathered in one
/// place.</summary>
public sealed record DragStepsInput
{
    /// <summary>True on Android.</summary>
    public bool Android { get; init; } = true;

    // ---- Sign-in ----

    public bool SignedIn { get; init; } = true;

    // ---- Wheel ----

    public bool WheelLive { get; init; }
    public bool WheelConnecting { get; init; }
    public string WheelTitle { get; init; } = "";
    public int? BatteryPct { get; init; }
    public bool BatteryMissing { get; init; }

    // ---- The block test ----

    public PhoneVerdict? Verdict { get; init; }
    public DateTime? PhoneTestAtUtc { get; init; }
    /// <summary>The plain reason the test blocks drag, if it does.</summary>
    public string UnfitWhy { get; init; }
    public bool SearchingTest { get; init; }

    // ---- Sensors ----

    public bool HasAccel { get; init; } = true;
    public bool HasBaro { get; init; } = true;
    public bool TestSaysNoBaro { get; init; }

    // ---- Drag admin, calibration ----

    public DragAdminModel Admin { get; init; }
    public DragCalibration Calib { get; init; }
    public DragCalibration LastCalib { get; init; }

    public int CollectTargetKmh { get; init; }
    public IReadOnlyList<DragCalibProgress> Progress { get; init; }
    public string NotCollectingWhy { get; init; }

    // ---- Server ----

    public bool ServerWheelTime { get; init; } = true;
    public bool Rules214 { get; init; } = true;
    public bool DragyServer { get; init; }
    public bool DragyKnown { get; init; }
    public bool DragyUsable { get; init; }
    public string DragyLabel { get; init; } = "";
    public string DragyState { get; init; } = "";

    // ---- Phone GPS ----

    public DragGpsNow Gps { get; init; } = DragGpsNow.Searching;
    /// <summary>
    /// NaN stands for no accuracy reading yet, and every &lt;, &gt; or == comparison with NaN is
    /// false, so any check against a limit fails until a value is set.
    /// </summary>
    public double GpsAccM { get; init; } = double.NaN;
    public double GpsHz { get; init; }

    // ---- Server state ----

    public DragServerNow Server { get; init; }
    public string ServerWords { get; init; }

    // ---- Thresholds ----

    public DragThresholds Th { get; init; } = DragThresholds.Default;
    /// <summary>
    /// This is read once, when each instance is created, and a with-expression copies the old time
    /// rather than taking a fresh one.
    /// </summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
}
