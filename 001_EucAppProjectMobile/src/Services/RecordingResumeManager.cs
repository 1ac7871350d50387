using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Что делать со старой поездкой при запуске приложения (возврат из фона / свежий старт).
/// Решение выходит одно — приложение потом применяет.
/// </summary>
public enum ResumeAction
{
    Nothing,           // ничего не делать (нет незавершённой поездки, пауза или нет сети)
    ResumeSilently,   // продолжить автоматически (свежая, автопродолжение разрешено)
    AskUser,          // спросить "Возобновить / Начать заново"
    Recording,        // сервис уже пишет
}

/// <param name="Action">Что сделать.</param>
/// <param name="UnfinishedRide">Поездка для продолжения; null, если продолжать нечего.</param>
public sealed record ResumeDecision(ResumeAction Action, RideSummaryDto? UnfinishedRide);

/// <summary>
/// Агрегирует данные о состоянии записи (сервис записи + сервер) и выдаёт
/// решение, что приложение должно сделать. UI/диалоги остаются в приложении — этот класс работает
/// только с решениями.
/// </summary>
public sealed class RecordingResumeManager
{
    private readonly ApiClient _api;
    private readonly Func<bool> _isServiceAlive;
    private readonly Action _clearGhost;

    /// <param name="api">Клиент API (GET /api/rides).</param>
    /// <param name="isServiceAlive">Работает ли сейчас сервис записи.</param>
    /// <param name="clearGhost">Действие «сбросить призрачное состояние UI» (если UI считал, что пишет).</param>
    public RecordingResumeManager(
        ApiClient api,
        Func<bool> isServiceAlive,
        Action clearGhost)
    {
        _api = api;
        _isServiceAlive = isServiceAlive;
        _clearGhost = clearGhost;
    }

    /// <summary>Собрать картину и вернуть решение.</summary>
    /// <param name="currentlyRecordingInUi">Считает ли сейчас UI, что идёт запись.</param>
    public async Task<ResumeDecision> EvaluateAsync(bool currentlyRecordingInUi)
    {
        // Checked before anything else, so a paused ride is never resumed or asked about, even
        // while the service runs.
        if (RecordingSettings.Paused)
            return new ResumeDecision(ResumeAction.Nothing, null);   // запись на паузе — не трогаем

        var serviceAlive = false;
        try { serviceAlive = _isServiceAlive(); } catch { }

        // A live service means the ride is still recording; the server is not queried.
        if (serviceAlive)
            return new ResumeDecision(ResumeAction.Recording, null);

        // Сервис не работает, а UI считает, что пишет — призрачное состояние: очистить.
        if (currentlyRecordingInUi)
        {
            // Ghost clearing is done before the network call, so it happens even when the rides
            // request fails.
            try { _clearGhost(); } catch { }
        }

        List<RideSummaryDto> rides;
        try { rides = await _api.GetRidesAsync(); }
        catch { return new ResumeDecision(ResumeAction.Nothing, null); }   // нет сети — ничего не делаем

        if (rides is null || rides.Count == 0)
            return new ResumeDecision(ResumeAction.Nothing, null);

        // Незавершённая = !IsFinished. Берём самую свежую по LastPointAt (или StartedAt).
        var unfinished = rides
            .Where(r => !r.IsFinished)
            .OrderByDescending(r => r.LastPointAt ?? r.StartedAt)
            .FirstOrDefault();

        if (unfinished is null)
            return new ResumeDecision(ResumeAction.Nothing, null);

        var fresh = IsFresh(unfinished);
        var auto  = RecordingSettings.AutoResume;

        // Свежую поездку при включённом автопродолжении продолжаем молча, иначе спрашиваем.
        if (fresh && auto)
            return new ResumeDecision(ResumeAction.ResumeSilently, unfinished);
        return new ResumeDecision(ResumeAction.AskUser, unfinished);
    }

    /// <summary>
    /// Свежая ли поездка — по LastPointAt и допуску из настроек.
    /// </summary>
    /// <param name="ride">Поездка для проверки.</param>
    private static bool IsFresh(RideSummaryDto ride)
    {
        if (ride.LastPointAt is not { } last)
            return false;

        // LastPointAt is taken as UTC without conversion; if it arrives as local time, the age is
        // off by the zone offset.
        var age = (DateTime.UtcNow - DateTime.SpecifyKind(last, DateTimeKind.Utc)).TotalMinutes;
        if (age < 0)
            return true;   // время последней точки в будущем — считаем свежей
        // Boundary is inclusive: exactly the tolerance still counts as fresh.
        return age <= RecordingSettings.AutoResumeFreshnessMinutes;
    }
}
