namespace EucAppProject.Mobile.Services;

/// <summary>
/// Правило слушателя уведомлений: чистая развилка, что делать по текущему состоянию.
/// Вынесено отдельно, чтобы проверять правило без платформы.
/// </summary>
public static class ListenerRule
{
    /// <summary>Пауза, за которую система передаёт слушателю уже имеющиеся уведомления.</summary>
    public const int SettleMs = 2500;
    /// <summary>Сколько ждать повторной привязки при мимолётном обрыве.</summary>
    public const int RebindWaitMs = 5000;
    /// <summary>Сколько ждать после выключения и включения доступа.</summary>
    public const int ToggleWaitMs = 15000;
    /// <summary>Через сколько минут после неудачной попытки пробовать снова.</summary>
    public const int RetryAfterGiveUpMin = 10;
    /// <summary>Ниже этого уровня API слушателя уведомлений не цепляем.</summary>
    public const int MinApi = 24;

    /// <param name="watchEnabled">Слежение включено и не отпущено для выхода.</param>
    /// <param name="gaveUp">Прошлая попытка не удалась; minutesSinceGiveUp — сколько прошло с тех пор.</param>
    public static ListenerStep Decide(bool connected, bool watchEnabled, bool access, int api, bool gaveUp, double minutesSinceGiveUp)
    {
        // The API level is checked first; below 24 nothing else matters.
        if (api < MinApi) return ListenerStep.Nothing;
        // A connected listener is kept only while watching is wanted; otherwise it is released,
        // even without access.
        if (connected) return watchEnabled ? ListenerStep.Nothing : ListenerStep.Release;
        if (!watchEnabled || !access) return ListenerStep.Nothing;
        // After a failure, retries are held back for 10 minutes; at 10.0 minutes an attempt is
        // allowed again.
        if (gaveUp && minutesSinceGiveUp < RetryAfterGiveUpMin)
            return ListenerStep.WaitAfterGiveUp;
        return ListenerStep.Attempt;
    }

    /// <summary>Продолжать попытки привязки: только при включённом слежении и выданном доступе.</summary>
    public static bool KeepTrying(bool watchEnabled, bool access) => watchEnabled && access;

    /// <summary>Привязывать ли слушателя заново при обрыве: только при достаточном API и включённом слежении,
    /// и если он не отпущен для выхода либо окно ещё живо.</summary>
    public static bool RebindOnDisconnect(bool watchEnabled, bool releasedForExit, bool windowAlive, int api) =>
        api >= MinApi && watchEnabled && (!releasedForExit || windowAlive);

    /// <summary>Сбрасывать ли состояние на обрыве: если оборвался текущий слушатель или текущего нет вовсе.</summary>
    public static bool DisconnectClearsState(bool isCurrent, bool hasCurrent) => isCurrent || !hasCurrent;

    // ---------------- прошивки Xiaomi ----------------

    /// <summary>Устройства семейства Xiaomi (Xiaomi, Redmi, POCO), где система может обрывать доступ слушателя.</summary>
    public static bool IsXiaomiFamily(string? manufacturer)
    {
        // Substring match on the lowercased name, so values such as "Xiaomi Inc." or "POCO" also
        // count; null is treated as empty.
        var m = (manufacturer ?? "").Trim().ToLowerInvariant();
        return m.Contains("xiaomi") || m.Contains("redmi") || m.Contains("poco");
    }
}
