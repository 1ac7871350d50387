namespace EucAppProject.Mobile.Services;

/// <summary>шаг сценария: команда, время в секундах и метка.</summary>
/// Key — ключ фразы; Say — её текст на текущем языке.
public sealed record WheelHelpStep(string Id, string Key, int Seconds, string Mark)
{
    /// <summary>фраза-команда на текущем языке: речь и экран читают одно.</summary>
    public string Say => L.T(Key);
}

public enum WheelHelpPhase { Idle, Connecting, Running, Done, Aborted }

/// <summary>
/// сценарий записи помощи: после подключения к колесу ведёт по шагам
/// «стою → еду → разгон → торможу → стою → сигнал» с таймером и сообщает,
/// когда начать и закончить запись лога.
/// </summary>
public sealed class WheelHelpScript
{
    /// <summary>
    /// This is the number of seconds Tick waits in Connecting before it gives up.
    /// </summary>
    public const int ConnectTimeoutSec = 40;

    /// <summary>шаги сценария: команда + ориентир по времени.</summary>
    public static readonly IReadOnlyList<WheelHelpStep> Steps = new[]
    {
        new WheelHelpStep("stand1", "whelp.say.stand1", 10, "стою"),
        new WheelHelpStep("ride", "whelp.say.ride", 30, "еду ровно"),
        new WheelHelpStep("accel", "whelp.say.accel", 15, "разгон"),
        new WheelHelpStep("brake", "whelp.say.brake", 10, "торможу"),
        new WheelHelpStep("stand2", "whelp.say.stand2", 10, "стою после"),
        new WheelHelpStep("horn", "whelp.say.horn", 10, "сигнал или фара"),
    };

    /// <summary>что вещать: пусто — ничего не говорить.</summary>
    public sealed record Cue(string Say, string Mark, bool StartLog, bool StopLog);

    public WheelHelpPhase Phase { get; private set; } = WheelHelpPhase.Idle;
    public int StepIndex { get; private set; } = -1;
    public DateTime StartedUtc { get; private set; }

    /// <summary>сколько всего секунд занимают шаги сценария.</summary>
    public static int TotalSeconds => Steps.Sum(s => s.Seconds);

    public static string SayIntro => L.T("whelp.say.intro");
    public static string SayNoConnect => L.T("whelp.say.noconnect");
    public static string SayLost => L.T("whelp.say.lost");
    public static string SayDone => L.T("whelp.say.done");

    /// <summary>
    /// Returns null outside Running, so nothing reports a step before connecting or after the end.
    /// </summary>
    public WheelHelpStep Current =>
        Phase == WheelHelpPhase.Running && StepIndex >= 0 && StepIndex < Steps.Count
            ? Steps[StepIndex] : null;

    /// <summary>сбросить и ждать подключения.</summary>
    public void Begin(DateTime nowUtc)
    {
        Phase = WheelHelpPhase.Connecting;
        StepIndex = -1;
        StartedUtc = nowUtc;
        // The connect timeout counts from Begin, not from the first Tick.
        _connectStartUtc = nowUtc;
    }

    /// <summary>один такт: возвращает, что вещать сейчас.</summary>
    public Cue Tick(DateTime nowUtc, bool connected)
    {
        // Tick is meant to be called repeatedly. Only a cue with a non-empty Say needs speaking.
        switch (Phase)
        {
            case WheelHelpPhase.Connecting:
                if (connected)
                {
                    Phase = WheelHelpPhase.Running;
                    StepIndex = 0;
                    _stepStartUtc = nowUtc;
                    // The first step's cue also starts the log, so the recording covers the whole
                    // script.
                    return new Cue(Steps[0].Say, Steps[0].Mark, StartLog: true, StopLog: false);
                }
                // For example, with Begin at 0 s and still no connection on a tick at 40 s, the
                // script aborts.
                if ((nowUtc - _connectStartUtc).TotalSeconds >= ConnectTimeoutSec)
                {
                    Phase = WheelHelpPhase.Aborted;
                    return new Cue(SayNoConnect, "", StartLog: false, StopLog: false);
                }
                return Nothing;

            case WheelHelpPhase.Running:
                if (!connected)
                {
                    Phase = WheelHelpPhase.Aborted;
                    // Losing the connection mid-script stops the log, so the partial recording is
                    // closed.
                    return new Cue(SayLost, "связь оборвалась", StartLog: false, StopLog: true);
                }
                var cur = Steps[StepIndex];
                // A step ends on the first tick at or after its length. The next step starts at
                // nowUtc, so any lag between ticks is not carried over.
                if ((nowUtc - _stepStartUtc).TotalSeconds < cur.Seconds) return Nothing;
                StepIndex++;
                _stepStartUtc = nowUtc;
                // After the last step the script is Done and the log stops. The planned total is
                // 10+30+15+10+10+10 = 85 s.
                if (StepIndex >= Steps.Count)
                {
                    Phase = WheelHelpPhase.Done;
                    return new Cue(SayDone, "конец", StartLog: false, StopLog: true);
                }
                var next = Steps[StepIndex];
                return new Cue(next.Say, next.Mark, false, false);

            default:
                return Nothing;
        }
    }

    /// <summary>оборвать сценарий вручную.
    /// StopLog — только если сценарий уже шёл по шагам: иначе записи нет
    /// и останавливать нечего.</summary>
    public Cue Abort(DateTime nowUtc)
    {
        // Only Running has an open log, so StopLog follows that state.
        bool had = Phase == WheelHelpPhase.Running;
        Phase = WheelHelpPhase.Aborted;
        return new Cue(L.T("whelp.say.stopped"), had ? "остановлено вручную" : "", false, had);
    }

    /// <summary>сколько секунд до конца текущего шага — для напоминания.</summary>
    public int StepRemaining(DateTime nowUtc)
    {
        var s = Current;
        if (s == null) return 0;
        // For example, a 30 s step with 12.7 s elapsed truncates to 12, leaving 18. A late tick
        // never yields a negative value.
        return Math.Max(0, s.Seconds - (int)(nowUtc - _stepStartUtc).TotalSeconds);
    }

    /// <summary>сколько секунд до конца всего сценария с текущего шага.</summary>
    public int TotalRemaining(DateTime nowUtc)
    {
        if (Phase != WheelHelpPhase.Running) return 0;
        int rest = StepRemaining(nowUtc);
        // For example, on "ride" with 18 s left: 18+15+10+10+10 = 63 s remaining.
        for (int i = StepIndex + 1; i < Steps.Count; i++) rest += Steps[i].Seconds;
        return rest;
    }

    /// <summary>имя шага для экрана.</summary>
    public static string MarkName(string id) => id switch
    {
        "stand1" => L.T("whelp.mark.stand1"),
        "ride" => L.T("whelp.mark.ride"),
        "accel" => L.T("whelp.mark.accel"),
        "brake" => L.T("whelp.mark.brake"),
        "stand2" => L.T("whelp.mark.stand2"),
        "horn" => L.T("whelp.mark.horn"),
        _ => ""
    };

    public string Describe(DateTime nowUtc) => Phase switch
    {
        WheelHelpPhase.Idle => L.T("whelp.state.idle"),
        WheelHelpPhase.Connecting => L.T("whelp.state.connecting"),
        WheelHelpPhase.Running =>
            L.F("whelp.state.running", StepIndex + 1, Steps.Count, MarkName(Current?.Id), StepRemaining(nowUtc)),
        WheelHelpPhase.Done => L.T("whelp.state.done"),
        WheelHelpPhase.Aborted => L.T("whelp.state.aborted"),
        _ => ""
    };

    /// <summary>можно ли отправлять: сценарий закончен или оборван.</summary>
    public bool CanSend => Phase is WheelHelpPhase.Done or WheelHelpPhase.Aborted;

    /// <summary>
    /// This is the shared empty cue: nothing to say and no log change.
    /// </summary>
    static readonly Cue Nothing = new("", "", false, false);
    DateTime _connectStartUtc;
    DateTime _stepStartUtc;
}
