/*
 * Holds the latest reply status text and its UTC time behind a lock, and raises Changed after each
 * Set. The second class maps the reply window and flow state to a button caption, or to null when
 * the button should be hidden.
 */
using System;

namespace EucAppProject.Mobile.Services;

/// <summary>Текущий статус ответа и событие его смены.</summary>
public static class ReplyStatusBoard
{
    public static string Text { get; private set; } = "";
    public static DateTime AtUtc { get; private set; }

    public static event Action<string>? Changed;

    public static void Set(string text)
    {
        lock (Gate) { Text = text; AtUtc = DateTime.UtcNow; }
        // The event is raised outside the lock, and an exception from a handler is swallowed here,
        // so it never reaches the caller of Set.
        try { Changed?.Invoke(text); } catch { }
    }

    private static readonly object Gate = new();
}

/// <summary>Подпись кнопки ответа по состоянию; null — кнопку не показывать.</summary>
public static class ReplyButtonLabel
{
    /// <summary>
    /// When a reply is active, only the state decides the caption and windowOpen is ignored.
    /// Waiting shows send or cancel depending on confirmByPress, and states other than the two
    /// listed give null.
    /// </summary>
    public static string? For(bool windowOpen, bool replyActive, ReplyState state,
        bool confirmByPress) =>
        replyActive
            ? state switch
            {
                ReplyState.Waiting => confirmByPress ? L.T("rflow.btn.send") : L.T("rflow.btn.cancel"),
                ReplyState.WaitingAgain => L.T("rflow.btn.again"),
                _ => null
            }
            : windowOpen ? L.T("rflow.btn.reply") : null;
}
