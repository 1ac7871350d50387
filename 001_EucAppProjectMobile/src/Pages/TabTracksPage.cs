/*
 * Builds the tracks tab: a card for a recording in progress with map and stop buttons, a start
 * button that opens the record map, three shortcut tiles, rows for phone and online tracks, and a
 * list of the newest local rides. ShowRecording shows either the recording card or the start
 * button, based on the recorder's IsRecording, and reloads the ride list whenever that flag flips.
 * A one-second timer, started in OnAppearing and stopped in OnDisappearing, keeps calling
 * ShowRecording. ShowOnline reacts to AppState changes, subscribed on appear and removed on
 * disappear, and sets the online row's reason, the sign-in banner and the publications tile's
 * opacity. LoadRecentAsync reads rides from the local store and rebuilds the list on the main
 * thread, folding overlapping calls into one extra pass.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using static EucAppProject.Mobile.Controls.Ui;
using static EucAppProject.Mobile.Controls.RideSwitches;

namespace EucAppProject.Mobile.Pages;

public sealed class TabTracksPage : ContentPage
{
    /// <summary>
    /// The same key registers the page with Chrome, builds the bottom tabs, is the banner's
    /// navigation target and is the return route passed to OpenSignedIn.
    /// </summary>
    const string Route = "tab_tracks";

    readonly ApiClient _api;
    readonly TrackRecorder _rec;
    readonly Border _recCard, _startButton;
    readonly Row _localRow;
    readonly VerticalStackLayout _recent = new() { Spacing = 0 };
    readonly Border _recentCard;
    readonly Label _recentEmpty;
    readonly Border _pubTile;
    readonly Row _cloudRow;
    /// <summary>
    /// Can be null when the service is not registered; the constructor, ShowOnline and both
    /// lifecycle handlers check for null before using it.
    /// </summary>
    readonly AppState? _state;
    readonly Label _recTitle, _recSub;
    readonly SignInBanner _banner;

    /// <summary>
    /// Created on the first appearance and reused afterwards; only its Tick handler and Start/Stop
    /// change between appearances.
    /// </summary>
    IDispatcherTimer? _timer;
    /// <summary>
    /// _loading and _reloadPending merge overlapping list loads, _stopping blocks a second stop and
    /// pauses the timer, and _wasRecording holds the last seen recording flag for change detection.
    /// </summary>
    bool _loading, _stopping, _wasRecording, _reloadPending;

    public TabTracksPage(ApiClient api, TrackRecorder rec)
    {
        _api = api;
        _rec = rec;
        // Resolved once here, not on each appearance, so a service that appears later is not
        // picked up.
        _state = IPlatformApplication.Current?.Services.GetService<AppState>();

        Shell.SetNavBarIsVisible(this, false);
        Background = PageBrush();
        Chrome.Remember(this, Route);

        var header = TabHeader(L.T("tab.tracks"),
            new IconButton("sliders", Soft, L.T("tab.tracks.settings"),
                () => Nav.OpenSettingsHub(Navigation, _api, title: "Запись трека"),
                44, 24, LangBook.Ru.T("tab.tracks.settings")));

        // Красная точка записи в карточке идущей записи.
        var recDot = new Border
        {
            WidthRequest = 40, HeightRequest = 40, StrokeThickness = 0,
            StrokeShape = Round(20), BackgroundColor = Ui.Red.WithAlpha(0.2f),
            Content = new BoxView
            {
                WidthRequest = 14, HeightRequest = 14, CornerRadius = 7, Color = Ui.Red,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
            }
        };
        var recTitleCol = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        // Starts with the not-paused text; ShowRecording swaps it once the paused state is read.
        _recTitle = new Label { Text = TabTracksView.RecCard(false).Item1, TextColor = Ink, FontSize = 17, FontAttributes = FontAttributes.Bold };
        _recSub = new Label { Text = TabTracksView.RecCard(false).Item2, TextColor = Body, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        recTitleCol.Add(_recTitle);
        recTitleCol.Add(_recSub);
        var mapBtn = new IconButton("map", Soft, L.T("tab.tracks.map"),
            () => Nav.OpenRecordMap(Navigation), 40, 20, LangBook.Ru.T("tab.tracks.map"));
        var stopBtn = new Border
        {
            StrokeThickness = 0, StrokeShape = Round(12), BackgroundColor = Danger,
            Padding = new Thickness(14, 0), HeightRequest = 40,
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = L.T("power_card.stop"), TextColor = OnStrong, FontSize = 14, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }
        };
        // Repeated taps are harmless because StopAsync returns at once while a stop is already
        // running.
        Tap(stopBtn, StopAsync, "Стоп записи");
        SemanticProperties.SetDescription(stopBtn, L.T("notif.tracking.action_stop"));

        // The title column takes the leftover width and the other three size to content, so a long
        // subtitle wraps instead of pushing the buttons out.
        var recTop = new Grid { ColumnSpacing = 12 };
        recTop.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        recTop.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        recTop.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        recTop.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        recTop.Add(recDot, 0);
        recTop.Add(recTitleCol, 1);
        recTop.Add(mapBtn, 2);
        recTop.Add(stopBtn, 3);
        _recCard = Card(recTop, Ui.DangerTint, Ui.Red.WithAlpha(0.35f), 18,
            new Thickness(14, 14, 12, 14));
        // Hidden until ShowRecording sees a running recording.
        _recCard.IsVisible = false;

        var dot = new BoxView
        {
            WidthRequest = 14, HeightRequest = 14, CornerRadius = 7,
            Color = Ui.Danger, VerticalOptions = LayoutOptions.Center
        };
        var recordLabel = new Label
        {
            Text = L.T("tab.tracks.record"), TextColor = AccentDeep, FontSize = 17,
            FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center
        };
        var recordAlign = new HorizontalStackLayout
        {
            Spacing = 10, HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        recordAlign.Add(dot);
        recordAlign.Add(recordLabel);
        _startButton = new Border
        {
            StrokeThickness = 0, StrokeShape = Round(18), BackgroundColor = Accent,
            HeightRequest = 56, Content = recordAlign
        };
        // This button does not start recording itself; it only opens the record map.
        Tap(_startButton, () => Nav.OpenRecordMap(Navigation), "Записать трек");
        SemanticProperties.SetDescription(_startButton, L.T("tab.tracks.record"));

        // Returns to an active navigation session if there is one; otherwise it opens the
        // navigation section.
        var nav = SmallTile("navigate", AccentText, L.T("tab.tracks.navigation"),
            () => NavigationSession.IsActive
                ? NavigationSession.ReturnAsync(Navigation)
                : Nav.OpenSection(Navigation, _api, SectionKind.Navigation),
            LangBook.Ru.T("tab.tracks.navigation"));
        var points = SmallTile("pin", Ui.Violet, L.T("tab.tracks.my_points"),
            () => Nav.OpenMyMapPoints(Navigation, _api),
            LangBook.Ru.T("tab.tracks.my_points"));
        // Kept in a field so ShowOnline can dim it; the tap still goes through OpenSignedIn.
        _pubTile = SmallTile("globe", Ui.Sky, L.T("tab.tracks.publications"),
            () => OpenSignedIn(this, _api, L.T("tab.tracks.my_publications"),
                n => Nav.OpenMyMapTracks(n, _api), Route, LangBook.Ru.T("tab.tracks.my_publications")),
            LangBook.Ru.T("tab.tracks.publications"));
        var actions = new Grid { ColumnSpacing = 8 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.Add(nav, 0);
        actions.Add(points, 1);
        actions.Add(_pubTile, 2);

        _localRow = new Row("phone", Soft, L.T("tab.tracks.on_phone"), null,
            () => Nav.OpenLocalTracks(Navigation), logAs: LangBook.Ru.T("tab.tracks.on_phone"));
        _cloudRow = new Row("cloud", Soft, L.T("tab.tracks.online"), L.T("tab.tracks.online_sub"),
            () => OpenSignedIn(this, _api, L.T("tab.tracks.online_tracks"),
                n => Nav.OpenTracks(n, _api), Route, LangBook.Ru.T("tab.tracks.online_tracks")),
            logAs: LangBook.Ru.T("tab.tracks.online"));
        var rows = Rows(_localRow, _cloudRow);

        var recent = new VerticalStackLayout { Spacing = 6 };
        recent.Add(GroupTitle(L.T("tab.tracks.recent"), L.T("tab.tracks.recent_all"),
            () => Nav.OpenLocalTracks(Navigation), false, LangBook.Ru.T("tab.tracks.recent_all")));
        _recentEmpty = new Label
        {
            Text = L.T("tab.tracks.no_rides"), TextColor = Muted, FontSize = 13,
            Margin = new Thickness(4, 0), IsVisible = false
        };
        // Both the card and the empty label start hidden; the first LoadRecentAsync decides which
        // one is shown.
        _recentCard = Card(_recent);
        _recentCard.IsVisible = false;
        recent.Add(_recentCard);
        recent.Add(_recentEmpty);

        // «Войди» — запись работает и без входа, поэтому баннер лишь зовёт войти.
        _banner = new SignInBanner(true,
            _ => Shell.Current.GoToAsync(AppTabs.Uri(Route))) { IsVisible = false };

        // The order of these children is the on-screen order, with the sign-in banner above
        // everything else.
        var body = new VerticalStackLayout { Spacing = 14 };
        body.Padding = new Thickness(16, 4, 16, 16);
        body.Add(_banner);
        body.Add(_recCard);
        body.Add(_startButton);
        body.Add(actions);
        body.Add(rows);
        body.Add(recent);

        // The header and the bottom tabs size to content and the scroll view takes the rest, so
        // the tabs stay pinned while the body scrolls.
        var dgrid = new Grid { RowSpacing = 0 };
        dgrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        dgrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        dgrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        dgrid.Add(header, 0, 0);
        dgrid.Add(new ScrollView { Content = body }, 0, 1);
        dgrid.Add(new BottomTabs(Route), 0, 2);
        Content = dgrid;
        // _wasRecording starts false, so if a recording is already running this first call also
        // triggers a list load.
        ShowRecording();
    }

    // ---- плитка «навигация / мои точки / публикации» -------------------------

    static Border SmallTile(string icon, Color color, string title, Func<Task> tap, string? logAs = null)
    {
        var v = new VerticalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center,
                                          VerticalOptions = LayoutOptions.Center };
        // Making the content input-transparent lets taps reach the handler on the outer card.
        v.InputTransparent = true;
        v.Add(new LineIcon(icon, color, size: 22));
        v.Add(new Label { Text = title, TextColor = Body, FontSize = 13,
                          HorizontalTextAlignment = TextAlignment.Center, InputTransparent = true });
        // The fixed height keeps the three tiles in a row the same size whatever their title
        // length.
        var b = Card(v, null, null, 14);
        b.HeightRequest = 72;
        // The log name falls back to the visible title when none is given.
        Tap(b, tap, logAs ?? title);
        SemanticProperties.SetDescription(b, title);
        return b;
    }

    // ---- вход ------------------------------------------------------------------

    // Строка «Онлайн» и плитка публикаций зависят от входа и сети: строка
    // показывает причину, плитка приглушается, а без входа виден баннер.
    void ShowOnline()
    {
        // With no AppState there is no reason, so the row shows nothing extra and the tile keeps
        // the opacity for the no-reason case.
        string? why = _state == null ? null
            : TabOnline.Why(_state.SignInKnown, _state.HasToken, _state.Online);
        _cloudRow.SetWhy(why);
        bool signedOut = SignInGate.SignedOut(_state);
        // Comparing before assigning skips property writes when a state change does not affect
        // this page.
        if (_banner.IsVisible != signedOut) _banner.IsVisible = signedOut;
        double o = SignInGate.Opacity(why != null);
        // The opacity depends only on whether a reason exists, not on which reason it is.
        if (_pubTile.Opacity != o) _pubTile.Opacity = o;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the update is queued on the main thread.
    /// </summary>
    void OnStateChanged(AppLink _) => MainThread.BeginInvokeOnMainThread(ShowOnline);

    // ---- секции ---------------------------------------------------

    void ShowRecording()
    {
        // A failure reading the recorder counts as not recording, and pause counts only while a
        // recording runs.
        bool recording = false, paused = false;
        try
        {
            recording = _rec.IsRecording;
            paused = recording && RecordingSettings.Paused;
        }
        catch { }
        if (_recCard.IsVisible != recording) _recCard.IsVisible = recording;
        // Во время записи кнопку «записать» прячем: второй старт ничего не начнёт.
        if (_startButton.IsVisible == recording) _startButton.IsVisible = !recording;

        var (title, sub) = TabTracksView.RecCard(paused);
        if (_recTitle.Text != title) _recTitle.Text = title;
        if (_recSub.Text != sub) _recSub.Text = sub;

        // Новая поездка записалась — список ниже стал устаревшим: освежить.
        if (recording != _wasRecording)
        {
            _ = LoadRecentAsync();
            // Закончилась запись: через несколько секунд список освежается ещё раз.
            if (!recording)
                Dispatcher.StartTimer(System.TimeSpan.FromSeconds(5), () =>
                {
                    _ = LoadRecentAsync();
                    // Returning false makes the dispatcher timer fire only once.
                    return false;
                });
        }
        _wasRecording = recording;
    }

    async Task StopAsync()
    {
        // This flag also makes OnTimer skip its refresh until the finally block clears it.
        if (_stopping) return;
        _stopping = true;
        try
        {
            AppLog.Info("UI", "вкладка «Треки»: «Стоп» записи");
            // The recorder is asked to finish the ride on the server as well; WaitStateAsync below
            // waits up to 4000 for IsRecording to become false.
            await _rec.StopAsync(finishOnServer: true);
            // Ждём, пока запись правда остановится, иначе таймер снова покажет карточку записи.
            await WaitStateAsync(() => _rec.IsRecording, false, 4000);
        }
        catch (Exception ex) { AppLog.Warn("UI", "вкладка «Треки»: стоп записи: " + ex.GetType().Name); }
        finally
        {
            // The flag is cleared before the refresh so the card reflects the final state and the
            // timer takes over again.
            _stopping = false;
            ShowRecording();
        }
    }

    async Task LoadRecentAsync()
    {
        // Если уже грузят — запоминаем и делаем ещё один проход после текущего.
        if (_loading) { _reloadPending = true; return; }
        _loading = true;
        try
        {
            var store = IPlatformApplication.Current?.Services.GetService<LocalTrackStore>();
            // With no store the method just returns; the finally block still clears _loading.
            if (store is null) return;
            var rides = await store.GetRidesAsync();
            // Keeps the four newest rides by start time; the phone row's count below still uses
            // all rides.
            var top = rides.OrderByDescending(r => r.StartedUtc).Take(4).ToList();
            // Счётчики точек для всех показанных поездок — одним запросом.
            Dictionary<string, (int Total, int Pending)>? counts;
            // If counting fails, counts stays null and each row shows only the time, without point
            // details.
            try { counts = await store.GetPointCountsAsync(top.Select(r => r.LocalId).ToList()); }
            catch (Exception ex) { counts = null; AppLog.Warn("UI", "вкладка «Треки»: счётчики точек: " + ex.GetType().Name); }
            var now = System.DateTime.UtcNow;
            // Поездка, что пишется сейчас, показывается отдельной строкой со ссылкой на карту записи.
            string? recording = null;
            // Null when nothing is being recorded or when reading the recorder throws.
            try { recording = _rec.IsRecording ? _rec.RideId?.ToString() : null; } catch { }
            // The UI rebuild is queued, so its exceptions are caught inside the lambda, not by the
            // outer try.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    _localRow.SetSub(rides.Count == 0 ? L.T("tab.tracks.empty")
                        : L.F("tab.tracks.rides_n", rides.Count));
                    _recent.Clear();
                    for (int i = 0; i < top.Count; i++)
                    {
                        var r = top[i];
                        // Rides whose local id is not a GUID are skipped, so the list can show
                        // fewer than four rows.
                        if (!Guid.TryParse(r.LocalId, out var id)) continue;
                        // This title is given to the track viewer with a fixed fallback, while
                        // name below is the localized label shown in the row.
                        var title = string.IsNullOrWhiteSpace(r.Title) ? "Поездка" : r.Title;
                        (int Total, int Pending) cnt = default;
                        // A ride missing from counts keeps (0, 0).
                        counts?.TryGetValue(r.LocalId, out cnt);
                        var name = string.IsNullOrWhiteSpace(r.Title) ? L.T("tab.tracks.ride_default") : r.Title;
                        // A divider goes only between rows, never before the first one.
                        if (_recent.Children.Count > 0)
                            _recent.Add(new BoxView
                            {
                                HeightRequest = 1, Color = Ui.Hairline,
                                Margin = new Thickness(14, 0, 0, 0)
                            });
                        // The ride being recorded opens the record map instead of the saved-track
                        // viewer.
                        if (TabTracksView.IsRecordingRide(r.LocalId, r.ServerRideId, recording))
                            _recent.Add(new Row("rec", Ui.Red, name,
                                TabTracksView.RecordingNow + " · " + TabTracksView.When(r.StartedUtc, now),
                                () => Nav.OpenRecordMap(Navigation),
                                logAs: "поездка, что пишется"));
                        else _recent.Add(new Row("tracks", AccentText, name,
                            counts == null
                                ? TabTracksView.When(r.StartedUtc, now)
                                : TabTracksView.LocalSub(r.StartedUtc, now,
                                    !string.IsNullOrEmpty(r.ServerRideId), cnt.Total, cnt.Pending),
                            () => Nav.Push(Navigation, new LocalTrackViewPage(store, id, title)),
                            logAs: "поездка с телефона"));
                    }
                    // Decided after skipping, so a list where every ride was skipped shows the
                    // empty label.
                    var any = _recent.Children.Count > 0;
                    _recentCard.IsVisible = any;
                    _recentEmpty.IsVisible = !any;
                }
                catch (Exception ex) { AppLog.Warn("UI", "вкладка «Треки»: список поездок: " + ex.GetType().Name); }
            });
        }
        catch (Exception ex) { AppLog.Warn("UI", "вкладка «Треки»: поездки с телефона: " + ex.GetType().Name); }
        finally
        {
            // This runs once the awaited reads finish, possibly before the queued UI rebuild, and
            // then starts the pending pass.
            _loading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                _ = LoadRecentAsync();
            }
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing the handler before adding it keeps a single subscription across repeated
        // appearances.
        if (_state != null)
        {
            // Снять прежний обработчик, чтобы не подписаться дважды.
            _state.Changed -= OnStateChanged;
            _state.Changed += OnStateChanged;
        }
        // All three sections refresh on every appearance, not only on the first one.
        ShowOnline();
        ShowRecording();
        _ = LoadRecentAsync();

        // Раз в секунду сверяем карточку записи с состоянием, пока вкладка открыта
        // (OnDisappearing гасит таймер).
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = System.TimeSpan.FromSeconds(1);
        // The same remove-then-add keeps one Tick handler on the reused timer.
        _timer.Tick -= OnTimer; _timer.Tick += OnTimer;
        _timer.Start();
        AppLog.Mark("NAV", "вкладка Треки: построена");
    }

    protected override void OnDisappearing()
    {
        // Stopping the timer here pairs with Start in OnAppearing, so a hidden tab does no
        // polling.
        try { _timer?.Stop(); } catch { }
        // Mirrors the subscription made in OnAppearing.
        if (_state != null) _state.Changed -= OnStateChanged;
        base.OnDisappearing();
    }

    void OnTimer(object? sender, System.EventArgs e)
    {
        // Во время «стоп» карточку обновляет `StopAsync` — таймер её не перебивает, пока идёт
        // остановка; после него он снова следит за состоянием.
        if (!_stopping) ShowRecording();
    }

    // Системная «назад» уводит на главную вкладку, а не закрывает приложение.
    protected override bool OnBackButtonPressed()
    {
        // Navigation is queued on the main thread, and returning true tells the system the press
        // was handled; failures are only logged.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await Shell.Current.GoToAsync("//main"); }
            catch (Exception ex)
            {
                AppLog.Warn("NAV", "«назад» с вкладки «Треки»: " + ex.GetType().Name);
            }
        });
        return true;
    }
}
