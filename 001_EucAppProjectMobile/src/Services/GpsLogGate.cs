namespace EucAppProject.Mobile.Services;

/// <summary>
/// Решает, писать ли точку GPS в журнал колеса, и отмечает, когда GPS пропал и вернулся:
/// «GPS: пропал» и «GPS: снова есть».
/// </summary>
public sealed class GpsLogGate
{
    /// <summary>Точки пишутся не чаще раза в секунду.</summary>
    public const int MinGapMs = 1000;

    bool _everFresh;
    bool _lostDeclared;
    long _lastWriteMs = long.MinValue;
    long _lastFreshMs = long.MinValue;

    public void Reset()
    {
        _everFresh = false;
        _lostDeclared = false;
        _lastWriteMs = long.MinValue;
        _lastFreshMs = long.MinValue;
    }

    public Decision Tick(long nowMs, bool fresh, double? altitude)
    {
        if (!fresh)
        {
            // Only after a fix was seen: a ride that starts without GPS has nothing to lose.
            if (_everFresh && !_lostDeclared)
            {
                _lostDeclared = true;
                return new Decision(false, "GPS: пропал");
            }
            return new Decision(false, null);
        }
        string? mark = null;
        if (_lostDeclared)
        {
            long r = (nowMs - _lastFreshMs) / 1000L;
            mark = $"GPS: снова есть (пауза {r} с)";
            _lostDeclared = false;
        }
        _everFresh = true;
        _lastFreshMs = nowMs;
        bool write = _lastWriteMs == long.MinValue || nowMs - _lastWriteMs >= MinGapMs;
        if (write) _lastWriteMs = nowMs;
        return new Decision(write, mark);
    }

    public readonly record struct Decision(bool Write, string? Mark);
}
