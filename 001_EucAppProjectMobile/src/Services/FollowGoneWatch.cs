namespace EucAppProject.Mobile.Services;

/// <summary>
/// «Ехать к райдеру»: цель пропала из эфира. Пропуски подряд не меньше <see cref="RiderFollowRule.GoneMisses"/>
/// и не меньше <see cref="RiderFollowRule.GoneSec"/> секунд без неё — «потерян»; дольше
/// <see cref="RiderFollowRule.GoneEndSec"/> — «уехал», сопровождение кончается.
/// </summary>
public sealed class FollowGoneWatch
{
    public enum State { Here, Missing, Lost, Gone }

    private int _misses;
    private DateTime? _firstMissUtc;
    private bool _lost;

    /// <summary>С какого момента цель пропала; null — на связи или пропала ненадолго.</summary>
    public DateTime? MissingSinceUtc => _lost ? _firstMissUtc : null;

    /// <summary>Опрос эфира без цели.</summary>
    public State Missed(DateTime nowUtc)
    {
        _misses++;
        _firstMissUtc ??= nowUtc;
        var sec = (nowUtc - _firstMissUtc.Value).TotalSeconds;
        if (sec >= RiderFollowRule.GoneEndSec) return State.Gone;
        if (_misses >= RiderFollowRule.GoneMisses && sec >= RiderFollowRule.GoneSec) { _lost = true; return State.Lost; }
        return State.Missing;
    }

    /// <summary>Цель снова в эфире. true — до этого она считалась потерянной.</summary>
    public bool Seen()
    {
        var wasLost = _lost;
        _misses = 0; _firstMissUtc = null; _lost = false;
        return wasLost;
    }
}

/// <summary>
/// «Ехать к райдеру»: доехал. Ближе <see cref="RiderFollowRule.ArriveM"/> по свежему своему фиксу
/// и свежей точке цели с сервера — два тика подряд, чтобы один шумный фикс не закончил сопровождение.
/// </summary>
public sealed class FollowArrival
{
    public const int NeedTicks = 2;
    private int _near;

    public bool Tick(double distM, bool gpsFresh, double? myAccM, bool targetFromServer, int targetAgeSec, double? targetKmh)
    {
        var near = gpsFresh && targetFromServer && targetAgeSec <= RiderFollowRule.TargetFreshSec
                   && distM <= RiderFollowRule.ArriveM;
        _near = near ? _near + 1 : 0;
        return _near >= NeedTicks;
    }
}
