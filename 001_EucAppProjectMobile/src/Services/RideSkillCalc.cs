using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Ride skill sub-scores, computed on the phone without re-reading raw CSV.
/// Version stamps the definition so a later change can recompute instead of mixing.
/// </summary>
public sealed class RideSkill
{
    [JsonPropertyName("v")] public int Version { get; set; }
    [JsonPropertyName("mv")] public int MovingSec { get; set; }
    [JsonPropertyName("m")] public int Meters { get; set; }
    [JsonPropertyName("pr")] public int Pairs { get; set; }
    [JsonPropertyName("sm")] public int SmoothPairs { get; set; }
    [JsonPropertyName("hr")] public int Harsh { get; set; }
    [JsonPropertyName("sl_n")] public int SlowCount { get; set; }
    [JsonPropertyName("sl")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? SlowTop { get; set; }
    [JsonPropertyName("pwm")] public bool HasPwm { get; set; }
    [JsonPropertyName("p65")] public int Pwm65Sec { get; set; }
    [JsonPropertyName("p70")] public int Pwm70Sec { get; set; }
    [JsonPropertyName("p75")] public int Pwm75Sec { get; set; }
    [JsonPropertyName("p80")] public int Pwm80Sec { get; set; }
    [JsonPropertyName("p85")] public int Pwm85Count { get; set; }
    [JsonPropertyName("gf")] public int GpsFastSec { get; set; }
    [JsonPropertyName("gw")] public int GpsWheelM { get; set; }
    [JsonPropertyName("gg")] public int GpsM { get; set; }
    [JsonPropertyName("br_n")] public int Brakes { get; set; }
    [JsonPropertyName("br_ok")] public int BrakesSmooth { get; set; }
    [JsonPropertyName("imu_s")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? ImuSec { get; set; }
    [JsonPropertyName("tn")] public int Turns { get; set; }
    [JsonPropertyName("tn_j")] public int TurnsJerky { get; set; }
    [JsonPropertyName("wb")] public int Wobbles { get; set; }
    /// <summary>PWM evidence: steady seconds per 5 km/h speed band from 20 km/h,
    /// up to the last band that has any.</summary>
    [JsonPropertyName("pb_n")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? PwmBandSec { get; set; }
    /// <summary>Median PWM per band, in tenths of a percent, same order as the
    /// seconds list. Lets the phone pool a useful soft-ride distribution across
    /// several imported rides without re-reading raw CSV.</summary>
    [JsonPropertyName("pb_p")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? PwmBandMed { get; set; }
    [JsonPropertyName("acc")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? AccelSec { get; set; }
    [JsonPropertyName("hist")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<int>? MarginHist { get; set; }

    // Display-only outputs.
    [JsonPropertyName("k1")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? K1 { get; set; }
    [JsonPropertyName("k2")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? K2 { get; set; }
    [JsonPropertyName("k3")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? K3 { get; set; }
    [JsonPropertyName("k4")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? K4 { get; set; }
    [JsonPropertyName("k5")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? K5 { get; set; }

    [JsonIgnore] public double Km => Meters / 1000.0;
    [JsonIgnore] public double? SmoothPct => Pairs > 0 ? Math.Round(100.0 * SmoothPairs / Pairs, 1) : null;
    [JsonIgnore] public int SlowMaxSec => SlowTop is { Count: > 0 } ? SlowTop[0] : 0;
    [JsonIgnore]
    public double? ImuPct => ImuSec is int s && MovingSec > 0 ? Math.Round(100.0 * s / MovingSec, 0) : null;
    [JsonIgnore] public bool ImuGood => ImuPct is double p && p >= RideSkillCalc.ImuMinPct;
}

/// <summary>
/// Sustained near-PWM-limit detector. Fires once when PWM stays at or above
/// FromPercent for the hold time, then stays quiet until PWM drops below it.
/// A gap longer than the lost limit, or time going backwards, starts the hold
/// over, so a fresh stretch after the gap is a fresh warning.
/// </summary>
public sealed class PwmNearLimit
{
    public const double FromPercent = 85.0;
    public const int HoldMs = 300;
    public const int LostMs = 2500;

    private long _since = -1;   // start of the current run above the line, -1 = none
    private long _last = -1;    // last sample time seen, for the gap check
    private bool _told;

    /// True once, when the hold time first passes in a run.
    public bool Feed(long ms, double pwm)
    {
        // A gap is a jump forward of more than LostMs or any step backwards; the first sample
        // after Reset never counts as a gap because _last is -1.
        var gap = _last >= 0 && (ms < _last || ms - _last > LostMs);
        _last = ms;

        var p = Math.Abs(pwm);
        // NaN, readings above 100 and anything under FromPercent end the run and re-arm the
        // warning, so the next stretch at or above the line can fire again.
        if (double.IsNaN(p) || p > 100 || p < FromPercent)
        {
            _since = -1;
            _told = false;
            return false;
        }

        // A new run, or a run broken by a gap, only starts the clock; the warning can fire no
        // earlier than HoldMs after this sample.
        if (_since < 0 || gap)
        {
            _since = ms;
            _told = false;
            return false;
        }

        // Fires once per run: after the first true, _told stays set until PWM drops below the line
        // or a gap restarts the run.
        if (_told || ms - _since < HoldMs) return false;
        _told = true;
        return true;
    }

    public void Reset()
    {
        _since = -1;
        _last = -1;
        _told = false;
    }
}

public static class RideSkillCalc
{
    public const int Version = 2;

    // Steadiness: per-second speed change. Up to the smooth line is smooth,
    // above the harsh line is harsh, above the glitch line is data noise.
    public const double SmoothKmhPerSec = 3.0;
    public const double HarshKmhPerSec = 8.0;
    public const double SmoothFloorPct = 60.0;
    public const double SmoothTopPct = 97.0;
    public const double HarshPenaltyPer10Km = 2.0;
    public const double HarshPenaltyMax = 30.0;
    public const double GlitchKmhPerSec = 25.0;

    // Minimum moving seconds before a score is given.
    public const int MinMovingSec = 120;

    // Extended low speed
    public const double SlowLoKmh = 1.0;
    public const double SlowHiKmh = 6.0;
    public const int SlowMinSec = 5;
    public const int SlowFullSec = 60;
    public const int SlowTopN = 3;

    // PWM pressure, in seconds, graded 65-70-75-80, plus events at 85
    public const double Pwm65 = 65.0, Pwm70 = 70.0, Pwm75 = 75.0, Pwm80 = 80.0, Pwm85 = 85.0;
    public const double Pwm65PenaltyPerSecHour = 0.05;
    public const double Pwm70PenaltyPerSecHour = 0.30;
    public const double Pwm75PenaltyPerSecHour = 1.30;
    public const double Pwm80PenaltyPerSecHour = 4.30;
    public const double Pwm85Penalty = 25.0;
    public const int Pwm85GapSec = 5;    // new event only after more than 5 s since the last second at 85

    public const double GpsCheckKmh = 10.0;
    public const double PwmSeenPercent = 5.0;     // PWM counts as recorded only at or above this

    // Braking
    public const double BrakeFromKmh = 25.0, BrakeToKmh = 5.0;
    public const double BrakeRiseKmh = 1.5;
    public const double BrakeJumpKmhPerSec = 5.0;
    public const int BrakeMaxSec = 20;
    public const int BrakeMin = 4;

    // Turns and wobble, judged from the per-second IMU values.
    public const double TurnDeg = 30.0;
    public const double TurnMinKmh = 15.0;
    public const double WobbleMinKmh = 20.0;
    public const int TurnWindowSec = 5;
    public const int TurnMin = 3;
    public const int WobbleMinSec = 2;
    public const double TurnJerkyPenalty = 150.0;
    public const double WobblePenaltyPer10Km = 10.0;
    public const int ImuMinPerSec = 25;
    public const int ImuHandledMrad = 2000;
    public const int WobbleMg = 90;
    public const int JerkyRotMrad = 250;
    public const double ImuMinPct = 60.0;

    // Suggested safe PWM.
    public const double SafePwm = 75.0;
    public const double SafeSteadyKmh = 1.0;
    public const double SafeMinPwm = 10.0;

    // PWM evidence bands: 5 km/h wide from 20 km/h, 26 bands.
    public const double BandFromKmh = 20.0;
    public const double BandStepKmh = 5.0;
    public const int BandCount = 26;

    // Fine PWM margin evidence: steady seconds at or below the safe PWM,
    // binned by speed in 2 km/h steps from 10 km/h, 70 bins.
    public const double HistFromKmh = 10.0;
    public const double HistStepKmh = 2.0;
    public const int HistBins = 70;

    // Acceleration: 10 -> 30 km/h with PWM at or below AccMaxPwm.
    public const double AccFromKmh = 10.0, AccToKmh = 30.0, AccMaxPwm = 80.0;
    public const int AccMaxSec = 30;
    public const double AccMinSec = 1.2;

    /// <summary>Builds the per-second series from a log and computes the
    /// summary; null when there are fewer than two seconds.</summary>
    public static RideSkill? Compute(TelemetryLog log)
    {
        var t = RideSeconds.Build(log);
        return t.Count >= 2 ? Compute(t) : null;
    }

    public static RideSkill? Compute(RideSeconds t)
    {
        var r = new RideSkill { Version = Version };
        var n = t.Count;

        // A second is wobbly only if it is in range, its IMU is usable and Wob is not below
        // WobbleMg; a NaN Wob passes the negated comparison and counts as wobbly.
        bool Wobbly(int my) => my >= 0 && my < n && t.ImuOk(my) && !(t.Wob[my] < WobbleMg);

        // Moving time and distance over whole seconds
        double meters = 0;
        for (var i = 0; i < n; i++)
            if (t.Moving(i)) { r.MovingSec++; meters += t.Kmh[i] / 3.6; }
        r.Meters = (int)Math.Round(meters);

        // GPS: raw track versus wheel over the same fast seconds
        double gw = 0, gg = 0;
        for (var i = 0; i < n; i++)
        {
            if (double.IsNaN(t.Kmh[i]) || !(t.Kmh[i] > GpsCheckKmh)) continue;
            r.GpsFastSec++;
            gw += t.Kmh[i] / 3.6;
            if (!double.IsNaN(t.Gps[i])) gg += t.Gps[i] / 3.6;
        }
        r.GpsWheelM = (int)Math.Round(gw);
        r.GpsM = (int)Math.Round(gg);

        // Steadiness and harsh changes. Pairs where neither second is moving
        // are skipped, and a jump above the glitch line is not counted.
        var spikyPrev = false;
        for (var i = 1; i < n; i++)
        {
            // A missing speed on either side breaks the harsh run, so the next harsh pair is
            // counted as a new harsh change.
            if (double.IsNaN(t.Kmh[i]) || double.IsNaN(t.Kmh[i - 1])) { spikyPrev = false; continue; }
            if (!t.Moving(i) && !t.Moving(i - 1)) { spikyPrev = false; continue; }
            var d = Math.Abs(t.Kmh[i] - t.Kmh[i - 1]);
            // Jumps above GlitchKmhPerSec count neither as pairs nor as harsh, so a sensor spike
            // cannot lower the smooth share.
            if (d > GlitchKmhPerSec) { spikyPrev = false; continue; }
            r.Pairs++;
            if (d <= SmoothKmhPerSec) r.SmoothPairs++;
            if (d > HarshKmhPerSec)
            {
                // Back-to-back harsh pairs count as one harsh change; for example, steps of 9, 10
                // and 2 km/h give Harsh = 1.
                if (!spikyPrev) r.Harsh++;
                spikyPrev = true;
            }
            else spikyPrev = false;
        }

        // Extended low speed, longest runs
        var slows = new List<int>();
        var run = 0;
        // The loop runs to n, one past the end, so a slow run that lasts to the final second is
        // still closed and recorded.
        for (var i = 0; i <= n; i++)
        {
            var slow = i < n && !double.IsNaN(t.Kmh[i]) && t.Kmh[i] >= SlowLoKmh && t.Kmh[i] <= SlowHiKmh;
            if (slow) run++;
            else
            {
                if (run >= SlowMinSec) slows.Add(run);
                run = 0;
            }
        }
        slows.Sort((a, b) => b.CompareTo(a));
        r.SlowCount = slows.Count;
        r.SlowTop = slows.Count > 0 ? slows.Take(SlowTopN).ToList() : null;

        // PWM pressure
        double maxPwm = 0;
        for (var i = 0; i < n; i++)
            if (!double.IsNaN(t.Pwm[i]) && t.Pwm[i] > maxPwm) maxPwm = t.Pwm[i];
        r.HasPwm = maxPwm >= PwmSeenPercent;

        if (r.HasPwm)
        {
            // int.MaxValue means no second at 85 yet; the guard keeps the counter from
            // overflowing, and the first second at 85 always opens an event.
            var since85 = int.MaxValue;
            for (var i = 0; i < n; i++)
            {
                var p = t.Pwm[i];
                // The counter advances for every second, including NaN ones, so seconds with
                // missing PWM still count toward the 5 s gap.
                if (since85 < int.MaxValue) since85++;
                if (double.IsNaN(p)) continue;
                // Each second falls in only its highest band; a second at 82 adds to Pwm80Sec
                // only, not to the lower bands.
                if (p >= Pwm80) r.Pwm80Sec++;
                else if (p >= Pwm75) r.Pwm75Sec++;
                else if (p >= Pwm70) r.Pwm70Sec++;
                else if (p >= Pwm65) r.Pwm65Sec++;
                if (!t.NearKnown && p >= Pwm85)
                {
                    if (since85 > Pwm85GapSec) r.Pwm85Count++;
                    since85 = 0;
                }
            }
            // Near-limit flags, when known, replace the per-second count.
            if (t.NearKnown)
            {
                var lastFlag = int.MinValue;
                foreach (var m in t.NearSec)
                {
                    // Flags less than or equal to Pwm85GapSec seconds after the previous flag
                    // continue the same event; for example, flags at 10, 14 and 21 give two
                    // events.
                    if (lastFlag == int.MinValue || m - lastFlag > Pwm85GapSec) r.Pwm85Count++;
                    lastFlag = m;
                }
            }
        }

        // IMU
        if (t.HasImu)
        {
            var secs = 0;
            for (var i = 0; i < n; i++)
                if (t.Moving(i) && t.ImuOk(i)) secs++;
            r.ImuSec = secs;
        }

        // Braking: speed falls from above the braking line to near a stop
        var imuGood = r.ImuGood;
        {
            var lastEvent = -1;
            for (var i = 1; i < n; i++)
            {
                if (double.IsNaN(t.Kmh[i]) || double.IsNaN(t.Kmh[i - 1])) continue;
                if (!(t.Kmh[i] < BrakeToKmh && t.Kmh[i - 1] >= BrakeToKmh)) continue;
                // Start: walk back while speed stays under the braking line and
                // the second before is not lower by more than the rise allowance.
                var end = i - 1;
                var start = end;
                // Walks back no further than the end of the previous braking event, and at most
                // BrakeMaxSec seconds before the crossing below BrakeToKmh.
                while (start > lastEvent + 1
                       && start > 0
                       && i - start < BrakeMaxSec
                       && !double.IsNaN(t.Kmh[start - 1])
                       && t.Kmh[start - 1] >= t.Kmh[start] - BrakeRiseKmh
                       && t.Kmh[start] < BrakeFromKmh)
                    start--;
                // Only a fall that starts at or above BrakeFromKmh counts as braking, so slowing
                // from 20 km/h to a stop is ignored.
                if (t.Kmh[start] < BrakeFromKmh) continue;
                var glitch = false;
                for (var j = start; j < i; j++)
                    if (t.Kmh[j] - t.Kmh[j + 1] > GlitchKmhPerSec) { glitch = true; break; }
                if (glitch) continue;
                r.Brakes++;
                // Recording the crossing second stops the next walk-back from reaching into this
                // event.
                lastEvent = i;

                // Smooth: the fall holds a fairly steady rate from second to second
                var smooth = true;
                // Compares each second's drop with the one before; a change of more than 5 km/h/s
                // anywhere in the fall makes the brake not smooth.
                for (var j = start + 1; j + 1 < i && smooth; j++)
                {
                    var prev = t.Kmh[j - 1] - t.Kmh[j];
                    var rate = t.Kmh[j] - t.Kmh[j + 1];
                    if (Math.Abs(rate - prev) > BrakeJumpKmhPerSec) smooth = false;
                }
                if (smooth) r.BrakesSmooth++;
            }
        }

        // Turns and wobble, only when the IMU covered enough of the ride.
        if (imuGood)
        {
            // Heading change between adjacent GPS fixes at speed
            var turns = new double[n];
            Array.Fill(turns, double.NaN);
            {
                double bearPrev = double.NaN;
                int tPrev = -10;
                for (var i = 1; i < n; i++)
                {
                    if (double.IsNaN(t.Lat[i]) || double.IsNaN(t.Lat[i - 1]) || double.IsNaN(t.Kmh[i])) continue;
                    if (t.Kmh[i] < TurnMinKmh) continue;
                    // Uses a flat-earth approximation of about 111,320 m per degree, with
                    // longitude scaled by cos(latitude); moves under 1 m are skipped as noise.
                    var dy = (t.Lat[i] - t.Lat[i - 1]) * 111320.0;
                    var dx = (t.Lon[i] - t.Lon[i - 1]) * 111320.0 * Math.Cos(t.Lat[i] * Math.PI / 180.0);
                    if (dx * dx + dy * dy < 1) continue;
                    var b = Math.Atan2(dy, dx) * 180 / Math.PI;
                    // A heading change is taken only when the previous usable fix is at most 2 s
                    // back, so turns are never built across long gaps.
                    if (!double.IsNaN(bearPrev) && i - tPrev <= 2)
                    {
                        var diff = b - bearPrev;
                        while (diff > 180) diff -= 360;
                        while (diff < -180) diff += 360;
                        turns[i] = diff;
                    }
                    bearPrev = b;
                    tPrev = i;
                }
            }

            var i2 = 0;
            while (i2 < n)
            {
                var sum = 0.0;
                var cnt = 0;
                for (var k = i2; k < Math.Min(n, i2 + TurnWindowSec); k++)
                {
                    if (double.IsNaN(turns[k])) continue;
                    sum += turns[k];
                    cnt++;
                }
                // A window of TurnWindowSec seconds with at least two heading changes summing to
                // 30 degrees or more counts as a turn. It is then extended while the heading keeps
                // turning the same way by 2 degrees or more per second.
                if (cnt >= 2 && Math.Abs(sum) >= TurnDeg)
                {
                    var end = Math.Min(n, i2 + TurnWindowSec);
                    while (end < n && !double.IsNaN(turns[end]) && Math.Sign(turns[end]) == Math.Sign(sum)
                                   && Math.Abs(turns[end]) >= 2.0) end++;
                    var any = false;
                    var jerky = false;
                    for (var j = i2; j < end; j++)
                    {
                        if (!t.ImuOk(j) || t.RotJ[j] < 0) continue;
                        any = true;
                        if (t.RotJ[j] >= JerkyRotMrad) jerky = true;
                    }
                    // A turn with no usable IMU second cannot be judged, so it is not counted at
                    // all.
                    if (any)
                    {
                        r.Turns++;
                        if (jerky) r.TurnsJerky++;
                    }
                    // Skipping past the turn keeps one long bend from being counted again in
                    // overlapping windows.
                    i2 = end;
                }
                else i2++;
            }

            // Wobble: runs of at least WobbleMinSec wobbly seconds at or
            // above WobbleMinKmh.
            var run2 = 0;
            for (var i = 0; i <= n; i++)
            {
                var ok = i < n && !double.IsNaN(t.Kmh[i]) && t.Kmh[i] >= WobbleMinKmh && Wobbly(i);
                if (ok) run2++;
                else
                {
                    if (run2 >= WobbleMinSec) r.Wobbles++;
                    run2 = 0;
                }
            }
        }

        // PWM evidence bands and the fine margin histogram, from seconds
        // whose speed step from the previous second is small.
        if (r.HasPwm)
        {
            var bands = new List<double>[BandCount];
            var hist = new int[HistBins];
            for (var i = 1; i < n; i++)
            {
                if (double.IsNaN(t.Kmh[i]) || double.IsNaN(t.Kmh[i - 1]) || double.IsNaN(t.Pwm[i])) continue;
                // Band evidence needs a speed step of at most 1 km/h, while the histogram allows 3
                // km/h; both skip seconds with missing PWM or speed.
                var stepOk = Math.Abs(t.Kmh[i] - t.Kmh[i - 1]) <= SafeSteadyKmh;
                if (t.Kmh[i] >= BandFromKmh && t.Pwm[i] >= SafeMinPwm && stepOk)
                {
                    // Band index example: 37 km/h gives (37 - 20) / 5 = 3, which is the 35-40 km/h
                    // band. Speeds of 150 km/h or more fall past band 25 and are dropped.
                    var b = (int)((t.Kmh[i] - BandFromKmh) / BandStepKmh);
                    if (b < BandCount) (bands[b] ??= new()).Add(t.Pwm[i]);
                }
                if (t.Kmh[i] >= HistFromKmh && t.Pwm[i] <= SafePwm && Math.Abs(t.Kmh[i] - t.Kmh[i - 1]) <= 3.0)
                {
                    var b2 = (int)((t.Kmh[i] - HistFromKmh) / HistStepKmh);
                    if (b2 >= 0 && b2 < HistBins) hist[b2]++;
                }
            }
            // Lists stop at the last band with data; empty bands before it are kept as zeros so
            // each index still maps to its speed.
            var lastBand = Array.FindLastIndex(bands, x => x != null && x.Count > 0);
            if (lastBand >= 0)
            {
                r.PwmBandSec = new List<int>();
                r.PwmBandMed = new List<int>();
                for (var b = 0; b <= lastBand; b++)
                {
                    var s = bands[b];
                    r.PwmBandSec.Add(s?.Count ?? 0);
                    // The median is stored in tenths of a percent, so 72.35 becomes 724.
                    r.PwmBandMed.Add(s != null && s.Count > 0 ? (int)Math.Round(HealthText.Median(s) * 10) : 0);
                }
            }
            var lastBin = Array.FindLastIndex(hist, x => x > 0);
            if (lastBin >= 0) r.MarginHist = hist.Take(lastBin + 1).ToList();

            // 10 to 30 km/h with PWM at most AccMaxPwm, 30 seconds at most.
            var acc = double.NaN;
            for (var i = 0; i + 1 < n; i++)
            {
                if (double.IsNaN(t.Kmh[i]) || double.IsNaN(t.Kmh[i + 1])) continue;
                if (!(t.Kmh[i] <= AccFromKmh && t.Kmh[i + 1] > AccFromKmh)) continue;
                // Interpolates the moment speed crosses AccFromKmh; for example, 8 to 12 km/h
                // gives x0 = i + 0.5.
                var x0 = i + (AccFromKmh - t.Kmh[i]) / (t.Kmh[i + 1] - t.Kmh[i]);
                var clean = !(t.Pwm[i + 1] > AccMaxPwm);
                for (var j = i + 1; j < n && j - i <= AccMaxSec; j++)
                {
                    // The run is abandoned if speed is missing or drops by more than 1 km/h in a
                    // second.
                    if (double.IsNaN(t.Kmh[j]) || t.Kmh[j] < t.Kmh[j - 1] - 1.0) break;
                    if (t.Pwm[j] > AccMaxPwm) clean = false;
                    if (t.Kmh[j] >= AccToKmh)
                    {
                        var dt = j - 1 + (AccToKmh - t.Kmh[j - 1]) / (t.Kmh[j] - t.Kmh[j - 1]) - x0;
                        // Keeps the quickest clean run that takes at least AccMinSec, so times
                        // shorter than 1.2 s from noisy speed are ignored.
                        if (clean && dt >= AccMinSec && (double.IsNaN(acc) || dt < acc)) acc = dt;
                        break;
                    }
                }
            }
            if (!double.IsNaN(acc)) r.AccelSec = Math.Round(acc, 1);
        }

        Score(r);
        return r;
    }

    /// <summary>
    /// Sub-scores from the counts; each stays null when there is too little
    /// evidence to judge it.
    /// </summary>
    public static void Score(RideSkill r)
    {
        r.K1 = r.K2 = r.K3 = r.K4 = r.K5 = null;
        var km = r.Km;

        // K1 maps the smooth share from 60% to 0 and from 97% to 100. For example, 90% gives about
        // 81, and 5 harsh changes over 10 km subtract 10 more.
        if (r.Pairs >= MinMovingSec)
        {
            var pct = 100.0 * r.SmoothPairs / r.Pairs;
            // The harsh penalty is skipped under 0.2 km so that a few metres cannot blow up the
            // per-distance rate.
            var pen = km > 0.2 ? Math.Min(HarshPenaltyMax, HarshPenaltyPer10Km * r.Harsh / km * 10) : 0;
            r.K1 = Clamp(100 * (pct - SmoothFloorPct) / (SmoothTopPct - SmoothFloorPct) - pen);
        }

        if (r.MovingSec >= MinMovingSec)
        {
            var s = r.SlowTop == null ? 0 : r.SlowTop.Take(SlowTopN).Sum(x => Math.Min(x, SlowFullSec));
            // K2 rewards the three longest slow runs, each capped at 60 s; for example, runs of
            // 60, 30 and 0 seconds give 50.
            r.K2 = Clamp(100 * s / (double)(SlowFullSec * SlowTopN));
        }

        if (r.HasPwm && r.MovingSec >= MinMovingSec)
        {
            // Scales seconds to a per-hour rate; for example, 10 s at 80+ in a 30-minute ride
            // costs 4.3 × 10 × 2 = 86 points.
            var per = 3600.0 / r.MovingSec;
            r.K3 = Clamp(100 - (Pwm65PenaltyPerSecHour * r.Pwm65Sec
                                + Pwm70PenaltyPerSecHour * r.Pwm70Sec
                                + Pwm75PenaltyPerSecHour * r.Pwm75Sec
                                + Pwm80PenaltyPerSecHour * r.Pwm80Sec) * per
                               - Pwm85Penalty * r.Pwm85Count);
        }

        if (r.Brakes >= BrakeMin)
            r.K4 = Clamp(100.0 * r.BrakesSmooth / r.Brakes);

        // K5 needs enough IMU coverage and at least TurnMin turns; the jerky share is scaled by
        // 150, so one jerky turn in three costs 50 points before any wobble penalty.
        if (r.ImuGood && r.Turns >= TurnMin)
            r.K5 = Clamp(100 - TurnJerkyPenalty * r.TurnsJerky / r.Turns
                         - (km > 0.2 ? WobblePenaltyPer10Km * r.Wobbles / km * 10 : 0));
    }

    /// <summary>Combine several rides' summaries into one.</summary>
    public static RideSkill? Merge(IEnumerable<RideSkill?> parts)
    {
        var p = parts.Where(x => x != null).Select(x => x!).ToList();
        if (p.Count == 0) return null;
        // A single ride is returned as is, without copying or rescoring.
        if (p.Count == 1) return p[0];

        // The oldest Version is kept, so a mix of definitions still shows up as the older one.
        var m = new RideSkill { Version = p.Min(x => x.Version) };
        var slowTop = new List<int>();
        // Evidence pools: seconds sum per band, the median becomes a
        // seconds-weighted mean per band (rounded), the histogram sums per
        // bin, the acceleration is the quickest ride.
        long[]? pbS = null, pbW = null;
        int[]? hist = null;
        foreach (var x in p)
        {
            m.MovingSec += x.MovingSec; m.Meters += x.Meters;
            m.Pairs += x.Pairs; m.SmoothPairs += x.SmoothPairs; m.Harsh += x.Harsh;
            m.SlowCount += x.SlowCount;
            if (x.SlowTop != null) slowTop.AddRange(x.SlowTop);
            m.HasPwm |= x.HasPwm;
            m.Pwm65Sec += x.Pwm65Sec; m.Pwm70Sec += x.Pwm70Sec; m.Pwm75Sec += x.Pwm75Sec; m.Pwm80Sec += x.Pwm80Sec;
            m.Pwm85Count += x.Pwm85Count;
            m.GpsFastSec += x.GpsFastSec; m.GpsWheelM += x.GpsWheelM; m.GpsM += x.GpsM;
            m.Brakes += x.Brakes; m.BrakesSmooth += x.BrakesSmooth;
            if (x.ImuSec is int s) m.ImuSec = (m.ImuSec ?? 0) + s;
            m.Turns += x.Turns; m.TurnsJerky += x.TurnsJerky; m.Wobbles += x.Wobbles;
            if (x.PwmBandSec is { } bs && x.PwmBandMed is { } bm)
            {
                pbS ??= new long[RideSkillCalc.BandCount];
                pbW ??= new long[RideSkillCalc.BandCount];
                // Bands are pooled only up to the shorter of the two lists and BandCount, so lists
                // of unequal length do not throw.
                for (var b = 0; b < bs.Count && b < RideSkillCalc.BandCount && b < bm.Count; b++)
                {
                    pbS[b] += bs[b];
                    // Long products keep the sum of seconds times median from overflowing int on
                    // large merges.
                    pbW[b] += (long)bs[b] * bm[b];
                }
            }
            if (x.AccelSec is double ad && (m.AccelSec == null || ad < m.AccelSec)) m.AccelSec = ad;
            if (x.MarginHist is { Count: > 0 } mh)
            {
                hist ??= new int[RideSkillCalc.HistBins];
                for (var b = 0; b < mh.Count && b < RideSkillCalc.HistBins; b++) hist[b] += mh[b];
            }
        }
        slowTop.Sort((a, b) => b.CompareTo(a));
        m.SlowTop = slowTop.Count > 0 ? slowTop.Take(RideSkillCalc.SlowTopN).ToList() : null;
        if (pbS != null && pbW != null)
        {
            var last = Array.FindLastIndex(pbS, x => x > 0);
            if (last >= 0)
            {
                m.PwmBandSec = [];
                m.PwmBandMed = [];
                for (var b = 0; b <= last; b++)
                {
                    m.PwmBandSec.Add((int)pbS[b]);
                    // The weighted mean of medians stays in tenths; for example, 10 s at 700 and
                    // 30 s at 740 give 730.
                    m.PwmBandMed.Add(pbS[b] > 0 ? (int)Math.Round((double)pbW[b] / pbS[b]) : 0);
                }
            }
        }
        if (hist != null)
        {
            var last = Array.FindLastIndex(hist, x => x > 0);
            if (last >= 0) m.MarginHist = hist.Take(last + 1).ToList();
        }
        Score(m);
        return m;
    }

    /// <summary>
    /// Every sub-score is limited to 0–100 and rounded to one decimal.
    /// </summary>
    private static double Clamp(double x) => Math.Round(Math.Clamp(x, 0, 100), 1);

}
