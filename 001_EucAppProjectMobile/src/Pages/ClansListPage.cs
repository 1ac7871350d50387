/*
 * Lists clans in one of two modes fixed at construction. Search mode re-queries the server as the
 * user types, with a 350 ms delay, and uses a cancellation token to discard stale replies. Top
 * mode fetches the records list once and re-sorts it locally whenever the picker changes. Both
 * modes build rows through Row and Sub and highlight the player's own clan, whose id OnAppearing
 * fetches before the first load. Opening a clan needs a login token.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

public sealed class ClansListPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly bool _top;
    private readonly Label _status = new()
    {
        TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap,
    };
    private readonly VerticalStackLayout _rows = new() { Spacing = 0 };
    private readonly Entry _search = new()
    {
        Placeholder = L.T("clan.list.search_hint"), TextColor = Ui.Body,
        PlaceholderColor = Ui.Muted, FontSize = 15, ReturnType = ReturnType.Search,
    };
    private readonly Picker _sort = new()
    {
        Title = L.T("clan.list.sort_title"), TextColor = Ui.Body, FontSize = 15,
    };
    /// <summary>
    /// Belongs to the latest search; cancelling it stops an earlier search's delay or makes its
    /// late reply be ignored.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Last top list from the server, kept so that sorting needs no new request; it is null before
    /// loading or after a failed fetch.
    /// </summary>
    private List<ClanTopDto>? _topList;
    /// <summary>
    /// Makes the initial load run on the first appearance only, not on every return to the page.
    /// </summary>
    private bool _loaded;
    private Guid? _myClanId;

    public static string Title0 => L.T("clan.list.title");
    public static string TopHint => L.T("clan.list.top_help");
    public static string SearchHint => L.T("clan.list.search_help");
    private static string[] Sorts() => new[] {
        L.T("clan.list.sort.land"), L.T("clan.list.sort.points"),
        L.T("clan.list.sort.stones"), L.T("clan.list.sort.members") };

    public ClansListPage(ApiClient api, bool top = false)
    {
        _api = api; _top = top;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        if (top)
        {
            foreach (var s in Sorts()) _sort.Items.Add(s);
            _sort.SelectedIndex = 0;
            // Re-sorts the cached list only; there is no network call.
            _sort.SelectedIndexChanged += (_, _) => ShowTop();
            SemanticProperties.SetDescription(_sort, L.T("clan.list.sort_desc"));
        }
        else
        {
            // The task is not awaited; SearchAsync catches its own exceptions.
            _search.TextChanged += (_, _) => SearchAsync(350);
            SemanticProperties.SetDescription(_search, L.T("clan.list.search_desc"));
        }

        var body = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 4, 16, 24) };
        body.Add(top
            ? (View)Ui.Card(new ContentView { Padding = new Thickness(14, 2), Content = _sort })
            : Ui.Card(new ContentView { Padding = new Thickness(14, 4), Content = _search }));
        body.Add(_status);
        body.Add(Ui.Card(_rows));

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        var title = top ? L.T("clan.list.title_top") : Title0;
        root.Add(Ui.BackHeader(this, title, PresetHint.Button(this, title, top ? TopHint : SearchHint)), 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded) return;
        _loaded = true;
        try
        {
            // Кэшируем наш клан — в строке списка показываем знак «это ваш».
            try
            {
                // Guests skip the lookup entirely.
                if (_api.State?.HasToken == true)
                {
                    var mine = await _api.GetClanMeAsync();
                    _myClanId = mine?.Clan?.Id;
                }
            }
            catch { /* без клана или без связи — знак просто не ставим */ }
            if (_top) await LoadTopAsync();
            else await SearchAsync(0);
        }
        catch (Exception ex) { AppLog.Warn("CLAN", "кланы: экран: " + ex.GetType().Name); }
    }

    private static string Sub(ClanBriefDto b)
    {
        // Areas under 1 count as no land, so only the member count is shown; a positive Rank picks
        // the variant with the place, e.g. rank 3 uses the rank text and rank 0 the area-only one.
        if (b.AreaM2 < 1) return L.N("clan.list.sub.noland.n", b.Members);
        return b.Rank > 0
            ? L.N("clan.list.sub.rank.n", b.Members, CaptureFormat.AreaShort(b.AreaM2), b.Rank)
            : L.N("clan.list.sub.area.n", b.Members, CaptureFormat.AreaShort(b.AreaM2));
    }

    private View Row(ClanBriefDto b, string sub)
    {
        var mine = _myClanId is { } id && id == b.Id;
        var color = PlayerColors.Normalize(b.Color);
        var row = new Ui.Row("people",
            color != null ? Color.FromArgb(color) : Ui.Accent,
            ClanRules.Display(b.Tag, b.Name), sub, () =>
            {
                // Guests get an explanation instead of the clan page.
                if (_api.State?.HasToken != true)
                    return DisplayAlertAsync(ClanRules.Title(L.Book), ClanRules.NeedLogin(L.Book), L.T("common.got_it"));
                return Nav.Push(Navigation, new ClanPage(_api, b.Id));
            }, null, "кланы: открыть клан");
        if (mine)
        {
            row.BackgroundColor = Ui.SurfaceActive;
            row.Title.TextColor = Ui.AccentText;
            row.Title.FontAttributes = FontAttributes.Bold;
        }
        return row;
    }

    private async Task SearchAsync(int delayMs)
    {
        try
        {
            // Each call cancels the previous search, so every keystroke restarts the delay.
            _cts?.Cancel();
            var cts = _cts = new CancellationTokenSource();
            if (delayMs > 0)
            {
                try { await Task.Delay(delayMs, cts.Token); }
                catch (TaskCanceledException) { return; }
            }
            _status.Text = L.T("common.loading");
            var list = await _api.ListClansAsync(_search.Text);
            // The request itself takes no token, so a reply that arrives after a newer search
            // began is dropped here instead of overwriting newer rows.
            if (cts.IsCancellationRequested) return;
            _rows.Clear();
            if (list == null) { _status.Text = ClanRules.FailText(L.Book); return; }
            // An empty result reads as no clans at all when the query is blank, and otherwise as
            // no match.
            _status.Text = list.Count == 0
                ? (string.IsNullOrWhiteSpace(_search.Text) ? L.T("clan.list.none") : L.T("clan.list.nothing"))
                : "";
            for (int i = 0; i < list.Count; i++)
            {
                // Hairline separators go between rows, never before the first.
                if (i > 0) _rows.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(14, 0, 0, 0) });
                _rows.Add(Row(list[i], Sub(list[i])));
            }
            AppLog.Info("CLAN", "кланы: список — " + list.Count);
        }
        catch (Exception ex) { AppLog.Warn("CLAN", "кланы: поиск: " + ex.GetType().Name); }
    }

    private async Task LoadTopAsync()
    {
        _status.Text = L.T("common.loading");
        _topList = await _api.TopClansAsync();
        if (_topList == null)
        {
            // A null list is told apart by the client's ClansOffLast flag: clans switched off
            // versus a plain failure. Exceptions here are not caught locally and end in
            // OnAppearing's handler.
            _status.Text = _api.ClansOffLast ? ClanRules.Text("clans_off", L.Book) : ClanRules.FailText(L.Book);
            return;
        }
        _status.Text = _topList.Count == 0 ? L.T("clan.list.top_none") : "";
        ShowTop();
        AppLog.Info("CLAN", "кланы: рекорды — " + _topList.Count);
    }

    private void ShowTop()
    {
        if (_topList == null) return;
        // Picker index 0, or any other unlisted index, sorts by land area; every order is
        // descending.
        var order = _sort.SelectedIndex switch
        {
            1 => _topList.OrderByDescending(x => x.Points),
            2 => _topList.OrderByDescending(x => x.Stones),
            3 => _topList.OrderByDescending(x => x.Clan.Members),
            _ => _topList.OrderByDescending(x => x.Clan.AreaM2),
        };
        _rows.Clear();
        var n = 0;
        foreach (var t in order)
        {
            // n is incremented inside the test, so the first row gets n = 1 and separators start
            // from the second; the shown place is the position in the chosen sort, not a server
            // rank.
            if (n++ > 0) _rows.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(14, 0, 0, 0) });
            // Points print with at most two decimals in the app's number culture, e.g. 12.5 stays
            // 12.5 and 7.00 prints as 7.
            var sub = L.F("clan.list.top.sub", n, Sub(t.Clan), t.Points.ToString("0.##", L.NumCulture), t.Stones);
            _rows.Add(Row(t.Clan, sub));
        }
    }
}
