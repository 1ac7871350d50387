/*
 * Records a GPS ride. Location fixes pass through a quarantine filter, and confirmed points are
 * written to the phone's store. Unless the ride is local-only, they are also batched and sent to
 * the server, either when the batch grows large enough or on a timer. The same location
 * subscription feeds the live broadcast, so listening stops only when neither recording nor
 * broadcasting needs it. _lock guards the batch, the last point and the filter, while _io lets
 * store writes, sends and marker saves run one at a time. StartAsync sets the ride id, the seq
 * seed and the store before any fix is recorded, and StopAsync flushes the remainder before the
 * ride is closed on the server.
 */
namespace EucAppProject.Mobile.Services;

public partial class TrackRecorder
{
    private readonly ApiClient _api;
    private bool _isRecording;
    private Guid? _rideId;
    private bool _isBroadcasting;
    /// <summary>
    /// When true, nothing goes to the server: points are stored by local id and never enter the
    /// batch.
    /// </summary>
    private bool _localOnly;
    private readonly LiveBroadcastService _live;
    private readonly object _lock = new();
    // Store writes, sends and markers go through this gate one at a time, in the order they came.
    private readonly SemaphoreSlim _io = new(1, 1);
    private LocalTrackStore? _store;
    private FilterSettings _filterSettings = new();
    private TrackQuarantineFilter _filter = new();
    /// <summary>
    /// Confirmed points the server has not yet acknowledged, in seq order. Points are only appended
    /// at the end, and a successful send removes them from the front.
    /// </summary>
    private readonly List<EucAppProject.Shared.RidePointDto> _pending = [];
    /// <summary>
    /// Target of PlaceMarker; StoreAsync moves it to the newest confirmed point.
    /// </summary>
    private EucAppProject.Shared.RidePointDto? _lastPoint;
    /// <summary>
    /// Size of the last batch that was sent successfully, reported in SyncState.
    /// </summary>
    private int _lastSent;
    private CancellationTokenSource? _flushCts;
    private GpsSignalWatch? _gpsWatch;
    private bool _listening;

    public TrackRecorder(ApiClient api)
    {
        _api = api;
        // The live service gets StopBroadcastAsync as its stop callback, so ending the broadcast
        // from there also releases the shared location listening.
        _live = new LiveBroadcastService(api, StopBroadcastAsync);
    }

    public bool IsRecording => _isRecording;
    public Guid? RideId => _rideId;
    public bool IsLocalOnly => _localOnly;
    public bool IsBroadcasting => _isBroadcasting;

    public async Task StartBroadcastAsync()
    {
        if (_isBroadcasting) return;
        // The flag is set before listening starts, so OnLocationChanged forwards the first fixes
        // to the live service.
        _isBroadcasting = true;
        await _live.StartAsync();
        await StartListeningAsync();
    }

    public async Task StopBroadcastAsync()
    {
        if (!_isBroadcasting) return;
        // The flag is cleared first, so StopListeningIfIdle stops GPS only when no recording still
        // needs it.
        _isBroadcasting = false;
        StopListeningIfIdle();
        await _live.StopAsync();
    }

    public event EventHandler<EucAppProject.Shared.RidePointDto>? PointAccepted;
    public event EventHandler<EucAppProject.Shared.RidePointDto>? MarkerAttached;
    public event EventHandler<TrackStatusEventArgs>? StatusChanged;
    public event EventHandler? Stopped;
    public event EventHandler<bool>? GpsLostChanged;
    public event EventHandler<string>? Error;
    public event EventHandler<EucAppProject.Shared.RideLimitInfo>? LimitReached;

    /// <summary>
    /// The marker goes on the last recorded point: still waiting in the batch, it is sent with the
    /// point; already sent, it is set on the server's point. False when no point is recorded yet.
    /// </summary>
    public bool PlaceMarker(string kind)
    {
        EucAppProject.Shared.RidePointDto p;
        lock (_lock)
        {
            if (!IsRecording || _lastPoint is null) return false;
            // A record copy with the marker replaces _lastPoint, so a second marker on the same
            // point overwrites the first one's kind.
            p = _lastPoint = _lastPoint with { Marker = kind };
        }
        DiagLog.Write("MARK", $"маркер {kind} на точку #{p.Seq}");
        MarkerAttached?.Invoke(this, p);
        // Not awaited: the save queues on _io behind any store write or send already waiting.
        _ = SaveMarkerAsync(p);
        return true;
    }
    public event EventHandler<SyncState>? SyncStateChanged;
    public event EventHandler<(double lat, double lon, bool fall, string kind, string hint)>? FixReceived;
    public event EventHandler? FallAlarmRaised;
    public event EventHandler? FallAlarmCleared;
    public event EventHandler? FallAlertSending;

    /// <summary>Listening again with the current GPS interval, e.g. after the settings changed.</summary>
    public void ResubscribeLocation() => _ = Task.Run(async () =>
    {
        if (!_listening) return;
        StopListening();
        await StartListeningAsync();
    });

    public async Task<bool> StartAsync(string? title = null, Guid? continueRideId = null, bool localOnly = false,
        double? anchorLat = null, double? anchorLon = null, float? anchorAccuracy = null)
    {
        // A second start during a recording reports success and leaves the running ride untouched.
        if (IsRecording)
            return true;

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

        // Fails before any ride is created on the server, so a denied permission leaves no empty
        // ride behind.
        if (!await EnsureLocationPermissionAsync())
        {
            Error?.Invoke(this, L.T("track.nav.no_perm"));
            DiagLog.Write("REC", "СТОП: нет разрешения на геолокацию");
            DiagFileLog.Stop(ctx, "старт не удался: нет разрешения на геолокацию");
            return false;
        }

        Guid rideId;
        int seedSeq = 0;
        EucAppProject.Shared.RidePointDto? serverLastPt = null;
        // The ride id has three sources: a continued ride keeps its id, a local-only ride gets a
        // fresh Guid, and otherwise the server creates the ride.
        if (continueRideId is Guid cont)
        {
            rideId = cont;
            DiagLog.Write("REC", $"продолжаю трек {cont}: запрашиваю последний seq…", false);
            var lastPts = await _api.GetRidePointsAsync(cont, afterSeq: -1);
            // A null reply stops the start, because without the server's last seq, numbering from
            // 0 would reuse seqs it already holds.
            if (lastPts == null)
            {
                Error?.Invoke(this, L.T("trackrec.err.resume"));
                DiagLog.Write("REC", "СТОП: продолжение без ответа сервера — seq неизвестен, писать с 0 значило бы потерять точки");
                DiagFileLog.Stop(ctx, "старт не удался: продолжение без ответа сервера (seq неизвестен)");
                return false;
            }
            int? serverLast = lastPts.Count > 0 ? lastPts[^1].Seq : null;
            serverLastPt = lastPts.LastOrDefault();
            int? localLast = null;
            try
            {
                if (IPlatformApplication.Current?.Services.GetService<LocalTrackStore>() is { } localOld)
                    localLast = await localOld.LastSeqAsync(cont);
            }
            catch (Exception exOld)
            {
                DiagLog.Write("REC", "продолжение: номер последней точки на телефоне не прочитан (" +
                                     exOld.GetType().Name + ")", false);
            }
            // Takes the higher of the two next seqs. Example: server last 41 and phone last 45
            // give seed 46; no points anywhere gives 0.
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
            // A full ride quota raises LimitReached instead of Error, so the caller can offer to
            // free space.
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

        // The filter goes on from the last stored point of a continued ride, under the next seq.
        _store = IPlatformApplication.Current?.Services.GetService<LocalTrackStore>() ?? new LocalTrackStore();
        _filterSettings = RecordingSettings.BuildFilterSettings();
        _filter = new TrackQuarantineFilter(_filterSettings, seedSeq);
        // For a continued ride, the filter starts from its last stored point, so the first new fix
        // is judged against where the ride ended.
        if (continueRideId is Guid again && await LastStoredPointAsync(again, serverLastPt) is { } anchor)
            _filter.Seed(anchor, seedSeq);
        // Local-only rides are keyed in the store by their local id, server rides by the server
        // id.
        if (localOnly) await _store.EnsureLocalRideByLocalIdAsync(rideId, title ?? "", DateTime.UtcNow);
        else await _store.EnsureRideAsync(rideId, title ?? "", DateTime.UtcNow);
        // _lastPoint starts at the filter's last confirmed point, so a continued ride can take a
        // marker before any new fix arrives.
        lock (_lock) { _pending.Clear(); _lastPoint = _filter.LastConfirmed; _lastSent = 0; }
        _localOnly = localOnly;
        _rideId = rideId;
        // Set before listening starts so the first fixes are recorded; cleared again if listening
        // fails.
        _isRecording = true;
        if (!await StartListeningAsync())
        {
            _isRecording = false;
            Error?.Invoke(this, L.T("trackrec.err.android"));
            DiagFileLog.Stop(ctx, "старт не удался: геолокация не слушается");
            return false;
        }
        StartFallWatch();
        _gpsWatch = new GpsSignalWatch("REC", RecordingSettings.GpsAlarmSilenceSec, RecordingSettings.GpsAlarmAccuracyM,
            (t, v) => { if (RecordingSettings.GpsAlarm) VoiceOut.Speak("REC", t, v); },
            lost => GpsLostChanged?.Invoke(this, lost));
        _gpsWatch.Start();
        // A fresh token per start; StopAsync cancels it to end the timed flush loop.
        _flushCts = new CancellationTokenSource();
        _ = FlushLoopAsync(_flushCts.Token);
        DiagLog.Write("REC", $"запись идёт: rideId={rideId}, следующий seq {seedSeq}");
        return true;
    }

    public Task<bool> ResumeAsync(Guid rideId) => StartAsync(continueRideId: rideId);

    public async Task StopAsync(bool finishOnServer = true)
    {
        RecordingSettings.Paused = false;
        if (!IsRecording)
            return;
        // Cleared first so later fixes are dropped and StopListeningIfIdle may stop GPS.
        _isRecording = false;
        _flushCts?.Cancel();
        _gpsWatch?.Stop();
        StopFallWatch();
        StopListeningIfIdle();
        // What is left in the batch goes out before the ride is closed.
        await FlushAsync();
        // Local-only rides, or a call with finishOnServer false, leave the server ride unfinished.
        if (finishOnServer && !_localOnly && _rideId is { } id)
            await _api.FinishRideAsync(id);
        DiagLog.Write("REC", $"запись остановлена: rideId={_rideId}");
        DiagFileLog.Stop("rec", "запись остановлена");
        Stopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The last point of a continued ride: the phone's copy when it is ahead, else the server's.</summary>
    private async Task<EucAppProject.Shared.RidePointDto?> LastStoredPointAsync(Guid rideId, EucAppProject.Shared.RidePointDto? server)
    {
        try
        {
            // The phone's copy wins only when its seq is higher; a missing server point counts as
            // -1. Example: server 41 and phone 45 give the phone's point 45. Store errors fall
            // back to the server point.
            if ((await _store!.GetAllPointsAsync(rideId)).LastOrDefault() is { } p && p.Seq > (server?.Seq ?? -1))
                return new(p.Seq, p.Lat, p.Lon, p.SpeedKmh, p.AccuracyM, p.TsUtc, p.GapReason, p.Marker, p.Confidence);
        }
        catch { }
        return server;
    }

    private async Task<bool> StartListeningAsync()
    {
        // Recording and broadcasting share one subscription; a second caller finds it already
        // running.
        if (_listening) return true;
        try
        {
            // The handler is attached before listening starts so no early fix is missed; if
            // starting fails or throws, it is detached again below.
            Geolocation.LocationChanged += OnLocationChanged;
            _listening = await Geolocation.StartListeningForegroundAsync(new GeolocationListeningRequest(
                GeolocationAccuracy.Best, TimeSpan.FromMilliseconds(RecordingSettings.GpsIntervalMs)));
        }
        catch (Exception ex)
        {
            DiagLog.Write("GPS", "геолокация не слушается: " + ex.GetType().Name);
        }
        if (!_listening) Geolocation.LocationChanged -= OnLocationChanged;
        return _listening;
    }

    /// <summary>Listening ends when neither recording nor broadcasting needs it.</summary>
    private void StopListeningIfIdle()
    {
        if (!IsRecording && !IsBroadcasting) StopListening();
    }

    private void StopListening()
    {
        if (!_listening) return;
        _listening = false;
        Geolocation.LocationChanged -= OnLocationChanged;
        // Errors from stopping are ignored; the flag and handler are already cleared.
        try { Geolocation.StopListeningForeground(); } catch { }
    }

    private void OnLocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        if (e.Location is not { } loc) return;
        // The broadcast gets every fix, even when nothing is being recorded.
        if (IsBroadcasting) _live.OnFix(loc);
        if (!IsRecording) return;
        OnFallFix(loc);
        // Converts m/s to km/h, e.g. 5 m/s gives 18 km/h; a missing or negative speed becomes
        // null.
        float? kmh = loc.Speed is double sp && sp >= 0 ? (float)(sp * 3.6) : null;
        _gpsWatch?.OnFix(loc.Accuracy, kmh);
        var fix = new RawFix(loc.Latitude, loc.Longitude, (float?)loc.Accuracy, kmh, loc.Timestamp.UtcDateTime);
        IReadOnlyList<EucAppProject.Shared.RidePointDto> points;
        FixVerdict verdict;
        double value;
        TrackState state;
        // Settings refresh, filtering and reading the verdict happen under one lock, so the
        // verdict belongs to this fix.
        lock (_lock)
        {
            // Settings changed during the recording apply from the next fix.
            RecordingSettings.RefreshInto(_filterSettings);
            points = _filter.Accept(fix);
            (verdict, value, state) = (_filter.LastVerdict, _filter.LastVerdictValue, _filter.State);
        }
        if (verdict != FixVerdict.Accepted) DiagLog.Write("FIX", $"фикс не принят: {verdict} ({value:0.#})");
        // fall: the fix fell out of the track (not accepted); kind: the filter's verdict; hint: its value.
        FixReceived?.Invoke(this, (loc.Latitude, loc.Longitude, verdict != FixVerdict.Accepted, verdict.ToString(),
            verdict == FixVerdict.Accepted ? "" : value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
        // During quarantine, or before any point is confirmed, the status centres on the raw fix,
        // given seq -1.
        StatusChanged?.Invoke(this, new TrackStatusEventArgs(state, state == TrackState.Quarantine || _filter.LastConfirmed is null
            ? new EucAppProject.Shared.RidePointDto(-1, fix.Lat, fix.Lon, fix.SpeedKmh, fix.Accuracy, fix.Ts)
            : _filter.LastConfirmed));
        // Not awaited: StoreAsync queues on _io, so batches are written in arrival order.
        if (points.Count > 0) _ = StoreAsync(points);
    }

    /// <summary>Confirmed points: kept on the phone, raised, and batched for the server.</summary>
    private async Task StoreAsync(IReadOnlyList<EucAppProject.Shared.RidePointDto> points)
    {
        bool flush;
        await _io.WaitAsync();
        try
        {
            var rows = points.Select(p => new LocalPoint { Seq = p.Seq, Lat = p.Lat, Lon = p.Lon, TsUtc = p.Ts,
                SpeedKmh = p.Speed, AccuracyM = p.Accuracy, Confidence = p.Confidence }).ToList();
            if (_localOnly) await _store!.AddPointsByLocalIdAsync(_rideId!.Value, rows);
            else await _store!.AddPointsAsync(_rideId!.Value, rows);
            lock (_lock)
            {
                // Only server rides are batched; _lastPoint follows the newest point so markers
                // land on it.
                if (!_localOnly) _pending.AddRange(points);
                _lastPoint = points[^1];
            }
        }
        catch (Exception ex)
        {
            DiagLog.Write("DB", "точки не сохранены: " + ex.GetType().Name);
        }
        finally { _io.Release(); }
        foreach (var p in points) PointAccepted?.Invoke(this, p);
        if (_localOnly) return;
        // Example: with FlushCount 20, the twentieth pending point triggers a send without waiting
        // for the timer.
        lock (_lock) flush = _pending.Count >= RecordingSettings.FlushCount;
        RaiseSync(SyncPhase.Idle);
        // Called after _io is released, because FlushAsync takes the same non-reentrant gate.
        if (flush) await FlushAsync();
    }

    private async Task FlushLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The interval is reread on each round, so a changed FlushSeconds applies to the
                // next wait; cancellation ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(RecordingSettings.FlushSeconds), ct);
                await FlushAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Sends the batch to rides/{id}/points; sent points are marked so in the store.</summary>
    private async Task FlushAsync()
    {
        if (_localOnly || _rideId is not Guid id) return;
        await _io.WaitAsync();
        try
        {
            List<EucAppProject.Shared.RidePointDto> batch;
            // Takes a snapshot under _lock; the send itself runs outside it.
            lock (_lock) batch = _pending.ToList();
            if (batch.Count == 0) return;
            RaiseSync(SyncPhase.Sending);
            var (resp, why) = await _api.AppendPointsWithReasonAsync(id, batch);
            // On failure the batch stays pending for the next flush. The phase is Offline when the
            // client reports being offline, otherwise Failed.
            if (resp is null)
            {
                DiagLog.Write("FLUSH", $"не отправлено {batch.Count} точек: {why}");
                RaiseSync(_api.State?.Online == false ? SyncPhase.Offline : SyncPhase.Failed);
                return;
            }
            await _store!.MarkSentAsync(id, batch.Select(p => p.Seq).ToList());
            // The sent points are the front of the list: appends and marker updates also wait on
            // _io, so the list cannot change shape during the send.
            lock (_lock) { _pending.RemoveRange(0, batch.Count); _lastSent = batch.Count; }
            DiagLog.Write("FLUSH", $"отправлено {batch.Count} точек, на сервере до #{resp.MaxSeq}");
            RaiseSync(SyncPhase.Sent);
        }
        catch (Exception ex)
        {
            DiagLog.Write("FLUSH", "отправка: " + ex.GetType().Name);
        }
        finally { _io.Release(); }
    }

    private void RaiseSync(SyncPhase phase)
    {
        SyncState st;
        // The counts are read under _lock, and the event is raised outside it.
        lock (_lock) st = new SyncState(phase, _pending.Count, _lastSent);
        SyncStateChanged?.Invoke(this, st);
    }

    /// <summary>The marker is kept with the stored point; a point already sent gets it on the server.</summary>
    private async Task SaveMarkerAsync(EucAppProject.Shared.RidePointDto p)
    {
        await _io.WaitAsync();
        try
        {
            var id = _rideId!.Value;
            int i;
            // A point still pending gets the marked copy and carries the marker when sent; i below
            // zero means it already went out.
            lock (_lock) if ((i = _pending.FindIndex(x => x.Seq == p.Seq)) >= 0) _pending[i] = p;
            // For a server ride the store row is found by server id; with no local row, only the
            // server is updated.
            var localId = _localOnly ? id : await _store!.FindLocalIdByServerAsync(id);
            if (localId is Guid local) await _store!.UpdateMarkerByLocalIdAsync(local, p.Seq, p.Marker);
            // Only points that are no longer pending get the marker through a separate server
            // call.
            if (!_localOnly && i < 0) await _api.SetPointMarkerAsync(id, p.Seq, p.Marker!);
        }
        catch (Exception ex)
        {
            DiagLog.Write("MARK", "маркер не сохранён: " + ex.GetType().Name);
        }
        finally { _io.Release(); }
    }

    private static async Task<bool> EnsureLocationPermissionAsync()
    {
        try
        {
            // Only when-in-use location decides the result; the notification request that follows
            // cannot fail the check, and any other exception gives false.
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

/// <summary>
/// Carries the filter state and the point the status view centres on.
/// </summary>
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

/// <summary>
/// Pure rules for numbering seqs and comparing a phone copy of a ride with the server's.
/// </summary>
public static class TrackSafeRule
{
    public const string ServerCopySuffix = " (версия из облака)";

    /// <summary>
    /// Example: a last point at 12:00:00 gives 12:00:01; with no last point, the current time is
    /// used.
    /// </summary>
    public static DateTime AppendedPointTime(DateTime? lastTsUtc, DateTime nowUtc)
        => lastTsUtc is DateTime last ? last.AddSeconds(1) : nowUtc;

    /// <summary>
    /// Local times are converted; Unspecified ones are relabelled as UTC without shifting.
    /// </summary>
    public static DateTime AsUtc(DateTime t)
        => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// Null or negative values count as no points. Long arithmetic keeps int.MaxValue + 1 from
    /// wrapping, and the result is capped at int.MaxValue.
    /// </summary>
    public static int NextSeq(int? serverLast, int? localLast)
    {
        long serverNext = serverLast is >= 0 ? (long)serverLast.Value + 1 : 0;
        long localNext = localLast is >= 0 ? (long)localLast.Value + 1 : 0;
        long next = Math.Max(serverNext, localNext);
        return next > int.MaxValue ? int.MaxValue : (int)next;
    }

    public readonly record struct Pt(double Lat, double Lon, DateTime TsUtc, string? Marker);

    public static bool Same(IReadOnlyList<Pt>? local, IReadOnlyList<Pt> server)
        => local != null && server != null && local.Count == server.Count && Covers(local, server);

    /// <summary>
    /// True when the local list starts with the server's points: coordinates within 1e-7 degrees,
    /// times under one second apart, markers equal with null matching empty. NaN coordinates fail
    /// the test.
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
    /// True when the server copy must be kept as its own ride. An empty server copy is never kept,
    /// and one the local list does not cover always is. Example: local 10 points covering server 8
    /// are kept on the server only if point 8 or 9 is flagged as sent, or if the sent flags are
    /// missing or miscounted.
    /// </summary>
    public static bool KeepServerCopy(IReadOnlyList<Pt>? local, IReadOnlyList<Pt> server,
                                      IReadOnlyList<bool>? localSent = null)
    {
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
