/*
 * Push reads the page currently on top, lets Chrome give the new page the tab bar of the right
 * tab, logs, and pushes it. Back, GoHome and GoToSection first unwind the modal and navigation
 * stacks, then switch the Shell route. A single static pending action carries a destination across
 * sign-in: OpenLoginAsync stores it and TakePendingAfterLogin hands it out once. The Open helpers
 * build pages. Those that need the wheel session, a store or a container-built page resolve it
 * through Get, and log a warning and return a completed task when it is missing.
 */
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

// Navigation helper: every screen-to-screen move goes through here, so the tab bar, the
// breadcrumb section and the "back" rules stay in one place.
namespace EucAppProject.Mobile.Controls;

public static class Nav
{
    // The last accepted "back", for PageChrome.BackIgnored.
    private static DateTime _lastBackUtc = DateTime.MinValue;

    // What to open once the person has signed in; set by the sign-in prompt, taken by the first
    // screen that appears with a token.
    private static Func<INavigation, Task>? _pendingAfterLogin;

    /// <summary>
    /// Returns null both when there is no app or service provider and when resolution throws, so
    /// every caller must handle null.
    /// </summary>
    static T? Get<T>() where T : class
    {
        try { return IPlatformApplication.Current?.Services?.GetService<T>(); }
        catch { return null; }
    }

    /// <summary>
    /// A modal page on top wins over the navigation stack. When both stacks are empty or reading
    /// them throws, the Shell's current page is used.
    /// </summary>
    static Page? Top(INavigation nav)
    {
        try
        {
            if (nav.ModalStack.Count > 0) return nav.ModalStack[^1];
            if (nav.NavigationStack.Count > 0) return nav.NavigationStack[^1];
        }
        catch { }
        return Shell.Current?.CurrentPage;
    }

    // ---------------- стек ----------------

    /// <summary>Открыть страницу поверх текущей. Страница получает полосу вкладок той вкладки,
    /// к которой её относят крошки, подсказка или страница, откуда её открыли.
    /// keepMenu / openedFromTab — страница остаётся на вкладке, откуда её открыли
    /// (меню настроек, вкладка «Эфир»).</summary>
    public static async Task Push(INavigation nav, Page page, bool animated = true,
        bool keepMenu = false, bool openedFromTab = false, bool runStart = false)
    {
        // The origin is read before pushing; once the new page is on the stack it would be the
        // top.
        var from = Top(nav);
        // When kept on the originating tab, the page is hinted to that tab before Chrome dresses
        // it.
        if ((keepMenu || openedFromTab) && Chrome.TabOf(from) is { } tab) Chrome.Hint(page, tab);
        // A failure to add the chrome is only logged, and the page is still pushed.
        try { Chrome.Dress(page, from); }
        catch (Exception ex) { AppLog.Warn("NAV", "полоса вкладок не добавлена: " + ex.GetType().Name); }
        AppLog.Info("NAV", "открыт экран " + page.GetType().Name + (runStart ? " (сразу к работе)" : ""));
        await nav.PushAsync(page, animated);
    }

    /// <summary>«Назад» со страницы: модальная закрывается, последняя в стеке ведёт на главную,
    /// повтор в пределах <see cref="PageChrome.BackRepeatMs"/> пропускается.</summary>
    public static async Task Back(INavigation nav, Page page)
    {
        var now = DateTime.UtcNow;
        // The time is recorded only for an accepted back, so a fast series of taps is measured
        // from the first accepted one.
        if (PageChrome.BackIgnored(_lastBackUtc, now)) return;
        _lastBackUtc = now;
        // PopModalAsync closes the topmost modal page.
        if (nav.ModalStack.Contains(page)) { await nav.PopModalAsync(); return; }
        var stack = nav.NavigationStack;
        // PageChrome.BackGoesHome decides from the stack count alone.
        if (PageChrome.BackGoesHome(stack.Count)) { await GoHome(nav); return; }
        // A page below the top is removed without touching the visible top. A page not in the
        // stack at all falls back to popping the top.
        if (stack[^1] == page) await nav.PopAsync();
        else if (stack.Contains(page)) nav.RemovePage(page);
        else await nav.PopAsync();
    }

    /// <summary>Крошка «Главная»: стек вкладки — к корню, затем корень Shell.</summary>
    public static async Task GoHome(INavigation nav)
    {
        // Unwinding comes first so the Shell route changes from the root of the current tab.
        await ToRoot(nav);
        await GoToRoute(AppTabs.HomeRoute);
    }

    /// <summary>Крошка раздела: к корню вкладки, к которой относится текущая страница.</summary>
    public static async Task GoToSection(INavigation nav)
    {
        // The tab is read before unwinding, because Top changes once pages are popped.
        var tab = Chrome.TabOf(Top(nav));
        await ToRoot(nav);
        // Navigation happens only for a known tab that is not already the current route, which
        // avoids a redundant route change.
        if (tab != null && AppTabs.Find(tab) != null && !CurrentRouteIs(tab)) await GoToRoute(tab);
    }

    /// <summary>
    /// Modals are popped one at a time without animation until none are left, then the stack is
    /// popped to its root.
    /// </summary>
    static async Task ToRoot(INavigation nav)
    {
        while (nav.ModalStack.Count > 0) await nav.PopModalAsync(false);
        if (nav.NavigationStack.Count > 1) await nav.PopToRootAsync(false);
    }

    static bool CurrentRouteIs(string route)
    {
        // This is a prefix match on the location with leading slashes trimmed, e.g.
        // "//profile/edit" matches "profile". Any exception counts as no match.
        try { return Shell.Current?.CurrentState?.Location?.OriginalString?.TrimStart('/').StartsWith(route) == true; }
        catch { return false; }
    }

    static async Task GoToRoute(string route)
    {
        // Without a Shell, nothing happens.
        if (Shell.Current is null) return;
        await Shell.Current.GoToAsync(AppTabs.Uri(route));
    }

    // ---------------- вход ----------------

    public static bool HasPendingAfterLogin => _pendingAfterLogin != null;

    /// <summary>Забрать отложенный до входа переход: он выполняется один раз.</summary>
    public static Func<INavigation, Task>? TakePendingAfterLogin() => Interlocked.Exchange(ref _pendingAfterLogin, null);

    /// <summary>
    /// Unlike TakePendingAfterLogin, this clears the action without returning it.
    /// </summary>
    public static void ForgetPendingAfterLogin() => _pendingAfterLogin = null;

    /// <summary>Страница входа; then — куда дойти после входа.</summary>
    public static async Task OpenLoginAsync(Func<INavigation, Task>? then = null)
    {
        // Overwrites any earlier pending action. A null then clears it.
        _pendingAfterLogin = then;
        await GoToRoute("login");
    }

    /// <summary>Нужен вход: спросить и, если человек согласен, открыть вход; open выполнится после входа.</summary>
    public static async Task AskSignInAsync(Page? page, string what, Func<INavigation, Task>? open, string? logWhat = null)
    {
        AppLog.Info("NAV", "нужен вход: " + (logWhat ?? what));
        // Dialogs go to the page's dialog host, or to the Shell's current page when no page is
        // given.
        var host = page != null ? PageDialogs.Host(page) : Shell.Current?.CurrentPage;
        // With no host, nothing is asked and the login opens directly. Cancelling returns without
        // storing anything.
        if (host != null && !await host.DisplayAlert(SignInGate.BannerTitle, SignInGate.AskText(what),
                SignInGate.BannerAction, L.T("common.cancel")))
            return;
        await OpenLoginAsync(open);
    }

    /// <summary>Действию нужен аккаунт на сервере: то же приглашение ко входу; после входа —
    /// back (экран, с которого действие повторить).</summary>
    public static Task RequireOnlineAsync(Page page, INavigation nav, string what, Func<INavigation, Task> back, string? logWhat = null)
        => AskSignInAsync(page, what, back, logWhat);

    // ---------------- разделы и вкладки ----------------

    public static Task OpenSettingsHub(INavigation nav, ApiClient api, string? title = null)
        => Push(nav, new SettingsHubPage(api, title));

    public static Task OpenSection(INavigation nav, ApiClient api, SectionKind kind)
        => Push(nav, new SectionPage(api, kind));

    public static Task OpenHelp(INavigation nav) => Push(nav, new HelpPage());

    public static Task OpenNotifyWatch(INavigation nav) => Push(nav, new NotifyWatchSettingsPage());

    public static Task OpenGpsTest(INavigation nav) => Push(nav, new GpsTestPage());

    public static Task OpenProfile(INavigation nav) => GoToRoute("profile");

    /// <summary>Бортжурнал — лента событий.</summary>
    public static Task OpenJournal(INavigation nav, ApiClient api) => Push(nav, new JournalPage(api));

    /// <summary>Техподдержка — чат общего сообщества поддержки.</summary>
    public static async Task OpenSupportAsync(INavigation nav, Page page, ApiClient api)
    {
        var c = await api.EnsureSupportCommunityAsync();
        // A null community means the support chat could not be obtained, and the person is told so
        // in an alert.
        if (c is null)
        {
            await PageDialogs.Host(page).DisplayAlert(L.T("journal.cat.msg_support"), L.T("settings.hub.unavailable"), "OK");
            return;
        }
        await Push(nav, new CommunityChatPage(api, c, null), true);
    }

    /// <summary>Написать райдеру: личный диалог с ним.</summary>
    public static async Task WriteToAsync(Page page, ApiClient api, Guid userId)
    {
        var conv = await api.StartDmAsync(userId);
        // A missing conversation is only logged; nothing is shown to the person.
        if (conv is null) { AppLog.Warn("NAV", "написать: диалог не открылся"); return; }
        await Push(page.Navigation, new DmChatPage(api, conv));
    }

    public static Task OpenUserSearch(INavigation nav, ApiClient api) => Push(nav, new UserSearchPage(api));

    // ---------------- карта, эфир, треки ----------------

    /// <summary>Общая карта (Shell //maptest).</summary>
    public static Task OpenMap(INavigation nav) => GoToRoute("maptest");

    /// <summary>Общая карта с камерой на точке; stones — включить слой «Камни».</summary>
    public static Task OpenMapAt(INavigation nav, double lat, double lon, double zoom, bool stones = false)
    {
        // The camera target and layer flag travel through static properties of MapTestPage, set
        // before the route change rather than passed in the route.
        MapTestPage.FocusRequest = (lat, lon, zoom);
        MapTestPage.FocusStones = stones;
        return GoToRoute("maptest");
    }

    public static Task OpenRecordMap(INavigation nav)
    {
        // The page instance comes from the container, not from new.
        var page = Get<MapRecordPage>();
        if (page is null) { AppLog.Warn("NAV", "карта записи: нет в контейнере"); return Task.CompletedTask; }
        return Push(nav, page);
    }

    /// <summary>Карта эфира: живые райдеры и кнопка трансляции (крошки «Главная › Эфир › Карта»).</summary>
    public static Task OpenLiveMap(INavigation nav)
    {
        var page = Get<MapLivePage>();
        if (page is null) { AppLog.Warn("NAV", "карта эфира: нет в контейнере"); return Task.CompletedTask; }
        return Push(nav, page);
    }

    public static Task OpenMapTrackView(INavigation nav, ApiClient api, Guid trackId, string title,
        string? subtitle = null, string? descr = null, bool moderation = false)
        => Push(nav, new MapTrackViewPage(api, trackId, title, subtitle, descr, moderation));

    public static Task OpenMapPointView(INavigation nav, ApiClient api, MapPointDto pt, bool canView = false)
        => Push(nav, new MapPointViewPage(api, pt, canView));

    public static Task OpenMyMapPoints(INavigation nav, ApiClient api) => Push(nav, new MyMapPointsPage(api));
    public static Task OpenMyMapTracks(INavigation nav, ApiClient api) => Push(nav, new MyMapTracksPage(api));
    public static Task OpenTracks(INavigation nav, ApiClient api) => Push(nav, new TracksPage(api));

    public static Task OpenLocalTracks(INavigation nav)
    {
        // The local tracks page needs the store from the container.
        var store = Get<LocalTrackStore>();
        if (store is null) { AppLog.Warn("NAV", "треки на телефоне: нет хранилища"); return Task.CompletedTask; }
        return Push(nav, new LocalTracksPage(store));
    }

    public static Task OpenLeaderboard(INavigation nav, ApiClient api) => Push(nav, new LeaderboardPage(api));
    public static Task OpenLiveBroadcast(INavigation nav, ApiClient api) => Push(nav, new LiveBroadcastPage(api));
    public static Task OpenBroadcastSettings(INavigation nav, ApiClient api) => Push(nav, new BroadcastSettingsPage(api));
    public static Task OpenCapturePlayers(INavigation nav, ApiClient api) => Push(nav, new CapturePlayersPage(api));

    // ---------------- колесо ----------------

    public static GarageBook? Garage => Get<WheelSession>()?.Garage;
    public static DragySession? Dragy => Get<DragySession>();
    public static DragStore? DragStore => Get<DragStore>();
    public static IDragSensors? DragSensors => Get<IDragSensors>();

    /// <summary>
    /// This is the shared guard for every wheel page: with no WheelSession registered, it logs and
    /// opens nothing.
    /// </summary>
    static Task WithWheel(INavigation nav, Func<WheelSession, Page> make)
    {
        var s = Get<WheelSession>();
        if (s is null) { AppLog.Warn("NAV", "колесо: нет сеанса"); return Task.CompletedTask; }
        return Push(nav, make(s));
    }

    public static Task OpenWheelConnect(INavigation nav) => WithWheel(nav, s => new WheelConnectPage(s));
    public static Task OpenWheelBattery(INavigation nav) => WithWheel(nav, s => new WheelBatteryPage(s));
    public static Task OpenWheelAlerts(INavigation nav) => WithWheel(nav, s => new WheelAlertsPage(s));
    public static Task OpenWheelLogs(INavigation nav) => WithWheel(nav, s => new WheelLogsPage(s));
    public static Task OpenWheelSettings(INavigation nav) => WithWheel(nav, s => new WheelParamsPage(s));
    public static Task OpenRides(INavigation nav) => WithWheel(nav, s => new RidesPage(s));
    public static Task OpenWheelParamChart(INavigation nav, WheelWidgetKind kind) => WithWheel(nav, s => new WheelParamChartPage(s, kind));
    public static Task OpenSkill(INavigation nav) => WithWheel(nav, s => new SkillPage(s, Get<ApiClient>()!));
    public static Task OpenWheelHelp(INavigation nav) => WithWheel(nav, s => new WheelHelpPage(s, Get<ApiClient>()));
    public static Task OpenGaragePassport(INavigation nav, string address) => WithWheel(nav, s => new GaragePassportPage(s, address));
    public static Task OpenHealth(INavigation nav, string address, HealthKind kind, IReadOnlyList<RideSummary> sums)
        => WithWheel(nav, s => new HealthPage(s, address, kind, sums));

    /// <summary>Телеметрия — графики живых параметров колеса.</summary>
    public static Task OpenWheelTelemetry(INavigation nav) => WithWheel(nav, s => new WheelParamChartPage(s, default));

    /// <summary>Телеметрия вместо текущей страницы (крошка или значок у соседней страницы).</summary>
    public static async Task OpenWheelTelemetrySibling(INavigation nav)
    {
        // The page on top is remembered before telemetry is pushed over it.
        var current = Top(nav);
        await OpenWheelTelemetry(nav);
        // If that page is still in the stack but no longer on top, it is removed, so telemetry
        // takes its place and back skips it. Failures here are ignored.
        try { if (current != null && nav.NavigationStack.Contains(current) && nav.NavigationStack[^1] != current) nav.RemovePage(current); }
        catch { }
    }

    /// <summary>Драг: хаб подготовки и заездов.</summary>
    public static Task OpenTesting(INavigation nav)
        => WithWheel(nav, s => new DragHubPage(Get<ApiClient>()!, s, DragSensors!, DragStore!, Dragy!));

    // ---------------- администрирование ----------------

    public static Task OpenAdminUsers(INavigation nav, ApiClient api) => Push(nav, new AdminUsersPage(api));
    /// <summary>
    /// With no filter given, the moderation list opens on "violation".
    /// </summary>
    public static Task OpenAdminModeration(INavigation nav, ApiClient api, string filter = "violation") => Push(nav, new AdminModerationPage(api, filter));
    public static Task OpenAdminMapTracks(INavigation nav, ApiClient api) => Push(nav, new AdminMapTracksPage(api));
    public static Task OpenAdminMapPoints(INavigation nav, ApiClient api) => Push(nav, new AdminMapPointsPage(api));
    public static Task OpenAdminLooks(INavigation nav, ApiClient api) => Push(nav, new AdminLooksPage(api));

    public static Task OpenAdminBle(INavigation nav)
        => Push(nav, new AdminBlePage(Get<IWheelLink>()!, Get<ICaptureLocationSource>()!));

    public static Task OpenAdminWheelTest(INavigation nav)
        => Push(nav, new AdminWheelTestPage(Get<IWheelLink>()!, Get<ICaptureLocationSource>()!));
}
