using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

// Фильтр журнала «Отправлено …»: колесу можно слать стрелки хоть каждые полсекунды,
// и если писать каждую команду — журнал тонет, а прочие строки вытесняются.
//
// Всегда едут первые N, дальше — сводка раз в окно. Плюс лимит числа видов команд: прошивка может
// слать тысячи разных команд, и по первым N штук каждой это тысячи строк, которые фильтром быть
// перестают. Скрытые строки учитываются в сводке.
//
// Без UI, без "Device" — проверяется на голой машине.
public sealed class SendLogThrottle
{
    public const string SendPrefix = "Отправлено ";
    public const int FirstPerCommand = 3;
    public const int SummarySec = 60;
    public const int MaxKinds = 256;

    private readonly Dictionary<string, int> _seen = new();
    private int _hidden;
    private System.DateTime _windowStartUtc;

    // возвращает true, когда строку можно показать в журнале
    public bool Pass(string line, System.DateTime nowUtc)
    {
        // Lines without the send prefix (and null lines) are never throttled, so every other log
        // line always shows.
        if (line == null || !line.StartsWith(SendPrefix, System.StringComparison.Ordinal)) return true;

        var key = KeyOf(line);
        lock (_seen)
        {
            // A command not seen yet reads as n = 0.
            _seen.TryGetValue(key, out var n);
            if (n < FirstPerCommand)
            {
                // A kind already counted may still use up its first lines. A new kind is admitted
                // only while fewer than MaxKinds are tracked, so the dictionary stays bounded.
                if (n > 0 || _seen.Count < MaxKinds)
                {
                    _seen[key] = n + 1;
                    return true;
                }
            }
            // The window opens at the first hidden line after a summary. That way the elapsed time
            // in the summary covers only the hidden lines.
            if (_hidden == 0) _windowStartUtc = nowUtc;
            _hidden++;
            return false;
        }
    }

    // сводка строкой для журнала, когда окно выдержано; null — ещё рано
    public string Summary(System.DateTime nowUtc)
    {
        lock (_seen)
        {
            // Returns null when nothing was hidden or the window has not yet lasted SummarySec
            // seconds.
            if (_hidden == 0 || (nowUtc - _windowStartUtc).TotalSeconds < SummarySec) return null;
            return TakeLocked(nowUtc);
        }
    }

    // сводка за остаток окна и отсчёт видов с нуля
    public string Reset(System.DateTime nowUtc)
    {
        lock (_seen)
        {
            var sum = _hidden > 0 ? TakeLocked(nowUtc) : null;
            // Clearing the kinds lets the first FirstPerCommand lines of each command show again.
            // Otherwise counts only grow, and a kind that reached the limit stays hidden.
            _seen.Clear();
            return sum;
        }
    }

    string TakeLocked(System.DateTime nowUtc)
    {
        // The duration is rounded and is at least 1 s. For example, 0.3 s shows as 1, and 59.6 s
        // shows as 60.
        var sec = (int)System.Math.Max(1, System.Math.Round((nowUtc - _windowStartUtc).TotalSeconds));
        var s = "команд колесу ушло ещё " + _hidden + " за " + sec
              + " с — повторы, в журнал пишу первые " + FirstPerCommand + " каждой";
        _hidden = 0;
        _windowStartUtc = nowUtc;
        return s;
    }

    // по какой команде считаем повтор: хвост в скобках не учитываем
    public static string KeyOf(string line)
    {
        // The search starts after the prefix, so the key is cut at the first " (" in the command
        // part. For example, "Отправлено X (a)" and "Отправлено X (b)" both count as "Отправлено
        // X".
        var i = line.IndexOf(" (", SendPrefix.Length, System.StringComparison.Ordinal);
        return i > 0 ? line[..i] : line;
    }
}
