/*
 * Builds the screen where the rider tunes wheel voice alerts: the threshold rules, the battery
 * cell count and the periodic voice pulse. The constructor lays out the page once, with the rule
 * cards in `_list` and the pulse card in `_pulseHost`. Those two containers stay in place and are
 * refilled by `Rebuild` and `FillPulse` whenever the cell count or a reset changes what they show.
 * Every edit is saved through `WheelAlertSettings` or `WheelPulseSettings` and, where the code
 * calls `Apply`, also pushed into the session's `Alerts` or `Pulse` objects. While the page is
 * visible, a two-second dispatcher timer keeps the battery status current.
 */
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

// Настройка оповещений о колесе: классические пороги и что говорить в голосовом пульсе.
public sealed class WheelAlertsPage : ContentPage
{
    /// <summary>
    /// Session shared by all handlers on this page: connection state, live wheel state, the trip,
    /// the cell info and the alert and pulse engines all come from here.
    /// </summary>
    private readonly WheelSession _s;
    /// <summary>
    /// Holds the rule cards; the instance is added to the page once and `Rebuild` only swaps its
    /// children.
    /// </summary>
    private readonly VerticalStackLayout _list = new VerticalStackLayout { Spacing = 8 };
    /// <summary>
    /// Assigned in `CellsBlock` during construction; the null checks in `RefreshCells` and
    /// `SetMinutes` and similar methods guard any call made before that.
    /// </summary>
    private Label _cellsStatus;
    private Button _cellsSet;
    private Button _cellsClear;
    /// <summary>
    /// Created lazily on first appearance and reused afterwards, so repeated show/hide cycles keep
    /// a single timer.
    /// </summary>
    private Microsoft.Maui.Dispatching.IDispatcherTimer _cellsTimer;
    /// <summary>
    /// Also set as the `?` button's ClassId, so the hint lookup and the button share the same key.
    /// </summary>
    public const string CellsHintKey = "wheel_cells";
    /// <summary>
    /// The same host object sits inside the pulse card for the page's lifetime; `FillPulse` clears
    /// and refills it.
    /// </summary>
    private readonly VerticalStackLayout _pulseHost = new VerticalStackLayout { Spacing = 6 };
    /// <summary>
    /// Recreated on every `FillPulse`; `SetMinutes`, `SetKm` and `RefreshPulse` update whichever
    /// instances are current.
    /// </summary>
    private Label _pulseWhen, _pulseMin, _pulseKm;

    public WheelAlertsPage(WheelSession session)
    {
        _s = session;
        Title = L.T("wheel.tab.alerts");
        Background = Res<Brush>("BrushPageBg");

        var crumb = new Controls.BreadcrumbBar();
        // The last crumb gets a null action because it stands for this page itself.
        crumb.SetPath(
            (L.T("tab.home"), () => Controls.Nav.GoHome(Navigation)),
            (L.T("tab.wheel"), () => Controls.Nav.GoToSection(Navigation)),
            (L.T("wheel.tab.alerts"), null));

        var back = new Button { Text = $"‹ {L.T("control.ui.back")}" };
        back.Style = Res<Style>("HeaderTextButton");
        back.Clicked += (_, __) => Navigation.PopAsync();
        // Auto column for the back button and a star column so the title takes the remaining
        // width.
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
        header.Add(back);
        var titleLab = new Label { Text = L.T("wheel.alerts.header") };
        titleLab.Style = Res<Style>("HeaderTitle");
        Grid.SetColumn(titleLab, 1);
        header.Add(titleLab);

        var col = new VerticalStackLayout { Spacing = 10 };
        col.Add(Note(L.T("wheel.alerts.intro")));
        col.Add(RulesBlock());
        col.Add(_list);
        col.Add(CellsBlock());
        col.Add(PulseBlock());
        // Blocks appear in this order on screen; `_list` is still empty here and is filled by the
        // `Rebuild` call at the end of the constructor.
        col.Add(MissingBlock());

        var reset = new Button
        {
            Text = L.T("wheel.alerts.reset"),
            BackgroundColor = C("SurfaceRaised"), TextColor = C("TextBody"), CornerRadius = 10, HeightRequest = 44,
        };
        // Nothing is reset unless the confirmation dialog returns true; Cancel leaves all settings
        // as they are.
        reset.Clicked += async (_, __) =>
        {
            if (!await DisplayAlert(L.T("wheel.alerts.reset_title"), L.T("wheel.alerts.reset_msg"),
                L.T("wheel.alerts.reset_yes"), L.T("common.cancel"))) return;
            WheelAlertSettings.ResetAll(_s.Alerts);
            WheelPulseSettings.ResetAll(_s.Pulse);
            // Both redraws are needed because existing switches and value labels still hold the
            // pre-reset values.
            Rebuild();
            FillPulse();
        };
        col.Add(reset);

        // Breadcrumb and header rows size to content; the star row gives the scroll view all
        // remaining height.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }, RowSpacing = 10, Padding = new Thickness(14, 10, 14, 12) };
        root.Add(crumb);
        Grid.SetRow(header, 1);
        root.Add(header);
        var scroll = new ScrollView { Content = col };
        Grid.SetRow(scroll, 2);
        root.Add(scroll);
        Content = root;

        // Runs before `Rebuild`, so the cards are drawn from `_s.Alerts` after the stored settings
        // have been applied to it.
        WheelAlertSettings.Apply(_s.Alerts);
        Rebuild();
    }

    /// <summary>
    /// Static explanation card: 3.5 is formatted with one optional decimal in `L.NumCultureRu`,
    /// passed with the raw number to `UnitText.Kmh`, and the result fills the `how_text` template.
    /// </summary>
    private static Border RulesBlock()
    {
        var col = new VerticalStackLayout { Spacing = 4 };
        col.Add(new Label { Text = L.T("wheel.alerts.how"), TextColor = C("GoldBright"), FontSize = 14, FontAttributes = FontAttributes.Bold });
        col.Add(new Label { Text = L.F("wheel.alerts.how_text", UnitText.Kmh(3.5, L.Unit(3.5.ToString("0.#", L.NumCultureRu), "unit.kmh"))), TextColor = C("TextBody"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap });
        return Card(col, teal: true);
    }

    // Секция батареи колеса: выбор числа ячеек, подсказка и живой статус.
    private Border CellsBlock()
    {
        var col = new VerticalStackLayout { Spacing = 8 };

        // Заголовок + кнопка «?» с подсказкой по ключу CellsHintKey.
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        header.Add(new Label { Text = L.T("wheel.alerts.battery"), TextColor = C("GoldBright"), FontSize = 14, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center });
        var hint = new Button
        {
            Text = "?", ClassId = CellsHintKey,
            WidthRequest = 32, HeightRequest = 32, Padding = 0, CornerRadius = 16,
            BackgroundColor = C("SurfaceRaised"), TextColor = C("AccentBright"),
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        // The async click handler swallows any failure from the hint popup, so an exception cannot
        // escape the event.
        hint.Clicked += async (_, __) => { try { await SettingsHints.ShowAsync(this, CellsHintKey); } catch { } };
        Grid.SetColumn(hint, 1);
        header.Add(hint);
        col.Add(header);

        // Starts empty; `RefreshCells` writes its text.
        _cellsStatus = new Label { TextColor = C("TextBody"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        col.Add(_cellsStatus);

        _cellsSet = new Button
        {
            Text = L.T("wheel.alerts.cells_set"),
            BackgroundColor = C("SurfaceRaised"), TextColor = C("AccentBright"), CornerRadius = 10, HeightRequest = 44,
        };
        // Visibility of this button is decided in `RefreshCells`, not here.
        _cellsSet.Clicked += async (_, __) => await PickCellsAsync();
        col.Add(_cellsSet);

        _cellsClear = new Button
        {
            Text = WheelCells.ChoiceFromWheel,
            BackgroundColor = C("SurfaceRaised"), TextColor = C("TextBody"), CornerRadius = 10, HeightRequest = 44,
        };
        // Passes 0, which `SetCells` both stores and forwards to the session.
        _cellsClear.Clicked += (_, __) => SetCells(0);
        col.Add(_cellsClear);

        // Called after all three controls exist, so the first status and button visibility are set
        // before the page is shown.
        RefreshCells();
        return Card(col);
    }

    /// <summary>
    /// Reads connection, live flag and the six-part `CellsInfo` tuple. The status text uses all of
    /// it except `ov`. The set button needs a connection and a non-empty `CellsAddress`; the clear
    /// button needs a connection and `ov &gt; 0`. On an exception only the type name is logged, and
    /// the controls keep their previous state.
    /// </summary>
    private void RefreshCells()
    {
        try
        {
            bool connected = _s.IsConnected;
            bool live = _s.State.HasLive;
            var (n, src, note, fromRaw, reliable, ov) = _s.CellsInfo;
            if (_cellsStatus != null) _cellsStatus.Text = WheelCells.Status(connected, live, n, src, note, fromRaw, reliable);
            if (_cellsSet != null) _cellsSet.IsVisible = _s.IsConnected && _s.CellsAddress.Length > 0;
            if (_cellsClear != null) _cellsClear.IsVisible = _s.IsConnected && ov > 0;
        }
        catch (Exception ex) { AppLog.Warn("UI", "«Оповещения»: батарея колеса: " + ex.GetType().Name); }
    }

    private async Task PickCellsAsync()
    {
        // Repeats the set button's visibility rule, because the connection can drop between the
        // last two-second refresh and the tap.
        if (!_s.IsConnected || _s.CellsAddress.Length == 0) { RefreshCells(); return; }
        var choices = WheelCells.Choices();
        // Action sheet entries are the preset labels plus the "other" entry; the chosen text is
        // matched back to a preset below.
        var actions = choices.Select(c => c.Label).Append(WheelCells.ChoiceOther).ToArray();
        var pick = await DisplayActionSheetAsync(L.T("wheel.alerts.cells_title"), L.T("common.cancel"), null, actions);
        // A dismissed sheet gives null or empty; both that and Cancel end without changes.
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;
        if (pick == WheelCells.ChoiceOther)
        {
            // The prompt advertises 10 to 120; maxLength 3 is just enough for 120.
            var s = await DisplayPromptAsync(L.T("wheel.alerts.cells_q"), L.F("wheel.alerts.cells_msg", 10, 120), L.T("common.save"), L.T("common.cancel"), maxLength: 3, keyboard: Keyboard.Numeric);
            // Text that does not parse, or a number rejected by `WheelCells.Valid`, is dropped
            // silently.
            if (int.TryParse(s, out var n) && WheelCells.Valid(n)) SetCells(n);
            return;
        }
        // The first preset whose label equals the picked text wins; no match does nothing.
        foreach (var c in choices) if (c.Label == pick) { SetCells(c.N); return; }
    }

    // Задаёт ручное число ячеек (0 = автоопределение): правило + запись в сессию + обновление карточек
    // + перестройка правил (пороги в Вольтах перегенерируются под новую батарею).
    private void SetCells(int n)
    {
        // Manual cell counts are stored per wheel address, so with no address there is nothing to
        // key the value to.
        string addr = _s.CellsAddress;
        if (addr.Length == 0) { RefreshCells(); return; }
        WheelAlertSettings.SetManualCells(addr, n);
        // The settings store receives `n` as given, while the session gets 0 for any value
        // `WheelCells.Valid` rejects. For example, `n=0` stores 0 and passes 0.
        _s.SetManualCells(WheelCells.Valid(n) ? n : 0);
        RefreshCells();
        Rebuild();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Refreshes immediately, so the status is current before the first tick two seconds later.
        RefreshCells();
        try
        {     // 2с: батарея колеса может реконнектнуться — обновляем статус
            _cellsTimer ??= Dispatcher.CreateTimer();
            _cellsTimer.Interval = TimeSpan.FromSeconds(2);
            // Unsubscribing before subscribing keeps exactly one handler, even though
            // `OnAppearing` runs on every return to the page.
            _cellsTimer.Tick -= OnCellsTick;
            _cellsTimer.Tick += OnCellsTick;
            _cellsTimer.Start();
        } catch { }
    }

    protected override void OnDisappearing()
    {
        // Stops refreshes while the page is hidden; the same timer instance is restarted in
        // `OnAppearing`.
        try { _cellsTimer?.Stop(); } catch { }
        base.OnDisappearing();
    }

    private void OnCellsTick(object sender, EventArgs e) => RefreshCells();

    // Секция «Голосовой пульс»: как часто и о чём говорит. Тоггл — вкл/выкл всего пульса.
    private Border PulseBlock()
    {
        // Fills `_pulseHost` before it is wrapped in the card, so later `FillPulse` calls redraw
        // inside the same card.
        FillPulse();
        return Card(_pulseHost, teal: true);
    }

    private void FillPulse()
    {
        // Clearing first keeps a second call, such as after reset, from stacking duplicate rows.
        _pulseHost.Clear();
        var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        head.Add(new Label { Text = L.T("settings.voice_pulse.title"), TextColor = C("GoldBright"), FontSize = 15, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center });
        var sw = new Switch { IsToggled = WheelPulseSettings.Enabled, OnColor = C("Accent"), VerticalOptions = LayoutOptions.Center };
        // The master switch saves `Enabled`, reapplies the settings to the session pulse, calls
        // `_s.Pulse.Reset()` and updates the summary line.
        sw.Toggled += (_, e) => { WheelPulseSettings.Enabled = e.Value; WheelPulseSettings.Apply(_s.Pulse); _s.Pulse.Reset(); RefreshPulse(); };
        Grid.SetColumn(sw, 1);
        head.Add(sw);
        _pulseHost.Add(head);
        _pulseHost.Add(new Label { Text = L.T("wheel.alerts.pulse_note"), TextColor = C("TextBody"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap });

        // Сводка — когда пульс сейчас звучит.
        _pulseWhen = new Label { Text = WheelPulseSettings.Describe(), TextColor = C("AccentBright"), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        _pulseHost.Add(_pulseWhen);

        _pulseHost.Add(SubTitle(L.T("wheel.alerts.every_min")));
        _pulseMin = new Label { Text = MinutesText(), TextColor = C("AccentBright"), FontSize = 18, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };
        // The ± buttons step `EveryMinutes` by one with no bounds here; `MinutesText` shows any
        // value ≤ 0 as "not by time". The prompt starts at the current value and ignores
        // non-integer input.
        _pulseHost.Add(StepRow(_pulseMin, () => SetMinutes(WheelPulseSettings.EveryMinutes - 1), () => SetMinutes(WheelPulseSettings.EveryMinutes + 1),
            async () =>
            {
                var s = await DisplayPromptAsync(L.T("wheel.alerts.pulse_time"), L.F("wheel.alerts.pulse_time_msg", 0, 120), L.T("common.save"), L.T("common.cancel"), maxLength: 3, keyboard: Keyboard.Numeric, initialValue: WheelPulseSettings.EveryMinutes.ToString());
                if (int.TryParse(s, out var v)) SetMinutes(v);
            }));

        _pulseHost.Add(SubTitle(L.T(L.Units == Shared.UnitSystem.Imperial ? "wheel.alerts.every_mi" : "wheel.alerts.every_km")));
        _pulseKm = new Label { Text = KmText(), TextColor = C("AccentBright"), FontSize = 18, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };
        // Distance steps are computed by `UnitsRule.PulseStepKm` from the stored kilometres, the
        // direction (−1 or +1) and the unit system; the result is stored in kilometres.
        _pulseHost.Add(StepRow(_pulseKm, () => SetKm(Shared.UnitsRule.PulseStepKm(WheelPulseSettings.EveryKm, -1, L.Units)), () => SetKm(Shared.UnitsRule.PulseStepKm(WheelPulseSettings.EveryKm, 1, L.Units)),
            async () =>
            {
                var mi = L.Units == Shared.UnitSystem.Imperial;
                // Both the 0 and 100 km bounds and the initial value are converted to the user's
                // units and shown with at most one decimal.
                var s = await DisplayPromptAsync(L.T("wheel.alerts.pulse_dist"), L.F(mi ? "wheel.alerts.pulse_dist_msg_mi" : "wheel.alerts.pulse_dist_msg", Shared.UnitsRule.ToUser(Shared.UnitKind.Distance, 0, L.Units).ToString("0.#"), Shared.UnitsRule.ToUser(Shared.UnitKind.Distance, 100, L.Units).ToString("0.#")), L.T("common.save"), L.T("common.cancel"), maxLength: 5, keyboard: Keyboard.Numeric, initialValue: Shared.UnitsRule.ToUser(Shared.UnitKind.Distance, WheelPulseSettings.EveryKm, L.Units).ToString("0.#"));
                // The current culture is tried first, then invariant; the parsed number is in user
                // units and is converted back to kilometres before saving.
                if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var kmv) || double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out kmv)) SetKm(Shared.UnitsRule.FromUser(Shared.UnitKind.Distance, kmv, L.Units));
            }));
        _pulseHost.Add(new Label { Text = L.T("wheel.alerts.both"), TextColor = C("TextMuted"), FontSize = 11, LineBreakMode = LineBreakMode.WordWrap });

        _pulseHost.Add(SubTitle(L.T("wheel.alerts.what_say")));
        // One row per catalog entry: spoken text, optional muted note, and a switch bound to that
        // entry's part.
        foreach (var (part, ru, note) in WheelPulse.Catalog)
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, Margin = new Thickness(0, 2) };
            var texts = new VerticalStackLayout { Spacing = 0 };
            texts.Add(new Label { Text = ru, TextColor = C("TextBody"), FontSize = 14, VerticalOptions = LayoutOptions.Center });
            if (!string.IsNullOrEmpty(note)) texts.Add(new Label { Text = note, TextColor = C("TextMuted"), FontSize = 11, LineBreakMode = LineBreakMode.WordWrap });
            row.Add(texts);
            // Each switch's handler captures its own row's part through `p`.
            var p = part;
            var cb = new Switch { IsToggled = WheelPulseSettings.Has(p), OnColor = C("Accent"), VerticalOptions = LayoutOptions.Center };
            // Saves the part and reapplies the settings to the session pulse; the summary label is
            // not refreshed by this toggle.
            cb.Toggled += (_, e) => { WheelPulseSettings.Set(p, e.Value); WheelPulseSettings.Apply(_s.Pulse); };
            Grid.SetColumn(cb, 1);
            row.Add(cb);
            _pulseHost.Add(row);
        }
        var test = new Button
        {
            Text = L.T("wheel.alerts.how_sound"), BackgroundColor = C("SurfaceRaised"), TextColor = C("Accent"),
            CornerRadius = 10, HeightRequest = 40, FontSize = 13,
        };
        // Проигрывает пробу пульса: по живым данным колеса, а без колеса — на демо-данных.
        test.Clicked += (_, __) =>
        {
            // Applying first makes the sample phrase match the switches as they are now.
            WheelPulseSettings.Apply(_s.Pulse);       // фраза пробы = ТЕКУЩИЕ чекбоксы, а не то, что было при открытии
            string phrase;
            try
            {
                // With live data, the trip distance is `Meters(TripMeters)` divided by 1000 to get
                // kilometres. Without live data, demo state and demo trip are used with a fixed
                // 12.4 km.
                phrase = _s.State.HasLive
                    ? _s.Pulse.Build(_s.State, _s.Trip, _s.Trip.Meters(_s.State.TripMeters) / 1000.0)
                    : _s.Pulse.Build(DemoState(), DemoTrip(), 12.4);
                if (string.IsNullOrEmpty(phrase)) phrase = L.T("voice.walertp.none");   // все пункты выключены
            }
            catch { phrase = L.T("voice.walertp.none"); }
            DiagLog.Write("WHEEL", "пульс: ПРОБА кнопкой «Как это прозвучит» — следующая фраза не пульс", false, null);
            VoiceOut.Speak("WHEEL", phrase, false, false, null);
        };
        _pulseHost.Add(test);
    }

    /// <summary>
    /// Any value ≤ 0 shows the "not by time" text; otherwise the plural form for the count is used,
    /// for example 5 gives `L.N` with 5.
    /// </summary>
    private static string MinutesText() => WheelPulseSettings.EveryMinutes <= 0 ? L.T("wheel.alerts.not_by_time") : L.N("journal.dur.min.n", WheelPulseSettings.EveryMinutes);
    /// <summary>
    /// Converts kilometres to user units rounded to 0.1. Values at least 0.05 away from a whole
    /// number use the fractional template with one decimal; the rest use the whole-number plural.
    /// For example, 2.5 gives the fraction form, and 1.04 rounds to 1.0 and gives the whole form
    /// with 1.
    /// </summary>
    private static string KmText()
    {
        double km = WheelPulseSettings.EveryKm;
        if (km <= 0) return L.T("wheel.alerts.not_by_distance");
        bool mi = L.Units == Shared.UnitSystem.Imperial;
        double u = System.Math.Round(Shared.UnitsRule.ToUser(Shared.UnitKind.Distance, km, L.Units), 1);
        if (System.Math.Abs(u - System.Math.Round(u)) >= 0.05) return L.F(mi ? "wheel.alerts.mi_frac" : "wheel.alerts.km_frac", u.ToString("0.0", L.NumCultureRu));
        return L.N(mi ? "wheel.alerts.mi.n" : "wheel.alerts.km.n", (long)System.Math.Round(u));
    }
    /// <summary>
    /// No clamping here; the value is saved and applied as given, and the label and summary follow.
    /// </summary>
    private void SetMinutes(int n)
    {
        WheelPulseSettings.EveryMinutes = n;
        WheelPulseSettings.Apply(_s.Pulse);
        if (_pulseMin != null) _pulseMin.Text = MinutesText();
        RefreshPulse();
    }
    /// <summary>
    /// Stores kilometres, never user units; callers convert before calling.
    /// </summary>
    private void SetKm(double v)
    {
        WheelPulseSettings.EveryKm = v;
        WheelPulseSettings.Apply(_s.Pulse);
        if (_pulseKm != null) _pulseKm.Text = KmText();
        RefreshPulse();
    }
    /// <summary>
    /// Only the summary line changes; the value labels are updated by their own setters.
    /// </summary>
    private void RefreshPulse() { if (_pulseWhen != null) _pulseWhen.Text = WheelPulseSettings.Describe(); }

    // Демо-данные для пробного пульса, когда колеса нет на связи: 73% на 40S, 25 км/ч.
    private SvState DemoState()
    {
        // Uses the wheel's known cell count when there is one, so the demo voltage, per-cell volts
        // for 73 times the count, fits that pack; otherwise 40.
        int cells = _s.State.Cells > 0 ? _s.State.Cells : 40;
        return new SvState
        {
            HasLive = true, SpeedKmh = 25, CellsOverride = cells,
            VoltageV = BatteryCurve.CellVoltsFor(73) * cells, RestingVolts = BatteryCurve.CellVoltsFor(73) * cells,
            TempC = 34,
        };
    }

    /// <summary>
    /// 1800 moving seconds equals 30 minutes of riding for the sample phrase.
    /// </summary>
    private static WheelTrip DemoTrip() => new() { MovingSeconds = 1800, MaxPwmPercent = 62, WattHours = 200 };

    private static Label SubTitle(string t) => new() { Text = t, TextColor = C("AccentGray"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>
    /// Static card with a heading and explanatory text; it holds no controls.
    /// </summary>
    private static Border MissingBlock()
    {
        var col = new VerticalStackLayout { Spacing = 4 };
        col.Add(new Label { Text = L.T("wheel.alerts.missing"), TextColor = C("AccentGray"), FontSize = 14, FontAttributes = FontAttributes.Bold });
        col.Add(new Label { Text = L.T("wheel.alerts.missing_text"), TextColor = C("TextMuted"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap });
        return Card(col);
    }

    /// <summary>
    /// Rebuilds one card per rule in `_s.Alerts.Rules` order. If anything throws, the list keeps
    /// the cards added before the failure.
    /// </summary>
    private void Rebuild()
    {
        try
        {
            _list.Clear();
            foreach (var r in _s.Alerts.Rules)
            {
                _list.Add(RuleCard(r));
            }
        }
        catch { /* безопасно: экран не важен, если построение упало */ }
    }

    private Border RuleCard(WheelAlertRule r)
    {
        var col = new VerticalStackLayout { Spacing = 6 };

        var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        // Rules with priority 90 or higher get the danger colour for their title.
        head.Add(new Label { Text = r.Title, TextColor = r.Priority >= 90 ? C("Danger") : C("TextBody"), FontSize = 15, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center });
        var sw = new Switch { IsToggled = r.Enabled, OnColor = C("Accent"), VerticalOptions = LayoutOptions.Center };
        // Updates the live rule object and persists the flag under the rule's Kind.
        sw.Toggled += (_, e) => { r.Enabled = e.Value; WheelAlertSettings.SetEnabled(r.Kind, e.Value); };
        Grid.SetColumn(sw, 1);
        head.Add(sw);
        col.Add(head);

        var value = new Label { Text = WheelAlertSettings.Format(r, r.Threshold), TextColor = C("AccentBright"), FontSize = 18, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };
        // The ± buttons move the threshold by `WheelAlertSettings.Step(r)`; tapping the value
        // opens a prompt showing the rule's range and unit.
        col.Add(StepRow(value, () => Bump(r, value, -WheelAlertSettings.Step(r)), () => Bump(r, value, WheelAlertSettings.Step(r)),
            async () =>
            {
                var (lo, hi) = WheelAlertSettings.Range(r);
                var s = await DisplayPromptAsync(r.Title, L.F("wheel.alerts.range", lo.ToString("0.##", L.NumCulture), hi.ToString("0.##", L.NumCulture), r.Unit), L.T("common.save"), L.T("common.cancel"), maxLength: 6, keyboard: Keyboard.Numeric, initialValue: r.Threshold.ToString("0.##"));
                // Current culture is tried before invariant, and whichever parses first feeds
                // `Set`, which clamps the value.
                if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var v)
                    || double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v))
                    Set(r, value, v);
            }));

        if (!string.IsNullOrEmpty(r.Note))
            col.Add(new Label { Text = r.Note, TextColor = C("TextMuted"), FontSize = 11, LineBreakMode = LineBreakMode.WordWrap });

        var test = new Button
        {
            Text = L.T("wheel.alerts.how_sound"), BackgroundColor = C("SurfaceRaised"), TextColor = C("Accent"),
            CornerRadius = 10, HeightRequest = 40, FontSize = 13,
        };
        // Speaks the engine's phrase for this rule's Kind at the threshold currently shown.
        test.Clicked += (_, __) => { var p = _s.Alerts.Phrase(r.Kind, r.Threshold); VoiceOut.Speak("WHEEL", p, true, false, null); };
        col.Add(test);

        return Card(col);
    }

    /// <summary>
    /// For example, a threshold of 20 with a step of 1 leads to `Set(21)`, which is still clamped
    /// to the range.
    /// </summary>
    private void Bump(WheelAlertRule r, Label val, double delta) => Set(r, val, r.Threshold + delta);

    private void Set(WheelAlertRule r, Label val, double v)
    {
        var (lo, hi) = WheelAlertSettings.Range(r);
        // Rounds to two decimals, then clamps. With a range of (0, 50), an input of 55.123 becomes
        // 55.12 and then 50.
        r.Threshold = System.Math.Clamp(System.Math.Round(v, 2), lo, hi);
        WheelAlertSettings.SetThreshold(r.Kind, r.Threshold);
        // The label shows the clamped value, so out-of-range input visibly snaps to the limit.
        val.Text = WheelAlertSettings.Format(r, r.Threshold);
    }

    // строка «− значение +»: тап по числу открывает ввод вручную
    private static Grid StepRow(Label value, Action minus, Action plus, Func<Task> tap)
    {
        Button Step(string t, Action a)
        {
            var b = new Button { Text = t, FontSize = 20, BackgroundColor = C("SurfaceRaised"), TextColor = C("TextBody"), CornerRadius = 10, HeightRequest = 44, Padding = 0 };
            b.Clicked += (_, __) => a();
            return b;
        }
        // Fixed 56-unit columns for the buttons, with the value label taking the middle.
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(56)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(56)) }, ColumnSpacing = 8 };
        var minusB = Step("−", minus); var plusB = Step("+", plus);
        g.Add(minusB);
        Grid.SetColumn(value, 1);
        var tapZone = new TapGestureRecognizer();
        // Any exception from the tap callback is swallowed so the async gesture handler cannot
        // fault the page.
        tapZone.Tapped += async (_, __) => { try { await tap(); } catch { } };
        value.GestureRecognizers.Add(tapZone);
        g.Add(value);
        Grid.SetColumn(plusB, 2);
        g.Add(plusB);
        return g;
    }

    /// <summary>
    /// The teal variant is used for the explanation and pulse cards; the others use the plain brush
    /// and border.
    /// </summary>
    private static Border Card(View content, bool teal = false) => new()
    {
        Background = Res<Brush>(teal ? "BrushCardTeal" : "BrushCard"),
        Stroke = C(teal ? "BorderTeal" : "BorderSubtle"), StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        Padding = new Thickness(12, 10), Content = content,
    };

    private static Label Note(string text) => new() { Text = text, TextColor = C("TextBody"), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };

    /// <summary>
    /// Returns null when there is no current application, the key is missing, or the resource is
    /// not of type `T`.
    /// </summary>
    private static T Res<T>(string key) where T : class =>
        Application.Current?.Resources.TryGetValue(key, out var o) == true ? o as T : null;

    /// <summary>
    /// Falls back to `Controls.Ui.Ink` when the key is missing or its resource is not a `Color`.
    /// </summary>
    private static Color C(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Controls.Ui.Ink;
}
