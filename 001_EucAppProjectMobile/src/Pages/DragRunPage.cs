/*
 * Times one drag attempt. Sensor callbacks from their own threads and a 50 ms dispatcher tick all
 * drive a single DragLive engine under one lock; the tick also polls wheel data through
 * DragWheelFeed and turns the engine's signals into speech and screen updates. An aborted attempt
 * gets a fresh engine so the rider can retry on the same screen. The Done signal stops everything,
 * analyses the recording and replaces this page with DragResultPage. Leaving the screen stops
 * sensors and timer and cancels the engine.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// One drag run: waits until wheel and GPS stand ready, times the run with DragLive, then analyses
/// the recording and opens DragResultPage, which queues and sends it.
/// </summary>
public sealed class DragRunPage : ContentPage, IDragSensorSink
{
    private readonly ApiClient _api;
    private readonly WheelSession _wheel;
    private readonly IDragSensors _sensors;
    private readonly DragStore _store;
    private readonly DragDiscipline _d;
    private readonly DragConfigDto? _cfg;
    private readonly string _owner;
    private readonly DragWheelFeed _feed;
    private readonly DragThresholds _th;
    /// <summary>
    /// Either a calibration judged usable at construction or null; the engine, the analysis and the
    /// raw upload all use this same choice.
    /// </summary>
    private readonly DragCalibration? _cal;
    private readonly object _gate = new();
    /// <summary>
    /// Swapped for a new engine after each abort; sensor callbacks and the tick reach it under
    /// _gate.
    /// </summary>
    private DragLive _live;
    private IDispatcherTimer? _timer;
    /// <summary>
    /// _sensing records whether the sensors accepted this page as their sink; _done is set once the
    /// run has finished and stops both ticking and restarting on reappearance.
    /// </summary>
    private bool _sensing, _done;
    private DateTime _startedUtc;
    private readonly CountdownRing _ring = new() { WidthRequest = 180, HeightRequest = 180, HorizontalOptions = LayoutOptions.Center };
    private readonly Label _big = new() { Text = "—", FontSize = 44, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
    private readonly Label _status = new() { FontSize = 16, HorizontalTextAlignment = TextAlignment.Center };

    public DragRunPage(ApiClient api, WheelSession wheel, IDragSensors sensors, DragStore store,
                       DragDiscipline d, DragConfigDto? cfg, string owner)
    {
        _api = api; _wheel = wheel; _sensors = sensors; _store = store; _d = d; _cfg = cfg; _owner = owner;
        _feed = new DragWheelFeed(wheel);
        _th = cfg?.Thresholds ?? DragThresholds.Default;
        // Калибровка колеса берётся в движок, только если она годна для этой дисциплины.
        var cal = _feed.Address.Length > 0 ? store.Calibration(_feed.Address, sensors.PhoneModel) : null;
        // Only an explicit WheelTime of false from the server disables the calibration, so a null
        // config leaves the Usable check as the deciding test; an empty wheel address already gave
        // null above.
        _cal = cfg?.WheelTime != false && DragCalibUse.Usable(cal, d, _th, DateTime.UtcNow) ? cal : null;
        _live = NewLive();

        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var body = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 6, 16, 24) };
        body.Add(_ring);
        body.Add(_big);
        body.Add(_status);
        body.Add(DragUi.Big(L.T("drag.run.stop"), false, () => Controls.Nav.Back(Navigation, this)));
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, DragDisciplines.Title(d, L.Book)), 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
    }

    private DragLive NewLive() => new(_d, _th, _sensors.HasBaro, _cal);

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_done) return;
        if (!_sensing)
        {
            // When Start refuses, Why explains the reason on screen, and Render keeps showing it
            // as long as _sensing is false.
            _sensing = _sensors.Start(this);
            if (!_sensing) _status.Text = _sensors.Why;
        }
        // Stop clears _timer, so a page that reappears gets a fresh 50 ms timer instead of a
        // second handler on the old one.
        if (_timer == null)
        {
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(50);
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Stop();
        // Ушли с экрана посреди разгона — заезд обрывается.
        lock (_gate) _live.Cancel("ушли с экрана");
    }

    /// <summary>
    /// Each step is guarded on its own, so a failing timer, sensor or screen call does not prevent
    /// the others from being undone; StopFor runs only if Start had succeeded.
    /// </summary>
    private void Stop()
    {
        try { _timer?.Stop(); } catch { }
        _timer = null;
        if (_sensing) { try { _sensors.StopFor(this); } catch { } }
        _sensing = false;
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    // Датчики приходят из своих потоков: движок трогается только под замком.
    public void OnGps(DragGps g) { lock (_gate) _live.OnGps(g); }
    public void OnAcc(double t, double? e, double? n, double magnitude)
    {
        // Samples without both an east and a north component are dropped; the magnitude never
        // reaches the engine.
        if (e is { } ee && n is { } nn) lock (_gate) _live.OnAcc(new DragAcc(t, ee, nn));
    }
    public void OnBaro(DragBaro b) { lock (_gate) _live.OnBaro(b); }

    private void Tick()
    {
        if (_done) return;
        try
        {
            var now = _sensors.NowSec();
            DragSignal sig;
            lock (_gate)
            {
                // Wheel polling and the engine tick share the lock with the sensor callbacks, and
                // time comes from the sensors' own clock so all inputs use one time base.
                if (_feed.Poll(now) is { } w) _live.OnWheel(w);
                sig = _live.Tick(now);
            }
            switch (sig)
            {
                case DragSignal.Ready: DragVoice.Say(L.T("drag.run.say.ready")); break;
                case DragSignal.NotReady: DragVoice.Say(L.T("drag.run.say.not_ready"), important: false); break;
                // The wall-clock start goes into the upload; if Started never fires, FinishAsync
                // uses the finish time instead.
                case DragSignal.Started: _startedUtc = DateTime.UtcNow; break;
                case DragSignal.Finished: DragVoice.Say(DragNum.Time(_live.Elapsed(now))); break;
                case DragSignal.Aborted:
                    DragVoice.Say(_live.AbortWhyText(L.Book));
                    AppLog.Info("DRAG", "заезд оборван: " + _live.AbortWhy);
                    // The new engine has the same discipline, thresholds, barometer flag and
                    // calibration, so the next attempt starts again from waiting.
                    lock (_gate) _live = NewLive();
                    break;
                // Returns before Render; FinishAsync sets _done before its first await, so later
                // ticks stop at once.
                case DragSignal.Done: _ = FinishAsync(); return;
            }
            Render(now);
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "заезд: тик: " + ex.GetType().Name); }
    }

    private void Render(double now)
    {
        var l = _live;
        _ring.Fraction = l.Active ? l.Progress : 0;
        // Before the start the big number shows wheel speed, with NaN shown as 0 km/h; while the
        // run is active it shows elapsed time.
        _big.Text = l.Active ? DragNum.Time(l.Elapsed(now)) : DragNum.Kmh(double.IsNaN(l.LastWheelKmh) ? 0 : l.LastWheelKmh);
        // Status priority: sensor failure reason, then the go prompt in the Ready phase, then live
        // speed during the run, otherwise the wait text built from the wait state and the last GPS
        // accuracy.
        _status.Text = !_sensing ? _sensors.Why
            : l.Phase == DragPhase.Ready ? L.T("drag.run.go")
            : l.Active ? DragNum.Kmh(l.LiveKmh)
            : DragLive.WaitText(l.Wait, l.LastGpsAccM, false, L.Book);
    }

    /// <summary>Заезд окончен: разбор записи и экран результата, который ставит заезд в очередь
    /// и отправляет.</summary>
    private async Task FinishAsync()
    {
        _done = true;
        Stop();
        DragRecording rec;
        // The recording is read under the same lock as every other engine access.
        lock (_gate) rec = _live.Rec;
        var outcome = DragCalibUse.Analyze(_d, rec, _cal, _th, DateTime.UtcNow);
        // Metrics pass through DragRules.Sanitize before upload, a new Guid identifies the run,
        // and the raw data is built with the calibration plus a flag saying whether one was used.
        var dto = new DragRunUploadDto(Guid.NewGuid(), DragRules.Sanitize(outcome.Metrics), _sensors.PhoneModel,
            _feed.Brand, _feed.Model, EucAppProject.Shared.AppInfo.ProjectVersion, _startedUtc == default ? DateTime.UtcNow : _startedUtc,
            DragRaw.Build(rec, outcome, _cal, _cal != null));
        AppLog.Info("DRAG", "заезд: " + _d.Code + ", " + (outcome.Metrics.Finished ? DragNum.Time(outcome.Metrics.TimeSec) + " с" : "без финиша"));
        // The result page is pushed first and this page removed afterwards, so going back from the
        // result does not return to a finished run.
        await Controls.Nav.Push(Navigation, new DragResultPage(_api, _wheel, _sensors, _store, _d, _cfg, outcome, dto, _owner), true);
        try { Navigation.RemovePage(this); } catch { }
    }
}
