/*
 * Runs an interactive calibration session that matches GPS speed against wheel-reported speed in
 * 10 km/h bands, up to a chosen target speed, and saves the result per wheel and phone model.
 * Sensor callbacks push GPS fixes into the calibrator and gauge. A 50 ms dispatcher timer polls
 * the wheel feed, advances the calibrator, detects new pairs and resets, auto-saves when every
 * needed band is done, drives voice prompts and refreshes the UI. Appearing and disappearing start
 * and stop that loop. Pairs are borrowed from the background auto-calibration at session start and
 * handed back on every pause, so leaving never discards collected data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

public sealed class DragCalibPage : ContentPage, IDragSensorSink, IBackGuard
{
    private readonly ApiClient _api;
    private readonly WheelSession _wheel;
    private readonly IDragSensors _sensors;
    private readonly DragStore _store;
    private readonly DragWheelFeed _feed;
    /// <summary>
    /// Not readonly: a fresh calibrator replaces it when a different wheel connects mid-session.
    /// </summary>
    private DragCalibrator _cal;

    private readonly VerticalStackLayout _body = new() { Spacing = 12, Padding = new Thickness(16, 6, 16, 24) };
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Lifecycle flags: _leaving and _saved block any restart, _asking marks an open dialog so
    /// saving and voice wait, and _alerted limits the sensor-failure alert to once per page
    /// instance.
    /// </summary>
    private bool _sensing, _leaving, _saved, _asking, _alerted, _visible;
    /// <summary>
    /// When true, the next Render rebuilds the band cards; otherwise only the cheap text labels are
    /// refreshed.
    /// </summary>
    private bool _dirty = true;
    private double _lastUi;
    /// <summary>
    /// Negative infinity lets the first retry check in Tick pass immediately if sensors are not
    /// running yet.
    /// </summary>
    private double _lastTry = double.NegativeInfinity;
    /// <summary>
    /// Minus one means nothing seen yet, so the first comparison in Tick refreshes the counters
    /// without counting a new pair or announcing a reset.
    /// </summary>
    private int _seenPairs = -1, _seenResets = -1;
    private DragGps? _lastGps;

    /// <summary>
    /// An empty key means no wheel is bound to this session; most pair import, hand-back and saving
    /// paths skip in that case.
    /// </summary>
    private string _wheelKey = "", _wheelTitle = "";
    private string _notice = "";
    private string _why = "";

    private Label? _head, _live, _status, _summary, _noticeLabel;
    private VerticalStackLayout? _bands, _next;

    private readonly DragVoiceTicker _say = new() { StableSec = 1 };
    /// <summary>
    /// Start speeds of bands already announced as done, so each completion is spoken once.
    /// </summary>
    private readonly HashSet<int> _doneSaid = new();
    /// <summary>
    /// Time of the latest new pair; used by the background idle timeout and the "fresh pair" voice
    /// status.
    /// </summary>
    private double _lastPairT = double.NegativeInfinity;
    private bool _bg;
    private readonly DragCalibGauge _gauge = new();
    private DragCalibDial? _dial;
    private Label? _gSpeed, _gFrom, _gTo, _gHint;
    private double _lastGauge = double.NegativeInfinity;
    private int _imported;
    private Window? _window;
    /// <summary>
    /// Seconds in the background without a new pair before the session pauses itself.
    /// </summary>
    public const double BgIdleSec = 300;
    /// <summary>
    /// NaN when the clock read failed on going to background, which disables the idle timeout.
    /// </summary>
    private double _bgSince = double.NaN;
    private readonly DragThresholds _th;

    public DragCalibPage(ApiClient api, WheelSession wheel, IDragSensors sensors, DragStore store,
                         DragThresholds? th = null)
    {
        _api = api;
        _wheel = wheel;
        _sensors = sensors;
        _store = store;
        _th = th ?? DragThresholds.Default;
        _feed = new DragWheelFeed(wheel);
        // Starts from the target last used on this device.
        _cal = new DragCalibrator(store.LastCalibTarget);

        // If a live wheel is known, the target is raised to at least the top of its stored
        // calibration: with targets 30, 40, 50 and a stored top of 42 it becomes 50; if none is
        // high enough, the last target is used.
        if (_feed.Live && _feed.Address is { Length: > 0 } addr)
        {
            _wheelKey = addr;
            _wheelTitle = _feed.Title;
            var had = store.Calibration(addr, sensors.PhoneModel);
            if (had != null && had.TopKmh > _cal.TargetKmh)
            {
                _cal.TargetKmh = DragCalibRules.Targets
                    .FirstOrDefault(t => t >= had.TopKmh, DragCalibRules.Targets[^1]);
            }
        }
        // Clamping runs after the raise so the result is always a target the rules currently
        // allow.
        FitTarget();
        ImportRidePairs();
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, L.T("drag.calib.title"),
            PresetHint.Button(this, L.T("drag.calib.title"), DragViews.HintCalib)), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
        // Build needs the calibrator, key and imported notice set up above to draw the first
        // state.
        Build();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Window events track screen-off and background so the session can keep running and later
        // time out.
        HookWindow();
        Resume();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        UnhookWindow();
        // Pause also hands collected pairs back to auto-calibration.
        Pause(_leaving ? "ушли с экрана" : "экран закрыт");
    }
    private void HookWindow()
    {
        // Unhooking first prevents double subscription when the page appears again.
        UnhookWindow();
        _window = Window ?? Application.Current?.Windows.FirstOrDefault();
        if (_window is null) { AppLog.Warn("DRAG", "калибровка: у экрана нет окна — фон не отслеживается"); return; }
        _window.Stopped += OnStopped;
        _window.Resumed += OnResumed;
    }
    private void UnhookWindow()
    {
        if (_window is null) return;
        _window.Stopped -= OnStopped;
        _window.Resumed -= OnResumed;
        _window = null;
    }
    private void OnStopped(object? s, EventArgs e)
    {
        // After leaving or saving there is no running session to track.
        if (_leaving || _saved) return;
        _bg = true;
        // The moment of going to background starts the idle countdown in Tick.
        try { _bgSince = _sensors.NowSec(); } catch { _bgSince = double.NaN; }
        AppLog.Info("DRAG", "калибровка: экран погашен или приложение в фоне — продолжаю" +
                     ", пар " + _cal.PairCount + (WheelServiceAlive() ? "" : " (шторки колеса нет — GPS в фоне может молчать)"));
    }
    private void OnResumed(object? s, EventArgs e)
    {
        // Coming back forces a full redraw because background ticks refresh text at a slower rate
        // and skip the gauge.
        if (_bg) { _bg = false; _dirty = true; AppLog.Info("DRAG", "калибровка: экран снова виден, пар " + _cal.PairCount); }
        Resume();
    }

    private static bool WheelServiceAlive() => false;

    /// <summary>
    /// Allowed targets depend on the stored calibration for this wheel and phone; with no wheel it
    /// passes null.
    /// </summary>
    private IReadOnlyList<int> Allowed() =>
        DragCalibRules.AllowedTargets(_wheelKey.Length > 0 ? _store.Calibration(_wheelKey, _sensors.PhoneModel) : null, _th, DateTime.UtcNow);

    /// <summary>
    /// Keeps the target inside the allowed list: the largest allowed value not above it, else the
    /// lowest allowed. With allowed 30 and 40, a target of 50 becomes 40 and 20 becomes 30. Relies
    /// on Allowed returning at least one target.
    /// </summary>
    private void FitTarget()
    {
        var allowed = Allowed();
        if (!allowed.Contains(_cal.TargetKmh))
            _cal.TargetKmh = allowed.Where(t => t <= _cal.TargetKmh).DefaultIfEmpty(allowed[0]).Max();
    }

    private void Resume()
    {
        // A finished or abandoned session must not restart the timer or sensors.
        if (_leaving || _saved) return;
        _visible = true;
        // Pause drops the timer, so each resume after a pause creates a new 50 ms tick loop.
        if (_timer == null)
        {
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(50);
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }
        TryStart();
    }

    private void TryStart()
    {
        if (_sensing || _leaving || _saved || !_visible) return;
        // Recorded even on failure so Tick retries at most every 3 seconds.
        _lastTry = _sensors.NowSec();
        if (!_sensors.Start(this, true))
        {
            // The sensor failure reason is kept for the status line and gauge hint.
            _why = _sensors.Why;
            if (!_alerted)
            {
                _alerted = true;
                AppLog.Info("DRAG", "калибровка: датчики не запустились");
                _ = this.Host().DisplayAlertAsync(L.T("drag.calib.title"),
                    L.F("drag.calib.gps_off", _sensors.Why), L.T("common.got_it"));
            }
            return;
        }
        _why = "";
        _sensing = true;
        // Screen-on failures are ignored; calibration continues without it.
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        var live = _feed.Live;
        AppLog.Info("DRAG", "калибровка: идёт, цель до " + _cal.TargetKmh + " км/ч" +
                     ", колесо " + (live ? "на связи" : "не на связи") + ", пар " + _cal.PairCount);
    }

    //   Пары от поездок:     фоновая автокалибровка копит их заранее — здесь они берутся в начало сеанса
    //   Отдать назад:        уход с экрана не выкидывает пары — они возвращаются автокалибровке
    private void ImportRidePairs()
    {
        // Only an empty session with a known wheel imports, so pairs are never merged twice; any
        // exception is logged by type name and the session starts without them.
        try
        {
            if (_wheelKey.Length == 0 || _cal.PairCount > 0 || DragAutoCalib.Current is not { } ac) return;
            var now = _sensors.NowSec();
            var utc = DateTime.UtcNow;
            // Only pairs younger than the auto-calibration age limit are accepted; the count
            // decides whether leaving needs confirmation.
            _imported = _cal.ImportPairs(ac.TakePairs(_wheelKey, now, utc), now, utc, DragAutoCalib.PairMaxDays);
            if (_imported > 0)
            {
                _notice = L.N("drag.calib.imported.n", _imported);
                AppLog.Info("DRAG", "калибровка: взято с поездок пар " + _imported);
                // Полоски, закрытые парами с поездок, не озвучивать.
                foreach (var p in _cal.Progress()) if (p.Done) _doneSaid.Add(p.FromKmh);
            }
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "калибровка: пары с поездок: " + ex.GetType().Name); }
    }
    /// <summary>
    /// Returns the session's pairs to auto-calibration; skipped when nothing was collected or
    /// imported, or no wheel is bound.
    /// </summary>
    private void HandBack()
    {
        try
        {
            if (_wheelKey.Length == 0 || DragAutoCalib.Current is not { } ac) return;
            if (_cal.PairCount == 0 && _imported == 0) return;
            var now = _sensors.NowSec();
            var utc = DateTime.UtcNow;
            ac.Adopt(_wheelKey, _wheelTitle, _cal.ExportPairs(now, utc), now, utc);
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "калибровка: пары не отданы: " + ex.GetType().Name); }
    }
    
    /// <summary>
    /// Shared by leaving, saving, disappearing and background timeout; pairs are handed back before
    /// sensors stop.
    /// </summary>
    private void Pause(string why)
    {
        HandBack();
        _visible = false;
        try { _timer?.Stop(); } catch { }
        // Nulling the timer makes Resume create a new one.
        _timer = null;
        if (_sensing)
        {
            try { _sensors.StopFor(this); } catch { }
            AppLog.Info("DRAG", "калибровка: пауза — " + why + ", пар " + _cal.PairCount);
        }
        _sensing = false;
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    /// <summary>
    /// Returning true keeps the page open while the leave dialog decides.
    /// </summary>
    protected override bool OnBackButtonPressed() => InterceptBack() || base.OnBackButtonPressed();

    public bool InterceptBack()
    {
        // While already leaving, further back presses are swallowed.
        if (_leaving) return true;
        // Сохранённая калибровка, пустой сеанс и одни лишь пары с поездок вопроса не требуют.
        if (_saved || _cal.PairsTotal <= _imported) return false;
        // Only a session with its own unsaved pairs beyond the imported ones asks before leaving.
        _ = AskLeaveAsync();
        return true;
    }

    /// <summary>
    /// Used by both the back guard and the leave button. The first dialog button continues to
    /// leaving; the second returns and stays, unless a save happened meanwhile.
    /// </summary>
    private async Task AskLeaveAsync()
    {
        if (_asking || _leaving) return;
        if (!_saved && _cal.PairsTotal > _imported)
        {
            _asking = true;
            bool stay;
            try
            {
                stay = await this.Host().DisplayAlertAsync(L.T("drag.calib.leave_title"),
                L.T("drag.calib.leave_text"),
                L.T("drag.calib.leave_yes"), L.T("drag.calib.leave_no"));
            }
            finally
            {
                // Cleared in finally so a failed dialog does not block auto-save and voice
                // forever.
                _asking = false;
            }
            if (!stay && !_saved) return;
            // A complete session is saved before leaving instead of being dropped.
            if (!_saved && _cal.Done) await FinishAsync();
            if (!_saved) AppLog.Info("DRAG", "калибровка: брошена, пар " + _cal.PairCount);
        }

        await LeaveAsync();
    }

    private async Task LeaveAsync()
    {
        // Set before Pause so the later OnDisappearing and any Resume cannot restart sensors.
        _leaving = true;
        Pause("выход");
        try { await Controls.Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "калибровка: назад: " + ex.GetType().Name); }
    }
    
    /// <summary>
    /// Sensor callback: the last fix feeds the status line and staleness checks, and both the
    /// calibrator and gauge consume it.
    /// </summary>
    public void OnGps(DragGps g)
    {
        _lastGps = g;
        _cal.OnGps(g);
        _gauge.OnGps(g);
    }

    /// <summary>
    /// Acceleration and barometer data are not used by calibration.
    /// </summary>
    public void OnAcc(double t, double? e, double? n, double magnitude) { }

    public void OnBaro(DragBaro b) { }

    private void Tick()
    {
        // Any exception is logged by type name and the next tick runs normally.
        try
        {
            var now = _sensors.NowSec();
            if (!_sensing)
            {
                // Without sensors: retry every 3 seconds, refresh text twice a second, and skip
                // calibration work.
                if (now - _lastTry >= 3) TryStart();
                if (now - _lastUi >= 0.5) { _lastUi = now; Render(now); }
                return;
            }
            // An offline feed yields no address, so wheel binding and wheel samples wait for a
            // connection.
            var addr = _feed.Live ? _feed.Address : "";
            if (addr.Length > 0)
            {
                // First connection during the session binds the wheel, re-clamps the target and
                // imports its ride pairs.
                if (_wheelKey.Length == 0)
                {
                    _wheelKey = addr;
                    _wheelTitle = _feed.Title;
                    FitTarget();
                    // Колесо подключилось уже во время калибровки — взять пары поездок той же машины.
                    ImportRidePairs();
                    _dirty = true;
                    Build();
                }
                else if (addr != _wheelKey)
                {
                    // A different wheel invalidates the session: old pairs go back to
                    // auto-calibration, a new calibrator keeps the target, and counters return to
                    // their unseen state.
                    AppLog.Info("DRAG", "калибровка: подключилось другое колесо — заново, пар было " + _cal.PairCount);
                    HandBack();
                    _cal = new DragCalibrator(_cal.TargetKmh);
                    _wheelKey = addr;
                    _wheelTitle = _feed.Title;
                    _imported = 0;
                    _doneSaid.Clear();
                    ImportRidePairs();
                    FitTarget();
                    _notice = L.T("drag.calib.other_wheel");
                    _seenPairs = -1;
                    _seenResets = -1;
                    _dirty = true;
                    Build();
                    Say(_say.Event(L.T("voice.drag.calib.other_wheel"), now));
                }
            }
            var w = _feed.Poll(now);
            // Wheel samples count only when they come from the bound wheel.
            if (w is { } ww && addr.Length > 0 && addr == _wheelKey)
            {
                _cal.OnWheel(ww);
                _gauge.OnWheel(ww);
            }
            _cal.Process(now);

            // A changed pair total or reset count is the signal to redraw, announce and possibly
            // save.
            if (_cal.PairsTotal != _seenPairs || _cal.Resets != _seenResets)
            {
                // Skipped right after the counters were reset to -1, so a rebind or target change
                // is not taken as a new pair.
                if (_cal.PairsTotal > _seenPairs && _seenPairs >= 0) _lastPairT = now;
                if (_cal.Resets != _seenResets && _seenResets >= 0)
                {
                    AppLog.Info("DRAG", "калибровка: полосы разошлись — их пары сброшены");
                    // Bands that lost their pairs drop out of the announced set, so they are
                    // announced again once redone.
                    _doneSaid.IntersectWith(_cal.Progress().Where(p => p.Done).Select(p => p.FromKmh));
                    Say(_say.Event("Полосы разошлись — собираю их заново", now));
                }
                _seenPairs = _cal.PairsTotal;
                _seenResets = _cal.Resets;
                _dirty = true;
                // Auto-save fires only when the session added pairs of its own; a session of only
                // imported pairs is not saved by itself.
                if (!_saved && !_asking && _cal.Done && _cal.PairsTotal > _imported) { _ = FinishAsync(); }
            }

            // Долго в фоне без новых пар — пауза.
            if (_bg && !_saved && !_asking && !double.IsNaN(_bgSince)
                && now - Math.Max(_lastPairT, _bgSince) >= BgIdleSec)
            {
                Say(_say.Event("Калибровка на паузе: пять минут без новых данных. Откройте экран — продолжу", now));
                Pause("в фоне " + (int)(BgIdleSec / 60) + " мин без новых пар");
                return;
            }

            _gauge.Update(now, _cal.Needed(_cal.Progress()), _cal.KEst);
            Voice(now);

            // The gauge redraws at up to 10 Hz and only when visible; text labels at 4 Hz visible,
            // 1 Hz in background.
            if (!_bg && now - _lastGauge >= 0.1) { _lastGauge = now; RenderGauge(now); }
            if (now - _lastUi >= (_bg ? 1.0 : 0.25)) { _lastUi = now; Render(now); }
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "калибровка: тик: " + ex.GetType().Name); }
    }

    private async Task FinishAsync()
    {
        // Saving needs a bound wheel, and does not start while a dialog is open or after a save.
        if (_saved || _asking || _wheelKey.Length == 0) return;
        var had = _store.Calibration(_wheelKey, _sensors.PhoneModel);
        var res = Result(had);
        // Null means the calibrator has nothing to save yet.
        if (res is null) return;

        // Когда-то колесо измерялось выше, чем теперь дошли. И ехать вверх уже можно.
        var more = had is { } ? DragCalibRules.Targets.FirstOrDefault(t => t >= had.TopKmh, DragCalibRules.Targets[^1]) : 0;
        // An offer to continue appears only when the stored calibration is still fresh, reached
        // higher than this result, and the step covering it is above the current target.
        if (had is { } && had.AgeDays(DateTime.UtcNow) <= _th.MaxCalibAgeDays && had.TopKmh > res.TopKmh && more > _cal.TargetKmh)
        {
            _asking = true;
            bool stay;
            try
            {
                stay = await this.Host().DisplayAlertAsync(L.F("drag.calib.ready_title", res.TopKmh),
                    L.F("drag.calib.ready_text", had.TopKmh, res.TopKmh, res.TopKmh + 3, more),
                    L.F("drag.calib.save_to", res.TopKmh), L.F("drag.calib.go_to", more));
            }
            finally { _asking = false; }
            // State may change while the dialog is open, so it is checked again.
            if (_saved || _leaving) return;
            // The second button raises the target, remembers it and keeps calibrating without
            // saving.
            if (!stay)
            {
                _cal.TargetKmh = more;
                _store.LastCalibTarget = more;
                AppLog.Info("DRAG", "калибровка: дальше, цель до " + more + " км/ч");
                _dirty = true;
                Build();
                return;
            }
            // Ticks during the dialog may have added pairs, so the result is recomputed, keeping
            // the earlier one if that returns null.
            res = Result(had) ?? res;
        }

        // Set before saving so Tick and the leave flow do not start a second save.
        _saved = true;
        _store.SaveCalibration(res);
        _sensors.Beep();
        Say(_say.Event(DragVoiceText.CalibSaved(res.TopKmh)
                       + (NextTarget() is { } na ? L.F("voice.drag.calib.next", na) : ""), _sensors.NowSec()));
        AppLog.Info("DRAG", "калибровка: готово, до " + res.TopKmh + " км/ч, " +
                     string.Join("; ", res.Bands.Select(b => b.FromKmh + "–" + b.ToKmh + ": ×" + DragText.Num(b.K, 4)
                                                             + " (" + b.Seconds + " с, " + b.Segments + " зах., ±" + DragText.Num(b.SpreadPct, 1) + " %)"))
                     + ", задержка GPS " + (res.LagKnown ? DragText.Num(res.LagSec, 2) + " с" : "не известна")
                     + ", не взято: " + _cal.TopRejects());
        // Stopping sensors after saving also hands pairs back; the page stays open showing the
        // summary.
        Pause("готово");
        _dirty = true;
        Render(_sensors.NowSec());
    }

    /// <summary>
    /// The calibrator's result is merged with the stored calibration and the exported pairs; null
    /// when the calibrator has no result.
    /// </summary>
    private DragCalibration? Result(DragCalibration? had)
    {
        var res = _cal.Result(_wheelKey, _wheelTitle, _sensors.PhoneModel, DateTime.UtcNow, true);
        return res is null
            ? null
            : DragAutoCalibRules.Finish(res, had, _cal.ExportPairs(_sensors.NowSec(), DateTime.UtcNow));
    }

    // Следующая ступень, если верхняя разрешённая выше сохранённой.
    private int? NextTarget()
    {
        // Relies on Allowed returning at least one target.
        var allowed = Allowed();
        var highest = allowed[^1];
        var had = _wheelKey.Length > 0 ? _store.Calibration(_wheelKey, _sensors.PhoneModel) : null;
        // Null when nothing is stored for this wheel or the stored top already reaches the highest
        // allowed target.
        return had is { } && highest > had.TopKmh ? highest : null;
    }

    // После сохранения — продолжить калибровку до следующей ступени.
    private void NextStep(int target)
    {
        // Valid only after a save and not while leaving; the same calibrator is kept, so earlier
        // pairs carry over into the higher step.
        if (!_saved || _leaving) return;
        _saved = false;
        _cal.TargetKmh = target;
        _store.LastCalibTarget = target;
        // Reset so the next tick refreshes counters and re-checks completion against the new
        // target.
        _seenPairs = -1;
        _dirty = true;
        AppLog.Info("DRAG", "калибровка: дальше, ступень до " + target + " км/ч, пар " + _cal.PairCount);
        Build();
        // Resume is needed because saving paused the timer and sensors.
        Resume();
        Say(_say.Event(L.F("voice.drag.calib.go_next", target) + " " + StatusNow(_sensors.NowSec()), _sensors.NowSec()));
    }

    /// <summary>
    /// Blank text from the voice ticker is dropped.
    /// </summary>
    private static void Say(string text) { if (!string.IsNullOrWhiteSpace(text)) DragVoice.Say(text); }

    private string StatusNow(double now)
    {
        // No status is spoken after saving, without sensors, or when every needed band is done.
        if (_saved || !_sensing) return "";
        // GPS counts as alive if the last fix is at most 3 seconds old.
        var gps = _lastGps.HasValue && now - _lastGps.Value.T <= 3;
        var live = _feed.Live;
        // Absolute wheel speed, so riding backwards still maps to a band; NaN without a live
        // wheel.
        var kmh = live ? Math.Abs(_wheel.State.SpeedKmh) : double.NaN;
        var needed = _cal.Needed(_cal.Progress()).Where(p => !p.Done).ToList();
        if (needed.Count == 0) return "";
        // The band containing the speed wins; otherwise the nearest by either edge. With needed
        // bands at 20 and 40 and speed 33, the distances are 3 and 7, so the 20–30 band is chosen.
        // Without wheel speed the first unfinished band is used.
        var band = double.IsNaN(kmh)
            ? needed[0]
            : needed.FirstOrDefault(p => kmh >= p.FromKmh && kmh < p.FromKmh + 10)
              ?? needed.OrderBy(p => Math.Min(Math.Abs(kmh - p.FromKmh), Math.Abs(kmh - p.FromKmh - 10))).First();
        // Полоске нужен ещё проход, а шкала ждёт выезда из неё.
        if (DragCalibGauge.NeedsAnotherPass(band) && !double.IsNaN(kmh)
            && _gauge.WaitSec > 0 && _gauge.FromKmh == band.FromKmh)
            return L.F("voice.drag.calib.stay_out", band.FromKmh + "–" + (band.FromKmh + 10));
        // Уже внутри полоски, которой нужен ещё проход.
        if (DragCalibGauge.NeedsAnotherPass(band) && !double.IsNaN(kmh)
            && kmh >= band.FromKmh && kmh < band.FromKmh + 10)
            return L.F("voice.drag.calib.almost_done", band.FromKmh + "–" + (band.FromKmh + 10));

        // The last argument says whether a pair arrived in the last 1.5 seconds.
        return DragVoiceText.CalibStatus(live, gps, double.IsNaN(kmh) ? 0 : kmh,
            band.FromKmh, band.FromKmh + 10, now - _lastPairT <= 1.5, L.Book);
    }
    private void Voice(double now)
    {
        // Voice stays silent after saving and while a dialog is open.
        if (_saved || _asking) return;
        var progress = _cal.Needed(_cal.Progress());
        foreach (var p in progress)
            if (p.Done && _doneSaid.Add(p.FromKmh))
            {
                var next = progress.FirstOrDefault(x => !x.Done);
                // Zero is passed as the next band when none is left.
                Say(_say.Event(DragVoiceText.BandDone(p.FromKmh, p.FromKmh + 10, next?.FromKmh ?? 0, L.Book), now));
                return;
            }
        var bg = _say.Update(StatusNow(now), now);
        if (bg != null) DragVoice.Say(bg, !_say.LastWasRepeat);
    }

    
    /// <summary>
    /// Rebuilds the whole page body and replaces every label reference, so Render and RenderGauge
    /// always write to the current controls.
    /// </summary>
    private void Build()
    {
        _body.Clear();

        _head = DragUi.Text("", 13, Ui.Muted);
        _body.Add(_head);
        _body.Add(DragUi.Text(L.T("drag.calib.pick"), 13, Ui.Soft));
        var allowed = Allowed();
        // IndexOf gives -1 for a target outside the list, which falls back to the first segment.
        var def = Math.Max(0, allowed.ToList().IndexOf(_cal.TargetKmh));
        _body.Add(DragUi.Segmented(allowed.Select(t => L.F("drag.calib.to", t)).ToList(), def,
            i =>
            {
                // The picker captures this build's allowed list; changes are ignored once saved.
                if (_saved) return;
                _cal.TargetKmh = allowed[i];
                _store.LastCalibTarget = _cal.TargetKmh;
                AppLog.Info("DRAG", "калибровка: цель до " + _cal.TargetKmh + " км/ч");
                // Reset so the new target's completion is evaluated on the next tick.
                _seenPairs = -1;
                _dirty = true; Build(); Render(_sensors.NowSec());
            }, L.T("drag.calib.pick")));

        // First target not allowed, or 0 when all are allowed, which hides the locked hint.
        var locked = DragCalibRules.Targets.FirstOrDefault(t => !allowed.Contains(t));
        if (locked > 0)
            _body.Add(DragUi.Text(L.F("drag.calib.locked", locked, allowed[^1]), 13, Ui.Muted));

        // The dial takes a fixed 230-unit center column with the band edges in the flexible side
        // columns.
        var gaugeRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(230)),
                new ColumnDefinition(GridLength.Star)
            },
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        _gFrom = new Label
        {
            FontSize = 30, FontAttributes = FontAttributes.Bold, TextColor = Ui.Soft,
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        _gTo = new Label
        {
            FontSize = 30, FontAttributes = FontAttributes.Bold, TextColor = Ui.Soft,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Шкала: кольцо прогресса текущей полосы.
        var dialWrap = new Grid { WidthRequest = 230, HeightRequest = 230 };
        _dial = new DragCalibDial { WidthRequest = 230, HeightRequest = 230 };
        dialWrap.Add(_dial);
        // Число и «km/h» — одним столбиком по центру кольца.
        var speedCol = new VerticalStackLayout
        {
            Spacing = 0,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        _gSpeed = new Label
        {
            FontSize = 76, FontAttributes = FontAttributes.Bold, TextColor = Ui.Ink,
            HorizontalOptions = LayoutOptions.Center,
        };
        speedCol.Add(_gSpeed);
        speedCol.Add(new Label
        {
            Text = L.T("unit.kmh"), FontSize = 16, TextColor = Ui.Muted,
            HorizontalOptions = LayoutOptions.Center,
        });
        dialWrap.Add(speedCol);
        gaugeRow.Add(_gFrom, 0, 0);
        gaugeRow.Add(dialWrap, 1, 0);
        gaugeRow.Add(_gTo, 2, 0);
        SemanticProperties.SetDescription(gaugeRow, L.T("drag.calib.gauge_desc"));
        _body.Add(gaugeRow);

        _gHint = new Label
        {
            FontSize = 20, FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(0, 0, 0, 4),
        };
        _body.Add(_gHint);
        // Filled at once so the new labels are not blank until the next tick.
        RenderGauge(_sensors.NowSec());
        _body.Add(DragUi.Text(L.T("drag.calib.howto"), 14, Ui.Body));
        _noticeLabel = DragUi.Text("", 13, DragUi.AmberText) ;
        _body.Add(_noticeLabel);

        _live = DragUi.Text("", 16, Ui.Ink, bold: true);
        _status = DragUi.Text("", 13, Ui.Muted);
        var info = new VerticalStackLayout { Spacing = 4 };
        info.Add(_live);
        info.Add(_status);
        _body.Add(Ui.Card(info, Ui.Surface, Ui.Edge, 16, new Thickness(14, 10)));

        _bands = new VerticalStackLayout { Spacing = 8 };
        _body.Add(_bands);

        _summary = DragUi.Text("", 15, Ui.AccentText, bold: true);
        _body.Add(_summary);
        _next = new VerticalStackLayout();
        _body.Add(_next);
        _body.Add(DragUi.Big(L.T("drag.calib.done_leave"), false, AskLeaveAsync));
        // The next Render must fill the freshly created band list.
        _dirty = true;
    }

    private void RenderGauge(double now)
    {
        // Nothing to draw until Build has created the gauge controls.
        if (_dial is null || _gSpeed is null || _gFrom is null || _gTo is null || _gHint is null) return;

        var band = DragCalibGauge.PickBand(_cal.Needed(_cal.Progress()), _gauge.SpeedKmh);
        // Saved overrides everything, then sensors off, then the gauge's own state.
        var state = _saved ? DragGaugeState.Done : !_sensing ? DragGaugeState.Off : _gauge.State;
        var (accent, pale, ringOn) = state switch
        {
            DragGaugeState.Outside => (DragUi.RedText, DragUi.RedBg, DragUi.RedText),
            DragGaugeState.Settling => (DragUi.AmberText, DragUi.AmberBg, DragUi.AmberText),
            DragGaugeState.Steady or DragGaugeState.Done => (Ui.Ok, DragUi.GreenBg, Ui.OkText),
            _ => (Ui.Muted, Ui.Surface, Ui.Muted),
        };
        // A saved session shows a full ring.
        _dial.Set(state == DragGaugeState.Done ? 1.0 : _gauge.Ring, accent, pale);

        _gSpeed.Text = double.IsNaN(_gauge.SpeedKmh) ? "—" : DragNum.Num(_gauge.SpeedKmh, 0);
        _gSpeed.TextColor = state == DragGaugeState.Off ? Ui.Muted : ringOn;
        // Band edges are hidden after saving; invariant culture keeps the numbers unlocalised.
        _gFrom.Text = state == DragGaugeState.Done ? "" : _gauge.FromKmh.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _gTo.Text = state == DragGaugeState.Done ? "" : _gauge.ToKmh.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Hint priority: saved text, then the sensor failure reason or waiting for GPS, then the
        // gauge's band hint.
        _gHint.Text = _saved ? L.T("drag.calib.saved_hint")
                    : !_sensing ? (_why.Length > 0 ? _why : L.T("drag.calib.wait_gps"))
                    : _gauge.Hint(band, L.Book);
        _gHint.TextColor = state == DragGaugeState.Off ? Ui.Soft : ringOn;
    }

    /// <summary>
    /// Text labels refresh on every call; band cards and summary are rebuilt only when dirty.
    /// </summary>
    private void Render(double now)
    {
        // Nothing to draw until Build has created the labels.
        if (_live is null || _status is null || _bands is null || _summary is null
            || _head is null || _noticeLabel is null) return;

        // The bound wheel's title wins over the live feed's, so a rebound wheel stays labelled.
        _head.Text = (_wheelKey.Length > 0 ? _wheelTitle
                     : _feed.Live ? _feed.Title : L.T("drag.setup.wheel_off")) + " · " + _sensors.PhoneModel;

        var kmh = _feed.Live ? Math.Abs(_wheel.State.SpeedKmh) : double.NaN;
        var gps = "";
        // A fix older than 3 seconds shows its age; otherwise speed is converted from m/s, so 10
        // m/s shows as 36 km/h, with accuracy in meters.
        if (_lastGps is { } g) gps = now - g.T > 3
            ? L.F("drag.calib.gps_silent", DragNum.Num(now - g.T, 0))
            : L.F("drag.calib.gps_val",
                DragNum.KmhFixed(g.SpeedMs * 3.6), L.Unit(DragNum.Num(g.AccM, 0), "unit.m"));
        else gps = L.T("drag.calib.gps_wait");
        _live.Text = L.F("drag.calib.live",
            double.IsNaN(kmh) ? "—" : L.Unit(DragNum.Num(kmh, 1), "unit.kmh"), gps);

        var n = _notice;
        var resetText = _cal.LastResetText(L.Book);
        // The reset text gets a capital first letter and a period; the length check guards the
        // slicing.
        if (resetText.Length > 0) n = (n.Length > 0 ? n + "\n" : "") + resetText[..1].ToUpperInvariant() + resetText[1..] + ".";
        _noticeLabel.Text = n;
        _noticeLabel.IsVisible = n.Length > 0;

        // Status priority: saved, sensors off with retry note, wheel offline, then pair count with
        // the last rejection and GPS lag line.
        if (_saved)
        {
            _status.Text = L.T("drag.calib.status_done");
            _status.TextColor = Ui.AccentText;
        }
        else if (!_sensing)
        {
            _status.Text = (_why.Length > 0 ? _why + " " : "") + L.T("drag.calib.retry");
            _status.TextColor = DragUi.AmberText;
        }
        else if (!_feed.Live)
        {
            _status.Text = L.T("drag.calib.wheel_off");
            _status.TextColor = DragUi.AmberText;
        }
        else
        {
            var reject = _cal.LastRejectText(L.Book);
            _status.Text = (reject.Length > 0
                           ? L.F("drag.calib.pairs_reject", _cal.PairCount, reject)
                           : L.F("drag.calib.pairs", _cal.PairCount))
                           + "\n" + DragViews.LagLine(_cal.LagObsCount);
            _status.TextColor = Ui.Muted;
        }

        if (!_dirty) return;
        _dirty = false;

        var progress = _cal.Progress();
        _bands.Clear();
        for (int i = 0; i < progress.Count; i++)
        {
            var p = progress[i];
            // The first NeedBands entries are required for the target; the rest are labelled as
            // extra.
            var inTable = i < _cal.NeedBands;
            var card = new VerticalStackLayout { Spacing = 3 };
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            };
            row.Add(DragUi.Text(L.F(inTable ? "drag.calib.band" : "drag.calib.band_extra",
                                    p.FromKmh, p.FromKmh + 10), 15, Ui.Ink, bold: true), 0, 0);
            row.Add(DragUi.Text(p.Done ? "✓ ×" + DragNum.Num(p.K, 3)
                                       : L.F("drag.calib.band_sec", p.Seconds, 15),
                                14, p.Done ? Ui.AccentText : Ui.Soft), 1, 0);
            card.Add(row);
            // Fill is seconds over 15, clamped to 0..1: 6 seconds shows 0.4.
            card.Add(new ProgressBar
            {
                Progress = Math.Clamp(p.Seconds / 15.0, 0, 1),
                ProgressColor = p.Done ? Ui.Ok : Ui.Amber,
                HeightRequest = 8,
            });
            card.Add(DragUi.Text(p.Done
                ? L.F("drag.calib.band_done", p.Segments, DragNum.Num(p.SpreadPct, 1))
                : p.Segments > 0
                    ? L.F("drag.calib.band_why", p.WhyText(L.Book), p.Segments)
                    : p.WhyText(L.Book), 12, Ui.Muted));
            _bands.Add(Ui.Card(card, p.Done ? DragUi.GreenBg : Ui.Surface,
                p.Done ? DragUi.GreenEdge : Ui.Edge, 14, new Thickness(12, 8)));
        }

        var problem = _cal.NeighbourProblem(_cal.Needed(progress), L.Book);
        _next?.Clear();
        // After saving, the summary reads back the stored calibration and shows its expiry date in
        // local time.
        if (_saved && _store.Calibration(_wheelKey, _sensors.PhoneModel) is { } had)
        {
            _summary.Text = L.F("drag.calib.summary", had.TopKmh, had.Summary(L.Book),
                had.TopKmh + 3, had.AtUtc.AddDays(_th.MaxCalibAgeDays).ToLocalTime().ToString("dd.MM"));
            _summary.TextColor = Ui.AccentText;
            // Offers the next step only while a higher allowed target exists.
            if (NextTarget() is { } nx && _next != null)
                _next.Add(DragUi.Big(L.F("drag.calib.next", nx), true, () => { NextStep(nx); return Task.CompletedTask; }));
        }
        else if (problem != null)
        {
            // Otherwise a mismatch between neighbouring needed bands is shown as a warning.
            _summary.Text = L.F("drag.calib.mismatch", problem);
            _summary.TextColor = DragUi.AmberText;
        }
        else _summary.Text = "";
    }
}
