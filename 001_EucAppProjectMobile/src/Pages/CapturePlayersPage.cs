/*
 * Two pages that show capture data from ApiClient. CapturePlayersPage loads the list of players
 * with captured land each time it appears. It highlights the row that matches the signed-in user's
 * id or clan id, and a tap on a row with a location opens the map there. CapturePointsPage shows a
 * points ranking with one tab per table and drill-down by region through breadcrumbs and region
 * chips. Build lays out the fixed parts of the page, and LoadAsync fills them for the current
 * _table and _region. A generation counter drops responses that arrive after a newer request has
 * started.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Layouts;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Раздел «Другие игроки» → «Где чья земля»: игроки с захваченной
/// землёй. Тап по игроку — показать на карте. Тексты — из CapturePlayersView.
/// </summary>
public sealed class CapturePlayersPage : ContentPage
{
    readonly ApiClient _api;
    readonly VerticalStackLayout _rows;
    readonly Label _status;
    readonly Button _retry;
    /// <summary>
    /// Both OnAppearing and the retry button call LoadAsync, so this flag makes a second call
    /// return at once while a load is still running.
    /// </summary>
    bool _loading;

    public CapturePlayersPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _rows = new VerticalStackLayout { Spacing = 0 };
        _status = new Label
        {
            TextColor = Ui.Muted,
            FontSize = 13,
            Margin = new Thickness(4, 0),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        _retry = new Button
        {
            Text = CapturePlayersView.Retry,
            IsVisible = false,
            BackgroundColor = Ui.Surface,
            TextColor = Ui.AccentText,
            CornerRadius = 12,
            HeightRequest = 44,
        };
        // Retry runs the full load again, which resets the status text and hides the button before
        // the request.
        _retry.Clicked += async (_, _) => await LoadAsync();
        var column = new VerticalStackLayout
        {
            Spacing = 14,
            Padding = new Thickness(16, 4, 16, 24),
            Children =
            {
                new Label
                {
                    Text = CapturePlayersView.Intro,
                    TextColor = Ui.Body,
                    FontSize = 14,
                    LineBreakMode = LineBreakMode.WordWrap,
                    Margin = new Thickness(4, 0),
                },
                // Очки захвата — отдельная кнопка,
                // не вкладка таблицы.
                Ui.Card(new Ui.Row(
                    "trophy", Ui.AccentText, L.T("capture.points.title"),
                    L.T("capture.players.points_sub"),
                    () => Nav.Push(Navigation, new CapturePointsPage(_api)), null, "очки захвата"), null, null, 16),
                _status,
                _retry,
                Ui.Card(_rows, pad: new Thickness(0)),
            },
        };
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
            },
        };
        grid.Add(Ui.BackHeader(this, CapturePlayersView.Title), 0, 0);
        grid.Add(new ScrollView { Content = column }, 0, 1);
        Content = grid;
    }

    /// <summary>
    /// The override has to be async void, so the try/catch keeps exceptions from escaping it and
    /// logs only the exception type name.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception e) { AppLog.Warn("CAP", "«Где чья земля»: " + e.GetType().Name); }
    }

    async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            _status.Text = L.T("journal.loading");
            _retry.IsVisible = false;
            var list = await _api.GetCapturePlayersAsync();
            // Guid.Empty stands for "nothing to highlight" when there is no token or the lookups
            // fail.
            var me = Guid.Empty;
            var myClan = Guid.Empty;
            // The profile and clan requests run only with a token. Any failure here is swallowed,
            // so the list still renders, just without a highlighted row.
            try
            {
                if (_api.State?.HasToken == true)
                {
                    me = (await _api.GetMeAsync())?.Id ?? Guid.Empty;
                    myClan = (await _api.GetClanMeAsync())?.Clan?.Id ?? Guid.Empty;
                }
            }
            catch { /* без профиля и клана — без подсветки */ }

            // Rows are cleared before the result is checked, so a failed reload does not leave
            // stale rows under the error text.
            _rows.Clear();
            // A null list is treated as a failed request and shows the retry button. An empty list
            // gets its own message and no retry.
            if (list is null)
            {
                _status.Text = CapturePlayersView.Failed;
                _retry.IsVisible = true;
                AppLog.Info("CAP", "«Где чья земля»: список не загрузился");
                return;
            }
            if (list.Count == 0)
            {
                _status.Text = CapturePlayersView.Empty;
                return;
            }
            _status.Text = "";
            var first = true;
            foreach (var player in list)
            {
                // A hairline goes between rows, not before the first one. For example, three
                // players give three rows and two separators.
                if (!first)
                    _rows.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(14, 0, 0, 0) });
                first = false;

                var focus = CapturePlayersView.Focus(player);
                // Players for whom Focus returns no location get a row with no tap action.
                Func<Task>? open = focus is { } f ? () => OpenOnMap(f.lat, f.lon, f.zoom) : null;
                // A row counts as the user's own when its UserId equals the user's id or, if the
                // user has a clan, the clan id. The clan comparison is skipped while myClan is
                // Guid.Empty.
                var mine = player.UserId == me
                    || (myClan != Guid.Empty && player.UserId == myClan);
                var row = new Ui.Row(
                    "flag", Color.FromArgb(CapturePlayersView.ColorOf(player)),
                    CapturePlayersView.RowTitle(player),
                    CapturePlayersView.RowSub(player, mine),
                    open, null, "игрок захвата");
                if (mine)
                {
                    row.BackgroundColor = Ui.SurfaceActive;
                    row.Title.TextColor = Ui.AccentText;
                    row.Title.FontAttributes = FontAttributes.Bold;
                }
                _rows.Add(row);
            }
            AppLog.Info("CAP", $"«Где чья земля»: игроков {list.Count}");
        }
        finally
        {
            // The flag is reset in finally, so an exception does not leave the page refusing every
            // later load.
            _loading = false;
        }
    }

    Task OpenOnMap(double lat, double lon, double zoom)
    {
        AppLog.Info("CAP", "«Где чья земля»: показать на карте");
        return Nav.OpenMapAt(Navigation, lat, lon, zoom);
    }
}

/// <summary>
/// Очки захвата — рейтинг по таблицам (вкладки) и регионам.
/// Тексты и правила — в CapturePointsRules/CapturePointsView.
/// </summary>
public sealed class CapturePointsPage : ContentPage
{
    readonly ApiClient _api;
    readonly VerticalStackLayout _body;
    readonly VerticalStackLayout _rows;
    readonly Label _status;
    /// <summary>
    /// The card is created once and added back by each Build, so the same _rows container survives
    /// tab switches.
    /// </summary>
    readonly View _rowsCard;

    // Своя строка вынесена отдельной карточкой.
    Border? _meCard;
    string _table; // активная таблица (вкладки из CapturePointsRules.Tables)
    string _region = ""; // Регион игроков таблицы; "" — вся страна
    readonly VerticalStackLayout _regionBox;
    /// <summary>
    /// Each LoadAsync increments this counter. A response is applied only if its number is still
    /// the latest.
    /// </summary>
    int _gen;

    // Площадь круга рейтинга текстом
    static string AreaKm2(double km2) => UnitText.Setting(Shared.UnitKind.Distance, km2 * 1e6,
        L.Unit(km2.ToString("#,0", L.Book.NumberCulture != null ? L.NumCulture : SpaceGroups), "unit.km2"));

    /// <summary>
    /// Подсказка — что считается и что даёт каждая таблица.
    /// Площади кругов — 100, 10 и 10000 км².
    /// </summary>
    public static string Hint => L.F("capture.points.hint",
        AreaKm2(100),
        AreaKm2(10),
        AreaKm2(10000));

    public CapturePointsPage(ApiClient api)
    {
        _body = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 6, 16, 24) };
        _rows = new VerticalStackLayout { Spacing = 0 };
        _status = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0) };
        // The starting table must be one of CapturePointsRules.Tables, or Build will not find its
        // tab index.
        _table = "total";
        _region = "";
        _regionBox = new VerticalStackLayout { Spacing = 4 };
        _api = api;
        _rowsCard = Ui.Card(_rows, pad: new Thickness(0));
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
            },
        };
        // В шапке справа — справка, что считается
        grid.Add(Ui.BackHeader(this, L.T("capture.points.title"),
            PresetHint.Button(this, L.T("capture.points.title"), Hint)), 0, 0);
        grid.Add(new ScrollView { Content = _body }, 0, 1);
        Content = grid;
        // Build reads _table and adds _regionBox, _status and _rowsCard, so it must run after all
        // of them are assigned.
        Build();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadSafeAsync();
    }

    /// <summary>
    /// Fire-and-forget callers (tab switch, region tap, the 404 fallback) discard the task, so
    /// failures are caught here and logged by exception type only.
    /// </summary>
    async Task LoadSafeAsync()
    {
        try { await LoadAsync(); }
        catch (Exception e) { AppLog.Warn("CAP", "«Очки захвата»: " + e.GetType().Name); }
    }

    void Build()
    {
        // The whole body is rebuilt on each tab switch so the segmented control and the About text
        // match _table. The reused region box, status label and rows card are added back in the
        // same order.
        _body.Clear();
        var labels = CapturePointsRules.Tables
            .Select(t => CapturePointsView.Tab(t, L.Book)).ToList();
        // Picking a tab sets the table, rebuilds the layout and starts a reload without waiting.
        // The selected region is kept across table switches.
        _body.Add(DragUi.Segmented(labels, CapturePointsRules.Tables.ToList().IndexOf(_table),
            i => { _table = CapturePointsRules.Tables[i]; Build(); _ = LoadSafeAsync(); },
            L.T("capture.points.which")));
        // строка-пояснение — слитный текст и единый цвет
        _body.Add(DragUi.Text(CapturePointsView.About(_table, L.Book), 13, Ui.Muted));
        _body.Add(_regionBox);
        _meCard = null;
        _body.Add(_status);
        _body.Add(_rowsCard);
    }

    async Task LoadAsync()
    {
        // The generation, table and region are captured before the await. For example, if the user
        // taps region A and then B, loads 1 and 2 start; when load 1 returns, gen (1) differs from
        // _gen (2), so its result is dropped.
        var gen = ++_gen;
        var want = _table;
        _status.Text = L.T("journal.loading");
        // Old rows are hidden at once, so the previous table is not shown under the loading text.
        _rows.Clear();
        var wantRegion = _region;
        var r = await _api.GetCapturePointsAsync(want, wantRegion);
        if (gen != _gen || want != _table || wantRegion != _region) return;
        // Rows are cleared again right before filling, so the list holds only this response's
        // rows.
        _rows.Clear();
        if (_meCard is not null) { _body.Remove(_meCard); _meCard = null; }
        // A 404 while a region is selected is taken to mean the region is not found. The page
        // falls back to the whole country and reloads, and that reload takes a new generation
        // number.
        if (r.Value is null && r.Status == 404 && wantRegion.Length > 0)
        {
            AppLog.Info("CAP", "«Очки захвата»: регион не найден — к «Все»");
            _region = "";
            _ = LoadSafeAsync();
            return;
        }
        // This runs even when the board is null, which empties the region box.
        ShowRegions(r.Value);
        var b = r.Value;
        if (b is null)
        {
            _status.Text = r.Error ?? L.T("capture.points.failed");
            AppLog.Info("CAP", "«Очки захвата»: не загрузились");
            return;
        }
        _status.Text = b.Rows.Count == 0
            ? L.T("capture.points.empty")
            : CapturePointsView.Footer(b, L.Book);
        // The user's own row is also shown as a separate green card inserted just before _status.
        // The body order then becomes region box, own card, status, rows.
        if (b.MeRow is { } me)
        {
            _meCard = Ui.Card(
                DragUi.Text(CapturePointsView.MeLine(me, b.Players, want, L.Book), 15, Ui.OkText, bold: true),
                DragUi.GreenBg, DragUi.GreenEdge, 16, new Thickness(14, 10));
            // своя строка — над статусом
            _body.Insert(_body.IndexOf(_status), _meCard);
        }

        var first = true;
        foreach (var entry in b.Rows)
        {
            if (!first)
                _rows.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(14, 0, 0, 0) });
            first = false;
            var uid = entry.UserId;
            // Only entries with a UserId open a public profile. The id is copied to a local before
            // the lambda captures it.
            Func<Task>? open = uid is { } ? () => Nav.Push(Navigation, new PublicProfilePage(_api, uid.Value)) : null;
            var row = new Ui.Row("trophy", entry.Me ? Ui.AccentText : Ui.Muted, $"{entry.Place}. {entry.Name}",
                CapturePointsView.RowSub(entry, want, L.Book), open, null, "строка очков");
            if (entry.Me)
            {
                row.BackgroundColor = Ui.SurfaceActive;
                row.Title.TextColor = Ui.AccentText;
                row.Title.FontAttributes = FontAttributes.Bold;
            }
            _rows.Add(row);
        }
        AppLog.Info("CAP", $"«Очки захвата»: таблица {want}{(wantRegion.Length > 0 ? ", регион" : "")}, строк {b.Rows.Count}");
    }

    /// <summary>
    /// A space as the group separator with groups of 3, so "#,0" formats 10000 as "10 000". It is
    /// used when the book has no number culture.
    /// </summary>
    static readonly System.Globalization.NumberFormatInfo SpaceGroups = new() { NumberGroupSeparator = " ", NumberGroupSizes = [3] };

    /// <summary>
    /// «хлебные крошки» рейтинга + регионы следующего уровня плашками.
    /// </summary>
    void ShowRegions(CapturePointsBoardDto? b)
    {
        // The box is rebuilt on every load. Without crumbs nothing is shown in it, not even the
        // no-region note.
        _regionBox.Clear();
        var crumbs = b?.Crumbs;
        if (crumbs is not { Count: > 0 })
            return;
        var strip = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        for (var i = 0; i < crumbs.Count; i++)
        {
            var c = crumbs[i];
            var last = i == crumbs.Count - 1;
            var lbl = new Label
            {
                Text = i == 0 ? L.T("capture.points.all_regions") : c.Name,
                FontSize = 15,
                TextColor = last ? Ui.Ink : Ui.AccentText,
                FontAttributes = last ? FontAttributes.Bold : FontAttributes.None,
                Padding = new Thickness(4, 8),
            };
            if (!last)
            {
                // The key is copied to a per-iteration local so each tap handler keeps its own
                // region.
                var key = c.Key;
                Ui.Tap(lbl, async () => GoRegion(key), "регион очков");
            }
            strip.Children.Add(lbl);
            if (!last)
                strip.Children.Add(new Label
                {
                    Text = "›",
                    FontSize = 15,
                    TextColor = Ui.Chevron,
                    Padding = new Thickness(2, 8),
                });
        }
        _regionBox.Add(strip);

        // b is non-null here because the crumbs came from it.
        if (b!.Children is { Count: > 0 } kids)
        {
            var keys = new FlexLayout { Wrap = FlexWrap.Wrap };
            foreach (var child in kids)
            {
                // тап — по всей плашке, не только по тексту
                var key = child.Key;
                var cell = new Border
                {
                    StrokeShape = Ui.Round(18),
                    Stroke = new SolidColorBrush(Ui.Edge),
                    StrokeThickness = 1,
                    BackgroundColor = Ui.Surface,
                    Padding = new Thickness(12, 0),
                    HeightRequest = 36,
                    Margin = new Thickness(0, 0, 8, 8),
                    Content = new Label
                    {
                        Text = CapturePointsView.ChildLabel(child),
                        FontSize = 13,
                        TextColor = Ui.Body,
                        VerticalOptions = LayoutOptions.Center,
                    },
                };
                Ui.Tap(cell, async () => GoRegion(key), "регион очков");
                // The screen-reader description carries both the region name and its count.
                SemanticProperties.SetDescription(cell, L.F("capture.points.region_desc", child.Name, child.Count));
                keys.Children.Add(cell);
            }
            _regionBox.Add(keys);
        }

        // The note about players without a region appears only at the country level, when _region
        // is empty.
        if (b.NoRegion > 0 && _region.Length == 0)
            _regionBox.Add(DragUi.Text(L.F("capture.points.no_region", CapturePointsView.NoRegionNote(b.NoRegion, L.Book)), 12, Ui.Muted));
    }

    void GoRegion(string key)
    {
        // Tapping the region already shown does nothing. Otherwise the region changes and a reload
        // starts, and the table stays as it was.
        if (key == _region) return;
        _region = key;
        _ = LoadSafeAsync();
    }
}
