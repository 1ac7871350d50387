namespace EucAppProject.Mobile.Services;

/// <summary>Пауза перед следующей попыткой переподключения: растёт вдвое после каждой неудачи до предела и обнуляется после удачной связи.</summary>
public sealed class ReconnectBackoff
{
    /// <summary>Первая пауза, с.</summary>
    public const int FirstSec = 10;

    /// <summary>Наибольшая пауза, с.</summary>
    public const int MaxSec = 60;

    private int _fails;

    public int Fails => _fails;

    public int NextDelaySec
    {
        get
        {
            var delay = FirstSec;
            // Doubling stops once the delay reaches the cap. Fails of 0, 1, 2 and 3 give 10, 20,
            // 40 and then 80, which is clamped to 60 s.
            for (int i = 0; i < _fails && delay < MaxSec; i++, delay *= 2) { }
            return Math.Min(delay, MaxSec);
        }
    }

    /// <summary>Попытка не удалась.</summary>
    public void NoteFail()
    {
        // The count stops at 20. The delay is already at its maximum after 3 fails, so the cap
        // only bounds the number shown in Describe.
        if (_fails < 20)
            _fails++;
    }

    public void NoteSuccess()
        => _fails = 0;

    public void Reset()
        => _fails = 0;

    public string Describe()
        => _fails == 0
            ? L.F("blegrd.retry.every", FirstSec)
            : L.F("blegrd.retry.after", _fails, NextDelaySec);
}
