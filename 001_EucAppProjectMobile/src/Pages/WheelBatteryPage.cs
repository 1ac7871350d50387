/*
 * Shows a wheel's live battery data on a page whose layout is built once in the constructor and
 * then refreshed every 500 ms while the page is visible. The constructor creates the labels,
 * cards, header and breadcrumb and wires a dispatcher timer to Refresh. OnAppearing refreshes at
 * once and starts the timer, and OnDisappearing stops it. Each Refresh reads the session's state,
 * picks the pack to show, fills the pack chips once per multi-pack stretch, and writes labels, the
 * cell table and the sensor chips. Three fields persist between ticks: the chosen pack, whether
 * chips are filled, and the last sensor signature.
 */
#nullable disable
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages
{
    /// <summary>
    /// Battery block for the wheel's live BMS: a snapshot card, the BMS card (cell min/avg/max/Δ
    /// with a pack switch), the BMS temperature card, then the cell table. When both packs report
    /// cells, a segmented control flips which pack is shown. Only decoded fields are shown.
    /// </summary>
    public sealed class WheelBatteryPage : ContentPage
    {
        /// <summary>
        /// Session read fresh on every tick; Refresh uses its State, IsConnected and Trip.
        /// </summary>
        private readonly WheelSession _s;
        /// <summary>
        /// Created in the constructor, started on appearing and stopped on disappearing, so no
        /// ticks run while the page is hidden.
        /// </summary>
        private readonly IDispatcherTimer _timer;
        /// <summary>
        /// One-based pack number, used as packs[_pack - 1]. It changes on a chip tap and is passed
        /// through PickActivePack on every refresh.
        /// </summary>
        private int _pack = 1;
        /// <summary>
        /// True once the chips have been filled for the current stretch in which both packs have
        /// cells. It is cleared when that stretch ends, so the chips are filled again if the second
        /// pack returns.
        /// </summary>
        private bool _chipsShown;
        /// <summary>
        /// Joined temperature readings behind the chips currently in the sensor strip. Starting
        /// empty means the first non-empty reading list always builds chips.
        /// </summary>
        private string _sensorsSig = "";
        /// <summary>
        /// Value labels rewritten by Refresh. The three stub labels hold a message, or empty text
        /// when the message does not apply.
        /// </summary>
        private readonly Label _pct = new Label(), _volts = new Label(), _cell = new Label(),
            _cells = new Label(), _min = new Label(), _avg = new Label(), _max = new Label(),
            _delta = new Label(), _tempNow = new Label(), _tempMax = new Label(), _tempSpread = new Label(),
            _cellsStub = new Label(), _tempStub = new Label(), _stub = new Label();
        /// <summary>
        /// Pack selector row inside the BMS card, made visible only when both packs report cells.
        /// </summary>
        private readonly HorizontalStackLayout _packChips = new HorizontalStackLayout { Spacing = 8 };
        /// <summary>
        /// ShowSensors casts this scroller's Content back to HorizontalStackLayout, so its content
        /// must remain that type.
        /// </summary>
        private readonly ScrollView _sensors;
        private readonly BatteryCellsView _cellsView = new BatteryCellsView();
        private readonly Border _sumCard, _bmsCard, _tempCard, _cellsCard;

        public WheelBatteryPage(WheelSession s)
        {
            _s = s;
            Title = L.T("wheel.bat.title");
            Background = Ui.PageBrush(); BackgroundColor = Ui.Bg;
            // The shell navigation bar is hidden, and the page supplies its own header row and
            // breadcrumb instead.
            Shell.SetNavBarIsVisible(this, false);
            // With the nav bar gone, top padding equal to the status bar height keeps content
            // below it.
            Padding = new Thickness(0, Ui.StatusBarHeight(), 0, 0);

            // Path Home > Wheel > Telemetry > Battery, custom header with a back button,
            // and a tile that opens Telemetry.
            var breadcrumb = new BreadcrumbBar();
            // The last crumb has a null action because it names the current page.
            breadcrumb.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
                (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
                (L.T("wheel.tab.telemetry"), () => Nav.OpenWheelTelemetrySibling(Navigation)),
                (L.T("wheel.bat.title"), null));
            var back = new Button { Text = "‹ " + L.T("control.ui.back"), Style = Res<Style>("HeaderTextButton") };
            // The task from Nav.Back is discarded, so the click handler does not wait for it.
            back.Clicked += (_, __) => _ = Nav.Back(Navigation, this);
            var headerRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            headerRow.Add(back);
            var headerTitle = new Label { Text = L.T("wheel.bat.title"), Style = Res<Style>("HeaderTitle"), VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(headerTitle, 1);
            headerRow.Add(headerTitle);
            var pulseTile = new IconButton("pulse", Ui.AccentText, L.T("wheel.tab.telemetry"), () => Nav.OpenWheelTelemetry(Navigation), 44, 24, LangBook.Ru.T("wheel.tab.telemetry"));
            Grid.SetColumn(pulseTile, 2);
            headerRow.Add(pulseTile);

            // Snapshot card, BMS card, temperature card, cells table.
            var sumGrid = new Grid
            {
                ColumnDefinitions = { Star(), Star(), Star(), Star() },
                ColumnSpacing = 6,
            };
            Put(sumGrid, 0, L.T("wheel.bat.pct"), _pct);
            Put(sumGrid, 1, L.T("wheel.bat.volts"), _volts);
            Put(sumGrid, 2, L.T("wheel.bat.per_cell"), _cell);
            Put(sumGrid, 3, L.T("wheel.bat.cells"), _cells);
            // Snapshot card: four equal columns for percent, pack voltage, voltage per cell and
            // cell count.
            _sumCard = Ui.Card(sumGrid);

            var minMax = new Grid // Min/Avg/Max/Δ
            {
                ColumnDefinitions = { Star(), Star(), Star(), Star() },
                ColumnSpacing = 6,
            };
            // Each value label's colour matches its legend dot below: red for min, OK colour for
            // avg, sky for max.
            Put(minMax, 0, L.T("wheel.bat.min"), _min, Ui.Red);
            Put(minMax, 1, L.T("wheel.bat.avg"), _avg, Ui.OkText);
            Put(minMax, 2, L.T("wheel.bat.max"), _max, Ui.Sky);
            Put(minMax, 3, L.T("wheel.bat.delta"), _delta, Ui.Ink);
            var legend = new HorizontalStackLayout { Spacing = 14, HorizontalOptions = LayoutOptions.Center };
            legend.Add(Legend(Ui.Red, L.T("wheel.bat.legend_min")));
            legend.Add(Legend(Ui.OkText, L.T("wheel.bat.legend_avg")));
            legend.Add(Legend(Ui.Sky, L.T("wheel.bat.legend_max")));
            var bmsBody = new VerticalStackLayout { Spacing = 12 };
            bmsBody.Add(minMax);
            bmsBody.Add(legend);
            bmsBody.Add(_packChips);
            _bmsCard = Ui.Card(bmsBody);

            var tempHeader = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            };
            tempHeader.Add(new Label { Text = L.T("wheel.bat.temp_title"), FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Ui.Ink, VerticalOptions = LayoutOptions.Center });
            var cTemp = new LineIcon("chevron", Ui.Chevron, 18, 1.8) { VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(cTemp, 1);
            tempHeader.Add(cTemp);

            var tempGrid = new Grid
            {
                ColumnDefinitions = { Star(), Star(), Star() },
                ColumnSpacing = 6,
            };
            Put(tempGrid, 0, L.T("wheel.bat.temp_now"), _tempNow);
            Put(tempGrid, 1, L.T("wheel.bat.temp_max"), _tempMax);
            Put(tempGrid, 2, L.T("wheel.bat.temp_spread"), _tempSpread);
            // Separate BMS temperature sensors, shown only when there is any reading.
            var sensorStrip = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(0, 2) };
            // Fixed at 34 high and hidden until ShowSensors has at least one reading.
            _sensors = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = sensorStrip, HeightRequest = 34, IsVisible = false };
            var tempBody = new VerticalStackLayout { Spacing = 10 };
            tempBody.Add(tempHeader);
            tempBody.Add(tempGrid);
            tempBody.Add(_sensors);
            tempBody.Add(_tempStub);
            _tempCard = Ui.Card(tempBody);
            // Tapping anywhere on the temperature card opens the chart for the BatteryTemp widget.
            Ui.Tap(_tempCard, () => Nav.OpenWheelParamChart(Navigation, WheelWidgetKind.BatteryTemp), LangBook.Ru.T("wheel.bat.temp_title"));

            var cellsBody = new VerticalStackLayout { Spacing = 8 };
            cellsBody.Add(_cellsView);
            cellsBody.Add(_cellsStub);
            _cellsCard = Ui.Card(cellsBody);

            var root = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };
            root.Add(breadcrumb);
            root.Add(headerRow);
            root.Add(_stub);
            root.Add(Ui.GroupTitle(L.T("wheel.bat.title")));
            root.Add(_sumCard);
            root.Add(_bmsCard);
            root.Add(_tempCard);
            root.Add(Ui.GroupTitle(L.T("wheel.bat.cells_title")));
            root.Add(_cellsCard);

            // The whole stack scrolls vertically as one piece.
            Content = new ScrollView { Content = root };
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(500);
            // Dispatcher timer ticks run on the UI thread, so Refresh can touch views directly.
            _timer.Tick += (_, _) => Refresh();
        }

        /// <summary>
        /// Refreshing before starting the timer fills the values at once instead of after the first
        /// 500 ms.
        /// </summary>
        protected override void OnAppearing() { base.OnAppearing(); Refresh(); _timer.Start(); }
        protected override void OnDisappearing() { _timer.Stop(); base.OnDisappearing(); }

        private void Refresh()
        {
            // If any step throws, only the exception type is logged and the rest of that pass is
            // skipped; the next tick tries again.
            try
            {
            var state = _s.State;
            var connected = _s.IsConnected;
            // Shows the no-wheel message while disconnected and clears it once connected.
            Set(_stub, connected ? "" : L.T("wheel.bat.no_wheel"));
            var hasBms = connected && state.BatteryKnown;

            // Percent is rounded to a whole number, e.g. 87.6 becomes "88". It shows a dash
            // without a connection or known BMS data.
            Set(_pct, hasBms ? L.F("wheel.bat.pct_val", state.BatteryPercent.ToString("0", L.NumCulture)) : "—");
            // When disconnected, a null state is passed and WheelWidgets.Value decides what to
            // show.
            Set(_volts, L.F("unit.value", WheelWidgets.Value(WheelWidgetKind.Voltage, connected ? state : null, _s.Trip, state.Cells, 0, connected), WheelWidgets.UnitFor(WheelWidgetKind.Voltage)));
            Set(_cell, L.F("unit.value", WheelWidgets.Value(WheelWidgetKind.CellVolts, connected ? state : null, _s.Trip, state.Cells, 0, connected), WheelWidgets.UnitFor(WheelWidgetKind.CellVolts)));
            // Cell count appears only when connected and above zero.
            Set(_cells, connected && state.Cells > 0 ? state.Cells.ToString(L.NumCulture) : "—");

            var packs = state.BmsPacks;
            // Reads index 0 and index 1, so BmsPacks must hold at least two entries.
            var hasP1 = connected && packs[0].HasCells;
            var hasP2 = connected && packs[1].HasCells;
            // Clamp the shown pack to one that actually has cells, so a stale manual choice of
            // pack 2 can't show its min/max/Δ while only pack 1 reports cells.
            _pack = BatteryViewRule.PickActivePack(_pack, hasP1, hasP2);
            // The summary is null while disconnected. When BuildSummary returns null while
            // connected, the no-cells message appears below.
            var pack = connected ? BatteryViewRule.BuildSummary(packs[_pack - 1]) : null;
            var multi = hasP1 && hasP2;
            _packChips.IsVisible = multi;
            // Chips are filled only on the first refresh of a multi-pack stretch, not on every
            // tick. A tap sets _pack and refreshes at once instead of waiting up to 500 ms.
            if (multi && !_chipsShown)
            {
                _chipsShown = true;
                Chips.Fill(_packChips, new[] { 1, 2 }, v => v == _pack, v => L.T(v == 1 ? "wheel.bat.pack1" : "wheel.bat.pack2"), L.T("wheel.bat.packs"), v =>
                {
                    _pack = v;
                    Refresh();
                });
            }
            else if (!multi) _chipsShown = false;
            var cellUnit = WheelWidgets.UnitFor(WheelWidgetKind.CellVolts);
            // Cell voltages use three decimals, e.g. 3.9125 shows as 3.913 in the user's culture.
            // Delta is shown as whole millivolts.
            Set(_min, pack == null ? "—" : L.F("unit.value", pack.MinV.ToString("0.000", L.NumCulture), cellUnit));
            Set(_avg, pack == null ? "—" : L.F("unit.value", pack.AvgV.ToString("0.000", L.NumCulture), cellUnit));
            Set(_max, pack == null ? "—" : L.F("unit.value", pack.MaxV.ToString("0.000", L.NumCulture), cellUnit));
            Set(_delta, pack == null ? "—" : L.F("unit.value", pack.DeltaMv.ToString("0", L.NumCulture), L.T("wheel.bat.unit_mv")));
            // The cell table also receives null while disconnected.
            _cellsView.Update(pack);
            Set(_cellsStub, connected && pack == null ? L.T("wheel.bat.no_cells") : "");

            var hasTemp = connected && state.HasBatteryTemp;
            Set(_tempNow, hasTemp ? Temp(state.BatteryTempC) : "—");
            Set(_tempMax, hasTemp ? Temp(state.BatteryTempMaxC) : "—");
            // Spread is max minus min, e.g. 34 °C and 29 °C give 5, converted as a difference by
            // TempSpread.
            Set(_tempSpread, hasTemp ? TempSpread(state.BatteryTempMaxC - state.BatteryTempMinC) : "—");
            Set(_tempStub, connected && !hasTemp ? L.T("wheel.bat.no_temp") : "");
            // NaN as the fallback tells ShowSensors that there is no single reading to use.
            ShowSensors(pack, hasTemp ? state.BatteryTempC : double.NaN);
            }
            catch (Exception ex) { AppLog.Warn("UI", "батарея: обновление — " + ex.GetType().Name); }
        }

        /// <summary>
        /// The separate temperature sensors, one chip each. When the active pack carries none,
        /// the lone reading is shown as a single chip. Rebuilt only when the readings change.
        /// </summary>
        private void ShowSensors(BatteryPackSummary pack, double fallbackC)
        {
            // Prefers the active pack's per-sensor temperatures. Only when those are null or empty
            // does it use the lone fallback reading as one chip.
            var temps = pack?.TempsC;
            if (temps == null || temps.Length == 0)
            {
                if (!double.IsNaN(fallbackC)) temps = new[] { fallbackC };
            }
            // Signature of the readings, e.g. {31.5, 32} gives "31.5|32". The chips are rebuilt
            // only when this string changes, not on every tick.
            var sig = temps == null ? "" : string.Join("|", temps);
            var any = !string.IsNullOrEmpty(sig);
            _sensors.IsVisible = any;
            // With no readings the strip is hidden but neither cleared nor reset, so its old chips
            // stay behind. If the same readings return, they are shown again without a rebuild.
            if (!any || sig == _sensorsSig) return;
            _sensorsSig = sig;
            var strip = (HorizontalStackLayout)_sensors.Content;
            strip.Children.Clear();
            // Chips are numbered from 1 in the order of the readings.
            for (var i = 0; i < temps.Length; i++)
                strip.Add(Chip(L.F("wheel.bat.sensor", (i + 1).ToString(L.NumCulture), Temp(temps[i]))));
        }

        /// <summary>
        /// Converts an absolute Celsius reading to the user's unit and shows at most one decimal,
        /// e.g. 31.27 becomes "31.3". NaN becomes a dash.
        /// </summary>
        private static string Temp(double c) =>
            double.IsNaN(c) ? "—" : UnitsRule.ToUser(UnitKind.Temperature, c, L.Units).ToString("0.#", L.NumCulture) + " " + WheelWidgets.UnitFor(WheelWidgetKind.BatteryTemp);

        /// <summary>
        /// Max − min across the sensors, in the user's units. It is a difference between two
        /// temperature readings — not an absolute temperature — so it converts the delta directly
        /// (a 5 °C spread is 9 °F; the +32 offset of the absolute conversion does not apply).
        /// </summary>
        private static string TempSpread(double deltaC) =>
            double.IsNaN(deltaC) ? "—"
                : BatteryViewRule.TempDeltaToUser(deltaC, L.Units).ToString("0.#", L.NumCulture) + " " +
                  WheelWidgets.UnitFor(WheelWidgetKind.BatteryTemp);

        /// <summary>Assign only on change.</summary>
        private static void Set(Label l, string text) { if (l.Text != text) l.Text = text; }
        private static ColumnDefinition Star() => new ColumnDefinition(GridLength.Star);
        /// <summary>
        /// Restyles the passed value label itself (18 pt bold, centred, default colour Ui.Ink) and
        /// stacks it under a small muted caption. The caption is truncated at the tail in the given
        /// grid column.
        /// </summary>
        private static void Put(Grid g, int col, string caption, Label value,
            Color color = null)
        {
            value.FontSize = 18; value.FontAttributes = FontAttributes.Bold;
            value.TextColor = color ?? Ui.Ink; value.HorizontalOptions = LayoutOptions.Center;
            var cell = new VerticalStackLayout { Spacing = 2 };
            cell.Add(new Label { Text = caption, FontSize = 11, TextColor = Ui.Muted,
                HorizontalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation });
            cell.Add(value);
            Grid.SetColumn(cell, col); g.Add(cell);
        }

        /// <summary>
        /// An 8×8 box with corner radius 4 draws a round dot beside the legend text.
        /// </summary>
        private static View Legend(Color c, string text)
        {
            var dot = new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 4, Color = c, VerticalOptions = LayoutOptions.Center };
            var h = new HorizontalStackLayout { Spacing = 5 };
            h.Add(dot);
            h.Add(new Label { Text = text, FontSize = 12, TextColor = Ui.Muted, VerticalOptions = LayoutOptions.Center });
            return h;
        }

        /// <summary>
        /// Bordered rounded label used for each temperature sensor chip.
        /// </summary>
        private static View Chip(string text) => new Border
        {
            Stroke = Ui.EdgeSoft, StrokeThickness = 1, StrokeShape = Ui.Round(10),
            Padding = new Thickness(8, 4),
            Content = new Label { Text = text, FontSize = 12, TextColor = Ui.Ink, VerticalOptions = LayoutOptions.Center },
        };

        /// <summary>
        /// Looks up an app-wide resource by key and casts it. A missing key or a value of another
        /// type throws here, while the constructor runs.
        /// </summary>
        private static T Res<T>(string key) => (T)Microsoft.Maui.Controls.Application.Current.Resources[key];
    }
}
