/*
 * Groups headset button presses into multi-tap gestures. A press within 450 ms of the previous one
 * adds to the count. Resolve hands out the total once 450 ms pass with no press, and ActionFor
 * maps it to reply, repeat or dismiss.
 */
namespace EucAppProject.Mobile.Services;

public sealed class PressCounter
{
    public const int MultiTapMs = 450;
    private readonly object _gate = new();
    private int    _count;
    private DateTime _last;

    public void Press(DateTime now)
    {
        lock (_gate)
        {
            // A gap over the window starts a new count: presses at 0, 300 and 900 ms leave a count
            // of 1.
            if (_count > 0 && (now - _last).TotalMilliseconds > MultiTapMs) _count = 0;
            _count++;
            _last = now;
        }
    }

    public bool Pending { get { lock (_gate) return _count > 0; } }

    public int Resolve(DateTime now)
    {
        lock (_gate)
        {
            // 0 while the window is still open, so the caller polls again later.
            if (_count == 0 || (now - _last).TotalMilliseconds <= MultiTapMs) return 0;
            int n = _count; _count = 0;
            return n;
        }
    }

    public static HeadsetAction ActionFor(int presses) => presses switch
    {
        1 => HeadsetAction.Reply,
        2 => HeadsetAction.Repeat,
        >= 3 => HeadsetAction.Dismiss,
        _ => HeadsetAction.None,
    };
}
