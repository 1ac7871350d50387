/*
 * Checks a phone recording in a fixed order: still GPS, accelerometer rate, clock ordering,
 * barometer, ride speed and then wheel agreement. The first failing check returns an outcome with
 * a null summary, a Russian message and a short code; passing every check returns a summary with
 * an empty code. DragChart maps time and speed pairs into pixel points of a w×h box.
 * DragVoiceTicker keeps its candidate and spoken-status state across Update calls and measures
 * time only by the `now` the caller passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>
/// Разбор замера телефона: GPS на месте, датчики в покое и проезд вместе
/// с колесом. Решает, годится ли телефон для заездов, и собирает сводку.
/// </summary>
public static class PhoneTestAnalyzer
{
    public const double StillSec = 20;
    public const double RideMinKmh = 15;
    public const double MaxRideSec = 60;
    public const double MaxSensorLagSec = 1.0;
    public const double MaxSensorLagShare = 0.5;

    public static PhoneTestOutcome Analyze(PhoneTestRecording r,
                                           string phoneModel, string android)
    {
        var still = DragMath.Clean(r.GpsStill, out _, out _);
        if (still.Count < 5)
            return new PhoneTestOutcome(null,
                "GPS не поймал спутники — встаньте под открытым небом и повторите.",
                "gps_none");
        double gpsSpan = still[still.Count - 1].T - still[0].T;
        // Rate is intervals over span, so 21 fixes over 10 s give 2 Hz; a zero span gives 0 rather
        // than dividing by zero.
        double gpsHz = gpsSpan > 0 ? (still.Count - 1) / gpsSpan : 0;
        double accM = DragMath.Median(still.Select(g => g.AccM));

        int nAcc = r.AccTimes.Count;
        // The accelerometer counts as present only with at least 10 timestamps, even if the flag
        // is set.
        bool hasAccel = r.HasAccel && nAcc >= 10;
        double accSpan = nAcc >= 2 ? r.AccTimes[^1] - r.AccTimes[0] : 0;
        double accelHz = hasAccel && accSpan > 0 ? (nAcc - 1) / accSpan : 0;
        double accelStd = DragMath.Std(r.AccMagStill);

        // At least 99% of steps must strictly increase in both time lists; the lag test is written
        // as not-greater, so a NaN share does not fail it.
        bool clockOk = Increasing(r.AccTimes) >= 0.99
            && Increasing(r.GpsStill.Select(g => g.T).ToList()) >= 0.99
            && !(r.SensorLagShare > MaxSensorLagShare);

        bool hasBaro = r.HasBaro && r.BaroStill.Count >= 5;
        double baroStd = hasBaro
            ? DragMath.Std(r.BaroStill.Select(b => DragMath.Altitude(b.Hpa)).ToList()) : 0;

        var rideSrc = DragMath.Clean(r.GpsRide, out int rideClean, out _);
        int rideRaw = r.GpsRide.Count(g => g.SpeedMs >= 0.5);
        // Share of moving samples (at least 0.5 m/s) that survive cleaning, capped at 1; e.g. 45
        // of 50 gives 0.9, and no moving samples gives 0.
        double rideShare = rideRaw == 0 ? 0 : Math.Min(1.0, (double)rideClean / rideRaw);
        // m/s to km/h by 3.6: a peak of 4.2 m/s is 15.12 km/h and passes the 15 km/h limit; an
        // empty cleaned ride gives 0 and fails.
        double rideMax = rideSrc.Count == 0 ? 0 : rideSrc.Max(g => g.SpeedMs) * 3.6;
        if (rideMax < RideMinKmh)
            return new PhoneTestOutcome(null,
                "Проезд не получился: нужно разогнаться до 15 км/ч.", "ride_slow");

        double spread = DragMath.WheelSpread(rideSrc, r.WheelRide, 8, out int wn);
        // wn comes back from WheelSpread; fewer than 3 means too little wheel data to compare.
        if (wn < 3)
            return new PhoneTestOutcome(null,
                "Колесо молчало на проезде — проверьте связь с колесом и повторите.",
                "wheel_silent");

        var s = new PhoneTestSummary(phoneModel, android, gpsHz, rideShare, accM,
            accelHz, accelStd, hasAccel, r.HasRotation, hasBaro, baroStd, spread, clockOk);
        // An empty code marks success; the failure paths return a non-empty code.
        return new PhoneTestOutcome(s, null, "");
    }

    /// <summary>Доля шагов, где времена растут.</summary>
    private static double Increasing(IReadOnlyList<double> ts)
    {
        // Fewer than two times counts as fully increasing; otherwise [0, 1, 1, 2] gives 2 of 3
        // steps, about 0.667.
        if (ts.Count < 2) return 1;
        int ok = 0;
        for (int i = 1; i < ts.Count; i++)
            if (ts[i] > ts[i - 1]) ok++;
        return (double)ok / (ts.Count - 1);
    }
}

/// <summary>
/// График проезда: скорость телефона и колеса от старта до финиша.
/// Шкала скорости не ниже самого быстрого из двоих, цели и 10 км/ч.
/// </summary>
public static class DragChart
{
    public readonly record struct P(float X, float Y);

    public static (List<P> Gps, List<P> Wheel, float TargetY, float FinishX,
                   double VMax) Map(
        IReadOnlyList<(double T, double V)> gps,
        IReadOnlyList<(double T, double V)> wheel,
        double finishT, double targetKmh, float w, float h)
    {
        // The window runs from half a second before the start to half a second after the finish,
        // reaching at least 0.5 s.
        double t0 = -0.5, t1 = Math.Max(0.5, finishT + 0.5);
        var gp = gps.Where(p => p.T >= t0 && p.T <= t1 && !double.IsNaN(p.V)).ToList();
        var wp = wheel.Where(p => p.T >= t0 && p.T <= t1 && !double.IsNaN(p.V)).ToList();
        // Adds 5% headroom: a 32 km/h peak with a 30 km/h target gives 33.6 km/h.
        double vmax = Math.Max(10.0, Math.Max(targetKmh,
            Math.Max(gp.Count == 0 ? 0 : gp.Max(p => p.V),
                     wp.Count == 0 ? 0 : wp.Max(p => p.V)))) * 1.05;
        float fx(double t) => (float)((t - t0) / (t1 - t0) * w);
        // Y is flipped, so speed 0 sits at h and vmax at 0; the clamp keeps negative or over-scale
        // speeds inside the box.
        float fy(double v) => (float)(h - Math.Clamp(v, 0, vmax) / vmax * h);
        var gpsPoints = gp.Select(p => new P(fx(p.T), fy(p.V))).ToList();
        var wheelPoints = wp.Select(p => new P(fx(p.T), fy(p.V))).ToList();
        // TargetY is NaN when no positive target is given, so callers can skip the line.
        return (gpsPoints, wheelPoints, targetKmh > 0 ? fy(targetKmh) : float.NaN, fx(finishT), vmax);
    }
}

/// <summary>
/// Когда произносить статус голосом. Новое состояние говорится, продержавшись
/// <see cref="StableSec"/>; то же самое повторяется не чаще
/// <see cref="RepeatAfterSec"/>. События идут мимо накопления.
/// </summary>
public sealed class DragVoiceTicker
{
    public const double RepeatSec = 10;

    /// <summary>Сколько новое состояние должно продержаться, прежде чем его сказать.</summary>
    public double StableSec { get; init; }

    public double RepeatAfterSec { get; init; } = RepeatSec;

    /// <summary>
    /// _cand and _candSince track the incoming status and when it first appeared; _status and
    /// _spokenAt hold the last spoken text and its time.
    /// </summary>
    private string _cand = "";
    private double _candSince = double.NegativeInfinity;
    private string _status = "";
    private double _spokenAt = double.NegativeInfinity;

    /// <summary>Последний сказанный текст был повтором.</summary>
    public bool LastWasRepeat { get; private set; }

    /// <summary>
    /// Текст сейчас, или null — молчать. События идут через
    /// <see cref="Event"/>.
    /// </summary>
    public string Update(string status, double now)
    {
        status = status?.Trim() ?? "";
        // Any change, including to empty, restarts the stability timer.
        if (status != _cand)
        {
            _cand = status;
            _candSince = now;
        }
        // Clearing _status makes the next non-empty status count as new, even if it is the same
        // text, so it again waits StableSec.
        if (status.Length == 0)
        {
            _status = "";
            return null;
        }
        // With StableSec 2, a status first seen at t=0 stays silent at 1.5 and is spoken at 2.0.
        if (status != _status && now - _candSince < StableSec)
            return null;
        if (status != _status)
        {
            _status = status;
            _spokenAt = now;
            LastWasRepeat = false;
            return status;
        }
        // Spoken at 2 with a 10 s repeat period, the same status repeats at 12, 22 and so on.
        if (now - _spokenAt >= RepeatAfterSec)
        {
            _spokenAt = now;
            LastWasRepeat = true;
            return status;
        }
        return null;
    }

    /// <summary>Событие: всегда говорить, отсчёт повтора начинается заново.</summary>
    public string Event(string text, double now)
    {
        // Only the repeat clock moves; the pending candidate and the spoken status are left alone,
        // so the stability wait carries on.
        _spokenAt = now;
        return text;
    }
}
