/*
 * Builds periodic spoken ride summaries. Tick is called per wheel frame. It marks a phrase as
 * pending once enough minutes or kilometres have passed since the last one, then releases it only
 * when not muted and above QuietBelowKmh. Build puts the phrase together from the selected Parts,
 * independently of timing. Save, Restore and Rebase carry the schedule (last phrase time, last
 * distance mark, pending flag) across reconnects.
 */
using EucAppProject.Mobile.Pages;
using Microsoft.Maui.Storage;
using EucAppProject.Shared.Domain;
using EucAppProject.Shared.Services;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Голосовой пульс: раз в заданное число минут или километров собирает фразу
/// о поездке — дистанция, заряд, средняя скорость, запас хода и прочее.
/// Писать в колесо здесь нечего.
/// </summary>
public sealed class WheelPulse
{
    public bool Enabled { get; set; }
    public int EveryMinutes { get; set; } = 10;
    public double EveryKm { get; set; }
    public PulseParts Parts { get; set; } = PulseParts.Distance | PulseParts.Battery;

    /// Ниже этой скорости пульс молчит.
    public double QuietBelowKmh { get; set; } = 3.5;
    /// <summary>
    /// The clock can be replaced; every time comparison here goes through it.
    /// </summary>
    public Func<DateTime> NowUtc { get; set; } = () => DateTime.UtcNow;

    /// <summary>Прозвучала ли фраза после последнего сброса.</summary>
    public bool SpokeSinceReset { get; private set; }

    public const string ProbeNote = "пульс: ПРОБА кнопкой «Как это прозвучит» — следующая фраза не пульс";

    /// <summary>
    /// The distance mark is set to 0, not to the −1 used at construction.
    /// </summary>
    public void Reset()
    {
        _lastSpoke = NowUtc();
        _lastKm = 0;
        _pending = false;
        SpokeSinceReset = false;
    }

    /// <summary>Состояние отсчёта для сохранения и восстановления.</summary>
    public readonly record struct Schedule(DateTime LastSpoke, double LastKm, bool Pending);

    public Schedule Save() => new(_lastSpoke, _lastKm, _pending);

    /// <summary>Заезд, продолжённый после разъединения: колесо считает расстояние
    /// заново, поэтому отметка последней фразы сдвигается на пройденное до сшивки.</summary>
    public void Rebase(double baseKm)
    {
        // A negative mark means "no baseline yet" and is left alone. For example, a mark of 3 km
        // with a base of 7.5 becomes 10.5.
        if (_lastKm >= 0 && baseKm > 0) _lastKm += baseKm;
    }

    public bool Restore(Schedule s)
    {
        // A default LastSpoke means nothing was saved. A phrase spoken since Reset also wins over
        // the saved schedule.
        if (s.LastSpoke == default) return false;
        if (SpokeSinceReset) return false;
        _lastSpoke = s.LastSpoke;
        _lastKm = s.LastKm;
        _pending = s.Pending;
        return true;
    }

    public bool IsPending => _pending;

    public int SecondsLeft()
    {
        // Goes negative when overdue. For example, every 10 min with 630 s elapsed gives −30. With
        // no time schedule it returns int.MaxValue.
        if (EveryMinutes <= 0) return int.MaxValue;
        return EveryMinutes * 60 - (int)(NowUtc() - _lastSpoke).TotalSeconds;
    }

    /// <summary>Вызывается по кадру колеса; возвращает фразу, когда подошёл срок
    /// по времени или по дистанции.</summary>
    public string? Tick(SvState s, WheelTrip trip, double tripKm, bool muted = false)
    {
        if (!Enabled || s == null || !s.HasLive) return null;
        if (EveryMinutes <= 0 && EveryKm <= 0) return null;

        var now = NowUtc();

        // The initial _lastSpoke is DateTime.MinValue, which equals default. So the first tick
        // only starts the countdown from now.
        if (_lastSpoke == default) { Reset(); return null; }
        // A negative mark takes the current trip distance as its baseline.
        if (_lastKm < 0) _lastKm = tripKm;

        bool dueByTime = EveryMinutes > 0 && (now - _lastSpoke).TotalSeconds >= EveryMinutes * 60;
        // For example, EveryKm 5 with mark 12.3 and tripKm 17.4 gives 5.1 ≥ 5, so the phrase is
        // due.
        bool dueByKm = EveryKm > 0 && tripKm - _lastKm >= EveryKm;
        if (dueByTime || dueByKm) _pending = true;

        // Pending stays set across ticks. While muted or slower than QuietBelowKmh the phrase
        // waits, then is spoken on the first tick where both allow it.
        if (!_pending) return null;

        if (muted) return null;
        if (Math.Abs(s.SpeedKmh) < QuietBelowKmh) return null;

        var text = Build(s, trip, tripKm);
        // An empty phrase clears pending but leaves the marks. The schedule is still due, so the
        // next tick sets pending and tries again.
        if (string.IsNullOrEmpty(text)) { _pending = false; return null; }

        _pending = false;
        _lastSpoke = now;
        _lastKm = tripKm;
        SpokeSinceReset = true;
        return text;
    }

    /// <summary>Фраза пульса из выбранных частей — отдельно от срока.</summary>
    public string Build(SvState s, WheelTrip? trip, double tripKm)
    {
        if (s == null) return "";
        var sb = new System.Text.StringBuilder();
        // Non-empty parts are joined with ". ", and empty ones are skipped.
        void Add(string t)
        {
            if (t.Length == 0) return;
            if (sb.Length > 0) sb.Append(". ");
            sb.Append(t);
        }

        if (Parts.HasFlag(PulseParts.Distance))
            Add(L.F("voice.wpulse.dist", RuNum.Km(tripKm)));

        if (Parts.HasFlag(PulseParts.Battery) && s.BatteryKnown)
            Add(L.F("voice.wpulse.charge", RuNum.Percent(s.BatteryPercent)));

        if (Parts.HasFlag(PulseParts.CellVolts) && s.CellVoltsResting > 0)
            Add(L.F("voice.wpulse.cell_volt", s.CellVoltsResting.ToString("F2", L.NumCultureRu)));

        if (Parts.HasFlag(PulseParts.AvgSpeed) && trip != null && trip.MovingSeconds > 5)
        {
            // For example, 12 km over 1800 moving seconds gives 24 km/h.
            double avg = tripKm / (trip.MovingSeconds / 3600.0);
            Add(L.F("voice.wpulse.avg", RuNum.Kmh(avg)));
        }

        if (Parts.HasFlag(PulseParts.MaxPwm) && trip != null && trip.MaxPwmPercent > 0.5)
            Add(L.F("voice.wpulse.max_pwm", RuNum.Percent(trip.MaxPwmPercent)));

        if (Parts.HasFlag(PulseParts.Temperature))
            Add(L.F("voice.wpulse.temp", RuNum.Degrees(s.TempC)));

        if (Parts.HasFlag(PulseParts.Time) && trip != null && trip.MovingSeconds > 30)
            Add(L.F("voice.wpulse.in_motion", RuNum.Duration((int)trip.MovingSeconds)));

        // Запас хода по расходу энергии за поездку и оставшемуся проценту заряда.
        if (Parts.HasFlag(PulseParts.Range) && trip is { WattHours: > 1 } && s.BatteryPercent > 1 && tripKm > 0.5)
        {
            // This is energy per kilometre. For example, 300 Wh over 15 km is 20. If SpentPercent
            // returns 30 (floored at 1), then 10 Wh per percent × 60 % left = 600 Wh, which gives
            // 30 km.
            double kmPerWh = trip.WattHours / tripKm;
            double remainingWh = trip.WattHours / Math.Max(1.0, trip.SpentPercent(s.BatteryPercent)) * s.BatteryPercent;
            double rangeKm = kmPerWh > 0 ? remainingWh / kmPerWh : 0;
            if (rangeKm > 0.5) Add(L.F("voice.wpulse.range_left", RuNum.Km(rangeKm)));
        }

        return sb.ToString();
    }

    // -------- отсчёт по минутам --------

    /// <summary>Расписание пульса строкой — для подписи под бегунком.</summary>
    public static string DescribeSchedule(bool enabled, int minutes, double km)
    {
        // "Off" takes priority over an empty schedule. Then both intervals, minutes alone, or
        // kilometres alone.
        if (!enabled) return L.T("wpulse.sched.off");
        if (minutes <= 0 && km <= 0) return L.T("wpulse.sched.silent");
        if (minutes > 0 && km > 0) return L.N("wpulse.sched.every_both.n", minutes, RuNum.Km(km));
        if (minutes > 0) return L.N("wpulse.sched.every_min.n", minutes);
        return L.F("wpulse.sched.every_km", RuNum.Km(km));
    }

    /// <summary>Части фразы с подписями — чтобы каждый включатель на экране что-то да значил.</summary>
    public static IReadOnlyList<(PulseParts Part, string Title, string Note)> Catalog => new List<(PulseParts, string, string)>
    {
        (PulseParts.Distance, L.T("wpulse.part.distance"), L.T("wpulse.part.distance.note")),
        (PulseParts.Battery, L.T("wpulse.part.battery"), L.T("wpulse.part.battery.note")),
        (PulseParts.CellVolts, L.T("wpulse.part.volts"), L.T("wpulse.part.volts.note")),
        (PulseParts.AvgSpeed, L.T("wpulse.part.avg_speed"), L.T("wpulse.part.avg_speed.note")),
        (PulseParts.MaxPwm, L.T("wpulse.part.max_pwm"), L.T("wpulse.part.max_pwm.note")),
        (PulseParts.Temperature, L.T("wpulse.part.temp"), ""),
        (PulseParts.Time, L.T("wpulse.part.time"), L.T("wpulse.part.time.note")),
        (PulseParts.Range, L.T("wpulse.part.range"), L.T("wpulse.part.range.note")),
    };

    /// <summary>
    /// MinValue equals default, which makes the first Tick call Reset. A mark of −1 means no
    /// distance baseline.
    /// </summary>
    private DateTime _lastSpoke = DateTime.MinValue;
    private double _lastKm = -1;

    private bool _pending;

    /// <summary>Сколько секунд ждать окончания произнесения фразы.</summary>
    public static class VoiceTiming
    {
        public static int TimeoutSecondsFor(string? text)
        {
            int len = text?.Length ?? 0;
            // Clamped to 8–60 seconds. For example, 100 characters → 4 + 12.5 = 16.5 → 16 s, a
            // short text → 8 s, and 448 or more characters → 60 s.
            return (int)Math.Clamp(4.0 + len / 8.0, 8.0, 60.0);
        }
    }
}
