using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Media;

namespace EucAppProject.Mobile.Services;

/// <summary>Проверка движка синтеза речи: какие языки он знает.</summary>
public static class VoiceCheck
{
    /// <summary>Спросить движок о языках и вернуть вердикт <see cref="VoiceCheckRule.Verdict" />
    /// (пустая строка — русский есть). Ответа ждём не дольше 6 секунд.</summary>
    public static async Task<string> DescribeAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // The wait is limited by the delay, not by cancelling the locale request, which may
            // keep running after the timeout.
            var task = TextToSpeech.Default.GetLocalesAsync();
            // After 6 s with no answer, the result is the same as having no engine.
            if (await Task.WhenAny(task, Task.Delay(Timeout.Infinite, cts.Token)) != task)
                return VoiceCheckRule.Verdict(null, true);
            var langs = (await task).Select(l => l.Language ?? "").ToList();
            DiagLog.Write("SET", "голос: движок знает языков " + langs.Count
                + (langs.Count > 0 ? " (" + string.Join(",", langs.Distinct().Take(12)) + ")" : ""));
            return VoiceCheckRule.Verdict(langs, false);
        }
        catch (Exception e)
        {
            DiagLog.Write("SET", "голос: движок не ответил: " + e.GetType().Name);
            return VoiceCheckRule.Verdict(null, true);
        }
    }
}
