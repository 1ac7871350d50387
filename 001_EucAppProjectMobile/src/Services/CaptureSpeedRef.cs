namespace EucAppProject.Mobile.Services;

/// <summary>Reference point for speed measurement: the later of the trail's
/// last point and the last accepted fix. Pure, no GPS.</summary>
public static class CaptureSpeedRef
{
    /// <summary>A reference fix. <c>WheelM</c> is the wheel distance at that
    /// fix (NaN = unknown), <c>WheelTag</c> its session tag.</summary>
    public readonly record struct Ref(double Lat, double Lon, DateTime Ts,
                                      double WheelM = double.NaN, int WheelTag = 0);

    /// <summary>The later of the trail's last point and the accepted
    /// fix. null → null (the guard then accepts everything).</summary>
    public static Ref? Pick(Ref? trailLast, Ref? accepted)
    {
        // A MinValue timestamp marks an accepted fix that was never set, so the trail point is
        // used instead.
        if (accepted is not Ref a || a.Ts == DateTime.MinValue) return trailLast;
        if (trailLast is not Ref t) return a;
        // On equal timestamps the trail point wins.
        return a.Ts > t.Ts ? a : t;
    }

    /// <summary>Kmh from a reference to a fresh fix; NaN below 1 s.</summary>
    public static double Kmh(Ref r, double lat, double lon, DateTime ts)
    {
        double seconds = (ts - r.Ts).TotalSeconds;
        // Intervals under one second give no speed, so a duplicate or out-of-order fix yields NaN
        // rather than dividing by zero or going negative.
        if (seconds < 1) return double.NaN;
        // Example: 500 m in 60 s is 0.5 km / (60/3600 h) = 30 km/h.
        return CaptureJumpGuard.HaversineM(r.Lat, r.Lon, lat, lon)
               / 1000.0 / (seconds / 3600.0);
    }
}
