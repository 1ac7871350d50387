namespace EucAppProject.Mobile.Services;

/// <summary>Учёт открытых и закрытых соединений по номерам поколений: каждое подключение получает свой номер, закрытие засчитывается один раз на поколение, а устаревшие поколения отличаются от текущего.</summary>
public sealed class BleLinkGuard
{
    private readonly object _gate = new();

    // Поколения, закрытие которых уже засчитано.
    private readonly HashSet<int> _closedGens = new();

    private int _current;   // номер поколения текущего подключения
    private int _opened;
    private int _closed;

    /// <summary>Сколько незакрытых соединений ещё не считается утечкой.</summary>
    public const int LeakWarnAt = 3;

    public int Current { get { lock (_gate) return _current; } }
    public int Opened  { get { lock (_gate) return _opened;  } }
    public int Closed  { get { lock (_gate) return _closed;  } }
    public int Live    { get { lock (_gate) return _opened - _closed; } }

    /// <summary>Открывает подключение и даёт ему новый номер поколения</summary>
    public int Begin()
    {
        lock (_gate)
        {
            // Generations start at 1 after construction or Reset, so 0 and below are never valid.
            // NoteClosed and IsCurrent rely on this.
            _current++;
            _opened++;
            return _current;
        }
    }

    /// <summary>Засчитывает закрытие поколения не больше одного раза</summary>
    public bool NoteClosed(int generation)
    {
        lock (_gate)
        {
            if (generation <= 0)
                return false;
            // HashSet.Add returns false on a repeat, so closing the same generation a second time
            // leaves the counters alone.
            if (!_closedGens.Add(generation))     // уже закрыто такое поколение
                return false;
            // Closed is capped at opened, so Live never goes negative, even when a generation
            // number that was never opened gets closed.
            if (_closed < _opened)
                _closed++;
            return true;
        }
    }

    /// <summary>Является ли поколение текущим.</summary>
    public bool IsCurrent(int generation)
    {
        if (generation <= 0)
            return false;
        lock (_gate)
            return generation == _current;
    }

    /// <summary>Делает все выданные поколения устаревшими, не открывая нового подключения.</summary>
    public void Invalidate()
    {
        // Only the current number moves and opened stays the same. The next Begin skips a number,
        // so no earlier generation can match again.
        lock (_gate)
            _current++;
    }

    public void Reset()
    {
        lock (_gate)
        {
            _current = 0;
            _opened  = 0;
            _closed  = 0;
            // Clearing the set lets generations numbered again from 1 be closed again.
            _closedGens.Clear();
        }
    }

    /// <summary>Счётчики соединений для строки состояния.</summary>
    public string Describe()
    {
        int opened, closed, live;
        lock (_gate)
        {
            opened = _opened; closed = _closed; live = _opened - _closed;
        }
        // The text warns once LeakWarnAt links are open, while Leaking turns true only above that
        // count.
        var warn = live >= LeakWarnAt ? "  ⚠ не закрыто " + live : "";
        return "соединений: открыто " + opened + ", закрыто " + closed + warn;
    }

    /// <summary>Незакрытых соединений больше <see cref="LeakWarnAt"/>.</summary>
    public bool Leaking => Live > LeakWarnAt;
}
