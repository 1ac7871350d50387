namespace EucAppProject.Mobile.Services;

public partial class TrackRecorder
{
    private readonly ApiClient _api;
    private bool _isRecordingFallback;
    private Guid? _rideIdFallback;
    private bool _isBroadcastingFallback;

    public TrackRecorder(ApiClient api)
    {
        _api = api;
    }

    public bool IsRecording => _isRecordingFallback;
    public Guid? RideId => _rideIdFallback;
    public bool IsLocalOnly => false;
    public bool IsBroadcasting => _isBroadcastingFallback;

    public Task StartBroadcastAsync()
    {
        _isBroadcastingFallback = true;
        return Task.CompletedTask;
    }

    public Task StopBroadcastAsync()
    {
        _isBroadcastingFallback = false;
        return Task.CompletedTask;
    }

    public event EventHandler<EucAppProject.Shared.RidePointDto>? PointAccepted;
    public event EventHandler<EucAppProject.Shared.RidePointDto>? MarkerAttached;
    public event EventHandler<TrackStatusEventArgs>? StatusChanged;
    public event EventHandler? Stopped;
    public event EventHandler<bool>? GpsLostChanged;
    public event EventHandler<string>? Error;
    public event EventHandler<EucAppProject.Shared.RideLimitInfo>? LimitReached;

    public bool PlaceMarker(string kind) => false;
    public event EventHandler<SyncState>? SyncStateChanged;
    public event EventHandler<(double lat, double lon, bool fall, string kind, string hint)>? FixReceived;
    public event EventHandler? FallAlarmRaised;
    public event EventHandler? FallAlarmCleared;
    public event EventHandler? FallAlertSending;
    public void ResubscribeLocation() { }

    public async Task<bool> StartAsync(string? title = null, Guid? continueRideId = null, bool localOnly = false,
        double? anchorLat = null, double? anchorLon = null, float? anchorAccuracy = null)
    {
        // A second start while recording is a no-op that reports success, so callers can call it
        // again without creating a second track.
        if (IsRecording)
            return true;

        // Clearing the pause flag first means a new recording never inherits a pause left from the
        // previous one.
        RecordingSettings.Paused = false;
        const string ctx = "rec";
        bool fileLog = RecordingSettings.FileLog;
        DiagFileLog.Start(ctx, fileLog,
            $"старт записи: интервал GPS {RecordingSettings.GpsIntervalMs} мс, " +
            $"флаш {RecordingSettings.FlushSeconds} с/{RecordingSettings.FlushCount} тчк, " +
            $"карантин: цепь {RecordingSettings.ConfirmChainLength}, " +
            $"шаг {RecordingSettings.MinStepMeters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} м, " +
            $"скорость до {RecordingSettings.MaxSpeedKmh.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} км/ч, " +
            $"точность до {RecordingSettings.MaxAccuracyMeters.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} м; " +
            $"все-источники={(RecordingSettings.GpsAllSources ? "вкл" : "выкл")}, " +
            $"wakelock={(RecordingSettings.WakeLock ? "вкл" : "выкл")}, " +
            $"авто-перезапуск={(RecordingSettings.AutoRestartRecording ? "вкл" : "выкл")}");
        DiagLog.Write("REC", $"StartAsync: название {(string.IsNullOrWhiteSpace(title) ? "не задано" : "задано")} continueRide={continueRideId?.ToString() ?? "—"} localOnly={localOnly}");

        if (!await EnsureLocationPermissionAsync())
        {
            Error?.Invoke(this, L.T("track.nav.no_perm"));
            DiagLog.Write("REC", "СТОП: нет разрешения на геолокацию");
            DiagFileLog.Stop(ctx, "старт не удался: нет разрешения на геолокацию");
            return false;
        }

        Guid rideId;
        int seedSeq = 0;
        if (continueRideId is Guid cont)
        {
            rideId = cont;
            DiagLog.Write("REC", $"продолжаю трек {cont}: запрашиваю последний seq…", false);
            var lastPts = await _api.GetRidePointsAsync(cont, afterSeq: -1);
            // A null reply means the server was not reached, unlike an empty list; without the
            // last number, writing from 0 would collide with stored points, so the start is
            // refused.
            if (lastPts == null)
            {
                Error?.Invoke(this, L.T("trackrec.err.resume"));
                DiagLog.Write("REC", "СТОП: продолжение без ответа сервера — seq неизвестен, писать с 0 значило бы потерять точки");
                DiagFileLog.Stop(ctx, "старт не удался: продолжение без ответа сервера (seq неизвестен)");
                return false;
            }
            // The server list is ordered by Seq here, so its last element holds the highest
            // number; an empty list means no point reached the server.
            int? serverLast = lastPts.Count > 0 ? lastPts[^1].Seq : null;
            int? localLast = null;
            try
            {
                // The phone store is optional here: a missing service or a read failure leaves
                // localLast null, and the server number alone decides.
                if (IPlatformApplication.Current?.Services.GetService<LocalTrackStore>() is { } localOld)
                    localLast = await localOld.LastSeqAsync(cont);
            }
            catch (Exception exOld)
            {
                DiagLog.Write("REC", "продолжение: номер последней точки на телефоне не прочитан (" +
                                     exOld.GetType().Name + ")", false);
            }
            // The next number is one past whichever copy is further ahead, so points already kept
            // on the phone but not yet sent are never overwritten. Server 41 and phone 57 give 58;
            // neither known gives 0.
            seedSeq = TrackSafeRule.NextSeq(serverLast, localLast);
            DiagLog.Write("REC", $"продолжение: seedSeq={seedSeq} (сервер {serverLast?.ToString() ?? "—"}, телефон {localLast?.ToString() ?? "—"})", false);
        }
        else if (localOnly)
        {
            rideId = Guid.NewGuid();
            seedSeq = 0;
            DiagLog.Write("REC", $"режим ЛОКАЛЬНО: новый LocalId={rideId} (сервер не вызываем)");
        }
        else
        {
            DiagLog.Write("REC", "создаю трек на сервере (CreateRideExAsync)…");
            var result = await _api.CreateRideExAsync(title);
            // A limit outcome is reported through LimitReached rather than Error so the caller can
            // offer to move tracks off the server; Limit is expected to be set for this outcome.
            if (result.Outcome == ApiClient.CreateRideOutcome.LimitReached)
            {
                LimitReached?.Invoke(this, result.Limit!);
                DiagLog.Write("REC", "СТОП: лимит онлайн-треков (409) — нужен диалог выгрузки");
                DiagFileLog.Stop(ctx, "старт не удался: лимит онлайн-треков (409)");
                return false;
            }
            if (result.Outcome != ApiClient.CreateRideOutcome.Ok || result.Ride == null)
            {
                Error?.Invoke(this, L.T("trackrec.err.create"));
                DiagLog.Write("REC", "СТОП: сервер не создал трек — нет сети/сервер недоступен?");
                DiagFileLog.Stop(ctx, "старт не удался: сервер не создал трек (сеть/сервер?)");
                return false;
            }
            rideId = result.Ride.RideId;
            DiagLog.Write("REC", $"трек создан на сервере: rideId={rideId}");
        }

        _isRecordingFallback = true;
        _rideIdFallback = rideId;
        Error?.Invoke(this, L.T("trackrec.err.android"));
        return true;
    }

    public Task<bool> ResumeAsync(Guid rideId) => StartAsync(continueRideId: rideId);

    public async Task StopAsync(bool finishOnServer = true)
    {
        RecordingSettings.Paused = false;
        // The pause flag is cleared even when nothing is recording, so stopping always leaves the
        // settings unpaused.
        if (!IsRecording)
            return;
        _isRecordingFallback = false;
        // Pass finishOnServer false to stop without closing the ride on the server, for instance
        // to keep it open for a later resume.
        if (finishOnServer && _rideIdFallback is { } id)
            await _api.FinishRideAsync(id);
        Stopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only foreground location is required; the notification permission is asked for but its
    /// refusal or failure does not block recording. Any exception in the location check counts as
    /// refused.
    /// </summary>
    private static async Task<bool> EnsureLocationPermissionAsync()
    {
        try
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
                return false;
            try
            {
                var notif = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
                if (notif != PermissionStatus.Granted)
                    await Permissions.RequestAsync<Permissions.PostNotifications>();
            }
            catch
            {
                // разрешение уведомлений опционально
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public sealed class TrackStatusEventArgs : EventArgs
{
    public TrackStatusEventArgs(TrackState state, EucAppProject.Shared.RidePointDto center)
    {
        State = state;
        Center = center;
    }
    public TrackState State { get; }
    public EucAppProject.Shared.RidePointDto Center { get; }
}

public static class TrackSafeRule
{
    public const string ServerCopySuffix = " (версия из облака)";

    /// <summary>
    /// An appended point is stamped one second after the last stored point rather than at the
    /// current time, keeping times strictly increasing; with no last point the current time is
    /// used.
    /// </summary>
    public static DateTime AppendedPointTime(DateTime? lastTsUtc, DateTime nowUtc)
        => lastTsUtc is DateTime last ? last.AddSeconds(1) : nowUtc;

    /// <summary>
    /// Unspecified kinds are relabelled as UTC without shifting the clock; only Local values are
    /// converted.
    /// </summary>
    public static DateTime AsUtc(DateTime t)
        => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    public static int NextSeq(int? serverLast, int? localLast)
    {
        // Negative or missing numbers count as "nothing stored" and give 0. The sum is done in
        // long so int.MaxValue + 1 does not overflow; the result is then clamped to int.MaxValue.
        long serverNext = serverLast is >= 0 ? (long)serverLast.Value + 1 : 0;
        long localNext = localLast is >= 0 ? (long)localLast.Value + 1 : 0;
        long next = Math.Max(serverNext, localNext);
        return next > int.MaxValue ? int.MaxValue : (int)next;
    }

    public readonly record struct Pt(double Lat, double Lon, DateTime TsUtc, string? Marker);

    public static bool Same(IReadOnlyList<Pt>? local, IReadOnlyList<Pt> server)
        => local != null && server != null && local.Count == server.Count && Covers(local, server);

    /// <summary>
    /// The phone copy covers the server copy when the server points are a prefix of it: equal
    /// position within 1e-7 degrees, time within one second, and the same marker, with null treated
    /// as empty.
    /// </summary>
    public static bool Covers(IReadOnlyList<Pt>? local, IReadOnlyList<Pt> server)
    {
        if (local == null || server == null)
            return false;
        if (local.Count < server.Count)
            return false;
        for (int i = 0; i < server.Count; i++)
        {
            var a = local[i];
            var b = server[i];
            // Written as a negated less-than so a NaN coordinate counts as a mismatch.
            if (!(Math.Abs(a.Lat - b.Lat) < 1e-7) || !(Math.Abs(a.Lon - b.Lon) < 1e-7))
                return false;
            if (Math.Abs((a.TsUtc - b.TsUtc).TotalSeconds) >= 1)
                return false;
            if ((a.Marker ?? "") != (b.Marker ?? ""))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The server copy is worth keeping when it has points and either differs from the phone copy
    /// or the extra phone points may already have been sent. Without send flags of matching length
    /// that is assumed, so the answer is true.
    /// </summary>
    public static bool KeepServerCopy(IReadOnlyList<Pt>? local, IReadOnlyList<Pt> server,
                                      IReadOnlyList<bool>? localSent = null)
    {
        // An empty or null server track has nothing to keep.
        if (server is not { Count: > 0 })
            return false;
        if (!Covers(local, server))
            return true;
        if (local!.Count == server.Count)
            return false;
        if (localSent == null || localSent.Count != local.Count)
            return true;
        for (int i = server.Count; i < local.Count; i++)
            if (localSent[i])
                return true;
        return false;
    }
}
