/*
 * Turns the connected wheel's Bluetooth session state into drag samples and describes the wheel.
 * Poll yields a sample only for a live reading it has not returned before, keyed by the reading's
 * timestamp. It returns null when the wheel is disconnected, the reading is stale, or any
 * exception occurs.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Скорость/батарея из BLE-сессии.</summary>
public sealed class DragWheelFeed : IDragWheelSource
{
    private readonly WheelSession _s;
    private DateTime _last = DateTime.MinValue;

    public DragWheelFeed(WheelSession s) { _s = s; }

    public DragWheel? Poll(double now)
    {
        try
        {
            if (!_s.IsConnected || _s.LinkLost) return null;
            SvState st = _s.State;
            if (!st.HasLive || st.LiveUtc == _last) return null;
            _last = st.LiveUtc;
            // The sample time is back-dated by the reading's age, and readings older than 1 s or
            // dated in the future are dropped. For example, a reading 0.3 s old polled at now = 10
            // is stamped 9.7.
            double ageSec = (DateTime.UtcNow - st.LiveUtc).TotalSeconds;
            if (ageSec < 0 || ageSec > 1) return null;
            return new DragWheel(now - ageSec, Math.Abs(st.SpeedKmh), st.BatteryKnown ? st.BatteryPercent : -1);
        }
        catch { return null; }
    }

    public bool Live { get { return _s.IsConnected && !_s.LinkLost && _s.State.HasLive; } }

    public string Address { get { try { return PresetWheelKey.Of(_s.ConnectedAddress); } catch { return ""; } } }
    public string Brand { get { return DragRules.WheelBrand(_s.Adapter?.Id); } }
    public string Model
    {
        get
        {
            string model = _s.State.ModelName;
            if (string.IsNullOrWhiteSpace(model)) model = _s.Identity.Model;
            return DragRules.WheelModel(Brand, model, _s.ConnectedName);
        }
    }
    public string Title { get { return DragServerRules.WheelTitle(Brand, Model); } }
}
