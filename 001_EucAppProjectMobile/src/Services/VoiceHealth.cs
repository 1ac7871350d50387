using System;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Состояние «голос живой» в рантайме: считает непрозвучавшие фразы и отмечает, когда голос
/// перестал говорить и когда ожил. Чистое: время передаётся параметром, поэтому учёт
/// проверяется без платформы и без TTS.
/// </summary>
public sealed class VoiceHealth
{
    private readonly object _gate = new();
    private DateTime _downSinceUtc;
    private bool _down;
    private int _lost;
    private int _timeouts;
    private bool _everSpoken;
    public const int TimeoutsAsDown = 3;

    /// <summary>Голос не говорит: фраза не прозвучала и после повтора, либо после первой прозвучавшей фразы
    /// <see cref="TimeoutsAsDown" /> фраз подряд остались без ответа синтеза.</summary>
    public bool Down { get { lock (_gate) return _down; } }

    /// <summary>Состояние голоса сменилось.</summary>
    public event Action? Changed;

    private void RaiseChanged()
    {
        // A handler's exception is swallowed so it cannot break the phrase bookkeeping.
        try { Changed?.Invoke(); } catch { }
    }
    public int Lost { get { lock (_gate) return _lost; } }

    /// <summary>Фраза не прозвучала и после повтора. Возвращает строку журнала при переходе в «голос не говорит»,
    /// иначе null.</summary>
    public string? OnFailed(DateTime nowUtc)
    {
        lock (_gate)
        {
            // A hard failure restarts the timeout run and counts a lost phrase even when voice is
            // already down.
            _timeouts = 0;
            _lost++;
            if (_down) return null;
            _down = true;
            _downSinceUtc = nowUtc;
        }
        RaiseChanged();
        return "голос не говорит (фраза не прозвучала и после повтора) — срочное дублирую длинной вибрацией";
    }

    public string? OnTimeout(DateTime nowUtc)
    {
        lock (_gate)
        {
            // Timeouts count only after at least one phrase has been spoken, so a slow first start
            // is not seen as down.
            if (!_everSpoken || ++_timeouts < TimeoutsAsDown) return null;
        }
        // The timeout line is returned only when this call moved the state to down.
        return OnFailed(nowUtc) == null ? null
            : $"голос не говорит ({TimeoutsAsDown} фразы подряд без ответа синтеза) — срочное дублирую длинной вибрацией";
    }

    /// <summary>Фраза прозвучала. Если голос считался неговорящим, возвращает строку журнала о том,
    /// через сколько он ожил и сколько фраз потерялось; иначе null.</summary>
    public string? OnSpoken(DateTime nowUtc)
    {
        string line;
        lock (_gate)
        {
            _timeouts = 0;
            _everSpoken = true;
            if (!_down) return null;
            // Clamped at zero so a clock step backwards cannot give a negative time.
            double min = Math.Max(0, (nowUtc - _downSinceUtc).TotalMinutes);
            line = "голос ожил через " + (min < 1 ? "меньше минуты" : Math.Round(min).ToString("0") + " мин")
                   + ", не прозвучало фраз: " + _lost;
            _down = false;
            // The lost count is reset only on recovery, so it covers the whole down period.
            _lost = 0;
        }
        RaiseChanged();
        return line;
    }
}
