using System.Threading;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Расписание опроса охоты на сервере: часто во время активной охоты и редко вне её.
/// </summary>
public static class HuntPollRule
{
    /// <summary>В активной охоте сверка — раз в 5 с.</summary>
    public const int InHuntMs = 5_000;

    /// <summary>Вне активной охоты — раз в 30 с, лишь отловить, что кто-то начал поиск.</summary>
    public const int IdleMs = 30_000;

    /// <summary>Шаг цикла опроса. Внеочередной опрос запрашивается флагом ниже, чтобы не ждать
    /// следующего тика; запас позволяет позднему тику не пропустить срок.</summary>
    public const int TickMs = 5_000;
    /// <summary>
    /// With a 1 s slack, a 30 s idle poll is due after 29 s, so a tick that lands slightly early
    /// still polls.
    /// </summary>
    public const int SlackMs = 1_000;
    static int _now;

    public static int NextMs(bool inActiveHunt) => inActiveHunt ? InHuntMs : IdleMs;

    /// <summary>
    /// A default lastPollUtc means never polled, so the first poll is always due.
    /// </summary>
    public static bool Due(bool inActiveHunt, DateTime lastPollUtc, DateTime nowUtc)
        => lastPollUtc == default || (nowUtc - lastPollUtc).TotalMilliseconds >= NextMs(inActiveHunt) - SlackMs;

    public static void RequestNow() => Interlocked.Exchange(ref _now, 1);
    /// <summary>
    /// The exchange reads and clears the flag in one step, so one RequestNow yields exactly one
    /// early poll, even across threads.
    /// </summary>
    public static bool TakeNowRequest() => Interlocked.Exchange(ref _now, 0) == 1;
}
