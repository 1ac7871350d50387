/*
 * Shows the rider's skill score, the six criteria it is built from, leaderboard places and
 * participation switches. On appearing it draws the last result at once, then runs a background
 * scan over finished ride logs. The scan shows a quick result from already-processed rides, then
 * progress updates at most every 5 s, then a final result; after that it syncs with the server and
 * fetches the boards. The flags _scanning, _stop and _again let only one scan run at a time, end
 * it when the page hides, and rerun it if rides change mid-scan. View state changes reach the
 * screen through Build, which rebuilds the whole body each time.
 */
using System.Globalization;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>Экран «Навык»: балл, из чего он собран, место в таблицах, настройки.</summary>
public sealed class SkillPage: ContentPage
{
    /// <summary>
    /// Supplies the ride log files and the RidesChanged event that triggers rescans.
    /// </summary>
    readonly WheelSession _s;
    readonly ApiClient _api;

    /// <summary>
    /// Cleared and refilled on every Build, so nothing added here survives a redraw.
    /// </summary>
    readonly VerticalStackLayout _body = new()
    {
        Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
    };

    /// <summary>
    /// Latest computed view; replaced only inside Show's main-thread callback.
    /// </summary>
    SkillView _v = new();
    /// <summary>
    /// Indexed like Scopes; a null entry means not fetched yet or the request failed.
    /// LoadBoardsAsync fills it from a background thread.
    /// </summary>
    readonly SkillBoard[] _boards = new SkillBoard[3];
    /// <summary>
    /// Read across threads: _scanning blocks a second concurrent scan, _stop ends scan loops after
    /// the page hides, and _again records a request that arrived while a scan was running.
    /// </summary>
    volatile bool _scanning, _stop, _again;
    /// <summary>
    /// Progress text from the scan; empty once scanning is done. While it is non-empty it replaces
    /// the stale-rides note.
    /// </summary>
    string _busy = "";
    /// <summary>
    /// Stays false until the first Show, and until then Build shows only the "calculating" line.
    /// </summary>
    bool _loaded;

    /// <summary>
    /// The order fixes each board's index in _boards, its column in the places grid and its cell
    /// colour. Index 1 is the one checked for NoHome.
    /// </summary>
    static readonly string[] Scopes = ["ru", "region", "district"];

    public SkillPage(WheelSession s, ApiClient api)
    {
        _s = s; _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new(GridLength.Auto), new(GridLength.Star),
            },
        };
        // Row 0 holds the fixed header; row 1 scrolls the body.
        grid.Add(Ui.BackHeader(this, L.T("skill.page.title")), 0, 0);
        grid.Add(new ScrollView { Content = _body }, 0, 1);
        Content = grid;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reset so a page shown again after hiding can scan again.
        _stop = false;
        SkillPrefs.MarkSeen(_api.DragOwner);
        // Подписка — до первого показа: поездка кончилась в этот же миг —
        // итог не теряется.
        _s.RidesChanged -= OnRides;
        // Removing first keeps a single handler even if OnAppearing runs twice in a row.
        _s.RidesChanged += OnRides;
        Build();          // сохранённый итог — сразу
        // Set before calling Scan: if a scan is already running, this flag makes its finally block
        // start another pass.
        _again = true;
        if (!_scanning) { Scan(); }
        AppLog.Mark("NAV", "навык: открыт экран", null);
    }

    protected override void OnDisappearing()
    {
        // Скан останавливается при своей следующей проверке.
        _stop = true;
        // Stops ride events from queuing scans while the page is hidden.
        _s.RidesChanged -= OnRides;
        base.OnDisappearing();
    }

    // Список поездок изменился — итог пересчитывается.
    void OnRides()
    {
        _again = true;
        // This check only saves a post; Scan checks _scanning again itself on the main thread.
        if (!_scanning) { MainThread.BeginInvokeOnMainThread(Scan); }
    }

    // Пересчёт в фоне: первым кадром — поездки без разбора, дальше каждая
    // разобранная поездка уточняет итог (не чаще раза в 5 с).
    // _again: поездка, закончившаяся, пока шёл скан, не теряется.
    void Scan()
    {
        // Rejects a second concurrent scan and any scan after the page has hidden.
        if (_scanning || _stop) { return; }
        _scanning = true;
        // Cleared before the work starts, so any ride change from this point on causes a rerun.
        _again = false;
        _ = Task.Run(async () =>
        {
            try
            {
                // Текущая, ещё пишущаяся поездка — не в зачёт.
                var cur = _s.Log.CurrentFile;
                // Ordinal comparison drops the file the log is still writing.
                string[] files =
                    [.. _s.Log.Files().Where(f => !string.Equals(f, cur, StringComparison.Ordinal))];
                // First frame: only rides that are already processed, so something shows before
                // the slow pass finishes.
                Show(SkillHub.Build(RideLibrary.LoadReady(files), DateTime.UtcNow), "");

                // Starts at zero, so the first progress callback passes the 5 s throttle because
                // the tick count is far larger.
                long last = 0;
                RideLibrary.Scan(files, () => _stop, (sums, left) =>
                {
                    if (_stop) { return; }
                    var now = Environment.TickCount64;
                    // Throttles intermediate frames: if the last frame was at tick 10000 and a
                    // callback arrives at 13000 with rides still left, it is skipped. A callback
                    // with left == 0 is always shown.
                    if (left > 0 && now - last < 5000) { return; }
                    last = now;
                    Show(
                        SkillHub.Build(sums, DateTime.UtcNow),
                        left > 0 ? L.F("skill.page.scanning", left) : "");
                }, null);
                if (_stop) { return; }
                // After the full pass, the final view comes from the session rather than the last
                // progress sums.
                var v = SkillHub.Load(_s);
                Show(v, "");
                // Sends the result to the server, then redraws and fetches the boards in order.
                await SkillHub.SyncAsync(_s, _api, v);
                MainThread.BeginInvokeOnMainThread(Build);
                await LoadBoardsAsync();
            }
            catch (Exception e)
            {
                // Only the exception type name is logged; the page keeps whatever it last showed.
                AppLog.Warn("UI", $"навык: итоги поездок не прочитаны: {e.GetType().Name}", null);
            }
            finally
            {
                // Runs on every exit, including the early stop returns. _scanning is cleared first
                // so the Scan posted below is not rejected by its own guard.
                _scanning = false;
                if (_again && !_stop)
                {
                    MainThread.BeginInvokeOnMainThread(Scan);
                }
            }
        });
    }

    /// <summary>
    /// Moves the view, busy text and loaded flag onto the main thread together before redrawing.
    /// </summary>
    void Show(SkillView v, string busy)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _v = v;
            _busy = busy;
            _loaded = true;
            Build();
        });
    }

    // Таблицы по охватам — с сервера.
    async Task LoadBoardsAsync()
    {
        // Requests run one after another; _stop is checked between them.
        for (var i = 0; i < Scopes.Length; i++)
        {
            // Returning here skips the final Build, but entries already fetched keep their new
            // values.
            if (_stop) { return; }
            var r = await _api.GetSkillBoardAsync(Scopes[i]);
            // A failed request clears the entry to null, which BoardCell shows as a dash.
            _boards[i] = r.Ok ? r.Value : null;
        }
        MainThread.BeginInvokeOnMainThread(Build);
    }

    // ── экран ────────────────────────────────────────────────────
    void Build()
    {
        try
        {
            _body.Children.Clear();
            // Snapshot for the current state; _v.MonthAgo serves the month-over-month delta.
            var now = _v.Now;

            if (!_loaded)
            {
                _body.Children.Add(SkillUi.Text(L.T("skill.page.calculating"), 14, Ui.Muted, false));
                return;
            }

            // Очки + уровень.
            var head = new Grid
            {
                ColumnDefinitions = [new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto)],
                ColumnSpacing = 14,
            };
            // With no points, the head becomes a single "no score" block spanning all three
            // columns.
            if (now.Points is { } pts)
            {
                head.Add(new Label
                {
                    Text = pts.ToString(CultureInfo.InvariantCulture),
                    TextColor = Ui.Accent, FontSize = 56,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                }, 0, 0);
                var title = new VerticalStackLayout
                {
                    Spacing = 2,
                    VerticalOptions = LayoutOptions.Center,
                };
                // Without a level yet, the text depends on how many rides were used.
                if (now.HasLevel)
                {
                    title.Add(SkillUi.Text(
                        SkillRules.LevelName(now.Level, L.Book), 20, Ui.Ink, true));
                    title.Add(SkillUi.Text(SkillText.NextLevel(pts), 13, Ui.Muted, false));
                }
                else
                {
                    title.Add(SkillUi.Text(
                        SkillText.LevelPending(now.Used.Count), 14, Ui.Muted, false));
                }
                head.Add(title, 1, 0);

                // The delta appears only when a month-old score exists and differs. For example,
                // 540 now against 510 shows "+30" in accent colour; 500 against 510 shows "−10"
                // muted.
                if (_v.MonthAgo.Points is { } prev && prev != pts)
                {
                    head.Add(new VerticalStackLayout
                    {
                        Spacing = 0, VerticalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new Label
                            {
                                // Uses the typographic minus sign, not a hyphen.
                                Text = (pts > prev ? "+" : "−") + Math.Abs(pts - prev),
                                TextColor = pts > prev ? Ui.AccentText : Ui.Muted,
                                FontSize = 24, FontAttributes = FontAttributes.Bold,
                                HorizontalTextAlignment = TextAlignment.Center,
                            },
                            new Label
                            {
                                Text = L.T("skill.page.month"), TextColor = Ui.Muted, FontSize = 12,
                                HorizontalTextAlignment = TextAlignment.Center,
                            },
                        },
                    }, 2, 0);
                }
                // Screen readers get one combined description of score and level instead of the
                // separate labels.
                SemanticProperties.SetDescription(head, now.HasLevel
                    ? L.F(
                        "skill.page.head_desc", pts, SkillRules.LevelName(now.Level, L.Book))
                    : L.F("skill.page.head_desc_pending", pts, SkillText.LevelPending(now.Used.Count)));
            }
            else
            {
                var empty = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children =
                    {
                        SkillUi.Text(L.T("skill.page.no_score"), 20, Ui.Ink, true),
                        SkillUi.Text(
                            L.F("skill.page.no_score_text", SkillText.Rule), 14, Ui.Body, false),
                    },
                };
                head.Add(empty, 0, 0);
                Grid.SetColumnSpan(empty, 3);
            }
            _body.Children.Add(head);

            _body.Children.Add(SkillUi.Text(
                SkillText.Confidence(now) + " · " + SkillText.MethodLine.ToLowerInvariant(),
                12, Ui.Muted, false));

            // Строка «расчёт ещё идёт» или «не всё разобрано».
            if (_busy.Length > 0)
            {
                // Busy progress takes precedence over the stale count; only one of the two lines
                // is shown.
                _body.Children.Add(SkillUi.Text(L.F("skill.page.busy", _busy), 12, Ui.Amber, false));
            }
            else if (_v.Stale > 0)
            {
                _body.Children.Add(SkillUi.Text(
                    L.F("skill.page.stale", _v.Stale), 12, Ui.Muted, false));
            }

            // «Что тянет балл» — из чего собирается.
            if (now.Points is not null)
            {
                _body.Children.Add(Ui.GroupTitle(L.T("skill.page.made_of"), null, null, false, null));
                var group = new VerticalStackLayout { Spacing = 14 };
                // Six criteria, k 0..5, each read from now.K by the same index.
                for (var k = 0; k < 6; k++)
                {
                    var contrib = SkillChart.Contribution(now.K, k);
                    // A criterion with no value is still listed, prefixed with the empty note,
                    // alongside its contribution and weight share.
                    var weight = (now.K[k] is null ? SkillText.EmptyNote + " · " : "") + L.N("skill.page.weight.n", contrib,
                        SkillChart.WeightPct(now.K, k));
                    group.Add(SkillUi.Criterion(k, now.K[k], weight, null));
                }
                _body.Children.Add(Ui.Card(group, null, null, 18, new Thickness(16)));

                // Advice appears only when a weakest index exists and that criterion has a value,
                // which is rounded for display.
                if (now.Weakest is { } weak && now.K[weak] is { } kWeak)
                {
                    _body.Children.Add(new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            SkillUi.Text(
                                L.F("skill.page.weak", SkillRules.NameLow(weak, L.Book), Math.Round(kWeak)), 15, Ui.Amber, true),
                            SkillUi.Text(SkillText.Advice(weak), 14, Ui.Body, false),
                        },
                    });
                }
            }

            // Growth text needs a current score; an empty result hides the card.
            var growth = now.Points is { } pts2
                ? SkillText.GrowthLine(pts2, _v.Growth, _v.MonthAgo.Points)
                : "";
            if (growth.Length > 0)
            {
                // A non-null growth value gets highlighted colours and bold text; otherwise the
                // card is muted and plain.
                var good = _v.Growth is not null;
                _body.Children.Add(Ui.Card(
                    SkillUi.Text(growth, 15, good ? Ui.AccentText : Ui.Muted, good),
                    good ? Ui.AccentDeep : null,
                    good ? Ui.Accent.WithAlpha(0.50f) : null,
                    18, new Thickness(16, 12)));
            }

            // Место в таблицах: карточки по охватам.
            _body.Children.Add(Ui.GroupTitle(L.T("skill.page.rating"), null, null, false, null));
            var places = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions = [new(GridLength.Star), new(GridLength.Star), new(GridLength.Star)],
            };
            for (var i = 0; i < Scopes.Length; i++)
            {
                places.Add(BoardCell(i), i, 0);
            }
            _body.Children.Add(places);
            _body.Children.Add(SkillUi.Text(
                SkillHub.StatusLine(now, SkillPrefs.InBoardOf(_api.DragOwner), _api.DragOwner),
                12, Ui.Muted, false));
            // Only the second board (index 1 in Scopes) can trigger the "set your home" hint.
            if (_boards[1] is { NoHome: true })
            {
                _body.Children.Add(SkillUi.Text(
                    L.T("skill.page.need_home"), 12, Ui.Muted, false));
            }

            // По чему посчитано.
            if (now.Used.Count > 0)
            {
                // Counts used rides whose skill data reports good IMU readings.
                var imu = now.Used.Count(r => r.Ride.Skill is { ImuGood: true });
                // Switches to the wording that names the wheel when one is known.
                _body.Children.Add(SkillUi.Text(
                    now.Wheel.Length > 0
                        ? L.N("skill.page.counted_wheel.n", now.Used.Count, imu, now.Wheel)
                        : L.N("skill.page.counted.n", now.Used.Count, imu),
                    12,
                    Ui.Muted, false));
            }

            // Subpages receive the current _v; the board row always opens at scope index 0.
            _body.Children.Add(Ui.Rows(
                new Ui.Row(
                    "calendar", Ui.Amber, L.T("skill.page.row_rides"), L.T("skill.page.row_rides_sub"),
                    () => Nav.Push(Navigation, new SkillRidesPage(_s, _v), true), null, "навык: поездки"),
                new Ui.Row(
                    "pulse", Ui.AccentText, L.T("skill.page.row_charts"), L.T("skill.page.row_charts_sub"),
                    () => Nav.Push(
                        Navigation, new SkillChartsPage(_s, _v), true), null, "навык: графики"),
                new Ui.Row(
                    "trophy", Color.FromArgb("#F5B82E"), L.T("skill.page.row_board"), L.T("skill.page.row_board_sub"),
                    () => Nav.Push(Navigation, new SkillBoardPage(_api, 0), true), null, "навык: таблица")));

            // Участие — настройки.
            _body.Children.Add(Ui.GroupTitle(L.T("skill.page.settings"), null, null, false, null));
            // Only the board-participation switch triggers a resync; the other three just store
            // their preference.
            _body.Children.Add(Ui.Rows(
                Toggle(L.T("skill.page.t_board"), L.T("skill.page.t_board_sub"),
                    SkillPrefs.InBoardOf(_api.DragOwner),
                    v =>
                    {
                        SkillPrefs.SetInBoard(_api.DragOwner, v);
                        Resync();
                    },
                    logAs: "таблицы"),
                Toggle(L.T("skill.page.t_journal"), L.T("skill.page.t_journal_sub"), SkillPrefs.Journal,
                    v => SkillPrefs.Journal = v, logAs: "журнал"),
                Toggle(L.T("skill.page.t_voice"), L.T("skill.page.t_voice_sub"), SkillPrefs.Voice,
                    v => SkillPrefs.Voice = v, logAs: "голос"),
                Toggle(L.T("skill.page.t_sensors"), L.T("skill.page.t_sensors_sub"), SkillPrefs.UseSensors,
                    v => SkillPrefs.UseSensors = v, logAs: "датчики")));
            _body.Children.Add(SkillUi.Text(L.T("skill.page.privacy"), 12, Ui.Muted, false));
        }
        catch (Exception e)
        {
            // Ошибка отрисовки — в журнал, экран не падает.
            AppLog.Warn("UI", $"навык: экран не построен: {e.GetType().Name}", null);
        }
    }

    // Ячейка таблицы: своё место, если оно есть; иначе — почему его нет.
    View BoardCell(int i)
    {
        var b = _boards[i];
        // The server's place name wins; the local scope title is the fallback.
        var name = b?.Place ?? SkillRules.ScopeTitle(Scopes[i], L.Book);
        // Checked in order: no board gives a dash, then missing home, then hidden, then own place,
        // then total count, then empty. For example, MyPlace 12 with Total 340 uses the place
        // format with 12 and 340.
        var line = b is null
            ? "—"
            : b.NoHome
                ? L.T("skill.page.cell_no_region")
                : b.Hidden
                    ? L.T("skill.page.cell_hidden")
                    : b.MyPlace is { } pl 
                        ? L.F("skill.page.cell_place", pl, b.Total) 
                        : b.Total > 0 ? L.F("skill.page.cell_total", b.Total) : L.T("skill.page.cell_empty");
        var inner = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                new Label
                {
                    Text = name, TextColor = Ui.Muted, FontSize = 12,
                    LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
                },
                new Label
                {
                    Text = line,
                    TextColor = i == 0 ? Ui.Sky : i == 1 ? Ui.Violet : Ui.AccentText,
                    FontSize = 15, FontAttributes = FontAttributes.Bold,
                    LineBreakMode = LineBreakMode.WordWrap,
                },
            },
        };
        var card = Ui.Card(inner, null, null, 14, new Thickness(12, 10));
        // Tapping opens the full board page at this cell's scope index.
        Ui.Tap(card, () => Nav.Push(Navigation, new SkillBoardPage(_api, i), true), "навык: таблица — " + SkillRules.ScopeTitle(Scopes[i], L.Book));
        SemanticProperties.SetDescription(card, name + ": " + line);
        return card;
    }

    // Переключатель настройки: Switch; смена пишется в журнал под подписью logAs.
    static View Toggle(
        string title, string sub, bool on, Action<bool> set, string logAs)
    {
        var row = new Grid
        {
            Padding = new Thickness(14, 8, 10, 8), ColumnSpacing = 12,
            MinimumHeightRequest = 58,
            ColumnDefinitions = [new(GridLength.Star), new(GridLength.Auto)],
        };
        row.Add(
            new VerticalStackLayout
            {
                Spacing = 2, VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    SkillUi.Text(title, 15, Ui.Ink, false),
                    SkillUi.Text(sub, 12, Ui.Muted, false),
                },
            }, 0, 0);
        var sw = new Switch
        {
            IsToggled = on, OnColor = Ui.Accent,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(sw, title);
        // Attached after IsToggled is set in the initializer, so the initial value neither calls
        // set nor writes a log entry.
        sw.Toggled += (_, e) =>
        {
            set(e.Value);
            AppLog.Info("UI", $"навык: настройка «{logAs}» — {(e.Value ? "вкл" : "выкл")}", null);
        };
        row.Add(sw, 1, 0);
        return row;
    }

    // Сразу по переключению: итог отправляется заново, таблицы перечитываются.
    void Resync()
    {
        // Fire-and-forget: it does not wait for or check the scan and sends whatever _v holds at
        // this moment.
        _ = Task.Run(async () =>
        {
            try
            {
                await SkillHub.SyncAsync(_s, _api, _v);
                await LoadBoardsAsync();
            }
            catch (Exception e)
            {
                AppLog.Warn("UI", $"навык: смена участия в таблицах: {e.GetType().Name}", null);
            }
        });
    }
}
