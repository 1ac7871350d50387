/*
 * Shows one recorded ride: summary tiles, a GPS coverage line, time-aligned charts with a shared
 * cursor, the route, the ride's events, a button that builds a local track from the log, and
 * publishing or revoking a public link. The constructor builds every view and wires the handlers,
 * fills the events list, then starts LoadChartAsync, which reads and joins the ride's log files
 * off the UI thread into _fullLog and _stackData. After that, the step buttons, time slider, chart
 * touches and hold timer all go through SetIdx, which moves charts, route, readout and event
 * highlight together. The window sliders rebuild _stackData for a time span in ApplyWindowAsync.
 * Track making reuses _fullLog, while publishing rereads the files and keeps its result in _pub,
 * indexed by the path of the first log file.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace EucAppProject.Mobile.Pages;

/// <summary>Просмотр записанной поездки: сводка, графики, события, маршрут, публикация.</summary>
public sealed class RideViewPage : ContentPage
{
    private readonly WheelSession _s;
    private readonly RideSummary _r;
    private readonly IReadOnlyList<string> _files;   // 1 файл этой поездки; >1 — склеиваются в одну поездку
    private readonly RideStackView _stack;            // поездка кадрами по тем же графикам
    private readonly Controls.RideTrackView _track;   // маршрут с курсором
    private readonly Label _readout;                  // примерные значения в курсоре
    private RideStackData? _stackData;                // кадры, сколько сейчас на экране
    private TelemetryLog? _fullLog;                   // лог целиком: по нему берётся любое окно
    private readonly Slider _tSlider;                 // ползунок курсора по времени
    private readonly Button _btnPrev, _btnNext;       // шаг и удержание, как на экране записи
    private readonly Slider _winFrom, _winTo;         // какой отрезок поездки на графиках
    private readonly Label _winLab;
    /// <summary>
    /// Set while code changes the time slider itself, so its ValueChanged handler does not call
    /// SetIdx again and loop back into the same update.
    /// </summary>
    private bool _settingSlider;
    /// <summary>
    /// Current cursor position as an index into _stackData.Ms; SetIdx clamps it to the frames
    /// currently built.
    /// </summary>
    private int _idx;
    /// <summary>
    /// Repeat timer for a held step button; replaced on each press and dropped on release.
    /// </summary>
    private IDispatcherTimer? _holdTimer;
    private DateTime _holdStart;
    private int _holdDir;
    private readonly VerticalStackLayout _events;     // события поездки
    private readonly ScrollView _evScroll;
    /// <summary>
    /// One entry per shown event, in time order, so UpdateEventHighlight can stop at the first
    /// entry later than the cursor; IsAlert restores the row's red colour when its highlight is
    /// removed.
    /// </summary>
    private readonly List<(long Ms, Label Row, bool IsAlert)> _evItems;
    /// <summary>
    /// Index in _evItems of the highlighted row, or -1 while the cursor is before the first event.
    /// </summary>
    private int _evCur = -1;
    private readonly Label _state;
    private readonly Label _trkState;
    private readonly Button _trkGo;
    private readonly Button _trkStop;
    /// <summary>
    /// Non-null only while MakeTrackAsync runs; it doubles as the guard against starting a second
    /// run.
    /// </summary>
    private CancellationTokenSource? _trkCts;
    /// <summary>
    /// Preferences key for the end-cut radius used by CutRadiusM.
    /// </summary>
    private const string KCutRadius = "pub_cut_radius_m";
    private readonly Label _pubStatus;
    private readonly Button _pubBtn;
    private readonly Button _pubCancel;
    private readonly Button _pubShare;
    private readonly Button _pubRevoke;
    private readonly Label _pubZone;
    /// <summary>
    /// Non-null only while PublishAsync runs; the Stop button cancels through it.
    /// </summary>
    private CancellationTokenSource? _pubCts;
    /// <summary>
    /// Publication record for this ride, loaded from RidePubIndex; null means not published, which
    /// decides which publish buttons are shown.
    /// </summary>
    private RidePubInfo? _pub;

    /// <summary>
    /// files is optional: null or an empty list falls back to the single file named in the summary,
    /// so _files always has at least one entry and FirstLogPath can take its first element.
    /// </summary>
    public RideViewPage(WheelSession session, RideSummary r, IReadOnlyList<string>? files = null)
    {
    _s = session; _r = r;

        _stack   = new RideStackView { HeightRequest = 470 };
        _track   = new RideTrackView { HeightRequest = 230 };
        _readout = new Label
        {
            Text = L.T("ride.view.swipe_hint"),
            TextColor = Ui.Muted, FontSize = 11.5, LineBreakMode = LineBreakMode.TailTruncation,
        };
        _tSlider = new Slider { Minimum = 0, Maximum = 1 };
        _btnPrev = new Button { Text = "◀", FontSize = 15, WidthRequest = 44, HeightRequest = 36,
            BackgroundColor = Ui.SurfaceRaised, TextColor = Ui.Ink, CornerRadius = 8, Padding = 0 };
        _btnNext = new Button { Text = "▶", FontSize = 15, WidthRequest = 44, HeightRequest = 36,
            BackgroundColor = Ui.SurfaceRaised, TextColor = Ui.Ink, CornerRadius = 8, Padding = 0 };
        _winFrom = new Slider { Minimum = 0, Maximum = 1 };
        _winTo   = new Slider { Minimum = 0, Maximum = 1, Value = 1 };
        _winLab  = new Label { Text = "", TextColor = Ui.Muted, FontSize = 11 };
        _events  = new VerticalStackLayout { Spacing = 3 };
        _evScroll = new ScrollView { HeightRequest = 170 };
        _evItems = new();
        _state   = new Label
        {
            Text = L.T("ride.view.reading_log"),
            TextColor = Ui.Muted, FontSize = 12,
        };
        _trkState = new Label
        {
            TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation,
        };
        _trkGo = new Button
        {
            Text = L.T("ride.view.make_track"), Style = null,
            BackgroundColor = Ui.SurfaceRaised, TextColor = Ui.Sky, FontSize = 13, CornerRadius = 10,
        };
        _trkStop = new Button
        {
            Text = L.T("ride.view.stop"), BackgroundColor = Ui.DangerTint, TextColor = Ui.Red,
            FontSize = 13, CornerRadius = 10, IsVisible = false,
        };
        _pubStatus = new Label
        {
            Text = "", TextColor = Ui.Muted, FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation, IsVisible = false,
        };
        _pubBtn = new Button
        {
            Text = L.T("ride.view.publish"), FontSize = 13,
            BackgroundColor = Ui.AccentChip, TextColor = Ui.AccentText, CornerRadius = 10,
        };
        _pubCancel = new Button
        {
            Text = L.T("ride.view.stop"), FontSize = 13,
            BackgroundColor = Ui.DangerTint, TextColor = Ui.Red, CornerRadius = 10, IsVisible = false,
        };
        _pubShare = new Button
        {
            Text = L.T("ride.view.share_link"), FontSize = 13,
            BackgroundColor = Ui.AccentChip, TextColor = Ui.AccentText, CornerRadius = 10, IsVisible = false,
        };
        _pubRevoke = new Button
        {
            Text = L.T("ride.view.revoke"), FontSize = 13,
            BackgroundColor = Ui.DangerTint, TextColor = Ui.Red, CornerRadius = 10, IsVisible = false,
        };
        _pubZone = new Label { TextColor = Ui.Muted, FontSize = 11 };

        // несколько файлов этой поездки → разом, по порядку; иначе — тот же самый путь
        _files = files is { Count: > 0 } ? files : new[] { r.File };

        Title = L.T("ride.view.title");
        Background = Res<Brush>("BrushPageBg");

        var b = new Button { Text = L.T("ride.view.back"), Style = Res<Style>("HeaderTextButton") };
        b.Clicked += (_, __) => Navigation.PopAsync();

        var c = new Grid();
        c.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        c.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        c.Add(b);

        // A StartedUtc left at its default value means no start time, so the header shows the page
        // title instead of a date.
        var f = new Label { Text = r.StartedUtc == default ? L.T("ride.view.title") : r.StartedUtc.ToLocalTime().ToString(L.T("ride.view.date_fmt"), L.Culture), Style = Res<Style>("HeaderTitle") };
        f.SetValue(Grid.ColumnProperty, 1);
        c.Add(f);

        var g = new VerticalStackLayout { Spacing = 8 };

        var h = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        h.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        h.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var tiles = RideScreen.Tiles(_r); // то же «в цифрах», что при записи
        // Two tiles per row, with the row count rounded up: 5 tiles give (5 + 1) / 2 = 3 rows, and
        // the last row holds one tile.
        for (int i = 0; i < (tiles.Count + 1) / 2; i++)
            h.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int i = 0; i < tiles.Count; i++)
        {
            var (title, value, unit, sub, hot) = tiles[i];
            var inner = new VerticalStackLayout { Spacing = 1 };
            inner.Add(new Label { Text = title.ToUpperInvariant(), TextColor = Ui.Muted, FontSize = 9.5, CharacterSpacing = .8 });
            var valueRow = new HorizontalStackLayout { Spacing = 4 };
            valueRow.Add(new Label { Text = value, TextColor = hot ? Ui.Red : Ui.Ink, FontSize = 22, FontAttributes = FontAttributes.Bold });
            if (unit.Length > 0) valueRow.Add(new Label { Text = unit, TextColor = Ui.Muted, FontSize = 11, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 3) });
            inner.Add(valueRow);
            if (sub.Length > 0) inner.Add(new Label { Text = sub, TextColor = Ui.Muted, FontSize = 10, LineBreakMode = LineBreakMode.TailTruncation });
            var tile = Card(inner);
            // Tile i goes to row i / 2 and column i % 2, so tile 4 lands in row 2, column 0.
            tile.SetValue(Grid.RowProperty, i / 2);
            tile.SetValue(Grid.ColumnProperty, i % 2);
            h.Add(tile);
        }
        g.Add(new Label { Text = _r.Wheel, TextColor = Ui.Body, FontSize = 13, FontAttributes = FontAttributes.Bold });
        g.Add(h);
        if (_r.GpsPct > 0)
        {
            // The line is built from the coverage percent, the hole count only when it is above
            // zero, and the speed ratio only when it differs from 1 by more than 3%. A ratio of
            // 1.02 is left out, while 1.05 is appended as "1.05".
            var gb = L.F("ride.view.gps_cover", _r.GpsPct.ToString("0.#", L.NumCulture))
                   + (_r.GpsHoles > 0 ? L.F("ride.view.gps_holes", _r.GpsHoles) : "");
            // расхождение с приборной скоростью — это и вся ценность сверки: видно, сходится ли трек
            if (_r.GpsSpeedRatio is { } ratio && ratio > 0 && Math.Abs(ratio - 1.0) > 0.03)
                gb += L.F("ride.view.gps_ratio", ratio.ToString("0.00", L.NumCulture));
            g.Add(Line(gb));
        }
        else if (!_r.HasTrack)
            g.Add(Line(L.T("ride.view.no_gps")));

        // поездка по времени, как на экране записи
        var ch = new VerticalStackLayout { Spacing = 6 };
        ch.Add(_readout);

        var stepRow = new Grid { ColumnSpacing = 8 };
        stepRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        stepRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        stepRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        stepRow.Add(_btnPrev);
        _tSlider.SetValue(Grid.ColumnProperty, 1);
        stepRow.Add(_tSlider);
        _btnNext.SetValue(Grid.ColumnProperty, 2);
        stepRow.Add(_btnNext);
        ch.Add(stepRow);

        var winRow = new Grid { ColumnSpacing = 8 };
        winRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        winRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        winRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        winRow.Add(_winFrom);
        _winTo.SetValue(Grid.ColumnProperty, 1);
        winRow.Add(_winTo);
        var allBtn = new Button
        {
            Text = L.T("ride.view.all"), FontSize = 11, HeightRequest = 30,
            Padding = new Thickness(8, 0), BackgroundColor = Ui.SurfaceRaised,
            TextColor = Ui.Muted, CornerRadius = 6,
        };
        allBtn.SetValue(Grid.ColumnProperty, 2);
        winRow.Add(allBtn);
        ch.Add(winRow);
        ch.Add(_winLab);

        // A touch on the charts has already moved their own cursor, so SetIdx is told fromTouch
        // and does not push the same index back to _stack.
        ch.Add(_stack);
        // палец на графике — кадр там же, ползунок за ним
        _stack.CursorChanged += i => SetIdx(i, fromTouch: true);
        g.Add(Card(ch));

        // ползунок, палки и кадры на графике идут одним кадром
        _tSlider.ValueChanged += (_, e) =>
        {
            // Skips changes made in code (see _settingSlider); only a user drag reaches SetIdx.
            if (_settingSlider) return;
            // The slider runs from 0 to the last frame index, so its value is rounded to the
            // nearest whole frame: 41.6 becomes frame 42.
            SetIdx((int)Math.Round(e.NewValue));
        };
        WireHold(_btnPrev, -1);
        WireHold(_btnNext, 1);

        // какой отрезок — от ползунков;
        // перебор идёт по всей поездке и подкачивает то, чего в окне не было
        _winFrom.ValueChanged += (_, __) => UpdateWinLabel();
        _winTo.ValueChanged   += (_, __) => UpdateWinLabel();
        // Dragging only relabels the span through ValueChanged; the charts are rebuilt once, when
        // the finger lifts, because ApplyWindowAsync rebuilds frames off the UI thread.
        _winFrom.DragCompleted += async (_, __) => await ApplyWindowAsync();
        _winTo.DragCompleted   += async (_, __) => await ApplyWindowAsync();
        allBtn.Clicked += async (_, __) =>
        {
            // Setting both values here only fires ValueChanged (relabel); the rebuild comes from
            // the explicit ApplyWindowAsync call that follows.
            _winFrom.Value = _winFrom.Minimum;
            _winTo.Value = _winTo.Maximum;
            await ApplyWindowAsync();
        };

        if (_r.HasTrack)
            g.Add(Card(_track));

        var evBox = new VerticalStackLayout { Spacing = 4 };
        evBox.Add(new Label { Text = L.T("ride.view.events"), TextColor = Ui.AmberText, FontSize = 13, FontAttributes = FontAttributes.Bold });
        _evScroll.Content = _events;
        evBox.Add(_evScroll);
        g.Add(Card(evBox));
        g.Add(Card(BuildTrackCard()));
        g.Add(Card(BuildPubCard()));
        g.Add(_state);

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            RowSpacing = 8,
            Padding = new Thickness(14, 10, 14, 12),
        };
        root.Add(c);
        var scroller = new ScrollView { Content = g };
        scroller.SetValue(Grid.RowProperty, 1);
        root.Add(scroller);
        Content = root;

        // FillEvents runs before the log load so _evItems already exists when the first SetIdx
        // highlights an event.
        CrashCatcher.Note($"экран поездки: {_r.File}, событий {_r.Events.Count}");
        FillEvents();
        // Not awaited: the constructor cannot await, and LoadChartAsync catches its own errors and
        // reports them in _state.
        _ = LoadChartAsync();
    }

    // ---- слой «сделать трек из лога» ----------------------------------------

    /// <summary>Карточка: полный путь поездки из её лога, в приборах GPS не нужен.</summary>
    private View BuildTrackCard()
    {
        var v = new VerticalStackLayout { Spacing = 6 };
        v.Add(new Label { Text = L.T("ride.view.track_title"), TextColor = Ui.AmberText, FontSize = 13, FontAttributes = FontAttributes.Bold });
        v.Add(new Label
        {
            Text = L.T("ride.view.track_note"),
            TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation,
        });
        v.Add(_trkState);
        v.Add(_trkGo);
        v.Add(_trkStop);
        _trkGo.Clicked += async (_, __) => await MakeTrackAsync();
        // Cancel is wrapped because the source may already have been disposed in MakeTrackAsync's
        // finally block by the time the button is tapped.
        _trkStop.Clicked += (_, __) => { try { _trkCts?.Cancel(); } catch { } };
        return v;
    }

    private async Task MakeTrackAsync()
    {
        if (_trkCts is not null) return;                  // уже идёт
        var log = _fullLog;                                 // уже прочитанный лог: с диска второй раз не берём
        if (log is null) { _trkState.Text = L.T("ride.view.log_loading"); return; }

        // The source is stored in _trkCts before any await, so a second tap during the run hits
        // the guard at the top.
        var cts = _trkCts = new CancellationTokenSource();
        var ct = cts.Token;
        _trkGo.IsEnabled = false;
        _trkStop.IsVisible = true;
        _trkState.Text = L.T("ride.view.filtering");
        CrashCatcher.Note("трек из лога: начал");
        try
        {
            // разбор и сглаживание — на пуле; обновление UI дальше через MainThread
            var r = await Task.Run(() => TrackFromLog.Extract(
                log, RecordingSettings.BuildFilterSettings(), _r.StartedUtc), ct);
            // The token given to Task.Run only prevents the start; Extract itself does not receive
            // it, so cancellation during extraction is noticed here, once it returns.
            ct.ThrowIfCancellationRequested();

            // With fewer than two points there is no path to save; only the description of the
            // result is shown, and the finally block resets the buttons.
            if (r.Count < 2) { _trkState.Text = r.Describe(_r.Km); return; }

            _trkState.Text = L.F("ride.view.saving", r.Describe(_r.Km));
            var store = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<LocalTrackStore>();
            if (store is null) { _trkState.Text = L.T("ride.view.store_missing"); return; }

            // Each run makes a new local id, so pressing the button again saves another local ride
            // rather than replacing the previous one.
            var localId = Guid.NewGuid();
            // A missing ride start time falls back to now, so the title still has a date; the
            // ride's own time likewise falls back when the first point has no time.
            var startedUtc = _r.StartedUtc == default ? DateTime.UtcNow : _r.StartedUtc;
            var title = TrackFromLog.TitleFor(startedUtc.ToLocalTime(), r.Km);
            await store.EnsureLocalRideByLocalIdAsync(localId, title,
                r.FirstUtc == default ? DateTime.UtcNow : r.FirstUtc);
            ct.ThrowIfCancellationRequested();
            // Points keep the sequence numbers and times from the extraction and are stored with
            // Sent = false.
            await store.AddPointsByLocalIdAsync(localId, r.Points.Select(p => new LocalPoint
            {
                RideId = localId.ToString(),
                Seq = p.Seq, Lat = p.Lat, Lon = p.Lon, TsUtc = p.Ts,
                SpeedKmh = p.Speed, AccuracyM = p.Accuracy, Sent = false,
            }));
            _trkState.Text = L.F("ride.view.track_done", title, r.Describe(_r.Km));
            CrashCatcher.Note($"трек из лога: сохранён {r.Count} точек");
        }
        catch (OperationCanceledException) { _trkState.Text = L.T("ride.view.stopped"); }
        catch (Exception ex)
        {
            CrashCatcher.Write(ex, "трек из лога");
            _trkState.Text = L.F("ride.view.track_failed", ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns above, so the buttons always come
            // back and _trkCts is cleared for the next run.
            _trkGo.IsEnabled = true;
            _trkStop.IsVisible = false;
            try { _trkCts?.Dispose(); } catch { }
            _trkCts = null;
        }
    }

    /// <summary>События поездки по времени; оповещения — красным.</summary>
    private void FillEvents()
    {
        // No events: one placeholder row is added and _evItems stays empty, so
        // UpdateEventHighlight never highlights anything.
        if (_r.Events.Count == 0)
        {
            _events.Add(new Label
            {
                Text = L.T("ride.view.quiet"),
                TextColor = Ui.Muted, FontSize = 12,
            });
            return;
        }
        // Events are sorted by time here because UpdateEventHighlight relies on _evItems being in
        // that order.
        foreach (var ev in _r.Events.OrderBy(x => x.Ms)) // по времени
        {
            // Alert rows are recognised by text that starts with "оповещение", compared
            // case-insensitively, and are drawn red.
            bool isAlert = ev.Text.StartsWith("оповещение", StringComparison.OrdinalIgnoreCase);
            var ts = TimeSpan.FromMilliseconds(ev.Ms);
            // Minutes use TotalMinutes, so they go past 59: 3,725,000 ms shows as 62:05.
            var row = new Label
            {
                Text = $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}   {ev.Text}",
                TextColor = isAlert ? Ui.Red : Ui.Body,
                FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation,
                Padding = new Thickness(6, 2),
            };
            _events.Add(row);
            // The row and its alert flag are kept so that the highlight can be removed later with
            // the right colour.
            _evItems.Add((ev.Ms, row, isAlert));
        }
    }

    /// <summary>Общий курсор с двух рисунков.</summary>
    private void SetIdx(int i, bool fromTouch = false)
    {
        // Does nothing until frames exist; before the log is loaded, steps and drags are ignored.
        if (_stackData is not { Empty: false } st) return;
        // Clamping makes steps past either end stop at the first or last frame: with 800 frames,
        // index 805 becomes 799.
        _idx = Math.Clamp(i, 0, st.Ms.Length - 1);
        _settingSlider = true;
        // The slider is moved under the guard, so its ValueChanged handler does not call SetIdx a
        // second time.
        try { _tSlider.Value = _idx; } finally { _settingSlider = false; }
        if (!fromTouch) _stack.SetCursor(_idx);
        ShowReadout(_idx);
        // The route and events are matched by ride time in milliseconds, not by frame index,
        // because the window can start later than the ride's start.
        _track.SetCursor(st.Ms[_idx]); // маршрут по тем же часам, что графики
        UpdateEventHighlight(st.Ms[_idx]); // подсветка событий и прокрутка к текущему
    }

    /// <summary>
    /// На шаге подсвечивается событие, которое как раз идёт на экране, и список крутится к нему.
    /// Прокрутка только при смене события, иначе список дёргался бы на каждом шаге.
    /// </summary>
    private void UpdateEventHighlight(long ms)
    {
        // Finds the last event at or before the cursor time: with events at 1000, 5000 and 9000 ms
        // and the cursor at 6000, cur is 1.
        int cur = -1;
        for (int i = 0; i < _evItems.Count; i++)
        {
            if (_evItems[i].Ms > ms) break;
            cur = i;
        }
        // Same event as before: nothing is redrawn and the list is not scrolled.
        if (cur == _evCur) return;

        // The bounds check keeps a stale _evCur from indexing outside the list before the old
        // row's colours are restored.
        if (_evCur >= 0 && _evCur < _evItems.Count)
        {
            var (_, row, isAlert) = _evItems[_evCur];
            row.BackgroundColor = Colors.Transparent;
            row.TextColor = isAlert ? Ui.Red : Ui.Body;
        }
        _evCur = cur;
        if (cur >= 0)
        {
            var row = _evItems[cur].Row;
            row.BackgroundColor = Ui.EdgeSoft;
            row.TextColor = Ui.Ink;
            // Not awaited and not animated; the scroll is started and the method goes on.
            _evScroll.ScrollToAsync(row, ScrollToPosition.Center, false);
        }
    }

    /// <summary>Шаг по нажатию; пока кнопку держат — повтор по таймеру, шаг растёт со временем удержания.</summary>
    private void WireHold(Button b, int dir)
    {
        // A press steps once right away, then a 100 ms timer keeps stepping in the same direction,
        // with a step size that RideScreen.HoldStep derives from how long the button has been
        // held.
        b.Pressed += (_, __) =>
        {
            SetIdx(_idx + dir);
            _holdDir = dir;
            _holdStart = DateTime.UtcNow;
            // The old timer is stopped first so that a second press before release does not leave
            // two timers stepping at once.
            _holdTimer?.Stop();
            _holdTimer = Dispatcher.CreateTimer();
            _holdTimer.Interval = TimeSpan.FromMilliseconds(100);
            _holdTimer.Tick += (_, ___) =>
            {
                var held = (long)(DateTime.UtcNow - _holdStart).TotalMilliseconds;
                SetIdx(_idx + _holdDir * RideScreen.HoldStep(held));
            };
            _holdTimer.Start();
        };
        // Release stops and drops the timer; the index reached stays where it is.
        b.Released += (_, __) => { _holdTimer?.Stop(); _holdTimer = null; };
    }

    /// <summary>Какой отрезок сейчас смотрится, подписью под ползунками окна.</summary>
    private void UpdateWinLabel()
    {
        // Shows nothing until a log with samples is loaded.
        if (_fullLog is not { Samples.Count: > 0 } log) return;
        // The window sliders hold milliseconds from the ride start, so Mmss formats them directly;
        // the point count comes from the frames now built.
        long from = (long)_winFrom.Value, to = (long)_winTo.Value;
        _winLab.Text = L.F("ride.view.window", Mmss(from), Mmss(to))
            + (_stackData is { Empty: false } st ? L.F("ride.view.window_points", st.Ms.Length) : "");
    }

    /// <summary>Пересобрать графики по отрезку от ползунков окна.</summary>
    private async Task ApplyWindowAsync()
    {
        var log = _fullLog;
        if (log is null) return;
        // The sliders may cross, so the smaller value is taken as the start: from 90000 and to
        // 30000 give the span 30000..90000.
        long from = (long)Math.Min(_winFrom.Value, _winTo.Value);
        long to = (long)Math.Max(_winFrom.Value, _winTo.Value);
        // Spans shorter than 10 s are stretched from their start: 30000..35000 becomes
        // 30000..40000.
        if (to - from < 10_000) to = from + 10_000;      // не меньше десяти секунд
        // Frames are built off the UI thread from the whole log already in memory, for the chosen
        // span only.
        var st = await Task.Run(() => RideScreen.Build(log, 800, from, to));
        // An empty result keeps the previous frames, slider range and cursor.
        if (st.Empty) return;                            // отрезок без данных — оставляем как было
        _stackData = st;
        _stack.Update(st);
        _settingSlider = true;
        // The range is reset under the guard, because narrowing Maximum can move Value and fire
        // ValueChanged.
        try { _tSlider.Minimum = 0; _tSlider.Maximum = st.Ms.Length - 1; }
        finally { _settingSlider = false; }
        UpdateWinLabel();
        // The cursor restarts at the first frame of the new span, which also moves the route and
        // the event highlight.
        SetIdx(0);
    }

    // ---- чтение ---------------------------------------------------------------

    private async Task LoadChartAsync()
    {
        RideStackData data;
        TelemetryLog log;
        try
        {
            // файлы поездки читаются по порядку и склеиваются в один лог
            log = await Task.Run(() =>
            {
                // Runs on the pool. Missing files are skipped, and the rest are read in _files
                // order and joined into one log.
                var dir = _s.Log.Dir;
                var list = new List<TelemetryLog>();
                foreach (var f in _files)
                {
                    var path = Path.Combine(dir, f);
                    if (File.Exists(path)) list.Add(OverlayExport.Read(File.ReadAllText(path), f));
                }
                // With no file found, null is returned and handled just below as a deleted log.
                return list.Count == 0 ? null! : RideJoin.Join(list);
            });
            if (log is null)
            {
                _state.Text = L.T("ride.view.log_deleted");
                return;
            }
            // Frames for the whole ride; ApplyWindowAsync later rebuilds them for a span with the
            // same 800 argument.
            data = await Task.Run(() => RideScreen.Build(log, 800));
            _fullLog = log; _stackData = data;
            _stack.Update(data);
            _track.Update(log);              // маршрут — из лога
            _settingSlider = true;
            try
            {
                _tSlider.Minimum = 0;
                // At least 1, so the slider keeps a non-empty range even when there is a single
                // frame.
                _tSlider.Maximum = Math.Max(1, data.Ms.Length - 1);
                // ползунки окна: вся поездка
                var spanAll = log.Samples[^1].Ms;
                // Both window sliders span 0 to the last sample's time. An empty sample list makes
                // the index above throw, and the catch shows the read-failed text.
                _winFrom.Maximum = spanAll; _winFrom.Value = 0;
                _winTo.Maximum = spanAll;   _winTo.Value = spanAll;
            }
            finally { _settingSlider = false; }
            UpdateWinLabel();
            SetIdx(0);
            // After a successful load the loading label is hidden. On failure it stays visible
            // with the error text.
            _state.Text = "";
            _state.IsVisible = false;
        }
        catch (Exception ex)
        {
            _state.Text = L.F("ride.view.read_failed", ex.Message);
        }
    }

    /// <summary>Значения под курсором.</summary>
    private void ShowReadout(int i)
    {
        // The index must lie inside the current frames; otherwise the previous text stays.
        if (_stackData is not { Empty: false } st || i < 0 || i >= st.Ms.Length) return;
        // Values are read by fixed chart and line positions. Any missing chart or line throws, and
        // the empty catch keeps the previous text. The last value shown is the product of amp and
        // rpm.
        try
        {
            double kmh = st.Charts[0].Lines[0].Values[i];
            double bat = st.Charts[1].Lines[0].Values[i];
            double a   = st.Charts[2].Lines[0].Values[i];
            double rpm = st.Charts[2].Lines[1].Values[i];
            double amp = st.Charts[3].Lines[0].Values[i];
            double temp = st.Charts[4].Lines[0].Values[i];
            var ts = TimeSpan.FromMilliseconds(st.Ms[i]);
            _readout.TextColor = Ui.Body;
            // Only temperature is converted to the user's unit system here; speed goes through
            // UnitText.Kmh.
            var tUnit = Shared.UnitsRule.ToUser(Shared.UnitKind.Temperature, temp, L.Units);
            _readout.Text = $"{(int)ts.TotalMinutes:00}:{ts.Seconds:00}   "
                          + L.F("ride.view.readout",
                              UnitText.Kmh(kmh, L.Unit(kmh.ToString("0.0", L.NumCulture), "unit.kmh")),
                              bat.ToString("0", L.NumCulture),
                              a.ToString("0", L.NumCulture),
                              rpm.ToString("0.0", L.NumCulture),
                              amp.ToString("0.0", L.NumCulture),
                              tUnit.ToString("0", L.NumCulture) + "°",
                              (amp * rpm).ToString("0", L.NumCulture));
        }
        catch { }
    }

    /// <summary>mm:ss для подписи окна и строки курсора.</summary>
    internal static string Mmss(long ms)
    {
        // Minutes are not capped at 59: 65000 ms gives "01:05", and 3,900,000 ms gives "65:00".
        var t = TimeSpan.FromMilliseconds(ms);
        return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }

    // ---- публикация поездки в «Мои поездки» ---------------------------------

    private string FirstLogPath() => Path.Combine(_s.Log.Dir, _files[0]);

    /// <summary>Радиус обрезки концов, метры. Хранится в настройках, дефолт 300, 0 = не резать.</summary>
    private static int CutRadiusM
    {
        // Defaults to 300 when nothing is saved. The setter clamps to 0..2000, so 5000 is stored
        // as 2000 and negative values as 0.
        get => Preferences.Get(KCutRadius, 300);
        set => Preferences.Set(KCutRadius, Math.Clamp(value, 0, 2000));
    }

    /// <summary>Карточка в хвосте: поделиться этой поездкой, как трек — «Мои поездки», свой аккаунт.</summary>
    private View BuildPubCard()
    {
        var v = new VerticalStackLayout { Spacing = 6 };
        v.Add(new Label { Text = L.T("ride.view.share_title"), TextColor = Ui.AmberText, FontSize = 13, FontAttributes = FontAttributes.Bold });
        v.Add(new Label
        {
            Text = L.T("ride.view.share_note"),
            TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation,
        });
        // радиус концов подписан там же, где действует: нажатием открывается поле
        v.Add(_pubZone);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, __) => await EditZoneAsync();
        _pubZone.GestureRecognizers.Add(tap);
        v.Add(_pubStatus);
        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Add(_pubBtn); row.Add(_pubCancel); row.Add(_pubShare); row.Add(_pubRevoke);
        v.Add(row);
        _pubBtn.Clicked += async (_, __) =>
        {
            // Without a sign-in, the user is sent through Nav.RequireOnlineAsync instead of
            // publishing. HasToken treats a missing AppState as signed in.
            if (!HasToken()) { await Nav.RequireOnlineAsync(this, Navigation,
                L.T("ride.view.pub_what"), Nav.OpenRides, LangBook.Ru.T("ride.view.pub_what")); return; }
            await PublishAsync();
        };
        // Cancel only works while _pubCts exists. Outside a publish run it is null, and the tap
        // does nothing.
        _pubCancel.Clicked += (_, __) => _pubCts?.Cancel();
        _pubShare.Clicked += async (_, __) =>
        {
            if (_pub is null) return;
            try { await Share.Default.RequestAsync(new ShareTextRequest { Text = _pub.Url, Title = L.T("ride.view.share_link_title") }); }
            catch { /* канал недоступен — не беда: ссылка на экране самой карточкой */ }
        };
        _pubRevoke.Clicked += async (_, __) =>
        {
            if (!HasToken()) { await Nav.RequireOnlineAsync(this, Navigation,
                L.T("ride.view.unpub_what"), Nav.OpenRides, LangBook.Ru.T("ride.view.unpub_what")); return; }
            await RevokeAsync();
        };
        // The saved publication state is read before the first RefreshPubUi, so an
        // already-published ride opens with its link, Share and Revoke.
        _pub = RidePubIndex.Load(FirstLogPath());
        RefreshPubUi(null);
        return v;
    }

    private void RefreshPubUi(string? stage)
    {
        // Three states. While busy, only the stage text and Stop are shown. When published, the
        // link line, Share and Revoke are shown. Otherwise, Publish and the zone line are shown.
        bool busy = stage is not null;
        // ссылка видна всегда, когда поездка опубликована: её удаление не зависит от выбранного сеанса
        _pubStatus.IsVisible = busy || _pub is not null;
        _pubStatus.Text = busy ? stage!
            : _pub is not null ? L.F("ride.view.published", _pub.CreatedUtc.ToLocalTime().ToString("dd.MM HH:mm", L.Culture), _pub.Url) : "";
        _pubBtn.IsVisible    = !busy && _pub is null;
        _pubCancel.IsVisible = busy;
        _pubShare.IsVisible  = !busy && _pub is not null;
        _pubRevoke.IsVisible = !busy && _pub is not null;
        _pubZone.IsVisible   = !busy && _pub is null; // зону задают до публикации, заново — даже сменить нельзя без перепубликации
        _pubZone.Text = CutRadiusM > 0 ? L.F("ride.view.zone", UnitText.Meters(CutRadiusM, L.Unit(CutRadiusM.ToString(L.NumCulture), "unit.m"))) : L.T("ride.view.zone_off");
    }

    private async Task EditZoneAsync()
    {
        // ввод числа метров: синтаксического контроля нет, только приведение к границам
        var s = await DisplayPromptAsync(L.T("ride.view.zone_title"), L.T(L.Units == UnitSystem.Imperial ? "ride.view.zone_msg_ft" : "ride.view.zone_msg"), L.T("common.save"), L.T("common.cancel"),
            initialValue: ((int)Math.Round(Shared.UnitsRule.ToUser(Shared.UnitKind.SmallMeters, CutRadiusM, L.Units))).ToString(), keyboard: Keyboard.Numeric);
        // A cancelled prompt changes nothing. Text that does not parse as a whole number keeps the
        // old radius but still refreshes the line.
        if (s is null) return;
        // The number is in the user's units and is converted back to metres, then clamped by the
        // CutRadiusM setter. The prompt was prefilled the opposite way.
        if (int.TryParse(s, out var v))
            CutRadiusM = (int)Math.Round(Shared.UnitsRule.FromUser(Shared.UnitKind.SmallMeters, v, L.Units));
        RefreshPubUi(null);
    }

    /// <summary>Есть ли вход: ApiClient без токена впустую ходил в сеть бы, а не просил сначала войти.</summary>
    private static bool HasToken() =>
        Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<AppState>()?.HasToken ?? true;

    private async Task PublishAsync()
    {
        var api = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<ApiClient>();
        if (api is null)
        {
            await DisplayAlert(L.T("common.error"), L.T("ride.view.api_missing"), "OK");
            return;
        }
        // Only the token is used inside the pool work and the API calls; the finally block
        // disposes the source and clears the field.
        _pubCts = new CancellationTokenSource();
        var ct = _pubCts.Token;
        try
        {
            RefreshPubUi(L.T("ride.view.reading_log"));
            // Unlike MakeTrackAsync, this reads the files from disk again. It checks the token
            // between files and before the join, so Stop can end the read early.
            var pack = await Task.Run(() =>
            {
                var dir = _s.Log.Dir;
                var list = new List<TelemetryLog>();
                foreach (var f in _files)
                {
                    ct.ThrowIfCancellationRequested();
                    var path = Path.Combine(dir, f);
                    if (File.Exists(path)) list.Add(OverlayExport.Read(File.ReadAllText(path), f));
                }
                if (list.Count == 0) return null;
                ct.ThrowIfCancellationRequested();
                var joined = RideJoin.Join(list);

                // The ride summary goes with the log as JSON. The current cut radius is passed so
                // the pack trims the ride's ends.
                var sumJson = System.Text.Json.JsonSerializer.Serialize(_r);
                return RidePublishPack.Build(joined, sumJson, new RidePublishOptions { CutRadiusM = CutRadiusM });
            }, ct);

            if (pack is null)
            {
                RefreshPubUi(null);
                await DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("ride.view.nothing_to_publish"), "OK");
                return;
            }

            // The size is shown in KiB with one decimal place: a 51200-byte gzip shows as "50.0".
            RefreshPubUi(L.F("ride.view.sending", pack.CutPoints, (pack.Gzip.Length / 1024.0).ToString("0.0", L.NumCulture)));
            var res = await api.PublishRideLogAsync(null, pack.SummaryJson, pack.Gzip, ct);
            // At the limit, the user may revoke an older publication. If that succeeds, the same
            // pack is sent once more; the retry's result is handled by the branches below.
            if (res.Outcome == ApiClient.PublishLogOutcome.LimitReached)
            {
                RefreshPubUi(null);
                if (await HandlePublishLimitAsync(api, res.Limit))
                {
                    RefreshPubUi(L.T("ride.view.freed")); // место освобождено — повтор сразу
                    res = await api.PublishRideLogAsync(null, pack.SummaryJson, pack.Gzip, ct);
                }
            }

            // Only a successful result with a link is saved locally, under the first log file's
            // path, which then switches the card to its published state.
            if (res.Outcome == ApiClient.PublishLogOutcome.Ok && res.Link is not null)
            {
                _pub = new RidePubInfo { Token = res.Link.Token, Url = ApiClient.PublicRideLogUrl(res.Link.Token), CreatedUtc = res.Link.CreatedAt };
                RidePubIndex.Save(_pub, FirstLogPath());
                RefreshPubUi(null);
            }
            else if (res.Outcome == ApiClient.PublishLogOutcome.Error)
            {
                // Error and any other outcome both reset the card to unpublished; only Error shows
                // the offline message, since the limit choice was already shown.
                RefreshPubUi(null);
                await DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("ride.view.pub_offline"), "OK");
            }
            else RefreshPubUi(null); // лимит: выбор уже был показан
        }
        catch (OperationCanceledException) { RefreshPubUi(null); }
        catch (Exception ex) { RefreshPubUi(null); await DisplayAlert(L.T("common.error"), L.F("ride.view.pub_failed", ex.Message), "OK"); }
        finally { _pubCts?.Dispose(); _pubCts = null; }
    }

    /// <summary>Опубликовали больше разрешённого — сервер отдал актуальное число, доступное описание в нём.</summary>
    private async Task<bool> HandlePublishLimitAsync(ApiClient api, RideLimitInfo? info)
    {
        // The message shows current and limit counts when the server sent them; otherwise it shows
        // generic text.
        var state = info is { } lim ? L.F("ride.view.limit_n", lim.Current, lim.Limit) : L.T("ride.view.limit");
        if (!await DisplayAlert(L.T("ride.view.limit_title"),
                L.F("ride.view.limit_msg", state), L.T("ride.view.revoke_old"), L.T("common.cancel")))
            return false;
        // A null or empty list cannot offer anything to revoke, so the retry is not attempted.
        var list = await api.GetPublishedRideLogsAsync();
        if (list is null || list.Count == 0) { await DisplayAlert(L.T("common.error"), L.T("ride.view.list_failed"), "OK"); return false; }

        var labels = list.Select(p =>
        {
            // An untitled publication is labelled by its local creation time.
            var t = string.IsNullOrWhiteSpace(p.Title) ? p.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : p.Title!;
            return L.F("ride.view.pub_label", t, (p.SizeBytes / 1024.0).ToString("0.0", L.NumCulture));
        }).ToArray();
        var pick = await DisplayActionSheet(L.T("ride.view.which_revoke"), L.T("common.cancel"), null, labels);
        // The chosen text is mapped back by position. Cancel or a dismissed sheet gives -1, and
        // with identical labels the first match is revoked.
        int i = Array.IndexOf(labels, pick);
        if (i < 0) return false;
        // Returns true only after the server confirms the revoke, which is what lets PublishAsync
        // retry.
        if (!await api.UnpublishRideLogAsync(list[i].Token))
        {
            await DisplayAlert(L.T("common.error"), L.T("ride.view.revoke_failed"), "OK");
            return false;
        }
        return true;
    }

    /// <summary>Убрать опубликованное: к серверу — только по нажатию, с подтверждением; офлайн сказано прямо.</summary>
    private async Task RevokeAsync()
    {
        // Works only on a ride this device recorded as published, and asks for confirmation first.
        if (_pub is null) return;
        if (!await DisplayAlert(L.T("ride.view.revoke_q"),
                L.T("ride.view.revoke_msg"),
                L.T("ride.view.revoke"), L.T("common.cancel"))) return;
        var api = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService<ApiClient>();
        if (api is null) return;
        RefreshPubUi(L.T("ride.view.revoking"));
        // The local record is removed only after the server confirms; on failure _pub stays, so
        // the link and Revoke remain available.
        if (await api.UnpublishRideLogAsync(_pub.Token))
        {
            RidePubIndex.Delete(FirstLogPath()); _pub = null;
            RefreshPubUi(null);
        }
        else
        {
            RefreshPubUi(null);
            await DisplayAlert(L.T("common.error"), L.T("ride.view.revoke_offline"), "OK");
        }
    }

    /// <summary>
    /// One muted-size body line that truncates at the end; used for the GPS summary and the no-GPS
    /// note.
    /// </summary>
    private static Label Line(string text) => new()
    {
        Text = text,
        TextColor = Ui.Body, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation,
    };

    private static Border Card(View content)
    {
        // The padding is set explicitly after the style, so every card gets 12 by 10 whatever the
        // style holds.
        var b = new Border { Content = content };
        b.Style = Res<Style>("CardPremium");
        b.Padding = new Thickness(12, 10);
        return b;
    }

    /// <summary>Ресурс приложения по ключу; нет такого — null.</summary>
    private static T? Res<T>(string key) where T : class
    {
        // Returns null when there is no current application, when the key is missing, or when the
        // value is not of type T.
        object? v = null;
        return Application.Current?.Resources.TryGetValue(key, out v) == true ? v as T : null;
    }
}
