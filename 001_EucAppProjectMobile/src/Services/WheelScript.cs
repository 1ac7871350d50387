/*
 * Runs a fixed list of timed steps, moved forward by Tick calls that each take one unit off the
 * current step's count. Start and Advance raise StepStarted for each step and Finished after the
 * last one. Next skips ahead and Stop ends early. Bench and Ride build the two built-in programs
 * from localized strings.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Шаг программы: заголовок, подсказка, фраза для голоса и длительность.</summary>
public sealed record ScriptStep(string Title, string Hint, string Voice, int Seconds);

/// <summary>Программа из шагов, идущих по секундам.</summary>
public sealed class WheelScript
{
    /// <summary>
    /// -1 means not started and Steps.Count means finished or stopped; Running is true only between
    /// the two.
    /// </summary>
    private int _index = -1;

    public string Name { get; }
    public IReadOnlyList<ScriptStep> Steps { get; }
    public int Index => _index;
    public int Remaining { get; private set; }
    public bool Running => _index >= 0 && _index < Steps.Count;
    public ScriptStep? Current => Running ? Steps[_index] : null;

    public event Action<int, ScriptStep>? StepStarted;
    public event Action? Finished;

    public WheelScript(string name, IReadOnlyList<ScriptStep> steps)
    {
        Name = name;
        Steps = steps;
    }

    public int TotalSeconds => Steps.Sum(s => s.Seconds);

    public void Start()
    {
        // Start restarts from the first step whatever the current state.
        _index = -1;
        Advance();
    }

    public void Next()
    {
        if (Running) Advance();
    }

    public void Stop()
    {
        var wasRunning = Running;
        // Moving past the last step makes Running false. Finished fires only if the script was
        // running, so a second Stop raises nothing.
        _index = Steps.Count;
        Remaining = 0;
        if (wasRunning) Finished?.Invoke();
    }

    public void Tick()
    {
        if (!Running) return;
        Remaining--;
        // Example: a 15-second step gets 15 Tick calls and then moves on.
        if (Remaining <= 0) Advance();
    }

    private void Advance()
    {
        _index++;
        if (_index >= Steps.Count)
        {
            Remaining = 0;
            Finished?.Invoke();
            return;
        }
        // A step with zero or negative seconds still lasts one tick instead of finishing with 0
        // remaining.
        Remaining = Math.Max(1, Steps[_index].Seconds);
        StepStarted?.Invoke(_index, Steps[_index]);
    }

    /// <summary>
    /// The step number shown counts from 1.
    /// </summary>
    public string Progress => !Running
        ? L.T("wscript.not_started")
        : L.F("wscript.progress", _index + 1, Steps.Count);

    public static WheelScript Bench() => new(L.T("wscript.bench.name"),
    [
        new ScriptStep(L.T("wscript.bench.s1.title"), L.T("wscript.bench.s1.hint"), L.T("voice.wsess.bench.s1.voice"), 20),
        new ScriptStep(L.T("wscript.bench.s2.title"), L.T("wscript.bench.s2.hint"), L.T("voice.wsess.bench.s2.voice"), 15),
        new ScriptStep(L.T("wscript.bench.s3.title"), L.T("wscript.bench.s3.hint"), L.T("voice.wsess.bench.s3.voice"), 15),
        new ScriptStep(L.T("wscript.bench.s4.title"), L.T("wscript.bench.s4.hint"), L.T("voice.wsess.bench.s4.voice"), 15),
    ]);

    public static WheelScript Ride() => new(L.T("wscript.ride.name"),
    [
        new ScriptStep(L.T("wscript.ride.s1.title"), L.T("wscript.ride.s1.hint"), L.T("voice.wsess.ride.s1.voice"), 30),
        new ScriptStep(L.T("wscript.ride.s2.title"), L.T("wscript.ride.s2.hint"), L.T("voice.wsess.ride.s2.voice"), 30),
        new ScriptStep(L.T("wscript.ride.s3.title"), L.T("wscript.ride.s3.hint"), L.T("voice.wsess.ride.s3.voice"), 15),
        new ScriptStep(L.T("wscript.ride.s4.title"), L.T("wscript.ride.s4.hint"), L.T("voice.wsess.ride.s4.voice"), 10),
        new ScriptStep(L.T("wscript.ride.s5.title"), L.T("wscript.ride.s5.hint"), L.T("voice.wsess.ride.s5.voice"), 5),
        new ScriptStep(L.T("wscript.ride.s6.title"), L.T("wscript.ride.s6.hint"), L.T("voice.wsess.ride.s6.voice"), 20),
    ]);

    /// <summary>
    /// Builds new instances on every access, so callers never share state or event handlers.
    /// </summary>
    public static IReadOnlyList<WheelScript> All => [Bench(), Ride()];
}
