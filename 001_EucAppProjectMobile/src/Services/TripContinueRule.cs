using System.Globalization;
using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Что сохраняется об открытой поездке: ровно счётчики и пики смены, по которым
/// потом видно, чем она кончилась. Отдельным классом, чтобы при решении «игнор / продолжить /
/// начать заново» сравнивались сохранённые цифры, а не живая поездка.
/// </summary>
public sealed class TripSnapshot
{
    [JsonPropertyName("wheel")] public string WheelId { get; set; } = "";
    [JsonPropertyName("wname")] public string WheelName { get; set; } = "";
    [JsonPropertyName("start")] public DateTime StartedUtc { get; set; }
    [JsonPropertyName("seen")] public DateTime LastSeenUtc { get; set; }
    [JsonPropertyName("closed")] public bool Closed { get; set; }

    [JsonPropertyName("sec")] public int Seconds { get; set; }
    [JsonPropertyName("msec")] public int MovingSeconds { get; set; }
    [JsonPropertyName("m")] public long Meters { get; set; }
    [JsonPropertyName("wh")] public double WattHours { get; set; }
    [JsonPropertyName("maxkmh")] public double MaxSpeedKmh { get; set; }
    [JsonPropertyName("maxpwm")] public double MaxPwmPercent { get; set; }
    [JsonPropertyName("maxt")] public double MaxTempC { get; set; }
    [JsonPropertyName("maxa")] public double MaxBatteryA { get; set; }
    [JsonPropertyName("maxph")] public double MaxPhaseA { get; set; }
    [JsonPropertyName("maxw")] public double MaxPowerW { get; set; }
    [JsonPropertyName("minv")] public double MinVoltageV { get; set; }
    [JsonPropertyName("maxv")] public double MaxVoltageV { get; set; }
    [JsonPropertyName("vscale")] public int VoltScale { get; set; }
    [JsonPropertyName("pct0")] public double StartPercent { get; set; }
    [JsonPropertyName("odo")] public long LastOdoMeters { get; set; }
    [JsonPropertyName("segs")] public int Segments { get; set; }

    /// <summary>
    /// A shallow copy is enough here because every field is a value type or an immutable string.
    /// </summary>
    public TripSnapshot Copy() => (TripSnapshot)MemberwiseClone();
}

/// <summary>
/// Решение, начинать поездку новую или считать, что вернулась связь после рывка,
/// толчка, просадки, и спрашивать пользователя не нужно.
/// </summary>
public static class TripContinueRule
{
    /// <summary>Перерыв до трёх минут — это связь переела тряску, а не отдых.</summary>
    public const int QuietResumeMinutes = 3;
    /// <summary>Перерыв до трёх суток — ещё не «уехал насовсем», спрашиваем.</summary>
    public const int AskWithinHours = 72;
    /// <summary>Допуск на откат одометра колеса, в метрах.</summary>
    public const long OdoBackToleranceM = 50;

    /// <summary>Новая (тихо), продолжить (тихо) или спросить пользователя.</summary>
    public static TripStart Decide(TripSnapshot? open, string wheelId, long odoNowMeters, DateTime nowUtc,
                                   out string why)
    {
        if (open == null || open.Closed)
        {
            why = "открытой поездки нет — начинаем новую";
            return TripStart.NewSilent;
        }
        // An empty id on either side counts as a match, so a wheel whose id is not known yet can
        // still resume the open ride.
        if (!string.IsNullOrEmpty(open.WheelId) && !string.IsNullOrEmpty(wheelId)
            && !string.Equals(open.WheelId, wheelId, StringComparison.OrdinalIgnoreCase))
        {
            why = "открытая поездка на другом колесе — начинаем новую";
            return TripStart.NewSilent;
        }
        // одометр колеса откатился назад дальше допуска — открытую поездку продолжать нельзя
        if (open.LastOdoMeters > 0 && odoNowMeters > 0 && odoNowMeters + OdoBackToleranceM < open.LastOdoMeters)
        {
            why = "одометр меньше, чем в конце открытой поездки — начинаем новую";
            return TripStart.NewSilent;
        }

        TimeSpan gap = nowUtc - open.LastSeenUtc;
        // A clock step backwards would give a negative pause; clamping to zero makes it count as
        // the shortest pause, so the ride continues silently.
        if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
        // The order is deliberate. Identity and odometer checks come first, so a short pause can
        // never join rides from different wheels or a reset odometer.
        if (gap.TotalMinutes <= QuietResumeMinutes)
        {
            why = "перерыв " + Pause(gap) + " — продолжаем ту же поездку";
            return TripStart.ContinueSilent;
        }
        // At exactly 72 hours the rider is still asked. Anything above 72 hours starts anew
        // silently.
        if (gap.TotalHours > AskWithinHours)
        {
            why = $"открытая поездка старше {AskWithinHours / 24} суток — начинаем новую";
            return TripStart.NewSilent;
        }
        why = "перерыв " + Pause(gap) + " — спрашиваем";
        return TripStart.Ask;
    }

    /// <summary>
    /// Сохранять ли открытую поездку прямо сейчас.
    /// Пока стоит вопрос о продолжении — не сохраняем: иначе ответ «начать заново» запись затрёт.
    /// </summary>
    public static bool SaveOnDisconnect(bool connected, bool decided, bool askPending)
        => connected && decided && !askPending;

    /// <summary>
    /// Сохранять ли поездку при потере связи: только когда решение принято и вопрос о
    /// продолжении не висит.
    /// </summary>
    public static bool SaveAtLoss(bool decided, bool askPending) => decided && !askPending;

    /// <summary>Сколько метров колесо прошло по одометру без связи: разница со слепком конца
    /// открытой поездки. 0, если разница в пределах погрешности одометра колеса или её
    /// нечем измерить. Колесо оценивается по своим километрам, не по телефонным.</summary>
    public static long GapMeters(TripSnapshot open, long odoNowMeters)
    {
        if (open.LastOdoMeters <= 0 || odoNowMeters <= 0) return 0;
        long gap = odoNowMeters - open.LastOdoMeters;
        // Differences from 0 to 50 m, and all negative ones, give 0. For example, 10 000 m then 10
        // 051 m gives 51, while 10 050 m gives 0.
        return gap > OdoBackToleranceM ? gap : 0;
    }

    /// <summary>Текст вопроса.</summary>
    public static string AskText(TripSnapshot open, DateTime nowUtc, long odoNowMeters)
    {
        TimeSpan gap = nowUtc - open.LastSeenUtc;
        if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
        // The pause is clamped the same way as in Decide, so the prompt text agrees with the
        // decision.
        string text = Summary(open) + L.F("tripcont.ask.pause", Pause(gap));
        long ridden = GapMeters(open, odoNowMeters);
        // 1 500 m becomes 1.5 km. Anything under 1 km is shown in whole metres, so 51 m stays "51
        // m".
        if (ridden > 0) text += L.F("tripcont.ask.gap", Km(ridden / 1000.0));
        return text + ".";
    }

    /// <summary>«Поездка с 14:05, 12 км, в пути 1:10, отрезков: 2.»</summary>
    public static string Summary(TripSnapshot open)
    {
        // The start time is stored in UTC and shown in the phone's local time.
        string s = L.F("tripcont.sum.started", open.StartedUtc.ToLocalTime().ToString("HH:mm"));
        if (open.Meters > 0) s += ", " + Km(open.Meters / 1000.0);
        if (open.MovingSeconds > 0) s += ", " + L.F("tripcont.sum.moving", Hms(open.MovingSeconds));
        // A single segment is not mentioned. Capture never stores fewer than 1.
        if (open.Segments > 1) s += ", " + L.N("tripcont.sum.segs.n", open.Segments);
        return s;
    }

    public static string Pause(TimeSpan t)
    {
        // Rounding to whole minutes means 29 s reads as under a minute and 90 s as 2 minutes.
        // Whole hours drop the minute part, so 120 min reads as 2 hours.
        int min = (int)Math.Round(t.TotalMinutes);
        if (min < 1) return L.T("tripcont.pause.lt_min");
        if (min < 60) return L.N("tripcont.pause.min.n", min);
        int h = min / 60;
        int m = min % 60;
        string r = L.N("tripcont.pause.hour.n", h);
        return m > 0 ? $"{r} {L.N("tripcont.pause.min.n", m)}" : r;
    }

    /// <summary>
    /// Kilometres use one decimal in the current culture, so the separator follows the phone's
    /// locale.
    /// </summary>
    public static string Km(double km) => km < 1
        ? L.Unit(((int)Math.Round(km * 1000)).ToString(CultureInfo.InvariantCulture), "unit.m")
        : L.Unit(km.ToString("0.0", CultureInfo.CurrentCulture), "unit.km");

    public static string Hms(int seconds)
    {
        if (seconds < 0) seconds = 0;
        int h = seconds / 3600;
        int m = seconds % 3600 / 60;
        // Seconds are dropped. 4 230 s gives "1:10", and 59 s gives "0 min".
        return h > 0 ? $"{h}:{m:00}" : L.Unit(m.ToString(CultureInfo.InvariantCulture), "unit.min");
    }

    /// <summary>Собирает слепок из текущей поездки, одометра колеса и числа отрезков.</summary>
    public static TripSnapshot Capture(WheelTrip t, long odoNowMeters, long segmentMeters,
                                       string wheelId, string wheelName, DateTime nowUtc,
                                       int segments, bool closed = false) => new()
    {
        WheelId = wheelId ?? "",
        WheelName = wheelName ?? "",
        StartedUtc = t.StartedUtc,
        LastSeenUtc = nowUtc,
        Closed = closed,
        Seconds = t.Seconds,
        MovingSeconds = t.MovingSeconds,
        Meters = t.Meters(segmentMeters),
        WattHours = t.WattHours,
        MaxSpeedKmh = t.MaxSpeedKmh,
        MaxPwmPercent = t.MaxPwmPercent,
        MaxTempC = t.MaxTempC,
        MaxBatteryA = t.MaxBatteryA,
        MaxPhaseA = t.MaxPhaseA,
        MaxPowerW = t.MaxPowerW,
        MinVoltageV = t.VoltageOrZero,
        MaxVoltageV = t.MaxVoltageV,
        VoltScale = t.VoltScale,
        StartPercent = t.StartPercent,
        LastOdoMeters = odoNowMeters,
        Segments = segments < 1 ? 1 : segments,
    };
}

/// <summary>
/// Возврат связи после перерыва. По текущей скорости видно, пропала связь на ходу или
/// колесо стоит: на ходу поездка продолжается без вопроса, иначе решается заново.
/// Порог в 3 км/ч отсекает стояние на месте и крип при троганьи.
/// </summary>
public static class TripResumeRule
{
    /// <summary>Отсюда считается, что колесо едет.</summary>
    public const double MovingKmh = 3.0;
    /// <summary>Верить скорости на ходу как признаку той же поездки не дольше этого перерыва.</summary>
    public const double MovingMaxHours = 2.0;
    /// <summary>Такой километраж без связи скорость подтверждать не может.</summary>
    public const long RodeWithoutUsM = 200;
    /// <summary>Сколько ждать первой скорости после восстановления, прежде чем решить без неё.</summary>
    public const int SpeedWaitSec = 10;

    public static TripResume Decide(TimeSpan gap, double? speedKmh, long rodeMeters, out string why)
    {
        if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
        string pause = TripContinueRule.Pause(gap);
        // короткий перерыв — одна поездка, не спрашивая; скорость для этого не нужна
        if (gap.TotalMinutes <= TripContinueRule.QuietResumeMinutes)
        {
            why = "связь вернулась через " + pause + " — та же поездка";
            return TripResume.Same;
        }
        // The absolute value is used so that riding backwards also counts as moving. Exactly 3
        // km/h counts as standing.
        bool moving = speedKmh.HasValue && Math.Abs(speedKmh.Value) > MovingKmh;
        // At 200 m or more the wheel is treated as having ridden without the phone. Here that only
        // changes the explanation text.
        bool rode = rodeMeters >= RodeWithoutUsM;
        // сколько колесо проехало без связи, для пояснения решения
        string rodeNote = rode ? ", без связи колесо проехало " + TripContinueRule.Km(rodeMeters / 1000.0) : "";
        // На ходу и перерыв не слишком длинный — поездка продолжается.
        if (moving && gap.TotalHours <= MovingMaxHours)
        {
            why = "связь вернулась через " + pause
                + " на ходу (" + Math.Abs(speedKmh!.Value).ToString("0", CultureInfo.InvariantCulture) + " км/ч)" + rodeNote
                + " — та же поездка";
            return TripResume.Same;
        }
        // When the wheel is moving but the pause is too long, the distance ridden is left out of
        // the explanation, because the pause is the reason given.
        why = "связь вернулась через " + pause
            + (moving ? ", перерыв дольше " + MovingMaxHours.ToString("0", CultureInfo.InvariantCulture) + " ч"
               : !speedKmh.HasValue ? ", скорость неизвестна" : ", колесо стоит")
            + (rode && !moving ? ", без связи колесо проехало " + TripContinueRule.Km(rodeMeters / 1000.0) : "")
            + " — решаю поездку заново";
        return TripResume.Redecide;
    }
}
