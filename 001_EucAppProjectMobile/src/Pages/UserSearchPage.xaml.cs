/*
 * Shows two people lists: the user's live subscriptions and a server-side user search. Typing
 * normalises a search needle, filters both cached lists on the client at once, and then asks the
 * server again after a 400 ms debounce. Each server request gets a sequence number, so only the
 * newest answer is applied. A failed load keeps the previous cache, shows a stale notice and
 * schedules a backoff retry. That retry loop ends on success, on a state that is not retried, or
 * when the page disappears. Rows are built in code, and tapping one opens the public profile page.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class UserSearchPage : ContentPage
{
    private readonly ApiClient _api;
    private string _sort = "name"; // name | date | seen
    /// <summary>
    /// Owned by ScheduleSearch: each new keystroke cancels and replaces the pending delay.
    /// </summary>
    private CancellationTokenSource? _debounce;
    private string _needle = "";

    private List<LiveSubscriptionDto> _subs = new();
    private List<UserSearchItemDto> _all = new();
    /// <summary>
    /// Incremented by every LoadAllAsync; a response whose captured number no longer matches is
    /// dropped.
    /// </summary>
    private int _reqNo;
    private bool _subsFailed;
    /// <summary>
    /// Counts consecutive failed loads; it drives the backoff delay and the status text, and is
    /// reset to 0 on success.
    /// </summary>
    private int _fails;
    private PeopleLoad _state = PeopleLoad.Idle;
    /// <summary>
    /// The pending retry timer, or null when none is scheduled.
    /// </summary>
    private CancellationTokenSource? _retry;

    public UserSearchPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
                       (L.T("tab.people"), () => Nav.GoToSection(Navigation)), (L.T("usearch.crumbs"), null));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Subscriptions are awaited first so that RenderAll can mark subscribed users; a cached
        // people list is only re-rendered, without a fetch.
        await LoadSubsAsync();
        if (_all.Count == 0) await LoadAllAsync();
        else RenderAll();
    }

    private void OnQueryChanged(object? sender, TextChangedEventArgs e) => ScheduleSearch(e.NewTextValue);
    private void OnSearchCompleted(object? sender, EventArgs e) => ScheduleSearch(QueryEntry.Text, immediate: true);

    private void OnRefreshTapped(object? sender, EventArgs e)
    {
        // Both loads run concurrently; the _reqNo check in LoadAllAsync keeps an older people
        // response from overwriting a newer one.
        _ = LoadSubsAsync();
        _ = LoadAllAsync();
    }

    private void OnSortClicked(object? sender, EventArgs e)
    {
        if (sender is not Button b) return;
        // Any ClassId other than "date" or "seen" falls back to "name"; clicking the active sort
        // returns without reloading.
        var s = (string?)b.ClassId == "date" ? "date" : (string?)b.ClassId == "seen" ? "seen" : "name";
        if (s == _sort) return;
        _sort = s;
        PaintSortButtons();
        // The cached rows are re-sorted locally first, so the list reacts before the server answer
        // arrives.
        RenderAll();
        _ = LoadAllAsync(); // a szerver is rendez — mindenképp lekérjük
    }

    private void PaintSortButtons()
    {
        void Paint(Button b, bool on)
        {
            b.BackgroundColor = Res(on ? "SurfaceActive" : "BgSunken");
            b.TextColor = Res(on ? "Accent" : "TextMuted");
            b.BorderColor = Res(on ? "Accent" : "BorderSubtle");
        }
        Paint(SortNameButton, _sort == "name");
        Paint(SortDateButton, _sort == "date");
        Paint(SortSeenButton, _sort == "seen");
    }

    private void ScheduleSearch(string? text, bool immediate = false)
    {
        // Cancelling the earlier delay means only the last keystroke within 400 ms fetches; typing
        // "a" then "b" quickly sends one request for "ab".
        _debounce?.Cancel();
        _debounce?.Dispose();
        var cts = new CancellationTokenSource();
        _debounce = cts;
        _needle = PeopleListRules.NormalizeNeedle(text);
        RenderSubs(); // a szűrés azonnal a kliensen, minden cache-elt sorra
        RenderAll();
        _ = Task.Run(async () =>
        {
            try
            {
                // The search-completed handler passes immediate, which skips the debounce.
                if (!immediate) await Task.Delay(400, cts.Token);
                if (cts.IsCancellationRequested) return;
                // LoadAllAsync touches controls and _reqNo, so it is marshalled to the main
                // thread; it reads _needle when it starts, so it always uses the latest text.
                await MainThread.InvokeOnMainThreadAsync(LoadAllAsync);
            }
            catch (OperationCanceledException) { }
            catch { }
        }, cts.Token);
    }

    private async Task LoadSubsAsync()
    {
        var l = await _api.GetLiveSubscriptionsAsync();
        // The failure is kept separately so RenderSubs can tell a failed load from a genuinely
        // empty list.
        _subsFailed = l is null;
        if (l is not null) _subs = l; // never blank a good cache on a failed refresh
        RenderSubs();
    }

    private async Task LoadAllAsync()
    {
        // If requests 3 and 4 are both in flight and 3 returns last, my is 3 while _reqNo is 4, so
        // the late result is discarded.
        var my = ++_reqNo;
        var needle = _needle; // a keresés közben lépő kulcs-ütés ne keverje össze a két listát
        // The sort is captured together with the needle, so the response matches the state at the
        // time the request was sent.
        var sort = _sort;
        // The loading text appears only when nothing is cached; otherwise the old rows stay
        // visible.
        if (_all.Count == 0) StatusLabel.Text = L.T("common.loading");
        var (l, state, total) = await _api.SearchUsersDetailedAsync(needle, sort);
        if (my != _reqNo) return; // too late, not newer than this request
        _state = state;
        if (state != PeopleLoad.Ok)
        { // failed: keeping the cache if there is one
            _fails++;
            // The same delay feeds both the message and the timer, so the seconds shown match the
            // actual wait.
            var delaySec = PeopleLoadRule.DelaySec(_fails);
            // RenderAll sets its own status first; the lines below overwrite it with the failure
            // message.
            RenderAll();
            StatusLabel.Text = _all.Count == 0 ? PeopleLoadRule.Human(state, 0, _fails, delaySec)
                : PeopleLoadRule.Human(state, 0, _fails, delaySec) + L.T("usearch.stale");
            StatusLabel.IsVisible = true;
            ScheduleRetry(delaySec);
            return;
        }
        // On success the backoff is reset and any pending retry is cancelled, so an old timer does
        // not fire a redundant load.
        _fails = 0;
        CancelRetry();
        // A null list counts as empty.
        _all = l ?? new();
        RenderAll();
        // With no needle and no users, the server total message replaces RenderAll's generic empty
        // text.
        if (_all.Count == 0 && _needle.Length == 0)
        {
            StatusLabel.Text = PeopleLoadRule.Human(PeopleLoad.Ok, total, 0, 0);
            StatusLabel.IsVisible = true;
        }
    }

    // Frissen tölt retry: backoff → transient fail → auto-re-request; layout-cycle-független
    // (Task.Delay + MainThread), + cancel on disappear.
    private void ScheduleRetry(int secs)
    {
        // States that PeopleLoadRule does not retry schedule nothing.
        if (!PeopleLoadRule.ShouldRetry(_state)) return;
        CancelRetry();
        var cts = new CancellationTokenSource();
        _retry = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(secs), cts.Token);
                // Guards against a cancel that lands just as the delay completes.
                if (cts.IsCancellationRequested) return;
                // If the load fails again, it re-enters the failure path and schedules the next,
                // longer retry.
                MainThread.BeginInvokeOnMainThread(() => { _ = LoadAllAsync(); });
            }
            catch (OperationCanceledException) { }
        });
    }

    private void CancelRetry()
    {
        // Any exception thrown by Cancel is ignored.
        try { _retry?.Cancel(); } catch { }
        _retry = null;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops the retry loop while the page is hidden; OnAppearing loads again.
        CancelRetry();
    }

    private void RenderSubs()
    {
        SubsHost.Clear();
        // Subscriptions match on nickname only, with live users first, then names in
        // case-insensitive alphabetical order.
        var filtered = _subs.Where(s => PeopleListRules.Matches(s.TargetNick, null, _needle))
            .OrderByDescending(s => s.IsLiveNow).ThenBy(s => s.TargetNick, StringComparer.OrdinalIgnoreCase).ToList();
        // The title counts all subscriptions, not the filtered ones.
        SubsTitle.Text = _subs.Count > 0 ? L.F("usearch.subs.count", _subs.Count) : L.T("usearch.subs.title");
        // Checks run in order: a failed load with no cache, then no subscriptions, then no match
        // for the needle.
        if (_subsFailed && _subs.Count == 0)
        { SubsStatus.Text = L.T("usearch.subs.fail"); SubsStatus.IsVisible = true; return; }
        if (_subs.Count == 0)
        {
            SubsStatus.Text = L.T("usearch.subs.empty");
            SubsStatus.IsVisible = true;
            return;
        }
        if (filtered.Count == 0)
        {
            SubsStatus.Text = L.T("usearch.subs.none");
            SubsStatus.IsVisible = true;
            return;
        }
        SubsStatus.IsVisible = false;
        foreach (var s in filtered) SubsHost.Add(MakeSubRow(s));
    }

    private void RenderAll()
    {
        ItemsHost.Clear();
        var filtered = PeopleListRules.Sort(_all.Where(u => PeopleListRules.Matches(u.Nickname, u.DisplayName, _needle)),
            _sort, _needle);
        if (filtered.Count == 0)
        {
            // With nothing cached after a failed load, the failure text with its backoff is shown;
            // with nothing cached after a successful load, the empty text; with a cache that the
            // needle filters out entirely, the no-match text including the needle.
            StatusLabel.Text = _all.Count == 0
                ? (_state != PeopleLoad.Ok ? PeopleLoadRule.Human(_state, 0, _fails, PeopleLoadRule.DelaySec(_fails))
                                           : L.T("usearch.all.empty"))
                : L.F("usearch.all.none", _needle);
            StatusLabel.IsVisible = true;
            return;
        }
        StatusLabel.Text = _needle.Length > 0 ? L.F("usearch.found", filtered.Count) : L.F("usearch.total", filtered.Count);
        StatusLabel.IsVisible = true;
        // A set of subscribed ids gives a quick per-row lookup for the subscribed mark.
        var subbed = new HashSet<Guid>(_subs.Select(s => s.TargetUserId));
        foreach (var u in filtered) ItemsHost.Add(MakeRow(u, subbed.Contains(u.Id)));
    }

    // A feliratkozottak a tetején: élő-jelző + ki van-e élesben.
    private View MakeSubRow(LiveSubscriptionDto s)
    {
        var accent = Res(s.IsLiveNow ? "Accent" : "TextFaint");
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
        g.Padding = new Thickness(0, 6);
        var lamp = new Label { Text = "●", FontSize = 14, TextColor = accent, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(lamp, 0); g.Add(lamp);
        var info = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        info.Add(new Label { Text = s.TargetNick, TextColor = Res("TextBody"), FontSize = 16, FontAttributes = FontAttributes.Bold });
        info.Add(new Label { Text = s.IsLiveNow ? L.T("usearch.live.now") : L.T("usearch.live.off"), TextColor = accent, FontSize = 12 });
        Grid.SetColumn(info, 1); g.Add(info);
        var unsub = new Button { Text = L.T("usearch.unsub"), FontSize = 12, HeightRequest = 34, Padding = new Thickness(12, 0), CornerRadius = 10, BackgroundColor = Res("BgSunken"), TextColor = Res("TextMuted"), BorderColor = Res("BorderSubtle"), BorderWidth = 1, VerticalOptions = LayoutOptions.Center };
        // The button is passed in so it can be disabled while the request runs.
        unsub.Clicked += async (_, _) => await UnsubscribeAsync(s, unsub);
        Grid.SetColumn(unsub, 2); g.Add(unsub);
        var tap = new TapGestureRecognizer();
        // Navigation errors are swallowed; the lamp and the name area share this recognizer, but
        // the unsubscribe button does not.
        tap.Tapped += async (_, _) => { try { await Nav.Push(Navigation, new PublicProfilePage(_api, s.TargetUserId)); } catch { } };
        info.GestureRecognizers.Add(tap); lamp.GestureRecognizers.Add(tap);
        return g;
    }

    private async Task UnsubscribeAsync(LiveSubscriptionDto s, Button btn)
    {
        if (!await DisplayAlert(L.T("usearch.unsub.q"), L.F("usearch.unsub.text", s.TargetNick), L.T("usearch.unsub"), L.T("common.cancel")))
            return;
        // Disabling the button blocks a second request; it is re-enabled only on failure, because
        // success rebuilds the rows.
        btn.IsEnabled = false;
        var ok = await _api.LiveUnsubscribeAsync(s.TargetUserId);
        if (!ok)
        {
            btn.IsEnabled = true;
            await DisplayAlert(L.T("usearch.unsub.fail.title"), L.T("usearch.unsub.fail.text"), L.T("common.ok"));
            return;
        }
        // The subscription is removed locally rather than by refetching the list.
        _subs = _subs.Where(x => x.TargetUserId != s.TargetUserId).ToList();
        RenderSubs();
        RenderAll(); // a keresési listán a feliratkozás-tick is eltűnik
    }

    private View MakeRow(UserSearchItemDto u, bool subscribed)
    {
        // The nickname is shown when the display name is blank.
        var name = new Label { Text = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Nickname : u.DisplayName, TextColor = Res("TextBody"), FontSize = 16, FontAttributes = FontAttributes.Bold };
        var sub = new Label { Text = PeopleListRules.SubLine(u), TextColor = Res("TextMuted"), FontSize = 13 };
        // Presence is computed against the current UTC time; an empty result adds no line.
        var pres = PeopleListRules.PresenceLine(u, DateTime.UtcNow);
        var infoCol = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        infoCol.Add(name);
        infoCol.Add(sub);
        if (pres.Length > 0) infoCol.Add(new Label { Text = pres, TextColor = u.Online ? Res("Accent") : Res("TextMuted"), FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation });
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        grid.Add(infoCol);
        if (subscribed)
        {
            var mark = new Label { Text = L.T("usearch.subscribed"), TextColor = Res("Accent"), FontSize = 12, VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(mark, 1);
            grid.Add(mark);
        }
        var border = new Border { Content = grid, Margin = new Thickness(0, 4) };
        // The Card style is applied only if the application resources hold a Style under that key.
        if (Application.Current?.Resources.TryGetValue("Card", out var cs) == true && cs is Style cardStyle) border.Style = cardStyle;
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => { try { await Nav.Push(Navigation, new PublicProfilePage(_api, u.Id)); } catch { } };
        border.GestureRecognizers.Add(tap);
        return border;
    }

    private static Color Res(string key)
        => Application.Current?.Resources.TryGetValue(key, out var c) == true && c is Color col ? col : Ui.Muted;

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Pops when a page lies below this one; otherwise it routes to the shell's main page.
        if (Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
        else await Shell.Current.GoToAsync("//main");
    }

    private async void OnMenuClicked(object? sender, EventArgs e) => await Shell.Current.GoToAsync("//main");
}
