/*
 * Builds the Live tab: a header with a map button, a sign-in banner, broadcast and capture power
 * cards with their settings rows, two rows that need sign-in, and a list of followed users who are
 * live now, above the bottom tabs. While the page is visible it listens to AppState.Changed, and
 * each change runs ShowSignIn and then LoadLiveAsync on the main thread. ShowSignIn decides
 * whether the banner or the live block is shown and clears the list when the auth generation
 * changes. LoadLiveAsync fills the list only if the generation is still the same when the response
 * arrives.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using static EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Вкладка «Эфир» в строке внизу: трансляция, захват, охота на лис, рекорды и подписки в эфире.
/// </summary>
public sealed class TabLivePage : ContentPage
{
    /// <summary>
    /// One route string is shared by Chrome, BottomTabs, the banner callback and Ui.OpenSignedIn,
    /// so all of them refer to this tab.
    /// </summary>
    const string Route = "tab_live";

    readonly ApiClient _api;
    /// <summary>
    /// Resolved from the app's service provider and may be null; then ShowSignIn gives the online
    /// rows a null reason and OnAppearing subscribes to nothing.
    /// </summary>
    readonly AppState? _state;
    readonly SignInBanner _banner;
    readonly VerticalStackLayout _liveList = new() { Spacing = 0 };
    readonly View _liveBlock;
    readonly Label _liveEmpty;
    /// <summary>
    /// The fox hunt and leaderboard rows are kept here so ShowSignIn can push the current
    /// availability reason into each one.
    /// </summary>
    readonly Ui.Row[] _online;
    /// <summary>
    /// True while a fetch is running; a second LoadLiveAsync call returns at once instead of
    /// queueing.
    /// </summary>
    bool _loading;
    /// <summary>
    /// The auth generation whose list is on screen; it starts at -1, meaning no list has been shown
    /// yet.
    /// </summary>
    int _shownGen = -1;

    public TabLivePage(ApiClient api)
    {
        _api = api;
        _state = IPlatformApplication.Current?.Services?.GetService<AppState>();
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        Chrome.Remember(this, Route);

        var header = Ui.TabHeader(L.T("tab.live"), new IconButton(
            "map", Ui.Soft, L.T("tab.live.map_btn"), () => Nav.OpenLiveMap(Navigation),
            44, 24, LangBook.Ru.T("tab.live.map_btn")));

        // The callback navigates to this tab's route. The banner starts hidden, and ShowSignIn
        // sets the real visibility.
        _banner = new SignInBanner(true, _ => Shell.Current.GoToAsync(AppTabs.Uri(Route)))
        {
            IsVisible = false,
        };

        // Трансляция: карточка включения и строка её настроек на общем экране настроек.
        VerticalStackLayout headGroup = new() { Spacing = 8 };
        headGroup.Add(new PowerCard(PowerKind.Broadcast, api));
        headGroup.Add(Rows(new Row("sliders", Ui.Soft, L.T("tab.live.broadcast_settings"),
                                   L.T("tab.live.broadcast_settings_sub"),
                                   () => Nav.OpenSettingsHub(Navigation, _api, "Трансляция"),
                                   null, LangBook.Ru.T("tab.live.broadcast_settings"))));

        // Захват: карточка включения, игроки и настройки.
        VerticalStackLayout captureGroup = new() { Spacing = 8 };
        captureGroup.Add(new PowerCard(PowerKind.Capture, api));
        captureGroup.Add(Rows(
            new Row("map", Ui.Soft, CapturePlayersView.Title, L.T("tab.live.capture_players_sub"),
                    () => Nav.OpenCapturePlayers(Navigation, _api), null, "Где чья земля"),
            new Row("sliders", Ui.Soft, L.T("tab.live.capture_settings"), L.T("tab.live.capture_settings_sub"),
                    () => Nav.OpenSettingsHub(Navigation, _api, "Захват"),
                    null, LangBook.Ru.T("tab.live.capture_settings"))));

        // Both rows open their pages through Ui.OpenSignedIn with this tab's route, so the sign-in
        // check happens there and not in this page.
        _online = new[]
        {
            new Row("target", Ui.Amber, L.T("tab.live.fox_hunt"), L.T("tab.live.fox_hunt_sub"),
                    () => Ui.OpenSignedIn(this, api, L.T("tab.live.fox_hunt"),
                                          nav => Nav.OpenLiveBroadcast(nav, _api), Route,
                                          LangBook.Ru.T("tab.live.fox_hunt")),
                    null, LangBook.Ru.T("tab.live.fox_hunt")),
            new Row("trophy", Ui.Amber, L.T("tab.live.leaderboard"), null,
                    () => Ui.OpenSignedIn(this, api, L.T("tab.live.leaderboard"),
                                          nav => Nav.OpenLeaderboard(nav, _api), Route,
                                          LangBook.Ru.T("tab.live.leaderboard")),
                    null, LangBook.Ru.T("tab.live.leaderboard")),
        };
        var personBlock = Rows(_online);

        // Подписки в эфире: кто сейчас транслирует, по тапу на строку — его профиль.
        // Список только вошедшему; гостю вместо него — баннер входа.
        _liveEmpty = new Label { TextColor = Ui.Muted, FontSize = 13,
                                 Margin = new Thickness(4, 4, 4, 0), LineBreakMode = LineBreakMode.WordWrap };
        // Title, list and empty-state label sit in one group, so a guest hides them all by hiding
        // _liveBlock.
        VerticalStackLayout liveGroup = new() { Spacing = 6 };
        liveGroup.Add(Ui.GroupTitle(L.T("tab.live.subs_group"), L.T("tab.live.subs_all"),
                                    () => Nav.OpenLiveMap(Navigation), false, LangBook.Ru.T("tab.live.subs_all")));
        liveGroup.Add(_liveList);
        liveGroup.Add(_liveEmpty);
        _liveBlock = liveGroup;

        VerticalStackLayout stack = new() { Spacing = 14, Padding = new Thickness(16, 4, 16, 16) };
        stack.Add(_banner);
        stack.Add(headGroup);
        stack.Add(captureGroup);
        stack.Add(personBlock);
        stack.Add(_liveBlock);

        // The header and bottom tabs take their natural height, and the scrolling content fills
        // the Star row between them.
        var layout = new Grid { RowSpacing = 0 };
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.Add(header, 0, 0);
        layout.Add(new ScrollView { Content = stack }, 0, 1);
        layout.Add(new BottomTabs(Route), 0, 2);

        Content = layout;
        // Runs once during construction so banner and list visibility already match the sign-in
        // state before the first OnAppearing.
        ShowSignIn();
    }

    // ---------------- вход ----------------

    void ShowSignIn()
    {
        // Гостю — баннер входа вместо списка подписок.
        bool signedOut = SignInGate.SignedOut(_state);
        // Both visibility checks compare before assigning, so properties are only set when they
        // really change; the block must be the opposite of signedOut, hence == on the next line.
        if (_banner.IsVisible != signedOut) _banner.IsVisible = signedOut;
        if (_liveBlock.IsVisible == signedOut) _liveBlock.IsVisible = !signedOut;
        // Clears on every signed-out pass, even with the same generation, so a guest never sees
        // the previous account's rows.
        if (signedOut || _shownGen != _api.AuthGeneration)
        {
            // Вошла или вышла другая учётка: список прошлой больше не показываем.
            _shownGen = _api.AuthGeneration;
            _liveList.Clear();
            _liveEmpty.Text = "";
            _liveEmpty.IsVisible = false;
        }
        // TabOnline.Why combines whether sign-in is known, the token and online status into one
        // reason string shared by all online rows.
        string? why = _state == null ? null
                                     : TabOnline.Why(_state.SignInKnown, _state.HasToken, _state.Online);
        foreach (var row in _online) row.SetWhy(why);
    }

    void OnStateChanged(AppLink link)
    {
        // Changed may be raised off the UI thread; the load is started without awaiting, and
        // _loading drops overlapping calls.
        MainThread.BeginInvokeOnMainThread(() => { ShowSignIn(); _ = LoadLiveAsync(); });
    }

    /// <summary>
    /// Активные подписки — кто из них сейчас в эфире, тут, не гоняя по другим вкладкам. Только
    /// вошедшему.
    /// </summary>
    async Task LoadLiveAsync()
    {
        // Both the gate and the client must agree there is a token; otherwise no request is made.
        if (_loading || SignInGate.SignedOut(_state)) return;
        if (_api.State?.HasToken != true) return;
        _loading = true;
        // The generation is captured before the await so the result can be matched to the account
        // that asked for it.
        int gen = _api.AuthGeneration;
        try
        {
            var subs = await _api.GetLiveSubscriptionsAsync();

            // Only the UI update is queued, so the finally below clears _loading as soon as the
            // fetch returns, possibly before the rows are rebuilt.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // When the generation moved on, the result is dropped and _shownGen keeps its
                    // value.
                    if (gen != _api.AuthGeneration) return;  // вышла после запроса — лишнего в окно не пускаем
                    _shownGen = gen;
                    // Сбой: «не загрузили», а не «у подписок пусто».
                    if (subs == null)
                    {
                        // For example, 3 rows from an earlier load and a failed fetch keep those
                        // rows and show cant_refresh; with no rows, cant_learn is shown instead.
                        _liveEmpty.Text = _liveList.Children.Count == 0 ? L.T("tab.net.cant_learn")
                                                                        : L.T("tab.net.cant_refresh");
                        _liveEmpty.IsVisible = true;
                        return;
                    }
                    _liveList.Clear();
                    // по имени, регистр не важен
                    var now = subs.Where(x => x.IsLiveNow).OrderBy(x => x.TargetNick,
                                                                   StringComparer.CurrentCultureIgnoreCase)
                                  .ToList();
                    foreach (var s in now)
                    {
                        // Each row's tap handler captures its own id.
                        Guid id = s.TargetUserId;
                        _liveList.Add(new Row("people", Ui.Sky, s.TargetNick, L.T("tab.live.now_live"),
                                              () => OpenProfile(id), null, "профиль из эфира"));
                    }
                    // For example, 0 subscriptions gives no_subs, 5 with none live gives
                    // nobody_live, and any live one gives empty text, which hides the label.
                    _liveEmpty.Text = now.Count > 0 ? ""
                                    : subs.Count == 0 ? L.T("tab.live.no_subs")
                                                      : L.T("tab.live.nobody_live");
                    _liveEmpty.IsVisible = _liveEmpty.Text.Length > 0;
                }
                catch (Exception ex) { AppLog.Warn("UI", "вкладка «Эфир»: список эфира: " + ex.GetType().Name); }
            });
        }
        catch (Exception ex) { AppLog.Warn("UI", "вкладка «Эфир»: подписки: " + ex.GetType().Name); }
        finally { _loading = false; }
    }

    // ---------------- переходы ----------------

    /// <summary>
    /// В его профиль — отдельной страницей: назад вернёт в эфир.
    /// </summary>
    Task OpenProfile(Guid id)
    {
        var page = new PublicProfilePage(_api, id);
        Chrome.Hint(page, Route);
        return Nav.Push(Navigation, page, openedFromTab: true);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_state != null)
        {
            // Removing before adding means repeated OnAppearing calls never attach the handler
            // twice.
            _state.Changed -= OnStateChanged;
            _state.Changed += OnStateChanged;
        }
        ShowSignIn();
        _ = LoadLiveAsync();
        AppLog.Mark("NAV", "вкладка Эфир: построена");
    }

    protected override void OnDisappearing()
    {
        // Detached while hidden, so state changes don't rebuild a page that is off screen.
        if (_state != null) _state.Changed -= OnStateChanged;
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the system back press; the page instead navigates to the //main
        // route, and a navigation failure is only logged.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await Shell.Current.GoToAsync("//main"); }
            catch (Exception ex) { AppLog.Warn("NAV", "«назад» с вкладки «Эфир»: " + ex.GetType().Name); }
        });
        return true;
    }
}
