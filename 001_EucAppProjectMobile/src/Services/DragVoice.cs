using System;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Голос замера: произносит фразы через общий голосовой вывод.
/// </summary>
public static class DragVoice
{
    /// <summary>
    /// Shared static state with no lock, so the repeat check assumes calls come from one thread.
    /// </summary>
    private static string _last = "";
    private static DateTime _lastAt = DateTime.MinValue;

    /// <summary>Произнести фразу. Неважная не перебивает занятый голос;
    /// та же фраза чаще раза в 2 с не повторяется.</summary>
    public static void Say(string text, bool important = true, bool vibrate = false)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            if (!important && VoiceOut.IsBusy) return;

            var now = DateTime.UtcNow;
            // The same text within 2 s is dropped. Only spoken text updates the last text and its
            // time, so a skipped or busy call does not restart the window.
            if (text == _last && (now - _lastAt).TotalSeconds < 2) return;
            _last = text;
            _lastAt = now;

            VoiceOut.Speak("DRAG", text, vibrate);
        }
        catch (Exception ex)
        {
            // Failures are logged by exception type only, and never reach the caller.
            AppLog.Warn("DRAG", $"голос: {ex.GetType().Name}");
        }
    }
}
