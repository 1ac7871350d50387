namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сводка одного обрыва связи: когда пропало, видели ли колесо в эфире, сколько было попыток.
/// </summary>
public sealed class OutageStats
{
    private readonly object _gate = new();

    public bool Active { get; private set; }
    public DateTime LostUtc { get; private set; }
    public int Attempts { get; private set; }
    public int Failures { get; private set; }
    public int Sightings { get; private set; }
    public int BestRssi { get; private set; } = int.MinValue;

    /// <summary>« · RSSI −71» — лучший сигнал колеса за обрыв; пусто, если не видели.</summary>
    public string RssiText { get { lock (_gate) return BestRssi > int.MinValue ? $" · RSSI {BestRssi}" : ""; } }

    public void Start(DateTime lostUtc)
    {
        lock (_gate)
        {
            Active = true; LostUtc = lostUtc;
            Attempts = Failures = Sightings = 0;
            BestRssi = int.MinValue;
        }
    }

    /// <summary>Колесо попалось в эфире при поиске.</summary>
    public void Seen(DateTime nowUtc, int rssi)
    {
        lock (_gate)
        {
            Sightings++;
            if (rssi > BestRssi) BestRssi = rssi;
        }
    }

    public void Attempt() { lock (_gate) Attempts++; }

    public void Fail() { lock (_gate) Failures++; }

    /// <summary>Строка для журнала подключения; закрывает обрыв.</summary>
    public string Summary(DateTime nowUtc)
    {
        lock (_gate)
        {
            var sec = Active ? (nowUtc - LostUtc).TotalSeconds : 0;
            var s = $"обрыв {sec:F0} с, попыток {Attempts}, неудач {Failures}, в эфире {Sightings}"
                + (BestRssi > int.MinValue ? $" (лучший RSSI {BestRssi})" : "");
            Active = false;
            return s;
        }
    }
}
