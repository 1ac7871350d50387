/*
 * Shares one inner sensor implementation between the drag screen and background sinks, passing
 * capability queries straight through. A background sink cannot take sensors that someone else
 * holds, while a screen sink preempts a background one, which is told through OnPreempted. Every
 * Start, Stop and StopFor bumps a generation counter, and Start re-checks it around the inner call
 * so the most recent caller wins. _gate guards ownership and _innerGate serializes calls into the
 * inner object.
 */
namespace EucAppProject.Mobile.Services;

public sealed class DragSensorsShared : IDragSensors
{
    private readonly IDragSensors _inner;
    private IDragSensorSink _current;
    private long _gen;
    private readonly object _gate = new object();
    private readonly object _innerGate = new object();
    private string _why = "";

    public DragSensorsShared(IDragSensors inner)
    {
        _inner = inner;
    }

    public bool Supported => _inner.Supported;
    public bool HasAccel => _inner.HasAccel;
    public bool HasRotation => _inner.HasRotation;
    public bool HasBaro => _inner.HasBaro;
    public string PhoneModel => _inner.PhoneModel;
    public string Android => _inner.Android;
    public double NowSec() => _inner.NowSec();
    public double SensorLagShare => _inner.SensorLagShare;
    /// <summary>
    /// A refusal reason recorded by Start takes precedence over the inner reason; each Start call
    /// clears it first.
    /// </summary>
    public string Why { get { return _why.Length > 0 ? _why : _inner.Why; } }
    public void Beep() { _inner.Beep(); }

    public bool HeldByScreen { get { lock (_gate) return _current != null && !(_current is IDragBackgroundSink); } }

    public bool HeldBy(IDragSensorSink sink) { lock (_gate) return ReferenceEquals(_current, sink); }

    public bool Start(IDragSensorSink sink, bool gpsOnly = false)
    {
        IDragBackgroundSink preempt = null;
        long gen;
        lock (_gate)
        {
            _why = "";
            if (sink is IDragBackgroundSink && _current != null && !ReferenceEquals(_current, sink))
            {
                _why = "датчики заняты экраном драга";
                return false;
            }
            // Any other background holder is preempted, but its callback runs only after the lock
            // is released.
            if (_current is IDragBackgroundSink background && !ReferenceEquals(background, sink))
                preempt = background;

            _current = sink;
            gen = ++_gen;
        }

        if (preempt != null)
        {
            try { preempt.OnPreempted(); } catch { }
        }

        bool active;
        lock (_innerGate)
        {
            lock (_gate)
            {
                // A Stop or another Start that ran after this ownership change has bumped the
                // generation, so this start gives way.
                if (_gen != gen)
                {
                    _why = "датчики заняты экраном драга";
                    return false;
                }
            }
            active = _inner.Start(sink, gpsOnly);
        }

        lock (_gate)
        {
            if (_gen != gen)
            {
                _why = "датчики заняты экраном драга";
                return false;
            }
            // If the inner start failed, the slot is freed so that another sink can start.
            if (!active) _current = null;
            return active;
        }
    }

    public void Stop()
    {
        IDragBackgroundSink preempt;
        lock (_gate)
        {
            preempt = _current as IDragBackgroundSink;
            _current = null;
            _gen++;
        }

        if (preempt != null)
        {
            try { preempt.OnPreempted(); } catch { }
        }
        lock (_innerGate) { _inner.Stop(); }
    }

    public void StopFor(IDragSensorSink sink)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_current, sink)) return;
            _current = null;
            _gen++;
        }

        lock (_innerGate) { _inner.StopFor(sink); }
    }
}
