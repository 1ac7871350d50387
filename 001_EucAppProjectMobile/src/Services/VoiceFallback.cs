using System;
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Решения по движкам синтеза речи: порядок попыток (выбранный голос, системный, запасной),
/// пометка сломанного системного движка и записи в журнал не чаще раза за запуск.
/// Чистое решение, чтобы проверять его автотестом без платформы.
/// </summary>
public sealed class VoiceFallback
{
    private readonly object _gate = new();
    private bool _systemBroken;
    private bool _noted;
    /// <summary>Секунд между попытками снова поднять запасной голос после провала.</summary>
    public const double RecreateAfterSec = 30;
    /// <summary>
    /// MinValue means no failure yet, so recreating is allowed right away.
    /// </summary>
    private DateTime _fallbackFailedUtc = DateTime.MinValue;

    /// <summary>Строка журнала: системный голос не поднялся — фразы пошли запасным голосом.</summary>
    public const string JournalLine = "голос: системный синтез речи не поднялся — говорю запасным голосом";
    /// <summary>
    /// The 30 s in this text must match RecreateAfterSec.
    /// </summary>
    public const string FallbackFailedLine = "голос: запасной синтез речи тоже не поднялся (пробую снова раз в 30 с; строка — одна за запуск)";

    private bool _fallbackJournaled;

    public bool SystemBroken { get { lock (_gate) return _systemBroken; } }

    /// <summary>Запомнить время провала запасного голоса; снова пробовать можно через <see cref="RecreateAfterSec" />.</summary>
    public void NoteFallbackFailed(DateTime nowUtc) { lock (_gate) _fallbackFailedUtc = nowUtc; }

    public bool CanRecreateFallback(DateTime nowUtc)
    {
        lock (_gate)
        {
            return _fallbackFailedUtc == DateTime.MinValue || (nowUtc - _fallbackFailedUtc).TotalSeconds >= RecreateAfterSec;
        }
    }

    public bool FirstFallbackFailure()
    {
        lock (_gate)
        {
            // True only once per instance, so the failure line is logged once per run.
            if (_fallbackJournaled) return false;
            _fallbackJournaled = true;
            return true;
        }
    }

    /// <summary>Порядок попыток произнести фразу: сначала выбранный голос (если выбран), потом системный
    /// и запасной; после провала системного запасной идёт раньше него.</summary>
    public IReadOnlyList<VoiceStep> Order(bool engineSelected)
    {
        var steps = new List<VoiceStep>(3);
        if (engineSelected) steps.Add(VoiceStep.Selected);
        bool broken;
        lock (_gate) broken = _systemBroken;
        // Once the system engine is marked broken, the fallback is tried before it, but the system
        // engine is still tried last.
        if (broken) { steps.Add(VoiceStep.Fallback); steps.Add(VoiceStep.System); }
        else { steps.Add(VoiceStep.System); steps.Add(VoiceStep.Fallback); }
        return steps;
    }

    /// <summary>Отмена — не поломка движка, помечать системный TTS сломанным нельзя: иначе следующие
    /// фразы шли бы в запасной только потому, что прошлая оборвана.</summary>
    public static bool IsBreakage(Exception e) => e is not OperationCanceledException;

    /// <summary>Отмечает провал системного TTS внутри сессии; первый такой случай просит вызывающего записать
    /// строку в журнал, дальше держит запасной.</summary>
    public bool NoteSystemFailure()
    {
        lock (_gate)
        {
            _systemBroken = true;
            // The system flag stays set for the rest of the instance; only the first failure asks
            // for a log line.
            if (_noted) return false;
            _noted = true;
            return true;
        }
    }
}
