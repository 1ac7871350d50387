using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Toast messages an adapter wants the UI to show, thread-safely, from
/// whatever thread the adapter runs on. Bounded so a flapping wheel can't
/// flood the screen.
/// </summary>
public sealed class AdapterNotes
{
    /// <summary>
    /// Past eight queued notes, new ones are dropped silently until the UI drains the queue.
    /// </summary>
    public const int Max = 8;
    public void Add(string text)
    {
        // Blank notes are ignored, so Take never returns empty text.
        if (string.IsNullOrWhiteSpace(text)) return;
        lock (_q)
        {
            if (_q.Count < Max) _q.Enqueue(text);
        }
    }
    /// <summary>
    /// Notes come out in the order they were added; null means the queue is empty.
    /// </summary>
    public string? Take() { lock (_q) return _q.Count > 0 ? _q.Dequeue() : null; }
    public void Clear() { lock (_q) _q.Clear(); }
    private readonly Queue<string> _q = new();
}
