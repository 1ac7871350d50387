namespace EucAppProject.Mobile.Services;

/// <summary>
/// Состояние голосового движка полных сообщений и его перепроверка после сбоя.
/// </summary>
public static class SpeechStatus
{
    // Пишется из разных потоков — отсюда Interlocked и Volatile.
    private static int _message;

    /// <summary>Только для тестов: вернуть состояние в исходное.</summary>
    public static void ResetForTest()
        => Volatile.Write(ref _message, (int)SpeechEngineState.Idle);

    /// <summary>Текущее состояние канала полных сообщений.</summary>
    public static SpeechEngineState MessageEngine => (SpeechEngineState)Volatile.Read(ref _message);

    /// <summary>Сломанный движок перепроверяется не чаще раза в минуту.</summary>
    public const int RecheckEverySec = 60;

    /// <summary>
    /// Zero ticks means DateTime.MinValue, so the first recheck after a failure is always allowed.
    /// </summary>
    private static long _lastRecheckTicks;

    private static int _settingsOpened;

    /// <summary>Итог очередной проверки движка.</summary>
    /// <returns>Переменилось ли состояние, чтобы перерисовать строку.</returns>
    public static bool OnMessageEngine(bool ok)
    {
        var state = ok ? (int)SpeechEngineState.Ready : (int)SpeechEngineState.Failed;
        // Exchange compares and stores in one step, so when two threads report the same result,
        // only one of them raises Changed.
        var changed = Interlocked.Exchange(ref _message, state) != state;
        if (changed)
        {
            // Subscriber exceptions are swallowed so that a faulty UI handler cannot break the
            // thread reporting the engine result.
            try { Changed?.Invoke(); } catch { }
        }

        return changed;
    }

    /// <summary>Состояние переменилось — строка перерисуется и у уже горящего экрана, не у следующего.</summary>
    public static event Action Changed;

    /// <summary>Молчат ли полные сообщения.</summary>
    public static bool NoMessageVoice(SpeechEngineState messageEngine)
        => messageEngine == SpeechEngineState.Failed;

    /// <summary>Молчит ли весь голос приложения: сломан синтез или не открылся аудио-канал.</summary>
    public static bool NoAppVoice(SpeechEngineState messageEngine, bool appVoiceDown)
        => messageEngine == SpeechEngineState.Failed || appVoiceDown;

    /// <summary>Просьба перепроверить движок.</summary>
    public static event Action RecheckRequested;

    /// <summary>Проверять ли движок снова на этот толчок.</summary>
    /// <returns>Только при сбое и не чаще раза в <see cref="RecheckEverySec"/> секунд.</returns>
    public static bool ShouldRecheck(SpeechEngineState state, DateTime nowUtc, DateTime lastUtc)
        => state == SpeechEngineState.Failed && (nowUtc - lastUtc).TotalSeconds >= RecheckEverySec;

    /// <summary>Пауза перед очередной автоматической попыткой.</summary>
    /// <returns>Секунды до очередной попытки; null — попытки кончились.</returns>
    public static int? AutoRetryDelaySec(int attempt)
        => attempt >= 0 && attempt < AutoRetrySec.Length ? AutoRetrySec[attempt] : null;

    /// <summary>Паузы между автоповторами, сек.</summary>
    public static readonly int[] AutoRetrySec = [30, 120, 600];

    /// <summary>В системные настройки движка ушли — по возвращении провал проверить.</summary>
    public static void SettingsOpened() => Volatile.Write(ref _settingsOpened, 1);

    /// <summary>Попросить перепроверку сломанного движка; force — без ограничения частоты.</summary>
    public static void RequestRecheck(bool force = false)
    {
        var now = DateTime.UtcNow;
        var last = new DateTime(Interlocked.Read(ref _lastRecheckTicks), DateTimeKind.Utc);
        // Rechecks only apply to a failed engine; even a forced request does nothing while the
        // engine is ready or idle.
        if (MessageEngine != SpeechEngineState.Failed)
        {
            return;
        }

        if (!force && !ShouldRecheck(MessageEngine, now, last))
        {
            return;
        }

        // The time is recorded before the event is raised, so a request made from inside a handler
        // is rate-limited.
        Interlocked.Exchange(ref _lastRecheckTicks, now.Ticks);
        // Subscriber exceptions are swallowed for the same reason as in OnMessageEngine.
        try { RecheckRequested?.Invoke(); } catch { }
    }

    /// <summary>Вернулись в приложение: если только что ходили в настройки движка — переспросить сразу.</summary>
    public static void OnResumed() => RequestRecheck(Interlocked.Exchange(ref _settingsOpened, 0) == 1);
}
