/*
 * Runs a one-time phone check in two timed phases and turns the recorded samples into a saved and
 * uploaded verdict. From the intro screen, StartAsync checks sensor support, a live wheel, a known
 * owner and location permission, then creates a PhoneTestFlow, registers the page as the sensor
 * sink and starts a 100 ms dispatcher timer. Sensor callbacks only feed the flow and the rate
 * counters; each OnTick polls the wheel, advances the flow's phase and redraws the live labels.
 * When the phase is neither Still nor Ride, Finish analyses the record, stores the summary
 * locally, shows it and uploads it. Leaving the screen or the app while _running stops everything
 * and drops the flow, and the next return shows a one-time notice.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using static EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

/// <summary>Проверка телефона — один раз на телефон: GPS, датчики и сверка скорости с колесом.
/// Шаги теста и вердикт считают <see cref="PhoneTestFlow"/> и <see cref="PhoneTestAnalyzer"/>.</summary>
public sealed class PhoneTestPage : ContentPage, IDragSensorSink, IBackGuard
{
    private readonly ApiClient _api;
    private readonly WheelSession _wheel;
    private readonly IDragSensors _sensors;
    private readonly DragStore _store;
    /// <summary>
    /// Built once from the wheel session; Live, Title and Poll decide whether the test can start
    /// and supply wheel samples to each tick.
    /// </summary>
    private readonly DragWheelFeed _feed;
    /// <summary>
    /// Every screen state (intro, running, failed, result) clears this stack and rebuilds its
    /// content from scratch.
    /// </summary>
    private readonly VerticalStackLayout _body;

    /// <summary>
    /// Non-null from StartAsync until FinishAsync, an interrupt or an abort from the back button.
    /// Sensor callbacks forward to it with ?. so that samples arriving with no active run are
    /// dropped.
    /// </summary>
    private PhoneTestFlow? _flow;
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Starts at the defaults and is replaced once the server config loads. Both the verdict in
    /// FinishAsync and the redrawn verdict in ShowResult read it.
    /// </summary>
    private DragThresholds _th = DragThresholds.Default;
    private DragConfigDto? _cfg;
    /// <summary>
    /// Phone status from the server. Config only fills it while it is null, and a successful upload
    /// overwrites it. TableLine reads it before the config's own value.
    /// </summary>
    private string? _phoneStatus;
    /// <summary>
    /// Owner captured when the run starts. It is the owner used when saving and uploading, and
    /// FinishAsync compares it with the current owner to detect a change made during the run.
    /// </summary>
    private string _owner = "";
    /// <summary>
    /// True only between a successful sensor start and StopRun. The back button, interruption and
    /// the tick all check it first.
    /// </summary>
    private bool _running;
    /// <summary>Проверка закончилась тем, что уехал экран (фон/шторка). Разовое
    /// сообщение по возврате — иначе человек стоял одну минуту впустую и не понимал.</summary>
    private bool _interrupted;
    /// <summary>
    /// The window the page subscribed to. It is kept so OnDisappearing can unsubscribe the same
    /// instance and repeated appearances do not stack handlers.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// GPS fix times from the last two seconds. The tick divides the count by 2 for a rate, so 10
    /// fixes in the window show as 5 per second.
    /// </summary>
    private readonly Queue<double> _gpsTimes = [];
    /// <summary>
    /// NaN means no barometer reading has arrived in this run; the tick then shows a waiting or
    /// missing text instead of hPa.
    /// </summary>
    private double _lastHpa = double.NaN;
    /// <summary>
    /// Accelerometer sample count and the time of the first sample, both reset in StartAsync; the
    /// tick derives the live rate from them.
    /// </summary>
    private int _accCount;
    private double _accFirst = double.NaN;
    private DragGps? _lastGps;

    // ячейки живого экрана — их перерисовывает тик проверки
    private DragRing _ring = null!;
    private Label _big = null!, _bigUnit = null!, _say = null!, _sayMore = null!;
    private Label _gpsVal = null!, _gpsSub = null!, _accVal = null!, _accSub = null!,
        _baroVal = null!, _baroSub = null!, _wheelVal = null!, _wheelSub = null!;

    public PhoneTestPage(ApiClient api, WheelSession wheel, IDragSensors sensors, DragStore store)
    {
        _api = api; _wheel = wheel; _sensors = sensors; _store = store;
        // The feed wraps the same wheel session whose raw speed the tick also reads outside the
        // ride phase.
        _feed = new DragWheelFeed(wheel);
        _body = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 6, 16, 24) };

        // The native nav bar is hidden because row 0 holds the page's own back header.
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        Grid root = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(Ui.BackHeader(this, "Проверка телефона",
            Controls.PresetHint.Button(this, "Проверка телефона", DragViews.HintTest)), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;

        ShowIntro();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Window can still be null on the first appearance; subscription happens only once per
        // appearance, when a window exists and none is held yet.
        if (_window is null && Window is { } w)
        {
            _window = w;
            w.Stopped += OnWindowStopped;
            w.Resumed += OnWindowResumed;
        }
        // Fire-and-forget. A failed load leaves _cfg null, so the next appearance tries again.
        if (_cfg is null) _ = LoadConfigAsync();
        // Covers the case where the run was interrupted by navigation rather than by the app going
        // to the background.
        Returned();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_window is not null)
        {
            _window.Stopped -= OnWindowStopped;
            _window.Resumed -= OnWindowResumed;
            _window = null;
        }
        // Leaving the page counts as an interruption just like going to the background; outside a
        // run it does nothing.
        Interrupt("экран закрыт");
    }

    private async Task LoadConfigAsync()
    {
        try
        {
            // Thresholds and status are requested for this phone model.
            ApiResult<DragConfigDto> cfg = await _api.GetDragConfigAsync(_sensors.PhoneModel);
            if (cfg.Ok && cfg.Value is { } v)
            {
                _cfg = v;
                _th = v.Thresholds;
                _phoneStatus ??= v.PhoneStatus;   // своя проверка уже дала статус — не затираем
            }
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "проверка телефона: пороги: " + ex.GetType().Name); }
    }

    /// <summary>Ушли с экрана — проверка за кадром не идёт: остановить датчики,
    /// а по возврате сказать, что так вышло.</summary>
    private void OnWindowStopped(object? sender, EventArgs e) => Interrupt("приложение ушло в фон");
    private void OnWindowResumed(object? sender, EventArgs e) => Returned();

    private void Interrupt(string why)
    {
        if (!_running) return;          // не в проверке — прерывать нечего
        // The sensors and timer are stopped and the flow is discarded, so no partial record can
        // reach the analyser; _interrupted arms the notice that Returned shows.
        StopRun();
        _flow = null;
        _interrupted = true;
        AppLog.Info("DRAG", "проверка телефона прервана: " + why);
    }

    private void Returned()
    {
        if (!_interrupted) return;
        _interrupted = false;
        ShowIntro();                    // «Начать проверку» с первого кадра
        // The alert is queued on the dispatcher instead of awaited, so the caller (appearing or
        // resume) returns at once with the intro already built.
        Dispatcher.Dispatch(() => _ = Alert("Проверка прервана: экран закрывался посреди проверки. Начните заново — это около минуты."));
    }

    /// <summary>
    /// Returning true consumes the back action while a run is active; the confirmation is asked
    /// asynchronously, and only a positive answer stops the run.
    /// </summary>
    public bool InterceptBack()
    {
        if (!_running) return false;
        _ = AskStopAsync();
        return true;
    }

    /// <summary>
    /// With no run active, the platform's default back handling applies.
    /// </summary>
    protected override bool OnBackButtonPressed() =>
        InterceptBack() || base.OnBackButtonPressed();

    private async Task AskStopAsync()
    {
        // DisplayAlertAsync returns true for the accept button, so "Продолжить" or dismissing the
        // dialog keeps the run going.
        if (!await Controls.PageDialogs.Host(this).DisplayAlertAsync("Прервать проверку?", "Итога не будет — начнёте заново.", "Прервать", "Продолжить")) return;
        if (!_running) return;      // пока спрашивали, проверка закончилась сама
        StopRun();
        _flow = null;
        AppLog.Info("DRAG", "проверка телефона: прервана кнопкой «назад»");
        ShowIntro();
    }

    // ---------------------------------------------------------------------
    // кадры страницы
    // ---------------------------------------------------------------------
    private void ShowIntro()
    {
        _body.Clear();

        _body.Add(DragUi.Text("один раз на телефон · около минуты", 13, Ui.Muted));

        Grid phone = new() { ColumnSpacing = 12 };
        phone.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        phone.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        phone.Add(new LineIcon("phone", Ui.Soft, 28, 1.8), 0, 0);
        VerticalStackLayout pm = new() { Spacing = 2 };
        pm.Add(DragUi.Text(_sensors.PhoneModel, 16, Ui.Ink, bold: true));
        pm.Add(DragUi.Text("Android " + _sensors.Android + " · определён сам", 12, Ui.Muted));
        phone.Add(pm, 1, 0);
        _body.Add(Ui.Card(phone, pad: new Thickness(14, 12)));

        _body.Add(DragUi.Rows(
            What("navigate", Ui.AccentText, "GPS", "сколько раз в секунду отдаёт место (просим как можно чаще) и насколько точно"),
            What("pulse", Ui.Sky, "Акселерометр", "есть ли, как часто отвечает и не шумит ли, когда всё стоит"),
            What("baro", Ui.Violet, "Барометр", "есть ли — по нему видно уклон дороги"),
            What("wheel", Ui.Amber, "Сверка с колесом", "на проезде скорость телефона и колеса должны сойтись")));

        _body.Add(Step("1", "Стоя, 20 секунд.", " Телефон в креплении, колесо стоит, над головой открытое небо."));
        _body.Add(Step("2", "Проезд, секунд 20.", " Прямо, разгон до 25–30 км/ч (не меньше 15) и спокойно тормозите."));

        // The wheel status is read once when the intro is built and does not refresh while the
        // intro is shown.
        bool live = _feed.Live;
        _body.Add(DragUi.Check(live ? true : false,
            live ? "Колесо на связи" : "Колесо не на связи",
            live ? _feed.Title : "нужно для проезда"));

        _body.Add(DragUi.Text("Итог уходит на сервер вместе с моделью телефона и версией Android (нет связи — при следующем открытии «Драга») — так видно, какие телефоны врут. Больше ничего о телефоне не уходит.", 12, Ui.Muted));
        // Also used as the retry action on the failure screen.
        _body.Add(DragUi.Big("Начать проверку", primary: true, tap: StartAsync));
    }

    private static View What(string icon, Color col, string title, string sub)
    {
        Grid r = new() { ColumnSpacing = 12, Padding = new Thickness(0, 10) };
        r.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        r.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        r.Add(new LineIcon(icon, col, 22, 1.8) { VerticalOptions = LayoutOptions.Start }, 0, 0);
        VerticalStackLayout v = new() { Spacing = 2 };
        v.Add(DragUi.Text(title, 15, Ui.Ink));
        v.Add(DragUi.Text(sub, 13, Ui.Muted));
        r.Add(v, 1, 0);
        return r;
    }

    /// <summary>Нумерованный шаг: что сделать — жирным, пояснение следом.</summary>
    private static View Step(string n, string bold, string rest)
    {
        Grid r = new() { ColumnSpacing = 12 };
        r.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        r.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        r.Add(new Border
        {
            StrokeThickness = 0,
            StrokeShape = Ui.Round(14),
            BackgroundColor = DragUi.GreenChip,
            WidthRequest = 28, HeightRequest = 28,
            Content = new Label
            {
                Text = n, TextColor = Ui.AccentText, FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            },
        }, 0, 0);
        FormattedString fs = new();
        fs.Spans.Add(new Span { Text = bold, TextColor = Ui.Ink, FontAttributes = FontAttributes.Bold });
        fs.Spans.Add(new Span { Text = rest, TextColor = Ui.Body });
        r.Add(new Label { FormattedText = fs, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap }, 1, 0);
        return r;
    }

    private async Task StartAsync()
    {
        // Why holds the sensor layer's reason text, shown as-is.
        if (!_sensors.Supported) { await Alert(_sensors.Why); return; }
        // Without a live wheel the test never starts; the dialog can only send the user to the
        // wheel connection screen.
        if (!_feed.Live)
        {
            if (await Controls.PageDialogs.Host(this).DisplayAlertAsync("Колесо не на связи", "На проезде скорость телефона сверяется с колесом — подключите его.", "Подключение", "Закрыть"))
                await Controls.Nav.OpenWheelConnect(Navigation);
            return;
        }

        _owner = _api.DragOwner;
        // An empty owner triggers one profile refresh, with any error swallowed; if the owner is
        // still empty the test stops with a hint.
        if (_owner.Length == 0)
        {
            try { await _api.GetMe2Async(); } catch { }
            _owner = _api.DragOwner;
        }
        if (_owner.Length == 0) { await Alert(DragViews.NeedOwner); return; }

        try
        {
            // A denied permission ends the attempt. An exception from the request itself is only
            // logged, and the start continues to the sensor step.
            if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
            {
                await Alert("Без доступа к местоположению GPS не проверить.");
                return;
            }
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "разрешение на место: " + ex.GetType().Name); }

        // Rate counters are reset so the live rates do not mix samples from an earlier run.
        _gpsTimes.Clear(); _accCount = 0; _accFirst = double.NaN; _lastHpa = double.NaN;
        _lastGps = null;
        // The flow is told which optional sensors exist and when it started; the still countdown
        // in the tick is measured from this time.
        _flow = new PhoneTestFlow(_sensors.HasAccel, _sensors.HasRotation, _sensors.HasBaro,
            _sensors.NowSec());

        // The page itself is the sink. If the sensors fail to start, the flow is dropped again and
        // _running stays false.
        if (!_sensors.Start(this, gpsOnly: false)) { _flow = null; await Alert(_sensors.Why); return; }

        // Set only after the sensors are running, so an early failure leaves back and interrupt
        // handling inactive.
        _running = true;
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        AppLog.Info("DRAG", "проверка телефона: начата");

        // The running screen is built before the timer so the first tick finds every label.
        ShowRunning();
        _timer = Dispatcher.CreateTimer();
        // 100 ms gives ten redraws and ten wheel polls per second.
        _timer.Interval = TimeSpan.FromMilliseconds(100);
        _timer.Tick += (_, _) => OnTick();
        _timer.Start();
    }

    private void StopRun()
    {
        // _running is cleared first, and each later step has its own try, so one failing call does
        // not stop the others.
        _running = false;
        try { _timer?.Stop(); } catch { }
        _timer = null;
        try { _sensors.StopFor(this); } catch { }
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    private void ShowRunning()
    {
        _body.Clear();

        Grid ringHost = new()
        {
            WidthRequest = 168, HeightRequest = 168, HorizontalOptions = LayoutOptions.Center,
        };
        _ring = new DragRing { WidthRequest = 168, HeightRequest = 168 };
        ringHost.Add(_ring);
        VerticalStackLayout inRing = new() { Spacing = 2, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        // The starting "20" matches the 20-second still phase that the tick counts down.
        _big = new Label { Text = "20", TextColor = Ui.Ink, FontSize = 44, FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center };
        _bigUnit = new Label { Text = "секунд осталось", TextColor = Ui.Muted, FontSize = 13, HorizontalOptions = LayoutOptions.Center };
        inRing.Add(_big);
        inRing.Add(_bigUnit);
        ringHost.Add(inRing);
        _body.Add(ringHost);

        _say = new Label { TextColor = Ui.Ink, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center, FontAttributes = FontAttributes.Bold };
        _sayMore = new Label { TextColor = Ui.Muted, FontSize = 14, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };
        _body.Add(_say);
        _body.Add(_sayMore);

        // Each row hands its value and subtitle labels back through out, so the tick can rewrite
        // them directly.
        View gpsRow = SensorRow("GPS", out _gpsVal, out _gpsSub);
        View accRow = SensorRow("Акселерометр", out _accVal, out _accSub);
        View baroRow = SensorRow("Барометр", out _baroVal, out _baroSub);
        View wheelRow = SensorRow("Колесо", out _wheelVal, out _wheelSub);
        _body.Add(DragUi.Rows(gpsRow, accRow, baroRow, wheelRow));
        // Cancelling stops the timer and sensors and returns to the intro without analysis or
        // saving.
        _body.Add(DragUi.Big("Отменить", false, async () =>
        {
            StopRun();
            AppLog.Info("DRAG", "проверка телефона: отменена");
            ShowIntro();
            await Task.CompletedTask;
        }));
    }

    /// <summary>Один тик: сенсоры уже положили замеры в поток, здесь опрашивается колесо
    /// и перерисовывается экран.</summary>
    private void OnTick()
    {
        // A local copy is taken because Finish clears _flow during this same tick.
        PhoneTestFlow? flow = _flow;
        if (flow is null || !_running) return;
        try
        {
            double now = _sensors.NowSec();
            // Poll returns a wheel sample only when one is available; otherwise the flow gets no
            // wheel input this tick.
            if (_feed.Poll(now) is { } w) flow.OnWheel(w);
            PhoneTestPhase phase = flow.Tick(now);

            while (_gpsTimes.Count > 0 && _gpsTimes.Peek() < now - 2) _gpsTimes.Dequeue();
            double gpsRate = _gpsTimes.Count / 2.0;
            _gpsVal.Text = DragText.Hz(gpsRate) + "/с";
            _gpsSub.Text = _lastGps is { } g ? "точность ±" + DragText.Num(g.AccM, 1) + " м" : "ждём спутники";
            // At least two samples are needed for a rate, and the span is floored at 0.5 s. For
            // example, 11 samples with the first 0.2 s ago give 10/0.5 = 20 per second, not 50.
            double accRate = _accCount > 1 && !double.IsNaN(_accFirst)
                ? (_accCount - 1) / Math.Max(0.5, now - _accFirst) : 0;
            _accVal.Text = _sensors.HasAccel ? DragText.Num(accRate, 0) + " раз/с" : "нет";
            _accSub.Text = _sensors.HasRotation ? "датчик поворота есть" : "датчика поворота нет";
            _baroVal.Text = _sensors.HasBaro ? "есть" : "нет";
            _baroSub.Text = double.IsNaN(_lastHpa)
                ? _sensors.HasBaro ? "ждём" : "уклон не проверить"
                : DragText.Num(_lastHpa, 1) + " гПа";
            // During the ride the flow's own speed is shown; otherwise the wheel's raw speed is
            // shown with its sign dropped.
            _wheelVal.Text = _feed.Live
                ? DragText.Kmh(flow.Phase == PhoneTestPhase.Ride ? flow.NowKmh : Math.Abs(_wheel.State.SpeedKmh))
                : "нет связи";
            _wheelSub.Text = _feed.Live ? _feed.Title : "подключите колесо";

            if (phase == PhoneTestPhase.Still)
            {
                // Ring fill is the elapsed share of 20 s, and the number rounds up. With 4.2 s
                // left, the ring is 0.79 full and the label reads 5.
                double left = flow.StillLeft(now);
                _ring.Set(1 - left / 20.0, Ui.Accent);
                _big.Text = DragText.Num(Math.Ceiling(left), 0);
                _bigUnit.Text = "секунд осталось";
                _say.Text = "Стойте, ничего не трогайте";
                _sayMore.Text = "Шаг 1 из 2. Телефон в креплении, колесо на месте. Считаем, как часто приходит GPS и шумят ли датчики.";
            }
            else if (phase == PhoneTestPhase.Ride)
            {
                // Ring fill is the peak speed over 25, capped at 1, so a peak of 20 fills it to
                // 0.8. The prompt switches once the peak reaches 15.
                _ring.Set(Math.Min(1.0, flow.PeakKmh / 25.0), Ui.Sky);
                _big.Text = DragText.Num(flow.NowKmh, 0);
                _bigUnit.Text = "км/ч";
                _say.Text = flow.PeakKmh >= 15 ? "Хорошо — теперь спокойно встаньте" : "Поехали: прямо, до 25–30 км/ч";
                _sayMore.Text = "Шаг 2 из 2. Резко не нужно — нужна ровная дорога. Проверка закончится сама, когда встанете.";
            }
            else Finish();
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "проверка телефона: тик: " + ex.GetType().Name); }
    }

    /// <summary>Вызывается из тика таймера: ошибка итога не уходит наружу — она пишется
    /// в журнал, а на экране показывается отказ.</summary>
    private async void Finish()
    {
        try { await FinishAsync(); }
        catch (Exception ex)
        {
            AppLog.Error("DRAG", "проверка телефона: итог не посчитан", ex);
            try { ShowFailed("Итог не посчитался — это ошибка приложения, она записана в журнал. Повторите проверку."); } catch { }
        }
    }

    private async Task FinishAsync()
    {
        PhoneTestFlow? flow = _flow;
        StopRun();
        _flow = null;
        // If an interrupt already took the flow, there is nothing to analyse.
        if (flow is null) return;

        // The sensor layer's lag share is copied into the record so the analyser sees it.
        flow.Rec.SensorLagShare = _sensors.SensorLagShare;
        PhoneTestOutcome res = PhoneTestAnalyzer.Analyze(flow.Rec, _sensors.PhoneModel, _sensors.Android);
        // A null summary is the analyser's failure signal; Failed names the reason for the log.
        if (res.Summary is null)
        {
            AppLog.Info("DRAG", "проверка телефона не прошла: " + res.Failed);
            ShowFailed(res.FailedText(L.Book) ?? "Проверка не получилась.");
            return;
        }
        // The summary is sanitized before the verdict is taken, and the sanitized copy is what
        // gets stored.
        PhoneTestSummary s = DragRules.Sanitize(res.Summary);
        var (verdict, issues) = DragRules.PhoneVerdictOf(s, _th);

        LocalPhoneTest local = new(s.PhoneModel, (int)verdict, issues, s, DateTime.UtcNow, 0, _owner);
        // Saved before any network call, so the result survives a failed or skipped upload.
        _store.SavePhoneTest(local);
        AppLog.Info("DRAG", $"проверка телефона: итог {verdict}, GPS {DragText.Num(s.GpsHz, 1)}/с");

        // The result is shown at once with a pending note; each upload branch below redraws it.
        ShowResult(local, "отправляю на сервер…");

        // Отправка — тем же путём, что и у прочих неотправленных проверок.
        try
        {
            // All unsent tests are uploaded together; this run's entry is found by its timestamp
            // and phone model.
            DragTestUpload? up = (await _api.UploadUnsentTestsAsync(_store, _owner))
                .FirstOrDefault(x => x.Test.AtUtc == local.AtUtc && x.Test.PhoneModel == local.PhoneModel);
            // The record is read back from the store because it may have changed during the
            // upload, for example by gaining a server id. The local copy is the fallback.
            LocalPhoneTest stored = _store.PhoneTest(local.PhoneModel, _owner) ?? local;
            // On success, the server's phone status replaces the local one, which changes what
            // TableLine says in the redraw.
            if (up?.Result is { Ok: true, Value: {} ok })
            {
                _phoneStatus = ok.PhoneStatus;
                ShowResult(stored, null);
            }
            else if (stored.ServerId > 0)
            {
                ShowResult(stored, null);
            }
            else if (up?.Result is { Retry: true } r && r.Status is 403 or 429
                     && r.Error is { } reason)
            {
                // сервер ответил отказом с причиной — без этой ветки он выглядел бы
                // как сетевой сбой «сервер сейчас недоступен…»
                ShowResult(stored, "сервер пока не принял итог: " + reason + " — итог сохранён на телефоне и уйдёт позже, при открытии «Драга»");
            }
            else if (_api.DragOwner != _owner || up is null || up.Result.Retry)
            {
                ShowResult(stored, "сервер сейчас недоступен — итог сохранён на телефоне и уйдёт при следующем открытии «Драга»");
            }
            else
            {
                ShowResult(stored, "сервер не принял итог: " + up.Result.Error);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("DRAG", "проверка телефона: отправка: " + ex.GetType().Name);
            // The in-memory copy is shown because the exception may have come before the store was
            // read back.
            ShowResult(local, "итог сохранён на телефоне и уйдёт при следующем открытии «Драга»");
        }
    }

    private void ShowFailed(string why)
    {
        _body.Clear();
        VerticalStackLayout v = new() { Spacing = 8 };
        v.Add(DragUi.Text("Проверка не получилась", 18, DragUi.AmberText, bold: true));
        v.Add(DragUi.Text(why, 14, Ui.Body));
        _body.Add(Ui.Card(v, DragUi.AmberBg, DragUi.AmberEdge, 20, new Thickness(16)));
        _body.Add(DragUi.Big("Повторить", primary: true, tap: StartAsync));
        // Back leaves the page; retry restarts from the permission and sensor checks.
        _body.Add(DragUi.Big("Назад", false, () => Controls.Nav.Back(Navigation, this)));
    }

    private void ShowResult(LocalPhoneTest t, string? note)
    {
        _body.Clear();
        PhoneTestSummary s = t.Summary;
        // The verdict is recomputed from the summary with the current thresholds, not taken from
        // the stored integer.
        var (verdict, issues) = DragRules.PhoneVerdictOf(s, _th);
        var (t1, t2, t3, ink) = DragUi.VerdictColors(verdict);
        // GPS is good enough for timing only if it meets the minimum rate and stays within the
        // allowed share of repeated fixes; this decides the GPS wording and whether the accuracy
        // estimate appears.
        bool dragOk = s.GpsHz >= _th.MinGpsHz && s.GpsDupShare <= _th.MaxGpsDupShare;

        VerticalStackLayout v = new() { Spacing = 8 };
        HorizontalStackLayout head = new() { Spacing = 10 };
        head.Add(new Border
        {
            StrokeThickness = 0,
            StrokeShape = Ui.Round(18),
            BackgroundColor = t3,
            WidthRequest = 36, HeightRequest = 36,
            Content = new LineIcon(verdict == PhoneVerdict.Records ? "check" : "alert", ink, 20, 1.8)
            { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
        });
        head.Add(new Label { Text = DragRules.VerdictTitle(verdict), TextColor = ink, FontSize = 20,
            FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center });
        v.Add(head);

        // Only a Records verdict adds the GPS and leaderboard sentences; the other verdicts list
        // the issue texts joined by semicolons.
        string line = verdict switch
        {
            PhoneVerdict.Records => "Акселерометр, барометр и часы датчиков в порядке. " + GpsLine(s.GpsHz, dragOk) + " " + TableLine(),
            PhoneVerdict.TrainingOnly => "Ездить можно, но заезды пойдут как тренировки: " + string.Join("; ", issues.Select(x => x.Text)) + ".",
            _ => "Драг на этом телефоне не откроется: " + string.Join("; ", issues.Select(x => x.Text)) + ". Остальное в приложении работает как раньше.",
        };
        v.Add(DragUi.Text(line, 14, Ui.Body));

        // The expected-accuracy estimate depends on the GPS rate and appears only if the phone is
        // usable and GPS passes.
        if (verdict != PhoneVerdict.Unfit && dragOk)
        {
            HorizontalStackLayout kv = new() { Spacing = 8 };
            kv.Add(new Label { Text = "без калибровки, по GPS — точность по расчёту", TextColor = Ui.Muted, FontSize = 13, VerticalOptions = LayoutOptions.Center });
            kv.Add(new Label { Text = DragViews.ExpectedAccuracy(s.GpsHz), TextColor = Ui.Ink, FontSize = 18,
                FontAttributes = FontAttributes.Bold });
            v.Add(kv);
        }
        _body.Add(Ui.Card(v, t1, t2, 20, new Thickness(16)));

        // The GPS, barometer and wheel rows pass null rather than false when they do not pass; the
        // accelerometer and clock rows pass their boolean directly.
        _body.Add(DragUi.Rows(
            DragUi.Check(dragOk ? true : null, "GPS",
                DragText.Hz(s.GpsHz) + "/с · ±" + DragText.Num(s.GpsAccM, 1) + " м"
                + (s.GpsDupShare > 0.01 ? " · повторов " + DragText.Num(s.GpsDupShare * 100, 0) + " %" : "")
                + (dragOk ? "" : " · нужна калибровка колеса")),
            DragUi.Check(s.HasAccel, "Акселерометр",
                s.HasAccel ? DragText.Num(s.AccHz, 0) + " раз/с · шум " + DragText.Num(s.AccNoiseMs2 / 9.80665, 2) + " g" : "нет"),
            DragUi.Check(s.HasBaro ? true : null, "Барометр",
                s.HasBaro ? "есть · шум ±" + DragText.Num(s.BaroNoiseM, 2) + " м" : "нет — уклон не проверить"),
            DragUi.Check(s.WheelSpreadPct <= _th.MaxWheelSpreadPct ? true : null, "Колесо и GPS на проезде",
                (s.WheelSpreadPct <= _th.MaxWheelSpreadPct ? "сходятся ±" : "расходятся ±") + DragText.Num(s.WheelSpreadPct, 1) + " % (для сведения)"),
            DragUi.Check(s.ClockOk, "Часы датчиков", s.ClockOk ? "в порядке" : "сбиваются")));

        if (!string.IsNullOrEmpty(note))
            _body.Add(DragUi.Text(note, 12, Ui.Muted));
        // CanDrag decides from the saved test whether the button leading back to the drag steps is
        // offered.
        if (DragViews.CanDrag(t))
            _body.Add(DragUi.Big("К шагам драга", primary: true, tap: () => Controls.Nav.Back(Navigation, this)));
        // Returns to the intro; a new start overwrites the saved test only when it finishes.
        _body.Add(DragUi.Big("Проверить заново", false, async () => { ShowIntro(); await Task.CompletedTask; }));
    }

    /// <summary>Строка про GPS: хватает ли его частоты, чтобы мерить время.</summary>
    private string GpsLine(double gpsHz, bool enough)
    {
        // Insufficient GPS points the user to wheel calibration as the timing source.
        if (!enough)
            return "GPS приходит " + DragText.Hz(gpsHz) + " в секунду — для таблицы мало, поэтому время будет мерить колесо: откалибруйте его («Калибровка колеса» в «Драге»). Без калибровки заезды — тренировки.";
        return "GPS приходит " + DragText.Hz(gpsHz) + " в секунду — время можно мерить и по GPS; с калибровкой колеса — по колесу.";
    }

    private Task Alert(string text) => Controls.PageDialogs.Host(this).DisplayAlertAsync("Проверка телефона", text, "Понятно");

    private string TableLine()
    {
        // The status from this phone's own upload takes priority over the config's value.
        string? status = _phoneStatus ?? _cfg?.PhoneStatus;
        // TableBlock returns a reason the runs are kept out of the table, or null if nothing
        // blocks them.
        string? block = DragViews.TableBlock(status, _cfg?.OnlyAllowed, false);
        return block is not null
            ? "Но " + block + "."
            : (_cfg is null
                ? "Заезды с этого телефона пойдут в таблицу, если администратор пускает эту модель."
                : "Заезды с этого телефона идут в таблицу.");
    }

    // ---------------------------------------------------------------------
    // потоки сенсоров трогают только поле проверки и собственный счётчик — UI
    // берёт готовое из тика, без обращения к страницам из чужого потока
    // ---------------------------------------------------------------------
    public void OnGps(DragGps g)
    {
        // The fix time, not the arrival time, goes into the rate window.
        _flow?.OnGps(g);
        _lastGps = g;
        _gpsTimes.Enqueue(g.T);
    }
    /// <summary>
    /// Only the magnitude reaches the flow; the other two axis values are not used here.
    /// </summary>
    public void OnAcc(double t, double? e, double? n, double magnitude)
    {
        _flow?.OnAcc(t, magnitude);
        // The first timestamp is taken once per run; StartAsync resets it to NaN.
        if (double.IsNaN(_accFirst)) _accFirst = t;
        _accCount++;
    }
    /// <summary>
    /// The flow gets the full reading, and the last pressure is kept only for the live label.
    /// </summary>
    public void OnBaro(DragBaro b) { _flow?.OnBaro(b); _lastHpa = b.Hpa; }

    private static View SensorRow(string name, out Label value, out Label sub)
    {
        Grid row = new() { ColumnSpacing = 10, MinimumHeightRequest = 50 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        VerticalStackLayout l = new() { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        l.Add(DragUi.Text(name, 14, Ui.Ink));
        sub = DragUi.Text("", 12, Ui.Muted);
        l.Add(sub);
        row.Add(l, 0, 0);
        // The value starts as a dash until the first tick fills it.
        value = new Label { Text = "—", TextColor = Ui.Ink, FontSize = 16, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center };
        row.Add(value, 1, 0);
        return row;
    }
}
