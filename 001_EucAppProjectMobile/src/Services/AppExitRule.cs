using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Фоновые режимы приложения в одной записи: захват, запись, трансляция, навигация,
/// колесо, сообщения, уведомления, «Ехать к …».
/// </summary>
public sealed record BackgroundModes(
    bool Capture, bool Recording, bool Broadcast, bool Navigation, bool Wheel,
    bool MessageVoice, bool NotifyWait, bool NotifyWatch, bool Follow = false)
{
    /// <summary>Ничего не пашет.</summary>
    public static readonly BackgroundModes None = new(false, false, false, false, false, false, false, false, false);

    public bool Any => Capture || Recording || Broadcast || Navigation || Wheel || MessageVoice || NotifyWait || NotifyWatch || Follow;

    /// <summary>Названия того, что пашет — для сообщения в журнал.</summary>
    public List<string> Names()
    {
        var s = new List<string>();
        if (Capture) s.Add("захват");
        if (Recording) s.Add("запись трека");
        if (Broadcast) s.Add("трансляция");
        if (Navigation) s.Add("навигация");
        if (Wheel) s.Add("колесо");
        if (MessageVoice) s.Add("озвучка сообщений");
        if (NotifyWait) s.Add("ожидание уведомлений");
        if (NotifyWatch) s.Add("сторожок уведомлений");
        if (Follow) s.Add("«Ехать к …»");
        return s;
    }
}

/// <summary>
/// Правило завершения процесса при закрытии главного окна на телефоне.
/// На Android 12+ закрытие окна человеком завершает процесс, если фоновых режимов нет;
/// на Android 11 и старше процесс не трогается.
/// </summary>
public static class AppExitRule
{
    public const int MinApi = 31;            // Android 12
    public const int RecheckSec = 30;
    /// <summary>Сколько подряд тихих проверок нужно, чтобы режимы сочли завершёнными.</summary>
    public const int QuietChecks = 2;
    public const int KillDelayMs = 2000;
    public const int WorkPollMs = 2000;
    /// <summary>Предел ожидания работы, с которой вошли в фон, какой ни есть (секунд).</summary>
    public const int WorkWaitMaxSec = 90;

    public readonly record struct Decision(bool KillProcess, string Why, bool WatchModes = false);

    /// <summary>
    /// Решение при уничтожении главного окна: завершать ли процесс и следить ли
    /// за окончанием фоновых режимов.
    /// </summary>
    public static Decision OnMainWindowDestroyed(bool isFinishing, bool isChangingConfigurations, BackgroundModes modes, int api)
    {
        // Order matters: a system-driven destroy or a configuration change must be ruled out
        // before modes or API are looked at, so a recreated window never ends the process.
        if (!isFinishing) return new(false, "окно уничтожено не человеком (Android пересоздаёт или выгружает) — процесс не трогаю");
        if (isChangingConfigurations) return new(false, "смена настроек экрана — не закрытие");
        // Below API 31 a back press and a swipe from recents both finish the window, so the
        // process is left alone even with no modes running.
        if (api < MinApi) return new(false, "Android 11 или старее: «Назад» тоже закрывает окно, от смахивания не отличить — процесс не трогаю");
        // WatchModes tells the caller to keep checking until the modes end; the process stays
        // alive meanwhile.
        if (modes.Any) return new(false, "приложение закрыто, но работает: " + string.Join(", ", modes.Names()) + " — процесс остаётся до конца режимов", WatchModes: true);
        return new(true, "приложение закрыто, фоновых режимов нет — процесс завершаю");
    }

    /// <summary>Можно ли завершить процесс: окно закрыто и фоновых режимов нет.</summary>
    public static bool CanExit(bool windowAlive, BackgroundModes modes) => !windowAlive && !modes.Any;

    /// <summary>Из режимов остался только сторожок уведомлений.</summary>
    public static bool OnlyWatch(BackgroundModes m) => m.NotifyWatch && !(m with { NotifyWatch = false }).Any;

    /// <summary>Тик проверки закрывания: режимы сочтены завершёнными после этого числа тихих проверок подряд.</summary>
    public static bool ModesDone(int quietChecksInARow) => quietChecksInARow >= QuietChecks;

    public enum FinalStep { Cancel, WaitWork, Exit }

    /// <summary>
    /// Шаг перед завершением процесса: отмена, если окно живо или режимы работают;
    /// ожидание идущей работы, но не дольше предела; иначе завершение.
    /// </summary>
    public static FinalStep Final(bool windowAlive, BackgroundModes modes, bool workInFlight, double waitedSec)
    {
        // Rechecked at the last moment: a reopened window or a restarted mode cancels the exit.
        if (!CanExit(windowAlive, modes)) return FinalStep.Cancel;
        // Work in flight delays the exit for at most WorkWaitMaxSec; at 90 s or more the process
        // ends even if it is unfinished.
        if (workInFlight && waitedSec < WorkWaitMaxSec) return FinalStep.WaitWork;
        return FinalStep.Exit;
    }
}
