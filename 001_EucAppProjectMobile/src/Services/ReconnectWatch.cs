namespace EucAppProject.Mobile.Services;

/// <summary>"Дозвонщик" переподключения к колесу после обрыва: решает, когда слушать эфир, когда подключаться и когда ждать.</summary>
public sealed class ReconnectWatch
{
    private string _target = "";
    /// <summary>
    /// Both set only by OnLost; Rearm keeps the original loss time, so all windows keep counting
    /// from the first drop.
    /// </summary>
    private DateTime _lostUtc;
    private bool _active;
    private bool _seen;
    private bool _seenSinceLoss;   // колесо было в эфире после обрыва

    public bool SeenSinceLoss => _seenSinceLoss;
    public DateTime LostUtc => _lostUtc;
    public bool Active => _active;
    public string Target => _target;

    /// <summary>Первые 15 мин слушаем эфир непрерывно, дальше — окнами 10 с с перерывами 50 с; первые 3 с после обрыва ждём.</summary>
    public const int EagerSec = 900;
    public const int WindowListenSec = 10;
    public const int WindowSleepSec = 50;
    public const int GraceSec = 3;

    /// <summary>Сколько неудачных попыток набралось за сессию обрыва.</summary>
    public int EmptyReturns => _emptyReturns;
    public int RetryPauseSec => RetryPauseSecAt(DateTime.UtcNow);
    /// <summary>Пауза после неудачи: первые попытки — короткая, дальше по <see cref="PauseSec"/>.</summary>
    public int RetryPauseSecAt(DateTime nowUtc)
    {
        var k = _emptyReturns - EmptyReturnsBeforePause;
        // Example: with 3 failures k = 0 and the pause is 120 s; with 6 or more it stays at 600 s.
        // Below 3 failures, or while pauses are held back, it is 15 s.
        if (k < 0 || !PausesAllowed(nowUtc)) return RetryAfterFailSec;
        return PauseSec[Math.Min(k, PauseSec.Length - 1)];
    }

    /// <summary>Последний увиденный сигнал колеса был слишком слабым.</summary>
    public bool LastSeenTooWeak { get; private set; }

    // Через 15 мин после обрыва сигнал слабее этого порога не считается поводом подключаться.
    public const int MinRssiDbm = -90;

    public const int EmptyReturnsBeforePause = 3;   // столько неудач подряд — с короткой паузой
    private int _emptyReturns;

    // Короткая пауза после неудачной попытки.
    public const int RetryAfterFailSec = 15;
    private DateTime _failedUtc;

    // Поллинг колеса (StatusReq): не раньше 20 с и не позже 30 мин после обрыва, не чаще раза в 2 мин,
    // после двух провалов — больше не спрашиваем.
    public const int PokeMinLostSec = 20;
    public const int NearWindowSec = 180;
    public const int NearMaxTries = 3;
    public const int NearPerWindow = 1;
    public const int PokeMaxLostSec = 30 * 60;
    public const int PokeEverySec = 120;
    public const int PokeMaxFails = 2;
    private int _pokeFails;
    private DateTime _pokedUtc;

    /// Пора ли опросить колесо (см. ограничения выше).
    public bool PokeDue(DateTime nowUtc, bool connecting)
    {
        // Never polls while a connect attempt is running or with no target.
        if (!_active || connecting || string.IsNullOrEmpty(_target)) return false;
        if (_pokeFails >= PokeMaxFails) return false;           // колесо не отвечает — больше не спрашиваем
        var lost = (nowUtc - _lostUtc).TotalSeconds;
        if (lost < PokeMinLostSec || lost > PokeMaxLostSec) return false;
        // Reuses PokeMinLostSec as a 20 s quiet period after a failed connect.
        if (_failedUtc != default && (nowUtc - _failedUtc).TotalSeconds < PokeMinLostSec)
            return false;   // неудачная попытка была только что
        return _pokedUtc == default || (nowUtc - _pokedUtc).TotalSeconds >= PokeEverySec;
    }

    public void OnPoked(DateTime nowUtc) => _pokedUtc = nowUtc;

    public int PokeFails => _pokeFails;
    public void OnPokeFailed() => _pokeFails++;

    public void OnUserDisconnect() => StopWatch();
    public void OnConnected() => StopWatch();

    public void OnLost(string address, DateTime nowUtc, bool userInitiated)
    {
        // A user disconnect or unknown address ends watching instead of starting it.
        if (userInitiated || string.IsNullOrEmpty(address))
        {
            StopWatch();
            return;
        }
        _target = address;
        _lostUtc = nowUtc;
        _active = true;
        _seen = false;
        _seenSinceLoss = false;
        _emptyReturns = 0;
        // The failure time is not reset here; StopWatch clears it, and a new loss normally follows
        // a stop.
        _pokedUtc = default;
        _pokeFails = 0;
    }

    /// <summary>
    /// Нужно ли снова взвести дозвонщик: связи нет, обрыв был, дозвонщик не активен, ничего не идёт
    /// и адрес колеса известен.
    /// </summary>
    public static bool NeedsRearm(bool connected, bool linkLost, bool watchActive, bool busy, string lastAddress) =>
        !connected && linkLost && !watchActive && !busy && !string.IsNullOrEmpty(lastAddress);

    public void Rearm(string address, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(address)) { StopWatch(); return; }
        _target = address;
        _active = true;
        _seen = false;
        // Повторный взвод: колесо считаем уже виденным и начинаем с паузы, счёт неудач продолжается.
        _seenSinceLoss = true;
        _failedUtc = nowUtc;
        NoteEmptyReturn();
    }

    /// Попытка подключения не удалась — пауза и ещё одна неудача в счёт.
    public void OnConnectFailed(DateTime nowUtc)
    {
        _seen = false;
        _failedUtc = nowUtc;
        NoteEmptyReturn();
    }

    private void NoteEmptyReturn()
    {
        // Capped at 100 so the counter cannot overflow across a very long watch; PauseSec already
        // saturates at its last entry.
        if (_emptyReturns < 100) _emptyReturns++;
    }

    public void ResetPauses() => _emptyReturns = 0;

    /// <summary>Недавно ехали: первые 15 мин после обрыва длинные паузы не набегают.</summary>
    public bool RecentlyMoving { get; set; }

    /// <summary>Можно ли растягивать паузы после неудач.</summary>
    public bool PausesAllowed(DateTime nowUtc)
    {
        // Example: riding until the drop, 10 min later failures still get only 15 s pauses; from
        // 15 min the 120/300/600 s pauses apply.
        return !(RecentlyMoving && (nowUtc - _lostUtc).TotalSeconds < EagerSec);
    }

    private void StopWatch()
    {
        _active = false;
        _target = "";
        _seen = false;
        _failedUtc = default;
    }

    /// <summary>Колесо замечено в эфире по этому адресу (уровень сигнала неизвестен).</summary>
    public bool OnSeen(string address) => OnSeen(address, 0, default);

    /// <summary>Колесо замечено в эфире. Через 15 мин после обрыва слишком слабый сигнал не считается.</summary>
    /// <param name="address">Bluetooth-адрес.</param>
    /// <param name="rssi">уровень сигнала; <c>0</c> = неизвестен.</param>
    /// <param name="nowUtc">текущее время; <c>default</c> = без проверки слабости.</param>
    public bool OnSeen(string address, int rssi, DateTime nowUtc)
    {
        if (!_active || string.IsNullOrEmpty(address)) return false;

        // Только наше колесо.
        if (!string.Equals(address, _target, StringComparison.OrdinalIgnoreCase)) return false;

        _seenSinceLoss = true;

        var pastEager = nowUtc != default && (nowUtc - _lostUtc).TotalSeconds >= EagerSec;
        // Only checked after the eager 15 min and only with a known level: rssi 0 or a default
        // time always counts as seen.
        LastSeenTooWeak = pastEager && rssi < 0 && rssi < MinRssiDbm;
        if (LastSeenTooWeak) return false;
        _seen = true;
        return true;
    }

    public ReconnectAction Decide(DateTime nowUtc, bool connecting)
    {
        if (!_active) return ReconnectAction.Idle;
        if (connecting) return ReconnectAction.Sleep;

        var sec = (nowUtc - _lostUtc).TotalSeconds;
        if (sec < GraceSec) return ReconnectAction.Sleep;

        // После неудачной попытки — пауза.
        if (_failedUtc != default && (nowUtc - _failedUtc).TotalSeconds < RetryPauseSecAt(nowUtc))
            return ReconnectAction.Sleep;

        // A sighting wins over the listen schedule, but only once any failure pause has run out.
        if (_seen) return ReconnectAction.Connect;

        // Первые 15 мин слушаем непрерывно, дальше — окнами.
        if (sec < EagerSec) return ReconnectAction.Listen;
        // Example: at 15 min 35 s, (935 − 900) % 60 = 35, past the 10 s window, so sleep.
        return (sec - EagerSec) % (WindowListenSec + WindowSleepSec) < WindowListenSec
            ? ReconnectAction.Listen
            : ReconnectAction.Sleep;
    }

    public static readonly int[] PauseSec = [120, 300, 600];   // паузы после EmptyReturnsBeforePause неудач подряд

    /// <summary>Короткая строка статуса дозвонщика для UI.</summary>
    public string Describe(DateTime nowUtc)
    {
        if (!_active) return "";
        var sec = (nowUtc - _lostUtc).TotalSeconds;
        // Same 15-minute boundary as Decide, so the text matches the current listen mode.
        var mode = sec < EagerSec ? "слушаю эфир" : "слушаю эфир окнами";
        return $"жду {WheelStoreNames.Short(_target)}: {mode}, обрыв {(int)sec} с";
    }
}
