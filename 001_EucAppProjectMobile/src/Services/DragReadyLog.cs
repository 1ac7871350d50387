using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Log throttling for the ready line: first change after 3 s, then at most every 5 s.</summary>
public sealed class DragReadyLog
{
    public const double FirstAfterSec = 3;
    public const double MinGapSec = 5;

    private bool _open;
    private bool _first;
    private DateTime _openedUtc;
    private DateTime _lastLoggedUtc;
    private string _lastKey;
    private string _lastText = "";

    /// <summary>One-word mark: ✓ ok, ✗ not, "~" not checked yet.</summary>
    public static string Mark(bool? ok) => ok == true ? "✓" : ok == false ? "✗" : "~";

    public static string Line(string wheel, bool? wheelOk, string time, bool? timeOk,
        string phone, bool? phoneOk, string baro, bool? baroOk, string sum, bool? sumOk)
        => "колесо: " + wheel + " " + Mark(wheelOk)
            + "; время по: " + time + " " + Mark(timeOk)
            + "; телефон: " + phone + " " + Mark(phoneOk)
            + "; барометр: " + baro + " " + Mark(baroOk)
            + "; итог: " + sum + " " + Mark(sumOk);

    public void Open(DateTime nowUtc)
    {
        _open = true;
        _first = true;
        _openedUtc = nowUtc;
        // MinValue makes the first gap check always pass.
        _lastLoggedUtc = DateTime.MinValue;
        _lastKey = null;
        _lastText = "";
    }

    /// <summary>Feed the current ready line; returns a log line or null (not yet / throttled / unchanged).</summary>
    public string Feed(DateTime nowUtc, string line)
    {
        if (!_open) return null;
        // The text is stored before any filtering, so Close reports the newest line even when it
        // was throttled.
        _lastText = line;
        // During the first 3 s lines are only remembered, so readiness can settle before the entry
        // line is logged.
        if ((nowUtc - _openedUtc).TotalSeconds < FirstAfterSec) return null;
        // A line identical to the last logged one is never logged again.
        if (line == _lastKey) return null;
        // The first entry skips the 5 s gap; later changes need at least 5 s since the last logged
        // line.
        if (!_first && (nowUtc - _lastLoggedUtc).TotalSeconds < MinGapSec) return null;
        string entry = (_first ? "готовность при входе: " : "готовность изменилась: ") + line;
        _first = false;
        _lastKey = line;
        _lastLoggedUtc = nowUtc;
        return entry;
    }

    /// <summary>Leaving the screen: returns the summary line or null if not open.</summary>
    public string Close(DateTime nowUtc, bool? gpsOk)
    {
        if (!_open) return null;
        _open = false;
        // Clamped to 0 in case the clock moved backwards.
        int secs = (int)Math.Max(0, Math.Round((nowUtc - _openedUtc).TotalSeconds));
        return "ушёл с «Драга» через " + secs + " с; GPS " + Mark(gpsOk)
            + (_lastText.Length > 0 ? "; последняя готовность: " + _lastText : "");
    }
}
