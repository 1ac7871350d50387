/*
 * Limits scan starts to 4 within any 30 second window, using a queue of start times that is
 * trimmed before each check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

public sealed class ScanStartGate
{
    private readonly Queue<DateTime> _starts = new();

    public const int MaxStarts = 4;

    public const int WindowSec = 30;

    public int RecentStarts(DateTime nowUtc)
    {
        Trim(nowUtc);
        return _starts.Count;
    }

    public bool TryStart(DateTime nowUtc, out string why)
    {
        Trim(nowUtc);
        if (_starts.Count >= MaxStarts)
        {
            // The wait counts from the oldest start kept: with it at 0 s and now at 12 s, 18 s
            // remain; the value is rounded up and never negative.
            double left = WindowSec - (nowUtc - _starts.Peek()).TotalSeconds;
            why = $"стартов скана за {WindowSec} с уже {MaxStarts} — жду ещё {Math.Ceiling(Math.Max(left, 0))} с, иначе система перестанет отдавать результаты";
            return false;
        }
        // Refused attempts are not recorded, so retrying does not lengthen the wait.
        _starts.Enqueue(nowUtc);
        why = "";
        return true;
    }

    public void Reset() => _starts.Clear();

    private void Trim(DateTime nowUtc)
    {
        // A start exactly 30 s old already leaves the window.
        while (_starts.Count > 0 && (nowUtc - _starts.Peek()).TotalSeconds >= WindowSec)
            _starts.Dequeue();
    }
}
