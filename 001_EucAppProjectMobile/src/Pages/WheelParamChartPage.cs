/*
 * Shows a history chart for one to four chosen wheel metrics, with a small overview strip for
 * zooming and one value card per metric. The page loads samples for the selected time window on a
 * background thread and builds a model from them. `Push` then sends that model to the chart, the
 * scrubber and the cards. Zoom gestures are debounced and rebuild the model from the cached
 * samples without reading files again. A generation counter drops results from superseded runs,
 * and the `_loading` flag together with two pending flags queues new triggers until the current
 * run ends. A one-second timer reloads short windows while the view is unzoomed and the cursor is
 * not pinned.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Окно «Графики»: график выбранного параметра истории во времени и карточки значений метрик.
/// Под графиком — мини-обзор параметра по всему диапазону с полоской-скраббером для зума,
/// кнопка «↔» — сброс зума. Можно выбрать до 4-х метрик, у каждой своя карточка
/// (в ландшафте — карточки левой колонкой, графики — справа).
/// Сэмплы окна кэшируются (<see cref="_rawSamples"/>): при зуме модель перестраивается из кэша
/// без чтения файлов; смена окна или набора метрик даёт полную перезагрузку.
/// </summary>
public sealed partial class WheelParamChartPage : ContentPage
{
    /// <summary>
    /// Session passed in by the caller; only its `ParamHistory` is used, for reading sample ranges
    /// and listing history files.
    /// </summary>
    private readonly WheelSession _s;
    /// <summary>
    /// Ticks once a second to call `LiveTick`; it is started in `OnAppearing` and stopped in
    /// `OnDisappearing`, so no reloads happen while the page is hidden.
    /// </summary>
    private readonly IDispatcherTimer _timer;

    // ——— состояние ———
    private readonly List<WheelWidgetKind> _kinds;   // 1..4 выбранных метрик(и)
    /// <summary>
    /// Index into `_kinds`; `RefreshChrome` clamps it to the last index, and it tells the chart
    /// which track to emphasise.
    /// </summary>
    private int _active;                             // индекс сфокусированной карточки
    /// <summary>
    /// Changed only through `SetWindow`, which also resets zoom and cursor and forces a full reload
    /// from files.
    /// </summary>
    private ParamChartWindow _window;
    private ParamChartStyle _style;
    /// <summary>
    /// Zoom as fractions of the whole loaded range, 0 to 1; 0 and 1 mean the full range. Both are
    /// passed to `BuildMulti` and to the scrubber.
    /// </summary>
    private double _zoomFrom, _zoomTo = 1;
    /// <summary>
    /// `Push` resets this to -1 when a new model has fewer samples than the stored index.
    /// </summary>
    private int _cursor = -1;                        // индекс сэмпла под курсором (-1 — последний)
    /// <summary>
    /// Set when the user moves the chart cursor; while set, `LiveTick` skips reloads. Zoom, window
    /// change, zoom reset and metric-set change clear it.
    /// </summary>
    private bool _cursorPinned;
    /// <summary>
    /// Written only by a `LoadAsync` run that is still current; `RebuildAsync` reads it to rebuild
    /// the model without file access.
    /// </summary>
    private IReadOnlyList<ParamSample> _rawSamples = Array.Empty<ParamSample>();
    /// <summary>
    /// Null until the first load finishes; the chart and cards then show their empty state.
    /// </summary>
    private ParamMultiChartModel? _model;
    /// <summary>
    /// Updated in the `SizeChanged` handler, which calls `ApplyLayout` only when this value flips.
    /// </summary>
    private bool _landscape;
    // очередь работы: полная перезагрузка и перестройка из кэша бампят _loadGen; пока идёт
    // работа (_loading), новые триггеры только ставят флаги дозапуска (см. DrainPending).
    private bool _loading;
    /// <summary>
    /// Every `LoadAsync` and `RebuildAsync` run increments this; a run whose captured value no
    /// longer matches discards its result and leaves the queue alone.
    /// </summary>
    private int _loadGen;      // поколение текущей загрузки/перестройки
    /// <summary>
    /// Set when a zoom rebuild is requested during a run; `DrainPending` runs it afterwards unless
    /// a reload is also pending.
    /// </summary>
    private bool _rebuildPending;
    /// <summary>
    /// Set when a live tick arrives during a run; `DrainPending` gives it priority over a pending
    /// rebuild.
    /// </summary>
    private bool _reloadPending;

    // ——— вьюшки ———
    private readonly Grid _root;
    private readonly Grid _head;
    private readonly BreadcrumbBar _crumbs;
    private readonly Label _title;
    private readonly Button _zoomReset;
    private readonly Label _metricsText;
    private readonly IconButton _batIcon;
    private readonly ScrollView _chips;
    private readonly HorizontalStackLayout _chipsHost;
    private readonly ParamChartView _chart;
    private readonly RangeScrubberView _scrubber;
    private readonly VerticalStackLayout _cardsHost;
    private readonly ScrollView _cardsScroll;
    private readonly Border _emptyCard;
    /// <summary>
    /// One entry per card, in the same order as `_kinds`; cleared and refilled by `RebuildCards`.
    /// </summary>
    private readonly List<CardBox> _boxes = new();

    /// <summary>
    /// Holds the labels and bar of one card, so `FillCard` can change text in place without
    /// rebuilding the views.
    /// </summary>
    private sealed class CardBox
    {
        /// <summary>
        /// Index into both `_kinds` and `_model.Tracks`.
        /// </summary>
        public int Track;
        public Label[] Vals = Array.Empty<Label>();        // одно значение или Макс/Сред/Мин у температуры
        public MetricRangeBarView Bar = new();
        public Label MinL = new(), AvgL = new(), MaxL = new();
    }

    /// <summary>
    /// Small tolerances keep near-full ranges unzoomed: for example, 0.001 to 0.999 counts as not
    /// zoomed, while 0.01 to 1 counts as zoomed.
    /// </summary>
    private bool Zoomed => _zoomFrom > 0.002 || _zoomTo < 0.998;

    public WheelParamChartPage(WheelSession session, WheelWidgetKind initialKind)
    {
        _s = session;
        // A kind that cannot be charted falls back to `Speed`, so the list never starts with an
        // unsupported metric.
        if (!WheelWidgets.SupportsChart(initialKind)) initialKind = WheelWidgetKind.Speed;
        _kinds = new List<WheelWidgetKind> { initialKind };
        _active = 0;
        // The same title also becomes the last breadcrumb, which has no action attached.
        Title = WheelWidgets.Info(initialKind).Title;

        _root = new Grid();
        Background = Ui.PageBrush();
        BackgroundColor = Ui.Bg;
        Shell.SetNavBarIsVisible(this, false);
        Padding = new Thickness(0, Ui.StatusBarHeight(), 0, 0);

        _crumbs = new BreadcrumbBar();
        _crumbs.SetPath(new (string, Func<Task>?)[]
        {
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),   // корень Shell
            (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
            (L.T("wheel.tab.telemetry"), () => Nav.OpenWheelTelemetrySibling(Navigation)),
            (Title, null),
        });

        // Goes back through `Nav.Back`; the returned task is not awaited.
        var backBtn = new Button { Text = "‹ " + L.T("control.ui.back") };
        // `Res` indexes the app resources directly, unlike the optional lookup used for the
        // zoom-reset style below.
        backBtn.Style = Res<Style>("HeaderTextButton");
        backBtn.Clicked += (_, _) => _ = Nav.Back(Navigation, this);

        _title = new Label { Text = Title, VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 };
        _title.Style = Res<Style>("HeaderTitle");

        // сброс зума — иконка без фона, видна только при активном зуме
        _zoomReset = new Button { Text = "↔", WidthRequest = 40, HeightRequest = 40, Padding = 0,
            BackgroundColor = Colors.Transparent, TextColor = Ui.AccentText, FontSize = 20,
            IsVisible = false };
        // This style is applied only if the resource exists and is a `Style`; otherwise the inline
        // properties above are all it has.
        if (Application.Current?.Resources.TryGetValue("BackButton", out var br) == true && br is Style bs)
            _zoomReset.Style = bs;
        SemanticProperties.SetDescription(_zoomReset, L.T("pchart.zoom_reset"));
        _zoomReset.Clicked += (_, _) => ResetZoom();

        // пилюля «набор метрик» в шапке: открывает ActionSheet с галочками (тап повтором убирает метрику)
        _metricsText = new Label { TextColor = Ui.Ink, FontSize = 12, FontAttributes = FontAttributes.Bold };
        var metricsPill = new Border { StrokeShape = Ui.Round(15), Stroke = new SolidColorBrush(Ui.Edge),
            StrokeThickness = 1, BackgroundColor = Ui.Surface, Padding = new Thickness(10, 0),
            HeightRequest = 30, VerticalOptions = LayoutOptions.Center, Content = _metricsText };
        // Tapping the pill opens the metric picker; the last argument is the log text, not the
        // display text.
        Ui.Tap(metricsPill, OnPickMetricsAsync, LangBook.Ru.T("pchart.pick.title"));
        SemanticProperties.SetDescription(metricsPill, L.T("pchart.pick.title"));

        var infoBtn = new IconButton("info", Ui.Soft, L.T("pchart.info.title"), OnInfoAsync,
            size: 40, iconSize: 20, logAs: LangBook.Ru.T("pchart.info.title"));
        // значок батареи — в шапке, видим только для метрик, связанных с батареей
        _batIcon = new IconButton("battery", Ui.Soft, L.T("wheel.bat.title"),
            () => Nav.OpenWheelBattery(Navigation), size: 40, iconSize: 20,
            logAs: LangBook.Ru.T("wheel.bat.title")) { IsVisible = false };

        // шапка = одна строка: назад | заголовок | сброс зума | метрики | инфо | батарея
        _head = new Grid { ColumnSpacing = 2, Padding = new Thickness(12, 4, 8, 0) };
        // Six header columns: only the title column stretches, and the others size to their
        // content.
        _head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _head.Add(backBtn, 0, 0);
        _head.Add(_title, 1, 0);
        _head.Add(_zoomReset, 2, 0);
        _head.Add(metricsPill, 3, 0);
        _head.Add(infoBtn, 4, 0);
        _head.Add(_batIcon, 5, 0);

        // чипы диапазона + стиль — горизонтальная полоса
        _chips = new ScrollView { Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never, Content = _chipsHost = new HorizontalStackLayout
            { Spacing = 8, Padding = new Thickness(16, 2), VerticalOptions = LayoutOptions.Center }, HeightRequest = 48 };
        // The chart raises `CursorChanged` when the user moves the cursor; the scrubber raises
        // `ZoomChanged` when the user drags it.
        _chart = new ParamChartView();
        _scrubber = new RangeScrubberView { HeightRequest = 48 };
        SemanticProperties.SetDescription(_scrubber, L.T("pchart.scrub_desc"));
        // Shown above the metric cards whenever the model has no samples.
        _emptyCard = Ui.Card(new Label { Text = L.T("pchart.empty"), TextColor = Ui.Muted, FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap }, null, Ui.Edge, 18, new Thickness(16, 14));
        _cardsHost = new VerticalStackLayout { Spacing = 10 };
        _cardsScroll = new ScrollView { Content = _cardsHost };

        // Children are added once; `ApplyLayout` only reassigns their rows and columns.
        _root.Children.Add(_crumbs);
        _root.Children.Add(_head);
        _root.Children.Add(_chips);
        _root.Children.Add(_chart);
        _root.Children.Add(_scrubber);
        _root.Children.Add(_cardsScroll);

        // Runs before `Content` is set, so the first measure already has rows and columns.
        ApplyLayout();
        Content = _root;

        SizeChanged += (_, _) =>
        {
            // Landscape needs both width greater than height and a width of at least 560. For
            // example, 800×400 switches to landscape, while 500×300 stays in portrait.
            bool land = Width > Height && Width >= 560;
            if (land == _landscape) return;
            _landscape = land;
            ApplyLayout();
        };

        // Moving the cursor only redraws the existing model and refreshes card values; no model is
        // rebuilt.
        _chart.CursorChanged += idx =>
        {
            _cursor = idx; _cursorPinned = true;
            // Ignores indexes outside the current model, but the index and the pin are stored
            // first.
            if (_model == null || idx >= _model.TimesMs.Length) return;
            _chart.Update(_model, _active, _style, _cursor);
            UpdateCards();
        };
        _scrubber.ZoomChanged += (f, t) =>
        {
            _zoomFrom = f; _zoomTo = t;
            // The cursor is unpinned here, so live ticks can resume if the zoom reaches the right
            // edge.
            _cursor = -1; _cursorPinned = false;             // после зума курсор = последний сэмпл
            _zoomReset.IsVisible = Zoomed;
            // Zoom values are stored immediately, but the model rebuild waits for the debounce in
            // `ScheduleRebuild`.
            ScheduleRebuild();   // с дебаунсом
        };

        // Chips and header text are set before any data arrives, so the page is usable while the
        // first load runs.
        RebuildChips();
        RefreshChrome();

        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => LiveTick();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _timer.Start();
        // Each appearance starts a full reload, so data recorded while the page was hidden is
        // shown.
        _ = LoadAsync();                 // перечитать при возврате
    }

    protected override void OnDisappearing()
    {
        _timer.Stop();
        base.OnDisappearing();
    }

    // =====================================================================================
    //  Раскладка: портрет — одна колонка, ландшафт — карточки колонной слева + графики справа
    // =====================================================================================
    private void ApplyLayout()
    {
        // Definitions are cleared because this method runs again on every orientation change.
        _root.ColumnDefinitions.Clear();
        _root.RowDefinitions.Clear();
        // Only portrait assigns the breadcrumbs a cell, so they are hidden in landscape.
        _crumbs.IsVisible = !_landscape;
        if (_landscape)
        {
            // Fixed 230-wide left column for the cards; the charts take the rest.
            _root.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(230)));
            _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // шапка
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // чипы
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Star));   // графики
            _root.RowDefinitions.Add(new RowDefinition(new GridLength(48)));// скраббер
            // The header spans both columns in landscape.
            Place(_head, 0, 0, 2);
            Place(_chips, 1, 1); Place(_chart, 1, 2); Place(_scrubber, 1, 3);
            // In landscape the cards column runs from the chips row down through the scrubber row.
            Place(_cardsScroll, 0, 1, 1, 3);
            _cardsHost.Padding = new Thickness(12, 8, 12, 16);
            _chart.Margin = new Thickness(2, 4, 12, 0);
            _scrubber.Margin = new Thickness(10, 0, 12, 2);
        }
        else
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // крошки
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // шапка-строка
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // чипы
            // In portrait the chart has a fixed 260 height, and the cards take the remaining space
            // below.
            _root.RowDefinitions.Add(new RowDefinition(new GridLength(260))); // графики
            _root.RowDefinitions.Add(new RowDefinition(new GridLength(48)));  // скраббер
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Star));     // карточки
            Place(_crumbs, 0, 0);
            Place(_head, 0, 1);
            Place(_chips, 0, 2); Place(_chart, 0, 3); Place(_scrubber, 0, 4); Place(_cardsScroll, 0, 5);
            _cardsHost.Padding = new Thickness(16, 8, 16, 16);
            _chart.Margin = new Thickness(12, 4, 12, 0);
            _scrubber.Margin = new Thickness(12, 0, 12, 2);
        }
    }

    /// <summary>
    /// All four attached properties are set every time, so spans left over from the other
    /// orientation are reset to 1 unless given.
    /// </summary>
    private static void Place(View v, int col, int row, int colSpan = 1, int rowSpan = 1)
    {
        Grid.SetColumn(v, col); Grid.SetRow(v, row);
        Grid.SetColumnSpan(v, colSpan); Grid.SetRowSpan(v, rowSpan);
    }

    // =====================================================================================
    //  Начитка + рендер
    // =====================================================================================
    /// <summary>
    /// Полная перезагрузка: чтение истории за окно и построение модели в фоне.
    /// Устаревшее (перебитое новым запуском) чтение модель не трогает.
    /// </summary>
    private async Task LoadAsync()
    {
        // Incrementing the generation makes any run still in flight stale. Both pending flags are
        // cleared because this reload covers them.
        int gen = ++_loadGen;
        _loading = true;
        _rebuildPending = false;
        _reloadPending = false;
        // Values are captured on the UI thread so the background work never touches the mutable
        // fields.
        var kinds = _kinds.ToArray();                // снимок выбора — в фоне к _kinds не обращаться
        var win = _window;
        var units = L.Units;
        // One timestamp feeds both the read bounds and `BuildMulti`, so both use the same "now".
        var now = DateTime.UtcNow;
        try
        {
            // Runs on the calling thread; for the all-time window it may list history files before
            // the background read starts.
            var (from, to) = ReadBounds(win, now);
            var raw = await Task.Run(() => _s.ParamHistory.ReadRange(from, to));
            if (gen != _loadGen) return;     // устаревшее чтение не трогает модель
            // Zoom is read after the file read finishes, so a zoom change made during the read
            // still applies.
            double zf = _zoomFrom, zt = _zoomTo;
            // Builds the model for the zoomed range with about 180 buckets and a full-range
            // overview with 96; `RebuildAsync` uses the same numbers.
            var built = await Task.Run(() => ParamChartRule.BuildMulti(kinds, win, raw,
                units, zf, zt, targetBuckets: 180, overviewBuckets: 96, nowUtc: now));
            if (gen != _loadGen) return;
            // Cache and model are replaced together and only by a current run, so the cache always
            // matches the model's source.
            _rawSamples = raw;
            _model = built;
            // `rebuildCards: true` is needed because the metric set may have changed since the
            // last cards were built.
            Push(rebuildCards: true);
        }
        catch (Exception e) { AppLog.Warn("UI", "график параметра: чтение истории — " + e.GetType().Name); }
        finally { DrainPending(gen); }
    }

    /// <summary>Окно чтения: конкретные окна известны сразу; «всё» — от первого файла папки (дёшево).</summary>
    private (DateTime From, DateTime To) ReadBounds(ParamChartWindow win, DateTime nowUtc)
    {
        // A `MinValue` lower bound means no fixed start. The start then becomes the oldest file
        // date, beginning from today's date, so with no files or no folder the read starts at
        // today's midnight UTC.
        var (lo, hi) = ParamChartRule.WindowBounds(win, nowUtc);
        if (lo == DateTime.MinValue)
        {
            var oldest = nowUtc.Date;
            try { foreach (var (_, date, _) in _s.ParamHistory.Files()) if (date < oldest) oldest = date; }
            catch { /* нет папки — пустое чтение */ }
            lo = oldest;
        }
        return (lo, hi);
    }

    /// <summary>
    /// Дебаунс зума: перестройка запускается через 140 мс после последнего шага жеста.
    /// </summary>
    private async void ScheduleRebuild()
    {
        // Each zoom step increments `_zoomGen`, so an earlier step still waiting sees a mismatch
        // and does nothing.
        int zg = ++_zoomGen;
        try { await Task.Delay(140); } catch { /* зум всё равно применится */ }
        if (zg != _zoomGen) return;       // за время ожидания пришёл новый шаг
        // While a run is active the rebuild is only flagged; `DrainPending` starts it when that
        // run ends.
        if (_loading) { _rebuildPending = true; return; }
        await RebuildAsync();
    }

    /// <summary>Перестройка по текущему диапазону из кэша — без файловой начитки (зум по сэмплам).</summary>
    private async Task RebuildAsync()
    {
        // Every caller starts this only while `_loading` is false; it still takes a new
        // generation, so a later trigger can supersede it.
        int gen = ++_loadGen;
        _loading = true;
        // The cached list is captured by reference; `LoadAsync` replaces the field rather than
        // changing the list.
        var raw = _rawSamples;              // снимок кэша (UI-поток, так же как kinds)
        var kinds = _kinds.ToArray();
        var win = _window;
        var units = L.Units;
        var now = DateTime.UtcNow;
        double zf = _zoomFrom, zt = _zoomTo;
        try
        {
            var built = await Task.Run(() => ParamChartRule.BuildMulti(kinds, win, raw,
                units, zf, zt, targetBuckets: 180, overviewBuckets: 96, nowUtc: now));
            // A stale rebuild keeps the current model and does not touch the queue.
            if (gen != _loadGen) return;
            _model = built;
            Push(rebuildCards: true);
        }
        catch (Exception e) { AppLog.Warn("UI", "график параметра: зум — " + e.GetType().Name); }
        finally { DrainPending(gen); }
    }

    /// <summary>По завершении актуальной работы снимает флаг загрузки и запускает отложенный
    /// триггер: сначала полную перезагрузку, иначе перестройку из кэша.</summary>
    private void DrainPending(int gen)
    {
        // Only the current run may clear `_loading`, so a stale run's `finally` cannot release a
        // newer run's lock.
        if (gen != _loadGen) return;          // устаревшая работа очередь не трогает
        _loading = false;
        // A reload also uses the current zoom, so it makes a pending rebuild unnecessary and both
        // flags are cleared.
        if (_reloadPending) { _reloadPending = false; _rebuildPending = false; _ = LoadAsync(); return; }
        if (_rebuildPending) { _rebuildPending = false; _ = RebuildAsync(); }
    }

    private void LiveTick()
    {
        // Live refresh runs only for the 10-minute and 1-hour windows.
        if (_window is not (ParamChartWindow.Min10 or ParamChartWindow.Hour1)) return;
        // Below 0.99 the right edge of the view is not at the newest data, so new samples would
        // not show.
        if (_zoomTo < 0.99 || _cursorPinned) return;          // в истории/на курсоре — без обновлений
        // Instead of starting a parallel load, this flags a reload for `DrainPending`.
        if (_loading) { _reloadPending = true; return; }      // пока идёт загрузка — дозапуск в DrainPending
        _ = LoadAsync();
    }

    /// <summary>Отдать модель графику и скрабберу, затем перестроить или обновить карточки.</summary>
    private void Push(bool rebuildCards)
    {
        var m = _model;
        int n = m?.TimesMs.Length ?? 0;
        // The cursor is reset when it falls outside the new sample count; for example, index 150
        // with 120 samples becomes -1.
        if (_cursor >= n) { _cursor = -1; _cursorPinned = false; }
        _chart.Update(m, _active, _style, _cursor);
        var ov = m?.Overview ?? Array.Empty<double>();
        // The scale comes from the non-NaN overview values; for example, [NaN, 3, 7, 5] gives lo 3
        // and hi 7. An empty overview or one with only NaN leaves both as NaN.
        double lo = double.NaN, hi = double.NaN;      // масштаб обзора = ВСЕ сэмплы диапазона
        foreach (double v in ov) if (!double.IsNaN(v))
        { if (double.IsNaN(lo) || v < lo) lo = v; if (double.IsNaN(hi) || v > hi) hi = v; }
        // Saved so `ResetZoom` can redraw the scrubber at full range before the rebuild finishes.
        _scrubLo = lo; _scrubHi = hi;
        _scrubber.Update(ov, lo, hi, _zoomFrom, _zoomTo);
        // A full card rebuild is needed when the metric set or the active card changes; a style
        // change only refreshes the values.
        if (rebuildCards) RebuildCards(); else UpdateCards();
        RefreshChrome();
    }

    private double _scrubLo, _scrubHi;   // границы масштаба обзора (для сброса зума)

    private void RefreshChrome()
    {
        // Clamps `_active` after removals; because `RemoveKind` keeps at least one metric, the
        // index below is valid.
        if (_active >= _kinds.Count) _active = Math.Max(0, _kinds.Count - 1);
        _title.Text = WheelWidgets.Info(_kinds[_active]).Title;
        Title = _title.Text;
        _metricsText.Text = L.F("pchart.metrics_n", _kinds.Count);
        _zoomReset.IsVisible = Zoomed;
        // The battery shortcut is shown only when the active metric is one of these five voltage
        // or temperature kinds.
        _batIcon.IsVisible = _kinds[_active] is WheelWidgetKind.Voltage or WheelWidgetKind.PackVoltage
            or WheelWidgetKind.TemperatureWheel or WheelWidgetKind.TemperatureFet
            or WheelWidgetKind.MinVoltage;
    }

    /// <summary>
    /// The default branch maps `All`, and any other value, to the all-time key.
    /// </summary>
    private static string WindowKey(ParamChartWindow w) => w switch
    {
        ParamChartWindow.Min10 => "pchart.win.10m",
        ParamChartWindow.Hour1 => "pchart.win.1h",
        ParamChartWindow.Today => "pchart.win.today",
        ParamChartWindow.Days7 => "pchart.win.7d",
        _ => "pchart.win.all",
    };
    /// <summary>
    /// The order of this array is the order of the window chips.
    /// </summary>
    private static readonly ParamChartWindow[] Windows =
        { ParamChartWindow.Min10, ParamChartWindow.Hour1, ParamChartWindow.Today, ParamChartWindow.Days7, ParamChartWindow.All };
    private static readonly (ParamChartStyle S, string Key)[] Styles =
    {
        (ParamChartStyle.Area, "pchart.style.area"),
        (ParamChartStyle.Line, "pchart.style.line"),
        (ParamChartStyle.Bars, "pchart.style.bars"),
    };

    /// <summary>
    /// The whole chip row is rebuilt on each selection, because the selected look is fixed when a
    /// chip is created.
    /// </summary>
    private void RebuildChips()
    {
        _chipsHost.Children.Clear();
        string wOn = L.T("pchart.win.title"), sOn = L.T("pchart.style.title");
        foreach (var w in Windows)
        {
            // A per-iteration copy is captured so each chip's handler keeps its own window.
            var win = w; var key = WindowKey(w);
            _chipsHost.Add(Chip(L.T(key), _window == w, () => { SetWindow(win); return Task.CompletedTask; }, wOn, LangBook.Ru.T(key)));
        }
        // A thin divider separates the window chips from the style chips.
        _chipsHost.Add(new BoxView { WidthRequest = 1, HeightRequest = 22, Color = Ui.Edge, Margin = new Thickness(6, 0, 12, 0),
            VerticalOptions = LayoutOptions.Center, InputTransparent = true });
        foreach (var (s, key) in Styles)
        {
            var style = s;
            _chipsHost.Add(Chip(L.T(key), _style == s, () =>
            {
                // A style change needs no new model; `Push(false)` redraws and refreshes card
                // values only.
                if (_style != style) { _style = style; RebuildChips(); Push(false); }
                return Task.CompletedTask;
            }, sOn, LangBook.Ru.T(key)));
        }
    }

    private static Border Chip(string text, bool on, Func<Task> go, string describe, string logAs)
    {
        var chip = new Border
        {
            BackgroundColor = on ? Ui.AccentChip : Ui.Surface,
            Stroke = new SolidColorBrush(on ? Ui.Accent.WithAlpha(0.4f) : Ui.Edge),
            StrokeThickness = 1,
            StrokeShape = Ui.Round(17),
            HeightRequest = 34,
            Padding = new Thickness(14, 0),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = text, FontSize = 13, InputTransparent = true, TextColor = on ? Ui.AccentText : Ui.Body,
                FontAttributes = on ? FontAttributes.Bold : FontAttributes.None, VerticalOptions = LayoutOptions.Center },
        };
        Ui.Tap(chip, go, logAs);
        // Selected chips use a formatted description; others read as "group: value".
        SemanticProperties.SetDescription(chip, on ? L.F("control.chip.selected", describe, text) : describe + ": " + text);
        return chip;
    }

    private void SetWindow(ParamChartWindow w)
    {
        // Re-tapping the current window does nothing, which avoids a needless reload.
        if (_window == w) return;
        // A new window starts unzoomed, with the cursor on the last sample.
        _window = w; _zoomFrom = 0; _zoomTo = 1; _cursor = -1; _cursorPinned = false;
        RebuildChips();
        _ = LoadAsync();                // окно сменилось — свежий диапазон из файлов
    }

    /// <summary>
    /// Incremented by every zoom step and by `ResetZoom`; `ScheduleRebuild` compares it after its
    /// delay.
    /// </summary>
    private int _zoomGen;   // отменяет отложенную перестройку от устаревшего шага зума

    private void ResetZoom()
    {
        // Nothing happens when the view is already within the `Zoomed` tolerance.
        if (!Zoomed) return;
        _zoomFrom = 0; _zoomTo = 1; _cursor = -1; _cursorPinned = false;
        // Cancels any debounced rebuild from the drag that made the old zoom.
        _zoomGen++;                     // отложенный шаг со старого зума уже не должен применяться
        _zoomReset.IsVisible = false;
        // The scrubber snaps to full range at once with the saved scale, before the new model
        // arrives.
        if (_model != null) _scrubber.Update(_model.Overview, _scrubLo, _scrubHi, 0, 1);
        // During a run the rebuild is queued; `DrainPending` will pick up the reset zoom values.
        if (_loading) { _rebuildPending = true; return; }
        _ = RebuildAsync();            // полный диапазон — нужна свежая модель
    }

    /// <summary>Перестроить карточки под набор метрик.</summary>
    private void RebuildCards()
    {
        _boxes.Clear();
        _cardsHost.Children.Clear();
        // The empty notice is added in addition to the metric cards, which are still built and
        // show dashes.
        if (_model == null || _model.TimesMs.Length == 0) _cardsHost.Add(_emptyCard);
        for (int i = 0; i < _kinds.Count; i++) _cardsHost.Add(BuildCard(i));
        UpdateCards();
    }

    private Border BuildCard(int i)
    {
        var info = WheelWidgets.Info(_kinds[i]);
        int idx = i; bool on = i == _active;
        // Slots are computed for the whole set, so a card's dot colour matches its line on the
        // combined chart.
        var slot = ParamChartRule.Slots(_kinds)[i];          // совпадает со слотом в наложенном графике
        var c = ParamChartView.SlotColor(slot);
        // Temperature kinds get three value labels instead of one, and `FillCard` fills them from
        // separate series.
        bool tempPair = ParamChartRule.IsTemperatureChart(_kinds[i]);
        var box = new CardBox { Track = i };

        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        head.Add(new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5, Color = c, VerticalOptions = LayoutOptions.Center, InputTransparent = true }, 0, 0);
        head.Add(new Label { Text = info.Title, TextColor = on ? Ui.Ink : Ui.Body, FontSize = 15,
            FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1, InputTransparent = true }, 1, 0);
        // The remove button appears only when more than one metric is shown, matching
        // `RemoveKind`'s minimum of one.
        if (_kinds.Count > 1)
            head.Add(new IconButton("close", Ui.Soft, L.T("pchart.remove_metric"), () =>
            {
                RemoveKind(idx); return Task.CompletedTask;
            }, size: 32, iconSize: 18, logAs: LangBook.Ru.T("pchart.remove_metric")), 2, 0);

        var body = new VerticalStackLayout { Spacing = 6 };
        body.Add(head);
        if (tempPair)
        {
            // температурная карточка: Макс / Среднее / Мин в три колонки
            var tempGrid = new Grid { ColumnSpacing = 8 };
            tempGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            tempGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            tempGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Labels 0, 1 and 2 are captioned max, average and min, and `FillCard` fills them from
            // series 0, 1 and 2.
            box.Vals = new Label[3];
            for (int v = 0; v < 3; v++)
            {
                var col = new VerticalStackLayout { Spacing = 0, InputTransparent = true };
                col.Add(new Label { Text = L.T(v == 0 ? "pchart.temp.max" : (v == 1 ? "pchart.temp.avg" : "pchart.temp.min")),
                    TextColor = Ui.Muted, FontSize = 11, InputTransparent = true });
                box.Vals[v] = new Label { TextColor = v == 0 ? Ui.Red : (v == 1 ? Ui.OkText : Ui.Sky),
                    FontSize = 17, FontAttributes = FontAttributes.Bold, InputTransparent = true, LineBreakMode = LineBreakMode.WordWrap };
                col.Add(box.Vals[v]);
                tempGrid.Add(col, v, 0);
            }
            body.Add(tempGrid);
        }
        else
        {
            var nums = new HorizontalStackLayout { Spacing = 6, InputTransparent = true };
            box.Vals = new[] { new Label { TextColor = Ui.Ink, FontSize = 26, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center, InputTransparent = true, LineBreakMode = LineBreakMode.WordWrap } };
            nums.Add(box.Vals[0]);
            nums.Add(new Label { Text = WheelWidgets.UnitFor(_kinds[i]), TextColor = c, FontSize = 14,
                VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 5), InputTransparent = true });
            body.Add(nums);
        }
        // The range bar marks where the current and average values sit between the window's
        // minimum and maximum.
        box.Bar = new MetricRangeBarView();
        body.Add(box.Bar);
        var stats = new Grid { ColumnSpacing = 6 };
        stats.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        stats.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        stats.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        box.MinL = StatLabel(TextAlignment.Start);
        box.AvgL = StatLabel(TextAlignment.Center);
        box.MaxL = StatLabel(TextAlignment.End);
        stats.Add(box.MinL, 0, 0); stats.Add(box.AvgL, 1, 0); stats.Add(box.MaxL, 2, 0);
        body.Add(stats);
        _boxes.Add(box);

        var card = Ui.Card(body, null, on ? c : Ui.Edge, 18, new Thickness(14, 10, 12, 10));
        card.StrokeThickness = on ? 2 : 1;
        // Only inactive cards are tappable; a tap makes that card active and rebuilds the cards to
        // move the highlight.
        if (!on) Ui.Tap(card, () => { _active = idx; Push(rebuildCards: true); return Task.CompletedTask; }, LangBook.Ru.T("pchart.pick.title"));
        SemanticProperties.SetDescription(card, info.Title);
        return card;
    }

    private static Label StatLabel(TextAlignment align) => new()
    {
        TextColor = Ui.Muted, FontSize = 11, HorizontalTextAlignment = align,
        LineBreakMode = LineBreakMode.WordWrap, InputTransparent = true,
    };

    private void UpdateCards()
    {
        foreach (var box in _boxes) FillCard(box);
    }

    /// <summary>
    /// Карточка метрики: значение под курсором (у температуры — макс/сред/мин), полоска места
    /// значения между мин и макс окна и строка мин/сред/макс.
    /// </summary>
    private void FillCard(CardBox box)
    {
        // An index past the model's track count is treated like a missing track.
        var t = _model != null && box.Track < _model.Tracks.Length ? _model.Tracks[box.Track] : null;
        if (t == null || t.Series.Length == 0)
        {
            foreach (var l in box.Vals) l.Text = "—";
            // With no data the bar is reset and drawn in the default accent colour.
            box.Bar.Update(0, 0, ParamChartView.SlotColor(ParamTrackSlot.Accent), false);
            box.MinL.Text = box.AvgL.Text = box.MaxL.Text = "";
            return;
        }
        // Label v shows series v, repeating the last series if there are fewer. For example, three
        // labels and one series show series 0 three times.
        for (int v = 0; v < box.Vals.Length; v++)
            box.Vals[v].Text = Fmt(ValAt(t.Series[Math.Min(v, t.Series.Length - 1)], _cursor));
        // The bar position always uses series 0 under the cursor, not the other temperature
        // series.
        double cur = ValAt(t.Series[0], _cursor);
        double lo = t.StatMin ?? double.NaN, hi = t.StatMax ?? double.NaN;
        double span = hi - lo;
        // Maps a value into 0..1 within [lo, hi]. For example, with lo 10 and hi 30, 25 gives 0.75
        // and 40 is clamped to 1; NaN or a zero span gives 0.5.
        double Frac(double x) => double.IsNaN(x) || !(span > 0) ? 0.5 : Math.Clamp((x - lo) / span, 0, 1);
        // The last argument is false when there is no current value, even though a position of 0.5
        // is still passed.
        box.Bar.Update(Frac(cur), Frac(t.StatAvg ?? double.NaN), ParamChartView.SlotColor(t.Slot), !double.IsNaN(cur));
        box.MinL.Text = Fmt(lo);
        box.AvgL.Text = Fmt(t.StatAvg ?? double.NaN);
        box.MaxL.Text = Fmt(hi);
    }

    /// <summary>
    /// Значение под индексом курсора; если его нет — последнее непустое значение трека.
    /// </summary>
    private static double ValAt(double[] a, int idx)
    {
        // With a = [1, NaN, 4, NaN], index 1 holds NaN, so the scan from the end returns 4; index
        // -1 also returns 4.
        if (idx >= 0 && idx < a.Length && !double.IsNaN(a[idx])) return a[idx];
        for (int i = a.Length - 1; i >= 0; i--) if (!double.IsNaN(a[i])) return a[i];
        return double.NaN;
    }

    /// <summary>
    /// Формат числа: до трёх знаков после запятой, «—» для пропуска.
    /// </summary>
    private static string Fmt(double v) => double.IsNaN(v) ? "—" : v.ToString("0.###", L.NumCulture);

    /// <summary>
    /// ActionSheet с галочками — тап по уже добавленной метрике убирает её из набора.
    /// </summary>
    private async Task OnPickMetricsAsync()
    {
        // Only kinds that support charting are offered, in the order of `WheelWidgets.All`.
        var all = WheelWidgets.All.Where(x => WheelWidgets.SupportsChart(x.Kind)).ToList();
        // A check-mark prefix marks metrics already in the set, so the tapped text identifies both
        // the metric and its state.
        var labels = all.Select(x => (_kinds.Contains(x.Kind) ? "✓ " : "") + x.Title).ToArray();
        var pick = await DisplayActionSheet(L.T("pchart.pick.title"), L.T("common.cancel"), null, labels);
        // An empty result or the cancel button leaves the set unchanged.
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;
        // Matching is by label text; if two labels were equal, the first would win.
        int at = Array.FindIndex(labels, l => l == pick);
        if (at < 0) return;
        var kind = all[at].Kind;
        int exist = _kinds.IndexOf(kind);
        if (exist >= 0)
        {
            // Tapping a checked metric removes it, unless it is the only one.
            if (_kinds.Count > 1) RemoveKind(exist);
            return;
        }
        // A fifth metric is ignored silently; the limit is four.
        if (_kinds.Count >= 4) return;
        _kinds.Add(kind);
        // A newly added metric becomes the focused card.
        _active = _kinds.Count - 1;
        KindsChanged();
    }

    private void RemoveKind(int i)
    {
        // Invalid indexes and removing the last remaining metric are both ignored.
        if (_kinds.Count <= 1 || i < 0 || i >= _kinds.Count) return;
        _kinds.RemoveAt(i);
        // Keeps the same metric focused where possible. With [A, B, C] and C active, removing A
        // leaves C active at index 1; removing C itself moves focus to the new last card.
        if (_active >= _kinds.Count) _active = _kinds.Count - 1;
        else if (_active > i) _active--;
        KindsChanged();
    }

    private void KindsChanged()
    {
        // A new metric set starts with the cursor on the last sample and unpinned.
        _cursor = -1; _cursorPinned = false;
        // The model has one track per metric, so any set change needs a full reload.
        _ = LoadAsync();                 // набор метрик сменился — полная перезагрузка
    }

    private async Task OnInfoAsync()
    {
        var info = WheelWidgets.Info(_kinds[_active]);
        // Any source not listed maps to the phone-source text.
        string src = info.Source switch { WidgetSource.FromWheel => L.T("wheel.tel.src_wheel"), WidgetSource.Computed => L.T("wheel.tel.src_calc"),
            WidgetSource.Stub => L.T("wheel.tel.src_stub"), _ => L.T("wheel.tel.src_phone") };
        // A non-empty note is added after a blank line.
        await DisplayAlert(L.T("pchart.info.title"), src + (string.IsNullOrEmpty(info.Note) ? "" : "\n\n" + info.Note), L.T("common.got_it"));
    }

    /// <summary>
    /// Casts the resource directly, so the key must exist with the right type.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current!.Resources[key];
}
