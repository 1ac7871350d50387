/*
 * Builds the Wheel tab in code: a status card with the connect switch and three stat cells, the
 * garage section, navigation tiles, a drag tile and a help row. Refresh reads WheelSession, lets
 * TabWheelView decide the name, pill, note and switch position, and writes a control only when its
 * value differs from what it shows. Refresh runs from the constructor, from OnAppearing, from a
 * one-second timer that pauses while a toggle is in flight, from ConnectionChanged, and after each
 * toggle. Switch presses go through OnToggle, guarded by _syncing and _busy. OnAppearing
 * subscribes to events and starts the timer; OnDisappearing undoes both.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using EucAppProject.Mobile.Controls;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Вкладка «Колесо» — рабочий стол, ради которого это всё и сделано.
///
/// В шапке — кнопка «подключиться», она открывает список колёс. В карточке — тумблер подключения к колесу.
/// </summary>
public sealed class TabWheelPage : ContentPage
{
    /// <summary>
    /// The same route key goes to Chrome.Remember, BottomTabs and OpenSignedIn, so all three refer
    /// to this tab by one name.
    /// </summary>
    private const string Route = "tab_wheel";
    public static string ConnectButtonText => L.T("wheel.tab.connect");

    private readonly WheelSession _wheel;
    private readonly ApiClient _api;
    private readonly Border _testing;         /// плитка драга: её описание перерисовывается вместе с точкой
    private BoxView _dragDot;
    /// <summary>
    /// Three states: null hides the dot, true shows green, false shows amber. It starts null, so a
    /// first result of null leaves the dot hidden as TestingTile created it.
    /// </summary>
    private bool? _dragDotOk;
    private Label _dragSub;
    private readonly Border _hero;
    private readonly Image _art;
    private readonly Label _name, _model, _pillText, _note, _charge, _temp, _odo;
    private readonly Border _pill;
    private readonly BoxView _pillDot;
    private readonly Switch _switch;
    private readonly GarageSection _garage;

    private bool _syncing;   /// не даём собственному присвоению тумблера снова уйти в подключение
    private bool _busy;      /// один переключатель за раз: нажать второй, пока едет первый, нечем и незачем
    /// <summary>
    /// Card colours are reapplied only when vm.Pill differs from this value. Because it starts
    /// empty, any non-empty first pill runs the colour pass.
    /// </summary>
    private string _shownState = "";
    /// <summary>
    /// It starts null, so the first Refresh always sets the stat colours, since the connected flag
    /// is never null.
    /// </summary>
    private bool? _shownConnected;
    private string _say;     /// свежий ответ по последней кнопке — держим недолго и каждый тик не передавливаем
    private DateTime _sayUntil;
    private IDispatcherTimer _timer;

    public TabWheelPage(WheelSession wheel, ApiClient api)
    {
        _wheel = wheel;
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        Chrome.Remember(this, Route);

        var header = Ui.TabHeader(L.T("tab.wheel"),
            new PillButton("search", ConnectButtonText, Ui.Accent, Ui.AccentDeep,
                L.T("wheel.tab.connect_desc"), () => Nav.OpenWheelConnect(Navigation),
                LangBook.Ru.T("wheel.tab.connect_desc")));

        _art = new Image { Source = "lynx_sketch.png", Aspect = Aspect.AspectFit, WidthRequest = 92, HeightRequest = 116,
            VerticalOptions = LayoutOptions.Start };
        _name = new Label { TextColor = Ui.Ink, FontSize = 20, FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        _model = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };

        _switch = new Switch { OnColor = Ui.Accent, VerticalOptions = LayoutOptions.Start };
        SemanticProperties.SetDescription(_switch, L.T("wheel.tab.switch"));
        // Toggled also fires when Refresh sets IsToggled in code. The _syncing check drops those
        // events so they do not start a connect or disconnect.
        _switch.Toggled += async (_, e) =>
        {
            if (_syncing) return;
            /// Пока едет прошлый переключатель, его не выслушиваем: встаём обратно и ждём следующего тика.
            if (_busy) { _syncing = true; try { _switch.IsToggled = !e.Value; } finally { _syncing = false; } return; }
            // Only a real user press while nothing is pending reaches OnToggle.
            await OnToggle(e.Value);
        };

        _pillDot = new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 4, VerticalOptions = LayoutOptions.Center };
        _pillText = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        var pillRow = new HorizontalStackLayout { Spacing = 6 };
        pillRow.Add(_pillDot);
        pillRow.Add(_pillText);
        _pill = new Border { StrokeThickness = 0, StrokeShape = Ui.Round(10), Padding = new Thickness(10, 5),
            HorizontalOptions = LayoutOptions.Start, Content = pillRow };

        _note = new Label { TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };

        var ident = new VerticalStackLayout { Spacing = 2 };
        ident.Add(_name);
        ident.Add(_model);
        var headRow = new Grid { ColumnSpacing = 8 };
        headRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        headRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        headRow.Add(ident, 0);
        headRow.Add(_switch, 1);

        var stateCol = new VerticalStackLayout { Spacing = 8 };
        stateCol.Add(headRow);
        stateCol.Add(_pill);
        stateCol.Add(_note);

        var heroRow = new Grid { ColumnSpacing = 14 };
        heroRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        heroRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        heroRow.Add(_art, 0);
        heroRow.Add(stateCol, 1);

        var (chargeCell, charge) = Stat(L.T("wheel.tab.charge"));
        var (tempCell, temp) = Stat(L.T("wheel.tab.temp"));
        var (odoCell, odo) = Stat(L.T("wheel.tab.odo"));
        _charge = charge;
        _temp = temp;
        _odo = odo;
        var statsRow = new Grid { ColumnSpacing = 8 };
        statsRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        statsRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        statsRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        statsRow.Add(chargeCell, 0);
        statsRow.Add(tempCell, 1);
        statsRow.Add(odoCell, 2);

        var heroBody = new VerticalStackLayout { Spacing = 14 };
        heroBody.Add(heroRow);
        heroBody.Add(statsRow);
        _hero = Ui.Card(heroBody, null, null, 20, new Thickness(14));

        var tiles = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tiles.Add(Ui.Tile("pulse", Ui.AccentText, L.T("wheel.tab.telemetry"), L.T("wheel.tab.telemetry_sub"),
            () => Nav.OpenWheelTelemetry(Navigation), LangBook.Ru.T("wheel.tab.telemetry")), 0, 0);
        tiles.Add(Ui.Tile("bell", Ui.Violet, L.T("wheel.tab.alerts"), L.T("wheel.tab.alerts_sub"),
            () => Nav.OpenWheelAlerts(Navigation), LangBook.Ru.T("wheel.tab.alerts")), 1, 0);
        tiles.Add(Ui.Tile("calendar", Ui.Amber, L.T("wheel.tab.rides"), L.T("wheel.tab.rides_sub"),
            () => Nav.OpenRides(Navigation), LangBook.Ru.T("wheel.tab.rides")), 0, 1);
        tiles.Add(Ui.Tile("journal", Ui.Sky, L.T("wheel.tab.logs"), L.T("wheel.tab.logs_sub"),
            () => Nav.OpenWheelLogs(Navigation), LangBook.Ru.T("wheel.tab.logs")), 1, 1);
        var settings = Ui.Tile("sliders", Ui.Soft, L.T("wheel.tab.settings"), L.T("wheel.tab.settings_sub"),
            () => Nav.OpenWheelSettings(Navigation), LangBook.Ru.T("wheel.tab.settings"));
        tiles.Add(settings, 0, 2);
        tiles.SetColumnSpan(settings, 2);
        /// Медаль под настройками, во всю ширину как они.
        tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tiles.Add(Ui.Tile("trophy", Ui.Accent, L.T("wheel.tab.skill"), L.T("wheel.tab.skill_sub"),
            () => Nav.OpenSkill(Navigation), LangBook.Ru.T("wheel.tab.skill")), 0, 3);
        // Children[^1] is the skill tile added just above, so the span applies to it.
        tiles.SetColumnSpan(tiles.Children[^1], 2);
        _testing = TestingTile();
        // Each tile row is added only when needed. The drag tile takes row index 4, after settings
        // (2) and skill (3).
        tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        tiles.Add(_testing, 0, 4);
        tiles.SetColumnSpan(_testing, 2);

        var help = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(12, 12),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
        };
        help.Add(new LineIcon("info", Ui.Muted, 18, 1.8) { VerticalOptions = LayoutOptions.Center }, 0, 0);
        help.Add(new Label { Text = L.T("wheel.tab.help"), TextColor = Ui.Muted, FontSize = 14,
            VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap }, 1, 0);
        Ui.Tap(help, () => Nav.OpenWheelHelp(Navigation), "Моё колесо работает неправильно");
        SemanticProperties.SetDescription(help, L.T("wheel.tab.help_desc"));

        _garage = new GarageSection(_wheel, () => Navigation);

        var body = new VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Thickness(16, 4, 16, 16),
        };
        body.Add(_hero);
        body.Add(_garage);
        body.Add(tiles);
        body.Add(help);

        var content = new Grid { RowSpacing = 0 };
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.Add(header, 0, 0);
        content.Add(new ScrollView { Content = body }, 0, 1);
        content.Add(new BottomTabs(Route), 0, 2);
        Content = content;

        // Refreshing here fills the card from the current session, so the first frame is not blank
        // before OnAppearing runs.
        Refresh();
    }

    private async Task OnToggle(bool on)
    {
        // OnToggle sets _busy itself, so this check also covers callers that skip the handler's
        // guard.
        if (_busy) return;
        _busy = true;
        try
        {
            // RideSwitches.WheelAsync returns an outcome and a short message. The message is shown
            // at once, and NeedWheel opens the wheel list so the user can pick one.
            var (result, say) = await RideSwitches.WheelAsync(_wheel, on);
            Say(say);
            if (result == SwitchResult.NeedWheel) await Nav.OpenWheelConnect(Navigation);
        }
        catch (Exception ex) { AppLog.Warn("UI", $"вкладка «Колесо»: тумблер: " + ex.GetType().Name); }
        finally { _busy = false; Refresh(); }
    }

    /// <summary>Короткая записка под тумблером на пару секунд — чтобы было ясно, отозвался он или нет.</summary>
    private void Say(string text)
    {
        _say = text;
        // The message wins over the computed note for three seconds. For example, a message set at
        // 12:00:00 stays through the ticks before 12:00:03; the next Refresh after that shows the
        // normal note again.
        _sayUntil = DateTime.UtcNow.AddSeconds(3);
    }

    /// <summary>Перерисовывает карточку по тому, что знает страница. Элементы трогаем, только если значение изменилось —
    /// иначе карточка моргает. Само решение «что написать» — в `TabWheelView`.</summary>
    private void Refresh()
    {
        // Any exception here is logged by type name only, and the controls keep their previous
        // values until the next tick.
        try
        {
            var connected = _wheel.IsConnected;
            var wanted = _wheel.Wanted;
            // ConnectedTitle and the model are passed only while connected, so a disconnected card
            // never shows a stale model.
            var vm = TabWheelView.From(connected, wanted, _wheel.LinkLost,
                connected ? ConnectedTitle() : null,
                WishTitle(),
                LastKnownTitle(),
                connected ? _wheel.Identity.Model : null);

            // Raising _syncing around the assignment stops the resulting Toggled event from
            // calling OnToggle again.
            _syncing = true;
            try { if (_switch.IsToggled != vm.Toggle) _switch.IsToggled = vm.Toggle; }
            finally { _syncing = false; }

            if (_name.Text != vm.Name) _name.Text = vm.Name;
            // An empty model string hides the label, so no blank line is left under the name.
            if (_model.Text != vm.Model) { _model.Text = vm.Model; _model.IsVisible = vm.Model.Length > 0; }

            // The note follows a priority order: a fresh button message, then the waiting hint,
            // then the unknown-cells hint (online with live data but no battery reading), and
            // finally the view model's own note.
            var say = _say != null && DateTime.UtcNow < _sayUntil ? _say :
                vm.Kind == TabWheelKind.Waiting ? WaitingNote()
                : vm.Kind == TabWheelKind.Online && _wheel.State.HasLive && !_wheel.State.BatteryKnown
                    ? TabWheelView.NoteCellsUnknownFor(_wheel.State.ModelName)
                    : vm.Note;
            if (_note.Text != say) _note.Text = say;

            // Colours change only when the pill text changes. This avoids rebuilding the stroke
            // brush every second, which would make the card flicker.
            if (_shownState != vm.Pill)
            {
                _shownState = vm.Pill;
                // Online and Waiting have their own palettes. Any other kind falls to the neutral
                // surface colours with the picture faded to 0.35 opacity.
                var (cardBg, cardEdge, pillBg, pillText, artOpacity) = vm.Kind switch
                {
                    TabWheelKind.Online  => (Ui.OkTint, Ui.Ok.WithAlpha(.35f), Ui.Ok.WithAlpha(.22f), Ui.OkText, 1.0),
                    TabWheelKind.Waiting => (Ui.WarnTint, Ui.Amber.WithAlpha(.30f), Ui.Amber.WithAlpha(.15f), Ui.AmberText, .55),
                    _                     => (Ui.Surface, Ui.EdgeSoft, Ui.SurfaceRaised, Ui.Muted, .35),
                };
                _hero.BackgroundColor = cardBg;
                _hero.Stroke = new SolidColorBrush(cardEdge);
                _pill.BackgroundColor = pillBg;
                _pillText.TextColor = pillText;
                _pillDot.Color = pillText;
                _art.Opacity = artOpacity;
            }
            if (_pillText.Text != vm.Pill) _pillText.Text = vm.Pill;

            RefreshDragDot();

            var st = _wheel.State;
            // Each stat shows a dash unless the wheel is connected and that value is known. Charge
            // additionally needs BatteryKnown, and odometer needs HasOdometer.
            var charge = connected && st.BatteryKnown ? TabWheelView.Charge(st.BatteryPercent) : "—";
            var temp = connected && st.HasLive ? UnitText.Temp(st.TempC) : "—";
            var odo = connected && st.HasOdometer ? UnitText.Odo(st.TotalMeters) : "—";
            if (_charge.Text != charge) _charge.Text = charge;
            if (_temp.Text != temp) _temp.Text = temp;
            if (_odo.Text != odo) _odo.Text = odo;
            // Stat colours switch between Ink and Faint only when the connected flag changes.
            if (_shownConnected != connected)
            {
                _shownConnected = connected;
                _charge.TextColor = _temp.TextColor = _odo.TextColor = connected ? Ui.Ink : Ui.Faint;
            }
        }
        catch (Exception ex) { AppLog.Warn("UI", $"вкладка «Колесо»: обновление: " + ex.GetType().Name); }
    }

    private string WaitingNote()
    {
        try
        {
            /// Адаптер включён, а поиск сбоит: подсказываем, что с этим делать.
            if (_wheel.ScanBroken && _wheel.IsAdapterOn())
                return "Поиск Bluetooth в телефоне сбоит (Android не даёт искать устройства) — выключите и включите Bluetooth, обычно это помогает.";
        }
        catch { }
        // The localized note is formatted with the session's Shade text. If formatting fails, the
        // fixed fallback text from TabWheelView is used.
        try { return L.F("wheel.tab.waiting_note", _wheel.Shade().Text); }
        catch { return TabWheelView.WaitingNoteFallback; }
    }

    /// Имя из книги колёс, а если колеса там нет — имя, с которым оно подключилось.
    private string ConnectedTitle()
    {
        // The ?? also covers a stored entry whose Title is null, and a lookup that throws falls
        // back to the connected name.
        try { return _wheel.Store.Find(_wheel.ConnectedAddress)?.Title ?? _wheel.ConnectedName; }
        catch { return _wheel.ConnectedName; }
    }

    /// То же правило для колеса, к которому идёт подключение.
    private string WishTitle()
    {
        try { return _wheel.Store.Find(_wheel.Wish.Address)?.Title ?? _wheel.Wish.Name; }
        catch { return _wheel.Wish.Name; }
    }

    private string LastKnownTitle()
    {
        // This picks the most recently seen stored wheel. An empty store, or one whose latest
        // entry has no title, gives null.
        try { return _wheel.Store.All().OrderByDescending(w => w.LastSeenUtc).FirstOrDefault()?.Title; }
        catch { return null; }
    }

    /// Подключение изменилось — перерисовываем, не дожидаясь обычного тика.
    private void OnTick() => MainThread.BeginInvokeOnMainThread(Refresh);

    /// Подключение изменилось — гараж перестраивается и перечитывает колёса.
    private void OnGarageLink() => MainThread.BeginInvokeOnMainThread(() => { _garage.Rebuild(); _garage.Reload(); });

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps exactly one subscription when OnAppearing runs again after
        // a return to the tab. Removing a handler that is not attached does nothing.
        _wheel.ConnectionChanged -= OnTick;
        _wheel.ConnectionChanged += OnTick;
        _wheel.ConnectionChanged -= OnGarageLink;
        _wheel.ConnectionChanged += OnGarageLink;
        _garage.Attach();
        Refresh();
        // The timer is created once and reused, with its tick handler deduplicated the same way as
        // the events above.
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick -= OnTimer;
        _timer.Tick += OnTimer;
        _timer.Start();
        AppLog.Mark("NAV", "вкладка Колесо: построена");
    }

    protected override void OnDisappearing()
    {
        // Unsubscribing here stops events from refreshing the page while it is hidden. OnAppearing
        // subscribes again.
        _wheel.ConnectionChanged -= OnTick;
        _wheel.ConnectionChanged -= OnGarageLink;
        _garage.Detach();
        // Stop is wrapped in a try block so a failure there cannot prevent base.OnDisappearing
        // from running.
        try { _timer?.Stop(); } catch { }
        base.OnDisappearing();
    }

    /// <summary>
    /// Ticks are skipped while a toggle is pending, so Refresh does not push the switch back to the
    /// old state before the session changes. OnToggle refreshes on its own when it finishes.
    /// </summary>
    private void OnTimer(object sender, EventArgs e) { if (!_busy) Refresh(); }

    /// <summary>
    /// Точка и строка плитки драга считают то же, что посчитал бы старт: тест телефона, датчики, GPS, калибровка.
    /// </summary>
    private void RefreshDragDot()
    {
        try
        {
            // Both controls are created by TestingTile, which the constructor calls before its
            // first Refresh.
            if (_dragDot == null || _dragSub == null) return;
            bool? ok = null;
            var sub = DragTileDefault;
            // Without a drag owner or a drag store, ok stays null (no dot) and the tile keeps its
            // default line.
            if (_api.DragOwner.Length > 0 && Nav.DragStore is { } store)
            {
                var wheel = new DragWheelFeed(_wheel);
                var sensors = Nav.DragSensors;
                var phone = DragRules.PhoneModel(DeviceInfo.Manufacturer, DeviceInfo.Model);
                var test = store.PhoneTest(phone, _api.DragOwner);
                // Without a stored phone test there is no verdict, and PhoneTestAtUtc below is
                // null as well.
                var verdict = test != null ? DragViews.VerdictOf(test, null) : (PhoneVerdict?)null;
                var dragy = store.ServerDragy ?? false;
                var device = Nav.Dragy;
                // The external device counts as usable only when the server allows it and the
                // device is both known and connected. A missing device makes this false.
                var dragyUsable = dragy && (device?.Known ?? false) && (device?.Connected ?? false);
                // Calibration is looked up only for a wheel with a non-empty address, for this
                // phone model.
                var calib = wheel.Address.Length > 0 ? store.Calibration(wheel.Address, phone) : null;
                // Missing sensor info defaults accelerometer and barometer to present.
                // TestSaysNoBaro is true only when the phone reports a barometer (or is unknown)
                // but the stored test found none.
                var input = new DragStepsInput
                {
                    Android = sensors?.Supported == true, SignedIn = true,
                    WheelLive = wheel.Live, WheelTitle = wheel.Live ? wheel.Title : "", BatteryMissing = false,
                    Verdict = verdict, PhoneTestAtUtc = test?.AtUtc,
                    TestSaysNoBaro = test != null && (sensors?.HasBaro ?? true) && !test.Summary.HasBaro,
                    HasAccel = sensors?.HasAccel ?? true, HasBaro = sensors?.HasBaro ?? true,
                    Calib = calib, LastCalib = store.LatestCalibration(phone),
                    Admin = DragStepsRule.AdminOf(store.ServerPhoneStatus, store.ServerOnlyAllowed),
                    ServerWheelTime = store.ServerWheelTime ?? true, Rules214 = store.ServerRules214 ?? true,
                    DragyServer = dragy, DragyKnown = (Nav.Dragy?.Known ?? false) && dragy,
                    DragyUsable = dragyUsable,
                    Gps = DragGpsNow.Ok,
                    Th = store.AutoCalibThresholds(), NowUtc = DateTime.UtcNow,
                };
                var steps = DragStepsRule.Build(input);
                ok = steps.CanCount;
                // The tile line gets the calibrated top speed only when the wheel is live and the
                // calibration is still valid against the thresholds. Otherwise it gets 0.
                sub = DragStepsRule.TileLine(steps, dragyUsable,
                    wheel.Live && DragStepsRule.CalibValid(calib, input.Th, DateTime.UtcNow) ? calib.TopKmh : 0);
            }
            if (_dragSub.Text != sub) _dragSub.Text = sub;

            // The subtitle text is checked on every call, but the dot colour and accessibility
            // description change only when ok changes.
            if (_dragDotOk == ok) return;
            _dragDotOk = ok;
            _dragDot.IsVisible = ok.HasValue;
            // The colour is set even when the dot is hidden. Only true shows green; false shows
            // amber.
            _dragDot.Color = ok == true ? Ui.Ok : Ui.Amber;
            SemanticProperties.SetDescription(_testing,
                L.F(ok == true ? "wheel.tab.drag_desc_ok" : ok == false ? "wheel.tab.drag_desc_wait" : "wheel.tab.drag_desc_none", sub));
        }
        catch (Exception ex) { AppLog.Warn("UI", $"вкладка «Колесо»: точка драга: " + ex.GetType().Name); }
    }

    private static string DragTileDefault => L.T("wheel.tab.drag_sub");

    /// <summary>
    /// Плитка драга во всю ширину: точка и строка под заголовком обновляются в `RefreshDragDot`.
    /// </summary>
    private Border TestingTile()
    {
        // Three columns: icon, title block, chevron. The middle column takes the remaining width.
        var sub = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 0, 12, 0) };
        sub.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        sub.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        sub.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        /// Свой замерщик, а не «sliders»: тот читался бы как «настройки» рядом с плиткой «Настройки».
        sub.Add(new LineIcon("stopwatch", Ui.Amber, 24, 1.8), 0, 0);

        // InputTransparent lets taps on the text reach the card's tap handler.
        var sub2 = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        var titleRow = new HorizontalStackLayout { Spacing = 8 };
        titleRow.Add(new Label { Text = L.T("wheel.tab.drag"), TextColor = Ui.Ink, FontSize = 15, VerticalOptions = LayoutOptions.Center });
        _dragDot = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5,
            VerticalOptions = LayoutOptions.Center, IsVisible = false };
        titleRow.Add(_dragDot);
        sub2.Add(titleRow);
        /// Строка под заголовком — то, что сказал бы старт.
        _dragSub = new Label { Text = DragTileDefault, TextColor = DragUi.AmberSoft, FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap };
        sub2.Add(_dragSub);
        sub.Add(sub2, 1, 0);
        sub.Add(new LineIcon("chevron", Ui.Chevron, 18, 1.8), 2, 0);

        var card = Ui.Card(sub, DragUi.AmberBg, DragUi.AmberEdge, 16);
        card.MinimumHeightRequest = 76;
        // Opening the drag screen goes through OpenSignedIn with this tab's route, so it applies
        // the sign-in requirement before calling Nav.OpenTesting.
        Ui.Tap(card, () => Ui.OpenSignedIn(this, _api, L.T("wheel.tab.drag"),
            nav => Nav.OpenTesting(nav), Route, LangBook.Ru.T("wheel.tab.drag")), "Драг");
        // The card's description is set once from the default line. RefreshDragDot later sets a
        // fuller description on the same card.
        SemanticProperties.SetDescription(card, L.F("wheel.tab.drag_card", DragTileDefault));
        return card;
    }

    /// <summary>Системная кнопка «назад» на этой вкладке уводит на главную, а не закрывает экран.</summary>
    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // "//main" is an absolute Shell route, so the main tab is shown instead of popping
            // this page.
            try { await Shell.Current.GoToAsync("//main"); }
            catch (Exception ex) { AppLog.Warn("NAV", $"«назад» с вкладки «Колесо»: " + ex.GetType().Name); }
        });
        // Returning true tells the platform the press is handled. The navigation itself runs later
        // on the UI thread.
        return true;
    }

    /// <summary>
    /// Returns the finished cell and its value label. The caller keeps the label and updates its
    /// text, which starts as a dash.
    /// </summary>
    internal static (View, Label) Stat(string caption)
    {
        var v = new Label { Text = "—", TextColor = Ui.Ink, FontSize = 19, FontAttributes = FontAttributes.Bold };
        var stack = new VerticalStackLayout { Spacing = 2 };
        stack.Add(Ui.FitWords(new Label { Text = caption, TextColor = Ui.Muted, FontSize = 12 }));
        stack.Add(v);
        return (Ui.Card(stack, Ui.SurfaceDeep, Ui.SurfaceDeep, 12, new Thickness(10, 10, 10, 9)), v);
    }
}
