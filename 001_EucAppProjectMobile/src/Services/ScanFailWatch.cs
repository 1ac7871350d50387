/*
 * Watches scan status lines for a repeated Android Bluetooth registration failure. Note counts
 * failures inside a 10 minute window and returns true once, when the third one arrives. IsBroken
 * keeps the broken state until 10 minutes pass with no failure. A lock on the queue guards all
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

public sealed class ScanFailWatch
{
    public const int BrokenRetrySec = 60;

    public const string FailPrefix = "Поиск не удался: ApplicationRegistrationFailed";

    public const int Threshold = 3;

    public const int WindowMin = 10;

    public const string Advice = "Поиск Bluetooth в телефоне сбоит (Android не даёт искать устройства) — выключите и включите Bluetooth, обычно это помогает.";

    private readonly Queue<DateTime> _fails = new();

    private bool _broken;

    private DateTime _lastFailUtc;

    public bool Broken => IsBroken(DateTime.UtcNow);

    public bool IsBroken(DateTime nowUtc)
    {
        lock (_fails)
        {
            // The broken state clears only when read here after more than 10 minutes without a
            // failure; Note never clears it.
            if (_broken && (nowUtc - _lastFailUtc).TotalMinutes > WindowMin)
            {
                _broken = false;
                _fails.Clear();
            }
            return _broken;
        }
    }

    public bool Note(string statusLine, DateTime nowUtc)
    {
        // Only lines starting with the exact prefix count, compared ordinally.
        if (statusLine is null || !statusLine.StartsWith(FailPrefix, StringComparison.Ordinal))
            return false;
        lock (_fails)
        {
            _lastFailUtc = nowUtc;
            _fails.Enqueue(nowUtc);
            // Failures older than 10 minutes drop out: fails at 0, 4 and 9 min make three and set
            // the flag, while a fail at 12 min after fails at 0 and 1 leaves only itself.
            while (_fails.Count > 0 && (nowUtc - _fails.Peek()).TotalMinutes > WindowMin)
                _fails.Dequeue();
            // Once broken, later failures return false, so callers act only when the flag is first
            // set.
            if (_broken || _fails.Count < Threshold)
                return false;
            _broken = true;
            return true;
        }
    }

    public void Reset()
    {
        lock (_fails) { _fails.Clear(); _broken = false; }
    }
}
