namespace EucAppProject.Mobile.Services;

/// <summary>
/// Одна и та же авто-фраза дважды подряд в пределах окна — вторую не говорим.
/// Другая фраза или истёкшее окно — говорим.
/// </summary>
public sealed class VoiceRepeatGuard
{
    /// <summary>Окно, в котором повтор считается повтором.</summary>
    public const double WindowSec = 60;

    private string? _last;
    private DateTime _lastUtc;

    /// <summary>Сколько повторов подавлено всего.</summary>
    public int Suppressed { get; private set; }

    public bool Allow(string text, DateTime nowUtc)
    {
        if (_last == text && (nowUtc - _lastUtc).TotalSeconds < WindowSec)
        {
            Suppressed++;
            return false;
        }
        _last = text;
        _lastUtc = nowUtc;
        return true;
    }
}
