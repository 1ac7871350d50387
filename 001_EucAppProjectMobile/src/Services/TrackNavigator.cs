/*
 * Follows a rider along a fixed list of track points without a map and announces what happens by
 * speech. Each GPS fix is projected onto the nearest track segment and turned into a distance
 * along the track, called progress. That progress then drives off-track, direction, finish,
 * kilometre, marker and heartbeat logic. The constructor precomputes cumulative lengths and the
 * marker plan. StartAsync either subscribes to the platform location listener, falling back to
 * polling if it stays silent, or expects an outside caller to push fixes into OnFix; Stop undoes
 * this. OnFix updates the per-fix ride state and ends by raising StateChanged, while Speak counts
 * queued phrases and plays them one at a time on background tasks.
 */
using EucAppProject.Shared;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Devices;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Навигация по треку БЕЗ карт: привязка фикса к треку, определение направления,
/// голосовые подсказки о знаках, километрах и финише. Финиш засчитывается только
/// после взведения: честный пробег вперёд и вход в коридор подхода.
/// </summary>
public sealed class TrackNavigator
{
    /// <summary>
    /// Off-track uses hysteresis: the rider is declared off once a fix lies more than 50 m from the
    /// track and back on only below 25 m. A windowed snap farther than 150 m is retried over the
    /// whole track.
    /// </summary>
    private const double OffTrackM = 50, OnTrackM = 25, LostRescanM = 150;
    private const double DirDecideM = 25;    // |смещение по треку| от старта, чтобы определиться
    private const double ReDecideM = 40;     // копление в обратную для пере-определения
    private const double NetCapM = 60;       // потолок положительного заряда до подтверждения
    private const double AutoHoldM = 120;    // ход после авто-разворота, когда накопитель не копится
    private const double ConfirmM = 150;     // ход, что делает авто-направление ЦЕЛЬЮ
    private const double WrongBackM = 15;    // насколько против движения надо просигнализировать
    private const int WrongRemindS = 25;     // повтор в неверном направлении
    private const double WrongPosCapM = 10;  // лимит положительного заряда
    private const double FinishM = 30;       // радиус финиша
    private const double FinishApproachM = 120; // коридор взведения финиша
    private const double MinTravelM = 100;   // ход до финиша, нужный чтобы взвестись
    /// <summary>
    /// Passed to NavMarkerPlan when judging a fix step and a progress jump; how it is used there is
    /// decided by that type.
    /// </summary>
    private const double MaxStepJumpM = 60;
    /// <summary>
    /// With a locked direction, net backward progress beyond this many metres raises the wrong-way
    /// warning.
    /// </summary>
    private const double WrongWayM = 55;
    private const double MovingKmh = 3;       // выше — едет
    private const double MaxFixGapS = 5;     // длиннее — НЕ едет
    private const double MaxFixStepM = 100;  // потолок смещения между фиксами
    private const double SpeedCapKmh = 150;  // физический потолок; любой выше — выброс
    /// <summary>
    /// Windowed snapping searches this many segments on each side of the last anchored segment.
    /// </summary>
    private const int WindowSegs = 40;   // окно поиска сегментов
    /// <summary>
    /// While off track, the distance-to-route reminder repeats at most every 20 s.
    /// </summary>
    private const int OffRemindS = 20;
    /// <summary>
    /// The announcement of the remaining distance to the finish comes at max(80 m, speed in m/s × 8
    /// s); at 54 km/h (15 m/s) that is 120 m.
    /// </summary>
    private const double FarLeadMinM = 80;
    private const double FarLeadSec = 8;
    private const double NearLeadMinM = 20;
    private const double NearLeadSec = 2;
    private const double PassedM = 15;
    /// <summary>
    /// After the finish-distance phrase has been said, it can be said again only once the rider is
    /// more than lead + 50 m from the finish.
    /// </summary>
    private const double RearmM = 50;
    private readonly double[] _lat, _lon;
    private readonly string[] _marker;
    /// <summary>
    /// _cum[0] is 0 and the values never decrease; progress on segment j at fraction t is _cum[j] +
    /// t × segment length.
    /// </summary>
    private readonly double[] _cum;          // накопленная длина до точки i
    private readonly double _total;
    private readonly List<NavMarkerItem> _navMarkers = new();
    private readonly bool _isLoop;
    /// <summary>
    /// _seamHeld remembers whether the previous fix was held at a loop seam, so that leaving the
    /// seam can restart kilometre counting.
    /// </summary>
    private bool _kmStarted, _seamNoted, _seamHeld;
    /// <summary>
    /// _dirAccum is the signed net progress since the last direction decision. _flipHoldM is the
    /// number of metres still to ride after an automatic flip, during which the accumulator is kept
    /// at zero.
    /// </summary>
    private double _dirAccum, _flipHoldM;
    private bool _dirLocked;             // направление подтверждено ходом или задано человеком
    private double _confirmM;            // ход в подтверждающую сторону
    private bool _wrongWay;
    private int _direction;              // 0=неизвестно, +1 к финишу, −1 обратно
    private bool _offTrack, _arrived;
    private bool _finishArmed;
    /// <summary>
    /// Sums only positive progress in the current direction from non-jump fixes; it is reset
    /// whenever the direction is set or flipped, and it gates finish arming.
    /// </summary>
    private double _travelFwdM;          // честный пробег вперёд
    private double _movingSec;
    /// <summary>
    /// Raw sum of fix-to-fix distances, counting only steps under 100 m; this is the distance
    /// reported in the ride result.
    /// </summary>
    private double _rideDistM = 0;
    private double _maxKmh = 0;
    private bool _running;
    private int _lastKmSaid;
    /// <summary>
    /// Copied from NavigationSettings at start; a value of zero or less turns that heartbeat
    /// trigger off.
    /// </summary>
    private int _hbMeters, _hbMinutes;
    /// <summary>
    /// MinValue is the marker for "not yet set": ride start is stamped on the first processed fix.
    /// </summary>
    private DateTime _rideStartUtc = DateTime.MinValue, _lastFixUtc = DateTime.MinValue;
    /// <summary>
    /// NaN means no previous fix yet, so the first fix adds no distance or moving time.
    /// </summary>
    private double _prevFixLat = double.NaN, _prevFixLon = double.NaN;
    private double _stepFixM = double.NaN;
    private bool _finishFarSaid;
    private GpsSignalWatch? _gpsWatch;
    /// <summary>
    /// _voiceQueued counts phrases accepted by Speak and not yet finished; it is changed with
    /// Interlocked because background speech tasks decrement it.
    /// </summary>
    private int _fixCount, _spokenOk, _voiceErr, _voiceQueued;
    private CancellationTokenSource? _pollCts;
    private DateTime _lastOffRemindUtc = DateTime.MinValue;
    private double _lastHbTravelM = double.NaN;
    /// <summary>
    /// Time of the last Speak call; the minute-based heartbeat fires after this much silence.
    /// </summary>
    private DateTime _lastSpokenUtc = DateTime.UtcNow;
    private string _gpsMode = "слушатель";
    private DateTime _lastStateLogUtc = DateTime.MinValue;
    /// <summary>
    /// One-slot gate so queued phrases play strictly one after another.
    /// </summary>
    private readonly SemaphoreSlim _voiceGate = new(1, 1);
    /// <summary>
    /// Replaceable time source used for ride timing, reminders, heartbeats and log throttling.
    /// </summary>
    public System.Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public event EventHandler<NavSnapshot>? StateChanged;
    public event EventHandler<string>? Spoke;
    public event EventHandler<GeoFix>? FixReceived;
    public event EventHandler<RideResult>? Finished;
    public RideResult? LastResult { get; private set; }

    /// <summary>
    /// -1 means no anchored segment yet, so snapping searches the whole track.
    /// </summary>
    private int _lastSeg = -1;
    /// <summary>
    /// NaN until the first on-track fix, so the first on-track fix produces no progress delta.
    /// </summary>
    private double _prevProgress = double.NaN;
    private DateTime _lastWrongRemindUtc = DateTime.MinValue;
    /// <summary>
    /// Builds parallel arrays from the points, with cumulative haversine distance. For example,
    /// three points 100 m and 150 m apart give _cum = 0, 100, 250 and a total of 250. Points
    /// carrying a marker are collected with their cumulative position and collapsed into the
    /// navigation marker list.
    /// </summary>
    public TrackNavigator(IReadOnlyList<RidePointDto> points)
    {
        int n = points.Count;
        _lat = new double[n]; _lon = new double[n];
        _marker = new string[n]; _cum = new double[n];
        for (int i = 0; i < n; i++)
        {
            _lat[i] = points[i].Lat; _lon[i] = points[i].Lon; _marker[i] = points[i].Marker;
            _cum[i] = i == 0 ? 0 : _cum[i - 1] + HaversineM(_lat[i - 1], _lon[i - 1], _lat[i], _lon[i]);
        }
        // An empty track has length 0. With fewer than two points OnFix returns early, because
        // there is no segment to snap to.
        _total = n > 0 ? _cum[n - 1] : 0;
        var rawPts = new List<(double Cum, string Kind)>();
        for (int i = 0; i < n; i++)
            if (!string.IsNullOrEmpty(_marker[i])) rawPts.Add((_cum[i], _marker[i]));
        _navMarkers = NavMarkerPlan.Collapse(rawPts);
        // Loop detection compares the gap between the first and last points with the total length;
        // it needs at least two points.
        _isLoop = n >= 2 && NavMarkerPlan.IsLoop(HaversineM(_lat[0], _lon[0], _lat[n - 1], _lon[n - 1]), _total);
    }

    public double TotalM => _total;

    /// <summary>
    /// A nonzero argument is reduced to its sign, so 5 becomes +1. A human choice locks the
    /// direction at once, clears the direction counters and disarms the finish until honest forward
    /// travel builds up again.
    /// </summary>
    public void SetDirection(int dir)
    {
        if (dir == 0) return;
        _direction = Math.Sign(dir);
        _dirLocked = true;
        _dirAccum = 0; _confirmM = 0; _wrongWay = false;
        _finishArmed = false; _travelFwdM = 0;
        DiagLog.Write("NAV", $"направление задано ЧЕЛОВЕКОМ: dir={_direction} (сразу ЦЕЛЬ)");
    }

    public int Direction => _direction;

    public static TrackNavigator? Active { get; private set; }

    public event EventHandler<bool>? GpsLostChanged;

    /// <summary>
    /// Calling it while already running returns true without doing anything. With externalGps the
    /// caller must feed fixes through OnFix. Otherwise the handler is attached before listening
    /// starts and is detached again on any failure, so a failed start leaves no subscription
    /// behind.
    /// </summary>
    public async Task<bool> StartAsync(bool externalGps = false)
    {
        if (_running) return true;
        if (!externalGps)
        {
            try
            {
                Geolocation.LocationChanged += OnLocationChanged;
                if (!await Geolocation.StartListeningForegroundAsync(
                        new GeolocationListeningRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(1))))
                {
                    Geolocation.LocationChanged -= OnLocationChanged;
                    return false;
                }
            }
            catch (Exception ex)
            {
                DiagLog.Write("NAV", "старт GPS не удался: " + ex.Message);
                try { Geolocation.LocationChanged -= OnLocationChanged; } catch { }
                return false;
            }
        }
        // The mode string also tells Stop whether this instance started the foreground listener.
        _gpsMode = externalGps ? "сервис" : "слушатель";
        _running = true;
        // Active points at the most recently started navigator; Stop clears it only if it still
        // points at this instance.
        Active = this;
        DiagFileLog.Start("nav", NavigationSettings.FileLog,
            $"старт навигации: GPS={_gpsMode}, интервал {NavigationSettings.GpsIntervalMs} мс, " +
            $"все-источники={(NavigationSettings.GpsAllSources ? "вкл" : "выкл")}, " +
            $"wakelock={(NavigationSettings.WakeLock ? "вкл" : "выкл")}");
        _hbMeters = NavigationSettings.HeartbeatMeters;
        _hbMinutes = NavigationSettings.HeartbeatMinutes;
        _lastHbTravelM = double.NaN;
        _lastSpokenUtc = Clock();
        if (_hbMeters > 0 || _hbMinutes > 0)
            DiagLog.Write("NAV", "сердцебиение: каждые " + (_hbMeters > 0 ? $"{_hbMeters} м" : "—") + " / " +
                                 (_hbMinutes > 0 ? $"{_hbMinutes} мин тишины" : "—"));
        // When the GPS alarm is enabled, the signal watch gets its own Speak callback and reports
        // lost or restored signal through GpsLostChanged.
        if (NavigationSettings.GpsAlarm)
        {
            _gpsWatch = new GpsSignalWatch("NAV", NavigationSettings.GpsAlarmSilenceSec, NavigationSettings.GpsAlarmAccuracyM,
                (t, v) => Speak(t, v),
                lost => GpsLostChanged?.Invoke(this, lost));
            _gpsWatch.Start();
        }
        // The start phrase carries the track length and, if a direction is already set, which way
        // it goes.
        string started = L.F("voice.nav.started.dist", FmtKm(_total));
        Speak(_direction != 0
            ? started + " " + (_direction > 0 ? L.T("voice.nav.dir_fwd") : L.T("voice.nav.dir_rev"))
            : started);
        DiagLog.Write("NAV", $"старт: точек {_lat.Length}, длина {_total:0} м, ЗНАЧКОВ ЗАГРУЖЕНО {_navMarkers.Count}, GPS={_gpsMode}", true);
        // The polling fallback is only needed when this class owns the listener.
        if (!externalGps)
        {
            _pollCts = new CancellationTokenSource();
            _ = WatchdogThenPollAsync(_pollCts.Token);
        }
        return true;
    }

    /// <summary>
    /// Waits 8 s. If navigation stopped or any fix arrived, it exits. Otherwise it polls a single
    /// location every 1.5 s, each with a 3 s timeout, until Stop cancels the token. The listener
    /// stays subscribed, so its fixes are still processed if it recovers.
    /// </summary>
    private async Task WatchdogThenPollAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(8), ct);
            if (!_running || _fixCount > 0) return;
            _gpsMode = "опрос";
            DiagLog.Write("NAV", "слушатель GPS молчит 8 с — перешёл на резервный опрос", true);
            while (_running && !ct.IsCancellationRequested)
            {
                try
                {
                    var loc = await Geolocation.GetLocationAsync(
                        new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(3)), ct);
                    if (loc != null)
                    {
                        // A missing or negative speed counts as unknown: it is passed as 0 km/h
                        // with speedKnown false. A known speed is converted from m/s, so 10 m/s
                        // becomes 36 km/h.
                        bool speedKnown = loc.Speed is double s && s >= 0;
                        double kmh = speedKnown ? loc.Speed!.Value * 3.6 : 0;
                        OnFix(loc.Latitude, loc.Longitude, kmh, loc.Accuracy, speedKnown);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    DiagLog.Write("NAV", "опрос GPS: " + ex.Message);
                }
                try
                {
                    // A cancelled delay ends the loop quietly.
                    await Task.Delay(1500, ct);
                }
                catch
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Does nothing if not running. It stops the signal watch, cancels polling and detaches the
    /// handler. It stops the foreground listener only when the mode is not the external service.
    /// </summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        if (Active == this) Active = null;
        try { _gpsWatch?.Stop(); } catch { }
        _gpsWatch = null;
        try { _pollCts?.Cancel(); } catch { }
        try { Geolocation.LocationChanged -= OnLocationChanged; } catch { }
        if (_gpsMode != "сервис")
        {
            try { Geolocation.StopListeningForeground(); } catch { }
        }
        DiagLog.Write("NAV", $"стоп: фиксов {_fixCount}, фраз {_spokenOk}, ошибок TTS {_voiceErr}");
        DiagFileLog.Stop("nav", "навигатор остановлен (Stop)");
    }

    private void OnLocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        var loc = e.Location;
        if (loc == null) return;
        // Same speed conversion as the polling path, so both sources reach OnFix in one form.
        bool speedKnown = loc.Speed is double s && s >= 0;
        double kmh = speedKnown ? loc.Speed!.Value * 3.6 : 0;
        OnFix(loc.Latitude, loc.Longitude, kmh, loc.Accuracy, speedKnown);
    }

    /// <summary>
    /// Runs the whole per-fix pipeline. It updates statistics, snaps the fix to the track and
    /// resolves loop seams. It then updates off-track state and the direction state machine, checks
    /// finish arming and arrival, and handles kilometre, marker and heartbeat speech. It ends by
    /// publishing a snapshot.
    /// </summary>
    public void OnFix(double lat, double lon, double speedKmh, double? accuracyM = null, bool speedKnown = true)
    {
        _gpsWatch?.OnFix(accuracyM, speedKnown ? (double?)speedKmh : null);
        // The signal watch sees every fix, but after arrival or on a track with no segment the
        // rest is skipped.
        if (_lat.Length < 2 || _arrived) return;
        _fixCount++;
        if (_fixCount == 1)
            DiagLog.WritePlace("NAV", "первый фикс (", lat, lon, ") режим=" + _gpsMode, false, true, true);
        FixReceived?.Invoke(this, new GeoFix(lat, lon));
        DateTime now = Clock();
        if (_rideStartUtc == DateTime.MinValue) _rideStartUtc = now;
        // Speeds above 150 km/h are treated as outliers and never become the maximum.
        if (speedKmh > _maxKmh && speedKmh <= SpeedCapKmh) _maxKmh = speedKmh;

        // _stepFixM is the plausible movement since the previous fix, used later for jump
        // detection. Moving time counts only gaps of up to 5 s at more than 3 km/h: fixes 1 s
        // apart at 20 km/h add 1 s, while a 12 s gap adds nothing.
        _stepFixM = double.NaN;
        if (!double.IsNaN(_prevFixLat))
        {
            double stepM = HaversineM(_prevFixLat, _prevFixLon, lat, lon);
            double dt = (now - _lastFixUtc).TotalSeconds;
            _stepFixM = NavMarkerPlan.PlausibleFixStep(stepM, dt, speedKnown ? speedKmh : double.NaN, MaxStepJumpM);
            if (stepM < MaxFixStepM) _rideDistM += stepM;
            if (dt > 0 && dt <= MaxFixGapS && speedKmh > MovingKmh) _movingSec += dt;
        }
        _prevFixLat = lat; _prevFixLon = lon;
        _lastFixUtc = now;

        // Snaps near the last segment when anchored. If that result is farther than 150 m, a
        // full-track snap is tried and kept only if it is closer.
        var (seg, t, offM) = SnapToTrack(lat, lon, _lastSeg >= 0);
        if (_lastSeg >= 0 && offM > LostRescanM)
        {
            var full = SnapToTrack(lat, lon, false);
            if (full.Item3 < offM) (seg, t, offM) = full;
        }
        // Converts segment and fraction into metres along the track, for example segment 2 at t =
        // 0.4 with _cum = 0, 100, 250, 450 gives 250 + 0.4 × 200 = 330.
        double progress = _cum[seg] + t * SegLenM(seg);

        bool seamHold = false;
        // On a loop, start and end lie close together, so a fix there can snap to the wrong end.
        // The snap is redone over the range that belongs to the current direction and used if
        // NavMarkerPlan prefers it. Otherwise this fix is held, and finish, kilometre, marker and
        // heartbeat handling are suppressed for it.
        if (NavMarkerPlan.CheckOtherEnd(_isLoop, _direction, progress, _total, _travelFwdM))
        {
            var (fromM, toM) = NavMarkerPlan.OwnEnd(_direction, _total);
            var own = SnapToTrackRange(lat, lon, fromM, toM);
            if (NavMarkerPlan.PreferOwnEnd(own.Item3, offM))
            {
                double ownProgress = _cum[own.Item1] + own.Item2 * SegLenM(own.Item1);
                // The seam correction is logged only the first time, and only when it moves
                // progress by more than 1 m.
                if (!_seamNoted && Math.Abs(ownProgress - progress) > 1)
                {
                    _seamNoted = true;
                    DiagLog.Write("NAV", $"кольцо: привязка к концу шва ({progress:0} м) — беру свой конец ({ownProgress:0} м)");
                }
                (seg, t, offM) = own;
                progress = ownProgress;
            }
            else
            {
                seamHold = true;
            }
        }
        // When a held fix is followed by a normal one, kilometre counting restarts from the new
        // position.
        if (_seamHeld && !seamHold)
        {
            _kmStarted = false;
            DiagLog.Write("NAV", $"кольцо: привязка ушла с конца шва — прогресс {progress:0} м");
        }
        _seamHeld = seamHold;

        // A fix 60 m away switches to off-track with a vibrating alert. At 30 m the rider stays
        // off track and gets a reminder every 20 s. At 20 m the rider is back on track.
        if (!_offTrack && offM > OffTrackM)
        {
            _offTrack = true;
            _lastOffRemindUtc = Clock();
            Speak(L.F("voice.nav.offtrack", FmtM(offM)), true);
        }
        else if (_offTrack && offM < OnTrackM)
        {
            _offTrack = false;
            Speak(L.T("voice.nav.ontrack"));
        }
        else if (_offTrack)
        {
            if ((Clock() - _lastOffRemindUtc).TotalSeconds >= OffRemindS)
            {
                _lastOffRemindUtc = Clock();
                Speak(L.F("voice.nav.to_route", FmtM(offM)));
            }
        }

        // Only on-track fixes move the segment anchor and progress state. While off track,
        // windowed searches stay centred on the last on-track segment.
        if (!_offTrack)
        {
            _lastSeg = seg;
            bool jump = false;
            // Progress deltas are used only for fixes within 25 m of the track.
            if (!double.IsNaN(_prevProgress) && offM <= OnTrackM)
            {
                double delta = progress - _prevProgress;
                // Jump detection is given the direction the rider is actually moving in, which is
                // the reverse of the target while in wrong-way state.
                jump = NavMarkerPlan.IsSnapJump(delta, _stepFixM, MaxStepJumpM, MaxFixStepM, _wrongWay ? -_direction : _direction);
                if (!jump && _direction != 0)
                    _travelFwdM += Math.Max(0, delta * _direction);
                if (jump)
                {
                    DiagLog.Write("NAV", $"скачок прогресса {delta:+0;-0} м — рескан/шов, в накопители не идёт");
                }
                else if (_flipHoldM > 0)
                {
                    _flipHoldM -= Math.Abs(delta);
                    _dirAccum = 0;
                }
                else
                {
                    // An unknown direction is decided once net progress reaches ±25 m. For
                    // example, deltas of +10, +8 and +9 reach 27, so the direction becomes +1 and
                    // is announced.
                    _dirAccum += delta;
                    if (_direction == 0)
                    {
                        if (Math.Abs(_dirAccum) >= DirDecideM)
                        {
                            _direction = Math.Sign(_dirAccum);
                            _dirAccum = 0;
                            Speak(_direction > 0 ? L.T("voice.nav.dir_fwd") : L.T("voice.nav.dir_rev"));
                        }
                    }
                    else if (!_dirLocked)
                    {
                        _confirmM = Math.Max(0, _confirmM + delta * _direction);
                        if (_confirmM >= ConfirmM)
                        {
                            _dirLocked = true;
                            _dirAccum = 0;
                            DiagLog.Write("NAV", $"направление ПОДТВЕРЖДЕНО ходом ({ConfirmM:0} м): dir={_direction} — теперь это ЦЕЛЬ");
                        }
                        else if (_dirAccum * _direction < -ReDecideM)
                        {
                            DoFlip(true);
                        }
                        else if (_dirAccum * _direction > NetCapM)
                        {
                            _dirAccum = NetCapM * _direction;
                        }
                    }
                    else if (!_wrongWay)
                    {
                        if (_dirAccum * _direction < -WrongWayM)
                        {
                            _wrongWay = true;
                            _lastWrongRemindUtc = Clock();
                            Speak(L.T("voice.nav.wrongway.turn"), true);
                        }
                        else if (_dirAccum * _direction > WrongPosCapM)
                        {
                            _dirAccum = WrongPosCapM * _direction;
                        }
                    }
                    else
                    {
                        // In wrong-way state, net reverse travel is clamped at 75 m. From there,
                        // just over 60 m of forward travel lifts it above −15 and clears the
                        // warning; until then it is repeated every 25 s.
                        if (_dirAccum * _direction < -75)
                            _dirAccum = -75 * _direction;
                        if (_dirAccum * _direction > -WrongBackM)
                        {
                            _wrongWay = false;
                            _dirAccum = 0;
                            Speak(L.T("voice.nav.dir_ok"));
                        }
                        else if ((Clock() - _lastWrongRemindUtc).TotalSeconds >= WrongRemindS)
                        {
                            _lastWrongRemindUtc = Clock();
                            Speak(L.T("voice.nav.wrongway"), true);
                        }
                    }
                }
            }
            // Updated even after a jump, so the next delta is measured from the new position.
            _prevProgress = progress;

            // Remaining distance depends on direction: from progress back to 0 when reversed,
            // otherwise up to the total.
            double remain = _direction < 0 ? progress : _total - progress;
            if (_direction != 0)
            {
                // The travel needed to arm is 100 m, or half the track if that is shorter; a 150 m
                // track needs 75 m.
                double minTravel = Math.Min(MinTravelM, _total * 0.5);
                // Arms only on a clean on-track fix that has no jump or seam hold, with the rider
                // inside the 30–120 m approach corridor and enough honest travel done. A snap
                // straight into the finish radius therefore cannot finish the ride.
                if (!_finishArmed && !seamHold && offM <= OnTrackM && !jump && remain > FinishM && remain <= FinishApproachM && _travelFwdM >= minTravel)
                {
                    _finishArmed = true;
                    DiagLog.Write("NAV", $"финиш ВЗВЕДЁН: вошли в коридор {FinishApproachM:0} м честно (пробег {_travelFwdM:0} м)");
                }
                else if (_finishArmed && remain > 170)
                {
                    _finishArmed = false;
                    DiagLog.Write("NAV", "финиш РАЗВЗВЕДЁН: откатились из коридора подхода");
                }
                // Arrival sets _arrived, which stops all later fix processing, then builds the
                // result and speaks a summary of moving time and average speed.
                if (_finishArmed && !seamHold && remain <= FinishM)
                {
                    _arrived = true;
                    Speak(L.T("voice.nav.finish"), true);
                    DiagLog.Write("NAV", $"ФИНИШ засчитан: остаток {remain:0} м, честный пробег {_travelFwdM:0} м", true);
                    var result = BuildResult(Clock());
                    LastResult = result;
                    DiagLog.Write("NAV", $"итоги: путь={result.DistanceM:0} м, общее={result.TotalTime.TotalSeconds:0} с, " +
                                         $"в движении={result.MovingTime.TotalSeconds:0} с, ср={result.AvgKmh:0.0}, макс={result.MaxKmh:0}");
                    Speak(L.F("voice.nav.sum.moving", FmtDurVoice(result.MovingTime)) + " " +
                          L.F("voice.nav.sum.avg", FmtKmhVoice(result.AvgKmh)));
                    Finished?.Invoke(this, result);
                }
            }

            // Kilometre and near-finish phrases are skipped in wrong-way state, during a seam hold
            // and after arrival.
            if (_direction != 0 && !_arrived && !_wrongWay && !seamHold)
            {
                double travelled = _direction < 0 ? _total - progress : progress;
                int? km = NavMarkerPlan.KmToSay(ref _kmStarted, ref _lastKmSaid, travelled);
                if (km is int k)
                    Speak(L.N("voice.nav.km_mark.n", k));
                double toFinish = _direction < 0 ? progress : _total - progress;
                // The lead grows with speed so the phrase comes about 8 s ahead, but never less
                // than 80 m ahead.
                double mps = Math.Max(0, speedKmh) / 3.6;
                double lead = Math.Max(FarLeadMinM, mps * FarLeadSec);
                // The phrase is said once per approach and only while still outside the 30 m
                // finish radius.
                if (!_finishFarSaid && toFinish <= lead && toFinish > FinishM)
                {
                    _finishFarSaid = true;
                    Speak(L.F("voice.nav.finish_remain", FmtM(toFinish)), true);
                }
                else if (_finishFarSaid && toFinish > lead + RearmM)
                {
                    _finishFarSaid = false;
                }
            }
        }

        string? nextName = null;
        double nextDist = 0;
        // Markers are handled only in the same conditions as kilometre phrases and only on track;
        // otherwise the snapshot shows no next marker.
        if (!_offTrack && _direction != 0 && !_arrived && !_wrongWay && !seamHold)
            (nextName, nextDist) = ProcessMarkers(progress, speedKmh);

        double remaining = _direction < 0 ? progress : _total - progress;
        // Heartbeats need a clean on-track position (within 25 m), the same as finish arming.
        if (!_offTrack && !_wrongWay && _direction != 0 && !_arrived && offM <= OnTrackM && !seamHold)
        {
            double trav = _direction < 0 ? _total - progress : progress;
            MaybeHeartbeat(trav, remaining);
        }

        // A state line is written to the diagnostic log at most every 10 s.
        if ((Clock() - _lastStateLogUtc).TotalSeconds >= 10)
        {
            _lastStateLogUtc = Clock();
            double trav = _direction < 0 ? _total - progress : progress;
            DiagLog.Write("NAV", $"фикс#{_fixCount} прогресс={progress:0} пройдено={trav:0} откл={offM:0} dir={_direction} " +
                                 $"v={speedKmh:0} знаков={_navMarkers.Count} следЗнак={(nextName == null ? "-" : $"{nextDist:0}м")} " +
                                 $"веха={_lastKmSaid} фин={(_finishArmed ? "взв" : "—")} чест={_travelFwdM:0} " +
                                 $"фраз={_spokenOk} ttsErr={_voiceErr} GPS={_gpsMode}");
        }

        // Published for every processed fix, including off-track ones, with remaining distance
        // clamped at zero.
        StateChanged?.Invoke(this, new NavSnapshot(progress, Math.Max(0, remaining), offM, _direction, _offTrack, _arrived,
            _total, speedKmh, nextName, nextDist, _fixCount, _spokenOk, _voiceErr, _gpsMode, _navMarkers.Count, _wrongWay));
    }

    /// <summary>
    /// Gets from NavMarkerPlan the next marker and the markers due for announcement. When at least
    /// two phrases are already queued, speaking is skipped. Duplicate spoken names are merged.
    /// Markers are committed only when Speak accepted the phrase; otherwise their state is left
    /// unchanged.
    /// </summary>
    private (string?, double) ProcessMarkers(double progress, double speedKmh)
    {
        var (next, nextDist, _, say, sayDist, due) = NavMarkerPlan.Next(_navMarkers, progress, _direction, speedKmh, false);
        if (due.Count > 0 && Volatile.Read(ref _voiceQueued) < 2)
        {
            var names = due.Select(x => VoiceName(x.Kind)).Distinct().ToList();
            string list = string.Join(", ", names);
            bool spoken;
            if (say != NavMarkerPlan.Say.Near)
                spoken = Speak(L.F("voice.nav.marker_in", FmtM(sayDist), list), true);
            else
                spoken = Speak(char.ToUpper(list[0]) + list.Substring(1) + ".", true);
            if (spoken)
                NavMarkerPlan.Commit(due, say);
        }
        return (next != null ? VoiceName(next.Kind) : null, nextDist);
    }

    /// <summary>
    /// A manual flip with no known direction only says that the direction is unknown.
    /// </summary>
    public void FlipDirection()
    {
        if (_direction == 0)
        {
            Speak(L.T("voice.nav.dir_unknown"));
            return;
        }
        DoFlip(false);
    }

    /// <summary>
    /// Automatic flips stay unlocked and start a 120 m hold so the new direction is not flipped
    /// straight back. Manual flips lock at once with no hold. Both reset finish arming, honest
    /// travel and kilometre counting, and re-stage markers around the last progress.
    /// </summary>
    private void DoFlip(bool auto)
    {
        _direction = -_direction;
        _dirAccum = 0; _confirmM = 0; _wrongWay = false;
        _dirLocked = !auto;
        _flipHoldM = auto ? AutoHoldM : 0;
        NavMarkerPlan.CloseAround(_navMarkers, _prevProgress, _direction);
        _finishFarSaid = false;
        _finishArmed = false; _travelFwdM = 0;
        _lastKmSaid = 0;
        _kmStarted = false;
        DiagLog.Write("NAV", $"направление ПЕРЕВЁРНУТО ({(auto ? "самоконтроль" : "кнопка — ЦЕЛЬ зафиксирована")}): dir={_direction}", true);
        Speak(_direction > 0 ? L.T("voice.nav.flipped.fwd") : L.T("voice.nav.flipped.rev"), true);
    }

    /// <summary>
    /// Out-of-range indexes are ignored. The new marker's stage is derived from the current
    /// progress and direction, so it fits in with markers already announced.
    /// </summary>
    public void AddMarkerAt(int pointIndex, string kind)
    {
        if (pointIndex < 0 || pointIndex >= _cum.Length) return;
        _marker[pointIndex] = kind;
        _navMarkers.Add(new NavMarkerItem
        {
            CumM = _cum[pointIndex],
            Kind = kind,
            Stage = NavMarkerPlan.StageForNew(_cum[pointIndex], _prevProgress, _direction)
        });
    }

    /// <summary>
    /// Accepts any position from 0 to the track length inclusive; otherwise nothing is added.
    /// </summary>
    public void AddMarkerAtDistance(double cumM, string kind)
    {
        if (cumM < 0 || cumM > _total) return;
        _navMarkers.Add(new NavMarkerItem
        {
            CumM = cumM,
            Kind = kind,
            Stage = NavMarkerPlan.StageForNew(cumM, _prevProgress, _direction)
        });
    }

    public bool HasMarkerNear(double cumM, string kind) => NavMarkerPlan.HasNear(_navMarkers, cumM, kind);

    /// <summary>
    /// Returns NaN for an index outside the track.
    /// </summary>
    public double CumAt(int pointIndex)
    {
        if (pointIndex < 0 || pointIndex >= _cum.Length) return double.NaN;
        return _cum[pointIndex];
    }

    /// <summary>
    /// Snaps the way OnFix does but changes no state. It returns the interpolated point on the
    /// track and the closer of the segment's two end vertices with its distance. Both end vertices
    /// are compared, because t comes from a flat projection and may not pick the truly nearer one.
    /// It needs at least two track points.
    /// </summary>
    public (int SegIdx, double Dist, double Lat, double Lon, int, double OffTrackM) Locate(double lat, double lon)
    {
        var (seg, t, offM) = SnapToTrack(lat, lon, _lastSeg >= 0);
        if (_lastSeg >= 0 && offM > LostRescanM)
        {
            var full = SnapToTrack(lat, lon, false);
            if (full.Item3 < offM) (seg, t, offM) = full;
        }
        double cumM = _cum[seg] + t * SegLenM(seg);
        double snapLat = _lat[seg] + t * (_lat[seg + 1] - _lat[seg]);
        double snapLon = _lon[seg] + t * (_lon[seg + 1] - _lon[seg]);
        int nearest = t < 0.5 ? seg : seg + 1;
        double nearestM = HaversineM(lat, lon, _lat[nearest], _lon[nearest]);
        int other = nearest == seg ? seg + 1 : seg;
        double otherM = HaversineM(lat, lon, _lat[other], _lon[other]);
        if (otherM < nearestM)
        {
            nearest = other;
            nearestM = otherM;
        }
        return (seg, cumM, snapLat, snapLon, nearest, nearestM);
    }

    /// <summary>
    /// When riding in reverse, left and right markers swap, because a turn ridden backwards goes
    /// the other way. Unknown kinds fall back to the marker book name in lower case.
    /// </summary>
    private string VoiceName(string kind)
    {
        bool rev = _direction < 0;
        return kind switch
        {
            "turn_left" => rev ? L.T("voice.nav.mrk.right") : L.T("voice.nav.mrk.left"),
            "turn_right" => rev ? L.T("voice.nav.mrk.left") : L.T("voice.nav.mrk.right"),
            "straight" => L.T("voice.nav.mrk.straight"),
            "u_turn" => L.T("voice.nav.mrk.uturn"),
            "danger" => L.T("voice.nav.mrk.danger"),
            "bridge" => L.T("voice.nav.mrk.bridge"),
            "ford" => L.T("voice.nav.mrk.ford"),
            "charging" => L.T("voice.nav.mrk.charging"),
            "water" => L.T("voice.nav.mrk.water"),
            _ => TrackMarkers.NameOf(kind, L.Book).ToLowerInvariant()
        };
    }

    /// <summary>
    /// The window is clamped to valid segments: with the last segment at 100 it searches segments
    /// 60 to 140.
    /// </summary>
    private (int, double, double) SnapToTrack(double lat, double lon, bool windowed)
    {
        int from = 0, to = _lat.Length - 2;
        if (windowed)
        {
            from = Math.Max(0, _lastSeg - WindowSegs);
            to = Math.Min(_lat.Length - 2, _lastSeg + WindowSegs);
        }
        return SnapCore(lat, lon, from, to);
    }

    /// <summary>
    /// Projects each segment onto flat metres scaled at the fix's latitude (110540 m per degree of
    /// latitude and 111320·cos(lat) per degree of longitude). The fix is projected onto each
    /// segment with t clamped to [0,1] and the nearest one is kept. At 60° latitude, one degree of
    /// longitude is about 55660 m.
    /// </summary>
    private (int, double, double) SnapCore(double lat, double lon, int from, int to)
    {
        double mLat = 110540;
        double mLon = 111320 * Math.Cos(lat * Math.PI / 180);
        double px = lon * mLon, py = lat * mLat;
        int bestSeg = from;
        double bestT = 0, bestD2 = double.MaxValue;
        for (int i = from; i <= to; i++)
        {
            double ax = _lon[i] * mLon, ay = _lat[i] * mLat;
            double bx = _lon[i + 1] * mLon, by = _lat[i + 1] * mLat;
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // A zero-length segment has no direction, so its start point is used.
            double t = len2 <= 1e-9 ? 0 : Math.Clamp(((px - ax) * dx + (py - ay) * dy) / len2, 0, 1);
            double cx = ax + t * dx, cy = ay + t * dy;
            double ex = px - cx, ey = py - cy;
            double d2 = ex * ex + ey * ey;
            // The strict comparison means that, on a tie, the earliest segment wins.
            if (d2 < bestD2)
            {
                bestD2 = d2;
                bestSeg = i;
                bestT = t;
            }
        }
        return (bestSeg, bestT, Math.Sqrt(bestD2));
    }

    /// <summary>
    /// Limits snapping to segments that overlap the given distance range; if none overlap, the
    /// whole track is searched.
    /// </summary>
    private (int, double, double) SnapToTrackRange(double lat, double lon, double fromM, double toM)
    {
        int first = -1, last = -1;
        for (int i = 0; i < _lat.Length - 1; i++)
        {
            if (_cum[i + 1] < fromM || _cum[i] > toM) continue;
            if (first < 0) first = i;
            last = i;
        }
        if (first < 0) return SnapToTrack(lat, lon, false);
        return SnapCore(lat, lon, first, last);
    }

    private double SegLenM(int j) => _cum[j + 1] - _cum[j];

    private static double HaversineM(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742000 m is twice the mean Earth radius, so this is 2R·asin(√a). The Min keeps
        // rounding error from pushing asin out of its domain.
        return 12742000 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// Reports whether any installed speech locale's language starts with "ru", and how many
    /// locales exist. Returns (false, 0) if the engine throws.
    /// </summary>
    public static async Task<(bool, int)> CheckVoiceAsync()
    {
        try
        {
            var locales = (await TextToSpeech.Default.GetLocalesAsync()).ToList();
            bool hasRu = locales.Any(l => (l.Language ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase));
            DiagLog.Write("NAV", $"TTS: локалей {locales.Count}, русская {(hasRu ? "ЕСТЬ" : "НЕТ")}", true);
            return (hasRu, locales.Count);
        }
        catch (Exception ex)
        {
            DiagLog.Write("NAV", "TTS: движок не ответил (" + ex.Message + ")", true);
            return (false, 0);
        }
    }

    /// <summary>
    /// Timestamp, Spoke event, log and vibration happen even if the phrase is then dropped. At most
    /// three phrases may be pending: the fourth is undone and dropped, and false is returned. Each
    /// accepted phrase waits its turn at the gate and gets 8 s. A timeout counts as an error and
    /// adds a 300 ms pause. The gate, counter and audio focus are always released.
    /// </summary>
    private bool Speak(string text, bool vibrate = false)
    {
        _lastSpokenUtc = Clock();
        Spoke?.Invoke(this, text);
        DiagLog.Write("NAV", "голос: «" + text + "»");
        if (vibrate)
        {
            try { Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(250)); } catch { }
        }
        if (Interlocked.Increment(ref _voiceQueued) > 3)
        {
            Interlocked.Decrement(ref _voiceQueued);
            DiagLog.Write("NAV", "голос: очередь забита — фраза пропущена");
            return false;
        }
        _ = Task.Run(async () =>
        {
            await _voiceGate.WaitAsync();
            VoiceOut.GrabFocusFor(false);
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await VoiceOut.SpeakCoreAsync(text, cts.Token);
                Interlocked.Increment(ref _spokenOk);
            }
            catch (OperationCanceledException)
            {
                Interlocked.Increment(ref _voiceErr);
                DiagLog.Write("NAV", "TTS: таймаут — очередь голоса разблокирована", true);
                try { await Task.Delay(300); } catch { }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _voiceErr);
                DiagLog.Write("NAV", "TTS ошибка: " + ex.Message, true);
            }
            finally
            {
                _voiceGate.Release();
                Interlocked.Decrement(ref _voiceQueued);
                VoiceOut.ReleaseFocusLaterFor(false);
            }
        });
        return true;
    }

    /// <summary>
    /// Average speed is moving-time based. For example, 5000 m in 900 s of motion gives 5 / 0.25 =
    /// 20 km/h. With under 1 s of motion the average is 0.
    /// </summary>
    private RideResult BuildResult(DateTime finishUtc)
    {
        DateTime start = _rideStartUtc == DateTime.MinValue ? finishUtc : _rideStartUtc;
        TimeSpan total = finishUtc - start;
        TimeSpan moving = TimeSpan.FromSeconds(_movingSec);
        double avg = _movingSec >= 1 ? _rideDistM / 1000 / (_movingSec / 3600) : 0;
        return new RideResult(start, total, moving, _rideDistM, _total, avg, _maxKmh);
    }

    /// <summary>
    /// Whole hours come from the total, minutes from the remainder: 1 h 5 min 30 s is spoken as
    /// hours and minutes. Under a minute, seconds are spoken, with at least 1.
    /// </summary>
    private static string FmtDurVoice(TimeSpan t)
    {
        long h = (long)t.TotalHours;
        long min = t.Minutes;
        if (h > 0)
            return L.N("voice.nav.dur.h.n", h) + " " + L.N("voice.nav.dur.min.n", min);
        if (min > 0)
            return L.N("voice.nav.dur.min.n", min);
        long sec = Math.Max(1, t.Seconds);
        return L.N("voice.nav.dur.sec.n", sec);
    }

    private static string FmtKmhVoice(double v)
    {
        long kmh = (long)Math.Round(v);
        return L.N("voice.nav.kmh.n", kmh);
    }

    /// <summary>
    /// The first call only records a distance baseline. With 1000 m set and a baseline of 200, the
    /// next heartbeat comes at 1200. A distance heartbeat returns early so the minute trigger
    /// cannot fire on the same fix. The minute trigger measures silence since the last Speak, so
    /// any phrase restarts it.
    /// </summary>
    private void MaybeHeartbeat(double travM, double remainingM)
    {
        if (_hbMeters <= 0 && _hbMinutes <= 0) return;
        if (_hbMeters > 0)
        {
            if (double.IsNaN(_lastHbTravelM))
            {
                _lastHbTravelM = travM;
            }
            else if (travM - _lastHbTravelM >= _hbMeters)
            {
                _lastHbTravelM = travM;
                SpeakHeartbeat(remainingM);
                return;
            }
        }
        if (_hbMinutes > 0 && (Clock() - _lastSpokenUtc).TotalMinutes >= _hbMinutes)
            SpeakHeartbeat(remainingM);
    }

    private void SpeakHeartbeat(double remainingM)
    {
        DiagLog.Write("NAV", $"сердцебиение: осталось {remainingM:0} м");
        Speak(L.F("voice.nav.hb_remain", FmtKm(Math.Max(0, remainingM))));
    }

    /// <summary>
    /// Replaces the decimal point with a comma for the spoken text.
    /// </summary>
    private static string FmtKm(double m) => CaptureFormat.Distance(m).Replace('.', ',');

    /// <summary>
    /// Rounds to the nearest 10 m with a floor of 10: 37 m becomes 40 and 4 m becomes 10.
    /// </summary>
    private static string FmtM(double m) =>
        L.N("voice.nav.m.n", (long)Math.Max(10, Math.Round(m / 10) * 10));

    /// <summary>
    /// Raised through FixReceived for every fix that passes the early checks in OnFix.
    /// </summary>
    public readonly record struct GeoFix(double Lat, double Lon);
}
