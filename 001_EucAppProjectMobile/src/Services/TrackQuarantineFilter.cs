using System.Linq;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public readonly record struct RawFix(double Lat, double Lon, float? Accuracy, float? SpeedKmh, DateTime Ts);

public sealed class FilterSettings
{
    /// <summary>Consecutive good fixes required to confirm (full confidence, rung 0).</summary>
    public int ConfirmChainLength { get; set; } = 5;
    /// <summary>Minimum time between consecutive points; closer fixes are not good steps.</summary>
    public double MinIntervalSeconds { get; set; } = 1.0;
    /// <summary>Min distance between consecutive confirmed points — clusters (traffic lights) drop out.</summary>
    public double MinStepMeters { get; set; } = 10.0;
    /// <summary>Max speed between consecutive points; higher implied speed = spike.</summary>
    public double MaxSpeedKmh { get; set; } = 120.0;
    /// <summary>Accuracy gate while at full confidence (rung 0).</summary>
    public double MaxAccuracyMeters { get; set; } = 50.0;

    /// <summary>
    /// Confidence-graded degrade: after <see cref="DegradeAfterMisses"/>
    /// consecutive fixes fail the good-chain test, the filter steps down a
    /// rung and records points with a degraded confidence, at a looser
    /// accuracy gate and relaxed speed cap. Steps back up once the chain
    /// confirms again.
    /// </summary>
    public bool DegradeEnabled { get; set; } = true;
    public int DegradeAfterMisses { get; set; } = 8;
    /// <summary>Looser accuracy gate applied while degraded (rung 2).</summary>
    public double DegradedAccuracyMeters2 { get; set; } = 120.0;
    /// <summary>Multiplier on the max-speed cap while degraded, so real braking/acceleration doesn't get rejected.</summary>
    public double DegradeSpeedFactor { get; set; } = 2.0;
}

/// <summary>
/// Confidence-laddered track recording: nothing reaches the track until
/// enough consecutive, physically plausible movement has accumulated, while
/// still making progress through long noisy stretches (rung downgrade).
/// </summary>
public sealed class TrackQuarantineFilter
{
    private readonly FilterSettings _s;
    private readonly List<RidePointDto> _quarantine = [];
    private RidePointDto? _lastConfirmed;
    private int _nextSeq;

    public TrackState State { get; private set; }
    public short CurrentConfidence { get; private set; }
    /// <summary>Diagnostics: why the last fix was not accepted.</summary>
    public FixVerdict LastVerdict { get; private set; }
    public double LastVerdictValue { get; private set; }

    private int _rung;
    private int _missStreak;
    // Counts consecutive fixes rejected by the accuracy gate, separately from
    // _missStreak, so that a run of poor-accuracy fixes can step the rung down.
    private int _accuracyMissStreak;
    public int CurrentRung => _rung;

    public TrackQuarantineFilter(FilterSettings? settings = null, int startSeq = 0)
    {
        _s = settings ?? new FilterSettings();
        _nextSeq = startSeq;
        // The rung starts at full confidence. Every use of ConfirmChainLength is floored at 2, so
        // a setting of 0 or 1 behaves like 2.
        _rung = Math.Max(2, _s.ConfirmChainLength);
    }

    /// <summary>
    /// Continue on an existing track (crash recovery / background starting
    /// where the durable band ended): the last confirmed point is the anchor
    /// and the next fix grows away from it through quarantine as usual.
    /// </summary>
    public void Seed(RidePointDto lastConfirmed, int nextSeq)
    {
        _lastConfirmed = lastConfirmed;
        _nextSeq = nextSeq;
        _quarantine.Clear();
        State = TrackState.Recording;
        _rung = Math.Max(2, _s.ConfirmChainLength);
        _missStreak = 0;
        _accuracyMissStreak = 0;
        CurrentConfidence = 0;
    }

    /// <summary>The latest confirmed point (the quarantine anchor), if any.</summary>
    public RidePointDto? LastConfirmed => _lastConfirmed;

    /// <summary>
    /// Feed one raw fix, get back the newly confirmed points to persist
    /// (each with its chain seq). Empty = rejected or still quarantined.
    /// A fix accepted directly after the anchor does STEP-UP FIRST (so a
    /// perfect stretch returns to full confidence), then is stored at the
    /// rung reached by then.
    /// </summary>
    public IReadOnlyList<RidePointDto> Accept(RawFix fix)
    {
        // A fix with no reported accuracy is never held back by this gate. The gate loosens as the
        // rung drops and is lifted entirely at rung 1.
        if (fix.Accuracy is { } a && a > CurrentAccuracyGate())
        {
            LastVerdict = FixVerdict.Accuracy;
            LastVerdictValue = a;
            // Enough consecutive accuracy misses after a confirmed point step
            // the rung down without accepting anything.
            if (_s.DegradeEnabled && _lastConfirmed is not null
                && ++_accuracyMissStreak >= Math.Max(2, _s.DegradeAfterMisses))
            {
                _accuracyMissStreak = 0;
                StepDownOnly();
            }
            return [];
        }
        // Any fix that clears the accuracy gate breaks the run of accuracy misses, even if it is
        // rejected later.
        _accuracyMissStreak = 0;
        var last = _lastConfirmed;
        if (last is null)
        {
            // First confirmed point seeds the track, recorded at whatever
            // CurrentConfidence the ladder is at right now.
            var p = MakePoint(fix) with { Seq = _nextSeq++, Confidence = ConfOrNull() };
            _lastConfirmed = p;
            State = TrackState.Recording;
            LastVerdict = FixVerdict.Accepted;
            return [p];
        }

        if (IsGood(last, fix))
        {
            // The step-up happens before the point is built, so the point carries the confidence
            // of the rung just climbed to. For example, from rung 2 one good step with accuracy at
            // or under MaxAccuracyMeters climbs to full, and the point is stored with a null
            // confidence.
            StepUp(fix.Accuracy);
            var p = MakePoint(fix) with { Seq = _nextSeq++, Confidence = ConfOrNull() };
            _lastConfirmed = p;
            // A direct good step from the anchor makes every held-back candidate irrelevant, so
            // they are discarded rather than confirmed.
            _quarantine.Clear();
            // The filter reports Recording only at full confidence, so degraded acceptances still
            // show as Quarantine.
            State = _rung >= Math.Max(2, _s.ConfirmChainLength) ? TrackState.Recording : TrackState.Quarantine;
            LastVerdict = FixVerdict.Accepted;
            _missStreak = 0;
            return [p];
        }

        var (verdict, value) = ClassifyFail(last, fix);
        LastVerdict = verdict;
        LastVerdictValue = value;
        // Only TooClose is exempt from the miss count. TooSoon and TooFast both add to the miss
        // streak and enter quarantine.
        if (verdict == FixVerdict.TooClose)
        {
            // Sub-step noise is not a candidate: no miss, no degrade — just
            // drop it (DegradeAfterMisses means CONSECUTIVE BIG jumps).
            return [];
        }

        // A quarantined point keeps Seq -1 until it is confirmed and given a real sequence number.
        _quarantine.Add(MakePoint(fix));
        State = TrackState.Quarantine;
        _missStreak++;
        var result = TryConfirmChain();
        if (result.Count > 0)
        {
            LastVerdict = FixVerdict.Accepted;
            return result;
        }

        // THE ESCAPE HATCH (count-based): enough consecutive non-confirming
        // arrivals step the rung down, unless the quarantine only spans less
        // than MinStepMeters from the anchor (pure drift).
        if (_s.DegradeEnabled && _missStreak >= Math.Max(2, _s.DegradeAfterMisses))
        {
            return StepDownAndAccept();
        }

        return [];
    }

    private double CurrentAccuracyGate()
    {
        if (!_s.DegradeEnabled) return _s.MaxAccuracyMeters;
        int full = Math.Max(2, _s.ConfirmChainLength);
        if (_rung >= full) return _s.MaxAccuracyMeters;
        // The bottom rung keeps going through genuinely noisy-but-moving
        // stretches; there is no rung below it to step down to.
        if (_rung == 1) return double.MaxValue;
        return _s.DegradedAccuracyMeters2;
    }

    /// <summary>Degrade-only descent, no acceptance.</summary>
    private void StepDownOnly()
    {
        int full = Math.Max(2, _s.ConfirmChainLength);
        // The ladder has three rungs: full, then 2, then 1. At rung 1 nothing changes, because
        // there is no lower rung.
        if (_rung >= full) { _rung = 2; CurrentConfidence = 2; }
        else if (_rung == 2) { _rung = 1; CurrentConfidence = 1; }
        State = TrackState.Quarantine;
    }

    /// <summary>
    /// The skip count hit: step the rung down. From full confidence the rung
    /// drops to 2 and the quarantine is tested again as a chain; otherwise
    /// the rung drops to 1 and every quarantined point that passes the
    /// rung-1 coordinate test against the previous accepted point is stored
    /// with Confidence=1.
    /// </summary>
    private IReadOnlyList<RidePointDto> StepDownAndAccept()
    {
        var full = Math.Max(2, _s.ConfirmChainLength);
        _missStreak = 0;
        // Dropping from full to rung 2 does not accept anything directly. It retries the chain
        // test with a 2-point window, half the minimum step and the relaxed speed cap.
        if (_rung >= full) { _rung = 2; CurrentConfidence = 2; return TryConfirmChain(); }
        _rung = 1; CurrentConfidence = 1;
        if (_quarantine.Count == 0) return [];

        // Progress invariant: a pure-drift quarantine (all near the anchor)
        // records NOTHING — the escape must only ever fire when the window
        // spans real movement away from the last confirmed point.
        if (_lastConfirmed is { } invAnchor)
        {
            double spanInv = 0;
            foreach (var q in _quarantine)
                spanInv = Math.Max(spanInv, Geo.DistanceMeters(
                    invAnchor.Lat, invAnchor.Lon, q.Lat, q.Lon));
            // With MinStepMeters = 10, a quarantine whose farthest point is 9 m from the anchor is
            // discarded entirely. The miss streak is already reset, so drift must build up a full
            // streak again before the next attempt.
            if (spanInv < _s.MinStepMeters)
            {
                _quarantine.Clear();
                State = TrackState.Quarantine;
                return [];
            }
        }

        var accepted = new List<RidePointDto>();
        RidePointDto? prev = _lastConfirmed;
        foreach (var q in _quarantine)
        {
            // At rung 1 there is no minimum step, and the speed cap is MaxSpeedKmh ×
            // DegradeSpeedFactor (240 km/h with the defaults). Each point is tested against the
            // last accepted point, not its neighbour. Points that fail are lost, because the
            // quarantine is cleared below.
            bool ok = prev is null
                || IsGoodCoordsRung(prev.Lat, prev.Lon, prev.Ts, q.Lat, q.Lon, q.Ts, forRung: 1);
            if (ok)
            {
                var p = q with { Seq = _nextSeq++, Confidence = 1 }; // rung 1
                accepted.Add(p);
                prev = p;
            }
        }
        _quarantine.Clear();
        if (accepted.Count == 0) return [];
        _lastConfirmed = accepted[^1];
        State = TrackState.Quarantine;
        LastVerdict = FixVerdict.Accepted;
        return accepted;
    }

    /// <summary>
    /// Verdict + diagnostic value for a failed fix (wall-clock dt).
    /// </summary>
    private (FixVerdict, double) ClassifyFail(RidePointDto anchor, RawFix fix)
    {
        // The checks run in the same order as the good-step test: interval, then distance, then
        // speed. A timestamp earlier than the anchor gives a negative dt and is classed TooSoon.
        double dtSec = (fix.Ts - anchor.Ts).TotalSeconds;
        if (dtSec < _s.MinIntervalSeconds)
            return (FixVerdict.TooSoon, dtSec);

        double dist = DistMeters(anchor.Lat, anchor.Lon, fix.Lat, fix.Lon);
        if (dist < _s.MinStepMeters)
            return (FixVerdict.TooClose, dist);

        // The 1 ms floor avoids dividing by zero. Under the default settings dt is already at
        // least MinIntervalSeconds here.
        double dt = Math.Max(dtSec, 0.001);
        // Metres per second × 3.6 gives km/h. For example, 50 m in 1 s is 180 km/h, which is
        // TooFast against the default cap of 120 km/h.
        double speed = (dist / dt) * 3.6;
        return (FixVerdict.TooFast, speed);
    }

    private static double DistMeters(double lat1, double lon1, double lat2, double lon2)
    {
        const double r = 6371000;
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push the square root slightly above 1, and clamping keeps Asin inside its
        // domain.
        return r * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// Confirm the EARLIEST window of consecutive good transitions in the
    /// quarantine (window length = the current rung, at least 2). The points
    /// after the confirmed window are then reprocessed against the new anchor.
    /// </summary>
    private IReadOnlyList<RidePointDto> TryConfirmChain()
    {
        // The window length equals the current rung. At full confidence with the default setting,
        // 5 points are needed, which means 4 consecutive good transitions. At rung 2, two points
        // with one good transition suffice.
        int n = Math.Max(2, _rung);
        int count = _quarantine.Count;
        if (count < n) return [];

        for (int start = 0; start + n <= count; start++)
        {
            bool allGood = true;
            // At full confidence the windowed pairs are held to the strict limits. At rung 2 they
            // use the half-step dead-band and the relaxed speed cap.
            int forRung = _rung >= Math.Max(2, _s.ConfirmChainLength) ? int.MaxValue : _rung;
            for (int k = start + 1; k < start + n; k++)
            {
                var a = _quarantine[k - 1];
                var b = _quarantine[k];
                if (!IsGoodCoordsRung(a.Lat, a.Lon, a.Ts, b.Lat, b.Lon, b.Ts, forRung)) { allGood = false; break; }
            }
            if (!allGood) continue;

            // The whole window shares one confidence, which is taken after a single step-up. The
            // last point's accuracy decides whether the climb happens. Points before the window
            // are dropped when the quarantine is cleared.
            StepUp(_quarantine[start + n - 1].Accuracy); // step-up BEFORE storing
            short? stored = ConfOrNull();

            // Earliest consecutive window found: confirm it in order.
            var confirmed = new List<RidePointDto>(n);
            for (int i = start; i < start + n; i++)
            {
                var q = _quarantine[i];
                confirmed.Add(q with { Seq = _nextSeq++, Confidence = stored });
            }
            _missStreak = 0;
            _lastConfirmed = confirmed[^1];
            // Points after the window are checked against the new anchor using the full-domain
            // test, not the rung that confirmed the window.
            var tail = _quarantine.Skip(start + n).ToList();
            _quarantine.Clear();
            var reprocessed = ReprocessTail(tail);
            State = _quarantine.Count > 0 ? TrackState.Quarantine : TrackState.Recording;
            confirmed.AddRange(reprocessed);
            return confirmed;
        }
        return [];
    }

    /// <summary>
    /// Points left after a confirmed window: each one that is a good step
    /// from the current anchor is confirmed and becomes the new anchor;
    /// the others go back into quarantine.
    /// </summary>
    private List<RidePointDto> ReprocessTail(List<RidePointDto> tail)
    {
        var accepted = new List<RidePointDto>();
        foreach (var q in tail)
        {
            var anchor = _lastConfirmed;
            if (anchor is not null && IsGoodPts(anchor, q))
            {
                var p = q with { Seq = _nextSeq++, Confidence = ConfOrNull() };
                _lastConfirmed = p;
                // When a tail point confirms, any tail points put back into quarantine before it
                // are discarded, so the quarantine only holds points that came after the newest
                // anchor.
                _quarantine.Clear();
                accepted.Add(p);
            }
            else
            {
                _quarantine.Add(q);
            }
        }
        return accepted;
    }

    /// <summary>Acceptance of a raw fix against the anchor at the full domain.</summary>
    private bool IsGood(RidePointDto p1, RawFix p2)
        => IsGoodCoords(p1.Lat, p1.Lon, p1.Ts, p2.Lat, p2.Lon, p2.Ts);

    /// <summary>Same test between two stored points.</summary>
    private bool IsGoodPts(RidePointDto p1, RidePointDto p2)
        => IsGoodCoords(p1.Lat, p1.Lon, p1.Ts, p2.Lat, p2.Lon, p2.Ts);

    /// <summary>
    /// Pure coordinate/time test: chains ride on DISTANCE (interval, min step,
    /// implied speed) and never touch GPS speed. Computed on the fly, never stored.
    /// </summary>
    private bool IsGoodCoords(double lat1, double lon1, DateTime ts1, double lat2, double lon2, DateTime ts2)
        => IsGoodCoordsRung(lat1, lon1, ts1, lat2, lon2, ts2, int.MaxValue);

    /// <summary>
    /// Same test at the domain the given rung trusts. int.MaxValue means the
    /// full domain; any other rung uses the relaxed speed cap.
    /// </summary>
    private bool IsGoodCoordsRung(double lat1, double lon1, DateTime ts1, double lat2, double lon2, DateTime ts2, int forRung)
    {
        bool full = forRung == int.MaxValue;
        double dtSec = (ts2 - ts1).TotalSeconds;
        // This also rejects duplicate timestamps and timestamps that run backwards.
        if (dtSec < _s.MinIntervalSeconds) return false;
        double dist = Geo.DistanceMeters(lat1, lon1, lat2, lon2);
        // Meaningful-step dead-band: full MinStepMeters at full confidence,
        // half of it at rung 2, none below.
        double minStep = full ? _s.MinStepMeters
                              : forRung == 2 ? _s.MinStepMeters * 0.5
                              : 0.0;
        // At rung 1 the minimum step is 0, so even a zero-distance step passes this check.
        if (dist < minStep) return false; // meaningful step only
        double maxSpeed = full ? _s.MaxSpeedKmh : _s.MaxSpeedKmh * _s.DegradeSpeedFactor;
        // dtSec is at least MinIntervalSeconds here, so the division is finite when that setting
        // is positive.
        double speedKmh = (dist / dtSec) * 3.6;
        if (speedKmh > maxSpeed) return false;
        return true;
    }

    private void StepUp(float? accuracy)
    {
        int full = Math.Max(2, _s.ConfirmChainLength);
        if (_rung >= full) { CurrentConfidence = 0; return; }
        // Climb from the bottom rung to 2, from rung 2 to full — but only if
        // the reported accuracy clears the gate of the rung being climbed to.
        // Unknown accuracy (null) does not block the climb.
        int above = _rung <= 1 ? 2 : full;
        // The gate belongs to the target rung. Climbing to full needs accuracy within
        // MaxAccuracyMeters (50 m by default), and climbing to rung 2 needs it within
        // DegradedAccuracyMeters2 (120 m by default).
        double accuracyGate = above >= full ? _s.MaxAccuracyMeters : _s.DegradedAccuracyMeters2;
        if (_s.DegradeEnabled && accuracy is { } a && a > accuracyGate)
        {
            return;
        }
        _rung = above;
        // Confidence 0 marks full trust and 2 marks the middle rung. Rung 1's confidence of 1 is
        // set only by the step-down paths.
        CurrentConfidence = _rung >= full ? (short)0 : (short)2;
    }

    /// <summary>Confidence 0 means "full" and is stored as null; other values mean degraded.</summary>
    private short? ConfOrNull() => CurrentConfidence == 0 ? null : CurrentConfidence;

    private RidePointDto MakePoint(RawFix f)
        => new(-1, f.Lat, f.Lon, f.SpeedKmh, f.Accuracy, f.Ts, null, null, null);
}

public static class Geo
{
    public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        const double r = 6371000;
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2))
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // This is the haversine formula with Earth's mean radius of 6371 km. The Atan2 form keeps
        // the result in range without clamping.
        double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        return r * c;
    }

    private static double ToRad(double deg) => deg * Math.PI / 180;
}
