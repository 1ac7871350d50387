namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сторож GPS: нет годного фикса (точность хуже порога или фиксов нет) дольше silenceSec — сигнал потерян,
/// говорим об этом; первый годный фикс после потери — «GPS снова есть».
/// </summary>
public sealed class GpsSignalWatch
{
    private readonly string _tag;
    private readonly int _silenceSec;
    private readonly double _accuracyM;
    private readonly Action<string, bool> _speak;
    private readonly Action<bool> _lostChanged;
    private readonly object _lock = new();
    private System.Threading.Timer? _timer;
    private DateTime _lastGoodUtc;
    private bool _lost;

    public GpsSignalWatch(string tag, int silenceSec, double accuracyM, Action<string, bool> speak, Action<bool> lostChanged)
    {
        _tag = tag; _silenceSec = silenceSec; _accuracyM = accuracyM;
        _speak = speak; _lostChanged = lostChanged;
    }

    public void Start()
    {
        lock (_lock) { _lastGoodUtc = DateTime.UtcNow; _lost = false; }
        _timer?.Dispose();
        _timer = new System.Threading.Timer(_ => Check(), null, 1000, 1000);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Фикс пришёл: годен, если точность неизвестна или не хуже порога.</summary>
    public void OnFix(double? accuracyM, double? speedKmh)
    {
        if (accuracyM is double a && a > _accuracyM) return;
        bool back;
        lock (_lock) { _lastGoodUtc = DateTime.UtcNow; back = _lost; _lost = false; }
        if (!back) return;
        DiagLog.Write(_tag, "GPS снова есть");
        _speak(L.T("voice.gps.back"), false);
        _lostChanged(false);
    }

    /// <summary>Проверка тишины; вызывается таймером раз в секунду.</summary>
    private void Check()
    {
        bool lost;
        lock (_lock)
        {
            if (_lost || (DateTime.UtcNow - _lastGoodUtc).TotalSeconds < _silenceSec) return;
            _lost = lost = true;
        }
        DiagLog.Write(_tag, $"GPS потерян: нет годного фикса {_silenceSec} с");
        _speak(L.T("voice.gps.lost"), true);
        _lostChanged(lost);
    }
}
