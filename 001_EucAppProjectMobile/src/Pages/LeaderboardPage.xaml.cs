/*
 * Shows a leaderboard of up to 50 rows fetched from the API, filtered by role (fox or hunter),
 * period (all, year, month) and an optional region node. Tab, period and region handlers change
 * the page's filter state, restyle the buttons and call LoadAsync. LoadAsync converts each
 * response row into a Row for the CollectionView and, when the current user is outside the
 * returned list, fills a separate card with their own rank. Tapping a row opens that player's
 * profile, and the region picker reports its choice back through a callback that triggers another
 * reload.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using ApiClient = EucAppProject.Mobile.Services.ApiClient;

namespace EucAppProject.Mobile.Pages;

public partial class LeaderboardPage : ContentPage
{
    /// <summary>Строка таблицы для CollectionView.</summary>
    public sealed class Row
    {
        public string RankText { get; init; } = "";
        /// <summary>Цвет числа места: золото/серебро/бронза для топ-3, иначе приглушённый.</summary>
        public Color RankColor { get; init; } = Ui.Ink;
        public string Nick { get; init; } = "";
        public string StatsText { get; init; } = "";
        public string PointsText { get; init; } = "";
        /// <summary>Подсветка своей строки.</summary>
        public Color RowBg { get; init; } = Colors.Transparent;
        public Color RowStroke { get; init; } = Colors.Transparent;
        /// <summary>Тап по строке → профиль игрока. Guid.Empty — профиля нет,
        /// строка неактивна.</summary>
        public Guid UserId { get; init; }

        /// <summary>
        /// Converts one API row into display strings and colours. The rank colour is chosen from
        /// r.Rank: 1, 2 and 3 get the gold, silver and bronze hex values, and anything else is
        /// muted. For example, a row with Rank 7 and IsMe false shows "#7" in Ui.Muted with no
        /// highlight.
        /// </summary>
        public static Row From(LeaderboardRow r, string kind, int visiblePos)
        {
            var rankColor = r.Rank switch
            {
                1 => Color.FromArgb("#F2A623"),
                2 => Color.FromArgb("#C0C7D0"),
                3 => Color.FromArgb("#CD7F32"),
                _ => Ui.Muted,
            };
            if (r.IsMe) rankColor = Ui.AccentText; // своя строка — акцент независимо от топа
            // Only the fox role shows an escaped count, and a missing Escaped value is shown as 0.
            // Every other kind uses the hunter format.
            string stats = kind == "fox"
                ? L.F("leaderboard.stats_fox", r.Hunts, r.Escaped ?? 0, r.Caught)
                : L.F("leaderboard.stats_hunter", r.Hunts, r.Caught);
            return new Row
            {
                UserId = r.UserId,
                RankText = $"#{r.Rank}",
                RankColor = rankColor,
                Nick = r.IsMe ? L.F("leaderboard.nick_me", r.Nick) : r.Nick,
                StatsText = stats,
                PointsText = r.Points.ToString("N0", L.NumCulture),
                RowBg = r.IsMe ? Ui.SurfaceActive : Colors.Transparent,
                RowStroke = r.IsMe ? Ui.Accent : Colors.Transparent,
            };
        }
    }

    readonly ApiClient _api;
    /// <summary>
    /// Filter state sent with every request. It is changed only by the tab, period and region
    /// handlers.
    /// </summary>
    string _kind = "fox";
    string _period = "all";
    Guid? _node; // null = вся Россия
    string _regionName = L.T("leaderboard.all_russia");

    readonly System.Collections.ObjectModel.ObservableCollection<Row> _rows = new();
    /// <summary>
    /// Incremented by each LoadAsync call so that only the most recent request may update the page.
    /// </summary>
    int _loadSeq;

    public LeaderboardPage(ApiClient api)
    {
        // RowsView and the other named elements come from the XAML, so they exist only after
        // InitializeComponent.
        InitializeComponent();
        _api = api;
        RowsView.ItemsSource = _rows;
        ListEmptyHint.Attach(RowsView, EmptyLabel);
        // Короткий свой путь + назад в «Прямой эфир». Регион — в CONTENT-полоску, не в «хлеб».
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.live"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.live.fox_hunt"), () => Navigation.PopAsync()),
            (L.T("leaderboard.crumb"), null));
        // The buttons are styled here so the default fox/all selection is visible before the first
        // load.
        UpdateTabVisuals();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The list reloads every time the page appears, including after returning from a profile
        // or the region picker.
        await LoadAsync();
    }

    async void OnFoxTab(object? sender, EventArgs e)
    {
        // Tapping the tab that is already active does nothing, so it does not send a duplicate
        // request.
        if (_kind == "fox") return;
        _kind = "fox";
        UpdateTabVisuals();
        await LoadAsync();
    }

    async void OnHunterTab(object? sender, EventArgs e)
    {
        if (_kind == "hunter") return;
        _kind = "hunter";
        UpdateTabVisuals();
        await LoadAsync();
    }

    async void OnPeriodAll(object? sender, EventArgs e) => await SetPeriod("all");
    async void OnPeriodYear(object? sender, EventArgs e) => await SetPeriod("year");
    async void OnPeriodMonth(object? sender, EventArgs e) => await SetPeriod("month");

    async Task SetPeriod(string p)
    {
        if (_period == p) return;
        _period = p;
        UpdateTabVisuals();
        await LoadAsync();
    }

    async void OnPickRegion(object? sender, EventArgs e)
    {
        // The choice is compared with the same localized strings used to build the sheet. Cancel
        // or dismissing the sheet matches neither branch and leaves the filter unchanged.
        string choice = await DisplayActionSheet(L.T("leaderboard.region"), L.T("common.cancel"), null,
            L.T("leaderboard.menu_all"), L.T("leaderboard.menu_pick"));
        if (choice == L.T("leaderboard.menu_all"))
        {
            _node = null;
            _regionName = L.T("leaderboard.all_russia");
            RegionLabel.Text = _regionName;
            await LoadAsync();
            return;
        }
        if (choice == L.T("leaderboard.menu_pick"))
        {
            // The callback runs when the picker reports a node id and its full path. Only the last
            // path segment is shown in the label.
            var picker = new RegionPickerPage(_api, async (id, path) =>
            {
                _node = id;
                _regionName = ShortRegionName(path);
                RegionLabel.Text = _regionName;
                await LoadAsync();
            });
            await Nav.Push(Navigation, picker);
        }
    }

    /// <summary>Самый конкретный уровень из полного пути: «Россия / … / Воронежская».</summary>
    static string ShortRegionName(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return L.T("leaderboard.region");
        // Example: "Россия / Центр / Воронежская" splits into three trimmed parts, and
        // "Воронежская" is returned. A path made only of separators gives no parts, so the path
        // itself is returned.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0 ? parts[^1] : path;
    }

    async Task LoadAsync()
    {
        int seq = ++_loadSeq;
        SetBusy(true);
        LeaderboardResponse? resp = null;
        try { resp = await _api.GetLeaderboardAsync(_kind, _period, _node, 50); }
        catch { resp = null; }
        // A newer load has started while this one was awaiting. The stale result is discarded, and
        // the busy indicator is left for the newer call to turn off.
        if (seq != _loadSeq) return;
        SetBusy(false);

        _rows.Clear();
        if (resp is null)
        {
            // The empty-list label shows this failure text because the list was just cleared.
            EmptyLabel.Text = L.T("leaderboard.load_failed");
            MyRowCard.IsVisible = false;
            return;
        }
        EmptyLabel.Text = L.T("leaderboard.empty");

        int pos = 0;
        foreach (var r in resp.Rows)
            _rows.Add(Row.From(r, _kind, ++pos));

        if (resp.Me is null)
        {
            MyRowCard.IsVisible = false;
            return;
        }
        // The separate card is needed only when the user's own row is not among the returned rows.
        // Otherwise that row is already highlighted in the list.
        bool inTop = resp.Rows.Exists(x => x.IsMe);
        if (inTop) MyRowCard.IsVisible = false;
        else
        {
            MyRowCard.IsVisible = true;
            MyRankLabel.Text = $"#{resp.Me.Rank}";
            MyNickLabel.Text = L.F("leaderboard.nick_me", resp.Me.Nick);
            MyStatsLabel.Text = StatsText(resp.Me, _kind);
            MyPointsLabel.Text = resp.Me.Points.ToString("N0", L.NumCulture);
        }
    }

    void SetBusy(bool on)
    {
        Busy.IsRunning = on;
        Busy.IsVisible = on;
    }

    void UpdateTabVisuals()
    {
        // Theme colours are read from the application resources on every call.
        var accent = (Color)Application.Current!.Resources["Accent"];
        var surface = (Color)Application.Current!.Resources["Surface"];
        var text = (Color)Application.Current!.Resources["TextPrimary"];
        void Set(Button b, bool active)
        {
            b.BackgroundColor = active ? accent : surface;
            // На активной плашке — ТЁМНЫЙ текст: cream-ink по Accent даёт ~1.5:1
            // (нечитаемо).
            b.TextColor = active ? Ui.AccentDeep : text;
        }
        Set(FoxTabButton, _kind == "fox");
        Set(HunterTabButton, _kind == "hunter");
        Set(PeriodAllButton, _period == "all");
        Set(PeriodYearButton, _period == "year");
        Set(PeriodMonthButton, _period == "month");
    }

    static string StatsText(LeaderboardRow r, string kind) =>
        kind == "fox"
            ? L.F("leaderboard.stats_fox", r.Hunts, r.Escaped ?? 0, r.Caught)
            : L.F("leaderboard.stats_hunter", r.Hunts, r.Caught);

    /// <summary>
    /// Тап по строке → открыть профиль игрока.
    /// </summary>
    async void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // The sender's BindingContext must be a Row. Any other context is ignored.
        if ((sender as BindableObject)?.BindingContext is not Row row) return;
        if (row.UserId == Guid.Empty) return; // профиля нет
        await Nav.Push(Navigation, new PublicProfilePage(_api, row.UserId));
    }

    async void OnBackClicked(object? sender, EventArgs e)
    {
        // A navigation failure is logged with only the exception type name and is not rethrown
        // from this async void handler.
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }
}
