/*
 * Runs one capture session of a GPS track. A timer polls a location source, and each fix is
 * filtered by age, accuracy, step length, speed and GPS-jump checks. Accepted fixes are numbered
 * through CaptureTrackSync, when present, and appended to a CaptureContour. The gap before a point
 * is classed as a run hole, a process-death hole or a pause gap, and saved to Preferences so it
 * survives a restart. After each point the session tracks leaving and returning to the loaded
 * territory, looks for a closed loop or a ring against the land boundary, and submits the chosen
 * range, removing the points the server trims from the contour. The _busy flag serialises timer
 * ticks with the manual close commands, and Start must run before ticks do any work.
 */
using System.Globalization;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Holds every piece of mutable session state in fields. Start resets most of them, then timer
/// ticks, manual close calls and the territory loader read and write them. The UI learns of changes
/// only through the events below.
/// </summary>
public sealed class CaptureSession
{
    /// <summary>
    /// After a resume that follows process death, a fix whose known age exceeds the fresh limit is
    /// ignored for up to this many seconds from _resumedUtc. This gives the source a chance to
    /// deliver a live position before a point is written.
    /// </summary>
    public const double StaleWaitSec = 120;

    private readonly ApiClient _api;
    private readonly ICaptureLocationSource _gps;
    private CaptureTrackSync? _sync;
    private bool _trackReady;                // след поднят с сервера (или попытка подъёма закончена)
    private bool _paused;
    /// <summary>
    /// Point number used only when there is no _sync to hand out numbers. Start resets it to zero,
    /// so the first locally numbered point is 1.
    /// </summary>
    int _localSeq;
    /// <summary>
    /// Length of the quiet window set by QuietClosure. During it the same closure index found again
    /// is not sent to the server.
    /// </summary>
    public const int ClosureQuietSec = 30;

    DateTime _lastPtUtc = DateTime.MinValue;
    CaptureSpeedRef.Ref? _accepted;       // последняя принятая точка — опора для скорости
    /// <summary>
    /// Step length in metres of the last accepted point. It is passed to the jump guard when a
    /// later fix is refused for speed.
    /// </summary>
    double _lastStepM;
    /// <summary>
    /// These defaults are overwritten from CaptureSettings on every Start.
    /// </summary>
    double _minStepM = 10, _closeM = 30;
    int _loopMinPointsBack = 12;
    int _pollSeconds = 3;
    double _maxAccM = 50;
    bool _allSources = true;
    /// <summary>
    /// Fix age limit in milliseconds: 300_000 is five minutes. Start replaces it with
    /// MaxFixAgeSeconds × 1000, and a value of 0 switches the age filter off in TickAsync.
    /// </summary>
    int _maxAgeMs = 300_000;

    /// <summary>
    /// The local track. Loop, LoopView, PointCount, TrackLengthM and every submit range are read
    /// from it.
    /// </summary>
    readonly CaptureContour _contour = new();
    bool _gpsHeld;                          // захватили постоянный поток
    bool _listenFresh = true;               // эфир: первый разрыв считаем нормальным, дальше — расследуем
    /// <summary>
    /// Counts accepted points since Start or ResumeAsync. The second accepted point, or any fresh
    /// fix, ends the listening-fresh period.
    /// </summary>
    int _acceptedSinceListen;

    readonly CaptureJumpGuard _jump = new();  // прыжок GPS: точку не берём, ждём подтверждения колесом
    double _minAreaM2;                      // порог размера замыкания; 0 = не проверяем
    double _smallLoopM2;                    // размер последнего слишком маленького замыкания
    DateTime _smallLoopUtc = DateTime.MinValue;
    DateTime _lastLoopUtc = DateTime.MinValue;

    DateTime _closureQuietUntil = DateTime.MinValue;
    /// <summary>
    /// Contour index of the closure that is in its quiet window. The value -1 never matches,
    /// because TickAsync only compares it when FindClosure returned a non-negative index.
    /// </summary>
    int _closureQuietHit = -1;

    readonly VoiceRepeatGuard _repeat = new();   // одна фраза дважды подряд — молчим
    string _gateWhy = "";                        // почему ворота отказали последний раз
    bool _deathPending;                 // захват поднят после смерти процесса — ждём живой фикс
    /// <summary>
    /// Time of the last Start. It bounds the wait for a live fix after a process-death resume.
    /// </summary>
    DateTime _resumedUtc;

    WheelSession? _wheel;
    int _wheelSamples;                  // точек следа с живым колесом
    int _wheelAgree;                    // из них колесо и GPS сошлись
    double _wheelMaxKmh;
    double _gpsMaxKmh;
    /// <summary>
    /// Baseline battery energy and distance taken at ResetWheelProof. WheelProof subtracts them to
    /// report only what was used since the last credit.
    /// </summary>
    double _wheelWhAtStart;
    double _wheelKmAtStart;
    DateTime _lastWheelTs;

    System.Timers.Timer? _timer;
    /// <summary>
    /// 0 means free; 1 means a tick or a manual close owns the session. It is taken with
    /// CompareExchange and released in finally blocks, so the two never run a submit at the same
    /// time.
    /// </summary>
    int _busy;
    int _tickCrashes;                       // тики, в которых TickAsync всё-таки упал
    bool _running;

    // --- территория ---
    CaptureTerritory _terr = CaptureTerritory.Empty;
    readonly object _terrGate = new();       // _terr пишется из фоновой загрузки
    /// <summary>
    /// Territory status text shown in the diagnostic line. RefreshTerritoryAsync replaces it with
    /// the outcome of each load.
    /// </summary>
    string _terrState = L.T("capses.terr_not_requested");
    readonly TerritoryNotice _terrNotice = new();   // говорим о земле, только когда она правда изменилась
    readonly VylazkaRule _vylazka = new();
    bool _clanLand;
    DateTime _terrRetryAfterUtc = DateTime.MinValue;   // возврат на землю без ответа сервера — не пробовать раньше
    /// <summary>
    /// Distance from the land edge that must be reached before leaving counts. It is read from
    /// settings in Start.
    /// </summary>
    double _terrAwayM;
    bool _terrLoading;
    bool _terrNeedRefresh;
    bool _leftTerr;                          // выехал за границу своей земли
    /// <summary>
    /// Consecutive outside points and the farthest distance from the edge seen among them. Both
    /// must pass their thresholds before _leftTerr is set.
    /// </summary>
    int _outsideCount;
    double _maxAwayM;
    bool _terrHoldContour = false;
    int _lastInsideSeq;                     // последняя точка на территории — метка выезда
    int _terrNoNetTries;                    // подряд без ответа сервера
    bool _suppressNoted = false;            // строчку «не возврат» — раз на вылазку
    bool _insideNow;
    double _terrLat, _terrLon;              // где загружена территория
    string _lastReject = "";                // последний отказ сервера
    string _guardWhy = "";                  // почему защита отказала последний раз
    string _ringWhy = "";                   // почему кольцо об землю не прошло последний раз
    DateTime _lastRingUtc = DateTime.MinValue;   // когда последний раз искали кольцо об землю
    /// <summary>
    /// Example: with a threshold of 3, two outside points, even far out, do not yet mark leaving;
    /// the third one can.
    /// </summary>
    const int TerrMinOutsidePoints = 3;    // пара точек у самой границы не «выезд»
    const double RingEverySec = 20;        // не чаще раза в ~20 с
    const int RingGrowPoints = 10;         // снова искать кольцо, когда след вырос на столько точек
    /// <summary>
    /// A ring that starts before the pause floor needs at least this many points and this many
    /// metres after the floor. RingFreshMinM is also the silence-gap distance in TickAsync and the
    /// tap radius in CloseToAsync.
    /// </summary>
    public const int RingFreshMinPoints = 5;
    public const double RingFreshMinM = 100;
    /// <summary>
    /// Rings longer than this many points are skipped, but only when they reach back across the
    /// pause floor.
    /// </summary>
    public const int RingMaxPoints = 15_000;
    public const double RingRetryMin = 5;   // кольцо без ответа сервера — повторить не раньше
    /// <summary>
    /// Wait after a territory submit that got no server answer. After TerritoryNoNetMax such tries
    /// in a row, the vylazka is held and the retry loop stops.
    /// </summary>
    public const double TerritoryRetrySec = 30;
    public const int TerritoryNoNetMax = 3;
    /// <summary>
    /// A too-small loop stays in CloseRefusal's answer for this many seconds after the gate refused
    /// it.
    /// </summary>
    public const double SmallLoopFreshSec = 120;
    /// <summary>
    /// Wheel frames older than this many seconds make WheelOdometer report no reading.
    /// </summary>
    public const double OdoFreshSec = 3;

    double _maxSpeedKmh;
    /// <summary>
    /// Earliest time a first territory load may be tried again. It is set to 60 s ahead on each
    /// request and adjusted by SayTerritory.
    /// </summary>
    DateTime _terrNextTryUtc;

    // --- голосовое озвучивание ---
    double _voiceKm;
    /// <summary>
    /// Voice pulse interval in seconds, metres ridden since Start, and the distance at which the
    /// next milestone is spoken. _distM grows only on ridden steps, not across gaps.
    /// </summary>
    int _voicePulseSec;
    double _distM, _nextMilestoneM;
    DateTime _lastPulseUtc;
    int _acceptedTotal;
    readonly Dictionary<CaptureVoiceKind, bool> _voiceOn = new();

    // --- кольцо об землю ---
    int _ringSeenCount;                    // длина следа при последнем поиске кольца
    readonly Dictionary<(int, int), DateTime> _ringRetryAt = new();   // повторная попытка того же диапазона — не раньше этого
    readonly HashSet<(int, int)> _ringRefused = new();             // этот диапазон уже решён — больше не пробуем
    CaptureRejectGuard? _rejectGuard;      // после реального отказа сервера — не повторять у той же точки
    int _holeVoiceSeq;       // разрыв, о котором ещё не сказали голосом
    DateTime _holeVoiceTs;
    public bool IsRunning => _running;
    public IReadOnlyList<CapturePointDto> Loop => _contour.Points;   // текущий незакрытый контур
    public CaptureContour.View LoopView => _contour.Snapshot();      // согласованный контур и разрывы в нём
    public bool IsPaused => _paused;
    public int PointCount => _contour.Count;
    public double TrackLengthM => _contour.LengthM();
    /// <summary>
    /// Area credited by the server track so far; 0 before the first Start.
    /// </summary>
    public long CapturedM2 => _sync?.CapturedM2 ?? 0;

    public event EventHandler<IReadOnlyList<CapturePointDto>>? LoopProgress;   // точки контура обновились (рисовать)
    public event EventHandler<CaptureLoopResponse>? LoopCaptured;              // петля записана
    public event EventHandler<CaptureRejectInfo>? LoopRejected;                // сервер не принял петлю, с причиной
    public event EventHandler<string>? StatusChanged;                          // текст состояния
    /// <summary>
    /// Raised for every fix TickAsync reads: ok is false with a reason code and detail when the fix
    /// is skipped, true when it is accepted.
    /// </summary>
    public event EventHandler<(double lat, double lon, bool ok, string reason, string detail)>? FixReceived;
    public event EventHandler<string>? Pulse;                                  // озвучить строчку
    public event EventHandler<string>? Diag;                                   // строка диагностики обновилась
    public event EventHandler<CloseRefuse>? CloseRefused;                      // «Замкнуть»: рядом не оказалось, о чём замыкать

    public CaptureSession(ApiClient api, ICaptureLocationSource? gps = null)
    {
        _api = api;
        // The location source is the one passed in, else the one registered with the platform
        // services, else a default source.
        _gps = gps ?? IPlatformApplication.Current?.Services.GetService<ICaptureLocationSource>()
                  ?? new CaptureLocationSourceDefault();
    }

    /// <summary>Старт: постоянное слушание GPS. Настройки приёма читаются здесь.</summary>
    public void Start(bool resume = false)
    {
        // A second Start while running is ignored. Settings are read only here, so changes made
        // mid-session wait for the next Start; voice settings are the exception, as they are
        // reread on every phrase.
        if (_running) return;
        _minStepM = CaptureSettings.MinStepMeters;
        _closeM = CaptureSettings.CloseMeters;
        _loopMinPointsBack = CaptureSettings.MinPointsBack;
        _pollSeconds = CaptureSettings.PollSeconds;
        // When the migration reports it rewrote the stored threshold, a diagnostic line records
        // that. The effective value is read on the next line either way.
        if (CaptureSettings.MigrateAccuracy202())
            DiagFileLog.Write("capture", "settings", "порог точности: было записано 100 м — поставил 50 (2.0.2, один раз)");
        _maxAccM = CaptureSettings.MaxAccuracyMeters;
        _allSources = CaptureSettings.GpsAllSources;
        _maxAgeMs = CaptureSettings.MaxFixAgeSeconds * 1000;
        if (CaptureSettings.TerritoryCloseWasOff())
        {
            DiagFileLog.Write("capture", "settings", "замыкание о землю: настройка была выключена, с 2.0.47 всегда включено");
            CaptureSettings.TerritoryCloseNoted();
        }
        _terrAwayM = CaptureSettings.TerritoryAwayMeters;
        _maxSpeedKmh = CaptureSettings.MaxSpeedKmh;
        if (CaptureSettings.MigrateMinArea219())
            DiagFileLog.Write("capture", "settings", "минимальная площадь петли: было записано 1 га — поставил 0,1 га (2.0.19, один раз)");
        // Hectares to square metres, for example 0.1 ha gives 1000 m². A result of 0 turns the
        // loop size gate off.
        _minAreaM2 = CaptureSettings.MinAreaHectares * 10_000.0;
        _smallLoopM2 = 0; _smallLoopUtc = DateTime.MinValue;
        _voiceOn.Clear();
        foreach (var v in CaptureVoice.All) _voiceOn[v.Item1] = CaptureSettings.VoiceOn(v.Item1);
        // The reject guard uses the closure distance as its radius, so a retry is held back near
        // the spot the server refused.
        _rejectGuard = new CaptureRejectGuard(_closeM, CaptureRejectGuard.DefaultMinIntervalSec);   // после реального отказа сервера
        _ringRefused.Clear(); _ringRetryAt.Clear();            // между заходами — с нуля
        try
        {
            // A wheel session is optional. Any failure to resolve it leaves _wheel null, and every
            // wheel-based check then reports no reading.
            _wheel = IPlatformApplication.Current?.Services.GetService<WheelSession>();
        }
        catch { _wheel = null; }
        if (resume)
        {
            // Подъём после смерти процесса: снова взводим желание держать колесо.
            try { _wheel?.ResumeWish("захват поднят после смерти процесса"); } catch { }
        }
        ResetWheelProof();
        _terrState = L.T("capses.terr_requesting");
        _insideNow = false;
        _lastReject = "";
        _terrNextTryUtc = DateTime.MinValue; _terrNotice.Reset();
        _voiceKm = CaptureSettings.VoiceMilestoneKm;
        _voicePulseSec = CaptureSettings.VoicePulseMinutes * 60;
        // Example: a 5 km milestone gives a first target of 5000 m. A setting of 0 sets the target
        // to MaxValue, so no milestone is ever due.
        _distM = 0; _nextMilestoneM = _voiceKm > 0 ? _voiceKm * 1000.0 : double.MaxValue;
        _lastPulseUtc = DateTime.UtcNow;
        _acceptedTotal = 0;
        _terr = CaptureTerritory.Empty;
        _terrNeedRefresh = true;
        // The contour asks this callback whether a seam point is near land. This decides whether a
        // seam is extended to the land edge.
        _contour.SeamLand = SeamNearLand;   // шов на съезде: достраивать до земли, а не прямой через дома
        _leftTerr = false;
        _outsideCount = 0;
        _maxAwayM = 0;
        _vylazka.Clear();
        _terrRetryAfterUtc = DateTime.MinValue;
        _lastInsideSeq = 0;
        _terrNoNetTries = 0;
        _suppressNoted = false;
        // A source still held from an earlier session is stopped first, so the new stream starts
        // with the current poll interval.
        if (_gpsHeld) { _gpsHeld = false; try { _gps.Stop(); } catch { } }   // сессия рестартнула — новый поток увидит новый интервал
        var gpsOk = false;
        // The source is polled at half the timer period but never faster than 500 ms. A 3 s poll
        // gives 1500 ms; a 1 s poll gives 500 ms.
        try { gpsOk = _gps.Start(_allSources, Math.Max(500, _pollSeconds * 1000 / 2)); }
        catch { gpsOk = false; }
        _gpsHeld = gpsOk;
        if (!gpsOk)
            StatusChanged?.Invoke(this, L.F("capses.gps_denied", _gps.Describe()));
        _running = true;
        _paused = false;
        _localSeq = 0;
        _lastPtUtc = DateTime.MinValue;
        _accepted = null;
        _listenFresh = true;
        _jump.Reset();
        _acceptedSinceListen = 0;
        // On a resume after process death, the first stale gap can become a death hole, and stale
        // fixes wait up to StaleWaitSec.
        _deathPending = resume;
        _resumedUtc = DateTime.UtcNow;
        _holeVoiceSeq = 0;
        _contour.Clear();
        _contour.ProofEnabled = CaptureTrackSync.ServerHoleProof;
        // пока след не поднят с сервера, тики точки не пишут
        _trackReady = false;
        _sync = new CaptureTrackSync(_api);
        _ = InitTrackAsync(resume);
        StatusChanged?.Invoke(this, resume ? L.T("capses.resumed") : L.T("capses.start_begin"));
        DiagFileLog.Start("capture", CaptureSettings.FileLog,
            $"capture start: poll={_pollSeconds}s step={_minStepM.ToString("0.##", CultureInfo.InvariantCulture)}m acc<={_maxAccM.ToString("0.##", CultureInfo.InvariantCulture)}m " +
            $"close={_closeM.ToString("0.##", CultureInfo.InvariantCulture)}m back={_loopMinPointsBack} " +
            $"allSources={(_allSources ? "ON" : "off")} src=[{_gps.Describe()}] " +
            $"maxAge={(_maxAgeMs > 0 ? _maxAgeMs + "ms" : "off")}");
        // Crash counter restarts per session, so the threshold in CaptureFormat.TickCrashTell
        // counts only this session's failures.
        Volatile.Write(ref _tickCrashes, 0);
        // AutoReset fires every poll period on a pool thread. Overlapping ticks are dropped by the
        // _busy check, and any exception is logged here instead of escaping the timer.
        _timer = new System.Timers.Timer(_pollSeconds * 1000) { AutoReset = true };
        _timer.Elapsed += async (_, _) =>
        {
            try { await TickAsync(); }
            catch (Exception ex)
            {
                var n = Interlocked.Increment(ref _tickCrashes);
                // падение тика — в лог со счётом; оператору говорим, когда решит CaptureFormat
                try { AppLog.Anomaly("CAP", "tick-crash", CaptureFormat.TickCrashLine(ex.GetType().Name, ex.TargetSite?.Name, n)); } catch { }
                if (CaptureFormat.TickCrashTell(n))
                    try { StatusChanged?.Invoke(this, CaptureFormat.TickCrashStatus); } catch { }
            }
        };
        _timer.Start();
        // The first tick is started without waiting. It returns at once unless the track is
        // already marked ready.
        _ = TickAsync();   // сразу первый замер (fire-and-forget)
    }

    /// <summary>
    /// Pulls the stored track from the server, or resumes it, and loads it with the saved holes. It
    /// then marks the session start, because the contour needs its points before the start sequence
    /// can be set.
    /// </summary>
    private async Task InitTrackAsync(bool resume)
    {
        try
        {
            // Without a sync object an empty list stands in, so only the finally block does any
            // work.
            var pts = await (_sync?.BeginAsync(resume) ?? Task.FromResult(new List<CaptureContour.Node>()));
            // Stop was called while the request ran, so the loaded points are not applied.
            if (!_running) return;
            var sync = _sync;
            // The server state change runs in the background; a failure there does not block
            // loading the track.
            if (sync != null) _ = Task.Run(async () => { try { await sync.SetStateAsync("active"); } catch { } });
            if (pts.Count > 0)
            {
                // Hole lists come from Preferences and must load after the points, since the holes
                // refer to point sequences.
                _contour.Load(pts);
                _contour.LoadRunHoles(SavedRunHoles);
                _contour.LoadDeathHoles(SavedDeathHoles);
                _contour.LoadPauseHoles(SavedPauseHoles);
                // The speed reference and the silence timer restart from the last stored point.
                // Because of this, the first new fix is checked for speed and gap against it.
                var last = _contour.Last;
                if (last.HasValue)
                {
                    _lastPtUtc = last.Value.Ts;
                    _accepted = new CaptureSpeedRef.Ref(last.Value.Lat, last.Value.Lon, last.Value.Ts,
                        last.Value.WheelM, last.Value.WheelTag);
                }
                DiagFileLog.Write("capture", "track", $"след поднят: точек {pts.Count}, {_contour.LengthM()/1000:F1} км");
                StatusChanged?.Invoke(this, L.F("capses.resume_contour", pts.Count, _contour.LengthM()/1000));
                LoopProgress?.Invoke(this, Loop);
            }
        }
        catch (Exception ex)
        {
            DiagFileLog.Write("capture", "track", "след поднять не удалось: " + ex.Message);
        }
        finally
        {
            // A resume keeps the saved start sequence. A fresh start begins a new session and
            // clears the stored one.
            if (resume) _contour.ResumeSession(SavedStartSeq);
            else { _contour.BeginSession(); SavedStartSeq = 0; }
            _trackReady = true;
            RaiseDiag();
        }
    }

    /// <summary>Начало сессии переживает смерть процесса.</summary>
    private static int SavedStartSeq
    {
        // Any Preferences failure reads as 0, which the contour treats as no saved start.
        get { try { return Microsoft.Maui.Storage.Preferences.Get("cap_start_seq", 0); } catch { return 0; } }
        set { try { Microsoft.Maui.Storage.Preferences.Set("cap_start_seq", value); } catch { } }
    }

    /// <summary>Дыры на ходу переживают смерть процесса.</summary>
    private static string SavedRunHoles
    {
        // Stored as text produced by the contour with a limit of 300. An empty string means no
        // saved holes.
        get { try { return Microsoft.Maui.Storage.Preferences.Get("cap_run_holes", ""); } catch { return ""; } }
        set { try { Microsoft.Maui.Storage.Preferences.Set("cap_run_holes", value); } catch { } }
    }
    /// <summary>Дыры от смерти процесса.</summary>
    private static string SavedDeathHoles
    {
        get { try { return Microsoft.Maui.Storage.Preferences.Get("cap_death_holes", ""); } catch { return ""; } }
        set { try { Microsoft.Maui.Storage.Preferences.Set("cap_death_holes", value); } catch { } }
    }
    /// <summary>Разрывы после паузы.</summary>
    private static string SavedPauseHoles
    {
        get { try { return Microsoft.Maui.Storage.Preferences.Get("cap_pause_holes", ""); } catch { return ""; } }
        set { try { Microsoft.Maui.Storage.Preferences.Set("cap_pause_holes", value); } catch { } }
    }
    private void PersistStart()
    {
        var s = _contour.StartSeq;
        // Writes only a positive start that differs from the stored one, so per-point calls
        // usually touch Preferences just once.
        if (s > 0 && s != SavedStartSeq) SavedStartSeq = s;
    }

    /// <summary>Пауза: слушание GPS снимается. След/петля/счётчик остаются — продолжим тем же захватом.</summary>
    public async Task<bool> PauseAsync()
    {
        // Returns false when there is nothing to pause. The track, contour and counters stay, so
        // ResumeAsync continues the same capture.
        if (!_running || _paused) return false;
        _paused = true;
        _timer?.Stop();
        if (_gpsHeld) { _gpsHeld = false; try { _gps.Stop(); } catch { } }
        DiagFileLog.Write("capture", "pause", $"пауза, точек {_contour.Count}");
            Say(CaptureVoiceKind.StartStop, L.T("voice.capsess.pause"));
        StatusChanged?.Invoke(this, L.T("capses.paused"));
        // Pending points are flushed before the server is told the track is paused.
        if (_sync != null) { await _sync.FlushAsync(); await _sync.SetStateAsync("paused"); }
        RaiseDiag();
        return true;
    }

    public async Task<bool> ResumeAsync()
    {
        // Listening-fresh mode is restored, so the first stale gap after the pause is recorded as
        // a pause gap, not a run hole.
        if (!_running || !_paused) return false;
        _paused = false;
        _listenFresh = true;
        _jump.Reset();
        _acceptedSinceListen = 0;
        // A pause cancels any wait for a live fix after process death.
        _deathPending = false;
        _holeVoiceSeq = 0;
        if (!_gpsHeld)
            try { _gpsHeld = _gps.Start(_allSources, Math.Max(500, _pollSeconds * 1000 / 2)); }
            catch { _gpsHeld = false; }
        _timer?.Start();
        DiagFileLog.Write("capture", "pause", "продолжаем");
            Say(CaptureVoiceKind.StartStop, L.T("voice.capsess.resume"));
        StatusChanged?.Invoke(this, L.T("capses.resumed"));
        if (_sync != null) await _sync.SetStateAsync("active");
        RaiseDiag();
        // A tick starts immediately instead of waiting one poll period.
        _ = TickAsync();
        return true;
    }

    /// <param name="endSession">Захват завершён оператором — снимает сохранённый старт; иначе захват
    /// остановлен системой, и старт должен пережить смерть процесса.</param>
    public void Stop(bool endSession = true)
    {
        // _running is cleared first, so awaits in a running tick or submit see it and stop
        // applying results.
        _running = false;
        _paused = false;
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
        if (_gpsHeld) { _gpsHeld = false; try { _gps.Stop(); } catch { } }
        var sync = _sync;
        CaptureTrackSync.NoteStopped();
        // Завершённая сессия закрывается на сервере; иначе след остаётся на паузе,
        // чтобы после подъёма продолжить его.
        if (sync != null && endSession)
            CaptureTrackSync.TidyAfterStop(sync, () => Volatile.Read(ref _busy) != 0);
        else if (sync != null) _ = Task.Run(async () => { try { await sync.FlushAsync(); await sync.SetStateAsync("paused"); } catch { } });
        DiagFileLog.Write("capture", "stop",
            $"захват {(endSession ? "завершён, старт снят" : "остановлен системой, старт сохранён")}; " +
            $"след НЕ закрыт: точек {_contour.Count}, {_contour.LengthM()/1000:F1} км");
        if (endSession) { _contour.EndSession(); SavedStartSeq = 0; }
        // The contour is kept if a tick or manual close is still using it.
        if (Volatile.Read(ref _busy) == 0) _contour.Clear();
        DiagFileLog.Stop("capture", "stop");
        StatusChanged?.Invoke(this, L.T("capses.finished"));
    }

    private async Task TickAsync()
    {
        // The _busy compare-exchange admits one worker at a time. A tick that loses the race
        // simply returns and waits for the next timer event.
        if (!_running || _paused || !_trackReady) return;
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        try
        {
        // No fix means nothing to do. The finally block still releases _busy.
        if (!_gps.TryGetLatest(out var lat, out var lon, out var accM, out var age)) return;
        if (!_running) return;

        // A fix older than the limit is skipped and shown to the screen with its age in seconds.
        if (_maxAgeMs > 0 && age > _maxAgeMs)
        {
            DiagFileLog.Write("capture", "age", $"skip: fix {age}ms old > {_maxAgeMs}ms");
            Flash(lat, lon, false, "soon", L.F("capses.flash_sec", age / 1000.0));
            return;
        }
        // A fix that reports no accuracy passes this check; only a known accuracy above the limit
        // is skipped.
        if (_maxAccM > 0 && accM is double acc2 && acc2 > _maxAccM)
        {
            DiagFileLog.Write("capture", "acc", $"skip: accuracy {acc2:F0}m > {_maxAccM:F0}m");
            Flash(lat, lon, false, "acc", L.F("capses.flash_m", acc2));
            return;
        }
        // Свежий фикс — только если источник знает его возраст и он в пределах двух опросов.
        bool knownFix;
        try { knownFix = _gps.LatestAgeKnown; } catch { knownFix = false; }
        // The fresh limit is two poll periods, at least 3 s. With a 3 s poll a fix up to 6000 ms
        // old is fresh; with a 1 s poll the limit is 3000 ms.
        var freshFix = knownFix && age >= 0 && age <= Math.Max(3000, _pollSeconds * 2000L);
        // Only a fix with a known age that is stale is held back. A source that does not know its
        // ages goes straight on to the normal checks.
        if (_deathPending && knownFix && !freshFix
            && (DateTime.UtcNow - _resumedUtc).TotalSeconds < StaleWaitSec)
        {
            DiagFileLog.Write("capture", "gap", $"после подъёма: фикс {age/1000.0:0} с назад — жду живой (смерть процесса)");
            return;
        }

        // The point is stamped with the current time, not the fix time. Gaps and speeds are
        // therefore measured between ticks.
        var pt = new CapturePointDto(lat, lon, DateTime.UtcNow, null, null);

        double stepM = 0;
        // The first point of an empty contour skips the step, speed and jump checks, and keeps
        // stepM at 0.
        if (_contour.Last is { } lp0)
        {
            stepM = HaversineM(lp0.Lat, lp0.Lon, pt.Lat, pt.Lon);
            // Example: a 6 m step against a 10 m minimum is skipped, so a rider who stands still
            // adds no points.
            if (stepM < _minStepM)
            {
                DiagFileLog.Write("capture", "step", $"skip: {stepM:F1}m < {_minStepM:F0}m");
                Flash(pt.Lat, pt.Lon, false, "close", L.F("capses.flash_m", stepM));
                return;
            }
            // Скорость от последней принятой точки — последняя точка следа может быть не той.
            if (_maxSpeedKmh > 0)
            {
                var lastRef = new CaptureSpeedRef.Ref(lp0.Lat, lp0.Lon, lp0.Ts, lp0.WheelM, lp0.WheelTag);
                // Speed is measured from whichever reference CaptureSpeedRef.Pick prefers. It
                // falls back to the last track point when there is no accepted reference.
                var refPt = CaptureSpeedRef.Pick(lastRef, _accepted) ?? lastRef;
                var kmh = CaptureSpeedRef.Kmh(refPt, pt.Lat, pt.Lon, pt.Ts);
                // Первая точка даёт NaN: скорости нет
                if (!double.IsNaN(kmh) && kmh > _maxSpeedKmh)
                {
                    DiagFileLog.Write("capture", "fast", $"skip: {kmh:F0} km/h > {_maxSpeedKmh:F0}");
                    Flash(pt.Lat, pt.Lon, false, "fast", L.F("capses.flash_kmh", kmh));
                    // During the listening-fresh period a too-fast fix is only skipped. Later it
                    // also arms the jump guard with the reference point and wheel reading.
                    if (!_listenFresh)
                        _jump.NoteFast(lp0.Seq, refPt.Lat, refPt.Lon, refPt.WheelM, refPt.WheelTag, _lastStepM, pt.Lat, pt.Lon, kmh);
                    return;
                }
            }
            // прыжок GPS: без подтверждения колесом точку не берём
            if (_jump.Armed)
            {
                // The guard compares the GPS distance with the wheel odometer. Without a fresh
                // wheel reading the odometer is NaN.
                var (odoM, odoTag) = WheelOdometer();
                var (verdict, gpsM, wheelM) = _jump.Judge(lp0.Seq, pt.Lat, pt.Lon, odoM, odoTag);
                if (verdict == CaptureJumpGuard.Verdict.Refuse)
                {
                    var ws = double.IsNaN(wheelM) ? (double?)null : wheelM;
                    DiagFileLog.Write("capture", "jump", $"skip: прыжок {gpsM / 1000:F1} км от точки следа {lp0.Seq}, колесо " +
                        (ws is { } wsv ? $"{wsv / 1000:F2} км" : "без показаний") + " — не беру");
                    Flash(pt.Lat, pt.Lon, false, "fast", L.F("capses.flash_jump", gpsM / 1000));
                    // The voice and log line go out only when TakeTold allows it, not for every
                    // refused fix.
                    if (_jump.TakeTold())
                    {
                        AppLog.Info("CAP", CaptureFormat.JumpRefusedLog(gpsM, ws));
                        Say(CaptureVoiceKind.Holes, CaptureFormat.JumpRefusedVoice(gpsM, ws));
                    }
                    return;
                }
                if (verdict == CaptureJumpGuard.Verdict.WheelOk)
                {
                    DiagFileLog.Write("capture", "jump", $"прыжок {gpsM / 1000:F1} км подтверждён колесом ({wheelM / 1000:F2} км) — беру");
                    AppLog.Info("CAP", $"прыжок GPS {gpsM / 1000:0.0} км подтверждён колесом ({wheelM / 1000:0.0} км) — беру");
                }
            }
        }

        // разрыв: долгая тишина и заметное расстояние от последней точки следа
        bool staleGap = _contour.Count > 0 && _lastPtUtc != DateTime.MinValue
            && (pt.Ts - _lastPtUtc).TotalSeconds > 120 && stepM > RingFreshMinM;
        var qualified = staleGap;
        // Эфир: первый разрыв после старта или паузы нормален; дальше — дыра на ходу.
        var hole = qualified && !_listenFresh && !_contour.SeamPending;
        // Захват поднят после смерти процесса и фикс свежий — дыра от смерти процесса.
        var deathHole = qualified && !hole && _deathPending && freshFix && !_contour.SeamPending;
        var wheelBefore = WheelOdometer();
        var odoBefore = wheelBefore.Km; var odoTagBefore = wheelBefore.Tag;
        // A seam gap marks the point as a break without making it a hole of any kind.
        if (!qualified && _contour.NeedsSeamGap(pt.Lat, pt.Lon))
        { qualified = true; DiagFileLog.Write("capture", "gap", $"шов после среза: {stepM:F0} м до последней точки следа — разрыв"); }
        // A qualified gap during listening-fresh that is neither a run nor a death hole is
        // recorded as a pause gap.
        var listening = qualified && _listenFresh && !hole && !deathHole;
        // вид разрыва: 1 — дыра на ходу, 2 — смерть процесса, 3 — после паузы, 0 — нет
        var holeKind = hole ? CaptureHoleKind.Run : deathHole ? CaptureHoleKind.Death : listening ? CaptureHoleKind.Pause : CaptureHoleKind.None;
        // Seconds since the last accepted point; 0 for the first point of the session.
        var silGap = _lastPtUtc == DateTime.MinValue ? 0.0 : (pt.Ts - _lastPtUtc).TotalSeconds;
        // номер точки — один источник для сервера и контура
        var seq = _sync is { } syncRef ? syncRef.Add(pt.Lat, pt.Lon, pt.Ts, qualified, odoBefore, odoTagBefore, holeKind) : ++_localSeq;
        _contour.ProofEnabled = CaptureTrackSync.ServerHoleProof;
        _contour.Add(pt.Lat, pt.Lon, pt.Ts, seq, qualified, odoBefore, odoTagBefore, holeKind);
        PersistStart();
        // An accepted point clears any armed jump, because the track has moved on.
        _jump.Reset();
        _lastStepM = stepM;
        if (hole)
        {
            _contour.MarkRunHole(seq, pt.Ts);
            // The hole list is saved right away, so a process death does not lose it.
            CaptureSession.SavedRunHoles = _contour.RunHolesText(300);
            DiagFileLog.Write("capture", "gap", $"дыра на ходу: {(pt.Ts - _lastPtUtc).TotalSeconds:F0} с, {stepM:F0} м — эфир слушали, это не пауза (seq={seq})");
        }
        if (deathHole)
        { _contour.MarkDeathHole(seq, pt.Ts); CaptureSession.SavedDeathHoles = _contour.DeathHolesText(300); _deathPending = false;
            var hs = (pt.Ts - _lastPtUtc).TotalSeconds;
            DiagFileLog.Write("capture", "gap", $"смерть процесса посреди захвата: {hs:F0} с, {stepM:F0} м (seq={seq})" +
                (CaptureHoleKind.Eligible(CaptureHoleKind.Death, hs) ? "" : " — дольше 2 ч: колесом не подтверждаю, это пауза"));
            AppLog.Info("CAP", $"смерть процесса посреди захвата: {hs/60:F0} мин, {stepM/1000:F1} км" +
                (CaptureHoleKind.Eligible(CaptureHoleKind.Death, hs) ? "" : " — дольше 2 ч, колесом не подтверждается"));
        }
        if (listening)
        { _contour.MarkPauseHole(seq, pt.Ts); CaptureSession.SavedPauseHoles = _contour.PauseHolesText(300);
            DiagFileLog.Write("capture", "gap", $"разрыв после паузы: {(pt.Ts - _lastPtUtc).TotalSeconds:F0} с, {stepM:F0} м (seq={seq})");
        }
        // The hole is remembered so CheckHoleVoice can speak once the wheel confirms it or the
        // wait runs out.
        if (hole || deathHole) { _holeVoiceSeq = seq; _holeVoiceTs = pt.Ts; }
        CheckHoleVoice(pt.Ts);
        // Two accepted points, or one fresh fix, end listening-fresh mode and the process-death
        // wait. Later stale gaps then count as run holes.
        if (++_acceptedSinceListen >= 2 || freshFix) { _listenFresh = false; _deathPending = false; }
        _lastPtUtc = pt.Ts;
        _accepted = new CaptureSpeedRef.Ref(pt.Lat, pt.Lon, pt.Ts, odoBefore, odoTagBefore);
        // Distance grows only on non-gap steps that CaptureContour.Ridden accepts, so a jump
        // across a gap does not count toward milestones.
        if (!qualified && CaptureContour.Ridden(stepM, silGap)) _distM += stepM;   // расстояние на ходу, не через разрыв
        // At a gap the time step is 0, so NoteWheel does not compute a GPS speed across the gap.
        var wheelDt = !qualified && _lastWheelTs != DateTime.MinValue ? (pt.Ts - _lastWheelTs).TotalSeconds : 0.0;
        NoteWheel(stepM, wheelDt);
        _lastWheelTs = pt.Ts;
        _acceptedTotal++;
        // The flush is started without waiting once the sync object says it is due, and carries
        // the device name.
        if (_sync?.FlushDue == true) _ = _sync.FlushAsync(DeviceName());
        RaisePulseIfDue();
        RaiseDiag();
        Flash(pt.Lat, pt.Lon, true, "", accM is { } e0 ? L.F("capses.flash_m", e0) : "");
        LoopProgress?.Invoke(this, Loop);
        DiagFileLog.Write("capture", "pt", $"#{_contour.Count} seq={seq}{(qualified ? " РАЗРЫВ" : "")} {pt.Lat:F6},{pt.Lon:F6} " +
            $"acc={accM?.ToString("F0") ?? "-"} age={age}ms");

        // территория: загрузка по месту + выезд/въезд
        var fetch = !_terr.IsEmpty && HaversineM(_terrLat, _terrLon, pt.Lat, pt.Lon) > 2000;
        var firstTry = _terr.IsEmpty && DateTime.UtcNow >= _terrNextTryUtc;
        if ((_terrNeedRefresh || fetch || firstTry) && !_terrLoading)
        {
            _terrLoading = true; _terrNeedRefresh = false;
            _terrNextTryUtc = DateTime.UtcNow.AddSeconds(60);
            _ = RefreshTerritoryAsync(pt.Lat, pt.Lon);
        }
        // Leave and return tracking only runs when land is loaded. Otherwise the tick goes
        // straight to the closure search.
        if (!_terr.IsEmpty)
        {
            var inside = _terr.Contains(pt.Lat, pt.Lon);
            double away = _terr.DistanceToEdgeM(pt.Lat, pt.Lon);
            _insideNow = inside;
            // During a vylazka, land that belongs to a loop of the same vylazka does not count as
            // a return; VylazkaRule decides.
            var entered = _leftTerr ? _vylazka.IsReturn(inside, pt.Lat, pt.Lon) : inside;   // земля петли этой же вылазки — не возврат
            if (inside && !_leftTerr && _contour.Count > 0)
                _lastInsideSeq = _contour.SeqAt(_contour.Count - 1);
            if (_leftTerr && inside && !entered && !_suppressNoted)
            { _suppressNoted = true; DiagFileLog.Write("capture", "terr", $"на земле петли этой же вылазки — не возврат, вылазка продолжается (петель {_vylazka.LoopCount})"); }

            // On own land with no vylazka and no held contour, the tick ends here. No closure or
            // ring is searched.
            if (inside && !_leftTerr && !_terrHoldContour)
            {
                _outsideCount = 0; _maxAwayM = 0;
                _contour.ForgetLeave();
                return;
            }

            if (!entered)
            {
                _outsideCount++;
                if (away > _maxAwayM) _maxAwayM = away;
                // Example: with a 200 m threshold, three outside points whose farthest distance is
                // 250 m mark leaving. Three points hugging the edge at 40 m do not.
                if (!_leftTerr && _outsideCount >= TerrMinOutsidePoints && _maxAwayM >= _terrAwayM)
                {
                    _leftTerr = true;
                    _terrHoldContour = false;
                    _terrNoNetTries = 0;
                    // When no inside point was seen this session, the last point on land is found
                    // by scanning back.
                    if (_lastInsideSeq <= 0) _lastInsideSeq = LastSeqOnLand();
                    var nextPiece = _vylazka.KeepLeave && _contour.HasLeaveMark;
                    // A continuing vylazka keeps its old leave mark. Otherwise the mark is placed
                    // at the last point on land.
                    var leaveSeq = !nextPiece && _contour.MarkLeaveAtSeq(_lastInsideSeq);
                    DiagFileLog.Write("capture", "terr", $"выехал с территории: точек {_outsideCount}, отъезд {_maxAwayM:F0}m" +
                        (nextPiece ? $"; вылазка продолжается с #{_contour.LeaveIndex}" : leaveSeq ? $"; метка выезда — последняя точка на земле #{_contour.LeaveIndex}" : $"; точки на земле нет — метка здесь #{_contour.LeaveIndex}"));
                    Say(CaptureVoiceKind.LeaveReturn, ClanRules.LeftLand(_clanLand));
                }
            }
            else if (_leftTerr && DateTime.UtcNow >= _terrRetryAfterUtc)
            {
                // The vylazka starts at the leave mark, or else where the track last left its own
                // land. The range sent never reaches back past the pause floor.
                var vylazkaStart = _contour.HasLeaveMark ? _contour.LeaveIndex
                    : Math.Max(0, CaptureCloseTargets.OwnLandFrom(_contour, _contour.Points, _terr));
                var floorSeq = Math.Max(vylazkaStart, _contour.PauseFloor);
                // A return that lands right after a long run hole waits one more point before
                // anything is sent.
                if (_contour.EndsInLongHole)
                {
                    DiagFileLog.Write("capture", "terr", "вернулся на территорию сразу после долгой дыры на ходу — жду следующую точку");
                    return;
                }
                // Вылазку, которую ломают дыры на ходу, не отправляем.
                var broken = _contour.HolesBreak(vylazkaStart);
                // A vylazka broken by run holes is dropped without a request. The contour is held,
                // and a new leave mark is taken from the current point.
                if (broken.Broken)
                {
                    DiagFileLog.Write("capture", "terr", $"вернулся на территорию: вылазку с #{floorSeq} ломают дыры на ходу — {broken.SilentM:F0} м без связи из {broken.LoopM:F0} м; не отправляю, вылазка снята (метка до следующего выезда)");
                    Say(CaptureVoiceKind.LeaveReturn, CaptureFormat.VylazkaHolesVoice(broken.SilentM, broken.LoopM));
                    StatusChanged?.Invoke(this, CaptureFormat.VylazkaHolesShort(broken.SilentM, broken.LoopM));
                    _vylazka.Clear();
                    _leftTerr = false; _outsideCount = 0; _maxAwayM = 0; _terrHoldContour = true;
                    _lastInsideSeq = _contour.SeqAt(_contour.Count - 1);
                    LoopProgress?.Invoke(this, Loop);
                    RaiseDiag();
                    return;
                }
                var from = _contour.FloorFor(vylazkaStart);
                // Fewer than four points cannot form a loop. The return is reset without asking
                // the server.
                if (_contour.Count - from < 4)
                {
                    DiagFileLog.Write("capture", "terr", $"вернулся на территорию: вылазка с #{from} короче 4 точек — не отправляю");
                    ResetAfterTerritoryTry(pt, territory: true);
                    return;
                }
                DiagFileLog.Write("capture", "terr", $"вернулся на территорию: вылазка с #{from}, точек {_contour.Count - from}, " +
                    $"отъезд {_maxAwayM:F0}m" + (from > floorSeq ? $" (край у долгой дыры на ходу — с #{from})" : ""));
                var edge = _contour.DtoAt(from);
                var sameLand = edge is not null && VylazkaRule.LeavePieceOf(_terr, edge.Lat, edge.Lon, pt.Lat, pt.Lon) == "same";
                // The return phrase is spoken only on the first try and only when both ends lie on
                // the same land piece.
                if (_terrNoNetTries == 0 && sameLand)
                    Say(CaptureVoiceKind.LeaveReturn, ClanRules.BackOnLand(_clanLand));
                await SubmitAsync(pt, territory: true, from, ringFound: false);
                return;
            }
        }

        // Near a recent server refusal the guard blocks closure and ring attempts. The reason is
        // shown in the diagnostic line.
        if (_rejectGuard is not null && !_rejectGuard.Allow(pt.Lat, pt.Lon, DateTime.UtcNow))
        {
            _guardWhy = _rejectGuard.Why(pt.Lat, pt.Lon, DateTime.UtcNow);
            RaiseDiag();
            return;
        }
        _guardWhy = "";
        // FindClosure looks for an earlier point within the closure distance, at least the
        // configured number of points back. A negative result means no loop.
        var closeIdx = _contour.FindClosure(pt.Lat, pt.Lon, _closeM, _loopMinPointsBack);
        // петли нет — пробуем кольцо об землю
        if (closeIdx < 0)
        {
            await MaybeRingAsync(pt);
            return;
        }

        DiagFileLog.Write("capture", "loop", $"close at #{closeIdx}, points={_contour.Count - closeIdx} (в следе всего {_contour.Count})");
        // то же замыкание в тихом окне — без запроса
        if (closeIdx == _closureQuietHit && DateTime.UtcNow < _closureQuietUntil)
        {
            _guardWhy = L.T("capses.guard_quiet");
            RaiseDiag();
            return;
        }
        var gapLoop = _contour.GapInLoopM(closeIdx);
        if (gapLoop > 1)
            DiagFileLog.Write("capture", "loop", $"в петле дыра {gapLoop:F0} м из {_contour.LoopLengthM(closeIdx):F0} м — достроим прямой");
        // The loop area and the time since the last credit go to CaptureLoopGate. A refusal opens
        // the quiet window, and a too-small loop is remembered for CloseRefusal.
        var loopAreaM2 = CaptureLoopGate.AreaM2(_contour.PeekLoop(closeIdx));
        var sinceLoopSec = _lastLoopUtc == DateTime.MinValue ? -1 : (DateTime.UtcNow - _lastLoopUtc).TotalSeconds;
        var gateVerdict = CaptureLoopGate.Judge(loopAreaM2, sinceLoopSec, _minAreaM2);
        if (gateVerdict != LoopGate.Send)
        {
            _gateWhy = CaptureLoopGate.Why(gateVerdict, loopAreaM2, _minAreaM2);
            if (gateVerdict == LoopGate.TooSmall)
            {
                _smallLoopM2 = loopAreaM2;
                _smallLoopUtc = DateTime.UtcNow;
            }
            DiagFileLog.Write("capture", "gate", _gateWhy);
            QuietClosure(closeIdx, "ворота: " + _gateWhy);
            RaiseDiag();
            return;
        }
        _gateWhy = "";
        // When the loop has a gap, the operator is told before the request how much of it will be
        // bridged by a straight line.
        if (gapLoop > 1)
            Say(CaptureVoiceKind.StartStop, CaptureFormat.LoopGapPhrase(gapLoop, _contour.SilentGapInLoopM(closeIdx)));
        StatusChanged?.Invoke(this, L.T("capses.loop_closed"));
        await SubmitAsync(pt, territory: false, closeIdx, ringFound: false);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>Итог отправки петли на сервер.</summary>
    private enum SubmitOutcome { Credited, Rejected, NoNet, Skipped }

    /// <summary>
    /// Кольцо об землю: кусок следа, который вместе с границей своей земли замыкает площадь.
    /// Решённый сервером диапазон больше не пробуем.
    /// </summary>
    private async Task MaybeRingAsync(CapturePointDto pt)
    {
        // Rings are searched at most every RingEverySec. After the first search, a new one also
        // waits until the track has grown by RingGrowPoints, for example 40 seen and 45 now is
        // skipped.
        if (_terr.IsEmpty) return;     // до загрузки территории кольцо не с чем замыкать
        if (_contour.Count < 4) return;
        var now = DateTime.UtcNow;
        if (_lastRingUtc != DateTime.MinValue && (now - _lastRingUtc).TotalSeconds < RingEverySec) return;
        if (_contour.Count - _ringSeenCount < RingGrowPoints && _ringSeenCount > 0) return;
        _lastRingUtc = now; _ringSeenCount = _contour.Count;
        var sinceLoop = _lastLoopUtc == DateTime.MinValue ? -1 : (now - _lastLoopUtc).TotalSeconds;
        var v = _contour.Snapshot();
        var pts = v.Points;
        var breaks = _contour.RingBreaks();   // сеансы и трещины по времени
        // Rings that end before the pause floor are ignored. Rings that cross it must have enough
        // fresh track after it.
        var pause = _contour.PauseFloor;   // кольцо не дальше паузы
        var seams = _contour.SeamLinks(SeamNearestEdge, 0);
        var trails = CaptureRingFinder.FindNew(pts, _terr.Boundaries(), 10, 1000, breaks,
            seams.Count > 0 ? seams : null);
        CaptureTrailRing? ring = null;
        (int From, int To) sig = (0, 0);
        foreach (var tr in trails)
        {
            if (tr.To < pause) continue;   // кольцо целиком до паузы
            if (tr.From < pause)
            {
                // кольцо через паузу — только если после паузы набралось достаточно следа
                if (tr.To - pause + 1 < RingFreshMinPoints || _contour.LengthBetweenM(pause, tr.To) < RingFreshMinM) continue;
                if (tr.To - tr.From + 1 > RingMaxPoints) continue;
            }
            // The key is the pair of point sequences, not indexes, so it stays valid after points
            // are removed from the contour.
            var sgm = (_contour.SeqAt(tr.From), _contour.SeqAt(tr.To));
            if (_ringRefused.Contains(sgm)) continue;
            if (_ringRetryAt.TryGetValue(sgm, out var retryAt) && DateTime.UtcNow < retryAt) continue;
            // The first candidate not already settled and not waiting for a retry is taken; the
            // rest wait for later searches.
            ring = tr; sig = sgm; break;
        }
        // Candidates that were all refused or are waiting leave a reason in the diagnostic line.
        // With no candidates the reason is cleared.
        if (ring is null) { _ringWhy = trails.Count > 0 ? "кольцо об землю не принято сервером — жду, пока изменится" : ""; return; }
        var rg = ring.Value;
        // A ring goes through the same size and timing gate as an ordinary loop.
        var gate = CaptureLoopGate.Judge(rg.AreaM2, sinceLoop, _minAreaM2);
        if (gate != LoopGate.Send)
        {
            _ringWhy = "кольцо об землю " + CaptureLoopGate.Why(gate, rg.AreaM2, _minAreaM2);
            DiagFileLog.Write("capture", "ring", _ringWhy);
            RaiseDiag();
            return;
        }
        _ringWhy = $"кольцо об землю ~{rg.AreaM2:F0} м²";
        DiagFileLog.Write("capture", "ring", $"{_ringWhy}, ячейка {rg.CellM:F0} м, кусок следа #{rg.From}–#{rg.To} из {_contour.Count} точек");
        // говорим и показываем до запроса
        StatusChanged?.Invoke(this, L.T("capses.ring_credit"));
        var outcome = await SubmitAsync(pt, territory: false, rg.From, ringFound: true, ringEstM2: rg.AreaM2, lastIndex: rg.To, acrossPause: rg.From < pause);
        // A ring the server credited or refused is never tried again. A no-answer on a ring that
        // crosses the pause floor is retried after RingRetryMin minutes; other no-answer rings
        // wait for the next search.
        if (outcome is SubmitOutcome.Credited or SubmitOutcome.Rejected) _ringRefused.Add(sig);   // принято или отказано — больше не пробуем
        else if (outcome == SubmitOutcome.NoNet && rg.From < pause) _ringRetryAt[sig] = DateTime.UtcNow.AddMinutes(RingRetryMin);
    }


    /// <summary>
    /// Sends the contour range from hit to lastIndex, or to the end of the track, as one loop
    /// request. It then applies the answer to the contour, the server track and the vylazka state.
    /// The outcome tells the caller whether the range is settled.
    /// </summary>
    private async Task<SubmitOutcome> SubmitAsync(CapturePointDto pt, bool territory, int hit,
        bool ringFound = false, CapturePointDto? extra = null, int lastIndex = -1, double ringEstM2 = 0, bool manual = false, bool acrossPause = false)
    {
        if (territory)
            StatusChanged?.Invoke(this, (_clanLand ? L.T("capses.back_clan") : L.T("capses.back_own")) + L.T("capses.credit_tail"));
        // A negative hit is sent from the first point.
        if (hit < 0) hit = 0;
        // lastIndex is capped at the last trail index.
        var last0 = lastIndex >= 0 ? Math.Min(lastIndex, _contour.Count - 1) : _contour.Count - 1;
        var (loopPts, loopBreaks, loopHoles, ctxBefore, ctxAfter, loopSeams) = _contour.PeekRangeWithSeams(hit, last0);
        // The extra point, a land point from a manual Land target, is added after the track range
        // and gets no ProofAfter context.
        if (extra is not null) loopPts.Add(extra);

        // кусок земли, к которому относится петля: сервер сам или по первой точке петли
        string? ServerLeavePiece(string? fromServer) => territory ? fromServer
            ?? (loopPts.Count > 0 ? VylazkaRule.LeavePieceOf(_terr, loopPts[0].Lat, loopPts[0].Lon, pt.Lat, pt.Lon) : "none")
            : null;

        // метка выезда — чтобы понять, начинается ли петля у неё
        CapturePointDto? leaveMark = null;
        if (_contour.HasLeaveMark)
        { var pts0 = _contour.Points; var li = _contour.LeaveIndex; if (li >= 0 && li < pts0.Count) leaveMark = pts0[li]; }
        var loopNearLeave = !territory && loopPts.Count > 0 && VylazkaRule.LoopNearLeave(loopPts[0].Lat, loopPts[0].Lon, leaveMark);
        // Fewer than four points is skipped without a request. A territory try is still reset so
        // the vylazka does not retry forever.
        if (loopPts.Count < 4) { ResetAfterTerritoryTry(pt, territory); return SubmitOutcome.Skipped; }

        // границы среза — номерами точек, чтобы срез не зависел от локального следа
        var trimFrom = _contour.Count == 0 ? (int?)null : _contour.SeqAt(hit) + 1;
        var trimTo = _contour.SeqAt(last0);
        var keep = _contour.StartSeq > 0 ? _contour.StartSeq : (int?)null;
        var api = _sync;
        // Hold is paired with the release in finally and brackets the credit, from the flush
        // through applying the answer.
        api?.Hold(true);
        try
        {
        if (api is not null)
        {
            // сервер должен видеть все точки до зачёта
            await api.FlushForCreditAsync(5);
        }
        var (ok, reject) = await _api.SubmitCaptureLoopAsync(new CaptureLoopRequest(loopPts, territory ? "territory" : null,
                MinAreaM2: _minAreaM2 > 0 ? _minAreaM2 : null,
                TrackId: api?.TrackId, TrimFromSeq: trimFrom, Wheel: WheelProof(),
                RingFound: ringFound, TrimToSeq: trimTo, KeepSeq: keep > 0 ? keep : null, TrimLandOnly: true,
                Breaks: loopBreaks.Length > 0 ? loopBreaks : null,
                ProofHoles: loopHoles.Length > 0 ? loopHoles : null,
                ProofBefore: ctxBefore.Count > 0 ? ctxBefore : null,
                ProofAfter: ctxAfter.Count > 0 && extra is null ? ctxAfter : null,
                DissolveInside: !territory && !ringFound,
                AcrossPause: ringFound && acrossPause,
                Seams: loopSeams.Length > 0 ? loopSeams : null));
        // When neither an answer nor a refusal came back, the sent range is marked unsent from its
        // first sequence, so a later upload repeats it.
        if (ok is null && reject is null && trimFrom is int fromSeq)
        {
            if (api is not null) await api.MarkUnsentFromAsync(fromSeq);
        }
        // A stopped session does not apply a missing answer. A credit that still arrived after
        // Stop is applied below.
        if (!_running && ok is null) return SubmitOutcome.Skipped;   // stopped mid-flight

        if (ok is not null)
        {
            List<int> trimmed;
            int? creditFrom = null;
            string how;
            // Trimmed sequences come from the server when it sends them. Otherwise land is tested
            // locally, or nothing is trimmed if there is no server track.
            if (ok.TrimmedSeqs is not null)
            {
                trimmed = ok.TrimmedSeqs.ToList();
                how = "землю решил сервер";
            }
            else if (trimFrom is int tf)
            {
                // сервер срез не вернул — сверяем с землёй сами
                var (landFree, landWhy) = await LandTestAsync(loopPts, ok);
                trimmed = _contour.LandSeqs(hit, last0, landFree);
                creditFrom = tf;
                how = "старый сервер: " + landWhy;
            }
            else
            {
                trimmed = new List<int>();
                how = "трека на сервере нет";
            }
            // Removing credited points leaves gaps. Their sequences are passed to the server track
            // together with the gained area.
            var del = _contour.RemoveSeqs(trimmed);
            // The speed reference moves to the submitted point, unless the accepted reference
            // already has that timestamp.
            _lastPtUtc = pt.Ts; _accepted = _accepted is CaptureSpeedRef.Ref r && r.Ts == pt.Ts ? r
                : new CaptureSpeedRef.Ref(pt.Lat, pt.Lon, pt.Ts, double.NaN, 0);
            if (api is not null) await api.ApplyCreditAsync(trimmed, del.GapSeqs, ok.GainedM2, creditFrom);
            DiagFileLog.Write("capture", "loop", $"зачтено {ok.GainedM2:F0} м2; землёй стали точек {del.Removed} из куска #{hit}–#{last0} ({how}); " +
                $"разрывов {del.GapSeqs.Count}; в следе точек {_contour.Count}, {_contour.LengthM()/1000:F1} км" +
                VylazkaRule.RingVsCredit(ringFound, ringEstM2, ok.GainedM2));
            // After Stop the credit is still reported to listeners, but no session state is
            // changed.
            if (!_running) { LoopCaptured?.Invoke(this, ok); return SubmitOutcome.Credited; }   // stopped mid-flight
            _terrNeedRefresh = true; _terrNoNetTries = 0;
            var leavePiece = ServerLeavePiece(ok.LeavePiece);
            var keepLeave = _leftTerr || _vylazka.KeepLeave;
            // A loop on the road, or a return on another piece of own land, keeps the vylazka and
            // its leave mark. Any other credit ends it and forgets the mark.
            if (VylazkaRule.KeepsVylazka(keepLeave, territory, leavePiece, loopNearLeave))
            {
                // зачёт по дороге или на другом куске своей земли — вылазка продолжается
                var appended = _vylazka.AddGained(ok.GainedGeoJson);
                if (VylazkaRule.KeepLoopPolygon(territory, appended))
                    _vylazka.AddLoop(loopPts);
                if (territory) { _vylazka.HoldLeave(); _leftTerr = false; _outsideCount = 0; _maxAwayM = 0; _terrHoldContour = true; }
                DiagFileLog.Write("capture", "terr", $"{(territory ? "зачтено на другом куске земли (" + leavePiece + ")" : "петля по дороге")}: вылазка продолжается с #{(_contour.HasLeaveMark ? _contour.LeaveIndex : -1)}, петель в ней {_vylazka.LoopCount}");
            }
            else
            {
                _leftTerr = false; _outsideCount = 0; _maxAwayM = 0; _vylazka.Clear(); _suppressNoted = false;
                _contour.ForgetLeave();   // вылазка кончилась
            }
            // A credit clears the retry wait, the last refusal, the gate and ring reasons, the
            // wheel proof and the reject guard. The next loop therefore starts from clean
            // counters.
            _terrRetryAfterUtc = DateTime.MinValue;
            _lastReject = "";
            _lastLoopUtc = DateTime.UtcNow; _gateWhy = ""; _smallLoopM2 = 0;
            _ringWhy = ""; _ringSeenCount = 0;
            ResetWheelProof();
            _rejectGuard?.Reset();   // принято — зона отказа в прошлом
            LoopCaptured?.Invoke(this, ok);
            LoopProgress?.Invoke(this, Loop);
            return SubmitOutcome.Credited;
        }

        if (reject is not null)
        {
            // A refusal can still trim points that dissolved inside own land. They are removed
            // locally and reported to the track with zero area.
            if (reject.TrimmedSeqs is { Length: > 0 } rts)
            {
                var del = _contour.RemoveSeqs(rts);
                if (api is not null) await api.ApplyCreditAsync(rts, del.GapSeqs, 0, null);
                DiagFileLog.Write("capture", "loop", $"петля внутри своей земли растворилась: точек {del.Removed}, разрывов {del.GapSeqs.Count}; в следе {_contour.Count}");
            }
            _lastReject = reject.Message;
            LoopRejected?.Invoke(this, reject);
            RaiseDiag();
            // отказ — не сбой связи
            _terrNoNetTries = 0;
            var kept = false;
            if (territory)
            {
                var leavePiece = ServerLeavePiece(reject.LeavePiece);
                _vylazka.NoteTerritoryReject(reject.Code, leavePiece);
                kept = _vylazka.KeepLeave;
                DiagFileLog.Write("capture", "terr", $"возврат на землю: отказ {reject.Code}, кусок {leavePiece}" + (kept ? " — вылазка продолжается" : " — вылазка кончилась"));
            }
            if (territory)
                ResetAfterTerritoryTry(pt, territory: true);
            // Ordinary loop refusals arm the reject guard at this point. A refused pause-crossing
            // ring does not.
            if (!territory && reject.Code is not "ring_open")
                _rejectGuard?.NoteReject(pt.Lat, pt.Lon, DateTime.UtcNow);
            // The server message is used without its trailing dots and spaces, so the suffixes
            // below join it cleanly.
            var why = (reject.Message ?? L.T("voice.capsess.reject_fallback")).TrimEnd('.', ' ');
            switch (reject.Code)
            {
                case "loop_gap_too_far":
                    Say(CaptureVoiceKind.Reject, why + ". Контур цел");
                    break;
                case "loop_territory_open":
                {
                    // другой кусок своей земли — молчим
                    if (!manual && territory && ServerLeavePiece(reject.LeavePiece) == "other")
                    {
                        DiagFileLog.Write("capture", "terr", "другой кусок своей земли — молчу (П11)");
                        break;
                    }
                    Say(CaptureVoiceKind.Reject, why + (kept ? ". Вылазка продолжается" : ". Вылазка закончилась, след цел"));
                    break;
                }
                case "ring_open":
                    // кольцо через паузу не прошло проверку сервера — оператору не говорим
                    DiagFileLog.Write("capture", "ring", "кольцо через паузу сервер не замкнул — молчу (П14)");
                    break;
                case "loop_nothing_new":
                    if (reject.TrimmedSeqs is { Length: > 0 })
                        Say(CaptureVoiceKind.Reject, why);
                    else
                        Say(CaptureVoiceKind.Reject, why + L.T("voice.capsess.reject_default"));
                    break;
                case "loop_too_fast":
                case "loop_invalid":
                    Say(CaptureVoiceKind.Reject, why + L.T("voice.capsess.reject_loop_a") + L.T("voice.capsess.reject_loop_b"));
                    break;
                default:
                    Say(CaptureVoiceKind.Reject, why + L.T("voice.capsess.reject_default"));
                    break;
            }
            return SubmitOutcome.Rejected;
        }

        // нет связи — контур держим, не режем: перезалив догонит
        StatusChanged?.Invoke(this, L.T("capses.no_net_loop"));
        if (territory)
        {
            // Example with TerritoryNoNetMax 3: the first two no-answer returns wait
            // TerritoryRetrySec before retrying; the third holds the vylazka and resets the return
            // state.
            if (++_terrNoNetTries >= TerritoryNoNetMax)
            {
                DiagFileLog.Write("capture", "terr", $"возврат на землю: {_terrNoNetTries} попытки без ответа сервера — вылазку держу до следующего возврата");
                _terrNoNetTries = 0;
                _vylazka.HoldLeave();          // петля вылазки без зачёта — держим до следующего возврата
                ResetAfterTerritoryTry(pt, territory: true);
            }
            else _terrRetryAfterUtc = DateTime.UtcNow.AddSeconds(TerritoryRetrySec);
        }
        // An ordinary loop enters its quiet window. A ring only logs here, since MaybeRingAsync
        // decides whether it is retried.
        if (!ringFound) QuietClosure(hit, "нет связи");
        else DiagFileLog.Write("capture", "ring", ringEstM2 > 0
            ? $"кольцо об землю ~{ringEstM2:F0} м²: сервер не ответил (нет связи или ошибка сервера) — попробую снова"
            : "кольцо об землю («Замкнуть»): сервер не ответил (нет связи или ошибка сервера) — само не повторится");
        return SubmitOutcome.NoNet;   // сервер не подтвердил — счёта нет
        }
        finally { api?.Hold(false); }
    }

    /// <summary>
    /// Сервер срез не вернул: какие точки петли стали землёй. Сначала свежая земля с сервера,
    /// затем прирост из ответа со снимком земли; иначе землёй считается вся петля.
    /// </summary>
    private async Task<(Func<double, double, bool>? Land, string Why)> LandTestAsync(IReadOnlyList<CapturePointDto> loop, CaptureLoopResponse ok)
    {
        // Returns a test of which loop points became land when the server sent no trim list. It
        // tries fresh land from the server within 8 s, then the gained area together with the
        // loaded land. With neither, it returns null and the whole loop counts as land.
        var why = "";
        try
        {
            // A null box is logged as the loop being larger than 25 km, and no server request is
            // made.
            var box = CaptureLand.Box(loop);
            if (box is { } b)
            {
                var mineTask = _api.GetCaptureMineAsync(b.Item1, b.Item2, b.Item3);
                if (await Task.WhenAny(mineTask, Task.Delay(8000)) == mineTask)
                {
                    var land = CaptureTerritory.FromGeoJson((await mineTask)?.GeoJson);
                    if (!land.IsEmpty) return (CaptureLand.Test(land, 15), "сверено с землёй после зачёта");
                    why = "земли в ответе нет";
                }
                else why = "земля не пришла за 8 с";
            }
            else why = "петля больше 25 км";
        }
        catch (Exception mx) { why = "сверка не вышла (" + mx.GetType().Name + ")"; }
        var fresh = CaptureTerritory.FromGeoJson(ok.GainedGeoJson);
        if (!fresh.IsEmpty && !_terr.IsEmpty)
            return (CaptureLand.Test(fresh, _terr, 15), why + " — сверено с приростом и снимком земли");
        return (null, why + " — землёй считается вся петля");
    }

    private void QuietClosure(int hit, string why)
    {
        // The closure index is remembered with its end time. TickAsync skips the same index until
        // then.
        _closureQuietHit = hit; _closureQuietUntil = DateTime.UtcNow.AddSeconds(ClosureQuietSec);
        DiagFileLog.Write("capture", "loop", $"замыкание #{hit} не прошло ({why}) — тихое окно {ClosureQuietSec} с");
    }

    /// <summary>Номер последней точки следа на своей земле (не дальше паузы, до 3000 точек назад).</summary>
    private int LastSeqOnLand()
    {
        // Scans back from the newest point, no further than the pause floor and at most 3000
        // points. It returns 0 when no land is loaded or no point lies on it.
        if (_terr.IsEmpty) return 0;
        var pts = _contour.Points;
        for (int i = pts.Count - 1, scanned = 0; i >= Math.Max(0, _contour.PauseFloor) && scanned < 3000; i--, scanned++)
            if (_terr.Contains(pts[i].Lat, pts[i].Lon)) return _contour.SeqAt(i);
        return 0;
    }

    /// <summary>
    /// После попытки возврата на землю: вылазка снята, контур держится за машиной.
    /// Метку выезда забываем, только если вылазка кончилась.
    /// </summary>
    private void ResetAfterTerritoryTry(CapturePointDto pt, bool territory)
    {
        // Only territory tries reset the vylazka state. The contour is then held until the rider
        // leaves again.
        if (!territory) return;
        _leftTerr = false; _outsideCount = 0; _maxAwayM = 0; _terrHoldContour = true;
        if (!_vylazka.KeepLeave) _contour.ForgetLeave();
        LoopProgress?.Invoke(this, Loop);
        RaiseDiag();
    }

    /// <summary>
    /// Кнопка оператора «Замкнуть»: зачёт о первую найденную цель. Нечего замыкать — говорим почему.
    /// </summary>
    public async Task<bool> CloseNowAsync()
    {
        // Fewer than four points, or an empty track, is refused and the reason is spoken, before
        // waiting for the busy flag.
        if (!_running) return false;
        if (_contour.Last is null || _contour.Count < 4) { RefuseClose(); return false; }
        if (!await EnterManualAsync()) return false;
        try
        {
            var targets = CloseTargets();
            if (targets.Count == 0) { RefuseClose(); return false; }
            // The first target in the list is used; CaptureCloseTargets decides the order.
            return await CloseToCoreAsync(targets[0]);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>Цели «Замкнуть». Пустой список — замыкать нечего.</summary>
    public List<CloseTarget> CloseTargets()
    {
        // An empty list also stands for an error in target search. The error type is only logged.
        if (!_running || _contour.Count < 4) return new List<CloseTarget>();
        try { return CaptureCloseTargets.Find(_contour, _terr, _minAreaM2, _loopMinPointsBack); }
        catch (Exception cf) { DiagFileLog.Write("capture", "loop", "цели «Замкнуть» не посчитались: " + cf.GetType().Name); return new List<CloseTarget>(); }
    }

    /// <summary>
    /// Зачёт о цель, выбранную на экране: из текущих целей того же вида берётся ближайшая к точке касания.
    /// </summary>
    public async Task<bool> CloseToAsync(CloseTargetKind kind, int index, double lat, double lon)
    {
        if (!_running || _contour.Count < 4) return false;
        if (!await EnterManualAsync()) return false;
        try
        {
            var targets = CloseTargets();
            CloseTarget? chosen = null; var best = double.MaxValue;
            // Picks the nearest target of the requested kind within RingFreshMinM of the tap. The
            // index argument appears only in the log line.
            foreach (var tg in targets)
            {
                if (tg.Kind != kind) continue;
                var d = Haversine.M(tg.Lat, tg.Lon, lat, lon);
                if (d > RingFreshMinM || d >= best) continue;
                best = d; chosen = tg;
            }
            if (chosen is null)
            {
                DiagFileLog.Write("capture", "loop", $"«Замкнуть» о выбранную цель ({kind}, #{index}): цель больше не подходит — целей сейчас {targets.Count}");
                Say(CaptureVoiceKind.StartStop, CaptureFormat.CloseTargetGone, pressed: true);
                StatusChanged?.Invoke(this, CaptureFormat.CloseTargetGone);
                return false;
            }
            return await CloseToCoreAsync(chosen);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private async Task<bool> EnterManualAsync()
    {
        // ручной зачёт ждёт освобождения тика, но не дольше 5 с
        for (var i = 0; i < 50; i++)
        {
            if (Interlocked.CompareExchange(ref _busy, 1, 0) == 0) return true;
            await Task.Delay(100);
        }
        DiagFileLog.Write("capture", "loop", "«Замкнуть»: идёт зачёт — не дождался 5 с");
        Say(CaptureVoiceKind.StartStop, CaptureFormat.CloseBusy, pressed: true);
        StatusChanged?.Invoke(this, CaptureFormat.CloseBusy);
        return false;
    }

    private async Task<bool> CloseToCoreAsync(CloseTarget t)
    {
        // The loop closes at the last track point, not at a new fix.
        if (_contour.Last is not { } last) return false;
        var pt = new CapturePointDto(last.Lat, last.Lon, last.Ts, null, null);
        string? bwsuf = null;
        // For targets other than the start, any break that separates the track from its start is
        // added to the spoken phrase.
        if (t.Kind != CloseTargetKind.Start)
        {
            try
            {
                var bw = CaptureCloseTargets.WhyNothing(_contour, _terr);
                bwsuf = CaptureFormat.StartBreakVoice(bw);
                if (bwsuf is not null)
                    DiagFileLog.Write("capture", "loop", $"«Замкнуть»: старт в {bw.StartGapM:F0} м за разрывом следа ({bw.Kind}, {bw.PauseJumpM:F0} м) — говорю об этом");
            }
            catch { bwsuf = null; }
        }
        DiagFileLog.Write("capture", "loop", $"«Замкнуть» о {t.Kind}: {t.DistM:F0} м, оценка {t.AreaM2:F0} м², точка #{t.Index}, в следе {_contour.Count}");
        Say(CaptureVoiceKind.StartStop, CaptureFormat.CloseToVoice(t) + (bwsuf is null ? "" : ". " + bwsuf), pressed: true);
        StatusChanged?.Invoke(this, CaptureFormat.CloseToShort(t));
        switch (t.Kind)
        {
            // OwnLand targets are sent as manual territory loops. Land targets add the tapped land
            // point and start from the target index, or else from the later of the session start
            // and the ring floor.
            case CloseTargetKind.OwnLand: await SubmitAsync(pt, true, t.Index, false, manual: true); break;
            case CloseTargetKind.Trace: await SubmitAsync(pt, false, t.Index, false); break;
            case CloseTargetKind.Land: await SubmitAsync(pt, false, t.Index >= 0 ? t.Index : Math.Max(Math.Max(0, _contour.StartIndex), _contour.RingFloor),
                                                 ringFound: true, extra: new CapturePointDto(t.Lat, t.Lon, last.Ts, null, null)); break;
            default: await SubmitAsync(pt, false, Math.Max(0, t.Index), false); break;
        }
        return true;
    }

    /// <summary>Почему «Замкнуть» нечего замкнуть; недавняя слишком маленькая петля — с её размером и порогом.</summary>
    public CloseRefuse CloseRefusal()
    {
        try
        {
            var r = CaptureCloseTargets.WhyNothing(_contour, _terr);
            // A too-small loop refused in the last SmallLoopFreshSec is added with its area and
            // the floor. The operator then hears why nothing closes.
            if (_smallLoopM2 > 0 && (DateTime.UtcNow - _smallLoopUtc).TotalSeconds <= SmallLoopFreshSec)
                r = r with { SmallLoopM2 = _smallLoopM2, FloorM2 = CaptureCloseTargets.Floor(_minAreaM2) };
            return r;
        }
        catch { return CloseRefuse.NotRunning; }
    }

    /// <summary>«Замкнуть» не нашёл цели: пишем в лог, говорим и показываем причину.</summary>
    private void RefuseClose()
    {
        // The reason is logged, spoken even if a repeat, shown, and raised as CloseRefused; a
        // failing handler does not stop the refusal.
        var r = CloseRefusal();
        DiagFileLog.Write("capture", "loop", $"«Замкнуть»: в 500 м не обо что ({r.Kind}, до старта {r.StartGapM:F0} м" +
            (CaptureFormat.IsSmallLoop(r) ? $"; петля {r.SmallLoopM2:F0} м² меньше порога {r.FloorM2:F0} м²" : "") +
            $"); контур цел ({_contour.Count} точек)");
        Say(CaptureVoiceKind.StartStop, CaptureFormat.CloseNothingVoice(r), pressed: true);
        StatusChanged?.Invoke(this, CaptureFormat.CloseNothingShort(r));
        try { CloseRefused?.Invoke(this, r); } catch { }
    }

    /// <summary>
    /// Одометр колеса (м) и метка колеса — только если колесо подключено и кадр свежий; иначе NaN.
    /// </summary>
    private (double Km, int Tag) WheelOdometer()
    {
        // Reports the odometer's TotalMeters with a device tag. It gives NaN and tag 0 when the
        // wheel is missing or disconnected, the link is lost, the last frame is older than
        // OdoFreshSec, or there is no positive odometer or tag.
        try
        {
            var w = _wheel;
            if (w is null || !w.IsConnected || w.LinkLost) return (double.NaN, 0);
            if ((DateTime.UtcNow - w.LastFrameUtc).TotalSeconds > OdoFreshSec) return (double.NaN, 0);
            var s = w.State;
            if (!s.HasOdometer || s.TotalMeters <= 0) return (double.NaN, 0);
            var tag = CaptureHoleProof.TagFor(w.ConnectedAddress);
            return tag == 0 ? (double.NaN, 0) : (s.TotalMeters, tag);
        }
        catch { return (double.NaN, 0); }
    }

    /// <summary>Голосом о дыре в следе — когда колесо её подтвердило или ждать подтверждения дальше незачем.</summary>
    private void CheckHoleVoice(DateTime nowTs)
    {
        // A pending hole is spoken once. It is dropped silently if it is not eligible or not
        // longer than GapBreakM.
        if (_holeVoiceSeq <= 0) return;
        try
        {
            var hv = _contour.HoleAt(_holeVoiceSeq);
            if (hv is not { } h || !h.Eligible || h.GapM <= CaptureTrackRules.GapBreakM) { _holeVoiceSeq = 0; return; }
            var late = (nowTs - _holeVoiceTs).TotalSeconds > 60;
            // While proof is enabled and none has arrived, speaking waits for up to 60 s after the
            // hole point.
            if (h.Proof is null && _contour.ProofEnabled && !late) return;   // ждём подтверждения колесом
            _holeVoiceSeq = 0;
            var paused = h.Proof is null && h.Pause;
            // Estimates the unseen distance as the wheel distance minus the detour over the gap.
            // Example: wheel 3000 m, path 2500 m, gap 2000 m gives 3000 - 500 = 2500 m.
            var est = h.Proof is { } pr ? (double?)Math.Max(0, pr.WheelM - Math.Max(0, pr.PathM - h.GapM)) : null;
            var say = CaptureFormat.HoleBack(h.GapM, est, _contour.ProofEnabled, paused);
            DiagFileLog.Write("capture", "gap", "голос: " + say + (h.Proof is { } hp2 ? $" [{CaptureHoleProof.Describe(hp2)}]" : ""));
            AppLog.Info("CAP", $"дыра GPS {h.GapM/1000:F1} км за {h.GapSec:F0} с: " +
                (h.Proof is { } hp ? $"подтверждена колесом, {CaptureHoleProof.Describe(hp)}"
                    : _contour.ProofEnabled ? "колесо не подтвердило" : "сервер дыры по колесу не знает"));
            Say(CaptureVoiceKind.Holes, say);
        }
        catch { _holeVoiceSeq = 0; }
    }

    /// <summary>Настройки озвучки перечитываются на ходу — их можно поменять во время захвата.</summary>
    private void RefreshVoiceFromSettings()
    {
        try
        {
            foreach (var v in CaptureVoice.All) _voiceOn[v.Item1] = CaptureSettings.VoiceOn(v.Item1);
            var km = CaptureSettings.VoiceMilestoneKm;
            if (km != _voiceKm)
            {
                _voiceKm = km;
                // The next milestone is recomputed from distance already ridden. Example: 7300 m
                // with a new 2 km step gives floor(3.65)+1 = 4, so 8000 m.
                _nextMilestoneM = _voiceKm > 0 ? (Math.Floor(_distM / (_voiceKm * 1000.0)) + 1) * _voiceKm * 1000.0 : double.MaxValue;
            }
            _voicePulseSec = CaptureSettings.VoicePulseMinutes * 60;
        }
        catch { }
    }

    /// <summary>
    /// Единая точка для фраз захвата. Авто-фраза, повторённая подряд, подавляется;
    /// фраза на нажатую кнопку — нет.
    /// </summary>
    private void Say(CaptureVoiceKind kind, string text, bool pressed = false)
    {
        // A phrase is spoken only when voice is not muted and its kind is on. Automatic phrases
        // also pass the repeat guard. Every phrase is logged, including muted ones.
        RefreshVoiceFromSettings();   // Настройки могут измениться во время захвата
        var on = !VoiceSettings.Muted && _voiceOn.TryGetValue(kind, out var o) && o;
        // Шлюз только для авто-фраз: на нажатую кнопку оператор ждёт ответа.
        if (on && !pressed && !_repeat.Allow(text, DateTime.UtcNow))
        {
            DiagFileLog.Write("capture", "voice", $"[АНОМАЛИЯ: повтор подавлен ×{_repeat.Suppressed}] {text}");
            return;
        }
        DiagFileLog.Write("capture", "voice", (on ? "" : "[выкл] ") + text);
        if (!on) return;
        try { Pulse?.Invoke(this, text); }
        catch { }
    }

    /// <summary>Включена ли озвучка этого вида.</summary>
    public bool VoiceOn(CaptureVoiceKind kind) => _voiceOn.TryGetValue(kind, out var v) && v;

    /// <summary>Строка диагностики для заголовка страницы.</summary>
    private void RaiseDiag()
    {
        // Builds the diagnostic line from the point count, track length, pause and upload marks,
        // territory state and the latest reject, guard, gate and ring reasons. An empty reason
        // adds nothing.
        var terrState = _terrState;
        var terrDetail = _terr.IsEmpty ? "" : _insideNow ? L.T("capses.diag_inside")
            : L.F("capses.diag_away", _maxAwayM, _leftTerr ? L.T("capses.diag_vylazka") : "");
        var rejectTag = string.IsNullOrEmpty(_lastReject) ? "" : L.F("capses.diag_reject", _lastReject);
        var guardTag = string.IsNullOrEmpty(_guardWhy) ? "" : " · " + _guardWhy;
        var gateTag = string.IsNullOrEmpty(_gateWhy) ? "" : " · " + _gateWhy;
        var ringTag = string.IsNullOrEmpty(_ringWhy) ? "" : " · " + _ringWhy;
        var pauseMark = _paused ? L.T("capses.diag_pause") : "";
        var upload = _trackReady ? "" : L.T("capses.diag_uploading");
        var tot = _contour.LengthM() / 1000.0;
        try { Diag?.Invoke(this, L.F("capses.diag_line", _contour.Count, tot, pauseMark, upload, terrState, terrDetail, rejectTag, guardTag, gateTag, ringTag)); } catch { }
    }

    private void RaisePulseIfDue()
    {
        RefreshVoiceFromSettings();
        // No pulse is due while muted, or when voice flags exist and every one of them is off.
        if (VoiceSettings.Muted || (_voiceOn.Count > 0 && !_voiceOn.Values.Any(x => x))) return;
        var km = _voiceKm > 0 && _distM >= _nextMilestoneM;
        var pl = _voicePulseSec > 0 && (DateTime.UtcNow - _lastPulseUtc).TotalSeconds >= _voicePulseSec;
        if (!km && !pl) return;
        // Several passed milestones are skipped in one go. Example: 12300 m ridden with the next
        // at 5000 m and a 5 km step moves the target to 15000 m, and one pulse is spoken.
        if (km) while (_distM >= _nextMilestoneM) _nextMilestoneM += _voiceKm * 1000.0;
        _lastPulseUtc = DateTime.UtcNow;
        var txt = CaptureFormat.Pulse(_distM, _acceptedTotal);
        DiagFileLog.Write("capture", "voice", txt);
        try { Pulse?.Invoke(this, txt); } catch { }   // упавший обработчик не ломает захват
    }

    private bool SeamNearLand(double lat, double lon)
    {
        var t = _terr;
        // A seam point counts as near land when it lies inside the loaded land or within 75 m of
        // its edge.
        return t != null && !t.IsEmpty && (t.Contains(lat, lon) || t.DistanceToEdgeM(lat, lon) <= 75);
    }
    private (double lat, double lon)? SeamNearestEdge(double lat, double lon)
    {
        var t = _terr;
        if (t == null || t.IsEmpty) return null;
        // Returns the nearest edge point within 75 m, or null when none is close or no land is
        // loaded.
        var near = t.NearestEdgePoints(lat, lon, 75, 0, 1);
        return near.Count > 0 ? (near[0].Item1, near[0].Item2) : null;
    }

    private async Task RefreshTerritoryAsync(double lat, double lon)
    {
        try
        {
            // A null response means the server did not answer. The land is then cleared and the
            // no-answer phrase is requested.
            var (resp, why) = await _api.GetCaptureMineWhyAsync(lat, lon, 5);
            // Stop during the request leaves the old land in place.
            if (!_running) return;   // захват остановлен, пока шёл запрос
            if (resp is null)
            {
                _terr = CaptureTerritory.Empty;
                _terrState = L.T("capses.terr_no_answer");
                DiagFileLog.Write("capture", "terr", "territory: сервер не ответил — " + (why ?? "причина не известна"));
                SayTerritory(TerritoryState.NoAnswer, 0);
                return;
            }
            var t = CaptureTerritory.FromGeoJson(resp.GeoJson);
            // The lock guards this write; the other readers in this class read _terr without it.
            lock (_terrGate) _terr = t;
            _terrLat = lat; _terrLon = lon;
            // A response with a clan tag switches the leave and return phrases to the clan
            // wording.
            _clanLand = !string.IsNullOrEmpty(resp.ClanTag);
            if (t.IsEmpty)
            {
                _terrState = L.T("capses.terr_none_near");
                DiagFileLog.Write("capture", "terr", $"территория рядом не найдена (всего {resp.AreaM2:F0} м2)");
                SayTerritory(TerritoryNotice.StateOf(true, true, resp.AreaM2), 0);
            }
            else
            {
                _terrState = L.F("capses.terr_pieces", t.PieceCount);
                DiagFileLog.Write("capture", "terr", $"территория загружена: кусков {t.PieceCount}, всего {resp.AreaM2:F0} м2");
                SayTerritory(TerritoryState.Loaded, t.PieceCount);
            }
        }
        catch { _terr = CaptureTerritory.Empty; _terrState = L.T("capses.terr_error"); }
        finally { _terrLoading = false; RaiseDiag(); }
    }

    /// <summary>Одна голосовая фраза на смену состояния земли, без повторов на каждом тике.</summary>
    private void SayTerritory(TerritoryState st, int pieces)
    {
        // Each land state sets its own retry delay for the next load. The phrase is spoken only
        // when TerritoryNotice reports a real change.
        _terrNextTryUtc = DateTime.UtcNow.AddSeconds(TerritoryNotice.RetryAfterSec(st));
        var phrase = _terrNotice.Phrase(st, pieces);
        if (phrase is not null) Say(CaptureVoiceKind.Territory, phrase);
    }

    // Сброс подтверждения колесом: счёт начинается заново от текущих показаний.
    private void ResetWheelProof()
    {
        // Counters restart, and the energy and distance baselines are taken from the current
        // readings. A wheel error sets both baselines to 0.
        _wheelSamples = _wheelAgree = 0;
        _wheelMaxKmh = _gpsMaxKmh = 0;
        _lastWheelTs = DateTime.MinValue;
        try { _wheelWhAtStart = _wheel?.Trip.WattHours ?? 0; _wheelKmAtStart = _distM / 1000.0; }
        catch { _wheelWhAtStart = 0; _wheelKmAtStart = 0; }
    }

    /// <summary>Одна точка с колесом: его скорость и скорость по GPS, обе в км/ч. Без подключённого колеса — ничего.</summary>
    private void NoteWheel(double stepM, double dtSec)
    {
        var w = _wheel;
        if (w is null) return;
        try
        {
            if (!w.IsConnected) return;
            var wheelKmh = Math.Abs(w.State.SpeedKmh);
            // GPS speed needs at least 1 s between points. Example: 50 m in 3 s is 0.05 / (3/3600)
            // = 60 km/h. A sample agrees when the two speeds differ by at most 5 km/h.
            var gpsKmh = dtSec >= 1.0 ? stepM / 1000.0 / (dtSec / 3600.0) : 0;
            _wheelSamples++;
            if (wheelKmh > _wheelMaxKmh) _wheelMaxKmh = wheelKmh;
            if (gpsKmh > _gpsMaxKmh) _gpsMaxKmh = gpsKmh;
            if (dtSec >= 1.0 && Math.Abs(wheelKmh - gpsKmh) <= 5) _wheelAgree++;
        }
        catch { }
    }

    /// <summary>Итог по колесу для заявки — ни одной точки с колесом = null.</summary>
    private CaptureWheelProof? WheelProof()
    {
        // Returns null until at least one sample with a connected wheel was taken. Energy per
        // kilometre is given only after more than 50 m, otherwise 0.
        if (_wheel is null || _wheelSamples <= 0) return null;
        var km = Math.Max(0, _distM / 1000.0 - _wheelKmAtStart);
        var wh = 0d;
        try { wh = Math.Max(0, _wheel.Trip.WattHours - _wheelWhAtStart); }
        catch { }
        var perKm = km > 0.05 ? wh / km : 0.0;
        string? type = null;
        try { type = _wheel.Protocol.Kind.ToString(); } catch { }
        return new CaptureWheelProof(_wheelSamples, _wheelAgree, _wheelMaxKmh, _gpsMaxKmh, perKm, type);
    }

    private static string DeviceName()
    {
        // Manufacturer and model joined by a space; any failure gives an empty string.
        try { return $"{Microsoft.Maui.Devices.DeviceInfo.Manufacturer} {Microsoft.Maui.Devices.DeviceInfo.Model}".Trim(); }
        catch { return ""; }
    }

    private static double HaversineM(double lat1, double lon1, double lat2, double lon2)
    {
        // Haversine great-circle distance with an Earth radius of 6371 km, in metres. Inputs are
        // degrees and are converted to radians inside.
        const double r = 6371000;
        double dLat = (lat2 - lat1) * Math.PI / 180, dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return r * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>Сообщить экрану о фиксе: принят или почему пропущен.</summary>
    private void Flash(double lat, double lon, bool ok, string reason, string detail)
    {
        // A failing screen handler is swallowed, so a fix report never stops a tick.
        try { FixReceived?.Invoke(this, (lat, lon, ok, reason, detail)); } catch { }
    }
}
