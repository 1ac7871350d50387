namespace EucAppProject.Mobile.Services;

/// <summary>
/// Решение «водитель поехал дальше» после удара.
/// Держится отдельно от <see cref="FallDetector"/> — чтобы логику можно было проверить без MAUI.
/// </summary>
/// <remarks>
/// <para>Замеры, пришедшие раньше <see cref="SettleSec"/> после удара, в зачёт не идут:
/// сразу после удара скорость ещё не показательна.</para>
/// <para>Нужно <see cref="MinSamples"/> быстрых замеров подряд, первый и последний из
/// которых разнесены не меньше чем на <see cref="SpanSec"/>. Любой медленный замер
/// сбрасывает цепочку.</para>
/// </remarks>
public sealed class FallResumeRule
{
    /// <summary>Верхняя граница паузы после удара, в которую замеры не засчитываются.</summary>
    public const double SettleSecMax = 3.0;
    /// <summary>Верхняя граница разноса замеров в цепочке.</summary>
    public const double SpanSecMax   = 2.0;
    /// <summary>Быстрых замеров подряд.</summary>
    public const int    MinSamples   = 2;

    private double _firstSec;
    private int    _n;
    private bool   _fastSeen;
    private double _lastFastSec;

    /// <summary>
    /// Сколько секунд после последнего быстрого замера (но не раньше конца окна)
    /// тревога ещё придерживается.
    /// </summary>
    public const double GraceSec = 12.0;

    /// <summary>Треть окна, но не больше <see cref="SettleSecMax"/>.</summary>
    public static double SettleSec(double windowSec) => Math.Min(SettleSecMax, Math.Max(0, windowSec) / 3.0);
    /// <summary>
    /// For a 20 s window, SettleSec is 3 and SpanSec is 2. For a 3 s window, both are 1.
    /// </summary>
    public static double SpanSec(double windowSec)   => Math.Min(SpanSecMax, Math.Max(0, windowSec) / 3.0);

    /// <summary>Сколько быстрых замеров сейчас подряд — для строки в журнале.</summary>
    public int Streak => _n;

    public void Reset()
    {
        _n        = 0;
        _firstSec = 0;
        _fastSeen = false;
        _lastFastSec = 0;
    }

    /// <returns>true — поездка возобновлена.</returns>
    public bool Feed(double sinceImpactSec, double speedKmh, double resumeKmh, double windowSec)
    {
        // A NaN time can place no sample, so the chain is cleared.
        if (double.IsNaN(sinceImpactSec))
        {
            Reset();
            return false;
        }

        // медленный замер обрывает цепочку
        if (!(speedKmh >= resumeKmh))
        {
            Reset();
            return false;
        }

        _fastSeen   = true;
        // This runs before the settle check, so a fast sample during the settle period still holds
        // the alarm.
        _lastFastSec = sinceImpactSec;

        if (sinceImpactSec < SettleSec(windowSec))     // слишком близко к удару
        {
            _n = 0;
            return false;
        }

        // время пошло назад — начинаем цепочку заново
        if (_n > 0 && sinceImpactSec < _firstSec)
            _n = 0;

        if (_n == 0) _firstSec = sinceImpactSec;
        _n++;
        // For a 20 s window, fast samples at 4 s and 6 s give a span of 2 and count as resumed.
        // Samples at 4 s and 5 s do not.
        return _n >= MinSamples && (sinceImpactSec - _firstSec) >= SpanSec(windowSec);
    }

    /// <summary>
    /// Придержать тревогу: был быстрый замер, и с конца окна (или с последнего
    /// быстрого замера, если он позже) прошло меньше <see cref="GraceSec"/> секунд.
    /// </summary>
    public bool HoldAlarm(double sinceImpactSec, double windowSec)
        => _fastSeen
           && sinceImpactSec < Math.Max(Math.Max(0, windowSec), _lastFastSec) + GraceSec;
}
