/*
 * Drives connecting to a wheel: it builds a status card, hint strips for battery optimization and
 * location, a list of saved wheels, an on-demand list of nearby devices, and a log line, all in
 * code. Each redraw reads the shared WheelSession, and every action goes back to it. OnAppearing
 * subscribes to session events and starts a one-second timer. OnDisappearing unsubscribes, stops
 * the timer and quietly stops any scan this page started. The card is rebuilt from one Snapshot
 * passed through ConnectView.Card. Taps on the card, saved rows and found rows all go through
 * ConnectAsync, StartScanAsync or StopMyScan, which share the _connecting and _myScan flags.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using static EucAppProject.Shared.LangBook;
using MauiColors = Microsoft.Maui.Graphics.Colors;

namespace EucAppProject.Mobile.Pages;

/// <summary>Подключение — отдельный раздел шапки: состояние, действия, журнал, найденное и знакомое (окно поиска)</summary>
public partial class WheelConnectPage : ContentPage
{
    /// <summary>
    /// Source of all connection, scan, store and trip state. Apart from the current attempt and its
    /// own scan, the page keeps no connection state of its own.
    /// </summary>
    readonly WheelSession _s;
    /// <summary>
    /// Resolved from the platform service container and may be null. In that case CheckBattery
    /// keeps the battery strip hidden, and the Allow and vendor taps do nothing.
    /// </summary>
    readonly IBatteryOptimization? _batt;

    readonly Border _card, _dot;
    readonly LineIcon _dotIcon;
    readonly Label _title, _status, _note, _ident, _proto;
    readonly Border _tripBox;               // поездка — на вкладке подключения
    readonly Label _tripText;
    readonly Button _mainButton;
    /// <summary>
    /// Set on every RefreshCard. OnMainClicked switches on this value, not on live state, so a tap
    /// does what the button last showed.
    /// </summary>
    ConnectAction _action;                 // то, что умеет кнопка сейчас
    /// <summary>
    /// Starts null, so the first RefreshCard always paints the colors.
    /// </summary>
    ConnectKind? _shownKind;               // остальное перекрашиваем только при смене вида
    /// <summary>
    /// Starts null for the same reason: the first refresh always styles the button.
    /// </summary>
    bool? _shownFilled;                   // и свойства самой кнопки — тоже

    readonly Border _battStrip;
    readonly Label _vendor;
    readonly VerticalStackLayout _knownStack;
    readonly Border _knownCard;
    readonly Label _knownEmpty;
    readonly Button _scanButton;
    readonly Label _nearbyNote;
    readonly VerticalStackLayout _foundStack, _namelessStack;
    readonly Label _namelessToggle;
    /// <summary>
    /// _wheelLike is also the insert index for the next wheel row. Wheels fill positions 0 to
    /// _wheelLike-1 of _foundStack and other named devices follow. With two wheels and one other
    /// device, a third wheel goes in at index 2, ahead of the other device.
    /// </summary>
    int _wheelLike, _nameless;            // колёса и неопознанные отдельно — колёса всегда выше
    bool _namelessOpen;
    bool _myScan;                         // поиск запущен с этого листа — только его и останавливать
    /// <summary>
    /// Once set, it changes the scan button text and the nearby note. Nothing on this page resets
    /// it.
    /// </summary>
    bool _scannedOnce;
    /// <summary>
    /// Deadline checked by OnTimer. StartScanAsync sets it to 30 seconds after a start.
    /// </summary>
    DateTime _scanUntil;

    readonly Border _geoStrip;

    readonly Label _logLine;
    readonly Label _linkDiag;             // диагностика линка
    IDispatcherTimer? _timer;
    /// <summary>
    /// Counts timer ticks. Every fifth tick, about every five seconds, the battery and location
    /// checks run again.
    /// </summary>
    int _tick;

    /// <summary>
    /// Keyed by device address, ignoring case, so the same address reported in different case maps
    /// to one row.
    /// </summary>
    readonly Dictionary<string, FoundRow> _found = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Signature of the saved-wheel list as last drawn. RefreshKnown skips the rebuild while it
    /// matches, unless forced.
    /// </summary>
    string _knownSig = "";
    /// <summary>
    /// Holds "area:ExceptionType" keys. Each kind of failure in each area is logged once per page
    /// instance instead of on every tick.
    /// </summary>
    readonly HashSet<string> _warned = [];

    /// <summary>
    /// Body.Add order sets the vertical layout: status card, battery strip, location strip, saved
    /// wheels, nearby devices, log line, link diagnostics.
    /// </summary>
    public WheelConnectPage(WheelSession session)
    {
        InitializeComponent();
        _s = session;
        _batt = IPlatformApplication.Current?.Services?.GetService<IBatteryOptimization>();
        // The last crumb has no action because it stands for this page.
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)), (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)), (L.T("wheel.connect.crumb"), null));
        HeadIcons.Add(new IconButton("pulse", Ui.Soft, L.T("wheel.tab.telemetry"),
            () => Nav.OpenWheelTelemetrySibling(Navigation), 44, 24, Ru.T("wheel.tab.telemetry")));
        HeadIcons.Add(new IconButton("clock", Ui.Soft, L.T("wheel.connect.journal"), JournalAsync, 44, 24, Ru.T("wheel.connect.journal")));

        // карточка состояния — всегда наверху
        _dotIcon = new LineIcon("wheel", Ui.Muted, 22, 1.8);
        // A 44×44 border with corner radius 22 draws as a circle behind the state icon.
        _dot = new Border { WidthRequest = 44, HeightRequest = 44, StrokeThickness = 0, StrokeShape = Ui.Round(22), Content = _dotIcon, VerticalOptions = LayoutOptions.Center };
        _title = new Label { TextColor = Ui.Ink, FontSize = 19, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        _status = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap };
        var titles = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        titles.Add(_title); titles.Add(_status);
        var head = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        head.Add(_dot, 0, 0); head.Add(titles, 1, 0);
        _note = new Label { TextColor = Ui.Soft, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        _ident = new Label { TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        _proto = new Label { TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        _tripText = new Label { TextColor = Ui.Body, FontSize = 13, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap }; // поездка — на вкладке подключения
        var tripFinish = new Button { Text = L.T("notif.nav.action_end"), FontSize = 13, HeightRequest = 36, Padding = new Thickness(14, 0),
            CornerRadius = 10, BackgroundColor = MauiColors.Transparent,
            TextColor = Ui.AccentText, BorderColor = Ui.Edge, BorderWidth = 1, VerticalOptions = LayoutOptions.Center };
        tripFinish.Clicked += OnFinishTripClicked;
        var tripRow = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 8, 8, 8),
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        tripRow.Add(_tripText, 0, 0); tripRow.Add(tripFinish, 1, 0);
        _tripBox = Ui.Card(tripRow, Ui.SurfaceDeep, Ui.Hairline, 12);
        // Hidden until RefreshTrip finds a live or stored open trip.
        _tripBox.IsVisible = false;
        _mainButton = new Button { HeightRequest = 46, CornerRadius = 12, FontSize = 15, FontAttributes = FontAttributes.Bold };
        _mainButton.Clicked += OnMainClicked;
        var cardStack = new VerticalStackLayout { Spacing = 10 };
        cardStack.Add(head); cardStack.Add(_note); cardStack.Add(_ident); cardStack.Add(_proto);
        cardStack.Add(_tripBox); cardStack.Add(_mainButton);
        _card = Ui.Card(cardStack, null, null, 20, new Thickness(16));
        Body.Add(_card);

        // без «не оптимизировать» фон добивают системно. Совет, не экран.
        var battRow = new Grid { ColumnSpacing = 10 };
        battRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        battRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        battRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        battRow.Add(new LineIcon("alert", Ui.Amber, 20, 1.8), 0, 0);
        battRow.Add(new Label { Text = L.T("wheel.connect.doze"), TextColor = Ui.AmberText, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center }, 1, 0);
        var battOff = new Button { Text = L.T("wheel.connect.allow"), FontSize = 13, HeightRequest = 36, Padding = new Thickness(14, 0),
            CornerRadius = 10, BackgroundColor = Ui.WarnTintDeep, TextColor = Ui.Amber, VerticalOptions = LayoutOptions.Center };
        // Failures of the platform request are logged by exception type only. CheckBattery
        // re-evaluates the strip on a later tick or appearance.
        battOff.Clicked += (_, _) => { try { _batt?.RequestIgnore(); } catch (Exception ex) { AppLog.Warn("UI", "подключение: «Разрешить»: " + ex.GetType().Name); } };
        battRow.Add(battOff, 2, 0);
        _vendor = new Label { TextColor = Ui.Amber, FontSize = 12, IsVisible = false, Padding = new Thickness(30, 4, 0, 0) };
        // The vendor line is tappable only when CheckBattery made it visible. Errors from the
        // settings call are ignored.
        Ui.Tap(_vendor, () => { try { _batt?.OpenVendorAutostartSettings(); } catch { } return Task.CompletedTask; }, "автозапуск производителя");
        var battStack = new VerticalStackLayout { Spacing = 0 };
        battStack.Add(battRow); battStack.Add(_vendor);
        _battStrip = Ui.Card(battStack, Ui.WarnTint, Ui.Amber.WithAlpha(0.35f), 14, new Thickness(12, 10));
        _battStrip.IsVisible = false;
        Body.Add(_battStrip);

        // геолокация выключена — сканер скорее всего будет молчать
        var geoRow = new Grid { ColumnSpacing = 10 };
        geoRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        geoRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        geoRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        geoRow.Add(new LineIcon("pin", Ui.Amber, 20, 1.8), 0, 0);
        geoRow.Add(new Label { Text = L.T("wheel.connect.no_geo"), TextColor = Ui.AmberText, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center }, 1, 0);
        var geoOn = new Button { Text = L.T("wheel.connect.allow"), FontSize = 13, HeightRequest = 36, Padding = new Thickness(14, 0),
            CornerRadius = 10, BackgroundColor = Ui.WarnTintDeep, TextColor = Ui.Amber, VerticalOptions = LayoutOptions.Center };
        // Re-checking right after the request hides the strip as soon as location is granted,
        // without waiting for the five-second check.
        geoOn.Clicked += async (_, _) => { await AskLocationAsync(); await CheckPermsAsync(); };
        geoRow.Add(geoOn, 2, 0);
        _geoStrip = Ui.Card(geoRow, Ui.WarnTint, Ui.Amber.WithAlpha(0.35f), 14, new Thickness(12, 10));
        _geoStrip.IsVisible = false;
        Body.Add(_geoStrip);

        // знакомое колесо — нажал и поехал
        var knownHead = new VerticalStackLayout { Spacing = 8 };
        knownHead.Add(Ui.GroupTitle(L.T("wheel.connect.mine")));
        _knownStack = new VerticalStackLayout { Spacing = 0 };
        _knownCard = Ui.Card(_knownStack, null, null, 18);
        _knownEmpty = new Label { Text = L.T("wheel.connect.empty"), TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0) };
        knownHead.Add(_knownCard); knownHead.Add(_knownEmpty);
        Body.Add(knownHead);

        // рядом — по запросу; непустой список живёт до ручного действия, не до таймаута скана
        var nearHead = new Grid();
        nearHead.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        nearHead.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        nearHead.Add(Ui.GroupTitle(L.T("wheel.connect.nearby")), 0, 0);
        _scanButton = new Button { Text = L.T("wheel.connect.scan"), FontSize = 13, HeightRequest = 36, Padding = new Thickness(12, 0),
            CornerRadius = 10, BackgroundColor = MauiColors.Transparent, TextColor = Ui.AccentText, VerticalOptions = LayoutOptions.Center };
        _scanButton.Clicked += async (_, _) => await ScanToggleAsync();
        nearHead.Add(_scanButton, 1, 0);
        _nearbyNote = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0) };
        _foundStack = new VerticalStackLayout { Spacing = 8 };
        _namelessStack = new VerticalStackLayout { Spacing = 8, IsVisible = false };
        _namelessToggle = new Label { TextColor = Ui.Muted, FontSize = 13, Padding = new Thickness(4, 6), IsVisible = false };
        // Flips the expanded state; RefreshNameless then applies the visibility of the toggle and
        // the list.
        Ui.Tap(_namelessToggle, () => { _namelessOpen = !_namelessOpen; RefreshNameless(); return Task.CompletedTask; }, "устройства без имени");
        var nearStack = new VerticalStackLayout { Spacing = 8 };
        nearStack.Add(nearHead); nearStack.Add(_nearbyNote); nearStack.Add(_foundStack); nearStack.Add(_namelessToggle); nearStack.Add(_namelessStack);
        Body.Add(nearStack);

        // последнее сообщение — серым, полный журнал по ⌚
        _logLine = new Label { TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 6, 4, 0) };
        _linkDiag = new Label { TextColor = Ui.Faint, FontSize = 10, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0), IsVisible = false };
        Body.Add(_logLine);
        Body.Add(_linkDiag);

        // On an unsupported device the sections are still built; only the log line explains.
        // RefreshNearby later hides the scan button and blanks the note.
        if (!_s.IsSupported) _logLine.Text = ConnectView.NoteUnsupported;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps each handler attached once, even if OnAppearing runs again
        // without OnDisappearing in between.
        _s.DeviceFound -= OnDeviceFound; _s.DeviceFound += OnDeviceFound;
        _s.Status -= OnStatus; _s.Status += OnStatus;
        _s.ConnectionChanged -= OnConnectionChanged; _s.ConnectionChanged += OnConnectionChanged;
        _s.LinkLostChanged -= OnLinkLost; _s.LinkLostChanged += OnLinkLost;
        _s.TripChanged -= OnTripChanged; _s.TripChanged += OnTripChanged;
        // A full redraw runs first, because session state may have changed while the page was
        // hidden.
        RefreshAll();
        CheckBattery();
        // Fire-and-forget: CheckPermsAsync catches its own exceptions.
        _ = CheckPermsAsync();
        // The timer is created once and reused across appearances; the Tick handler is also
        // detached before being attached.
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick -= OnTimer; _timer.Tick += OnTimer;
        _timer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _s.DeviceFound -= OnDeviceFound;
        _s.Status -= OnStatus;
        _s.ConnectionChanged -= OnConnectionChanged;
        _s.LinkLostChanged -= OnLinkLost;
        _s.TripChanged -= OnTripChanged;
        // Handlers are detached first, so session events stop reaching the page even if stopping
        // the timer throws.
        try { _timer?.Stop(); } catch { }
        // Quiet stop: leaving the page ends only a scan this page started, without logging stop
        // failures.
        StopMyScan(quiet: true);
    }

    void OnTimer(object? sender, EventArgs e)
    {
        try
        {
            _tick++;
            // Runs before the refreshes, so the card and nearby section see the cleared _myScan on
            // the same tick. It fires when the session stopped scanning by itself or the 30-second
            // deadline passed.
            if (_myScan && (!_s.IsScanning || DateTime.UtcNow >= _scanUntil)) StopMyScan(false);
            RefreshCard();
            // While disconnected, the stored open-trip text does not change per second, so it is
            // redrawn only through TripChanged or RefreshAll.
            if (_s.IsConnected) RefreshTrip();      // тикает только пока виден
            RefreshKnown();
            RefreshNearby();
            // Modulo 5 on a one-second tick gives roughly five-second spacing for the two slower
            // platform queries.
            if (_tick % 5 == 0) { CheckBattery(); _ = CheckPermsAsync(); }
        }
        catch (Exception ex) { WarnOnce("обновление", ex); }
    }

    /// <summary>Всё с нуля — при входе: фон между заходами мог сменить «меня».</summary>
    void RefreshAll()
    {
        // The known list is forced here, so it is rebuilt even when its signature matches the last
        // one.
        RefreshCard();
        RefreshTrip();
        RefreshKnown(force: true);
        RefreshNearby();
    }

    /// <summary>Состояние одним снимком — чтобы карточка не расходилась сама с собой.</summary>
    ConnectInput Snapshot()
    {
        // One timestamp serves both the stage description and the RSSI freshness check, so both
        // are judged at the same instant.
        var at = DateTime.UtcNow;
        bool connected = _s.IsConnected;
        var wait = _s.WaitInfo();
        // Defaults to on if the adapter query throws, so a failing query never shows the card as
        // adapter-off.
        bool adapterOn = true;
        try { adapterOn = _s.IsAdapterOn(); } catch { }
        // Что сейчас делает линк — читают и целевой приёмник, и карточка себя:
        // они видят один снимок, иначе тост и вывод расходятся.
        string stage = "";
        // Left empty if describing the link activity throws.
        try { stage = _s.Activity.Describe(at); } catch { }
        return new ConnectInput
        {
            Supported = _s.IsSupported,
            Connecting = Busy(),
            ConnectingName = _connectingName,
            Stage = stage,
            Connected = connected,
            LinkLost = _s.LinkLost,
            Wanted = _s.Wanted,
            Waiting = _s.Waiting,
            AdapterOn = adapterOn,
            WaitFresh = wait.Fresh,
            WaitSec = wait.Remaining,
            Retry = _s.Backoff.Describe(),
            ConnectedTitle = connected ? TitleOf(_s.ConnectedAddress, _s.ConnectedName) : null,
            WishTitle = TitleOf(_s.Wish.Address, _s.Wish.Name),
            LastTitle = LastKnown()?.Title,
            Known = _s.Store.Count,
            HasLive = _s.State.HasLive,
            Rssi = _s.Signal.LastFresh(at),
            Scanning = _myScan && _s.IsScanning,
            ScanBroken = _s.ScanBroken          // скан не тронули, а его обрывает
        };
    }

    /// <summary>Имя, под которым колесо знакомо, если оно сохранено — иначе то, что передал вызывающий.</summary>
    string? TitleOf(string? address, string? fallback)
    {
        try
        {
            // With an address, the saved title wins and the caller's name is used only when the
            // store has no entry. Without an address, or on any exception, the fallback is
            // returned.
            if (!string.IsNullOrEmpty(address))
                return _s.Store.Find(address)?.Title ?? fallback;
            return fallback;
        }
        catch { return fallback; }
    }

    bool SessionConnecting()
    {
        try
        {
            var st = _s.Activity.Stage;
            // Only these three stages count as an attempt in progress; any other stage, or a
            // failure reading it, gives false.
            return st == BleStage.Connecting || st == BleStage.Interviewing || st == BleStage.TransferReady;
        }
        catch { return false; }
    }

    /// <summary>
    /// True during this page's own attempt, or while the session is in a connecting stage and not
    /// yet connected. A TransferReady stage with IsConnected already true is therefore not busy.
    /// </summary>
    bool Busy() => _connecting || (!_s.IsConnected && SessionConnecting());

    void WarnOnce(string what, Exception e)
    {
        if (_warned.Add(what + ":" + e.GetType().Name))
            AppLog.Warn("UI", "подключение: " + what + ": " + e.GetType().Name);
    }

    /// <summary>
    /// An empty ordering throws on index 0, and that exception is turned into null, which callers
    /// treat as having no last wheel.
    /// </summary>
    KnownWheel? LastKnown() { try { return ConnectView.Order(_s.Store.All())[0]; } catch { return null; } }

    /// <summary>Верх экрана: состояние и единственное уместное действие (30.07-f).</summary>
    void RefreshCard()
    {
        try
        {
            var c = ConnectView.Card(Snapshot());
            // Each property is assigned only when it differs, so the one-second refresh does not
            // reassign unchanged values.
            if (_title.Text != c.Title) _title.Text = c.Title;
            if (_status.Text != c.Status) _status.Text = c.Status;
            // The note label is hidden whenever the note text is empty.
            if (_note.Text != c.Note) { _note.Text = c.Note; _note.IsVisible = c.Note.Length > 0; }

            // цвета вида — только при его смене, иначе карточка мигает каждый тик (§4.1)
            if (_shownKind != c.Kind)
            {
                _shownKind = c.Kind;
                (Color bg, Color border, Color dotBg, Color fg) = c.Green
                    ? (Ui.OkTint, Ui.Ok.WithAlpha(0.35f), Ui.Ok.WithAlpha(0.25f), Ui.OkText)
                    : c.Amber
                        ? (Ui.WarnTint, Ui.Amber.WithAlpha(0.35f), Ui.WarnTintDeep, Ui.AmberText)
                        : (Ui.Surface, Ui.EdgeSoft, Ui.SurfaceRaised, Ui.Muted);
                _card.BackgroundColor = bg;
                _card.Stroke = new SolidColorBrush(border);
                _dot.BackgroundColor = dotBg;
                _dotIcon.SetColor(fg);
                _status.TextColor = fg;
            }

            // кнопка: смена действия даёт короткую паузу, чтобы нажатие по старой не сработало на новую (§4.2)
            if (_action != c.Action) _mainQuietUntil = DateTime.UtcNow.AddMilliseconds(TapGuardMs);
            _action = c.Action;
            // Hidden entirely when ConnectView offers no action.
            _mainButton.IsVisible = c.Action != ConnectAction.None;
            if (_mainButton.Text != c.Button) _mainButton.Text = c.Button;
            // Colors, border and fill change only when the filled state flips, not on every tick.
            if (_shownFilled != c.Filled)
            {
                _shownFilled = c.Filled;
                _mainButton.BackgroundColor = c.Filled ? Ui.Accent : MauiColors.Transparent;
                _mainButton.TextColor = c.Filled ? Ui.AccentDeep : Ui.Body;
                _mainButton.BorderColor = c.Filled ? MauiColors.Transparent : Ui.Edge;
                _mainButton.BorderWidth = c.Filled ? 0 : 1;
            }

            // Identity and diagnostics lines are refreshed with every card refresh, which means
            // every timer tick.
            ShowIdentity();
            ShowLinkDiagnostics();
        }
        catch (Exception ex) { WarnOnce("карточка", ex); }
    }

    /// <summary>
    /// 900 ms guard shared by the main button and the scan button.
    /// </summary>
    const int TapGuardMs = 900;
    DateTime _mainQuietUntil;             // тихое действие кнопки — статус видимый (§4.2)
    /// <summary>
    /// Separate from _mainQuietUntil, so using one button does not silence the other.
    /// </summary>
    DateTime _scanQuietUntil;

    async void OnMainClicked(object? sender, EventArgs e)
    {
        // Re-arming the guard on every accepted tap means a burst of taps runs the action only
        // once.
        if (DateTime.UtcNow < _mainQuietUntil) return;   // каждое действие кнопки рождает тост — серия событий, не рука (§4.4)
        _mainQuietUntil = DateTime.UtcNow.AddMilliseconds(TapGuardMs);
        try
        {
            switch (_action)
            {
                case ConnectAction.Disconnect:
                    _s.Disconnect();
                    Note(L.T("wheel.connect.off_note"));
                    break;
                case ConnectAction.Cancel:
                    _s.CancelConnect();
                    Note(L.T("wheel.connect.aborted"));
                    break;
                case ConnectAction.ConnectLast:
                    var last = LastKnown();
                    // If the store emptied between the draw and the tap, LastKnown is null and
                    // only the final redraw happens.
                    if (last != null) { await ConnectAsync(last.Address, last.Name, last.Title); return; }
                    break;
                case ConnectAction.Search:
                    await StartScanAsync();
                    return;
                case ConnectAction.StopSearch:
                    StopMyScan(quiet: false);
                    break;
            }
        }
        catch (Exception ex) { AppLog.Warn("UI", "подключение: главная кнопка: " + ex.GetType().Name); }
        finally { RefreshAll(); }
    }

    /// <summary>
    /// True for the whole page-started attempt. It blocks a second ConnectAsync and feeds Busy,
    /// StateOf and the known-list signature.
    /// </summary>
    bool _connecting;
    string? _connectingName;          // только на время попытки — отказ по имени
    string? _connectingAddress;

    async Task ConnectAsync(string address, string? name, string title)
    {
        // While a page-started attempt runs, later taps on any row or button are ignored.
        if (_connecting) return;
        // Called before the busy check, so an attempt toward another wheel is dropped first; a
        // session still connecting after that leads to the busy note.
        _s.AbortOtherWheelAttempt(address);
        if (SessionConnecting() && !_s.IsConnected)       // колесо не двоиться (обзор 16 §3)
        {
            Note(L.T("wheel.connect.busy"));
            return;
        }
        _connecting = true;
        _connectingAddress = address;
        // Display name priority: title, then advertised name, then address. With title "", name "
        // " and address "AA:BB", the card shows "AA:BB".
        _connectingName = string.IsNullOrWhiteSpace(title) ? (string.IsNullOrWhiteSpace(name) ? address : name!) : title;
        try
        {
            // Any scan this page started is stopped quietly before connecting.
            StopMyScan(quiet: true);
            Note(L.T("wheel.connect.connecting"));                 // не «подключено», пока таким не стало (16 §4.1)
            // Redraws before the await, so the Connecting state appears in the card and the saved
            // rows immediately.
            RefreshCard(); RefreshKnown(force: true); RefreshNearby();
            bool ok = await _s.ConnectAsync(address, name, resume: false);
            // Result note, checked in order: success, then the session's problem text, then the
            // waiting note when the wheel is wanted and awaited, then generic failure.
            Note(ok ? L.T("wheel.connect.ok")
                    : !string.IsNullOrEmpty(_s.LastConnectProblem) ? _s.LastConnectProblem
                    : _s.Wanted && _s.Waiting ? L.T("wheel.connect.waiting")   // колесо призналось: сигнала ещё нет (16 §4.1)
                    : L.T("wheel.connect.failed"));
        }
        finally
        {
            // The flags are cleared even if the session call throws. The exception still reaches
            // the caller, since this method does not catch it.
            _connecting = false;
            _connectingAddress = null;
            _connectingName = null;
            RefreshAll();
        }
    }

    /// <summary>
    /// May arrive off the UI thread; Note marshals the text itself.
    /// </summary>
    void OnStatus(string text)
    {
        Note(text);
        if (!_connecting) return;      // во время попытки статус — повод перечитать карточку
        // The card is re-read only while a page-started attempt runs, and that re-read goes
        // through the main thread.
        MainThread.BeginInvokeOnMainThread(RefreshCard);
    }

    void OnConnectionChanged()
    {
        // RefreshAll touches views, so it is posted to the main thread, and its exceptions are
        // dropped there.
        MainThread.BeginInvokeOnMainThread(() => { try { RefreshAll(); } catch { } });
    }

    void OnLinkLost(bool lost) => MainThread.BeginInvokeOnMainThread(RefreshCard);
    void OnTripChanged() => MainThread.BeginInvokeOnMainThread(RefreshTrip);

    async void OnFinishTripClicked(object? sender, EventArgs e)
    {
        try
        {
            string summary;
            // The prompt summary comes from the live trip when connected, or from the stored open
            // trip otherwise.
            if (_s.IsConnected)
            {
                summary = L.F("wheel.connect.trip_q", _s.TripSummary());
            }
            else
            {
                var open = _s.Trips.LoadOpen();
                // No stored open trip left: the trip row is redrawn, which hides it, and nothing
                // is asked.
                if (open == null) { RefreshTrip(); return; }
                summary = L.F("wheel.connect.trip_q2", TripContinueRule.Summary(open));
            }

            bool go = await DisplayAlert(L.T("app.resume.finish"), summary,
                L.T("notif.nav.action_end"), L.T("common.cancel"));
            if (!go) return;

            // Runs only after the user confirms; cancelling leaves the trip untouched.
            _s.FinishTripAndStartNew();
            RefreshTrip();
        }
        catch (Exception ex) { AppLog.Warn("UI", "подключение: завершить поездку: " + ex.GetType().Name); }
    }

    void RefreshTrip()
    {
        try
        {
            // When connected, the row shows live trip time, distance and segments; the first
            // TripRow argument is false.
            if (_s.IsConnected)
            {
                var tn = _s.TripNow();
                string? text = ConnectView.TripRow(false, tn.Seconds, tn.Meters, _s.TripSegments);
                ShowTrip(text);
                return;
            }
            var snap = _s.Trips.LoadOpen();
            // Otherwise the stored open trip is shown with the first argument true. If none is
            // stored, null hides the row.
            ShowTrip(snap == null ? null : ConnectView.TripRow(true, snap.Seconds, snap.Meters, snap.Segments));
        }
        catch (Exception ex) { WarnOnce("строка поездки", ex); }
    }

    void ShowTrip(string? text)
    {
        // A null text hides the box; the text is set only when shown and changed.
        bool show = text != null;
        if (_tripBox.IsVisible != show) _tripBox.IsVisible = show;
        if (show && _tripText.Text != text) _tripText.Text = text;
    }

    /// <summary>Состояние строки «Мои» по фактам сессии — общее для перерисовки и нажатия пользователя.</summary>
    ConnectView.KnownState StateOf(KnownWheel w)
    {
        // Priority: this page's attempt, then the connected wheel, then the wished wheel while
        // disconnected, then Idle. A connected wheel whose link is lost reads as Awaited, not
        // Here.
        if (_connecting && Same(_connectingAddress, w)) return ConnectView.KnownState.Connecting;
        if (_s.IsConnected && Same(_s.ConnectedAddress, w))
            return _s.LinkLost ? ConnectView.KnownState.Awaited : ConnectView.KnownState.Here;
        // A disconnected but wanted wheel shows as Awaited, so its row is tinted amber like a lost
        // link.
        if (!_s.IsConnected && _s.Wanted && Same(_s.Wish.Address, w)) return ConnectView.KnownState.Awaited;
        return ConnectView.KnownState.Idle;
    }

    /// <summary>Знакомые колёса — `force` после смены набора или комплекта; таймер перерисовывает только время (§5, 30.08-v).</summary>
    void RefreshKnown(bool force = false)
    {
        try
        {
            var at = DateTime.UtcNow;
            var ordered = ConnectView.Order(_s.Store.All());
            var rows = ordered.Select(w => (w, st: StateOf(w))).ToList();
            // The signature covers address, title, name, state, the time-based tag and
            // _connecting. Timer calls rebuild the rows only when one of these changes, such as a
            // tag derived from LastSeenUtc.
            string sig = string.Join("\n", rows.Select(r => r.w.Address + "|" + r.w.Title + "|" + r.w.Name + "|" + r.st
                + "|" + ConnectView.KnownTag(r.st, r.w.LastSeenUtc, at) + "|" + _connecting));
            if (!force && sig == _knownSig) return;
            _knownSig = sig;
            // The list is fully rebuilt rather than patched; a hairline indented 50 separates
            // consecutive rows.
            _knownStack.Children.Clear();
            // The empty-state label and the card swap visibility, so exactly one of them shows.
            _knownCard.IsVisible = rows.Count > 0;
            _knownEmpty.IsVisible = rows.Count == 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) _knownStack.Add(new BoxView
                    { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(50, 0, 0, 0) });
                _knownStack.Add(KnownRow(rows[i].w, rows[i].st, at));
            }
            // найденное, которое стало знакомым, — убрать из секции найденного
            foreach (var addr in _found.Keys.ToList())
                if (ordered.Any(w => string.Equals(w.Address, addr, StringComparison.OrdinalIgnoreCase)))
                    RemoveFound(addr);
        }
        catch (Exception ex) { WarnOnce("мои колёса", ex); }
    }

    View KnownRow(KnownWheel w, ConnectView.KnownState st, DateTime now)
    {
        // Here uses the accent color; Awaited and Connecting use amber; Idle is muted. The icon
        // and tag share this color, except that an Idle tag stays muted.
        Color fg = st switch
        {
            ConnectView.KnownState.Here => Ui.AccentText,
            ConnectView.KnownState.Awaited or ConnectView.KnownState.Connecting => Ui.Amber,
            _ => Ui.Muted
        };
        string kind = ConnectView.KnownKind(w.Nick, w.Name);
        string tag = ConnectView.KnownTag(st, w.LastSeenUtc, now);
        var sub = new FormattedString();
        // The " · " separator is added only when both kind and tag are non-empty.
        if (kind.Length > 0) sub.Spans.Add(new Span { Text = kind + (tag.Length > 0 ? " · " : ""), TextColor = Ui.Muted });
        if (tag.Length > 0) sub.Spans.Add(new Span { Text = tag, TextColor = st == ConnectView.KnownState.Idle ? Ui.Muted : fg });
        // The text views are input-transparent, so taps reach the row's gesture and the more
        // button.
        var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        texts.Add(new Label { Text = w.Title, TextColor = Ui.Ink, FontSize = 16, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, InputTransparent = true });
        texts.Add(new Label { FormattedText = sub, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true });
        var row = new Grid
        {
            Padding = new Thickness(14, 8, 4, 8), MinimumHeightRequest = 58, ColumnSpacing = 14,
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) }
        };
        row.Add(new LineIcon("wheel", fg, 22, 1.8), 0, 0);
        row.Add(texts, 1, 0);
        // A local copy is captured for the more-button closure.
        string addr = w.Address;
        row.Add(new IconButton("more", Ui.Muted, L.T("wheel.connect.more"), () => EditAsync(addr), 44, 24, Ru.T("wheel.connect.more")), 2, 0);
        Ui.Tap(row, async () =>
        {
            // The state is captured when the row is built. The row is rebuilt when the state
            // changes, because the state is part of the signature.
            if (st is ConnectView.KnownState.Here or ConnectView.KnownState.Connecting) return;   // уже здесь / уже идёт (§4.2)
            await ConnectAsync(w.Address, w.Name, w.Title);
        }, "знакомое колесо");
        SemanticProperties.SetDescription(row, w.Title);
        return row;
    }

    async Task EditAsync(string address)
    {
        // Looked up again because the wheel may have been removed since the row was drawn.
        var w = _s.Store.Find(address);
        if (w == null) return;
        string optRename = L.T("wheel.connect.rename"), optForget = L.T("wheel.connect.forget");
        string act = await DisplayActionSheet(w.Title + " · " + w.Address, L.T("common.cancel"), null, optRename, optForget);
        if (act == optRename)
        {
            string? nick = await DisplayPromptAsync(L.T("wheel.connect.nick_title"), L.T("wheel.connect.nick_msg"),
                L.T("common.save"), L.T("common.cancel"), placeholder: w.Name, maxLength: 40, initialValue: w.Nick);
            // Null means the prompt was cancelled; any other text, including an empty one, is
            // passed to SetNick.
            if (nick != null) _s.Store.SetNick(address, nick);
        }
        else if (act == optForget)
        {
            if (await DisplayAlert(L.T("wheel.connect.forget_title"), L.F("wheel.connect.forget_msg", w.Title),
                L.T("notify_watch.clear.yes"), L.T("common.cancel")))
            {
                // If the forgotten wheel is the wished one, the session disconnects before the
                // entry is removed.
                if (_s.Wanted && string.Equals(_s.Wish.Address, address, StringComparison.OrdinalIgnoreCase))
                    _s.Disconnect();                       // забудут — не дожидаться видимости места
                _s.Store.Remove(address);
            }
        }
        // Redraws after every outcome, including Cancel.
        RefreshAll();
    }

    // ---- поиск ----
    // Поиск — только по кнопке; свой скан держим не дольше 30 с.

    async Task ScanToggleAsync()
    {
        // The guard blocks taps during the await and, because it is re-armed in finally, for 900
        // ms after it.
        if (DateTime.UtcNow < _scanQuietUntil) return; // спам по кнопке — тело однократно делает только первая (обзор §4.6)
        _scanQuietUntil = DateTime.UtcNow.AddMilliseconds(TapGuardMs);
        try
        {
            // A tap while this page's scan runs stops the scan; any other tap tries to start one.
            if (_myScan && _s.IsScanning) { StopMyScan(quiet: false); return; }
            await StartScanAsync();
        }
        catch (Exception ex) { WarnOnce("поиск", ex); }
        finally
        {
            RefreshAll();
            _scanQuietUntil = DateTime.UtcNow.AddMilliseconds(TapGuardMs);   // повтор после ответа — всё равно тихо
        }
    }

    async Task StartScanAsync()
    {
        string reason;
        // Checks run in order: plan rules, adapter, location, permissions. Each of the first three
        // failures leaves a note and returns.
        if (!ConnectPlan.CanScan(_s.IsConnected, Busy(), out reason)) { Note(reason); return; }
        if (!_s.IsAdapterOn()) { Note(L.T("wheel.connect.bt_off")); return; }
        // Геолокацию просим сами, до разрешений скана: на старых Android без неё поиск
        // обрывают. Отказ блокирует поиск только на Android младше 12.
        if (!await AskLocationAsync() && DeviceInfo.Platform == DevicePlatform.Android &&
            DeviceInfo.Version.Major < 12)
        {
            Note(L.T("wheel.connect.need_geo")); return;
        }
        // No note is written here if permissions are refused.
        if (!await _s.EnsurePermissionsAsync()) return;
        // «Рядом» очищается перед каждым запуском.
        ClearFound();
        // The scan counts as this page's own only if the start succeeded and the session reports
        // scanning.
        _myScan = _s.StartManualScan(out bool throttled) && _s.IsScanning;
        if (throttled) Note(L.T("wheel.connect.scan_throttled"));   // жать снова бессмысленно — скан не запустится
        // Both are set whether or not the scan actually started.
        _scannedOnce = true;
        _scanUntil = DateTime.UtcNow.AddSeconds(30);
    }

    /// <summary>Остановить свой скан. Чужой (фоновый/точки) трогать нельзя — сводка не для него.</summary>
    void StopMyScan(bool quiet)
    {
        // The flag is cleared before calling the session, so a repeated or re-entrant call does
        // nothing.
        if (!_myScan) return;
        _myScan = false;
        try
        {
            // A running scan is stopped. If it already ended by itself, only its summary is
            // finished.
            if (_s.IsScanning) _s.StopScan();
            else _s.FinishScanSummary();       // скан уже кончился сам — подводим только сводку
        }
        catch (Exception ex) { if (!quiet) AppLog.Warn("UI", "подключение: стоп поиска: " + ex.GetType().Name); }
    }

    void RefreshNearby()
    {
        try
        {
            // The scan button and note reflect only this page's scan.
            bool scan = _myScan && _s.IsScanning;
            // The scan button shows only on supported devices when ConnectPlan allows scanning in
            // the current state.
            bool allow = _s.IsSupported && ConnectPlan.CanScan(_s.IsConnected, Busy(), out _);
            _scanButton.IsVisible = allow;
            string btn = ConnectView.ScanButton(scan, _scannedOnce);
            if (_scanButton.Text != btn) _scanButton.Text = btn;
            // On unsupported devices the note is empty, so it is hidden.
            string note = _s.IsSupported ? ConnectView.NearbyNote(_s.IsConnected, Busy(), scan, _scannedOnce, _found.Count, _s.ScanBroken) : "";
            if (_nearbyNote.Text != note) { _nearbyNote.Text = note; _nearbyNote.IsVisible = note.Length > 0; }
        }
        catch (Exception ex) { WarnOnce("рядом", ex); }
    }

    void OnDeviceFound(object? sender, BleDeviceInfo d)
    {
        // Device reports may come from a non-UI thread; all list changes run on the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (string.IsNullOrEmpty(d.Address)) return;
                // Saved wheels are skipped here; they appear in the saved list instead.
                if (_s.Store.Find(d.Address) != null) return;     // знакомое показывает Store-секция
                int bars = ConnectView.Bars(d.Rssi);
                if (_found.TryGetValue(d.Address, out var existing))
                {
                    // приёмник мог не знать имени вначале, но узнал позже — перенесём
                    if (existing.Nameless && !WheelNameGuess.IsNameless(d.Name)) RemoveFound(d.Address);
                    else
                    {
                        // A repeat report only updates the signal bars, in the color matching the
                        // row kind.
                        existing.Bars.Set(bars, existing.Wheel ? Ui.AccentText : Ui.Muted);
                        return;
                    }
                }
                // Nameless rows go to the collapsible list. A recognized brand marks a wheel,
                // which gets green styling and a place at the top.
                bool nameless = WheelNameGuess.IsNameless(d.Name);
                bool wheel = WheelNameGuess.Brand(d.Name) != null;
                string title = nameless ? L.F("wheel.connect.nameless", ShortAddr(d.Address)) : d.Name.Trim();
                string addr = d.Address;
                // A nameless device passes an empty name, and its tap below falls back to the
                // address.
                string name = nameless ? "" : d.Name.Trim();
                var bar = new SignalBars(); bar.Set(bars, wheel ? Ui.AccentText : Ui.Muted);
                var sub = new Label { Text = ConnectView.FoundSub(d.Name), TextColor = wheel ? Ui.AccentText : Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true };
                var texts = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
                texts.Add(new Label { Text = title, TextColor = wheel ? Ui.Ink : Ui.Soft, FontSize = 15, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, InputTransparent = true });
                texts.Add(sub);
                var row = new Grid
                {
                    ColumnSpacing = 14,
                    ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star) }
                };
                row.Add(bar, 0, 0);
                row.Add(texts, 1, 0);
                var card = Ui.Card(row, wheel ? Ui.OkTint : Ui.Surface, wheel ? Ui.Ok.WithAlpha(0.35f) : Ui.Edge,
                    14, new Thickness(14, 10));
                // The tap connects with the trimmed name as both name and title, or with a null
                // name and the address as title when nameless.
                Ui.Tap(card, () => ConnectAsync(addr, name.Length > 0 ? name : null, name.Length > 0 ? name : addr),
                    "найденное устройство");
                SemanticProperties.SetDescription(card, L.F("wheel.connect.signal_desc", title, d.Rssi));
                // Indexer assignment replaces any entry removed above under the same address.
                _found[addr] = new FoundRow { View = card, Sub = sub, Bars = bar, Wheel = wheel, Nameless = nameless };
                // колёса — вверху списка, перед прочими устройствами (обзор 16 §5)
                if (nameless) { _namelessStack.Add(card); _nameless++; RefreshNameless(); }
                else if (wheel) { _foundStack.Insert(_wheelLike, card); _wheelLike++; }
                else _foundStack.Add(card);
                RefreshNearby();
            }
            catch (Exception ex) { WarnOnce("найденное", ex); }
        });
    }

    /// <summary>
    /// Unknown addresses are ignored. The row is removed from the stack it was added to, and that
    /// stack's counter is decremented.
    /// </summary>
    void RemoveFound(string address)
    {
        if (!_found.TryGetValue(address, out var r)) return;
        _found.Remove(address);
        if (r.Nameless)
        {
            _namelessStack.Remove(r.View);
            // Counters are clamped at zero so the wheel insert index can never go negative.
            _nameless = Math.Max(0, _nameless - 1);
            RefreshNameless();
        }
        else
        {
            _foundStack.Remove(r.View);
            if (r.Wheel) _wheelLike = Math.Max(0, _wheelLike - 1);
        }
    }

    void ClearFound()
    {
        _found.Clear();
        _wheelLike = 0;
        _nameless = 0;
        // The nameless section is collapsed again for the next scan.
        _namelessOpen = false;
        try
        {
            _foundStack.Children.Clear();
            _namelessStack.Children.Clear();
        }
        catch { }
        RefreshNameless();
    }

    void RefreshNameless()
    {
        _namelessToggle.IsVisible = _nameless > 0;
        // The toggle shows only when nameless devices exist; the list opens only if it is expanded
        // and non-empty.
        _namelessToggle.Text = ConnectView.NamelessToggle(_nameless, _namelessOpen);
        _namelessStack.IsVisible = _namelessOpen && _nameless > 0;
    }

    static string ShortAddr(string a)
    {
        // For a six-part address like 11:22:33:44:55:66 this gives "55:66"; a string without a
        // colon is returned whole.
        var p = a.Split(':'); return p.Length >= 2 ? p[p.Length - 2] + ":" + p[p.Length - 1] : a;
    }

    void ShowLinkDiagnostics()
    {
        try
        {
            string stage = _s.Activity.Describe(null);
            string diag = _s.LinkDiagnostics;
            // The stage line comes first; the link diagnostics follow on a second line when
            // present.
            string t = string.IsNullOrEmpty(diag) ? stage : stage + "\n" + diag;
            if (_linkDiag.Text != t) _linkDiag.Text = t;
            _linkDiag.IsVisible = true;
            // The line turns red when it contains ⚠ or the activity looks stuck, and faint
            // otherwise.
            Color c = t.Contains('⚠') || _s.Activity.LooksStuck(null) ? Ui.Red : Ui.Faint;
            if (_linkDiag.TextColor != c) _linkDiag.TextColor = c;
        }
        catch { }
    }

    void ShowIdentity()
    {
        try
        {
            bool connected = _s.IsConnected;
            var id = _s.Identity;
            var parts = new List<string>();
            // Identity lines show only while connected and the session has identity data.
            if (connected && id.HasAny)
            {
                string t = id.Title;                                                    // «Begode 16S»
                // The identity title is skipped when it matches the connected name, ignoring case,
                // to avoid repeating it.
                if (t.Length > 0 && !t.Equals(_s.ConnectedName, StringComparison.OrdinalIgnoreCase)) parts.Add(t);
                if (id.VersionLine.Length > 0) parts.Add(id.VersionLine);
                if (id.Serial.Length > 0) parts.Add(L.F("wheel.connect.serial", id.Serial));
            }
            string text = string.Join(" · ", parts);
            if (_ident.Text != text) _ident.Text = text;
            _ident.IsVisible = text.Length > 0;

            // протокол: не опознанный — янтарным
            var proto = _s.Protocol;
            // The protocol line shows only while connected. It is amber when the protocol is not
            // recognized and muted otherwise.
            _proto.IsVisible = connected;
            if (connected)
            {
                string ptext = proto.Describe();
                if (_proto.Text != ptext) _proto.Text = ptext;
                Color c = proto.Recognized ? Ui.Muted : Ui.Amber;
                if (_proto.TextColor != c) _proto.TextColor = c;
            }
        }
        catch { }
    }

    /// <summary>
    /// Set for the whole request, so a second quick tap returns at once instead of stacking another
    /// request.
    /// </summary>
    bool _geoAsking;                            // второе быстрое нажатие не поставит второй запрос в очередь (обзор §4.5)

    async Task<bool> AskLocationAsync()
    {
        // Off Android, or while a request is already pending, this reports true without asking.
        if (DeviceInfo.Platform != DevicePlatform.Android || _geoAsking) return true;
        _geoAsking = true;
        try
        {
            // The system dialog is requested only when the permission is not already granted. Any
            // exception counts as not granted.
            var st = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (st != PermissionStatus.Granted)
                st = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            return st == PermissionStatus.Granted;
        }
        catch { return false; }
        finally { _geoAsking = false; }
    }

    async Task CheckPermsAsync()
    {
        try
        {
            // На Android геолокация нужна поиску — без неё показываем полосу с просьбой
            if (DeviceInfo.Platform != DevicePlatform.Android) { _geoStrip.IsVisible = false; return; }
            // The strip shows exactly when location is not granted; the visibility is set only on
            // change.
            bool need = (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>()) != PermissionStatus.Granted;
            if (_geoStrip.IsVisible != need) _geoStrip.IsVisible = need;
        }
        catch { }
    }

    void CheckBattery()
    {
        try
        {
            if (_batt == null || !_batt.IsSupported) { _battStrip.IsVisible = false; return; }
            // When the exemption is already granted, the strip hides and the vendor line is left
            // as it was.
            bool ignoring = _batt.IsIgnoringBatteryOptimizations();
            _battStrip.IsVisible = !ignoring;
            if (ignoring) return;                         // исключение уже дано — ничего не просить
            // The vendor autostart line needs both vendor support and a non-empty vendor name.
            bool vendor = _batt.HasVendorAutostart && !string.IsNullOrEmpty(_batt.VendorName);
            _vendor.IsVisible = vendor;
            if (vendor) _vendor.Text = L.F("wheel.connect.vendor", _batt.VendorName);
        }
        catch { }
    }

    /// <summary>
    /// Can be called from any thread. The log line is updated on the main thread and assignment
    /// failures are dropped.
    /// </summary>
    void Note(string text) => MainThread.BeginInvokeOnMainThread(() => { try { _logLine.Text = text; } catch { } });

    async void OnBackClicked(object? sender, EventArgs e)
    {
        // Failures are logged by exception type under the NAV tag.
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "подключение: «назад»: " + ex.GetType().Name); }
    }

    /// <summary>Журнал сессии подключения: последние строки, копирование, очистка.</summary>
    async Task JournalAsync()
    {
        try
        {
            // The last 30 lines are shown; if they are blank, the sheet is replaced by an
            // empty-journal alert.
            string tail = _s.ConnectLog.TailText(30);
            if (string.IsNullOrWhiteSpace(tail))
            {
                await DisplayAlert(L.T("wheel.connect.journal"), L.T("wheel.connect.journal_empty"), L.T("common.ok"));
                return;
            }
            int total = _s.ConnectLog.Count;
            string optTail = L.T("wheel.connect.j_tail"), optCopy = L.T("wheel.connect.j_copy"), optClear = L.T("settings.diag.clear_yes");
            string act = await DisplayActionSheet(L.F("wheel.connect.j_sheet", total), L.T("common.close"), null, optTail, optCopy, optClear);
            // A dismissed sheet returns empty or the close label, and both exit.
            if (string.IsNullOrEmpty(act) || act == L.T("common.close")) return;
            if (act == optTail) { await DisplayAlert(L.F("wheel.connect.j_last", 30), tail, L.T("common.ok")); return; }
            if (act == optCopy)
            {
                // Copy takes the full log text, not just the 30-line tail; the count in the
                // confirmation is the total.
                await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.SetTextAsync(_s.ConnectLog.Text());
                await DisplayAlert(L.T("wheel.connect.journal"), L.F("wheel.connect.j_copied", total), L.T("common.ok"));
                return;
            }
            // The log is cleared only after a second confirmation.
            if (act == optClear && await DisplayAlert(L.T("wheel.connect.j_clear_title"), L.T("wheel.connect.j_clear_msg"),
                L.T("settings.diag.clear_yes"), L.T("common.cancel")))
                _s.ConnectLog.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Keeps a found device's view and signal bars so repeat reports can update them in place. Its
    /// two flags tell RemoveFound which stack and counter the row belongs to.
    /// </summary>
    sealed class FoundRow
    {
        public required Border View { get; init; }
        public required Label Sub { get; init; }
        public required SignalBars Bars { get; init; }
        public required bool Wheel { get; init; }
        public required bool Nameless { get; init; }
    }

    /// <summary>
    /// Compares a saved wheel's address to a possibly null address, ignoring case. A null address
    /// matches only a wheel whose own address is null.
    /// </summary>
    static bool Same(string? a, KnownWheel w) => string.Equals(w.Address, a, StringComparison.OrdinalIgnoreCase);
}
