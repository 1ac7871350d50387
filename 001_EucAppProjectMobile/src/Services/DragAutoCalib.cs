/*
 * Runs a timer-driven calibration loop for the currently live wheel. Each tick reads the wheel
 * source and, when the wheel address changes, swaps in that wheel's saved pairs. It feeds wheel
 * samples and GPS fixes into a DragCalibrator while sensing. About once a second it decides
 * whether GPS should start or stop. Finished calibration steps go to DragStore and are spoken
 * through the say callback. Pairs and the peak speed are queued per wheel under _gate, then
 * flushed to JSON files under _fileGate; a sequence number keeps an older queued write from
 * replacing a newer one. Start must be called before anything runs.
 */
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Фоновая автокалибровка пары «колесо + телефон» для драга. Пока колесо на связи и едет
/// быстрее нужной полосы, GPS включается сам и копит пары замеров колесо ↔ GPS. На стоянке
/// GPS выключается. Готовые ступени калибровки сохраняются и объявляются голосом.
/// Пары хранятся по колесу в файлах dragauto/&lt;ключ&gt;.json; пары старше недели забываются.
/// </summary>
public sealed class DragAutoCalib : IDragBackgroundSink, IDragSensorSink
{
    /// <summary>Шаг таймера, пока GPS включён.</summary>
    public const int FastMs = 50;
    /// <summary>Обычный шаг таймера.</summary>
    public const int SlowMs = 500;

    /// <summary>
    /// Minimum seconds of sensor clock between periodic saves of dirty state in Tick; stopping GPS
    /// and switching wheels save without waiting.
    /// </summary>
    private const int SaveEverySec = 60;
    /// <summary>
    /// Compared in seconds as StillMin * 60 = 120 s of continuous idle before GPS is switched off.
    /// </summary>
    private const int StillMin = 2;
    /// <summary>
    /// After a failed sensor start, new attempts wait RetryMin * 60 = 300 s of sensor clock.
    /// </summary>
    private const int RetryMin = 5;
    /// <summary>
    /// Used both against UTC pair stamps in Fresh and against the sensor clock in PruneLocked, as 7
    /// * 86400 = 604800 s.
    /// </summary>
    public const double PairMaxDays = 7;
    /// <summary>
    /// A peak speed older than this counts as 0 in MaxSeenLocked. CleanOldFiles deletes a file only
    /// when its peak is this old and it has no fresh pairs.
    /// </summary>
    private const double MaxSeenDays = 30;

    /// <summary>
    /// Set by every Start call, so it points at the most recently started instance.
    /// </summary>
    public static DragAutoCalib? Current { get; private set; }

    private readonly IDragSensors _sensors;
    private readonly DragSensorsShared? _shared;
    private readonly IDragWheelSource _wheel;
    private readonly DragStore _store;
    private readonly string _dir;
    private readonly Action<string> _say;              // голосом
    private readonly Func<bool> _locationOk;
    private readonly Func<DragThresholds> _th;

    /// <summary>
    /// Guards all calibration state, _pending and _taken. _fileGate is taken while _gate is held
    /// (ReadStateLocked), but no shown path takes _gate while holding _fileGate.
    /// </summary>
    private readonly object _gate = new();

    private Timer? _timer;
    /// <summary>
    /// Period the timer was last set to; written outside the lock and compared in Tick to switch
    /// between FastMs and SlowMs.
    /// </summary>
    private int _periodMs;
    /// <summary>
    /// Calibrator for the loaded wheel; null until the first live wheel, and replaced by LoadLocked
    /// on each switch or Adopt.
    /// </summary>
    private DragCalibrator? _cal;
    private bool _sensing;
    /// <summary>
    /// Set when pairs or the peak speed changed since the last queued write; SaveLocked queues
    /// nothing while it is false.
    /// </summary>
    private bool _dirty;
    private bool _collecting;
    /// <summary>
    /// Sensor-clock time before which GPS is not started again; 0 at first, so the first start is
    /// not delayed.
    /// </summary>
    private double _retryAt;
    private int _prunedSinceLog;
    /// <summary>
    /// PairsTotal right after import; totals not above it contain no new pairs and trigger no save
    /// or announcement.
    /// </summary>
    private int _loadedTotal;
    private double _maxSeenKmh;
    private DateTime _maxSeenUtc;
    /// <summary>
    /// Grows by one per queued write; FlushWrite and _written compare these numbers per key.
    /// </summary>
    private long _writeSeq;

    /// <summary>
    /// An empty _key means no wheel has been loaded yet.
    /// </summary>
    private string _key = "", _title = "";
    private double _stillSince = double.NaN;
    private double _lastSave = double.NaN;
    private double _lastEval = double.NaN;
    /// <summary>
    /// MinValue makes the first SafeTick run the file cleanup.
    /// </summary>
    private DateTime _lastCleanUtc = DateTime.MinValue;
    private DateTime _lastPruneLogUtc = DateTime.MinValue;
    /// <summary>
    /// Last wheel sample for the loaded key; EvaluateLocked uses it for the 2 s freshness check and
    /// for the moving and still tests.
    /// </summary>
    private double _lastWheelKmh = double.NaN;
    private double _lastWheelT = double.NaN;
    /// <summary>
    /// -1 makes the first CheckDoneLocked after a load compare against a real total.
    /// </summary>
    private int _seenPairs = -1;
    /// <summary>
    /// A repeated stop reason is not logged again, except reasons starting with "стоим".
    /// </summary>
    private string _lastStopWhy = "";
    private DateTime _lastFailLogUtc = DateTime.MinValue;
    private DateTime _lastErrLogUtc = DateTime.MinValue;
    /// <summary>
    /// Sliding window of (wheel time, absolute km/h) covering at most 1.5 s, used to find a
    /// sustained peak speed.
    /// </summary>
    private readonly Queue<(double t, double kmh)> _recent = new();
    /// <summary>
    /// Pairs last handed out per wheel by TakePairs or recorded by Adopt; Adopt uses it to tell
    /// which local pairs the other side already holds.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<DragCalibPairState>> _taken = new();

    private readonly object _fileGate = new();
    /// <summary>
    /// At most one queued write per key; queuing again replaces the previous entry, so only the
    /// newest data is written.
    /// </summary>
    private readonly Dictionary<string, PendingWrite> _pending = new();
    /// <summary>
    /// Highest sequence number written per key, touched only under _fileGate, so overlapping
    /// flushes never write an older snapshot after a newer one.
    /// </summary>
    private readonly Dictionary<string, long> _written = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public DragAutoCalib(IDragSensors sensors, IDragWheelSource wheel, DragStore store,
                         string dataDir, Action<string> say, Func<bool> locationOk,
                         Func<DragThresholds>? thresholds = null)
    {
        _sensors = sensors;
        // Non-null only when the sensors are the shared kind; this enables the ownership checks in
        // EvaluateLocked.
        _shared = sensors as DragSensorsShared;
        _wheel = wheel;
        _store = store;
        _dir = Path.Combine(dataDir, "dragauto");
        _say = say;
        _locationOk = locationOk;
        // The supplier is called on every evaluation, so changed thresholds apply without a
        // restart.
        _th = thresholds ?? (() => DragThresholds.Default);
    }

    /// <summary>
    /// These getters lock because the timer thread writes the same fields.
    /// </summary>
    public bool Sensing { get { lock (_gate) return _sensing; } }
    public string WheelKey { get { lock (_gate) return _key; } }
    public int TargetKmh { get { lock (_gate) return _cal?.TargetKmh ?? 0; } }
    public bool Collecting { get { lock (_gate) return _collecting; } }
    public int PairCount { get { lock (_gate) return _cal?.PairCount ?? 0; } }
    public IReadOnlyList<DragCalibProgress> Progress()
    {
        // With no wheel loaded, the result is an empty array rather than null.
        lock (_gate) return _cal?.Progress() ?? Array.Empty<DragCalibProgress>();
    }

    /// <summary>
    /// Interlocked flag (0 or 1) so that a timer callback arriving while a tick still runs is
    /// skipped instead of running alongside it.
    /// </summary>
    private int _ticking;

    public void Start()
    {
        // Current is set even when the timer already runs.
        Current = this;
        lock (_gate)
        {
            // Таймер один: уже идёт — заново не заводим.
            if (_timer != null) return;
            _periodMs = SlowMs;
            // The first tick comes after 2000 ms, then every SlowMs; Tick changes the period
            // later.
            _timer = new Timer(_ => SafeTick(), null, 2000, _periodMs);
        }
    }

    private void SafeTick()
    {
        // Example: at the 50 ms period, a tick taking 120 ms makes the next two callbacks return
        // here at once.
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0) return;
        try
        {
            // Cleanup runs at most hourly, on the timer thread, before the tick; _lastCleanUtc is
            // only touched here, behind the _ticking flag.
            if ((DateTime.UtcNow - _lastCleanUtc).TotalHours >= 1)
            {
                _lastCleanUtc = DateTime.UtcNow;
                CleanOldFiles(DateTime.UtcNow);
            }
            // The sensor clock times samples and pruning; UTC times ages stored in files.
            Tick(_sensors.NowSec(), DateTime.UtcNow);
        }
        catch (Exception e)
        {
            var nowUtc = DateTime.UtcNow;
            // Errors are logged at most once per 10 minutes, by type name only, so a failing tick
            // at 50 ms does not flood the log.
            if ((nowUtc - _lastErrLogUtc).TotalMinutes >= 10)
            {
                _lastErrLogUtc = nowUtc;
                AppLog.Warn("DRAG", "автокалибровка: тик: " + e.GetType().Name);
            }
        }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    // ---- GPS ---------------------------------------------------------------------------

    public void OnGps(DragGps g)
    {
        // Fixes reach the calibrator whenever one exists, whether or not _sensing is set.
        lock (_gate) { _cal?.OnGps(g); }
    }
    /// <summary>
    /// Accelerometer and barometer readings are not used here.
    /// </summary>
    public void OnAcc(double t, double? e, double? n, double magnitude) { }
    public void OnBaro(DragBaro b) { }

    public void OnPreempted()
    {
        int n;
        lock (_gate)
        {
            // GPS was taken by someone else, so StopFor is not called and nothing is saved; only
            // the flag and the idle timer reset.
            if (!_sensing) return;
            _sensing = false; _stillSince = double.NaN;
            n = _cal?.PairCount ?? 0;
        }
        AppLog.Info("DRAG", "автокалибровка: GPS забрал экран драга, пар " + n.ToString());
    }

    // ---- автомат ---------------------------------------------------------------------

    public void Tick(double now, DateTime nowUtc)
    {
        // Order inside the lock: wheel switch, wheel sample, calibrator processing, then a
        // once-per-second evaluation. Disk writes and the timer period change happen after the
        // lock is released.
        int period;
        lock (_gate)
        {
            // A wheel that is not live yields an empty key; the previously loaded wheel then stays
            // loaded, and no switch happens.
            string cur = _wheel.Live ? _wheel.Address : "";
            if (cur.Length > 0 && cur != _key)
            {
                if (_sensing) StopSensingLocked(now, nowUtc, "другое колесо");
                // Saving must come before LoadLocked, because LoadLocked replaces _cal and clears
                // _dirty.
                SaveLocked(now, nowUtc);
                LoadLocked(cur, _wheel.Title, now, nowUtc);
            }

            DragWheel? w0 = _wheel.Poll(now);
            // A sample is used only when it belongs to the loaded key. Peak tracking runs even
            // when not sensing; the calibrator gets samples only while sensing.
            if (w0 is { } w && cur.Length > 0 && cur == _key)
            {
                _lastWheelKmh = w.Kmh;
                _lastWheelT = w.T;
                NoteSpeedLocked(w, nowUtc);
                if (_sensing) _cal?.OnWheel(w);
            }

            if (_sensing && _cal != null)
            {
                _cal.Process(now);
                // Runs right after Process, so new pairs are noticed in the same tick.
                CheckDoneLocked(now, nowUtc);
            }

            // The first tick always evaluates, because _lastEval starts as NaN.
            if (double.IsNaN(_lastEval) || now - _lastEval >= 1.0)
            {
                _lastEval = now;
                EvaluateLocked(now, nowUtc, cur);
                PruneLocked(now, nowUtc);
                if (_dirty && (double.IsNaN(_lastSave) || now - _lastSave >= SaveEverySec)) SaveLocked(now, nowUtc);
            }
            period = _sensing ? FastMs : SlowMs;
        }

        // Disk I/O happens outside _gate, so property readers and OnGps are not blocked by file
        // writes.
        FlushWrite();

        if (period != _periodMs && _timer != null)
        {
            _periodMs = period;
            // _periodMs is already updated, so if Change throws, the attempt is not repeated until
            // the wanted period changes again.
            try { _timer.Change(period, period); } catch { }
        }
    }

    private void EvaluateLocked(double now, DateTime nowUtc, string key)
    {
        // The shared sensors are now held by another owner, so only our flag drops; StopFor would
        // act on GPS we no longer hold.
        if (_sensing && _shared != null && !_shared.HeldBy(this))
        {
            _sensing = false; _stillSince = double.NaN;
            AppLog.Info("DRAG", "автокалибровка: GPS уже не наш, пар " + (_cal?.PairCount ?? 0).ToString());
        }

        var th = _th();
        // Without a wheel key the stored calibration is not consulted; a step of 0 means there is
        // nothing to collect.
        int step = DragAutoCalibRules.StepTarget(key.Length > 0 ? _store.Calibration(key, _sensors.PhoneModel) : null,
            nowUtc, th.MaxCalibAgeDays);
        if (step > 0 && _cal != null && _cal.TargetKmh != step) _cal.TargetKmh = step;

        // KEst is trusted only strictly between 0 and 2, otherwise 1. Example: peak 60 km/h and
        // KEst 1.05 give seen = 63.
        double k = _cal is { KEst: > 0 and < 2 } ? _cal.KEst : 1;
        double seen = MaxSeenLocked(nowUtc) * k;
        bool reachable = DragAutoCalibRules.Reachable(step, seen);
        _collecting = _sensors.Supported && key.Length > 0 && step > 0 && reachable;

        // The first failing check wins, and an empty string means sensing may run. The location
        // callback is reached only when all earlier checks pass. For step 60 the unreachable
        // message reads "до 50".
        string stop = !_sensors.Supported ? "нет датчиков"
            : key.Length == 0 ? "колесо не на связи"
            : (_shared?.HeldByScreen ?? false) ? "датчики у экрана драга"
            : step == 0 ? "калибровка уже есть"
            : !reachable ? "колесо пока не ездило до " + (step - 10).ToString() + " км/ч (ступень до " + step.ToString() + ")"
            : !SafeLocationOk() ? "нет доступа к месту"
            : "";
        if (stop.Length > 0)
        {
            if (_sensing) StopSensingLocked(now, nowUtc, stop);
            return;
        }

        // Before any calibrator exists the fixed start speed is used; after that the gate comes
        // from the bands still needed and KEst.
        double gate = _cal == null ? DragAutoCalibRules.StartKmh : DragAutoCalibRules.GateKmh(_cal.Needed(_cal.Progress()), _cal.KEst);
        double idle = DragAutoCalibRules.IdleBelowKmh(gate);
        // A sample older than 2 s can never count as moving and always counts as still.
        bool fresh = !double.IsNaN(_lastWheelT) && now - _lastWheelT <= 2.0;
        bool moving = fresh && _lastWheelKmh >= gate;
        bool still = !fresh || _lastWheelKmh < idle;

        if (!_sensing)
        {
            // Returns in both cases: a sensing start waits for the next evaluation before the idle
            // checks apply.
            if (moving && now >= _retryAt) StartSensingLocked(now, nowUtc);
            return;
        }

        if (!still)
        {
            // Any non-idle evaluation restarts the idle countdown.
            _stillSince = double.NaN;
            return;
        }
        if (double.IsNaN(_stillSince))
        {
            _stillSince = now;
            return;
        }
        // Example: still first at now = 100 s; GPS stops at the first evaluation with now ≥ 220 s,
        // unless a faster sample comes in between.
        if (now - _stillSince >= StillMin * 60)
        {
            // The message depends on whether the idle threshold is at or below plain standing
            // speed.
            StopSensingLocked(now, nowUtc, idle <= DragAutoCalibRules.StillKmh
                ? "стоим " + StillMin.ToString() + " мин"
                : "медленнее " + DragText.Num(idle, 0) + " км/ч " + StillMin.ToString() + " мин (нужные полосы — от " + DragText.Num(gate, 0) + ")");
        }
    }

    private void NoteSpeedLocked(DragWheel w, DateTime nowUtc)
    {
        // NaN speed or time is ignored, so it neither enters the window nor resets it.
        if (double.IsNaN(w.Kmh) || double.IsNaN(w.T)) return;
        _recent.Enqueue((w.T, Math.Abs(w.Kmh)));
        while (_recent.Count > 0 && w.T - _recent.Peek().t > 1.5) _recent.Dequeue();
        // A peak needs at least two samples spanning 0.8 s or more.
        if (_recent.Count < 2 || w.T - _recent.Peek().t < 0.8) return;
        // The minimum over the window is taken, so a speed counts only if held across the whole
        // window. Example: 70, 72, 40 km/h gives 40.
        double peak = _recent.Min(x => x.kmh);
        // Any peak above 150 km/h is discarded.
        if (peak > 150) return;                       // выброс
        // Comparing against MaxSeenLocked lets any speed replace a peak that is over 30 days old.
        if (peak > MaxSeenLocked(nowUtc))
        {
            // A rise under 1 km/h updates the peak without marking state dirty, so tiny creeps do
            // not cause writes.
            if (peak >= _maxSeenKmh + 1) _dirty = true;
            _maxSeenKmh = peak;
            _maxSeenUtc = nowUtc;
        }
    }

    private double MaxSeenLocked(DateTime nowUtc)
    {
        // Example: peak 80 km/h recorded 31 days ago returns 0; at 30 days it still returns 80.
        return (nowUtc - _maxSeenUtc).TotalDays <= MaxSeenDays ? _maxSeenKmh : 0;
    }

    private bool SafeLocationOk()
    {
        // A throwing callback counts as no location access.
        try { return _locationOk(); }
        catch { return false; }
    }

    private void StartSensingLocked(double now, DateTime nowUtc)
    {
        if (_cal == null) return;
        // The true argument and the returned bool go straight to the sensors object. On failure,
        // starts are blocked for 300 s and the failure is logged at most hourly.
        if (!_sensors.Start(this, true))
        {
            _retryAt = now + RetryMin * 60;
            if ((nowUtc - _lastFailLogUtc).TotalMinutes >= 60)
            {
                _lastFailLogUtc = nowUtc;
                AppLog.Info("DRAG", "автокалибровка: GPS не включился — " + _sensors.Why.TrimEnd('.')
                    + "; снова через " + RetryMin.ToString() + " мин");
            }
            return;
        }
        _sensing = true;
        _stillSince = double.NaN;
        _lastStopWhy = "";
        AppLog.Info("DRAG", "автокалибровка: GPS включён — колесо " + DragText.Num(_lastWheelKmh, 0)
            + " км/ч, ступень до " + _cal.TargetKmh.ToString() + ", пар " + _cal.PairCount.ToString());
    }

    private void StopSensingLocked(double now, DateTime nowUtc, string why)
    {
        // StopFor errors are swallowed, so the flags still reset and the pairs are still saved.
        try { _sensors.StopFor(this); } catch { }
        _sensing = false;
        _stillSince = double.NaN;
        SaveLocked(now, nowUtc);
        // Rejection reasons are appended only when the calibrator rejected something.
        if (why != _lastStopWhy || why.StartsWith("стоим", StringComparison.Ordinal))
        {
            AppLog.Info("DRAG", "автокалибровка: GPS выключен — " + why + ", пар " + (_cal?.PairCount ?? 0).ToString()
                + (_cal is { Rejected: > 0 } c ? ", не взято: " + c.TopRejects(3) : ""));
        }
        _lastStopWhy = why;
    }

    private void CheckDoneLocked(double now, DateTime nowUtc)
    {
        // Work happens only when PairsTotal changed since the last look, and only for totals above
        // the imported count.
        if (_cal == null || _cal.PairsTotal == _seenPairs) return;
        _seenPairs = _cal.PairsTotal;
        if (_cal.PairsTotal <= _loadedTotal) return;
        _dirty = true;

        var th = _th();
        int said = 0;
        // Bounded by the number of targets. Each pass re-reads the stored calibration, because
        // SaveCalibration in the previous pass changes which step StepTarget returns. It stops at
        // the first step that is not done, has no result, or is not worth saving.
        for (int i = 0; i < DragCalibRules.Targets.Count; i++)
        {
            DragCalibration? old = _store.Calibration(_key, _sensors.PhoneModel);
            int step = DragAutoCalibRules.StepTarget(old, nowUtc, th.MaxCalibAgeDays);
            if (step == 0) break;
            _cal.TargetKmh = step;
            if (!_cal.Done) break;
            DragCalibration? result = _cal.Result(_key, _title, _sensors.PhoneModel, nowUtc, true);
            if (result == null) break;
            DragCalibration cal = DragAutoCalibRules.Finish(result, old, _cal.ExportPairs(now, nowUtc));
            var (save, announce) = DragAutoCalibRules.Decide(old, cal.TopKmh, nowUtc, th.MaxCalibAgeDays, cal.AtUtc);
            if (!save) break;
            _store.SaveCalibration(cal);
            AppLog.Info("DRAG", "автокалибровка: калибровка до " + cal.TopKmh.ToString() + " км/ч сохранена"
                + (announce ? "" : " (обновлена молча)")
                + " — было: " + (old == null ? "нет" : "до " + old.TopKmh.ToString() + " от " + old.AtUtc.ToString("dd.MM"))
                + ", " + string.Join("; ", cal.Bands.Select(b =>
                    b.FromKmh.ToString() + "–" + b.ToKmh.ToString() + ": ×" + DragText.Num(b.K, 4)
                    + " (" + b.Seconds.ToString() + " с, " + b.Segments.ToString() + " зах.)"))
                + ", данные от " + cal.AtUtc.ToString("dd.MM")
                + ", задержка GPS " + (cal.LagKnown ? DragText.Num(cal.LagSec, 2) + " с" : "не известна"));
            // Only announced saves count, and a later announced step overwrites said, so one
            // phrase covers the highest step.
            if (announce) said = cal.TopKmh;
        }

        if (said > 0)
        {
            // Default phrase, used unchanged if the phone check below throws.
            string phrase = DragAutoCalibRules.Phrase(said, true, null);
            try
            {
                LocalPhoneTest? test = _store.PhoneTestAny(_sensors.PhoneModel);
                PhoneVerdict? verdict = test != null ? DragViews.VerdictOf(test, null) : null;
                // Without both accelerometer and barometer, any phone test is ignored and the
                // phrase equals the default one.
                bool hasSensors = _sensors.HasAccel && _sensors.HasBaro;
                if (!hasSensors)
                {
                    test = null;
                    verdict = null;
                }
                AppLog.Info("DRAG", "автокалибровка: голос — " + (hasSensors
                    ? (test != null
                        ? (verdict == PhoneVerdict.Records ? "можно участвовать в драге" : "без «можно в драг»")
                        : "осталось проверить телефон")
                    : "без «можно в драг» (нет датчика)"));
                phrase = !hasSensors
                    ? DragAutoCalibRules.Phrase(said, true, null)
                    : DragAutoCalibRules.Phrase(said, test != null, verdict);
            }
            catch (Exception ex)
            {
                AppLog.Warn("DRAG", "автокалибровка: проверка телефона для голоса: " + ex.GetType().Name);
            }
            // Speech errors are swallowed so a failure cannot break the tick.
            try { _say(phrase); } catch { }
        }
    }

    // ---- файлы пар ---------------------------------------------------------------------

    private string FileFor(string key) => Path.Combine(_dir, DragAutoCalibRules.FileKey(key) + ".json");

    private void LoadLocked(string key, string title, double now, DateTime nowUtc,
                            IReadOnlyList<DragCalibPairState>? pairs = null, bool fromFile = true)
    {
        // Resets all per-wheel state. With fromFile the pairs and peak come from pending writes or
        // disk. Otherwise the given pairs are used and the current peak is kept.
        _key = key;
        _title = title;
        _cal = new DragCalibrator(DragCalibRules.Targets[0]);
        _seenPairs = -1;
        // Freshly loaded pairs are not rewritten until something changes; setting _lastSave to now
        // also delays the periodic save by a full SaveEverySec.
        _dirty = false;
        _lastSave = now;
        _recent.Clear();

        FileState? state = fromFile ? ReadStateLocked(key) : null;
        if (fromFile)
        {
            _maxSeenKmh = state?.MaxKmh ?? 0;
            _maxSeenUtc = state?.MaxUtc ?? default;
        }
        IReadOnlyList<DragCalibPairState>? source = fromFile ? state?.Pairs : pairs;
        // Pairs older than PairMaxDays are skipped during import; the return value counts what was
        // taken.
        int imported = _cal.ImportPairs(source, now, nowUtc, PairMaxDays);
        _loadedTotal = _cal.PairsTotal;

        var th = _th();
        int step = DragAutoCalibRules.StepTarget(_store.Calibration(key, _sensors.PhoneModel), nowUtc, th.MaxCalibAgeDays);
        // The calibrator starts at the first target and moves to the stored step when one remains.
        if (step > 0) _cal.TargetKmh = step;

        if (imported > 0 && fromFile)
        {
            AppLog.Info("DRAG", "автокалибровка: колесо на связи, пар с прошлых поездок " + imported.ToString()
                + (MaxSeenLocked(nowUtc) > 0 ? ", колесо ездило до " + DragText.Num(MaxSeenLocked(nowUtc), 0) + " км/ч" : ""));
        }
    }

    private FileState? ReadStateLocked(string key)
    {
        try
        {
            string path = FileFor(key);
            // A key whose file key is empty has no file.
            if (DragAutoCalibRules.FileKey(key).Length == 0) return null;
            // A queued but unwritten write for the key wins over the file, so a reload never sees
            // older data than memory holds.
            if (_pending.TryGetValue(key, out var pending))
                return new FileState(key, pending.Title, _sensors.PhoneModel, pending.Pairs, pending.MaxKmh, pending.MaxUtc);
            string json;
            lock (_fileGate)
            {
                if (!File.Exists(path)) return null;
                json = File.ReadAllText(path);
            }
            var state = JsonSerializer.Deserialize<FileState>(json, Json);
            // A file recorded for another wheel or another phone model is treated as absent; any
            // read or parse error also returns null.
            if (state == null || state.Wheel != key || state.Phone != _sensors.PhoneModel) return null;
            return state;
        }
        catch
        {
            return null;
        }
    }

    private static List<DragCalibPairState> Fresh(IEnumerable<DragCalibPairState> pairs, DateTime nowUtc)
    {
        // Age is measured by each pair's UTC stamp; exactly 7.0 days still counts as fresh.
        return pairs.Where(p => (nowUtc - p.Utc).TotalDays <= PairMaxDays).ToList();
    }

    private void SaveLocked(double now, DateTime nowUtc)
    {
        // Updated even when nothing is queued, so the next periodic save waits a full interval.
        _lastSave = now;
        if (_cal == null || _key.Length == 0 || !_dirty) return;
        _dirty = false;
        QueueWriteLocked(_key, _title, Fresh(_cal.ExportPairs(now, nowUtc), nowUtc), _maxSeenKmh, _maxSeenUtc);
    }

    private void PruneLocked(double now, DateTime nowUtc)
    {
        if (_cal == null || _key.Length == 0) return;
        // The cutoff is in sensor-clock seconds: now - 604800.
        int pruned = _cal.Prune(now - PairMaxDays * 86400);
        if (pruned == 0) return;
        _dirty = true;
        _prunedSinceLog += pruned;
        // Pruned counts accumulate and are logged at most hourly.
        if ((nowUtc - _lastPruneLogUtc).TotalHours >= 1)
        {
            _lastPruneLogUtc = nowUtc;
            AppLog.Info("DRAG", "автокалибровка: пары старше " + PairMaxDays.ToString() + " дней забыты: " + _prunedSinceLog.ToString());
            _prunedSinceLog = 0;
        }
    }

    private void QueueWriteLocked(string key, string title, List<DragCalibPairState> pairs, double maxKmh, DateTime maxUtc)
    {
        if (DragAutoCalibRules.FileKey(key).Length == 0) return;
        // Replaces any earlier pending write for the key; the sequence number marks it newer.
        _pending[key] = new PendingWrite(++_writeSeq, title, pairs, maxKmh, maxUtc);
    }

    private void FlushWrite()
    {
        List<KeyValuePair<string, PendingWrite>> batch;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            // Snapshot taken under _gate, so writers can keep queuing during disk I/O.
            batch = _pending.ToList();
        }
        lock (_fileGate)
        {
            foreach (var (key, write) in batch)
            {
                // Example: this batch holds seq 5, but an overlapping flush already wrote seq 6,
                // so the older snapshot is skipped.
                if (!_written.TryGetValue(key, out long seq) || seq < write.Seq)
                {
                    _written[key] = write.Seq;
                    WriteFile(key, write.Title, write.Pairs, write.MaxKmh, write.MaxUtc);
                }
            }
        }
        lock (_gate)
        {
            foreach (var (key, write) in batch)
            {
                // Only entries whose sequence still matches are removed; a write queued during I/O
                // stays for the next flush.
                if (_pending.TryGetValue(key, out var cur) && cur.Seq == write.Seq) _pending.Remove(key);
            }
        }
    }

    /// <summary>
    /// Public entry so callers can force pending writes to disk.
    /// </summary>
    public void FlushForTest() => FlushWrite();

    private void WriteFile(string key, string title, List<DragCalibPairState> pairs, double maxKmh, DateTime maxUtc)
    {
        try
        {
            if (DragAutoCalibRules.FileKey(key).Length == 0) return;
            Directory.CreateDirectory(_dir);
            string path = FileFor(key);
            string tmp = path + ".tmp";
            // Writing a temp file and then moving it over the target means the file is replaced
            // whole, never left half-written by this code.
            File.WriteAllText(tmp, JsonSerializer.Serialize(new FileState(key, title, _sensors.PhoneModel, pairs, maxKmh, maxUtc), Json));
            File.Move(tmp, path, true);
        }
        catch (Exception e)
        {
            // Errors are logged by type name and not rethrown.
            AppLog.Warn("DRAG", "автокалибровка: пары не записаны: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// The loaded wheel's file is skipped, because its pairs live in the calibrator; with no wheel
    /// loaded, every file is processed. Unreadable or pairless files are deleted. Files with no
    /// fresh pairs and a stale peak are deleted. Files with only some stale pairs are rewritten
    /// with the fresh ones.
    /// </summary>
    public void CleanOldFiles(DateTime nowUtc)
    {
        try
        {
            if (!Directory.Exists(_dir)) return;
            string current;
            // The key is read under _gate and released before file work, so it may change while
            // files are scanned.
            lock (_gate) current = _key;
            int forgotten = 0, deleted = 0;
            lock (_fileGate)
            {
                foreach (string file in Directory.GetFiles(_dir, "*.json"))
                {
                    FileState? state = null;
                    try { state = JsonSerializer.Deserialize<FileState>(File.ReadAllText(file), Json); } catch { }
                    if (state == null || state.Pairs == null)
                    {
                        File.Delete(file);
                        deleted++;
                    }
                    else if (current.Length == 0 || state.Wheel != current)
                    {
                        var fresh = Fresh(state.Pairs, nowUtc);
                        bool maxFresh = (nowUtc - state.MaxUtc).TotalDays <= MaxSeenDays;
                        if (fresh.Count == 0 && !maxFresh)
                        {
                            File.Delete(file);
                            deleted++;
                            forgotten += state.Pairs.Count;
                        }
                        else if (fresh.Count != state.Pairs.Count)
                        {
                            forgotten += state.Pairs.Count - fresh.Count;
                            string tmp = file + ".tmp";
                            File.WriteAllText(tmp, JsonSerializer.Serialize(state with { Pairs = fresh }, Json));
                            File.Move(tmp, file, true);
                        }
                    }
                }
            }
            if (forgotten > 0 || deleted > 0)
                AppLog.Info("DRAG", "автокалибровка: пар старше " + PairMaxDays.ToString() + " дней забыто " + forgotten.ToString()
                    + ", файлов удалено " + deleted.ToString());
        }
        catch (Exception e)
        {
            AppLog.Warn("DRAG", "автокалибровка: старые файлы пар: " + e.GetType().Name);
        }
    }

    public IReadOnlyList<DragCalibPairState> TakePairs(string key, double now, DateTime nowUtc)
    {
        lock (_gate)
        {
            IReadOnlyList<DragCalibPairState> pairs;
            // The live wheel's pairs come from the calibrator; any other key reads pending data or
            // the file, or an empty list.
            if (key.Length > 0 && key == _key && _cal != null)
                pairs = Fresh(_cal.ExportPairs(now, nowUtc), nowUtc);
            else
                pairs = ReadStateLocked(key)?.Pairs ?? (IReadOnlyList<DragCalibPairState>)Array.Empty<DragCalibPairState>();
            // An empty key is neither read nor recorded.
            if (key.Length > 0) _taken[key] = pairs;
            return pairs;
        }
    }

    public void Adopt(string key, string title, IReadOnlyList<DragCalibPairState> pairs, double now, DateTime nowUtc)
    {
        if (key.Length == 0) return;
        lock (_gate)
        {
            bool live = key == _key && _cal != null;
            FileState? state = live ? null : ReadStateLocked(key);
            IReadOnlyList<DragCalibPairState>? mine = live ? _cal!.ExportPairs(now, nowUtc) : state?.Pairs;
            List<DragCalibPairState> merged = pairs.ToList();
            if (mine != null && _taken.TryGetValue(key, out var taken))
                merged = DragAutoCalibRules.Merge(merged, DragAutoCalibRules.NotIn(mine, taken));
            IReadOnlyList<DragCalibPairState> before = _taken.TryGetValue(key, out var was)
                ? was
                : Array.Empty<DragCalibPairState>();
            // The record becomes incoming pairs merged with what was handed out before.
            _taken[key] = DragAutoCalibRules.Merge(pairs.ToList(), before);
            // Stale pairs are dropped after merging, so none reach the file or the calibrator.
            merged = Fresh(merged, nowUtc);
            if (live)
            {
                if (_sensing) StopSensingLocked(now, nowUtc, "экран калибровки");
                LoadLocked(key, title, now, nowUtc, merged, false);
                QueueWriteLocked(key, title, merged, _maxSeenKmh, _maxSeenUtc);
            }
            else
            {
                QueueWriteLocked(key, title, merged, state?.MaxKmh ?? 0, state?.MaxUtc ?? default);
            }
        }
        // Flushes right away instead of waiting for the next tick.
        FlushWrite();
    }

    /// <summary>
    /// Pairs are a ready snapshot taken at queue time, so later calibrator changes do not alter
    /// this write.
    /// </summary>
    private sealed record PendingWrite(long Seq, string Title, List<DragCalibPairState> Pairs, double MaxKmh, DateTime MaxUtc);

    /// <summary>
    /// Wheel and Phone are checked when reading. If MaxKmh or MaxUtc is absent from the JSON, the
    /// constructor defaults give peak 0 with a stale time.
    /// </summary>
    private sealed record FileState(string Wheel, string Title, string Phone, List<DragCalibPairState> Pairs,
                                    double MaxKmh = 0, DateTime MaxUtc = default);
}
