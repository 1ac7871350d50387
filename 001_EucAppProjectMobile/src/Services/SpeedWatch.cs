namespace EucAppProject.Mobile.Services;

/// <summary>Что заставило произнести пункт.</summary>
public enum SpeedSayReason
{
    /// <summary>Превышение только что зафиксировано.</summary>
    Entered,

    /// <summary>Пошёл быстрее, чем последним было озвучено.</summary>
    NewMax,

    /// <summary>Плато: напоминает раз в период, не ежесекундно.</summary>
    Period,
}

/// <summary>Один пункт для произнесения.</summary>
public readonly record struct SpeedSay(SpeedSayReason Reason, double Kmh)
{
    /// <summary>Русское описание для лога диагностики.</summary>
    public string Describe() => Reason switch
    {
        SpeedSayReason.Entered => "превышение",
        SpeedSayReason.NewMax => "новый максимум",
        SpeedSayReason.Period => "повтор",
        _ => "",
    };
}

/// <summary>
/// Решает, озвучивать ли текущую скорость. Сама речи не запускает и телефона не трогает — только считает,
/// и тем проверяется на любом ПК.
/// </summary>
public sealed class SpeedWatch
{
    /// <summary>Шаг роста выше последнего сказанного, км/ч.</summary>
    public const double StepKmh = 2;

    /// <summary>Насколько ниже порога нужно опуститься, чтобы превышение кончилось, км/ч.</summary>
    public const double DropKmh = 1;

    /// <summary>Повтор на плато, сек.</summary>
    public const double PeriodSec = 10;

    /// <summary>Наименьший промежуток между пунктами, сек.</summary>
    public const double MinGapSec = 2;

    private bool _above;

    private double _spokenMax;

    private DateTime _last;

    private bool _everSpoke;

    /// <summary>Идёт ли превышение порога сейчас.</summary>
    public bool Above => _above;

    /// <summary>Наибольшая озвученная скорость текущего превышения (км/ч, 0 — не было).</summary>
    public double SpokenMax => _spokenMax;

    /// <summary>Решение по очередной скорости. null — молчать.</summary>
    public SpeedSay? Tick(double kmh, double threshold, DateTime now)
    {
        // Abs makes a negative speed reading, such as riding backwards, count the same as the
        // forward speed.
        var sp = Math.Abs(kmh);
        // Hysteresis: once above, the rider must drop DropKmh below the threshold to leave. With a
        // threshold of 30, 29.5 keeps the state and 28.9 ends it.
        if (_above ? sp < threshold - DropKmh : sp < threshold)
        {
            _above = false;
            _spokenMax = 0;
            return null;
        }

        if (!_above)
        {
            _above = true;
            // Only after something has been spoken does MinGapSec suppress the entry, and the
            // state still switches to above even when silent.
            return _everSpoke && (now - _last).TotalSeconds < MinGapSec ? null : Say(SpeedSayReason.Entered, sp, now);
        }

        // _spokenMax is reset on exit, so the first new-max during an episode compares against
        // that episode's speeds only. Example: after speaking 32, the next new-max fires at 34 or
        // more.
        if (sp >= _spokenMax + StepKmh)
        {
            return _everSpoke && (now - _last).TotalSeconds < MinGapSec ? null : Say(SpeedSayReason.NewMax, sp, now);
        }

        // On a plateau the speed is repeated every PeriodSec seconds, counted from the last spoken
        // item of any reason.
        return (now - _last).TotalSeconds >= PeriodSec ? Say(SpeedSayReason.Period, sp, now) : null;
    }

    private SpeedSay Say(SpeedSayReason why, double v, DateTime now)
    {
        _last = now;
        _everSpoke = true;
        // A periodic repeat at a lower speed does not lower the stored maximum.
        if (v > _spokenMax)
        {
            _spokenMax = v;
        }

        return new SpeedSay(why, v);
    }

    /// <summary>Начать сначала.</summary>
    public void Reset()
    {
        _above = false;
        _spokenMax = 0;
        _everSpoke = false;
        _last = default;
    }
}
