/*
 * Shows a ranked drag board for one discipline, split either by region or by model, and lets the
 * user drill down into branches of that split. The fields _disc, _region and _key decide which
 * board LoadAsync requests. Every tap changes those fields through Go, which then starts a reload.
 * LoadAsync stores the result or an error text in _data and _error, then calls Render, which
 * clears the body and rebuilds it from those fields. A request counter drops any response that
 * arrives after a newer request has started.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace EucAppProject.Mobile.Pages;

/// Таблица НСБ: таблица регионов → таблица модели.
public sealed class DragBoardPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly VerticalStackLayout _body = new() { Spacing = 10, Padding = new(16, 6, 16, 24) };

    /// <summary>
    /// Discipline code of the board being shown; the constructor makes sure it is a standard code.
    /// </summary>
    private string _disc;
    /// <summary>
    /// When true the board is split by region, when false by model; _key is the branch within that
    /// split, and empty means the top level.
    /// </summary>
    private bool _region = true;
    private string _key = "";
    /// <summary>
    /// Last loaded board. It is kept while a new load runs so the old rows stay on screen, and it
    /// is set to null only when the server reports a failure.
    /// </summary>
    private DragBoardDto _data;
    private string _error;
    private bool _loading;
    /// <summary>
    /// Request counter: each LoadAsync takes the next number and ignores its own response if
    /// another load has started in the meantime.
    /// </summary>
    private int _req;

    public DragBoardPage(ApiClient api, string disc = null)
    {
        _api = api;
        // A null or non-standard code falls back to S50. S100 is replaced by S50 only when the
        // store reports ServerRules214 as false; a null store leaves S100 allowed, which matches
        // the tab filter in Render.
        _disc = DragDisciplines.IsStandard(disc) ? disc : DragDisciplines.S50.Code;
        if (_disc == DragDisciplines.S100.Code && Nav.DragStore?.ServerRules214 == false)
            _disc = DragDisciplines.S50.Code;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        // The header sits in an auto-sized row, and the scrolling body fills the rest of the page.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, L.T("drag.board.title"), PresetHint.Button(this, L.T("drag.board.title"), DragViews.HintBoard)), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The board reloads every time the page appears, so coming back from a profile page
        // refreshes it.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var my = ++_req;
        _loading = true;
        _error = null;
        // This first render shows the error as cleared and, if no board is loaded yet, shows the
        // loading text.
        Render();
        try
        {
            var r = await _api.GetDragBoardAsync(_disc, _region ? "region" : "model", _key);
            // A newer request started while this one was awaited, so that request owns the state
            // and the rendering. Example: tapping two tabs gives requests 1 and 2; if request 1
            // answers last, my is 1 and _req is 2, so it returns.
            if (my != _req) return;
            if (r.Ok) _data = r.Value;
            else { _data = null; _error = r.NoNetwork ? L.T("drag.net_off") : r.Error; }
        }
        catch (Exception ex)
        {
            // On an exception, _data is left as it was, but Render stops at the error and does not
            // draw its rows.
            AppLog.Warn("DRAG", $"таблица: {ex.GetType().Name}");
            _error = L.T("drag.board.load_failed");
        }
        _loading = false;
        Render();
    }

    private void Go(Action change)
    {
        // The change is applied first so that LoadAsync reads the new values. The returned task is
        // discarded, and LoadAsync catches request failures itself.
        change();
        _ = LoadAsync();
    }

    private void Render()
    {
        // The whole body is rebuilt on every call. The tabs, the split switch and the path come
        // first, so the user can still navigate when loading or an error stops the rest.
        _body.Clear();
        _body.Add(DragUi.Text(L.T("drag.board.sub"), 13, Ui.Muted));

        // Выбор дисциплины.
        var tabs = new Grid { ColumnSpacing = 6 };
        // The S100 tab is hidden under the same ServerRules214 rule used in the constructor, and
        // each tab gets an equal star column.
        var tabDefs = DragDisciplines.Standard
            .Where(d => d.Code != DragDisciplines.S100.Code || Nav.DragStore?.ServerRules214 != false).ToList();
        for (int i = 0; i < tabDefs.Count; i++)
        {
            tabs.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var d = tabDefs[i];
            bool on = d.Code == _disc;
            var tab = new Border
            {
                StrokeShape = Ui.Round(12),
                StrokeThickness = on ? 0 : 1,
                Stroke = new SolidColorBrush(Ui.Edge),
                HeightRequest = 40,
                BackgroundColor = on ? Ui.Accent : Ui.Surface,
                Content = new Label
                {
                    Text = DragDisciplines.Short(d, L.Book), FontSize = 13, FontAttributes = FontAttributes.Bold,
                    TextColor = on ? Ui.AccentDeep : Ui.Soft,
                    HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
                },
            };
            // Tapping the tab that is already selected does nothing, so it starts no reload.
            Ui.Tap(tab, async () => { if (!on) Go(() => _disc = d.Code); }, "дисциплина " + d.Short);
            SemanticProperties.SetDescription(tab, on ? L.F("drag.selected", DragDisciplines.Title(d, L.Book)) : DragDisciplines.Title(d, L.Book));
            tabs.Add(tab, i, 0);
        }
        _body.Add(tabs);

        // Index 0 is regions and index 1 is models. Switching resets _key to the top level, so a
        // branch key from one split is never sent with the other.
        _body.Add(DragUi.Segmented(
            new[] { L.T("drag.board.regions"), L.T("drag.board.models") },
            _region ? 0 : 1, i => Go(() => { _region = i == 0; _key = ""; }), L.T("drag.board.split_desc")));

        // Путь: в какой ветке сейчас таблица.
        var path = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center };
        // Before any board is loaded, the path is a single top-level crumb with an empty key.
        var crumbs = _data?.Path ?? new List<DragBoardCrumb> { new("", L.T("drag.board.all")) };
        for (int i = 0; i < crumbs.Count; i++)
        {
            var c = crumbs[i];
            // The last crumb is the current branch: it is bold, cannot be tapped and has no
            // separator after it. Earlier crumbs reload the board at their own key.
            bool last = i == crumbs.Count - 1;
            var l = new Label
            {
                Text = c.Name, FontSize = 15,
                TextColor = last ? Ui.Ink : Ui.AccentText, FontAttributes = last ? FontAttributes.Bold : FontAttributes.None,
                Padding = new(4, 8),
            };
            if (!last) Ui.Tap(l, async () => Go(() => _key = c.Key), "крошка таблицы");
            path.Children.Add(l);
            if (!last) path.Children.Add(new Label { Text = "›", FontSize = 15, TextColor = Ui.Chevron, Padding = new(2, 8) });
        }
        _body.Add(path);

        // Ветки: по ним можно опуститься глубже.
        var kids = _data?.Children;
        // Branch chips appear only when the board has children. Each chip shows its name and count
        // and reloads the board at its key.
        if (kids is { Count: > 0 })
        {
            var chips = new FlexLayout { Wrap = FlexWrap.Wrap };
            foreach (var c in kids)
            {
                var line = new HorizontalStackLayout { Spacing = 6 };
                line.Add(new Label { Text = c.Name, FontSize = 13, TextColor = Ui.Body, VerticalOptions = LayoutOptions.Center });
                line.Add(new Label { Text = c.Count.ToString(), FontSize = 13, TextColor = Ui.Muted, VerticalOptions = LayoutOptions.Center });
                var chip = new Border
                {
                    StrokeShape = Ui.Round(18), Stroke = new SolidColorBrush(Ui.Edge), StrokeThickness = 1,
                    BackgroundColor = Ui.Surface, Padding = new(12, 0), HeightRequest = 36, Margin = new(0, 0, 8, 8),
                    Content = line,
                };
                var key = c.Key;
                Ui.Tap(chip, async () => Go(() => _key = key), "ветка таблицы");
                SemanticProperties.SetDescription(chip, L.F("drag.board.chip_desc", c.Name, c.Count));
                chips.Children.Add(chip);
            }
            _body.Add(chips);
        }

        // The loading text replaces the rows only when nothing is loaded yet. If an older board is
        // present, its rows stay until the new one arrives.
        if (_loading && _data == null) { _body.Add(DragUi.Text(L.T("common.loading"), 14, Ui.Muted)); return; }
        if (_error != null)            { _body.Add(DragUi.Text(_error, 14, DragUi.AmberText)); return; }
        if (_data == null) return;

        var rows = _data.Rows;
        // The user's own row, if present, gives the rank in the header. For example, rank 3 among
        // 12 rows formats drag.board.you_rank with 3 and 12; with no such row, drag.board.not_here
        // is shown instead.
        var me = rows.FirstOrDefault(r => r.IsMe);
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        head.Padding = new(2, 4, 2, 0);
        head.Add(DragUi.Text(L.F("drag.board.count", rows.Count, DragViews.DisciplineShort(_disc)), 13, Ui.Muted), 0, 0);
        head.Add(DragUi.Text(me == null ? L.T("drag.board.not_here") : L.F("drag.board.you_rank", me.Rank, rows.Count),
            13, Ui.AccentText), 1, 0);
        _body.Add(head);

        if (rows.Count == 0) _body.Add(DragUi.Text(L.T("drag.board.empty"), 14, Ui.Muted));
        foreach (var r in rows) _body.Add(Row(r));

        // Неразобранных считаем честно, а не притворяемся, что их нет.
        if (_region && _key.Length == 0 && _data.NoRegion > 0)
            _body.Add(DragUi.Text(L.F("drag.board.no_region", _data.NoRegion), 12, Ui.Muted));
    }

    /// <summary>
    /// Builds one card with three columns: a rank badge, two text lines from DragViews that depend
    /// on _region, and the formatted time.
    /// </summary>
    private View Row(DragBoardRow r)
    {
        var g = new Grid
        {
            ColumnSpacing = 10,
            Padding = new(8, 6, 12, 6),
            MinimumHeightRequest = 58,
        };
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var badge = new Border
        {
            StrokeThickness = 0, StrokeShape = Ui.Round(15), WidthRequest = 30, HeightRequest = 30,
            BackgroundColor = r.Rank switch { 1 => Ui.Amber, 2 => Ui.Soft, 3 => Color.FromArgb("#D99A6C"), _ => Ui.Hairline },
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = r.Rank.ToString(), FontSize = 14, FontAttributes = FontAttributes.Bold,
                TextColor = r.Rank <= 3 ? Ui.Bg : Ui.Soft,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            },
        };
        g.Add(badge, 0, 0);

        var mid = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        mid.Add(new Label
        {
            Text = DragViews.BoardMain(r, _region), FontSize = 15,
            TextColor = r.IsMe ? Ui.AccentText : Ui.Ink, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation,
        });
        mid.Add(new Label
        {
            Text = DragViews.BoardSub(r, _region), FontSize = 12,
            TextColor = Ui.Muted, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation,
        });
        g.Add(mid, 1, 0);

        g.Add(new Label
        {
            Text = DragNum.Time(r.TimeSec), FontFamily = "monospace", FontSize = 17, FontAttributes = FontAttributes.Bold,
            TextColor = r.IsMe ? Ui.AccentText : Ui.Ink, VerticalOptions = LayoutOptions.Center,
        }, 2, 0);

        // The user's own row gets the green background and a Ui.Ok edge.
        var card = Ui.Card(g, r.IsMe ? DragUi.GreenBg : Ui.Surface,
            r.IsMe ? Ui.Ok : Ui.Edge, 14);
        // Only rows with a non-empty UserId open a public profile; rows with Guid.Empty do nothing
        // when tapped.
        if (r.UserId != Guid.Empty)
            Ui.Tap(card, () => Nav.Push(Navigation, new PublicProfilePage(_api, r.UserId)), "строка драга");
        // The screen-reader description repeats the rank, the time and both text lines, and uses a
        // separate format for the user's own row.
        SemanticProperties.SetDescription(card, L.F(r.IsMe ? "drag.board.row_me" : "drag.board.row",
            r.Rank, DragNum.Time(r.TimeSec), DragViews.BoardMain(r, _region), DragViews.BoardSub(r, _region)));
        return card;
    }
}
