/*
 * Collects one ride's peaks, energy, time and distance in public fields that the caller writes
 * directly; the derived figures are computed on demand. Continue merges a saved snapshot into the
 * current ride, FlipCurrentSign corrects a wheel that reports inverted current, and Reset starts
 * over.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Итоги текущей поездки: пики, энергия, время и пробег.</summary>
public sealed class WheelTrip
{
    public double MaxSpeedKmh;
    public double MaxPwmPercent;
    public double MaxTempC;
    public double MaxBatteryA;
    public double MaxPhaseA;
    public double MaxVoltageV;
    public double WattHours;
    public double MinBatteryA;
    public double MinPowerW;
    /// <summary>
    /// Voltage peaks are merged in Continue only when the snapshot has the same scale.
    /// </summary>
    public int VoltScale;
    public double MaxPowerW;
    /// <summary>
    /// Distance carried over from earlier parts; Meters adds the current segment on top.
    /// </summary>
    public long BaseMeters;
    public int Seconds;
    public int MovingSeconds;
    public double StartPercent;
    /// <summary>
    /// MaxValue marks "no voltage seen yet"; VoltageOrZero turns it into 0.
    /// </summary>
    public double MinVoltageV = double.MaxValue;
    public DateTime StartedUtc = DateTime.UtcNow;

    /// <summary>
    /// An unknown start (0) counts as 100%, e.g. 0 and 80 now give 20.
    /// </summary>
    public double SpentPercent(double percentNow) => (StartPercent > 0 ? StartPercent : 100) - percentNow;

    public double VoltageOrZero => MinVoltageV != double.MaxValue ? MinVoltageV : 0;

    /// <summary>
    /// Rides shorter than 50 m give 0. Example: 12 Wh over 4000 m gives 3 Wh/km.
    /// </summary>
    public double WhPerKm(double meters) => meters > 50 ? WattHours / (meters / 1000) : 0;

    public long Meters(long segmentMeters) => BaseMeters + (segmentMeters > 0 ? segmentMeters : 0);

    /// <summary>
    /// Example: 9000 m over 1800 moving seconds gives 18 km/h; a negative segment is ignored.
    /// </summary>
    public double AvgMovingKmh(long segmentMeters) =>
        MovingSeconds <= 0 ? 0 : Meters(segmentMeters) / 1000d / (MovingSeconds / 3600d);

    public void NotePower(double watts)
    {
        if (watts > MaxPowerW) MaxPowerW = watts;
        // MinPowerW starts at 0, so only negative power lowers it.
        if (watts < MinPowerW) MinPowerW = watts;
    }

    /// <summary>Колесо шлёт ток с обратным знаком: переворачиваем накопленное.</summary>
    public void FlipCurrentSign()
    {
        WattHours = -WattHours;
        // Negating swaps the extremes: a minimum of −20 A becomes a maximum of 20 A, and a maximum
        // of 30 A becomes a minimum of −30 A; the clamps at 0 keep each extreme on its own side.
        var maxA = Math.Max(0, -MinBatteryA);
        var minA = Math.Min(0, -MaxBatteryA);
        MaxBatteryA = maxA;
        MinBatteryA = minA;
        var maxW = Math.Max(0, -MinPowerW);
        var minW = Math.Min(0, -MaxPowerW);
        MaxPowerW = maxW;
        MinPowerW = minW;
    }

    /// <summary>Продолжить сохранённую поездку: суммы складываются, пики берутся большие.</summary>
    public void Continue(TripSnapshot old)
    {
        if (old == null) return;
        BaseMeters += old.Meters;
        Seconds += old.Seconds;
        MovingSeconds += old.MovingSeconds;
        WattHours += old.WattHours;
        if (old.MaxSpeedKmh > MaxSpeedKmh) MaxSpeedKmh = old.MaxSpeedKmh;
        if (old.MaxPwmPercent > MaxPwmPercent) MaxPwmPercent = old.MaxPwmPercent;
        if (old.MaxTempC > MaxTempC) MaxTempC = old.MaxTempC;
        if (old.MaxBatteryA > MaxBatteryA) MaxBatteryA = old.MaxBatteryA;
        if (old.MaxPhaseA > MaxPhaseA) MaxPhaseA = old.MaxPhaseA;
        if (old.MaxPowerW > MaxPowerW) MaxPowerW = old.MaxPowerW;
        if (old.VoltScale == VoltScale)
        {
            if (old.MaxVoltageV > MaxVoltageV) MaxVoltageV = old.MaxVoltageV;
            // Only a set minimum (above 0) can lower the current one.
            if (old.MinVoltageV > 0 && old.MinVoltageV < MinVoltageV) MinVoltageV = old.MinVoltageV;
        }
        // The saved start percent wins because it comes from the earlier part of the ride.
        if (old.StartPercent > 0) StartPercent = old.StartPercent;
        // The earlier of the two start times is kept; an unset time is ignored.
        if (old.StartedUtc != default && old.StartedUtc < StartedUtc) StartedUtc = old.StartedUtc;
    }

    public void Reset()
    {
        MaxSpeedKmh = MaxPwmPercent = MaxTempC = MaxBatteryA = MaxPhaseA = 0;
        MinVoltageV = double.MaxValue;
        MaxVoltageV = 0;
        VoltScale = 0;
        MaxPowerW = 0;
        MinBatteryA = MinPowerW = 0;
        BaseMeters = 0;
        WattHours = 0;
        Seconds = MovingSeconds = 0;
        StartPercent = 0;
        // The start time moves to now, as for a new ride.
        StartedUtc = DateTime.UtcNow;
    }
}
