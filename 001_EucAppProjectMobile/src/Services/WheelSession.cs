// WheelSession — «колесо подключено, данные пошли, связь стоит, лог пишется».
// Слушает кадры из IWheelLink, декодирует, ведёт лог, поездку и дозор связи.

using System.Threading;
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Timers;
using System.Threading.Tasks;
using EucAppProject.Shared;
using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Runs one wheel connection end to end. Link frames go through OnFrame into the protocol router
/// under _adapterGate. A one-second timer (TickCore) turns the decoded state into trip totals,
/// range, alerts, voice pulse, parameter history, log lines and link-loss checks. Connects go
/// through ConnectCoreAsync, guarded by _busy, _cancelConnect and the _userStopGen counter that
/// Disconnect bumps. When the link closes or frames stop, CheckLinkLost marks it lost, saves the
/// open trip and arms the reconnect watch, which scans for the address and reconnects through
/// TryRewatchConnect. Wheel commands pass one at a time through _sendGate, and shared flags sit
/// under _gate.
/// </summary>
public sealed class WheelSession
{
    /// <summary>
    /// A tick or sample counts as moving only when the absolute speed is strictly above this value.
    /// It drives Trip.MovingSeconds and _lastMovingUtc in TickCore, and the moving and backward
    /// second counters of current-sign learning.
    /// </summary>
    public const double QuietBelowKmh = 3.5;
    /// <summary>
    /// While connected, this many seconds without a frame marks the link lost, unless the
    /// probe-quiet window is open. The same threshold then makes CheckLinkLost drop the silent
    /// connection so that the reconnect watch can take over.
    /// </summary>
    private const int LinkLostAfterSec = 4;
    private readonly IWheelLink _link;
    private readonly ICaptureLocationSource _gps;
    private readonly WheelSniffLog _log;
    /// <summary>
    /// Created by StartTimer and cleared by StopTimer, both under _timerGate. SetGps reads it as
    /// "session active" and will not switch GPS on while it is null.
    /// </summary>
    private System.Timers.Timer? _timer;
    private readonly GpsLogGate _gpsGate = new();
    private readonly LiveLogGate _liveGate = new();
    private readonly WheelProtocolRouter _proto = new();
    /// <summary>
    /// Guards _linkLost, _lastFrameUtc, the frame counters, _connectSeq, _userStopGen, _waitFresh,
    /// _lostAtUtc, the resume-trip fields and Rewatch target changes. These are touched from the
    /// frame callback, the timer and the connect tasks.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// DateTime.MinValue means no frame is known for the current connection. Disconnect and aborted
    /// connects reset it to that value, and both branches of CheckLinkLost skip loss detection
    /// while it holds it, so a user stop is not reported as a lost link.
    /// </summary>
    private DateTime _lastFrameUtc = DateTime.MinValue;
    private bool _linkLost;
    private bool _busy;                            // идёт подключение
    private bool _tripDecided;                     // решили: старая поездка или новая
    private DateTime _lastTripSaveUtc;
    private const int TripSaveSec = 15;
    /// <summary>
    /// Frame count since the last TakeFramesSinceTick call. That call reads it and resets it to
    /// zero under _gate.
    /// </summary>
    private long _framesSinceTick;
    /// <summary>
    /// Frames received since the last successful connect. If it is still zero when silence is
    /// detected and no adapter is recognized, CheckLinkLost reports the silent-wheel problem rather
    /// than unknown data.
    /// </summary>
    private long _framesThisConnect;
    /// <summary>
    /// Limits the unknown-data journal line to one per connection. ConnectCoreAsync clears it
    /// together with the frame counters.
    /// </summary>
    private bool _unknownNoted;
    /// <summary>
    /// Incremented under _gate on every successful connect, both new and resumed. ProbeAsync
    /// captures it at start so that its delayed NoteUnknownData call is dropped if a newer
    /// connection has begun.
    /// </summary>
    private long _connectSeq;
    /// <summary>
    /// Holds at most three hex dumps of the first frames from non-standard characteristics.
    /// NoteUnknownData writes them out only when the device name is recognized as a wheel.
    /// </summary>
    private readonly List<string> _firstFramesHex = new();
    private DateTime _lastMovingUtc;       // последний раз колесо ехало
    private bool _lossSpoken;
    private DateTime _rewatchScanStartUtc;
    /// <summary>
    /// True while the session waits for a wheel because the wish was switched on, not because a
    /// link dropped. TryRewatchConnect then does a new (non-resume) connect, passes the wish name
    /// and announces the connection by voice.
    /// </summary>
    private bool _waitFresh;
    /// <summary>
    /// Written from the UI path (CancelConnect, Disconnect, ConnectAsync) and polled by
    /// ConnectCoreAsync and the ProbeAsync loops on other threads. ConnectCoreAsync clears it at
    /// the start of each attempt.
    /// </summary>
    private volatile bool _cancelConnect;
    /// <summary>
    /// Saved pulse schedule from before a new session or trip. ContinuePulse restores it when the
    /// same trip is continued, and it is set to default whenever a new trip is chosen.
    /// </summary>
    private WheelPulse.Schedule _pulseBeforeConnect;
    /// <summary>
    /// Bumped only by Disconnect. ConnectCoreAsync compares its value at start and after each
    /// await, so a stop pressed during a connect, or while a watch reconnect waited to start,
    /// aborts that attempt.
    /// </summary>
    private int _userStopGen;
    /// <summary>
    /// Collects temperature readings frame by frame in OnFrame. HistoryStep takes the per-second
    /// result once per tick.
    /// </summary>
    private readonly ParamSecondAccumulator ParamSecond = new();
    private readonly ScanSummary _scanSum = new();
    private readonly ScanFailWatch _scanFail = new();
    private readonly SendLogThrottle _sendLog = new();

    public WheelLogLevel LogLevel { get; set; } = WheelLogLevel.Brief;
    /// <summary>
    /// Set by ConnectCoreAsync and CheckLinkLost to one of the localized problem texts (Bluetooth
    /// off, held by system, silent wheel), or to an empty string when no problem is known.
    /// ShortProblem maps these texts to their short forms.
    /// </summary>
    public string LastConnectProblem { get; private set; } = "";
    private string _busyAddress = "";             // адрес подключения, идущего прямо сейчас
    public WheelIdentity Identity { get; private set; } = new();
    // Состояние адаптера читают и меняют разные потоки — только под этим замком.
    private readonly object _adapterGate = new();

    private readonly PwmNearLimit _pwmNear = new();
    // Команды в колесо идут по одной.
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    public bool PingOnConnect { get; set; } = true;
    /// <summary>
    /// Used by ResumeTripStep to measure the distance ridden while the link was down. Values of 0
    /// or below are treated as "unknown", so no distance is passed in that case.
    /// </summary>
    private long _odoAtLoss = -1;     // одометр на момент обрыва; -1, если не знали
    private readonly object _timerGate = new();
    private readonly object _gpsLock = new();
    private string _cellsAddress = "";
    /// <summary>
    /// -1 means no voltage-scale epoch has been seen since ApplyCellsContext. CellsStep records the
    /// first epoch without resetting anything and only clears voltage-derived values on a later
    /// change.
    /// </summary>
    private int _scaleEpochSeen = -1;
    /// <summary>
    /// Key of the last identity written to the garage. ConnectCoreAsync clears it, so the first
    /// tick after a connect writes again even if nothing changed.
    /// </summary>
    private string _garageNoted = "";

    public WheelTrip Trip { get; } = new();
    public string TripAskText { get; private set; } = "";
    public int TripSegments { get; private set; } = 1;
    public WheelAlerts Alerts { get; } = new();
    public WheelPulse Pulse { get; } = new();
    public RangeEstimate Range { get; } = new();
    private readonly RestingVoltage _resting = new();
    public string BusyAddress => _busyAddress;

    public BleSignalTrail Signal { get; } = new();
    public ReconnectBackoff Backoff { get; } = new();
    public ReconnectWatch Rewatch { get; } = new();
    public ScanStartGate ScanGate { get; } = new();
    private string _lastAddress = "";
    public readonly OutageStats Outage = new();
    /// <summary>
    /// Starts true, so a screen that is already on at the first tick does not count as being
    /// switched on and does not trigger a poke.
    /// </summary>
    private bool _screenWasOn = true;

    public const string CommandChar16 = "ffe1";
    private bool _startSent;                          // стартовые команды колеса уже отправлены
    /// <summary>
    /// Interlocked 0/1 flag held while FlushAdapterCommands sends a batch. Polling adapters skip a
    /// new flush while it is set.
    /// </summary>
    private int _flushing;
    /// <summary>
    /// Deadline before which silence is not treated as link loss, as long as no adapter is
    /// recognized. ArmProbeQuiet sets it, and ProbeAsync shortens it once probing ends.
    /// </summary>
    private DateTime _probeQuietUntilUtc;
    public const double ConnectToProbeMaxSec = 8.0;
    private DateTime _pwmNearLive;
    /// <summary>
    /// Interlocked 0/1 flag so that at most one StartPollLoop task runs. The task clears it when it
    /// exits.
    /// </summary>
    private int _pollRunning;
    public const int SendReadyMaxWaitSec = 8;
    /// <summary>
    /// Time the link came up in the current attempt, or default before that. SendReady allows
    /// sending 8 s after it even if the BLE stage never reports Connected or Ready.
    /// </summary>
    private DateTime _linkUpUtc;
    /// <summary>
    /// Minimum pause after each command. SendCommandsAsync uses the larger of this and the
    /// command's own DelayAfterMs, and the poll loop never steps faster than this.
    /// </summary>
    public const int SendGapMs = 50;
    public const int SendRetryMs = 120;
    /// <summary>
    /// Retries after the first send, so SendOneAsync tries at most three times, 120 ms apart, and
    /// stops early once the link is down.
    /// </summary>
    public const int SendRetries = 2;
    private bool _pinged;
    /// <summary>
    /// Current-sign learning state, reset by ResetSignLearning. SignAccumulate fills it on each
    /// counted tick and CurrentSignStep judges it: watt-hours from the uncorrected current, rest
    /// voltage and battery percent at the first rest and at a later rest, and moving and backward
    /// seconds.
    /// </summary>
    private double _signRawWh;
    private double _signStartPct;
    private int _signMovingSec;
    private int _signBackSec;
    private bool _signDone;
    private double _signRestV0;
    private double _signRestV;
    private double _signPctNow;
    private int _signQuietSec;
    /// <summary>
    /// Set by OnFrame when frames return after a loss, together with the gap length and return
    /// time. ResumeTripStep consumes it, and while it is set TripStep and Disconnect leave the
    /// saved trip alone.
    /// </summary>
    private bool _resumeTripPending;
    private TimeSpan _resumeGap;
    private DateTime _resumeAtUtc;
    /// <summary>
    /// Interlocked flag that asks TickCore to reset the GPS and live log gates. StartLogCore sets
    /// it when a log restarts from the frame thread, because only the tick touches those gates.
    /// </summary>
    private int _logGatesResetPending;
    private bool _motionOn;
    private DateTime _motionRetryUtc;
    private bool _gpsOn;
    private DateTime _gpsRetryUtc;
    /// <summary>
    /// Interlocked guard so that timer ticks which overlap a still-running TickCore are skipped
    /// rather than run in parallel.
    /// </summary>
    private int _ticking;
    private string? _cellsNoted;
    private bool _implausibleNoted;
    /// <summary>
    /// A live sample older than this many seconds does not count: no trip totals, history, alerts
    /// or pulse on that tick.
    /// </summary>
    public const double FreshFrameSec = 3.0;
    private int _skillVoiceChecks;
    private int _garageAlarmChecks;
    /// <summary>
    /// Seconds after a loss with no sighting of the wheel before CheckStuckWheel acts, provided the
    /// loss happened at speed.
    /// </summary>
    public const int StuckWarnSec = 20;
    public const double StuckMinKmh = 10.0;
    private bool _fadedAtLoss;
    private double _speedAtLoss;
    private bool _stuckWarned;
    private DateTime _gateNotedUtc;
    private DateTime _seenNotedUtc;
    /// <summary>
    /// True when the current scan was started by the reconnect watch. A manual scan, a reconnect
    /// attempt or a sleep decision stops that scan and clears the flag.
    /// </summary>
    private bool _rewatchScan;
    private bool _rewatchConnecting;
    private bool _btOffNoted;
    private DateTime _lostAtUtc;
    /// <summary>
    /// Interlocked twin of _rewatchConnecting. The compare-exchange in TryRewatchConnect lets only
    /// one reconnect attempt start, even when the tick and a device-found callback race.
    /// </summary>
    private int _rewatchConnectingFlag;
    /// <summary>
    /// End of the window opened by PokeConnect. Inside it, OnFoundForRewatch reports a sighting to
    /// the watch with RSSI 0 instead of the measured value.
    /// </summary>
    private DateTime _nearUntilUtc;
    /// <summary>
    /// Near-window attempts for the current loss, reset when Rewatch.LostUtc changes. Together with
    /// _nearWinTries (attempts in the current window, reset by PokeConnect), it caps how often the
    /// window can be used.
    /// </summary>
    private int _nearTries;
    private DateTime _nearLossUtc;
    private int _nearWinTries;
    private volatile bool _seenNearWeak;

    public Action<string>? Speak { get; set; }
    public Action<string>? SpeakUrgent { get; set; }
    public Action<string, string>? SpeakAs { get; set; }

    /// <summary>
    /// Urgent phrases go to SpeakUrgent when set, otherwise to Speak. If neither is set, nothing is
    /// said.
    /// </summary>
    private void SayUrgent(string text)
    {
        Action<string>? say = SpeakUrgent ?? Speak;
        if (say == null) return;
        say(text);
    }

    /// <summary>
    /// Speaks only if LinkVoiceRule allows it from the last moving time. The phrase depends on the
    /// speed and on whether the signal faded over the last 30 s. _lossSpoken records whether to
    /// announce the restored link later in OnFrame.
    /// </summary>
    private void SayLinkLost()
    {
        if (LinkVoiceRule.Speak(_lastMovingUtc, DateTime.UtcNow))
        {
            _lossSpoken = true;
            double spd = 0; bool faded = false;
            try { spd = State.SpeedKmh; } catch { }
            try { faded = Signal.Faded(DateTime.UtcNow, 30); } catch { }
            string said = LinkVoiceRule.Phrase(spd, faded);
            if (said == LinkVoiceRule.AwayPhrase)
            {
                try { ConnectLog.Note("обрыв стоя, сигнал угас — голосом: телефон далеко от колеса"); } catch { }
            }
            try { SayUrgent(said); } catch { }
        }
        else
        {
            _lossSpoken = false;
            try { ConnectLog.Note("голос о связи молчит: колесо не ехало последние " + LinkVoiceRule.MovedWithinMin + " мин"); } catch { }
        }
    }

    public Action<bool>? KeepAlive { get; set; }
    /// <summary>
    /// Returns the manually set cell count for a wheel address. Null or a failing callback counts
    /// as 0 in ApplyCellsContext.
    /// </summary>
    public Func<string, int>? ManualCellsFor { get; set; }
    public Func<int>? LegacyCells { get; set; }
    /// <summary>
    /// Returns the stored current sign for an address. ApplyCurrentSign passes the result through
    /// CurrentSignRule.Valid and falls back to 1 on null or failure.
    /// </summary>
    public Func<string, int>? CurrentSignFor { get; set; }
    public Action<string, int>? SaveCurrentSign { get; set; }
    public ParamHistoryStore ParamHistory { get; }

    /// <summary>
    /// Opens every store under dataDir, moves wheels already in WheelStore into the garage, and
    /// subscribes to the link events. DeviceFound gets two handlers, one for the reconnect watch
    /// and one for the scan summary. Frame, RSSI and status handling start as soon as the link
    /// raises events.
    /// </summary>
    public WheelSession(IWheelLink link, ICaptureLocationSource gps, string dataDir)
    {
        _link = link;
        _gps = gps;
        _log = new WheelSniffLog(Path.Combine(dataDir, "wheelsniff"));
        Store = new WheelStore(Path.Combine(dataDir, "wheels.json"));
        Garage = new GarageBook(Path.Combine(dataDir, "garage.json"));
        Skill = new SkillBook(dataDir);
        ParamHistory = new ParamHistoryStore(Path.Combine(dataDir, "paramhistory"));
        // Обрезка истории при запуске (50 МБ общий лимит).
        try { ParamHistory.Prune(DateTime.UtcNow, 30, maxBytes: 50 * 1024 * 1024); }
        catch { }

        // Колёса, узнанные прежде, — в гараж.
        try
        {
            // Returns the number of wheels newly added to the garage. Only a positive count is
            // logged, and a failure here is logged by exception type without stopping
            // construction.
            int fresh = Garage.ImportKnownIfNew(Store.All().Select(k => (k.Address, k.Name, k.LastSeenUtc)), DateTime.UtcNow);
            if (fresh > 0)
                AppLog.Info("WHEEL", "гараж: из знакомых колёс перенесено " + fresh, null);
            var mem = Garage.LoadProblem;
            if (mem != null) AppLog.Warn("WHEEL", "гараж: " + mem, null);
        }
        catch (Exception ex) { AppLog.Warn("WHEEL", "гараж: перенос знакомых колёс: " + ex.GetType().Name, null); }

        ParamJournalFile = Path.Combine(dataDir, "wheel-params.log");
        Presets = new WheelParamPresetStore(Path.Combine(dataDir, "wheel-presets.json"));
        PresetSlots = new WheelPresetSlots(Path.Combine(dataDir, "wheel-preset-slots.json"));
        PresetHost = new PresetHostImpl(this);
        PresetRide = new PresetRide(Presets, PresetSlots, PresetHost);
        ConnectLog = new WheelConnectLog(Path.Combine(dataDir, "wheelsniff", "connect-journal.txt"));
        Trips = new OpenTripStore(Path.Combine(dataDir, "wheelsniff", "trip-open.json"));
        Wish = new WheelWishStore(Path.Combine(dataDir, "wheel_wish.txt"));
        // If the sniff log fails, the reason goes to the connect journal and a voice message is
        // spoken. Each step is wrapped separately, so a failing Speak still leaves the journal
        // line.
        _log.Failed += why =>
        {
            try { ConnectLog.Note(why); } catch { }
            try { Speak?.Invoke(L.T("voice.wsess.log_stopped")); } catch { }
        };

        _link.FrameReceived += OnFrame;
        // Every RSSI reading feeds the signal trail used for fade checks and for history. It is
        // written to the sniff log only at the Full level.
        _link.RssiRead += (_, dbm) =>
        {
            Signal.Add(DateTime.UtcNow, dbm);
            if (LogLevel == WheelLogLevel.Full) try { _log.Rssi(dbm); } catch { }
        };
        _link.DeviceFound += OnFoundForRewatch;
        // Status text first has any PIN masked. It is then rate-limited into the journal and
        // checked for repeated scan failures. The masked text is always forwarded to Status
        // subscribers, whatever the throttle decides.
        _link.Status += (_, s) =>
        {
            try { s = InMotionV1Adapter.MaskPin(s); } catch { }
            try { if (_sendLog.Pass(s, DateTime.UtcNow)) ConnectLog.Note(s); } catch { }
            try { if (_scanFail.Note(s, DateTime.UtcNow)) ConnectLog.Note("поиск Bluetooth отказал " + ScanFailWatch.Threshold + " раза за " + ScanFailWatch.WindowMin + " мин — на экране совет: выключить и включить Bluetooth"); } catch { }
            Status?.Invoke(s);
        };

        _link.DeviceFound += OnFoundForDiag;
    }

    public bool ScanBroken => _scanFail.Broken;

    /// <summary>
    /// Counts each device seen for the scan summary. Any sighting while scanning is marked broken
    /// clears that state, which removes the Bluetooth advice.
    /// </summary>
    private void OnFoundForDiag(object? sender, BleDeviceInfo d)
    {
        try
        {
            _scanSum.Note(d.Address, d.Name, d.Rssi);
            if (_scanFail.Broken) { _scanFail.Reset(); ConnectLog.Note("поиск Bluetooth снова находит устройства — совет снят"); }
        }
        catch { }
    }

    /// <summary>
    /// Finish returns null when there is nothing to report, so a summary line is written at most
    /// once per scan.
    /// </summary>
    private void NoteScanSummary()
    {
        try
        {
            string? text = _scanSum.Finish(DateTime.UtcNow);
            if (text != null) ConnectLog.Note(text);
        }
        catch { }
    }

    public WheelConnectLog ConnectLog { get; }
    public WheelParamPresetStore Presets { get; }
    public WheelPresetSlots PresetSlots { get; }
    public IPresetRideHost PresetHost { get; }
    public PresetRide PresetRide { get; }

    /// <summary>
    /// Looks up a known adapter by id, ignoring case. An empty or null id gives null without
    /// searching.
    /// </summary>
    public IWheelAdapter? CatalogFor(string protocolId)
    {
        if (string.IsNullOrEmpty(protocolId)) return null;
        return _proto.Adapters.FirstOrDefault(a =>
            string.Equals(a.Id, protocolId, StringComparison.OrdinalIgnoreCase));
    }
    public BleActivity Activity => _link.Activity;
    public SvState State => _proto.State;
    public SvDecoder Decoder => _proto.Sv;
    public WheelProtocolRouter Protocol => _proto;
    public WheelSniffLog Log => _log;

    public WheelStore Store { get; }
    public OpenTripStore Trips { get; }

    public bool TripAskPending { get; private set; }
    public TripSnapshot? TripPending { get; private set; }

    /// <summary>
    /// Writes two one-time range notes to the app log, each with a JSON payload built with the
    /// invariant culture. One is written when an estimate first appears. The other is written when
    /// none exists after 3 km or 900 moving seconds, for example 15 minutes riding with only 2 km
    /// gives the "missing" note with RangeEstimate.WhyNot's reason.
    /// </summary>
    private void NoteRange(SvState s)
    {
        var ci = CultureInfo.InvariantCulture;
        double km = Range.TripKm;
        string data() => "{\"km\":" + km.ToString("0.0", ci) +
            ",\"wh\":" + Trip.WattHours.ToString("0.0", ci) +
            ",\"pct\":" + s.BatteryPercent.ToString("0.0", ci) +
            ",\"startPct\":" + Trip.StartPercent.ToString("0.0", ci) +
            ",\"cells\":" + s.CalcCells.ToString(ci) +
            ",\"maxA\":" + Trip.MaxBatteryA.ToString("0.0", ci) +
            ",\"maxPwm\":" + Trip.MaxPwmPercent.ToString("0", ci) +
            ",\"maxPhaseA\":" + Trip.MaxPhaseA.ToString("0.0", ci) + "}";

        // NotedFirst and NotedMissing stay set until Range.ResetNotes, which runs when a new trip
        // starts, so each note fires once per trip.
        if (Range.HasEstimate && !Range.NotedFirst)
        {
            Range.NotedFirst = true;
            AppLog.Info("WHEEL", "прогноз пробега: оценка появилась" +
                (Trip.WattHours < 5 ? " (без мощности — по километрам)" : ""), data());
            return;
        }
        if (!Range.HasEstimate && !Range.NotedMissing
            && (km >= 3 || Trip.MovingSeconds >= 900))
        {
            Range.NotedMissing = true;
            string why = RangeEstimate.WhyNot(km, Trip.WattHours, s.BatteryPercent, Trip.StartPercent) ?? "оценка не сошлась";
            AppLog.Info("WHEEL", "прогноз пробега: оценки нет — " + why, data());
        }
    }

    public event Action<WheelAlertFire>? Alerted;    // сработало оповещение — для письма в общий лог

    public bool IsConnected => _link.IsConnected;
    public bool IsScanning => _link.IsScanning;
    public string ConnectedName => _link.ConnectedName;
    public string ConnectedAddress => _link.ConnectedAddress;
    public DateTime LastFrameUtc { get { lock (_gate) return _lastFrameUtc; } }
    public bool IsSupported => _link.IsSupported;
    public bool LinkLost { get { lock (_gate) return _linkLost; } }

    public WheelWishStore Wish { get; }
    public bool Wanted => Wish.On;                  // тумблер: колесо нужно приложению
    public bool Waiting { get { lock (_gate) return Rewatch.Active; } }

    /// <summary>
    /// Wish.Set returns whether anything changed. An exception or no change returns quietly, so the
    /// journal and app log record only real toggles, with the reason serialized as JSON.
    /// </summary>
    private void SetWish(bool on, string? address, string? name, string why)
    {
        bool changed;
        try { changed = Wish.Set(on, address, name); }
        catch { return; }
        if (!changed) return;
        string wheelShort = WheelStoreNames.Short(Wish.Address);
        try { ConnectLog.Note((on ? "тумблер колеса включён: " : "тумблер колеса выключен: ") + why); } catch { }
        try
        {
            AppLog.Info("WHEEL", on ? "тумблер «Колесо»: включён" : "тумблер «Колесо»: выключен",
                "{\"why\":" + System.Text.Json.JsonSerializer.Serialize(why, AppLogEntry.Json) +
                ",\"wheel\":" + System.Text.Json.JsonSerializer.Serialize(wheelShort, AppLogEntry.Json) + "}");
        }
        catch { }
    }

    /// <summary>
    /// Arms the reconnect watch for an address the same way a loss does, so the timer's
    /// CheckLinkLost starts scanning for it. It does nothing when the address is empty, the wish is
    /// off, the link is up, or the same address is already watched (case-insensitive). The second
    /// check under _gate covers a wish switched off while the timer was starting.
    /// </summary>
    private void StartWaiting(string address, bool fresh, string why)
    {
        if (string.IsNullOrEmpty(address)) return;
        var now = DateTime.UtcNow;
        bool halt;
        lock (_gate)
        {
            if (!Wish.On) return;          // гонка: успели выключить — не стартуем
            if (_link.IsConnected) return;
            if (Rewatch.Active && string.Equals(Rewatch.Target, address, StringComparison.OrdinalIgnoreCase))
                return;                    // уже ждём его
            _lastAddress = address;
            Rewatch.OnLost(address, now, false);
            _lostAtUtc = now;
            Outage.Start(_lostAtUtc);
            _waitFresh = fresh;
            _speedAtLoss = 0;
            _stuckWarned = false;
        }
        ConnectLog.Note("жду колесо " + WheelStoreNames.Short(address) + " в эфире: " + why);
        try { AppLog.Info("WHEEL", "жду колесо в эфире",
            "{\"why\":" + System.Text.Json.JsonSerializer.Serialize(why, AppLogEntry.Json) + "}"); } catch { }
        StartTimer();
        try { KeepAlive?.Invoke(true); } catch { }
        lock (_gate)                       // тумблер мог успеть выключить
            halt = !Wish.On && !Rewatch.Active && !_link.IsConnected;
        if (halt) { StopTimer(); try { KeepAlive?.Invoke(false); } catch { } return; }
        try { ConnectionChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// On app open, StartWaiting runs when WheelWishRule.ResumeOnOpen says so, with a
    /// fire-and-forget permission request first. Otherwise it keeps the service alive if a
    /// connection or watch is in progress, then calls PokeConnect, which may try a reconnect at
    /// once.
    /// </summary>
    public void ResumeWish(string why, bool askPermissions = true)
    {
        bool start, keepWatching; string address;
        lock (_gate)
        {
            address = Wish.Address;
            start = WheelWishRule.ResumeOnOpen(Wish.On, address, _link.IsConnected, _busy,
                Rewatch.Active || _linkLost);
            keepWatching = Wish.On && (_link.IsConnected || Rewatch.Active || _linkLost);
        }
        if (start)
        {
            if (askPermissions)
            {
                try { _ = _link.EnsurePermissionsAsync(); } catch { }
            }
            StartWaiting(address, fresh: true, "тумблер включён, " + why);
            return;
        }
        if (keepWatching) { try { KeepAlive?.Invoke(true); } catch { } }
        PokeConnect("приложение открыли");
    }

    /// <summary>
    /// Ignores failures for a wheel other than the one in the wish. wasOn is the wish state before
    /// ConnectAsync set it. If Bluetooth is off and the wish was not on before, the wish is turned
    /// back off and keep-alive is dropped when idle; otherwise WheelWishRule decides whether to
    /// keep waiting.
    /// </summary>
    private void AfterFailedConnect(string address, bool wasOn)
    {
        if (!string.IsNullOrEmpty(Wish.Address)
            && !string.Equals(Wish.Address, address, StringComparison.OrdinalIgnoreCase)) return;
        bool btOff = LastConnectProblem == BluetoothOffText;
        if (btOff && !wasOn)
        {
            SetWish(false, address, null, "Bluetooth в телефоне выключен");
            bool idle;
            lock (_gate) idle = !_link.IsConnected && !Rewatch.Active && !_linkLost && !_busy;
            if (idle) { try { KeepAlive?.Invoke(false); } catch { } }
            return;
        }
        if (!WheelWishRule.WaitAfterFailedConnect(Wish.On, btOff && !wasOn)) return;
        StartWaiting(address, fresh: true, btOff ? "Bluetooth выключен — жду, когда включат"
            : "сразу подключиться не вышло");
    }

    /// <summary>
    /// Shows speed, PWM and battery for the notification while live data exists. Battery is shown
    /// only when known, and without live data the idle text is used.
    /// </summary>
    public static string ShadeOnline(SvState s)
    {
        var ci = CultureInfo.InvariantCulture;
        if (s.HasLive)
            return L.F("wses.shade.online", Math.Abs(s.SpeedKmh).ToString("F0", ci), s.PwmPercent.ToString("F0", ci),
                s.BatteryKnown ? L.F("wses.shade.battery", s.BatteryPercent.ToString("F0", ci)) : L.T("wses.shade.battery.unknown"));
        return L.T("wses.shade.online.idle");
    }
    /// <summary>
    /// Takes all watch fields in one _gate snapshot so the shade text is consistent. An adapter
    /// check that throws counts as adapter on.
    /// </summary>
    public WheelShade Shade()
    {
        string online = ShadeOnline(_proto.State);
        bool connected = _link.IsConnected;
        bool linkLost, rewatch, waitFresh; string hunt; double lostSec;
        lock (_gate)
        {
            linkLost = _linkLost; rewatch = Rewatch.Active; waitFresh = _waitFresh;
            hunt = rewatch ? Rewatch.Target : _lastAddress;
            lostSec = (DateTime.UtcNow - _lostAtUtc).TotalSeconds;
        }
        bool adapterOn = true;
        try { adapterOn = _link.IsAdapterOn(); } catch { }
        return WheelWishRule.Shade(connected, linkLost, rewatch, adapterOn, online, hunt, lostSec, waitFresh);
    }

    // Тик раз в секунду: для обновления экрана
    public event Action? Tick;

    // Связь пропала/вернулась (для экрана и голоса)
    public event Action? ConnectionChanged;

    // Старая поездка не закрыта — спрашиваем, продолжить ли.
    public event Action<string>? TripAsk;

    // Поездка сменилась
    public event Action? TripChanged;

    // Сообщения для экрана подключения
    public event Action<string>? Status;

    // Связь с колесом пропала (true) / вернулась (false)
    public event Action<bool>? LinkLostChanged;

    // Разрешения Bluetooth
    public Task<bool> EnsurePermissionsAsync() => _link.EnsurePermissionsAsync();

    // Bluetooth адаптер включён
    public bool IsAdapterOn() => _link.IsAdapterOn();

    // Запустить поиск колёс рядом
    public void StartScan() => _link.StartScan();

    // Остановить поиск колёс
    public void StopScan() { _link.StopScan(); NoteScanSummary(); }

    public void FinishScanSummary() => NoteScanSummary();

    public bool StartManualScan()
    {
        return StartManualScan(out _);
    }
    // tooOften — поиск не начат: слишком часто.
    public bool StartManualScan(out bool tooOften)
    {
        bool gate;
        string gateWhy;
        lock (ScanGate)
            gate = ScanGate.TryStart(DateTime.UtcNow, out gateWhy);
        tooOften = !gate;
        if (!gate)
        {
            try { ConnectLog.Note("поиск с экрана подключения не начат: " + gateWhy); } catch { }
            return false;
        }
        bool hadWatch = _rewatchScan;
        if (_rewatchScan) _rewatchScan = false;
        if (_link.IsScanning) { try { _link.StopScan(); } catch { } }
        _link.StartScan();
        try { ConnectLog.Note("поиск с экрана подключения" + (hadWatch ? " (поиск дозора уступил место)" : "")); } catch { }
        try { _scanSum.Start(DateTime.UtcNow, Store.All().Select(w => w.Address)); } catch { }
        return _link.IsScanning;
    }
    public event EventHandler<BleDeviceInfo>? DeviceFound
    {
        add => _link.DeviceFound += value;
        remove => _link.DeviceFound -= value;
    }

    // Прервать ожидание подключения.
    public void CancelConnect()
    {
        if (!_busy) return;
        ConnectLog.Note("подключение прервано пользователем");
        _cancelConnect = true;
        Disconnect();
    }

    public static string BluetoothOffText => L.T("wses.bt_off");
    public static string HeldBySystemShort => L.T("wses.held.short");
    /// <summary>
    /// Maps the held-by-system and silent-wheel texts to their short forms. Any other problem is
    /// returned as is, and an empty one gives the "no problem" text.
    /// </summary>
    public static string ShortProblem(string problem)
    {
        if (!string.IsNullOrEmpty(problem))
        {
            if (problem == HeldBySystemText) return HeldBySystemShort;
            if (problem == SilentWheelText) return SilentWheelShort;
            return problem;
        }
        return L.T("wses.problem.none");
    }
    public static string SilentWheelText => L.T("wses.silent");
    public static string SilentWheelShort => L.T("wses.silent.short");
    public static string HeldBySystemText => L.T("wses.held");

    /// <summary>
    /// Cancels an attempt in progress only when it targets a different address. An attempt to the
    /// same address continues.
    /// </summary>
    public void AbortOtherWheelAttempt(string newAddress)
    {
        if (!_busy || string.Equals(_busyAddress, newAddress, StringComparison.OrdinalIgnoreCase)) return;
        _cancelConnect = true;
        try { _link.Disconnect(); } catch { }
        try { _link.Activity.Reset(); } catch { }
    }

    /// <summary>
    /// A resume goes straight to ConnectCoreAsync. Otherwise, any attempt to another wheel is
    /// cancelled and waited for in 40 ms steps for up to 4 s, the watch pauses are cleared, and the
    /// wish is set to this wheel. Keep-alive starts only when Bluetooth is on. The wish state from
    /// before this call is passed to AfterFailedConnect on failure.
    /// </summary>
    public async Task<bool> ConnectAsync(string address, string? name = null, bool resume = false)
    {
        if (resume)
            return await ConnectCoreAsync(address, name, true, null);

        if (_busy && !string.Equals(_busyAddress, address, StringComparison.OrdinalIgnoreCase))
        {
            _cancelConnect = true;
            try { _link.Disconnect(); } catch { }
            DateTime waitUntil = DateTime.UtcNow.AddSeconds(4);
            while (_busy && DateTime.UtcNow < waitUntil)
                await Task.Delay(40);
        }

        try { Rewatch.ResetPauses(); } catch { }
        bool wasOn = Wish.On;
        SetWish(true, address, name, "подключение по просьбе");
        bool on = true;
        try { on = _link.IsAdapterOn(); } catch { }
        if (on) { try { KeepAlive?.Invoke(true); } catch { } }
        bool ok = await ConnectCoreAsync(address, name, false, null);
        if (!ok) { try { AfterFailedConnect(address, wasOn); } catch { } }
        return ok;
    }

    /// <summary>
    /// Single connect routine used by user connects and watch reconnects. resume keeps the
    /// decoders, trip and identity of the current session. stopGenAtStart is the stop generation
    /// captured by the caller, null meaning the current one. watch controls whether an AppLog
    /// expectation is registered.
    /// </summary>
    private async Task<bool> ConnectCoreAsync(string address, string? name, bool resume, int? stopGenAtStart, bool watch = true)
    {
        if (watch) AppLog.Expect("BLE", "connect", 60, "подключение к колесу за минуту");
        LastConnectProblem = "";
        // A second caller while _busy is set returns false immediately. The finally block below is
        // not reached on this path, so the running attempt keeps its _busy and _busyAddress.
        if (_busy) return false;
        _busy = true; _cancelConnect = false;
        _busyAddress = address ?? "";
        int stopGen;
        bool stopped;
        lock (_gate)
        {
            stopGen = stopGenAtStart ?? _userStopGen;
            stopped = stopGen != _userStopGen;
        }
        // The caller captured an older generation, which means Disconnect ran while this reconnect
        // was queued.
        if (stopped)               // нажали обрыв, пока дожидались повторения
        {
            _busy = false;
            AppLog.Satisfy("connect");
            ConnectLog.Note("возвращение отменено: нажата кнопка «Отключить»");
            return false;
        }
        try
        {
            try { string? busy = _sendLog.Reset(DateTime.UtcNow); if (busy != null) ConnectLog.Note(busy); } catch { }
            ConnectLog.NoteAttempt(DateTime.UtcNow, "попытка подключения к …" + WheelStoreNames.Short(address) + (string.IsNullOrEmpty(name) ? "" : " (" + name + ")") + ", версия " + EucAppProject.Shared.AppInfo.ProjectVersion + " " + EucAppProject.Shared.AppInfo.BuildTag);
            if (!_link.IsAdapterOn())
            {
                LastConnectProblem = BluetoothOffText;
                AppLog.Satisfy("connect");
                ConnectLog.Note("Bluetooth в телефоне выключен — подключиться нельзя");
                ConnectLog.Note("ИТОГ: подключиться не удалось");
                if (!resume) { try { Speak?.Invoke(BluetoothOffText); } catch { } }
                return false;
            }
            NoteScanSummary();
            _link.StopScan();
            _linkUpUtc = default;
            // Checked only when this app has no link: if the system already holds the wheel, a
            // failed connect is explained with the held-by-system text.
            bool heldBefore = false;
            if (!_link.IsConnected)
            {
                try { heldBefore = _link.IsConnectedBySystem(address); } catch { heldBefore = false; }
            }
            // Only a new connect may split the sniff log into a new file. A resume continues the
            // same file.
            if (!resume) SplitLogOnNewConnect(address);
            bool ok = await _link.ConnectAsync(address);
            if (ok) _linkUpUtc = DateTime.UtcNow;
            bool stopPressed;
            // ConnectAsync may take long, so a stop or cancel during it is checked before any
            // state is touched, and the link that just came up is closed again.
            lock (_gate) stopPressed = _userStopGen != stopGen;
            if (stopPressed)
            {
                try { _link.Disconnect(); } catch { }
                AppLog.Satisfy("connect");
                ConnectLog.Note("ИТОГ: отключено кнопкой во время подключения");
                return false;
            }
            if (_cancelConnect)   // пользователь ушёл с экрана подключения
            {
                try { _link.Disconnect(); } catch { }
                AppLog.Satisfy("connect");
                ConnectLog.Note("ИТОГ: прервано пользователем");
                return false;
            }
            if (!ok)
            {
                if (heldBefore)
                {
                    LastConnectProblem = HeldBySystemText;
                    ConnectLog.Note("колесо было на связи с телефоном ещё до попытки (GetConnectedDevices: другое приложение или прошлое соединение) — совет: закрыть другие приложения колеса или выключить и включить Bluetooth");
                }
                ConnectLog.Note("ИТОГ: подключиться не удалось");
                return false;
            }
            try { _scanFail.Reset(); } catch { }
            // A new session clears every decoder and per-trip counter, applies the cell and
            // current-sign context for this address, and sets _tripDecided false so TripStep runs
            // DecideTrip once the odometer is known. A resume keeps all of these.
            lock (_gate)
            {
                if (!resume)
                {
                    _proto.Reset();                      // все декодеры в чистоту — новый сеанс
                    ApplyCellsContext(address, name);
                    ApplyCurrentSign(address);
                    Trip.Reset(); Alerts.Reset();
                    // The pulse schedule is saved only when the old trip was settled, when nothing
                    // is saved yet, or when the pulse spoke since its last reset. A reconnect made
                    // while a trip question is open keeps the earlier saved schedule for
                    // ContinuePulse.
                    if ((_tripDecided && !TripAskPending)
                        || _pulseBeforeConnect.LastSpoke == default
                        || Pulse.SpokeSinceReset)
                        _pulseBeforeConnect = Pulse.Save();
                    Pulse.Reset();
                    _resting.Reset();
                    Range.Reset();
                    Identity = new WheelIdentity();
                    _pinged = false;
                    _tripDecided = false; TripAskPending = false; TripPending = null;
                    TripSegments = 1; _lastTripSaveUtc = DateTime.MinValue;
                }
                // On resume, _linkLost stays set on purpose: the first frame in OnFrame sees the
                // loss and schedules ResumeTripStep to decide whether the trip goes on.
                if (!resume) _linkLost = false;
                if (!resume) _startSent = false;
                AppLog.Satisfy("connect");
                if (!resume) _stuckWarned = false;
                // Counts from now, so CheckLinkLost measures silence from the moment of connect,
                // not from the last frame of an earlier session.
                _lastFrameUtc = DateTime.UtcNow;
                _framesSinceTick = 0; _framesThisConnect = 0; _firstFramesHex.Clear();
                _unknownNoted = false; _connectSeq++;
                _lastAddress = address;
                _probeQuietUntilUtc = default;
            }
            // Opens the probe-quiet window with 8 extra seconds, so silence during the
            // connect-to-probe phase is not read as a lost link.
            try { ArmProbeQuiet(ConnectToProbeMaxSec); } catch { }
            // A resumed session keeps its recognized adapter, which is told the link came back
            // before any frames are processed.
            if (resume)
            {
                try
                {
                    lock (_adapterGate)
                        _proto.Current?.OnLinkResumed();
                }
                catch { }
            }
            Store.Remember(address, name ?? _link.ConnectedName);
            if (!resume)
            {
                try
                {
                    string r = Garage.Ensure(address, name ?? _link.ConnectedName, DateTime.UtcNow);
                    if (r.Length > 0 && r != "name")
                        AppLog.Info("WHEEL", "гараж: " + (r == "added" ? "колесо добавлено" : "колесо вернулось"), null);
                }
                catch (Exception ex) { AppLog.Warn("WHEEL", "гараж: добавить не вышло: " + ex.GetType().Name, null); }
            }
            _garageNoted = "";
            try { KeepAlive?.Invoke(true); } catch { }
            // Identity is read only for a new connect. A resume keeps the identity read earlier.
            if (!resume) { try { await ReadIdentityAsync(); } catch { } }
            bool stopLate;
            lock (_gate) stopLate = _userStopGen != stopGen;
            // The identity read awaited several characteristic reads, so cancel and stop are
            // checked once more. An abort here also clears the last address and frame time, so no
            // link loss is reported afterwards.
            if (_cancelConnect || stopLate)
            {
                try { _link.Disconnect(); } catch { }
                lock (_gate)
                {
                    _lastFrameUtc = DateTime.MinValue;
                    _lastAddress = "";
                }
                try { KeepAlive?.Invoke(false); } catch { }
                AppLog.Satisfy("connect");
                ConnectLog.Note(stopLate ? "ИТОГ: отключено кнопкой во время подключения" : "ИТОГ: прервано пользователем");
                return false;
            }
            StartLogIfNeeded();
            StartTimer();
            if (resume)
            {
                try
                {
                    var a = _proto.Current;
                    if (a is { LinkNeeds: { PollMs: > 0 } })
                        StartPollLoop(a);
                }
                catch { }
            }
            // Probing runs in the background. ProbeAsync returns at once when an adapter is
            // already current, as after a resume.
            _ = Task.Run(ProbeAsync);
            if (!resume) Backoff.NoteSuccess();
            Rewatch.OnConnected();
            lock (_gate) _waitFresh = false;
            ConnectLog.Note("ИТОГ: подключено, " + _link.ConnectedName);
            // The garage and skill voice checks run one after the other on a background task, each
            // after its own delay. Each re-checks that this wheel is still connected before
            // speaking.
            if (!resume)
            {
                string addr = address;
                _ = Task.Run(async () =>
                {
                    await SayGarageAlarmAsync(addr);
                    await SaySkillLevelAsync(addr);
                });
            }
            ConnectionChanged?.Invoke();
            return true;
        }
        finally { _busyAddress = ""; _busy = false; }
    }

    public event Action? IdentityChanged;
    /// <summary>
    /// Reads each standard identity characteristic under _sendGate, so the reads do not interleave
    /// with commands. Unreadable or empty values are skipped. The name falls back to the connected
    /// name, and Status says whether anything was read.
    /// </summary>
    public async Task ReadIdentityAsync()
    {
        var id = new WheelIdentity();
        int got = 0;
        foreach (var (chr, field, _) in BleStd.Identity)
        {
            byte[]? raw = null;
            await _sendGate.WaitAsync();
            try { raw = await _link.ReadAsync(BleStd.Full(chr)); }
            catch { }
            finally { _sendGate.Release(); }
            string text = BleStd.Text(raw);
            if (text.Length == 0) continue;
            id.Set(field, text);
            got++;
        }
        if (id.DeviceName.Length == 0) id.DeviceName = _link.ConnectedName ?? "";
        Identity = id;
        try { IdentityChanged?.Invoke(); } catch { }
        Status?.Invoke(got > 0
            ? L.F("wses.identity.read", (id.Title.Length > 0 ? id.Title : L.T("wses.identity.noname")))
            : L.T("wses.identity.absent"));
    }

    // Характеристика команд колеса (ffe1) — запись.
    private string? CommandCharUuid()
    {
        // Only the write characteristic ffe1, in its full UUID form, qualifies. The link's own
        // spelling of the UUID is returned, and no match, or an enumeration error, gives null.
        string full = BleStd.Full(CommandChar16);
        try
        {
            foreach (string ch in _link.WritableCharacteristics)
                if (string.Equals(ch, full, StringComparison.OrdinalIgnoreCase)) return ch;
        }
        catch { }
        return null;
    }

    public string ParamJournalFile { get; }    // журнал правок колеса, один на все сеансы

    public event Action<WheelParam, WheelWriteResult>? ParamWritten;

    /// <summary>
    /// Writes one parameter and reports how the wheel reacted. Refusals are checked in order: not
    /// writable, no protocol, CanWrite, and adapter.Blocked. The command bytes are then built under
    /// _adapterGate and sent under _sendGate. When the command is not built or not sent,
    /// adapter.ForgetSent is called. Every result passes through Done, which writes the journal and
    /// raises ParamWritten.
    /// </summary>
    public async Task<WheelWriteResult> WriteParamAsync(WheelParam p, int display)
    {
        if (p is null) return new WheelWriteResult(WheelWriteStatus.ReadOnly, 0, null, L.T("wses.param.not_found"));
        if (!p.Writable) return Done(p, new WheelWriteResult(WheelWriteStatus.ReadOnly, display, null, WheelWriteText.Describe(p, WheelWriteStatus.ReadOnly, display, null)), null);
        IWheelAdapter? adapter = _proto.Current;
        if (adapter is null) return Done(p, new WheelWriteResult(WheelWriteStatus.NotAllowed, display, null, L.T("wses.param.no_proto")), null);
        if (!WheelParams.CanWrite(IsConnected, LinkLost, State, out string? go))
            return Done(p, new WheelWriteResult(WheelWriteStatus.NotAllowed, display, null, go!), null);
        string? refuse = null; try { refuse = adapter.Blocked(p); } catch { }
        if (refuse != null) return Done(p, new WheelWriteResult(WheelWriteStatus.NotAllowed, display, null, refuse), null);

        // Action parameters have no current value. For others this value is the baseline used to
        // tell "saved" from "ignored".
        int? before = p.IsAction ? null : adapter.Read(p);
        IReadOnlyList<byte[]>? cmds = null;
        try { lock (_adapterGate) cmds = adapter.Command(p, display); } catch { cmds = null; }
        if (cmds is null || cmds.Count == 0)
        {
            try { lock (_adapterGate) adapter.ForgetSent(p, before); } catch { }
            return Done(p, new WheelWriteResult(WheelWriteStatus.OutOfRange, display, null, WheelWriteText.Describe(p, WheelWriteStatus.OutOfRange, display, null)), null);
        }
        // A parameter with an echo that already shows the requested value is reported as
        // unchanged, and nothing is sent.
        if (!p.IsAction && p.HasEcho && before == display)
            return Done(p, new WheelWriteResult(WheelWriteStatus.Unchanged, display, before, WheelWriteText.Describe(p, WheelWriteStatus.Unchanged, display, before)), before);

        // Кадр в ту характеристику, что колесо даёт записывать.
        string? chr = ResolveWriteChar(adapter.WriteChar);
        bool sent = false;
        if (chr != null)
        {
            await _sendGate.WaitAsync();
            try
            {
                sent = true;
                int chunk = adapter.LinkNeeds.ChunkBytes;
                foreach (var cmd in cmds)
                {
                    if (!await SendOneAsync(chr, cmd, chunk)) { sent = false; break; }
                    // Between several commands to a wheel of the stock Begode protocol kind, the
                    // adapter's own gap is used instead of SendGapMs.
                    await Task.Delay(cmds.Count > 1 && adapter.Kind == WheelProtocolKind.BegodeStock ? BegodeAdapter.GapMs : SendGapMs);
                }
            }
            catch { sent = false; }
            finally { _sendGate.Release(); }
        }
        if (!sent)
        {
            try { lock (_adapterGate) adapter.ForgetSent(p, before); } catch { }
        }
        if (!sent) return Done(p, new WheelWriteResult(WheelWriteStatus.SendFailed, display, before, chr == null ? L.F("wses.param.no_char", adapter.WriteChar) : WheelWriteText.Describe(p, WheelWriteStatus.SendFailed, display, before)), before);

        FlushAdapterCommands();
        if (p.IsAction || !p.HasEcho)
            return Done(p, new WheelWriteResult(WheelWriteStatus.Sent, display, null, WheelWriteText.Describe(p, WheelWriteStatus.Sent, display, null)), before);
        // Polls the adapter's decoded value every 60 ms for up to 1500 ms, which is 25 reads. It
        // stops early once the echo equals the requested value.
        int waited = 0; int? now = before;
        while (waited < 1500)
        {
            await Task.Delay(60); waited += 60;
            now = adapter.Read(p);
            if (now == display) break;
        }
        // Example with before 20 and display 25: an echo of 25 gives Saved, 20 gives
        // IgnoredByWheel, 22 gives SentButWrongEcho, and no value at all also gives
        // IgnoredByWheel.
        WheelWriteStatus st = now is null ? WheelWriteStatus.IgnoredByWheel
                            : now == display ? WheelWriteStatus.Saved
                            : now == before ? WheelWriteStatus.IgnoredByWheel
                            : WheelWriteStatus.SentButWrongEcho;
        return Done(p, new WheelWriteResult(st, display, now, WheelWriteText.Describe(p, st, display, now)), before);
    }

    /// <summary>
    /// A name of four characters or fewer is treated as a short UUID and expanded through
    /// BleStd.Full. The match against writable characteristics ignores case, and null means the
    /// wheel exposes no such characteristic.
    /// </summary>
    private string? ResolveWriteChar(string want)
    {
        if (string.IsNullOrEmpty(want)) return null;
        string full = want.Length <= 4 ? BleStd.Full(want) : want;
        try
        {
            foreach (string ch in _link.WritableCharacteristics)
                if (string.Equals(ch, full, StringComparison.OrdinalIgnoreCase)) return ch;
        }
        catch { }
        return null;
    }

    public IWheelAdapter? Adapter => _proto.Current;

    /// <summary>
    /// Example with rounds 3 and waitTicks 5: 9.5 + 3 × (0.5 + 0.5) + 3.0 = 15.5 s. rounds below 1
    /// count as 1. The 9.5 s equals the 1.5 s and 8 s waits that ProbeAsync can spend before its
    /// first probe.
    /// </summary>
    public static double ProbeQuietSec(int rounds, int waitTicks)
        => 9.5 + Math.Max(1, rounds) * (waitTicks * 0.1 + 0.5) + 3.0;

    /// <summary>
    /// Silence is forgiven only while no adapter is recognized and the armed deadline has not
    /// passed. Once a protocol is recognized, normal loss detection applies.
    /// </summary>
    private bool ProbeQuietNow(DateTime nowUtc)
    {
        if (_proto.Current == null && _probeQuietUntilUtc != default)
            return nowUtc < _probeQuietUntilUtc;
        return false;
    }

    /// <summary>
    /// Returns 1 without arming when an adapter is already current. The window is set only when
    /// some candidate needs more than one probe round, for example rounds 3 at connect give 15.5 +
    /// 8 = 23.5 s.
    /// </summary>
    private int ArmProbeQuiet(double extraSec)
    {
        if (_proto.Current != null) return 1;
        IReadOnlyCollection<string> uuids = WheelProtocolRouter.ServicesFromTree(_link.GattTree);
        IReadOnlyList<IWheelAdapter> cands = _proto.Candidates(_link.ConnectedName, uuids);
        int rounds = cands.Count == 0 ? 1 : cands.Max(c => Math.Max(1, c.LinkNeeds.ProbeRounds));
        if (rounds > 1)
            _probeQuietUntilUtc = DateTime.UtcNow.AddSeconds(ProbeQuietSec(rounds, 5) + extraSec);
        return rounds;
    }

    /// <summary>
    /// Data longer than a positive chunk size is sent in chunks, otherwise in one write. A send
    /// that throws counts as failed. Every caller in this class holds _sendGate while calling it.
    /// </summary>
    private async Task<bool> SendOneAsync(string chr, byte[] data, int chunkBytes)
    {
        int attempt = 0;
        while (true)
        {
            bool ok;
            try
            {
                ok = chunkBytes > 0 && data.Length > chunkBytes
                    ? await _link.SendChunkedAsync(chr, data, chunkBytes)
                    : await _link.SendAsync(chr, data);
            }
            catch { ok = false; }
            if (ok) return true;
            if (attempt >= SendRetries) return false;
            if (!_link.IsConnected) return false;
            await Task.Delay(SendRetryMs);
            attempt++;
        }
    }

    /// <summary>
    /// Journals every write attempt. For the PIN parameter the old value, sent value and echo are
    /// left out of the journal.
    /// </summary>
    private WheelWriteResult Done(WheelParam p, WheelWriteResult r, int? before)
    {
        try { WheelParamJournal.Append(ParamJournalFile, WheelParamJournal.Line(DateTime.UtcNow, p, p.Id == InMotionV1Adapter.PPin ? null : before, p.Id == InMotionV1Adapter.PPin ? 0 : r.Sent, r.Status, p.Id == InMotionV1Adapter.PPin ? (int?)null : r.Echoed)); }
        catch { }
        try { ParamWritten?.Invoke(p, r); } catch { }
        return r;
    }

    // Писк при подключении.
    public async Task<bool> PingAsync(bool manual = false)
    {
        string reason;
        if (!WheelPing.CanPing(manual || PingOnConnect, State, IsConnected, LinkLost, out reason))
        {
            if (manual) ConnectLog.Note("писк не отправлен: " + reason);
            return false;
        }
        byte[]? cmd = WheelPing.Command(State);
        if (cmd == null || !WheelPing.IsHarmless(State, cmd))
        {
            ConnectLog.Note("писк не отправлен: команда не безобидна");
            return false;
        }
        bool sent = await SendRawCommandAsync(cmd);
        ConnectLog.Note(sent ? "писк отправлен (колесо должно пикнуть)" : "писк не ушёл: отправка отклонена");
        return sent;
    }

    /// <summary>
    /// Called every tick. It pings at most once per new connection, and only on a wheel of the
    /// Begode protocol kind after its settings have been decoded.
    /// </summary>
    private void MaybePingOnConnect()
    {
        if (_pinged || !PingOnConnect) return;
        if (_proto.Kind != WheelProtocolKind.Begode) return;
        if (!_proto.State.HasSettings) return;
        _pinged = true;
        _ = Task.Run(async () =>
        {
            try { await PingAsync(); } catch { }
        });
    }

    /// <summary>
    /// Accepts only 3-byte commands, only while connected without loss, only for the Begode
    /// protocol kind, and only through the ffe1 characteristic. There is no chunking, and a 50 ms
    /// gap follows before the gate is released.
    /// </summary>
    public async Task<bool> SendRawCommandAsync(byte[] cmd)
    {
        if (cmd == null || cmd.Length != 3) return false;
        if (!IsConnected || LinkLost) return false;
        if (_proto.Kind != WheelProtocolKind.Begode) return false;
        string? ch = CommandCharUuid();
        if (ch == null) return false;
        await _sendGate.WaitAsync();
        try
        {
            bool ok = await SendOneAsync(ch, cmd, 0);
            await Task.Delay(SendGapMs);
            return ok;
        }
        catch { return false; }
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// The wheel-name check runs under _adapterGate before _gate is taken. A seq that no longer
    /// matches _connectSeq belongs to an older connection and is dropped. UnknownDataRule.Line may
    /// return null, in which case nothing is noted and the flag stays clear.
    /// </summary>
    private void NoteUnknownData(string why, long seq)
    {
        bool known = false;
        string? line;
        try { lock (_adapterGate) known = _proto.KnownWheelName(_link.ConnectedName, WheelProtocolRouter.ServicesFromTree(_link.GattTree)); }
        catch { }
        lock (_gate)
        {
            if (_unknownNoted || seq != _connectSeq) return;
            line = UnknownDataRule.Line(_framesThisConnect, known ? _firstFramesHex : (IReadOnlyList<string>)Array.Empty<string>(), known ? why : why + "; устройство не узнано как колесо — байты не пишу");
            if (line == null) return;
            _unknownNoted = true;
        }
        try { ConnectLog.Note(line); } catch { }
    }

    // Опознать протокол колеса пробниками кандидатов.
    private async Task ProbeAsync()
    {
        long seq;
        lock (_gate) seq = _connectSeq;
        try
        {
            if (_proto.Current != null) return;
            IReadOnlyCollection<string> uuids = WheelProtocolRouter.ServicesFromTree(_link.GattTree);
            IReadOnlyList<IWheelAdapter> cands = _proto.Candidates(_link.ConnectedName, uuids);
            ConnectLog.Note("кандидаты по имени и сервисам: " + (cands.Count == 0 ? "нет" : string.Join(", ", cands.Select(c => c.Id))));
            ArmProbeQuiet(0);

            int waited = 0;
            while (waited < 1500 && _proto.Current == null && !_cancelConnect) { await Task.Delay(100); waited += 100; }

            waited = 0;
            while (waited < 8000 && !SendReady() && _proto.Current == null && !_cancelConnect && _link.IsConnected) { await Task.Delay(100); waited += 100; }

            foreach (IWheelAdapter c in cands)
            {
                if (_proto.Current != null || _cancelConnect || !_link.IsConnected) break;
                if (c.Probe.Count == 0) continue;
                WheelLinkNeeds needs = c.LinkNeeds;
                int rep = Math.Max(1, needs.ProbeRounds);
                // Several rounds wait 0.5 s after each probe, a single round waits 2 s. For
                // example, 3 rounds take about 1.5 s of waiting plus send time.
                int waitTicks = rep > 1 ? 5 : 20;
                ConnectLog.Note("пробник " + c.Id + (rep > 1 ? " (до " + rep + " раз)" : ""));
                for (int r = 0; r < rep; r++)
                {
                    if (_proto.Current != null || _cancelConnect || !_link.IsConnected) break;
                    await SendCommandsAsync(c.Probe, needs.ChunkBytes);
                    for (int i = 0; i < waitTicks && _proto.Current == null && !_cancelConnect; i++)
                        await Task.Delay(100);
                }
            }

            ConnectLog.Note(_proto.Current == null ? "протокол по пробникам не опознан — жду кадров" : "протокол опознан: " + _proto.Current.Title);

            if (_proto.Current == null)
            {
                // If no protocol is recognized 3 s after probing, the unknown-data note is
                // written. The seq captured at the start keeps it tied to this connection.
                _ = Task.Delay(3000).ContinueWith(_ =>
                {
                    if (_proto.Current == null) NoteUnknownData("после пробников", seq);
                });
            }
            // Once probing is done, the quiet window is cut to at most 3 s from now, so real
            // silence is soon detected again.
            DateTime qp = _probeQuietUntilUtc;
            if (qp != default)
            {
                DateTime d = DateTime.UtcNow.AddSeconds(3);
                if (d < _probeQuietUntilUtc) _probeQuietUntilUtc = d;
            }
        }
        catch { }
    }

    /// <summary>
    /// Each live sample is fed to the near-limit tracker once, keyed by its LiveUtc. A near-limit
    /// PWM value is written to the log only when logging is on.
    /// </summary>
    private void WatchPwmNear()
    {
        if (!_proto.Recognized) return;
        SvState s = _proto.State;
        if (!s.HasLive || s.LiveUtc == _pwmNearLive) return;
        _pwmNearLive = s.LiveUtc;
        if (!_pwmNear.Feed(Environment.TickCount64, s.PwmPercent)) return;
        if (LogLevel != WheelLogLevel.Brief && _log.IsRecording) _log.PwmNear(s.PwmPercent);
    }

    /// <summary>
    /// Runs after every frame. The adapter's start commands go out once per new connection, because
    /// _startSent is cleared only on a non-resume connect. Up to eight pending adapter notes are
    /// moved to the journal per frame. Periodic commands are flushed, and the poll loop is started
    /// for adapters that poll.
    /// </summary>
    private void AfterFrameAdapterWork()
    {
        IWheelAdapter? a = _proto.Current;
        if (a == null) return;
        if (!_startSent)
        {
            _startSent = true;
            IReadOnlyList<WheelCommand> start;
            try { start = a.OnRecognized(); }
            catch { start = Array.Empty<WheelCommand>(); }
            ConnectLog.Note("протокол " + a.Title + (a.Verified ? "" : " (по документации)") + (start.Count > 0 ? ", стартовых команд: " + start.Count : ""));
            if (start.Count > 0)
                _ = Task.Run(() => SendCommandsAsync(start, a.LinkNeeds.ChunkBytes));
        }
        try
        {
            for (int i = 0; i < 8; i++)
            {
                string? note = a.TakeNote();
                if (note == null) break;
                ConnectLog.Note(note);
            }
        }
        catch { }
        FlushAdapterCommands();
        if (a.LinkNeeds.PollMs > 0) StartPollLoop(a);
    }

    /// <summary>
    /// Only one loop runs, thanks to the compare-exchange. The step is max(50, PollMs / 2), for
    /// example 150 ms for PollMs 300 and 50 ms for PollMs 60. The loop ends when the link drops or
    /// a different adapter becomes current.
    /// </summary>
    private void StartPollLoop(IWheelAdapter a)
    {
        if (Interlocked.CompareExchange(ref _pollRunning, 1, 0) != 0) return;
        int step = Math.Max(SendGapMs, a.LinkNeeds.PollMs / 2);
        _ = Task.Run(async () =>
        {
            try
            {
                while (_link.IsConnected && ReferenceEquals(_proto.Current, a))
                {
                    await Task.Delay(step);
                    FlushAdapterCommands();
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _pollRunning, 0); }
        });
    }

    /// <summary>
    /// Asks the adapter under _adapterGate for the commands that are due and sends them in the
    /// background. For polling adapters a flush already in flight blocks a new one. For other
    /// adapters a second batch is still sent in its own task, and _sendGate keeps the sends apart.
    /// </summary>
    private void FlushAdapterCommands()
    {
        IWheelAdapter? a = _proto.Current;
        if (a == null || !SendReady()) return;
        if (a.LinkNeeds.PollMs > 0 && Volatile.Read(ref _flushing) != 0) return;
        IReadOnlyList<WheelCommand> cmds;
        try { lock (_adapterGate) cmds = a.Periodic(DateTime.UtcNow); }
        catch { return; }
        if (cmds.Count == 0) return;
        int chunk = a.LinkNeeds.ChunkBytes;
        if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0)
        {
            _ = Task.Run(() => SendCommandsAsync(cmds, chunk));
            return;
        }
        _ = Task.Run(async () =>
        {
            try { await SendCommandsAsync(cmds, chunk); }
            finally { Interlocked.Exchange(ref _flushing, 0); }
        });
    }

    /// <summary>
    /// Sending is allowed once the BLE stage is Connected or Ready, when the stage cannot be read,
    /// or 8 s after the link came up. With no link time recorded and another stage, it is not
    /// allowed.
    /// </summary>
    private bool SendReady()
    {
        if (!_link.IsConnected) return false;
        BleStage st;
        try { st = _link.Activity.Stage; }
        catch { return true; }
        if (st is BleStage.Connected or BleStage.Ready) return true;
        if (_linkUpUtc != default) return (DateTime.UtcNow - _linkUpUtc).TotalSeconds >= 8.0;
        return false;
    }

    /// <summary>
    /// Sends a list in order under _sendGate. It stops at a lost link or a missing characteristic.
    /// A failed send is noted and the list continues, and after each command it waits at least
    /// SendGapMs.
    /// </summary>
    private async Task SendCommandsAsync(IReadOnlyList<WheelCommand> cmds, int chunkBytes)
    {
        await _sendGate.WaitAsync();
        try
        {
            foreach (WheelCommand c in cmds)
            {
                if (!_link.IsConnected) break;
                string? ch = ResolveWriteChar(c.Char);
                if (ch == null) { ConnectLog.Note("не отправлено: у колеса нет характеристики " + c.Char); break; }
                if (!await SendOneAsync(ch, c.Data, chunkBytes)) ConnectLog.Note("не отправлено (" + c.Data.Length + " байт в " + c.Char + ")");
                await Task.Delay(Math.Max(c.DelayAfterMs, SendGapMs));
            }
        }
        finally { _sendGate.Release(); }
    }

    /// <summary>
    /// Skipped while the link is lost or a trip resume is pending. The trip decision waits for the
    /// first odometer reading. After that, the open trip is saved every 15 s, and a
    /// _lastTripSaveUtc of MinValue forces an immediate save.
    /// </summary>
    private void TripStep(SvState s)
    {
        if (!_link.IsConnected) return;
        bool lost; lock (_gate) lost = _linkLost || _resumeTripPending;
        if (lost) return;
        if (!_tripDecided)
        {
            if (!s.HasOdometer) return;
            DecideTrip(s);
        }
        DateTime now = DateTime.UtcNow;
        if ((now - _lastTripSaveUtc).TotalSeconds < TripSaveSec) return;
        _lastTripSaveUtc = now;
        SaveTrip(s, closed: false);
    }

    // Знак тока этого колеса.
    private void ApplyCurrentSign(string address)
    {
        int s = 1;
        try { s = CurrentSignRule.Valid(CurrentSignFor?.Invoke(address ?? "") ?? 1); }
        catch { s = 1; }
        _proto.SetCurrentSign(s);
        ResetSignLearning();
        if (s < 0) try { ConnectLog.Note("знак тока этого колеса — обратный (узнан раньше)"); } catch { }
    }

    private void ResetSignLearning()
    {
        _signRawWh = 0;
        _signStartPct = 0; _signMovingSec = _signBackSec = 0;
        _signDone = false;
        _signRestV0 = _signRestV = _signPctNow = 0;
        _signQuietSec = 0;
    }

    /// <summary>
    /// Called once per counted tick, so V × A / 3600 adds watt-hours for one second: 84 V at 10 A
    /// adds about 0.233 Wh. Rest means under 2 km/h with at most 1.5 A raw. The first rest before
    /// any movement keeps the highest voltage and percent. A later rest counts only after 10 quiet
    /// ticks in a row and replaces the "now" values.
    /// </summary>
    private void SignAccumulate(SvState s)
    {
        if (_signDone) return;
        _signRawWh += s.VoltageV * s.BatteryARaw / 3600.0;
        bool atRest = s.VoltageV > 0 && Math.Abs(s.SpeedKmh) < 2 && Math.Abs(s.BatteryARaw) <= 1.5;
        _signQuietSec = atRest ? _signQuietSec + 1 : 0;
        bool firstMoment = _signMovingSec == 0;
        if (atRest && (firstMoment || _signQuietSec >= 10))
        {
            double pct = s.BatteryKnown && s.BatteryPercent > 0 ? s.BatteryPercent : 0;
            if (_signRestV0 <= 0) { _signRestV0 = s.VoltageV; _signStartPct = pct; }
            else if (firstMoment)
            {
                if (s.VoltageV > _signRestV0) _signRestV0 = s.VoltageV;
                if (pct > _signStartPct) _signStartPct = pct;
            }
            else { _signRestV = s.VoltageV; _signPctNow = pct; }
        }
        if (Math.Abs(s.SpeedKmh) > WheelSession.QuietBelowKmh)
        {
            _signMovingSec++;
            if (s.SpeedKmh < 0) _signBackSec++;
        }
    }

    /// <summary>
    /// Judges the sign once the trip reaches 1.5 km, using the raw energy against the drop in rest
    /// voltage and percent. A result of 0 means undecided, and at 30 km learning stops for this
    /// trip. A decided sign that differs is applied to the decoder, saved for the wheel, applied to
    /// the trip values and marked in the log.
    /// </summary>
    private void CurrentSignStep(SvState s)
    {
        if (_signDone || !_proto.Recognized || !s.HasOdometer) return;
        double km = s.TripMeters / 1000.0;
        if (km < 1.5) return;
        int got = CurrentSignRule.Learn(km, _signRawWh, _signStartPct, _signPctNow,
            _signRestV0, _signRestV, out string why);
        if (got == 0)
        {
            if (km >= 30)
            {
                _signDone = true;
                try { ConnectLog.Note("знак тока: за " + 30.0.ToString("0", CultureInfo.InvariantCulture) + " км не выяснил — " + why); } catch { }
            }
            return;
        }
        _signDone = true;
        int beforeSign = _proto.CurrentSign;
        // Share of moving time with negative speed, using integer division: 30 backward seconds
        // out of 600 moving give 5 %.
        string extra = _signMovingSec > 0
            ? "; скорость в минусе " + (100 * _signBackSec / _signMovingSec) + " % времени в движении" : "";
        try { ConnectLog.Note("знак тока: " + why + extra); } catch { }
        if (got == beforeSign) return;
        _proto.SetCurrentSign(got);
        try { SaveCurrentSign?.Invoke(_lastAddress, got); } catch { }
        Trip.FlipCurrentSign();
        try { _log.Mark(CurrentSignRule.FlipMark); } catch { }
        try
        {
            AppLog.Info("WHEEL", got < 0 ? "знак тока: обратный — переворачиваю" : "знак тока: прямой — переворачиваю обратно",
                "{\"km\":" + km.ToString("0.0", CultureInfo.InvariantCulture) +
                ",\"rawWh\":" + _signRawWh.ToString("0", CultureInfo.InvariantCulture) +
                ",\"backPct\":" + (_signMovingSec > 0 ? 100 * _signBackSec / _signMovingSec : -1) + "}");
        }
        catch { }
        try { TripChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Waits for a live sample at or after the return time, or for 10 s, before judging.
    /// TripResumeRule then decides from the gap, the current speed if live, and the distance since
    /// the loss. Any result other than KeepOld resets the totals and clears _tripDecided, so the
    /// next TripStep runs DecideTrip against the stored open trip.
    /// </summary>
    private void ResumeTripStep(SvState s)
    {
        TimeSpan gap; DateTime resumeAt;
        lock (_gate)
        {
            if (!_resumeTripPending) return;
            gap = _resumeGap; resumeAt = _resumeAtUtc;
        }
        DateTime now = DateTime.UtcNow;
        bool liveAhead = s.HasLive && s.LiveUtc >= resumeAt;
        if (!liveAhead && (now - resumeAt).TotalSeconds < 10.0) return;
        lock (_gate) _resumeTripPending = false;
        if (!_tripDecided || TripAskPending) return;
        // Example: odometer 12 000 m at the loss and 12 350 m now give 350 m. An unknown odometer
        // at the loss, or a lower reading, gives 0.
        long dist = _odoAtLoss > 0 && s.HasOdometer && s.TotalMeters > _odoAtLoss
                ? s.TotalMeters - _odoAtLoss : 0;
        TripResume decided = TripResumeRule.Decide(gap,
            liveAhead ? s.SpeedKmh : (double?)null, dist, out string why);
        try { ConnectLog.Note("поездка: " + why); } catch { }
        if (decided == TripResume.KeepOld) return;
        Trip.Reset(); Range.Reset(); Range.ResetNotes(); Alerts.Reset(); ResetSignLearning();
        if (_tripDecided && !TripAskPending
            || _pulseBeforeConnect.LastSpoke == default || Pulse.SpokeSinceReset)
            _pulseBeforeConnect = Pulse.Save();
        Pulse.Reset(); _resting.Reset();
        // Moving the trip's start to the current odometer restarts the decoded trip distance from
        // zero.
        if (s.HasOdometer) s.StartMeters = s.TotalMeters;
        _tripDecided = false; TripAskPending = false; TripPending = null;
        TripSegments = 1; _lastTripSaveUtc = DateTime.MinValue;
        try { TripChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Records the odometer at the loss first, whether or not the trip may be saved. The snapshot
    /// is stamped with the last frame time, not the detection time, and is skipped if no frame was
    /// ever seen.
    /// </summary>
    private void SaveTripAtLoss()
    {
        try
        {
            SvState s = _proto.State;
            _odoAtLoss = s.HasOdometer ? s.TotalMeters : -1;
            if (!TripContinueRule.SaveAtLoss(_tripDecided, TripAskPending)) return;
            DateTime lastAt; lock (_gate) lastAt = _lastFrameUtc;
            if (lastAt == DateTime.MinValue) return;
            TripSnapshot snap = TripContinueRule.Capture(Trip, s.TotalMeters, s.TripMeters,
                _lastAddress, TripWheelName(), lastAt, TripSegments, closed: false);
            Trips.Save(snap);
        }
        catch { }
    }

    /// <summary>
    /// Uses the connected name, or else the stored name for the last address. An empty string means
    /// neither is known.
    /// </summary>
    private string TripWheelName()
    {
        string name = _link.ConnectedName ?? "";
        if (name.Length == 0) { try { name = Store.Find(_lastAddress)?.Name ?? ""; } catch { name = ""; } }
        return name;
    }

    /// <summary>
    /// Runs once per session, when the odometer first appears. ContinueSilent takes over the stored
    /// trip, adding a segment and restoring the pulse. Ask keeps the stored trip pending and raises
    /// TripAsk, and SaveTrip is paused until the answer. Anything else closes the stored trip and
    /// starts fresh.
    /// </summary>
    private void DecideTrip(SvState s)
    {
        _tripDecided = true;
        TripSnapshot? prev = Trips.LoadOpen();
        DateTime now = DateTime.UtcNow;
        TripStart start = TripContinueRule.Decide(prev, _lastAddress, s.TotalMeters, now,
            out string why);
        try { ConnectLog.Note("поездка: " + why); } catch { }
        switch (start)
        {
            case TripStart.ContinueSilent when prev != null:
                Trip.Continue(prev);
                TripSegments = prev.Segments + 1;
                ContinuePulse(prev);
                break;
            case TripStart.Ask when prev != null:
                TripPending = prev;
                TripAskPending = true;
                TripSegments = 1;
                TripAskText = TripContinueRule.AskText(prev, now, s.TotalMeters);
                try { TripAsk?.Invoke(TripAskText); } catch { }
                break;
            default:
                if (prev != null) Trips.Close(prev);
                TripSegments = 1;
                _pulseBeforeConnect = default;
                break;
        }
        try { TripChanged?.Invoke(); } catch { }
    }

    // Ответ человека: продолжить старую поездку или начать новую.
    public void AnswerTripContinue(bool continueOld)
    {
        if (!TripAskPending) return;
        TripAskPending = false;
        TripSnapshot? pend = TripPending;
        TripPending = null;
        if (continueOld && pend != null)
        {
            Trip.Continue(pend);
            TripSegments = pend.Segments + 1;
            try { ConnectLog.Note("поездка: продолжена (ответ человека)"); } catch { }
            ContinuePulse(pend);
        }
        else
        {
            if (pend != null) Trips.Close(pend);
            TripSegments = 1;
            _pulseBeforeConnect = default;
            try { ConnectLog.Note("поездка: начата новая (ответ человека)"); } catch { }
        }
        try { SaveTrip(_proto.State, closed: false); } catch { }
        try { TripChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Restore succeeds only with a saved schedule. Otherwise the pulse is rebased on the distance
    /// already ridden in the continued trip, in kilometres. The saved schedule is then cleared.
    /// </summary>
    private void ContinuePulse(TripSnapshot continued)
    {
        try
        {
            if (Pulse.Restore(_pulseBeforeConnect))
                ConnectLog.Note("пульс: та же поездка — срок пульса прежний, не с нуля");
            else
                Pulse.Rebase(continued.Meters / 1000.0);
        }
        catch { }
        _pulseBeforeConnect = default;
    }

    /// <summary>
    /// Without a link, only the stored open trip is closed and the live totals are cleared. With a
    /// link, a closed snapshot is saved, the odometer start is moved, and the session is marked
    /// decided so DecideTrip does not reopen the old trip. An empty open trip is then saved.
    /// </summary>
    public void FinishTripAndStartNew()
    {
        SvState s = _proto.State;
        if (!_link.IsConnected)
        {
            TripSnapshot? prev = Trips.LoadOpen();
            if (prev != null) Trips.Close(prev);
            Trip.Reset(); Range.Reset(); Range.ResetNotes(); Pulse.Reset();
            TripSegments = 1; TripAskPending = false; TripPending = null;
            try { ConnectLog.Note("поездка: закрыта кнопкой (связи нет)"); } catch { }
            try { TripChanged?.Invoke(); } catch { }
            return;
        }
        SaveTrip(s, closed: true);
        Trip.Reset(); Range.Reset(); Range.ResetNotes(); Pulse.Reset();
        if (s.HasOdometer) s.StartMeters = s.TotalMeters;
        TripSegments = 1; TripAskPending = false; TripPending = null;
        _tripDecided = true; _lastTripSaveUtc = DateTime.MinValue;
        try { ConnectLog.Note("поездка: завершена кнопкой, начата новая"); } catch { }
        SaveTrip(s, closed: false);
        try { TripChanged?.Invoke(); } catch { }
    }

    /// <summary>
    /// Does nothing while a continue-or-new question is pending, so the stored trip is not
    /// overwritten before the answer.
    /// </summary>
    private void SaveTrip(SvState s, bool closed)
    {
        if (TripAskPending) return;
        TripSnapshot snap = TripContinueRule.Capture(Trip, s.TotalMeters,
            s.TripMeters, _lastAddress, TripWheelName(), DateTime.UtcNow,
            TripSegments, closed);
        Trips.Save(snap);
    }

    public string TripSummary() => TripContinueRule.Summary(TripNow());

    public TripSnapshot TripNow() =>
        TripContinueRule.Capture(Trip, _proto.State.TotalMeters, _proto.State.TripMeters,
            _lastAddress, _link.ConnectedName ?? "", DateTime.UtcNow, TripSegments, closed: false);

    /// <summary>
    /// The second value is the seconds elapsed since _lostAtUtc, never below zero, or 0 when no
    /// loss time is set.
    /// </summary>
    public (bool Fresh, double Remaining) WaitInfo()
    {
        lock (_gate) return (_waitFresh,
            _lostAtUtc == default ? 0 : Math.Max(0, (DateTime.UtcNow - _lostAtUtc).TotalSeconds));
    }

    // Идёт подключение.
    public bool Connecting => _busy;

    /// <summary>
    /// User stop. It cancels pending preset work and saves the trip only when the link is up, the
    /// trip is decided, no question is pending and no loss or resume is open. It then turns the
    /// wish off, bumps the stop generation, stops the timer, the watch scan and the log, and
    /// releases the link. Identity and the last address are cleared at the end.
    /// </summary>
    public void Disconnect()
    {
        try { PresetRide.CancelPending("отключили кнопкой"); } catch { }
        try { ParamHistory.Flush(); } catch { }

        bool linkLost;
        lock (_gate) linkLost = _linkLost || _resumeTripPending;
        if (TripContinueRule.SaveOnDisconnect(_link.IsConnected, _tripDecided, TripAskPending)
            && !linkLost)
        {
            try { SaveTrip(_proto.State, false); } catch { }
        }
        else
        {
            ConnectLog.Note(!_link.IsConnected ? "поездка: связи нет — сохранённую поездку не трогаю"
                : linkLost ? "поездка: связь только вернулась, поездка ещё не перерешена — сохранённую поездку не трогаю"
                : TripAskPending ? "поездка: висит вопрос «продолжить или новая» — сохранённую поездку не трогаю"
                : "поездка: ещё не решена (нет одометра) — сохранённую поездку не трогаю");
        }
        SetWish(false, null, null, "кнопка");
        lock (_gate)
        {
            _linkLost = false;
            _lastFrameUtc = DateTime.MinValue;
            _userStopGen++;                        // отменяет возвращение по дозору, идущее прямо сейчас
            Rewatch.OnUserDisconnect();
            _waitFresh = false;
        }
        if (_busy) _cancelConnect = true;
        StopTimer();
        if (_rewatchScan) { _rewatchScan = false; try { _link.StopScan(); } catch { } }
        AppLog.Satisfy("connect");
        StopLog("отключение по кнопке");
        ConnectLog.Note("отключение по кнопке");
        try { _link.Disconnect(); } catch { }
        try { KeepAlive?.Invoke(false); } catch { }
        lock (_gate) { _linkLost = false; Identity = new WheelIdentity(); _lastFrameUtc = DateTime.MinValue; _lastAddress = ""; }
        ConnectionChanged?.Invoke();
        try { IdentityChanged?.Invoke(); } catch { }
    }

    // Автоподключение: сканируем и, если видим колесо, которое помним — коннектимся.
    public async Task<string?> TryAutoConnectAsync(int scanSeconds = 8)
    {
        if (_link.IsConnected) return _link.ConnectedAddress;
        var wanted = Store.AutoConnectAddresses();
        if (wanted.Count == 0) return null;
        if (!_link.IsSupported || !_link.IsAdapterOn()) return null;
        if (!await _link.EnsurePermissionsAsync()) return null;

        int bestIdx = int.MaxValue;
        string? best = null;
        var gate = new object();
        void OnDeviceFound(object? _, BleDeviceInfo d)
        {
            if (string.IsNullOrEmpty(d.Address)) return;
            int idx = wanted.FindIndex(a => string.Equals(a, d.Address, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return;
            lock (gate)
            {
                if (idx >= bestIdx) return;          // лучший уже есть
                bestIdx = idx; best = d.Address;
            }
        }
        _link.DeviceFound += OnDeviceFound;
        try
        {
            _link.StartScan();
            for (int i = 0; i < scanSeconds * 4; i++)
            {
                lock (gate) { if (bestIdx == 0) break; }
                await Task.Delay(250);
            }
        }
        finally
        {
            _link.DeviceFound -= OnDeviceFound;
            try { _link.StopScan(); } catch { }
        }

        string? pick; lock (gate) pick = best;
        if (pick == null) return null;
        // The scan took time, so a manual connect or a finished connect made meanwhile wins. In
        // that case the connected address, if any, is returned.
        if (!AutoConnectStillWanted()) return _link.IsConnected ? _link.ConnectedAddress : null;
        return await ConnectAsync(pick) ? pick : null;
    }

    private bool AutoConnectStillWanted()
    {
        if (_link.IsConnected)
        {
            ConnectLog.Note("автоподключение отменено: пока искали, связь уже установлена вручную");
            return false;
        }
        if (_busy)
        {
            ConnectLog.Note("автоподключение отменено: идёт ручное подключение");
            return false;
        }
        return true;
    }

    public void StartLogIfNeeded() => StartLogCore(resetGatesNow: true);

    /// <summary>
    /// Does nothing at the Brief level or when a log is already open. The GPS and live gates are
    /// reset directly, or via _logGatesResetPending when called off the tick thread, so the first
    /// tick of the new file writes fresh values.
    /// </summary>
    private void StartLogCore(bool resetGatesNow)
    {
        if (LogLevel == WheelLogLevel.Brief) return;      // запись выключена
        if (_log.IsRecording) return;
        try
        {
            _log.Start(_link.ConnectedName, _link.ConnectedAddress, _link.GattTree,
                $"{EucAppProject.Shared.AppInfo.ProjectVersion} {EucAppProject.Shared.AppInfo.BuildTag} " +
                $"уровень={LogLevel}",
                Identity.LogHeaderLines());

            if (resetGatesNow) { _gpsGate.Reset(); _liveGate.Reset(); }
            else System.Threading.Interlocked.Exchange(ref _logGatesResetPending, 1);
        }
        catch { }
    }

    /// <summary>
    /// Flushes history, then closes the log with a reason note. In the background the ride summary
    /// is computed from the closed file, or from the most recently written one if that file is
    /// gone. It is stored in RideIndex and RidesChanged is raised.
    /// </summary>
    public void StopLog(string why)
    {
        string? closed;
        try { ParamHistory.Flush(); } catch { }
        try
        {
            if (!_log.IsRecording) return;
            _log.Note(why);
            closed = _log.CurrentFile;
            _log.Stop();
        }
        catch { return; }
        _ = Task.Run(() =>
        {
            try
            {
                string? name = null;
                if (closed != null && File.Exists(closed)) name = closed;
                if (name == null)
                {
                    var files = _log.Files();
                    if (files.Length == 0) return;
                    name = files.OrderBy(f => File.GetLastWriteTimeUtc(f)).Last();
                }
                var ride = RideSummary.Compute(OverlayExport.Read(File.ReadAllText(name), Path.GetFileName(name)), Path.GetFileName(name));
                if (ride != null) RideIndex.Save(ride, name);
                try { RidesChanged?.Invoke(); } catch { }
            }
            catch { }
        });
    }

    /// <summary>
    /// Brief stops recording at once. Other levels start a log only while connected.
    /// </summary>
    public void ApplyLogLevel(WheelLogLevel level)
    {
        LogLevel = level;
        if (level == WheelLogLevel.Brief)
        {
            StopLog("запись выключена");
            return;
        }
        if (_link.IsConnected) StartLogIfNeeded();
    }

    public void SyncMark()
    {
        if (!_log.IsRecording) StartLogIfNeeded();
        _log.Mark("СИНХРО-МЕТКА: вспышка и сигнал");
        try { Speak?.Invoke(L.T("voice.wsess.mark")); } catch { }
    }

    public void Mark(string label)
    {
        if (_log.IsRecording) _log.Mark(label);
    }

    /// <summary>
    /// Runs on the link's callback thread. The frame time and counters are updated under _gate
    /// first. The log split is checked while _linkLost still shows the loss. The frame is decoded
    /// under _adapterGate. On the first frame after a loss, the trip resume is scheduled, the
    /// backoff is reset and the return is announced if the loss was spoken.
    /// </summary>
    private void OnFrame(object? sender, BleFrame f)
    {
        lock (_gate)
        {
            _lastFrameUtc = DateTime.UtcNow;
            _framesSinceTick++;
            _framesThisConnect++;
            if (_firstFramesHex.Count < 3 && !ConnectPlan.IsStandardChar(f.CharUuid))
                _firstFramesHex.Add(UnknownDataRule.Hex(f.Data));
        }
        // Must run before _linkLost is cleared below, because it only acts while the loss flag is
        // still set.
        SplitLogAfterLongLoss();
        if (LogLevel == WheelLogLevel.Full) { try { _log.Frame(f.CharUuid, f.Data); } catch { } }
        try { lock (_adapterGate) _proto.Push(f.Data); } catch { }
        try { WatchPwmNear(); } catch { }
        try
        {
            if (_proto.Recognized)
            {
                SvState s = _proto.State;
                ParamSecond.Note(s.TempC,
                    s.HasBatteryTemp ? s.BatteryTempMinC : double.NaN,
                    s.HasBatteryTemp ? s.BatteryTempC : double.NaN,
                    s.HasBatteryTemp ? s.BatteryTempMaxC : double.NaN);
            }
        }
        catch { }
        AfterFrameAdapterWork();
        try { Rewatch.ResetPauses(); } catch { }
        bool wasLost;
        // Clearing the flag and reading its old value in one lock means only one frame handles the
        // return from a loss.
        lock (_gate) { wasLost = _linkLost; _linkLost = false; }
        if (!wasLost) return;
        DateTime lostAt;
        lock (_gate) lostAt = _lostAtUtc;
        if (lostAt != default)
        {
            DateTime now = DateTime.UtcNow;
            lock (_gate)
            {
                _resumeGap = now - lostAt;
                _resumeAtUtc = now;
                _resumeTripPending = true;
            }
        }
        _stuckWarned = false;
        try { Backoff.NoteSuccess(); } catch { }
        if (_lossSpoken) { try { SayUrgent("Связь с колесом восстановлена"); } catch { } }
        _lossSpoken = false;
        _log.Note("связь восстановлена");
        LinkLostChanged?.Invoke(false);
    }

    /// <summary>
    /// RideStitch decides from the address the log started with, the new address and the time since
    /// its last frame. The note says whether another wheel or a long pause caused the new file.
    /// </summary>
    private void SplitLogOnNewConnect(string address)
    {
        try
        {
            if (!_log.IsRecording) return;
            string started = _log.StartedAddress;
            string now = address ?? "";
            DateTime last = _log.LastFrameUtc;
            TimeSpan idle = last == default ? TimeSpan.Zero : DateTime.UtcNow - last;
            if (!RideStitch.NewLogOnConnect(started, now, idle)) return;
            bool other = !string.IsNullOrWhiteSpace(started) && !string.IsNullOrWhiteSpace(now)
                && !string.Equals(started.Trim(), now.Trim(), StringComparison.OrdinalIgnoreCase);
            StopLog(other ? "подключено другое колесо — дальше новый файл: это другая поездка"
                : "новое подключение после долгого перерыва — дальше новый файл: история покажет отдельную поездку");
        }
        catch { }
    }

    /// <summary>
    /// Only acts while a loss is open. When RideStitch says the gap was long enough, the log is
    /// closed and reopened so the ride history treats what follows as a separate ride. The gate
    /// reset is left to the tick.
    /// </summary>
    private void SplitLogAfterLongLoss()
    {
        try
        {
            bool lost; DateTime lostAt;
            lock (_gate) { lost = _linkLost; lostAt = _lostAtUtc; }
            if (!lost || lostAt == default || !_log.IsRecording) return;
            TimeSpan gap = DateTime.UtcNow - lostAt;
            if (!RideStitch.SplitLogAfterLoss(gap)) return;
            StopLog("связь вернулась через " + ((int)gap.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " мин — дальше новый файл: история покажет отдельную поездку");
            StartLogCore(resetGatesNow: false);
            _log.Note("связь вернулась после долгого обрыва — новый файл лога");
        }
        catch { }
    }

    /// <summary>
    /// Seven semicolon-separated fields with the invariant culture: voltage, speed, battery
    /// current, phase current, temperature, PWM and total metres. ";u" is added when pack volts are
    /// not known.
    /// </summary>
    private string DecodedLogLine()
    {
        var ci = CultureInfo.InvariantCulture;
        SvState s = _proto.State;
        return string.Join(";",
            s.VoltageV.ToString("F2", ci),
            s.SpeedKmh.ToString("F2", ci),
            s.BatteryA.ToString("F2", ci),
            s.PhaseA.ToString("F1", ci),
            s.TempC.ToString("F1", ci),
            s.PwmPercent.ToString("F1", ci),
            s.TotalMeters.ToString(ci)) + (s.PackVoltsKnown ? "" : ";u");
    }

    /// <summary>
    /// Idempotent under _timerGate. The timer fires every second and any exception from a tick is
    /// swallowed. GPS is synced once the timer exists, because SetGps requires it.
    /// </summary>
    private void StartTimer()
    {
        lock (_timerGate)
        {
            if (_timer != null) return;
            _timer = new System.Timers.Timer(1000) { AutoReset = true };
            _timer.Elapsed += (_, _) => { try { TickOnce(); } catch { } };
            _timer.Start();
        }
        SyncGps();
    }

    /// <summary>
    /// Stops and disposes the timer, switches GPS and motion off, and flushes the parameter
    /// history.
    /// </summary>
    private void StopTimer()
    {
        lock (_timerGate)
        {
            try { _timer?.Stop(); _timer?.Dispose(); } catch { }
            _timer = null;
        }
        SetGps(false);
        try { ParamHistory.Flush(); } catch { }
    }

    public IRideMotion? Motion { get; set; }
    public bool MotionHeld { get { lock (_gpsLock) return _motionOn; } }
    public bool GpsHeld { get { lock (_gpsLock) return _gpsOn; } }

    private void SyncGps()
    {
        bool want;
        lock (_gate)
            want = WheelWishRule.GpsWanted(_link.IsConnected, Rewatch.Active, _waitFresh, (DateTime.UtcNow - _lostAtUtc).TotalSeconds);
        SetGps(want);
    }

    /// <summary>
    /// GPS and motion capture both need the tick timer, and motion also needs a logging level above
    /// Brief. A failed start blocks retries for 30 s. Switching off stops whichever is running, and
    /// GPS is started at a one-second interval.
    /// </summary>
    private void SetGps(bool want)
    {
        lock (_gpsLock)
        {
            if (want && _timer == null) want = false;
            if (want && LogLevel != WheelLogLevel.Brief && !_motionOn && DateTime.UtcNow >= _motionRetryUtc)
            {
                try { _motionOn = Motion?.Start() ?? false; } catch { _motionOn = false; }
                if (!_motionOn) _motionRetryUtc = DateTime.UtcNow.AddSeconds(30);
            }
            else if (!want && _motionOn)
            {
                _motionOn = false;
                try { Motion?.Stop(); } catch { }
            }
            if (want == _gpsOn) return;
            if (want)
            {
                if (DateTime.UtcNow < _gpsRetryUtc) return;
                bool started = false;
                try { started = _gps.Start(true, 1000); } catch { }
                if (started) { _gpsOn = true; return; }
                _gpsRetryUtc = DateTime.UtcNow.AddSeconds(30);
                return;
            }
            _gpsOn = false;
            try { _gps.Stop(); } catch { }
        }
    }

    /// <summary>
    /// A tick arriving while the previous one still runs is dropped whole, including the preset
    /// tick.
    /// </summary>
    public void TickOnce()
    {
        if (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0) return;
        try { TickCore(); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
        try { PresetRide.Tick(DateTime.UtcNow); } catch { }
    }

    /// <summary>
    /// Picks the best BLE name from the connected, scanned and stored names, then gives the decoder
    /// the manual, name-derived and legacy cell counts. The per-connection cell, scale and PWM
    /// notes are reset, so they are written again.
    /// </summary>
    private void ApplyCellsContext(string address, string? scanName)
    {
        _cellsAddress = address ?? "";
        string? stored = null;
        try { stored = Store.Find(_cellsAddress)?.Name; } catch { stored = null; }
        string bleName = WheelCells.BestName(_link.ConnectedName, scanName, stored);
        _proto.SetBleName(bleName);
        int manual = 0, legacy = 0;
        try { manual = ManualCellsFor?.Invoke(_cellsAddress) ?? 0; } catch { manual = 0; }
        try { legacy = LegacyCells?.Invoke() ?? 0; } catch { legacy = 0; }
        _proto.SetCellsContext(manual, WheelCells.FromBleName(bleName), legacy);
        _cellsNoted = null;
        _scaleEpochSeen = -1;
        _implausibleNoted = false;
    }

    public void SetManualCells(int cells)
        => _proto.SetCellsContext(cells, _proto.CellsByName, _proto.CellsLegacy);

    public string CellsAddress => _cellsAddress;

    public (int Cells, CellsSource Source, string Model, bool ScaledVolts, bool PercentFromWheel, int Manual) CellsInfo
    {
        get
        {
            SvState s = _proto.State;
            return (s.Cells, s.CellsSourceNow, s.ModelName ?? "", s.ScaledVolts, s.BatteryPercentFromWheel >= 0, _proto.CellsManual);
        }
    }

    /// <summary>
    /// When the decoder's voltage-scale epoch changes after the first one seen, the resting
    /// voltage, the rest values of sign learning and the trip voltage extremes are cleared, because
    /// they were measured in the old scale. The journal gets a cells line only when its text
    /// changes.
    /// </summary>
    private void CellsStep(SvState s)
    {
        if (!_proto.Recognized || !s.HasLive) return;
        int cells = s.Cells;
        if (s.ScaledVolts && s.ScaleEpoch != _scaleEpochSeen)
        {
            if (_scaleEpochSeen >= 0)
            {
                _resting.Reset();
                s.RestingVolts = 0;
                _signStartPct = _signPctNow = 0;
                _signRestV0 = _signRestV = 0;
                Trip.MaxVoltageV = 0;
                Trip.MinVoltageV = double.MaxValue;
            }
            _scaleEpochSeen = s.ScaleEpoch;
        }
        string title = _proto.Current?.Title ?? "";
        string line = WheelCells.JournalLine(cells, s.CellsSourceNow, s.ModelName, title);
        if (line == _cellsNoted) return;
        _cellsNoted = line;
        try { ConnectLog.Note(line); } catch { }
    }

    /// <summary>
    /// Notes an impossible PWM value from the alerts once per connection, so the journal explains
    /// why PWM voice is silent.
    /// </summary>
    private void NoteImplausiblePwm()
    {
        if (_implausibleNoted || !Alerts.ImplausiblePwmSeen) return;
        _implausibleNoted = true;
        string value = Alerts.ImplausiblePwmValue.ToString("0", CultureInfo.InvariantCulture);
        try { ConnectLog.Note("ШИМ " + value + " % — так не бывает: голос по ШИМу молчит (разбор " + (_proto.Current?.Title ?? "?") + ")"); } catch { }
    }

    /// <summary>
    /// Builds one history sample per counted tick. Unknown values are passed as NaN. Cell minimum,
    /// maximum and average come from all BMS cells, and the average falls back to the decoder's
    /// per-cell voltage when no cells are reported. Temperatures and frame rate come from the
    /// per-second accumulator.
    /// </summary>
    private void HistoryStep(SvState s)
    {
        SecondTemps temps = ParamSecond.Take();
        var sample = new ParamSample { UnixMs = ParamHistoryStore.ToUnixMs(DateTime.UtcNow) };
        sample.SpeedKmh = ParamSample.Clean(s.SpeedKmh);
        sample.VoltageV = ParamSample.Clean(s.VoltageV);
        sample.PwmPercent = ParamSample.Clean(s.PwmPercent);
        sample.BatteryA = ParamSample.Clean(s.BatteryA);
        sample.PhaseA = ParamSample.Clean(s.PhaseA);
        sample.PowerW = ParamSample.Clean(s.PowerW);
        sample.BatteryPercent = ParamSample.Clean(s.BatteryKnown ? s.BatteryPercent : double.NaN);
        double cellMin = double.NaN, cellMax = double.NaN, cellSum = 0;
        int cellCount = 0;
        foreach (BmsPackState pack in s.BmsPacks)
        {
            foreach (BmsCellReading cell in pack.GetCells())
            {
                if (double.IsNaN(cellMin) || cell.Volts < cellMin) cellMin = cell.Volts;
                if (double.IsNaN(cellMax) || cell.Volts > cellMax) cellMax = cell.Volts;
                cellSum += cell.Volts;
                cellCount++;
            }
        }
        sample.CellMinV = ParamSample.Clean(cellMin);
        sample.CellMaxV = ParamSample.Clean(cellMax);
        sample.CellAvgV = ParamSample.Clean(cellCount > 0 ? cellSum / cellCount
            : s.PackVoltsKnown && s.CellVolts > 0 ? s.CellVolts : double.NaN);
        temps.Fill(ref sample);
        long tripMeters = WheelWidgets.TripMeters(s, Trip);
        sample.OdoKm = ParamSample.Clean(s.HasOdometer ? s.TotalMeters / 1000.0 : double.NaN);
        sample.TripKm = ParamSample.Clean(s.HasOdometer ? tripMeters / 1000.0 : double.NaN);
        sample.WattHours = ParamSample.Clean(s.PackVoltsKnown ? Trip.WattHours : double.NaN);
        double whPerKm = s.HasOdometer && s.PackVoltsKnown ? Trip.WhPerKm(tripMeters) : 0;
        sample.WhPerKm = ParamSample.Clean(whPerKm > 0 ? whPerKm : double.NaN);
        sample.RangeLeftKm = ParamSample.Clean(Range.HasEstimate ? Range.RemainingKm : double.NaN);
        double avg = s.HasOdometer ? Trip.AvgMovingKmh(s.TripMeters) : 0;
        sample.AvgMovingKmh = ParamSample.Clean(avg > 0 ? avg : double.NaN);
        sample.Fps = ParamSample.Clean(temps.AllFrames);
        sample.RssiDbm = ParamSample.Clean(Signal.LastFresh(DateTime.UtcNow) is int dbm ? dbm : double.NaN);
        sample.MaxSpeedKmh = ParamSample.Clean(Trip.MaxSpeedKmh);
        sample.MaxPwmPercent = ParamSample.Clean(Trip.MaxPwmPercent);
        sample.MaxTempC = ParamSample.Clean(Trip.MaxTempC);
        sample.MaxBatteryA = ParamSample.Clean(Trip.MaxBatteryA);
        sample.MaxPhaseA = ParamSample.Clean(Trip.MaxPhaseA);
        sample.MinVoltageV = ParamSample.Clean(s.PackVoltsKnown && Trip.VoltageOrZero > 0 ? Trip.VoltageOrZero : double.NaN);
        sample.MaxPowerW = ParamSample.Clean(s.PackVoltsKnown ? Trip.MaxPowerW : double.NaN);
        sample.MovingMin = ParamSample.Clean(Trip.MovingSeconds / 60.0);
        sample.TotalMin = ParamSample.Clean(Trip.Seconds / 60.0);
        sample.PwmBeep = ParamSample.Clean(s.HasModes ? s.PwmBeepPercent : double.NaN);
        sample.BrakePercent = ParamSample.Clean(s.HasSettings ? s.BrakePercent : double.NaN);
        ParamHistory.Append(in sample);
    }

    /// <summary>
    /// One-second pass. Pending commands are flushed and journal summaries written, then screen,
    /// cells and trip-resume checks run. Totals are counted only on fresh recognized data. The trip
    /// is saved, alerts and pulse run unless the link is lost, log lines are written, and the final
    /// steps are ping, link-loss check, GPS sync, garage note and the Tick event.
    /// </summary>
    private void TickCore()
    {
        SvState s = _proto.State;
        if (_link.IsConnected) FlushAdapterCommands();
        try
        {
            string? summary = _sendLog.Summary(DateTime.UtcNow);
            if (summary != null) ConnectLog.Note(summary);
        }
        catch { }
        ScreenStep();
        try { Rewatch.RecentlyMoving = LinkVoiceRule.Speak(_lastMovingUtc, DateTime.UtcNow); } catch { }
        try { CellsStep(s); } catch { }
        try { ResumeTripStep(s); } catch { }
        // Example: live data 2.5 s old counts, 3.2 s old does not. Stale data freezes totals
        // rather than adding zeros.
        bool fresh = s.HasLive && (DateTime.UtcNow - s.LiveUtc).TotalSeconds <= FreshFrameSec;
        bool counting = fresh && _proto.Recognized;
        if (counting)
        {
            Trip.VoltScale = s.ScaledVolts ? s.ScaleCells : 0;
            Trip.Seconds++;
            double speed = Math.Abs(s.SpeedKmh);
            if (speed > QuietBelowKmh)
            {
                Trip.MovingSeconds++;
                _lastMovingUtc = DateTime.UtcNow;
            }
            if (speed > Trip.MaxSpeedKmh) Trip.MaxSpeedKmh = speed;
            if (s.PwmPercent > Trip.MaxPwmPercent && PwmScale.Plausible(s.PwmPercent)) Trip.MaxPwmPercent = s.PwmPercent;
            if (s.TempC > Trip.MaxTempC) Trip.MaxTempC = s.TempC;
            if (s.BatteryA > Trip.MaxBatteryA) Trip.MaxBatteryA = s.BatteryA;
            if (s.BatteryA < Trip.MinBatteryA) Trip.MinBatteryA = s.BatteryA;
            if (Math.Abs(s.PhaseA) > Trip.MaxPhaseA) Trip.MaxPhaseA = Math.Abs(s.PhaseA);
            if (s.VoltageV > 0 && s.VoltageV < Trip.MinVoltageV) Trip.MinVoltageV = s.VoltageV;
            if (s.VoltageV > Trip.MaxVoltageV) Trip.MaxVoltageV = s.VoltageV;
            Trip.NotePower(s.PowerW);
            // One tick is one second, so 1200 W adds 1200 / 3600 ≈ 0.333 Wh.
            Trip.WattHours += s.PowerW / 3600.0;
            SignAccumulate(s);
        }
        try { if (fresh && _proto.Recognized) HistoryStep(s); } catch { }
        try { CurrentSignStep(s); } catch { }
        if (counting)
        {
            try
            {
                // The resting voltage estimate is fed only on counted ticks and written back into
                // the state, where the start-percent check below uses it.
                _resting.Add(s.VoltageV, s.BatteryA, DateTime.UtcNow);
                s.RestingVolts = _resting.Value;
            }
            catch { }
        }
        if (counting)
        {
            // The start percent is taken once, from the first known positive battery value seen at
            // rest or below 2 km/h, so a reading under load does not set it.
            if (Trip.StartPercent <= 0 && s.BatteryKnown && s.BatteryPercent > 0
                && (s.RestingVolts > 0 || Math.Abs(s.SpeedKmh) < 2))
                Trip.StartPercent = s.BatteryPercent;
            try { Range.Update(Trip.Meters(s.TripMeters) / 1000.0, Trip.WattHours, s.BatteryPercent, Trip.StartPercent); } catch { }
            try { NoteRange(s); } catch { }
        }
        try { TripStep(s); } catch { }
        if (!LinkLost && fresh && _proto.Recognized)
        {
            try
            {
                WheelAlertFire? fire = Alerts.Tick(s, Trip.MaxVoltageV);
                NoteImplausiblePwm();
                if (fire is not null)
                {
                    // Speed alerts use the normal voice, all other kinds the urgent one. The pulse
                    // learns whether an alert fired on this tick.
                    if (fire.Kind == WheelAlertKind.Speed) Speak?.Invoke(fire.Phrase);
                    else SayUrgent(fire.Phrase);
                    if (_log.IsRecording) _log.Mark("оповещение: " + fire.Phrase);
                    Alerted?.Invoke(fire);
                }
                string? pulse = Pulse.Tick(s, Trip, Trip.Meters(s.TripMeters) / 1000.0, fire is not null);
                if (!string.IsNullOrEmpty(pulse))
                {
                    Speak?.Invoke(pulse);
                    if (_log.IsRecording) _log.Mark("пульс: " + pulse);
                }
            }
            catch { }
        }
        if (LogLevel != WheelLogLevel.Brief && _log.IsRecording)
        {
            try
            {
                if (Interlocked.Exchange(ref _logGatesResetPending, 0) == 1) { _gpsGate.Reset(); _liveGate.Reset(); }
                // A GPS fix counts as fresh when it is at most 5000 ms old. The gate decides
                // whether to write it and whether to mark a gap.
                bool gpsFresh = _gps.TryGetLatest(out double lat, out double lon, out double? alt, out long ageMs) && ageMs <= 5000;
                GpsLogGate.Decision gpsDecision = _gpsGate.Tick(Environment.TickCount64, gpsFresh, gpsFresh ? alt : null);
                if (gpsDecision.Write) _log.Gps(lat, lon, _gps.LatestSpeedKmh, alt);
                if (gpsDecision.Mark != null) _log.Mark(gpsDecision.Mark);
                if (_motionOn && Motion is { } motion)
                {
                    IReadOnlyList<ImuSecond> seconds = motion.Drain();
                    if (_link.IsConnected)
                        foreach (ImuSecond sec in seconds) _log.Imu(sec);
                }
                // With no live data the age is long.MaxValue, so the live gate sees the data as
                // stale. Decoded lines are written only when the protocol is recognized.
                long liveAgeMs = s.HasLive ? (long)(DateTime.UtcNow - s.LiveUtc).TotalMilliseconds : long.MaxValue;
                LiveLogGate.Decision liveDecision = _liveGate.Tick(Environment.TickCount64, s.HasLive, liveAgeMs);
                if (liveDecision.Mark != null) _log.Mark(liveDecision.Mark);
                if (liveDecision.Write && _proto.Recognized) _log.Decoded(DecodedLogLine());
                _log.Flush();
            }
            catch { }
        }
        MaybePingOnConnect();
        CheckLinkLost();
        SyncGps();
        NoteGarage();
        Tick?.Invoke();
    }

    public GarageBook Garage { get; }

    /// <summary>
    /// After the delay it speaks a health card for this wheel at most once per day. It gives up if
    /// another wheel is connected, if riding at 5 km/h or more, or if the wheel is unknown or sold.
    /// The current log file is excluded from the rides it reads. The counter is raised in finally,
    /// so every finished check is counted.
    /// </summary>
    private async Task SayGarageAlarmAsync(string address)
    {
        try
        {
            try
            {
                await Task.Delay(GarageVoiceDelayMs);
                if (!IsConnected || !string.Equals(ConnectedAddress, address, StringComparison.OrdinalIgnoreCase)) return;
                if (State.HasLive && Math.Abs(State.SpeedKmh) >= 5) return;
                DateTime now = DateTime.UtcNow;
                if (Garage.TireSaidToday(address, now)) return;
                GarageWheel? wheel = Garage.Find(address);
                if (wheel == null || wheel.IsSold) return;
                string? cur = Log.CurrentFile;
                string[] files = Log.Files().Where(f => !string.Equals(f, cur, StringComparison.Ordinal)).ToArray();
                HealthCard? card = GarageHealth.PickVoice(GarageHealth.All(wheel, RideLibrary.LoadReady(files), Garage.All(), now));
                if (card == null) return;
                try { RidesChanged?.Invoke(); } catch { }
                if (!IsConnected || !string.Equals(ConnectedAddress, address, StringComparison.OrdinalIgnoreCase)) return;
                // The mark is written before speaking. If it cannot be taken, nothing is said, and
                // a failed write is only logged.
                if (!Garage.TryMarkTireSaid(address, now)) return;
                if (Garage.SaveProblem != null)
                    AppLog.Warn("WHEEL", "гараж: отметка «голос о здоровье сказан» не записана в память телефона", null);
                KnownWheel? known = Store.Find(address);
                AppLog.Info("WHEEL", "гараж: голос — " + GarageHealth.VoiceLog(card.Kind, card.Level), null);
                try
                {
                    SpeakAs?.Invoke(GarageHealth.Voice(card.Kind, TireRule.VoiceTitle(wheel, GarageText.KnownTitle(known?.Nick, known?.Title))),
                        GarageHealth.VoiceLog(card.Kind, card.Level));
                }
                catch { }
            }
            catch (Exception ex)
            {
                AppLog.Warn("WHEEL", "гараж: проверка здоровья колеса при подключении: " + ex.GetType().Name, null);
            }
        }
        finally { Interlocked.Increment(ref _garageAlarmChecks); }
    }

    public SkillBook Skill { get; }
    public Func<bool>? SkillVoiceOn { get; set; }
    public int SkillVoiceChecks => Volatile.Read(ref _skillVoiceChecks);

    /// <summary>
    /// Same gating as the garage voice. It computes the skill state from finished rides and lets
    /// SkillBook decide whether a new level is announced, with the voice setting defaulting to on.
    /// </summary>
    private async Task SaySkillLevelAsync(string address)
    {
        try
        {
            try
            {
                await Task.Delay(SkillVoiceDelayMs);
                if (!IsConnected || !string.Equals(ConnectedAddress, address, StringComparison.OrdinalIgnoreCase)) return;
                if (State.HasLive && Math.Abs(State.SpeedKmh) >= 5) return;
                string? cur = Log.CurrentFile;
                string[] files = Log.Files().Where(f => !string.Equals(f, cur, StringComparison.Ordinal)).ToArray();
                SkillState state = SkillSync.States(RideLibrary.LoadReady(files), DateTime.UtcNow).Item1;
                bool voiceOn = true;
                try { voiceOn = SkillVoiceOn?.Invoke() ?? true; } catch { }
                string? said = Skill.TakeLevelVoice(state, voiceOn);
                if (Skill.SaveProblem != null)
                    AppLog.Warn("WHEEL", "навык: отметка «уровень объявлен» не записана в память телефона", null);
                if (said == null) return;
                AppLog.Info("WHEEL", "навык: голос — новый уровень", null);
                try { SpeakAs?.Invoke(said, "навык: новый уровень"); } catch { }
            }
            catch (Exception ex)
            {
                AppLog.Warn("WHEEL", "навык: проверка уровня при подключении: " + ex.GetType().Name, null);
            }
        }
        finally { Interlocked.Increment(ref _skillVoiceChecks); }
    }

    public int GarageAlarmChecks => Volatile.Read(ref _garageAlarmChecks);

    public event Action? RidesChanged;

    /// <summary>
    /// Writes the wheel's maker, model, firmware and family to the garage when the combined key
    /// changes. The model falls back to the identity model only when the garage has no model yet.
    /// </summary>
    private void NoteGarage()
    {
        try
        {
            if (!IsConnected) return;
            string address = ConnectedAddress ?? "";
            if (address.Length == 0) return;
            SvState s = State;
            string model = s.ModelName ?? "";
            if (model.Length == 0 && string.IsNullOrEmpty(Garage.Find(address)?.Model))
                model = Identity.Model ?? "";
            string firmware = s.FirmwareText ?? "";
            string maker = Identity.Manufacturer ?? "";
            string family = WheelFamily.Of(_proto.Kind, _proto.Current is SvAdapter sv && sv.SureSv);
            string key = address + "|" + maker + "|" + model + "|" + firmware + "|" + family;
            if (key == _garageNoted) return;
            _garageNoted = key;
            if (Garage.NoteIdentity(address, maker, model, firmware, DateTime.UtcNow))
            {
                string? problem = Garage.SaveProblem;
                AppLog.Info("WHEEL", problem != null ? "гараж: " + problem : "гараж: модель и прошивка обновлены", null);
            }
            if (Garage.NoteFamily(address, family))
            {
                string? problem = Garage.SaveProblem;
                AppLog.Info("WHEEL", problem != null ? "гараж: " + problem : "гараж: семейство колеса — " + family, null);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("WHEEL", "гараж: модель не записалась: " + ex.GetType().Name, null);
        }
    }

    /// <summary>
    /// Asks for a restart only after a loss at 10 km/h or more without a fading signal. A faded
    /// signal points to the wheel moving away rather than hanging.
    /// </summary>
    public static bool StuckAsk(double speedAtLossKmh, bool signalFaded)
        => speedAtLossKmh >= StuckMinKmh && !signalFaded;

    public static string StuckPhrase => L.T("voice.wsess.stuck");
    public double SpeedAtLoss => _speedAtLoss;
    public bool StuckWarned => _stuckWarned;

    /// <summary>
    /// Keeps the speed and the 30 s fade state at the moment of loss for CheckStuckWheel, and
    /// writes both to the journal and the sniff log.
    /// </summary>
    private void NoteLossDetails()
    {
        double speed = 0;
        try { speed = Math.Abs(State.SpeedKmh); } catch { }
        _speedAtLoss = speed;
        _stuckWarned = false;
        try { _fadedAtLoss = Signal.Faded(DateTime.UtcNow, 30); } catch { _fadedAtLoss = false; }
        string line = $"обрыв на скорости {speed:F0} км/ч; " + Signal.Describe(DateTime.UtcNow, 30);
        ConnectLog.Note(line);
        try { _log.Note(line); } catch { }
    }

    /// <summary>
    /// Acts once per loss, while the watch is active and the wheel has not been seen since. The
    /// loss must have happened at 3 km/h or more, and 20 s must have passed. Example: a loss at 25
    /// km/h with no fade gives the urgent restart request. A loss at 6 km/h, or after a fade, only
    /// gives a journal line.
    /// </summary>
    private void CheckStuckWheel()
    {
        if (_stuckWarned || !Rewatch.Active || Rewatch.SeenSinceLoss) return;
        if (_speedAtLoss < 3) return;
        if ((DateTime.UtcNow - _lostAtUtc).TotalSeconds < StuckWarnSec) return;
        _stuckWarned = true;
        if (!StuckAsk(_speedAtLoss, _fadedAtLoss))
        {
            ConnectLog.Note($"колесо молчит в эфире {StuckWarnSec} с после обрыва на {_speedAtLoss:F0} км/ч — перезагрузить не прошу ("
                + (_fadedAtLoss ? "сигнал до обрыва угасал" : "медленнее " + StuckMinKmh.ToString("F0") + " км/ч")
                + ": похоже, колесо выключили)");
            return;
        }
        ConnectLog.Note($"колесо молчит в эфире {StuckWarnSec} с после обрыва на ходу ({_speedAtLoss:F0} км/ч) — прошу перезагрузить колесо");
        try { _log.Mark("колесо молчит после обрыва на ходу — просим перезагрузить"); } catch { }
        try { SayUrgent(StuckPhrase); } catch { }
    }

    /// <summary>
    /// With the link down: detects a connection that closed after frames, re-arms the watch if a
    /// return gave no data, checks for a stuck wheel, then follows the watch's Listen, Sleep or
    /// Connect decision. With the link up: marks the link lost after 4 s of silence outside the
    /// probe window, then releases the silent link so the down branch takes over on later ticks.
    /// </summary>
    private void CheckLinkLost()
    {
        if (!_link.IsConnected)
        {
            DateTime now = DateTime.UtcNow;
            bool lostNow;
            lock (_gate)
            {
                // Not while a connect or the watch is running, and not before any frame, so user
                // stops and failed attempts are not reported as losses.
                lostNow = !_linkLost && _lastFrameUtc != DateTime.MinValue && !Rewatch.Active && !_busy;
                if (lostNow)
                {
                    _linkLost = true;
                    Rewatch.OnLost(_lastAddress, now, false);
                    _lostAtUtc = now;
                    Outage.Start(_lostAtUtc);
                }
            }
            if (lostNow)
            {
                SaveTripAtLoss();
                _log.Note("связь потеряна: соединение закрыто");
                ConnectLog.Note("связь потеряна: соединение закрыто");
                SayLinkLost();
                LinkLostChanged?.Invoke(true);
                NoteLossDetails();
            }
            bool rearm;
            lock (_gate)
            {
                // ReconnectWatch decides from link, loss, watch and busy state whether a finished
                // return left nothing behind. Each re-arm counts as a failure for backoff.
                rearm = ReconnectWatch.NeedsRearm(_link.IsConnected, _linkLost, Rewatch.Active, _busy, _lastAddress);
                if (rearm) Rewatch.Rearm(_lastAddress, now);
            }
            if (rearm)
            {
                ConnectLog.Note("возвращение не дало данных — снова жду колесо в эфире");
                Backoff.NoteFail();
                RearmCount++;
                NoteRewatchPause();
            }
            CheckStuckWheel();
            switch (Rewatch.Decide(DateTime.UtcNow, _busy || _rewatchConnecting))
            {
                case ReconnectAction.Listen:
                {
                    string target;
                    lock (_gate) target = Rewatch.Target;
                    if (string.IsNullOrEmpty(target)) break;
                    bool on = true;
                    try { on = _link.IsAdapterOn(); } catch { }
                    if (!on)
                    {
                        if (_rewatchScan) { _rewatchScan = false; try { _link.StopScan(); } catch { } }
                        if (!_btOffNoted)
                        {
                            _btOffNoted = true;
                            ConnectLog.Note("дозор: Bluetooth в телефоне выключен — жду, когда включат");
                        }
                        break;
                    }
                    if (_btOffNoted)
                    {
                        _btOffNoted = false;
                        ConnectLog.Note("дозор: Bluetooth включён — снова слушаю эфир");
                    }
                    if (_link.IsScanning) break;
                    // While scanning is judged broken, a new watch scan waits BrokenRetrySec after
                    // the previous watch scan start.
                    if (_scanFail.IsBroken(DateTime.UtcNow) && (DateTime.UtcNow - _rewatchScanStartUtc).TotalSeconds < ScanFailWatch.BrokenRetrySec) break;
                    bool started;
                    string gateWhy;
                    lock (ScanGate)
                        started = ScanGate.TryStart(DateTime.UtcNow, out gateWhy);
                    if (started)
                    {
                        _rewatchScan = true;
                        _rewatchScanStartUtc = DateTime.UtcNow;
                        ConnectLog.Note("дозор: слушаю эфир, фильтр по адресу " + WheelStoreNames.Short(target)
                            + ", экран " + (_link.ScreenOn ? "включён" : "выключен")
                            + ", обрыв " + (int)(DateTime.UtcNow - _lostAtUtc).TotalSeconds + " с");
                        try { _link.StartScanFor(target); } catch { }
                    }
                    else if ((DateTime.UtcNow - _gateNotedUtc).TotalSeconds >= 10)
                    {
                        _gateNotedUtc = DateTime.UtcNow;
                        ConnectLog.Note("дозор: " + gateWhy);
                    }
                    break;
                }
                case ReconnectAction.Sleep:
                    if (_rewatchScan && _link.IsScanning)
                    {
                        _rewatchScan = false;
                        ConnectLog.Note("дозор: сплю");
                        try { _link.StopScan(); } catch { }
                    }
                    break;
                case ReconnectAction.Connect:
                    TryRewatchConnect();
                    break;
            }
            return;
        }

        DateTime lastFrame; bool wasLost;
        lock (_gate) { lastFrame = _lastFrameUtc; wasLost = _linkLost; }
        if (lastFrame == DateTime.MinValue) return;
        double silentSec = (DateTime.UtcNow - lastFrame).TotalSeconds;
        // Silence during the probe window is not a loss yet. The check repeats on each tick until
        // the window closes or frames arrive.
        if (!wasLost && silentSec >= LinkLostAfterSec && ProbeQuietNow(DateTime.UtcNow)) return;
        if (!wasLost && silentSec >= LinkLostAfterSec)
        {
            lock (_gate) _linkLost = true;
            string stats = "";
            try { stats = _proto.Current == null ? "" : "; " + _proto.Current.Stats(); } catch { }
            _log.Note($"связь потеряна: тишина {silentSec:F0} с (уведомлений BLE нет){stats}");
            ConnectLog.Note($"связь потеряна: кадров нет {silentSec:F0} с (уведомлений BLE нет)");
            bool noFrames;
            lock (_gate) noFrames = _framesThisConnect == 0;
            // No frame at all and no protocol points to a wheel that connects but never sends,
            // which becomes the visible problem. Frames without a protocol give the unknown-data
            // note instead.
            if (noFrames && _proto.Current == null)
            {
                LastConnectProblem = SilentWheelText;
                ConnectLog.Note("колесо подключилось, но не прислало ни одного кадра — разбор по отпечатку GATT выше; человеку: " + SilentWheelShort);
            }
            else if (_proto.Current == null)
            {
                long seq;
                lock (_gate) seq = _connectSeq;
                NoteUnknownData("обрыв", seq);
            }
            SayLinkLost();
            LinkLostChanged?.Invoke(true);
            Rewatch.OnLost(_link.ConnectedAddress, DateTime.UtcNow, false);
            _lostAtUtc = DateTime.UtcNow;
            Outage.Start(_lostAtUtc);
            SaveTripAtLoss();
            NoteLossDetails();
        }
        // A connect in progress owns the link, so the silent link is not released under it.
        if (_busy) return;
        bool lost;
        lock (_gate) lost = _linkLost;
        // In the tick that detects the loss the silence already exceeds the threshold, so the link
        // is released in the same pass. SilenceReleases counts these releases.
        if (lost && silentSec >= LinkLostAfterSec)
        {
            ConnectLog.Note("отпускаю замолчавшую связь — вернусь, когда колесо появится в эфире");
            try { _link.Activity.Set(BleStage.Reconnecting, L.T("wses.reconnect.wait"), null); } catch { }
            try { _link.Disconnect(); } catch { }
            SilenceReleases++;
        }
    }

    public int SilenceReleases { get; private set; }
    public int RearmCount { get; private set; }

    /// <summary>
    /// Runs for every scan result. It records sightings of the target for the outage, resets the
    /// near counters at each new loss, and uses RSSI 0 only inside the near window and under both
    /// caps. It then lets the watch judge the sighting. Too-weak sightings are noted at most once a
    /// minute, others at most every 5 s.
    /// </summary>
    private void OnFoundForRewatch(object? sender, BleDeviceInfo d)
    {
        bool near = DateTime.UtcNow < _nearUntilUtc;
        try
        {
            if (string.Equals(d.Address, Rewatch.Target, StringComparison.OrdinalIgnoreCase))
                Outage.Seen(DateTime.UtcNow, d.Rssi);
        }
        catch { }
        DateTime lostUtc = Rewatch.LostUtc;
        if (lostUtc != _nearLossUtc) { _nearLossUtc = lostUtc; _nearTries = 0; }
        if (_nearTries >= ReconnectWatch.NearMaxTries || _nearWinTries >= ReconnectWatch.NearPerWindow) near = false;
        // Marks a sighting below the minimum RSSI after the eager period. A connect attempt made
        // through the near window on such a sighting counts against the near limits.
        bool weakLong = d.Rssi < 0 && d.Rssi < ReconnectWatch.MinRssiDbm && (DateTime.UtcNow - lostUtc).TotalSeconds >= ReconnectWatch.EagerSec;
        if (!Rewatch.OnSeen(d.Address, near ? 0 : d.Rssi, DateTime.UtcNow))
        {
            if (Rewatch.LastSeenTooWeak && (DateTime.UtcNow - _seenNotedUtc).TotalSeconds >= 60)
            {
                _seenNotedUtc = DateTime.UtcNow;
                ConnectLog.Note("дозор: вижу колесо, RSSI " + d.Rssi + " — слабее " + ReconnectWatch.MinRssiDbm + " дБм, не подключаюсь: жду, пока будет ближе");
            }
            return;
        }
        if ((DateTime.UtcNow - _seenNotedUtc).TotalSeconds >= 5)
        {
            _seenNotedUtc = DateTime.UtcNow;
            ConnectLog.Note("дозор: вижу колесо, RSSI " + d.Rssi);
        }
        _seenNearWeak = near && weakLong;
        if (Rewatch.Decide(DateTime.UtcNow, _busy || _rewatchConnecting) == ReconnectAction.Connect)
            TryRewatchConnect();
    }

    /// <summary>
    /// Starts at most one background reconnect. A fresh wait does a new connect with the wish name;
    /// after a loss it resumes the session. A poke tries without a sighting and skips the AppLog
    /// expectation. A failure for a wheel still wanted feeds backoff and the watch pause, or
    /// PokeFailed for a poke.
    /// </summary>
    private void TryRewatchConnect(bool poke = false, string pokeWhy = "")
    {
        if (Interlocked.CompareExchange(ref _rewatchConnectingFlag, 1, 0) != 0) return;
        if (_busy)
        {
            Interlocked.Exchange(ref _rewatchConnectingFlag, 0);
            return;
        }
        _rewatchConnecting = true;
        if (_rewatchScan) { _rewatchScan = false; try { _link.StopScan(); } catch { } }
        string addr; int stopGen;
        lock (_gate) { addr = Rewatch.Target; stopGen = _userStopGen; }
        if (string.IsNullOrEmpty(addr))
        {
            _rewatchConnecting = false;
            Interlocked.Exchange(ref _rewatchConnectingFlag, 0);
            return;
        }
        double lostSec = (DateTime.UtcNow - _lostAtUtc).TotalSeconds;
        bool fresh; string wishName;
        lock (_gate) { fresh = _waitFresh; wishName = Wish.Name; }
        if (!poke && _seenNearWeak) { _nearTries++; _nearWinTries++; }
        // Starts a new outage record when none is active or it belongs to an earlier loss, so
        // attempts are counted against the right loss.
        if (!Outage.Active || Outage.LostUtc != _lostAtUtc) Outage.Start(_lostAtUtc);
        Outage.Attempt();
        if (poke)
        {
            lock (_gate) Rewatch.OnPoked(DateTime.UtcNow);
            ConnectLog.Note(pokeWhy + " — пробую подключиться сразу, не дожидаясь колеса в эфире (" + (fresh ? "ждал " : "обрыв ") + (int)lostSec + " с)");
        }
        else
        {
            ConnectLog.Note((fresh ? $"колесо в эфире — подключаюсь (ждал {lostSec:F0} с)" : $"колесо снова в эфире — подключаюсь (обрыв {lostSec:F0} с)") + Outage.RssiText);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // The stop generation captured above aborts the connect if Disconnect ran in
                // between.
                bool ok = await ConnectCoreAsync(addr, fresh && wishName.Length > 0 ? wishName : null, !fresh, stopGen, !poke);
                if (ok && fresh)
                {
                    try { Speak?.Invoke(L.T("voice.wsess.connected")); } catch { }
                    return;
                }
                if (ok)
                {
                    if (_log.IsRecording) _log.Note($"связь вернулась, обрыв длился {lostSec:F0} с");
                    ConnectLog.Note($"связь вернулась через {lostSec:F0} с: " + Outage.Summary(DateTime.UtcNow));
                    return;
                }
                if (_cancelConnect) return;
                if (!string.IsNullOrEmpty(Wish.Address) && !string.Equals(Wish.Address, addr, StringComparison.OrdinalIgnoreCase)) return;
                if (poke) { PokeFailed(); return; }
                Outage.Fail();
                Backoff.NoteFail();
                Rewatch.OnConnectFailed(DateTime.UtcNow);
                NoteRewatchPause();
            }
            catch
            {
                if (_cancelConnect) return;
                if (!string.IsNullOrEmpty(Wish.Address) && !string.Equals(Wish.Address, addr, StringComparison.OrdinalIgnoreCase)) return;
                if (poke) { PokeFailed(); return; }
                Backoff.NoteFail();
                Rewatch.OnConnectFailed(DateTime.UtcNow);
                NoteRewatchPause();
            }
            finally
            {
                _rewatchConnecting = false;
                Interlocked.Exchange(ref _rewatchConnectingFlag, 0);
            }
        });
    }

    /// <summary>
    /// Writes a journal note only when the watch pause has grown beyond the normal retry pause
    /// after failures, and shows it in minutes.
    /// </summary>
    private void NoteRewatchPause()
    {
        try
        {
            int pause = Rewatch.RetryPauseSec;
            if (pause > ReconnectWatch.RetryAfterFailSec)
                ConnectLog.Note("дозор: пустых возвращений подряд " + Rewatch.EmptyReturns + " — пауза " + (pause / 60) + " мин (включите экран или тумблер — попробую сразу)");
        }
        catch { }
    }

    /// <summary>
    /// Reacts only to the screen switching from off to on. It clears watch pauses built by empty
    /// returns, then pokes a reconnect.
    /// </summary>
    private void ScreenStep()
    {
        bool on;
        try { on = _link.ScreenOn; }
        catch { return; }
        bool turnedOn = on && !_screenWasOn;
        if (turnedOn && Rewatch.EmptyReturns > 0)
        {
            Rewatch.ResetPauses();
            try { ConnectLog.Note("экран включён — паузы дозора сняты"); } catch { }
        }
        _screenWasOn = on;
        if (turnedOn) PokeConnect("экран включили");
    }

    /// <summary>
    /// Counted only while the watch is active. After ReconnectWatch.PokeMaxFails failures in one
    /// loss, the note says pokes stop until the wheel is heard again.
    /// </summary>
    private void PokeFailed()
    {
        int fails;
        lock (_gate)
        {
            if (!Rewatch.Active) return;
            Rewatch.OnPokeFailed();
            fails = Rewatch.PokeFails;
        }
        ConnectLog.Note(fails >= ReconnectWatch.PokeMaxFails
            ? "сразу не вышло (" + fails + " раза за обрыв) — больше «по экрану» не пробую, подключу, когда колесо появится в эфире"
            : "сразу не вышло — слушаю эфир дальше");
    }

    /// <summary>
    /// Needs Bluetooth on. It always opens a fresh near window, then tries an immediate reconnect
    /// only if not connected and the watch says a poke is due.
    /// </summary>
    private void PokeConnect(string why)
    {
        try
        {
            DateTime now = DateTime.UtcNow;
            bool on;
            try { on = _link.IsAdapterOn(); } catch { on = false; }
            if (!on) return;
            _nearUntilUtc = now.AddSeconds(ReconnectWatch.NearWindowSec);
            _nearWinTries = 0;
            bool due;
            lock (_gate)
                due = !_link.IsConnected && Rewatch.PokeDue(now, _busy || _rewatchConnecting);
            if (!due) return;
            TryRewatchConnect(true, why);
        }
        catch { }
    }

    /// <summary>
    /// Adds the backoff description after any failures. An exception gives an empty string.
    /// </summary>
    public string LinkDiagnostics
    {
        get
        {
            try
            {
                string text = _link.LinkDiagnostics;
                if (Backoff.Fails > 0) text = text + "  ·  " + Backoff.Describe();
                return text;
            }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Read and reset happen in one lock, so no frame is counted twice or lost between two callers.
    /// </summary>
    public long TakeFramesSinceTick()
    {
        lock (_gate)
        {
            long n = _framesSinceTick;
            _framesSinceTick = 0;
            return n;
        }
    }

    public string NotificationLine() => Shade().Text;

    /// <summary>
    /// Delays before the skill and garage voice checks after a connect. They are static and
    /// settable.
    /// </summary>
    public static int SkillVoiceDelayMs { get; set; } = 6000;
    public static int GarageVoiceDelayMs { get; set; } = 8000;

    /// <summary>
    /// Gives the preset feature access to this session through its public members.
    /// </summary>
    private sealed class PresetHostImpl : IPresetRideHost
    {
        private readonly WheelSession _s;

        public PresetHostImpl(WheelSession s) { _s = s; }

        /// <summary>
        /// Which wheel the preset buttons act on: the connected wheel first, then the wish wheel,
        /// then the first wheel in ConnectView's order. Any exception gives null.
        /// </summary>
        public string? ButtonsWheel
        {
            get
            {
                try
                {
                    if (_s.IsConnected && !string.IsNullOrEmpty(_s.ConnectedAddress)) return _s.ConnectedAddress;
                    if (!string.IsNullOrEmpty(_s.Wish.Address)) return _s.Wish.Address;
                    return ConnectView.Order(_s.Store.All()).FirstOrDefault()?.Address;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Uses the stored title, then the connected or wish name, then the short address. The
        /// identity model is appended only while that same wheel is connected and the title does
        /// not already contain it, for example "Title · Model".
        /// </summary>
        public string? ButtonsWheelTitle
        {
            get
            {
                string? wheel = ButtonsWheel;
                if (wheel == null) return null;
                string title;
                try
                {
                    title = _s.Store.Find(wheel)?.Title
                        ?? (_s.IsConnected ? _s.ConnectedName : _s.Wish.Name)
                        ?? WheelStoreNames.Short(wheel);
                }
                catch { title = WheelStoreNames.Short(wheel); }
                string model = "";
                try
                {
                    if (_s.IsConnected && PresetWheelKey.Same(_s.ConnectedAddress, wheel))
                        model = _s.Identity.Model ?? "";
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(model) && !title.Contains(model))
                    return title + " · " + model.Trim();
                return title;
            }
        }

        /// <summary>
        /// A wheel counts as live only when connected, not connecting, not lost, with a recognized
        /// adapter and live data. Otherwise the result is null.
        /// </summary>
        public string? LiveWheel
        {
            get
            {
                if (!_s.IsConnected || _s.Connecting || _s.LinkLost || _s.Adapter == null
                    || !_s.State.HasLive || string.IsNullOrEmpty(_s.ConnectedAddress)) return null;
                return _s.ConnectedAddress;
            }
        }

        public IWheelAdapter? Adapter => _s.Adapter;

        public double SpeedKmh => _s.State.SpeedKmh;

        public bool CanWrite(out string why)
            => WheelParams.CanWrite(_s.IsConnected, _s.LinkLost, _s.State, out why);

        public Task<WheelWriteResult> WriteAsync(WheelParam p, int value) => _s.WriteParamAsync(p, value);

        public void Log(string line)
        {
            try { _s.ConnectLog.Note(line); } catch { }
        }
    }
}
