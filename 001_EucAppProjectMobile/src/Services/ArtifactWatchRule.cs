namespace EucAppProject.Mobile.Services;

using EucAppProject.Shared;

/// <summary>Decides, tick by tick, what to do about nearby artifacts: claim one, say a phrase or nothing.
/// The watcher only plays the phrase and talks to the server.</summary>
public sealed class ArtifactWatchRule
{
    public const double ForgetM = 200;     // no fix this close to a stone: forget what was said about it
    public const double FixFreshS = 5;     // newest fix older than this: do nothing
    public const double BestWindowS = 10;  // fixes older than this are not used

    // A fix with accuracy worse than this is not used even for the coarse hint.
    public const double CoarseAccM = 500;
    // A coarse fix farther than this from the stone gives no hint.
    public const double CoarseMaxM = 150;
    // The GPS hint for one stone repeats no sooner than this.
    public const double GpsRepeatS = 600;
    public const string SaidGps = "gps";
    public const string SaidDist= "dist";                // said once within ForgetM

    public const double RetryS = 2.5;       // one try per stone per interval, no server storm
    public const string SaidSignIn = "signin";
    public const double RetryForgetS = 3600; // a pending retry is dropped after an hour
    public const double RetrySlackM = 100;   // claim radius; also the base slack for a retry's fix

    public readonly record struct Fix(double Lat, double Lon, double AccM, double AgeS);
    // ClaimId: post it (0 = just say the phrase). Via: the fix that passed all checks - post this one
    public readonly record struct Step(long NearId, long ClaimId, string Say, string Log, int Level = 0, Fix? Via = null);

    public static readonly Step Idle = new(0, 0, "", "");

    readonly Dictionary<long, HashSet<string>> _said = new();
    readonly Dictionary<long, DateTime> _tried = new();             // when a claim was last tried per stone
    readonly Dictionary<long, (int Level, DateTime At, double Lat, double Lon)> _retry = new(); // claims lost on the network
    readonly Dictionary<long, (double Lat, double Lon)> _triedAt = new(); // the fix the last try carried, for RetrySlackM
    readonly HashSet<long> _gone = new();   // taken/expired/not_found: stop watching
    readonly HashSet<long> _mine = new();   // taken by us
    readonly HashSet<long> _blocked = new();  // account inactive: nothing more to do for it
    readonly Dictionary<long, DateTime> _gpsSaid = new(); // last GPS hint per stone (see GpsRepeatS)
    readonly HashSet<long> _seenGood = new();            // a good fix within ForgetM: no GPS hint

    public bool Retrying(long id) => _retry.ContainsKey(id);

    public bool Gone(long id) => _gone.Contains(id);

    public bool Mine(long id) => _mine.Contains(id);

    public Step Tick(DateTime nowUtc, Fix? fix, double wheelAgeS, double wheelKmh, bool signedIn,
                     IReadOnlyList<ArtifactDto> live) =>
        TickFixes(nowUtc, fix is { } f ? new[] { f } : Array.Empty<Fix>(), wheelAgeS, wheelKmh, signedIn, live);

    static bool Good(Fix x) => !double.IsNaN(x.AccM) && x.AccM <= ArtifactRules.MaxAccM;
    static bool InWindow(Fix x) => !double.IsNaN(x.AgeS) && x.AgeS >= 0 && x.AgeS <= BestWindowS;

    /// <summary>Takes every recent fix; the newest one must be fresh. Pending retries go first,
    /// then the nearest live stone decides between a claim, a phrase and nothing.</summary>
    public Step TickFixes(DateTime nowUtc, IReadOnlyList<Fix> fixes, double wheelAgeS, double wheelKmh,
                          bool signedIn, IReadOnlyList<ArtifactDto> live)
    {
        Fix? newest = null;
        foreach (var f in fixes)
            if (!double.IsNaN(f.AgeS) && f.AgeS >= 0 && (newest is null || f.AgeS < newest.Value.AgeS)) newest = f;
        // The newest fix is the one with the smallest non-negative age. If it is older than
        // FixFreshS, nothing is done, not even retries.
        if (newest is not { } current || current.AgeS > FixFreshS) return Idle; // no honest fix: hold still

        if (_retry.Count > 0 && signedIn)
            foreach (var (id, attempt) in _retry.ToList())
            {
                var since = nowUtc - attempt.At;
                if (_gone.Contains(id)) { _retry.Remove(id); continue; }
                if (since.TotalSeconds > RetryForgetS) { _retry.Remove(id); continue; }

                var (prevLat, prevLon) = _triedAt.TryGetValue(id, out var t)
                    ? t
                    : (attempt.Lat, attempt.Lon);
                var sinceTry = _tried.TryGetValue(id, out var at)
                    ? Math.Max(0, (nowUtc - at).TotalSeconds)
                    : RetryForgetS;
                // The slack grows at 80 km/h from the last try: 2.5 s after it gives about 55.6 +
                // 100 = 155.6 m. With no recorded try the hour default makes the slack about 80
                // km.
                var slackM = 80 / 3.6 * sinceTry + RetrySlackM;
                Fix? retryVia = null;
                var best = double.MaxValue;
                foreach (var f in fixes) // the good fix nearest to where the last try was made
                    if (InWindow(f) && Good(f))
                    {
                        // Without a recorded position the fix age stands in as the distance, so
                        // the freshest good fix wins and any distance is accepted.
                        var dD = double.IsNaN(prevLat) ? f.AgeS : ArtifactRules.DistanceM(f.Lat, f.Lon, prevLat, prevLon);
                        if (double.IsNaN(prevLat) || dD <= slackM)
                            if (dD < best) { best = dD; retryVia = f; }
                    }
                // The break ends all retries for this tick, not just this stone, and the live
                // stones are still considered below.
                if (retryVia is null) break;
                // Distance is passed as 0 because the retry is judged by the fix and wheel state,
                // not by the stone's position.
                var check = ArtifactRules.Check(0, retryVia.Value.AccM, retryVia.Value.AgeS, wheelAgeS, wheelKmh);
                if (check != ArtifactClaimState.Ok) break;
                // A retry tried within RetryS is skipped so the next pending stone gets its turn.
                if (_tried.TryGetValue(id, out var prev) && (nowUtc - prev).TotalSeconds < RetryS) continue;
                _tried[id] = nowUtc;
                _triedAt[id] = (retryVia.Value.Lat, retryVia.Value.Lon);

                // Only one claim leaves per tick. A retry carries the level it was first tried at
                // and the fix that passed the checks.
                return new Step(0, id, "", "повтор забора после обрыва, уровень " + attempt.Level, attempt.Level, retryVia);
            }

        if (live.Count == 0) return Idle;

        // near: nearest stone by a good fix; nearCoarse: by any usable fix; nearWeak: by a fix too rough to claim
        ArtifactDto? near = null, nearCoarse = null, nearWeak = null;
        var d = double.MaxValue;

        var coarse = double.MaxValue;

        var weak = double.MaxValue;

        var weakAcc = 0.0;
        var cBestAcc = 0.0;
        var via = current;
        foreach (var a in live)
        {
            if (_gone.Contains(a.Id) || a.ExpiresAt <= nowUtc) continue;

            var batchNear = double.MaxValue;
            var batchGood = double.MaxValue;
            foreach (var f in fixes)
            {
                if (!InWindow(f))
                    continue;

                var y = ArtifactRules.DistanceM(f.Lat, f.Lon, a.Lat, a.Lon);

                if (y < batchNear) batchNear = y;

                if (y < coarse && !double.IsNaN(f.AccM) && f.AccM <= CoarseAccM)
                {
                    coarse = y;
                    nearCoarse = a;
                    cBestAcc = f.AccM;
                }

                if (Good(f))
                {
                    if (y < batchGood) batchGood = y;

                    if (y < d)
                    {
                        d = y;
                        near = a;
                        via = f;
                    }
                }

                else if (!double.IsNaN(f.AccM) && f.AccM <= CoarseAccM && y <= CoarseMaxM && y - f.AccM <= RetrySlackM && y < weak)
                {
                    weak = y;
                    nearWeak = a;

                    weakAcc = f.AccM;
                }

            }

            // Leaving ForgetM by every fix in the window clears the phrases said for this stone,
            // so they can be said again on return.
            if (batchNear > ForgetM) _said.Remove(a.Id);
            // This is recomputed on every tick, so one tick without a good fix within ForgetM
            // allows the GPS hint again.
            if (batchGood <= ForgetM) _seenGood.Add(a.Id); else _seenGood.Remove(a.Id);
        }

        // A claim needs a good fix within claim radius. The coarse and weak branches below only
        // speak hints.
        if (near is not null && d <= RetrySlackM)
        {
            var id = near.Id;

            if (_blocked.Contains(id)) return new Step(id, 0, "", "", 0, null);

            if (!signedIn)
                return SayOnce(id, SaidSignIn, ArtifactRules.SignInPhrase, id, "рядом камень, нет входа");

            // This checks the exact fix that gave the nearest distance, not the newest one.
            var ok = ArtifactRules.Check(d, via.AccM, via.AgeS, wheelAgeS, wheelKmh);
            switch (ok)
            {
                case ArtifactClaimState.Ok:

                    // The server runs the same rules again on /claim; here only the try interval is held
                    if (_tried.TryGetValue(id, out var prev) && (nowUtc - prev).TotalSeconds < RetryS) return new Step(id, 0, "", "", 0, null);
                    _tried[id] = nowUtc;
                    _triedAt[id] = (via.Lat, via.Lon);
                    return new Step(id, id, "", "попытка забрать, уровень " + near.Level, near.Level, via);
                case ArtifactClaimState.NoGps:
                    var status = ArtifactRules.StatusOf(ok);
                    return SayOnce(id, status, ArtifactRules.Phrase(status, near.Level), id, "рядом камень: " + status);
                default:
                    return new Step(id, 0, "", "", 0, null);
            }
        }

        // Close only by a fix too rough for a claim: the GPS hint
        if (nearCoarse is not null && coarse <= RetrySlackM)
        {
            var id = nearCoarse.Id;

            if (_blocked.Contains(id)) return new Step(id, 0, "", "", 0, null);

            if (!signedIn)
                return SayOnce(id, SaidSignIn, ArtifactRules.SignInPhrase, id, "рядом камень, нет входа");

            // The good-fix distance is passed only when that fix picked the same stone; otherwise
            // it is NaN and GpsLog omits it.
            return SayGps(nowUtc, nearCoarse, id, coarse, cBestAcc, wheelAgeS, near == nearCoarse ? d : double.NaN, via.AccM);
        }

        // Passing 0 as the near id means no stone is reported as near for a weak-only hint.
        if (nearWeak is not null && signedIn && !_blocked.Contains(nearWeak.Id)) return SayGps(nowUtc, nearWeak, 0, weak, weakAcc, wheelAgeS, near == nearWeak ? d : double.NaN, via.AccM);

        // Within ForgetM by a good fix but not yet close enough: log it once
        if (near is not null && d <= ForgetM && !_blocked.Contains(near.Id))
            return SayOnce(near.Id, SaidDist, "", 0, $"рядом камень: {d:0} м по точной точке (±{via.AccM:0} м), забор — ближе {RetrySlackM:0} м, уровень {near.Level}");

        return Idle;
    }

    Step SayGps(DateTime nowUtc, ArtifactDto a, long near, double d, double acc, double wheelAgeS,
                double goodD, double goodAcc)
    {
        // A stone already seen by a good fix gets no GPS hint
        if (_seenGood.Contains(a.Id)) return new Step(near, 0, "", "");
        // No hint without fresh wheel data
        if (double.IsNaN(wheelAgeS) || wheelAgeS > ArtifactRules.MaxWheelAgeS) return new Step(near, 0, "", "");

        if (_gpsSaid.TryGetValue(a.Id, out var at))
            if ((nowUtc - at).TotalSeconds < GpsRepeatS) return new Step(near, 0, "", "");
        // The hint time is stored before speaking, so the hint repeats at most once per GpsRepeatS
        // per stone.
        _gpsSaid[a.Id] = nowUtc;

        return new Step(near, 0, ArtifactRules.GpsPhrase(a.Level), GpsLog(a, d, acc, goodD, goodAcc), 0, null);
    }

    static string GpsLog(ArtifactDto a, double d, double acc, double goodD = double.NaN, double goodAcc = double.NaN) =>
        $"рядом камень: GPS неточный — до камня {d:0} м"
        + (double.IsNaN(acc) ? "" : $" при точности ±{acc:0} м")
        + (double.IsNaN(goodD) || goodD > ForgetM ? "" : $"; по точной точке {goodD:0} м (±{goodAcc:0} м)")
        + $", уровень {a.Level}";

    Step SayOnce(long id, string key, string phrase, long near, string log)
    {
        if (!_said.TryGetValue(id, out var keys)) _said[id] = keys = new();
        // A key already said for this stone gives silence until _said is cleared at ForgetM.
        if (!keys.Add(key)) return new Step(near, 0, "", "");
        return new Step(near, 0, phrase, log);
    }

    /// <summary>What the server said. Returns the phrase to say now (empty: silence).
    /// No response (network) puts the stone on the retry list.</summary>
    public string OnResult(long id, int levelHint, ArtifactClaimResponse r)
    {
        if (r is null)
        {
            // network: retry later from where the last try was made, no phrase
            if (!_retry.ContainsKey(id)) _retry[id] = (levelHint,
                _tried.TryGetValue(id, out var tried) ? tried : DateTime.UtcNow,
                _triedAt.TryGetValue(id, out var triedAt) ? triedAt.Lat : double.NaN,
                _triedAt.TryGetValue(id, out var v2) ? v2.Lon : double.NaN);
            return "";
        }
        // These statuses keep a pending retry alive, so it goes on trying after a transient
        // refusal.
        if (r.Status is not ("rate" or "jump" or SaidGps or "no_wheel" or "stopped")) _retry.Remove(id); // other answers end the retry
        // A level of 0 or less from the server falls back to the level sent with the claim.
        var level = r.Level > 0 ? r.Level : levelHint;
        switch (r.Status)
        {
            // A successful claim also counts as gone, so it is never watched or retried again.
            case "ok": _mine.Add(id); _gone.Add(id); return ArtifactRules.Phrase(r.Status, level);
            case "taken" or "expired" or "not_found": _gone.Add(id); return ArtifactRules.Phrase(r.Status, level);
            case "stopped" or "no_wheel":
                return SayOnce(id, r.Status, ArtifactRules.Phrase(r.Status, level), id, "").Say;
            case "inactive":
                // The stone is blocked before the phrase, so later ticks return a silent step for
                // it.
                _blocked.Add(id); return SayOnce(id, r.Status, ArtifactRules.Phrase(r.Status, level), id, "").Say;
            case "jump":
                return SayOnce(id, r.Status, ArtifactRules.JumpPhrase(level), id, "").Say;
            default: return "";
        }
    }
}
