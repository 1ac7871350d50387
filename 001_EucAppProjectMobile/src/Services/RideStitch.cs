/*
 * Decides when ride logs belong to one trip and joins them. At record time, NewLogOnConnect and
 * SplitLogAfterLoss decide whether a reconnect starts a new log. Afterwards, SameRide applies the
 * same 15 minute gap rule to saved summaries. Chains uses SameRide to group summaries into runs,
 * and Merge folds each run into one RideSummary: totals are summed, peaks take the maximum, and
 * averages are weighted by time.
 */
using System.Linq;

namespace EucAppProject.Mobile.Services;

public static class RideStitch {
    public const int MaxGapMinutes = 15;
    public const double GapMaxKmh = 70;
    public const int OdoSlackM = 100;
    public const string NewLogOtherWheel = "подключено другое колесо — дальше новый файл: это другая поездка";
    public const string NewLogLongGap = "новое подключение после долгого перерыва — дальше новый файл: история покажет отдельную поездку";
    /// <summary>
    /// Only a gap strictly over 15 minutes splits the log; exactly 15:00 keeps the same log.
    /// </summary>
    public static bool SplitLogAfterLoss(System.TimeSpan gap) => gap.TotalMinutes > RideStitch.MaxGapMinutes;
    public static bool NewLogOnConnect(string? logAddress, string? nowAddress, System.TimeSpan sinceLastFrame) {
        // A different wheel address forces a new log only when both addresses are non-blank; if
        // either is blank, the gap rule decides. The comparison trims and ignores case.
        if (!string.IsNullOrWhiteSpace(logAddress) && !string.IsNullOrWhiteSpace(nowAddress) && !string.Equals(logAddress!.Trim(), nowAddress!.Trim(), System.StringComparison.OrdinalIgnoreCase))
            return true;
        return RideStitch.SplitLogAfterLoss(sinceLastFrame);
    }

    public static bool SameRide(RideSummary? a, RideSummary? b) {
        if (a is null || b is null) return false;
        if (!string.Equals(a.Wheel, b.Wheel, System.StringComparison.OrdinalIgnoreCase))
            return false;
        // The gap runs from the end of a to the start of b, so b must start after a ends and
        // within 15 minutes; an overlap gives a negative gap and is rejected.
        double gapMin = (b.StartedUtc - a.EndUtc).TotalMinutes;
        if (gapMin < 0 || gapMin > RideStitch.MaxGapMinutes) return false;
        // The odometer check runs only when both readings are positive; if either is missing,
        // wheel and time alone decide.
        if (a.EndOdoM > 0 && b.StartOdoM > 0) {
            long delta = b.StartOdoM - a.EndOdoM;
            if (delta < 0) return false;
            // The allowed distance is what the wheel covers at 70 km/h over the gap, plus 100 m: a
            // 10 minute gap allows 70 / 3.6 * 600 + 100 ≈ 11767 m. A backwards odometer was
            // already rejected above.
            double maxM = RideStitch.GapMaxKmh / 3.6 * gapMin * 60 + RideStitch.OdoSlackM;
            if (delta > maxM) return false;
        }
        return true;
    }

    public static System.Collections.Generic.List<System.Collections.Generic.List<RideSummary>> Chains(System.Collections.Generic.IEnumerable<RideSummary> rides) {
        // Null entries are dropped and rides are taken in start order, so each chain ends up in
        // chronological order.
        var ordered = rides.Where(r => r is not null).OrderBy(r => r.StartedUtc).ToList();
        var result = new System.Collections.Generic.List<System.Collections.Generic.List<RideSummary>>();
        foreach (RideSummary r in ordered) {
            System.Collections.Generic.List<RideSummary>? open = null;
            // Searching from the newest chain backwards finds the latest chain for this wheel, so
            // rides of other wheels in between do not block stitching. Only that chain's last ride
            // is tested, so an older chain of the same wheel is never reopened.
            for (int i = result.Count - 1; i >= 0; i--) {
                var list = result[i];
                var last = list[^1];
                if (string.Equals(last.Wheel, r.Wheel, System.StringComparison.OrdinalIgnoreCase)) {
                    open = result[i];
                    break;
                }
            }
            if (open is not null && RideStitch.SameRide(open[^1], r))
                open.Add(r);
            else
                result.Add(new System.Collections.Generic.List<RideSummary> { r });
        }
        return result;
    }

    public static RideSummary Merge(System.Collections.Generic.IReadOnlyList<RideSummary> chain) {
        // A single-ride chain returns the same instance, not a merged copy.
        if (chain.Count == 1) return chain[0];
        var first = chain[0];
        var m = new RideSummary {
            File = first.File,
            StartedUtc = first.StartedUtc,
            Wheel = first.Wheel,
            Address = chain.Select(x => x.Address).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
            Schema = chain.Min(x => x.Schema),
            StartOdoM = first.StartOdoM,
            EndOdoM = chain[^1].EndOdoM,
            MinVoltageV = double.MaxValue,
        };
        double speedWeighted = 0, gpsWeighted = 0;
        long offset = 0;
        long lastEndMs = 0;
        foreach (var r in chain) {
            gpsWeighted += r.GpsPct * r.DurationSec;
            m.GpsHoles += r.GpsHoles;
            if (m.GpsSpeedRatio is null && r.GpsSpeedRatio is > 0) m.GpsSpeedRatio = r.GpsSpeedRatio;
            m.MovingSec += r.MovingSec;
            m.DistanceM += r.DistanceM;
            m.Wh += r.Wh;
            if (r.VoltsUnknown)
                m.VoltsUnknown = true;
            m.AlarmCount += r.AlarmCount;
            m.MaxKmh = System.Math.Max(m.MaxKmh, r.MaxKmh);
            m.MaxPwm = System.Math.Max(m.MaxPwm, r.MaxPwm);
            m.MaxTempC = System.Math.Max(m.MaxTempC, r.MaxTempC);
            m.MaxBatteryA = System.Math.Max(m.MaxBatteryA, r.MaxBatteryA);
            m.MaxVoltageV = System.Math.Max(m.MaxVoltageV, r.MaxVoltageV);
            if (r.MinVoltageV > 0) m.MinVoltageV = System.Math.Min(m.MinVoltageV, r.MinVoltageV);
            speedWeighted += r.AvgMovingKmh * r.MovingSec;
            // The offset is each ride's start relative to the first ride, in milliseconds; events
            // are shifted by it so they share one timeline.
            offset = (long)(r.StartedUtc - first.StartedUtc).TotalMilliseconds;
            foreach (var e in r.Events) m.Events.Add(e.Shifted(offset));
            lastEndMs = offset + r.DurationSec * 1000L;
            m.Lat.AddRange(r.Lat);
            m.Lon.AddRange(r.Lon);
        }
        // Duration runs from the first start to the last end, so gaps count: rides of 600 s at
        // 10:00 and 300 s at 10:15 give 900000 + 300000 ms, which is 1200 s.
        m.DurationSec = (int)(lastEndMs / 1000L);
        m.AvgMovingKmh = m.MovingSec > 0 ? speedWeighted / m.MovingSec : 0;
        int chainSec = chain.Sum(x => x.DurationSec);
        // GPS share is weighted by each ride's own duration, without gaps: 600 s at 80 and 300 s
        // at 50 give 63000 / 900 = 70.0.
        m.GpsPct = chainSec > 0 ? System.Math.Round(gpsWeighted / chainSec, 1) : 0;
        if (m.MinVoltageV == double.MaxValue) m.MinVoltageV = 0;
        // If any ride lacked voltage, the voltage range and energy are zeroed for the whole merge.
        if (m.VoltsUnknown) {
            m.MinVoltageV = 0;
            m.MaxVoltageV = 0;
            m.Wh = 0;
        }
        m.GpsBands = RideMetrics.MergeBands(chain.Select(x => x.GpsBands));
        // Battery resistance is averaged over rides that have both a value and a positive window
        // count, weighted by window count; it stays unset when no ride qualifies.
        var gated = chain.Where(x => x.BatteryMilliOhm is not null && x.BatteryWindows is > 0).ToList();
        if (gated.Count > 0) {
            int wt = gated.Sum(x => x.BatteryWindows!.Value);
            m.BatteryWindows = wt;
            m.BatteryMilliOhm = System.Math.Round(gated.Sum(x => x.BatteryMilliOhm!.Value * x.BatteryWindows!.Value) / wt, 1);
        }
        // Median temperature is weighted by duration over the rides that have one; the high
        // temperature is the plain maximum.
        var tempChain = chain.Where(x => x.TempMedianC is not null && x.DurationSec > 0).ToList();
        if (tempChain.Count > 0)
            m.TempMedianC = System.Math.Round(tempChain.Sum(x => x.TempMedianC!.Value * x.DurationSec) / tempChain.Sum(x => (double)x.DurationSec), 1);
        var highs = chain.Where(x => x.TempHighC is not null).Select(x => x.TempHighC!.Value).ToList();
        if (highs.Count > 0) m.TempHighC = highs.Max();
        m.Skill = RideSkillCalc.Merge(chain.Select(x => x.Skill));
        // The digest merge receives each ride's start offset in whole seconds, along with its
        // duration and moving time.
        m.Digest = RideDigestCalc.Merge(chain.Select(x => (x.Digest, (long)(x.StartedUtc - first.StartedUtc).TotalSeconds, x.DurationSec, x.MovingSec)).ToList());
        return m;
    }
}
