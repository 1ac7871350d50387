/*
 * Runs one broadcast session at a time. StartAsync announces the role to the server, optionally
 * starts a GPS silence watch and launches a background loop; StopAsync cancels the loop, tells the
 * server and zeroes the hunt counters. OnFix stores the latest location under a lock, and each
 * one-second loop step either sends that fix, resends an older one within LiveStaleRule limits, or
 * stays quiet. The same step polls hunts when HuntPollRule says so. The send interval depends on
 * hunt counts and speed and is capped by the TTL from the last ping.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Эфир: свои координаты на сервер (live/went-live, live/ping, live/stop) и опрос охоты
/// (live/hunt/mine). Фиксы даёт <see cref="TrackRecorder"/>, пока идёт трансляция.
/// </summary>
public sealed class LiveBroadcastService
{
    /// <summary>Шаг цикла: пинг и опрос охоты проверяются раз в секунду.</summary>
    const int StepMs = 1_000;

    readonly ApiClient _api;
    readonly Func<Task> _autoOff;
    /// <summary>
    /// Guards the fix fields, which OnFix writes from the location callback while the loop reads
    /// them.
    /// </summary>
    readonly object _lock = new();
    CancellationTokenSource? _cts;
    GpsSignalWatch? _gpsWatch;
    Location? _fix;
    DateTime _fixUtc, _pingUtc, _pollUtc;
    double? _fixKmh;
    /// <summary>
    /// _fresh means a fix arrived since the last ping; _hidden means the stale-fix silence was
    /// already announced once.
    /// </summary>
    bool _fresh, _hidden;
    /// <summary>
    /// Static and volatile: RequestSendNow can be called from any thread without an instance, and
    /// the loop sees the flag on its next step.
    /// </summary>
    static volatile bool _sendNow;
    /// <summary>
    /// Server TTL in seconds from the last successful ping; 0 means none known yet, which leaves
    /// the interval uncapped.
    /// </summary>
    int _ttlSec;

    /// <param name="autoOff">Выключить трансляцию, когда подошло автовыключение.</param>
    public LiveBroadcastService(ApiClient api, Func<Task> autoOff)
    {
        _api = api;
        _autoOff = autoOff;
    }

    /// <summary>Сколько охотников гонится за мной — по последнему опросу.</summary>
    public static int HuntersOnMe { get; private set; }
    /// <summary>За сколькими лисами гонюсь я — по последнему опросу.</summary>
    public static int MyHuntTargets { get; private set; }

    public async Task StartAsync()
    {
        // A second start while running does nothing, so only one loop exists per instance.
        if (_cts != null) return;
        var cts = _cts = new CancellationTokenSource();
        // Clears the fix and timers from any previous session, so a default _pingUtc makes the
        // first fix go out at once.
        lock (_lock) (_fix, _fresh, _hidden, _pingUtc, _pollUtc, _ttlSec) = (null, false, false, default, default, 0);
        DiagFileLog.Start("live", LiveBroadcastSettings.FileLog, $"старт трансляции: роль {LiveBroadcastSettings.Role}");
        bool ok = await _api.LiveWentLiveAsync(LiveBroadcastSettings.Role);
        DiagLog.Write("LIVE", ok ? "вышел на связь" : "went-live не принят");
        if (LiveBroadcastSettings.GpsAlarm)
        {
            _gpsWatch = new GpsSignalWatch("LIVE", LiveBroadcastSettings.GpsAlarmSilenceSec, LiveBroadcastSettings.GpsAlarmAccuracyM,
                (t, v) => VoiceOut.Speak("LIVE", t, v), _ => { });
            _gpsWatch.Start();
        }
        // The loop is not awaited; it ends by cancellation, auto-off or never throwing out of its
        // catch blocks.
        _ = LoopAsync(cts.Token);
    }

    public async Task StopAsync()
    {
        // The exchange lets only one concurrent StopAsync proceed past this point; the others
        // return.
        var cts = Interlocked.Exchange(ref _cts, null);
        if (cts == null) return;
        cts.Cancel();
        _gpsWatch?.Stop();
        _gpsWatch = null;
        bool ok = await _api.LiveStopAsync();
        // Zeroes the counters without speaking, so stopping does not announce that hunts ended.
        SetHunts(0, 0, false);
        DiagLog.Write("LIVE", ok ? "ушёл со связи" : "live/stop не принят");
        DiagFileLog.Stop("live", "трансляция остановлена");
    }

    /// <summary>Следующий пинг — сразу (например, сменилась роль).</summary>
    public static void RequestSendNow() => _sendNow = true;

    /// <summary>Фикс от геолокации: уйдёт со следующим пингом.</summary>
    public void OnFix(Location fix)
    {
        // Location speed is in m/s, so 5 m/s becomes 18 km/h. A negative or missing speed is kept
        // as unknown (null) rather than zero.
        double? kmh = fix.Speed is double s && s >= 0 ? s * 3.6 : null;
        _gpsWatch?.OnFix(fix.Accuracy, kmh);
        lock (_lock) (_fix, _fixUtc, _fixKmh, _fresh) = (fix, fix.Timestamp.UtcDateTime, kmh, true);
    }

    /// <summary>Шаг пинга: в охоте, в движении или стоя; не дольше половины срока, что держит сервер.</summary>
    int UplinkMs()
    {
        // Hunting in either direction takes priority over speed; an unknown speed counts as 0 and
        // so picks the idle interval.
        int ms = HuntersOnMe + MyHuntTargets > 0 ? LiveBroadcastSettings.UplinkHuntMs
            : (_fixKmh ?? 0) >= LiveBroadcastSettings.StandStillSpeedKmh ? LiveBroadcastSettings.UplinkMovingMs
            : LiveBroadcastSettings.UplinkIdleMs;
        // Sending at least twice per server TTL keeps the position from expiring between pings.
        // For example, a TTL of 30 s caps the interval at 15 000 ms.
        return _ttlSec > 0 ? Math.Min(ms, _ttlSec * 500) : ms;
    }

    async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.UtcNow;
                // Auto-off clears the enabled flag and start time, runs the supplied callback and
                // ends the loop; the callback is expected to do the actual stopping.
                if (LiveBroadcastSettings.IsAutoOffDue())
                {
                    DiagLog.Write("LIVE", $"автовыключение: прошло {LiveBroadcastSettings.AutoOffHours} ч");
                    LiveBroadcastSettings.Enabled = false;
                    LiveBroadcastSettings.StartedAtUtc = null;
                    await _autoOff();
                    return;
                }
                Location? fix;
                bool fresh;
                lock (_lock) (fix, fresh) = (_fix, _fresh);
                // Nothing is sent before the first fix. Otherwise, a send-now request skips the
                // interval check.
                if (fix != null && (_sendNow || (now - _pingUtc).TotalMilliseconds >= UplinkMs()))
                {
                    // Без нового фикса уходит последний, пока он не слишком стар; потом сервер нас скрывает.
                    if (fresh || LiveStaleRule.MayResend(_fixUtc, now, _fixKmh)) await PingAsync(fix, now);
                    else if (!_hidden)
                    {
                        // Setting this flag makes the warning and phrase happen once per silence,
                        // until a successful ping resets it.
                        _hidden = true;
                        DiagLog.Write("LIVE", "давно нет фикса — пинги не шлю");
                        if (LiveBroadcastSettings.Voice) VoiceOut.Speak("LIVE", LiveStaleRule.HiddenPhrase);
                    }
                }
                // Hunt polling runs on its own schedule and happens even when no fix exists.
                if (HuntPollRule.TakeNowRequest() || HuntPollRule.Due(HuntersOnMe + MyHuntTargets > 0, _pollUtc, now))
                {
                    _pollUtc = now;
                    // A failed poll returns null and leaves the previous counters in place.
                    if (await _api.GetMyHuntsAsync() is { } hunts)
                        SetHunts(hunts.AsFox?.Count ?? 0, hunts.AsHunter?.Count ?? 0, LiveBroadcastSettings.VoiceHunt);
                }
                // Delay with the token throws on stop, which the first catch turns into a clean
                // exit.
                await Task.Delay(StepMs, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { DiagLog.Write("LIVE", "цикл трансляции: " + ex.GetType().Name); }
        }
    }

    async Task PingAsync(Location fix, DateTime now)
    {
        // The timestamp and flags are updated before the request, so a failed ping still waits a
        // full interval before the next try.
        _pingUtc = now;
        _sendNow = false;
        // A fix arriving during the request sets _fresh again and goes out next time.
        lock (_lock) _fresh = false;
        var r = await _api.LivePingAsync(new LivePingRequest(fix.Latitude, fix.Longitude, (float?)_fixKmh, fix.Course,
            LiveBroadcastSettings.Role, false, _fixUtc));
        // On failure the old TTL and hidden state stay as they were.
        if (r is null) { DiagLog.Write("LIVE", "пинг не ушёл: " + _api.LastPingFailure); return; }
        _ttlSec = r.ServerTtlSeconds;
        // After a successful ping, a later stale spell is announced again.
        _hidden = false;
    }

    /// <summary>Новые счётчики охоты; перемена озвучивается, если просили.</summary>
    void SetHunts(int onMe, int targets, bool voice)
    {
        // Unchanged counts produce no log line and no speech.
        if (onMe == HuntersOnMe && targets == MyHuntTargets) return;
        (HuntersOnMe, MyHuntTargets) = (onMe, targets);
        DiagLog.Write("LIVE", $"охота: за мной {onMe}, я за {targets}");
        if (!voice) return;
        // Picks the phrase by which counters are non-zero; both zero means the hunts ended.
        VoiceOut.Speak("LIVE", onMe > 0 && targets > 0 ? L.F("live.hunt.both", onMe, targets)
            : onMe > 0 ? L.F("live.hunt.on_me", onMe)
            : targets > 0 ? L.F("live.hunt.targets", targets)
            : L.T("live.status.hunts_ended"));
    }
}
