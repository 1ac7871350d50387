namespace EucAppProject.Shared;

/// <summary>
/// How much of a capture's wheel history is actually there.
/// </summary>
/// <remarks>
/// The trust is a measurement. It combines the wheel proof the recorder
/// already counts (owned seconds that agree with GPS / owned seconds)
/// with two checks. The wheel's peak speed has to reach a share of the
/// GPS peak, and the recorded consumption has to clear a sane floor.
/// </remarks>
public static class CaptureTrustRule
{
    /// <summary>|wheel - GPS| agrees within this: the recorded speed and curve are one wheel's.</summary>
    public const double AgreeKmh = 5.0;

    /// <summary>
    /// Share of owned seconds that have to agree with GPS.
    /// </summary>
    public const double MinAgreeShare = 0.60;

    /// <summary>
    /// Too few owned seconds to judge at all.
    /// </summary>
    public const int MinSamples = 20;

    // Sane floor for Wh/km; 0 is a speed-only ride and trips nothing.
    public const double MinWhPerKm = 5.0;

    /// <summary>The wheel's peak speed has to reach this share of the GPS peak.</summary>
    public const double MinSpeedShare = 0.5;

    /// <summary>
    /// Null, zero or negative samples is no wheel. From 1 to 19 samples is weak, whatever the other
    /// figures say. Full needs at least 20 samples and all three checks.
    /// </summary>
    public static CaptureTrust Judge(CaptureWheelProof p)
    {
        // A zero or negative sample count never reaches the division below, so the share never
        // divides by zero.
        if (p is null || p.Samples <= 0) return CaptureTrust.NoWheel;
        if (p.Samples < MinSamples)      return CaptureTrust.Weak;

        // The wheel has to be ON. Three things fail a capture as weak:
        //
        //  Agreement. Too few owned seconds agree with GPS.
        //
        //  Speed-capability. The wheel's peak speed stays below half
        // of the GPS peak.
        //
        //  Consumption. A recorded Wh/km below the sane floor.
        bool agree = (double)p.Agree / p.Samples >= MinAgreeShare;
        // No GPS peak (zero or below) passes this check. Example: a GPS peak of 40 needs a wheel
        // peak of 20 or more.
        bool speed = p.MaxGpsKmh <= 0 || p.MaxWheelKmh >= p.MaxGpsKmh * MinSpeedShare;
        // Zero or negative Wh/km passes as a speed-only ride. Example: 3.2 fails, and 5.0 passes.
        bool cons  = p.WhPerKm <= 0 || p.WhPerKm >= MinWhPerKm;

        // The Full level needs all three checks. Any one failure makes the capture weak, never no
        // wheel.
        return agree && speed && cons ? CaptureTrust.Full : CaptureTrust.Weak;
    }

    /// <summary>Wire/capsule word for a trust level.</summary>
    public static string Word(CaptureTrust t) => t switch
    {
        CaptureTrust.Full => "full",
        CaptureTrust.Weak => "weak",
        _                 => "none",
    };

    /// <summary>Lenient reverse: anything unknown reads as no wheel.</summary>
    public static CaptureTrust FromWord(string? w) => (w ?? "").Trim().ToLowerInvariant() switch
    {
        "full" => CaptureTrust.Full,
        "weak" => CaptureTrust.Weak,
        _      => CaptureTrust.NoWheel,
    };

    /// <summary>One Russian phrase per level, for the calibration panel.</summary>
    public static string Human(CaptureTrust t) => t switch
    {
        CaptureTrust.Full => "с колесом",
        CaptureTrust.Weak => "колесо на связи, но показания расходятся",
        _                 => "без колеса",
    };
}
