using EucAppProject.Shared;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Досылатель ХВОСТА прошлых треков на сервер.
///
/// Точки, которые не дошли до сервера, остаются в SQLite как «НЕ отправлено»; этот класс их досылает.
///
/// Выбирает ВСЕ треки с недосланными точками и досылает их подряд. Каждый трек досылается порциями
/// по 200 точек, подряд, пока недосланные точки не кончатся.
///
/// Треки, которые сервер раз за разом не принимает, со временем пропускаются: счётчик отказов и
/// момент первого отказа хранятся в параметрах приложения.
/// </summary>
public sealed class CatchUpUploader
{
    private readonly LocalTrackStore _store;
    private readonly ApiClient _api;

    public CatchUpUploader(LocalTrackStore store, ApiClient api)
    {
        _store = store;
        _api = api;
    }

    private const string GenKey = "catchup_nf_gen";

    /// <summary>Сообщение о ходе досылки; null — досылка закончилась.</summary>
    public static event Action<string?>? Activity;

    /// <summary>Прервать досылку, если она сейчас идёт.</summary>
    public static void Cancel() => _cts?.Cancel();

    static CancellationTokenSource? _cts;

    /// <summary>Последнее сообщение о ходе досылки или null, если досылка не идёт.</summary>
    public static string? Current { get; private set; }

    private static void Report(string? text)
    {
        Current = text;
        // An exception from a subscriber is swallowed so a UI handler can never abort the upload.
        try { Activity?.Invoke(text); }
        catch { }
    }

    /// <summary>Поколение флажков отказа: ключи флажков включают его, поэтому смена поколения
    /// сбрасывает все флажки сразу.</summary>
    private static int Generation()
    {
        try { return Preferences.Get(GenKey, 0); }
        catch { return 0; }
    }

    /// <summary>Сбросить все флажки отказа: начать новое поколение ключей.</summary>
    public static void ForgetNotFound()
    {
        try { Preferences.Set(GenKey, Generation() + 1); }
        catch { }
    }

    /// <summary>Ключ флажка отказа трека в текущем поколении.</summary>
    private static string NotFoundKey(Guid rideId) => CatchUpRule.Key(Generation(), rideId);

    /// <summary>Сколько раз подряд сервер не принял точки этого трека.</summary>
    private static int NotFoundCount(Guid rideId)
    {
        try { return Preferences.Get(NotFoundKey(rideId), 0); }
        catch { return 0; }
    }

	    /// <summary>Момент первого из подряд отказов.</summary>
    private static DateTime NotFoundSince(Guid rideId)
    {
        try
        {
            var t = Preferences.Get(NotFoundKey(rideId) + "_t", 0L);
            // Zero or negative ticks means no first refusal was stored, and this returns
            // default(DateTime).
            return t <= 0 ? default : new DateTime(t, DateTimeKind.Utc);
        }
        catch { return default; }
    }

	    private static bool GaveUp(Guid rideId) => CatchUpRule.GiveUp(NotFoundCount(rideId), NotFoundSince(rideId), DateTime.UtcNow);

	    private static void SetNotFoundCount(Guid rideId, int n)
    {
        try
        {
            // The first-refusal moment is worked out before anything is written. A count of 0
            // removes both keys instead of storing zeros.
            var since = CatchUpRule.NextFirst(n, NotFoundSince(rideId), DateTime.UtcNow);
            if (n > 0)
            {
                Preferences.Set(NotFoundKey(rideId), n);
                Preferences.Set(NotFoundKey(rideId) + "_t", since.Ticks);
            }
            else
            {
                Preferences.Remove(NotFoundKey(rideId));
                Preferences.Remove(NotFoundKey(rideId) + "_t");
            }
        }
        catch { }
    }

    public async Task<int> RunAsync()
    {
        int totalSent = 0;
        var cts = new CancellationTokenSource();
        // The run's source is published in the static field so that the static Cancel() reaches
        // whichever run is in progress.
        _cts = cts;
        try
        {
	            var rideIds = await _store.GetRideIdsWithUnsentAsync();
		            DiagLog.Write("CATCHUP", $"старт: треков с неотправленными точками = {rideIds.Count}");
            int trackNo = 0;
            foreach (var idStr in rideIds)
            {
                trackNo++;
                // Cancellation is checked between tracks here. A track already in progress stops
                // on its own token between batches.
                if (cts.IsCancellationRequested)
                {
                    DiagLog.Write("CATCHUP", $"прервано пользователем, дослано {totalSent}", screen: false);
                    break;
                }
                // Ids that do not parse as a Guid are skipped silently. Tracks already given up on
                // are skipped, and their points stay unsent in the store.
                if (Guid.TryParse(idStr, out var rideId) && !GaveUp(rideId))
                    totalSent += await UploadRideTailAsync(rideId, trackNo, rideIds.Count, cts.Token);
            }
            if (totalSent > 0 && !cts.IsCancellationRequested)
            {
		                DiagLog.Write("CATCHUP", $"готово: дослано всего {totalSent} точек");
            }
        }
        catch (Exception ex)
        {
            DiagLog.Write("CATCHUP", "ОШИБКА: " + ex.Message, screen: false);
        }
        finally
        {
            // This is in finally so listeners always get the closing null, even after an exception
            // or a cancel.
            Report(null);
            // Clear the field only if it still holds this run's source, so a newer run that has
            // already replaced it stays cancellable.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            cts.Dispose();
        }
        return totalSent;
    }

    /// <summary>
    /// Досылает один трек порциями по 200 точек подряд, пока недосланные точки не кончатся
    /// (это ОДИН трек; RunAsync досылает все по очереди).
    /// Останавливается на первой же неудаче и по отмене — та же порция уйдёт
    /// ещё раз при следующем заходе.
    /// </summary>
    private async Task<int> UploadRideTailAsync(Guid rideId, int rideNo, int rideCount, CancellationToken ct)
    {
        int sent = 0;
        // Предохранитель от бесконечного цикла.
        const int MaxPasses = 1000;
        int guard = 0;
        // 1000 passes of 200 points caps one track at 200,000 points per run.
        while (guard < MaxPasses)
        {
            if (ct.IsCancellationRequested)
                break;
            var pts = await _store.GetUnsentPointsAsync(rideId, 200);
            if (pts.Count == 0) break;
	            Report(rideCount > 1 ? $"дозаливаю точки на сервер: трек {rideNo} из {rideCount}, отправлено {sent}" : $"дозаливаю точки на сервер: отправлено {sent}");
            var dtos = pts.Select(p => new RidePointDto(p.Seq, p.Lat, p.Lon, p.SpeedKmh, p.AccuracyM, p.TsUtc, p.GapReason, p.Marker, p.Confidence)).ToList();
            var (resp, reason) = await _api.AppendPointsWithReasonAsync(rideId, dtos);
            if (resp is null)
            {
		                DiagLog.Write("CATCHUP", $"трек {rideId}: не принято ({reason ?? "?"}), дослано {sent}, остановка", screen: false);
                // The loop breaks right after the first refusal, so the count grows by at most one
                // per run for each track.
                var nextCount = CatchUpRule.NextCount(NotFoundCount(rideId), reason ?? "?");
                SetNotFoundCount(rideId, nextCount);
                if (!GaveUp(rideId)) break;   // ещё не сдались — попробуем при следующем заходе (точки остались на телефоне)
		                DiagLog.Write("CATCHUP", $"трек {rideId}: сервер его не знает (HTTP 404, {nextCount} запуска подряд, больше суток) — больше не досылаю, точки остаются на телефоне", screen: false);
                break;
            }
            // The counter is rewritten only when it is nonzero, so a normal accepted batch costs
            // no preference writes.
            if (NotFoundCount(rideId) > 0) SetNotFoundCount(rideId, 0);   // принято — счётчик отказов сбросить
            // Points are marked sent only after the server accepted them. If marking throws, the
            // same batch goes out again on the next run.
            await _store.MarkSentAsync(rideId, pts.Select(p => p.Seq).ToList());
            sent += pts.Count;
            // A batch shorter than 200 means nothing unsent is left, which saves one more query.
            // For example, 450 points go as 200, 200 and 50 in three passes.
            if (pts.Count < 200) break;
            guard++;
        }
        if (sent > 0)
        {
	            DiagLog.Write("CATCHUP", $"трек {rideId}: дослано {sent} точек", screen: false);
        }
        return sent;
    }
}
