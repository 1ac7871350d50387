using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using static EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Раздел приложения: список строк, ведущих на страницы раздела. С маршрутом вкладки
/// (<c>tab_map</c>, <c>tab_people</c>) — страница вкладки с полосой вкладок внизу; без него —
/// вложенная страница со стрелкой «назад».
/// </summary>
public class SectionPage : ContentPage
{
    /// <summary>
    /// Kept for the row actions, which open pages on demand and pass this client on.
    /// </summary>
    readonly ApiClient _api;
    /// <summary>
    /// Null for a nested page. Otherwise this is the tab route, which also goes to OpenSignedIn for
    /// the sign-in-gated rows.
    /// </summary>
    readonly string? _route;

    public SectionPage(ApiClient api, SectionKind kind, string? route = null)
    {
        _api = api;
        _route = route;
        // The Shell bar is hidden because the page draws its own header in the first grid row.
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        // Only tab pages are remembered under their route; nested pages are not.
        if (route != null) Chrome.Remember(this, route);

        // One string serves as both the page Title and the header text.
        var title = Title = SectionTitle(kind);
        var list = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 16) };
        list.Add(Rows(Items(kind)));

        var layout = new Grid { RowSpacing = 0 };
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // Tab pages get a header without a back arrow, and nested pages get one with it.
        layout.Add(route != null ? TabHeader(title) : BackHeader(this, title), 0, 0);
        layout.Add(new ScrollView { Content = list }, 0, 1);
        // The third row exists only on tab pages, so a nested page has a two-row grid and no
        // bottom tabs.
        if (route != null)
        {
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            layout.Add(new BottomTabs(route), 0, 2);
        }
        Content = layout;
    }

    /// <summary>
    /// Any kind not listed here, including future ones, falls back to the tracks title.
    /// </summary>
    static string SectionTitle(SectionKind kind) => kind switch
    {
        SectionKind.Locations => L.T("tab.map"),
        SectionKind.Community => L.T("tab.people"),
        SectionKind.Settings => L.T("settings.title"),
        SectionKind.LiveBroadcast => L.T("tab.live"),
        SectionKind.Navigation => L.T("tab.tracks.navigation"),
        SectionKind.Wheel => L.T("tab.wheel"),
        _ => L.T("tab.tracks"),
    };

    /// <summary>Строки раздела; строка онлайн-страницы открывается только после входа.</summary>
    View[] Items(SectionKind kind) => kind switch
    {
        SectionKind.Locations => new View[]
        {
            new Row("map", Ui.AccentText, L.T("tab.map"), null, () => Nav.OpenMap(Navigation)),
            new Row("pin", Ui.Violet, L.T("tab.tracks.my_points"), null, () => Nav.OpenMyMapPoints(Navigation, _api)),
            new Row("globe", Ui.Sky, L.T("tab.tracks.publications"), null,
                () => Online(L.T("tab.tracks.my_publications"), n => Nav.OpenMyMapTracks(n, _api))),
        },
        SectionKind.Community => new View[]
        {
            new Row("search", Ui.Sky, L.T("usearch.crumbs"), null,
                () => Online(L.T("usearch.crumbs"), n => Nav.OpenUserSearch(n, _api))),
            new Row("people", Ui.AccentText, L.T("community.crumb"), null,
                () => Online(L.T("community.crumb"), n => Nav.Push(n, new CommunityPage(_api)))),
            new Row("chat", Ui.AccentText, L.T("tab.people.dm"), null,
                () => Online(L.T("tab.people.dm"), n => Nav.Push(n, new DmListPage(_api)))),
            new Row("user", Ui.Amber, L.T("tab.people.fav"), null,
                () => Online(L.T("tab.people.fav"), n => Nav.Push(n, new FavoritesPage(_api)))),
            new Row("models", Ui.Soft, L.T("tab.people.by_models_what"), null,
                () => Online(L.T("tab.people.by_models_what"), n => Nav.Push(n, new WheelManufacturersPage(_api)))),
        },
        SectionKind.Settings => SettingsRows(),
        SectionKind.LiveBroadcast => new View[]
        {
            new Row("target", Ui.Amber, L.T("tab.live.fox_hunt"), null,
                () => Online(L.T("tab.live.fox_hunt"), n => Nav.OpenLiveBroadcast(n, _api))),
            new Row("trophy", Ui.Amber, L.T("tab.live.leaderboard"), null,
                () => Online(L.T("tab.live.leaderboard"), n => Nav.OpenLeaderboard(n, _api))),
            new Row("map", Ui.Soft, CapturePlayersView.Title, null, () => Nav.OpenCapturePlayers(Navigation, _api)),
            new Row("sliders", Ui.Soft, L.T("tab.live.broadcast_settings"), null,
                () => Nav.OpenSettingsHub(Navigation, _api, "Трансляция")),
        },
        SectionKind.Navigation => new View[]
        {
            new Row("phone", Ui.Soft, L.T("tab.tracks.on_phone"), null,
                () => Nav.Push(Navigation, new NavTrackPickerPage(_api, true))),
            new Row("cloud", Ui.Soft, L.T("tab.tracks.online"), null,
                () => Online(L.T("tab.tracks.online_tracks"), n => Nav.Push(n, new NavTrackPickerPage(_api, false)))),
            new Row("sliders", Ui.Soft, L.T("nav_settings.title"), null,
                () => Nav.OpenSettingsHub(Navigation, _api, "Навигация")),
        },
        SectionKind.Wheel => new View[]
        {
            new Row("wheel", Ui.AccentText, L.T("tab.wheel"), null, () => Nav.OpenWheelConnect(Navigation)),
            new Row("ride", Ui.Soft, L.T("wheel.tab.rides"), null, () => Nav.OpenRides(Navigation)),
        },
        _ => new View[]
        {
            new Row("rec", Ui.Red, L.T("tab.tracks.record"), null, () => Nav.OpenRecordMap(Navigation)),
            new Row("phone", Ui.Soft, L.T("tab.tracks.on_phone"), null, () => Nav.OpenLocalTracks(Navigation)),
            new Row("cloud", Ui.Soft, L.T("tab.tracks.online"), null,
                () => Online(L.T("tab.tracks.online_tracks"), n => Nav.OpenTracks(n, _api))),
            new Row("sliders", Ui.Soft, L.T("tab.tracks.settings"), null,
                () => Nav.OpenSettingsHub(Navigation, _api, "Запись трека")),
        },
    };

    /// <summary>Разделы настроек — те же, что на экране «Настройки».</summary>
    View[] SettingsRows()
    {
        var rows = new List<View>();
        // Every row of every catalog group is considered, in catalog order.
        foreach (var g in SettingsCatalog.Groups)
            foreach (var r in g.Rows)
            {
                // Toggle rows are left out, since they have no hub page to open; rows that Visible
                // rejects for this user are left out too.
                if (r.Kind == SettingsRowKind.Toggle || !SettingsCatalog.Visible(r, _api.IsSupervisor, false)) continue;
                // The raw Title goes to OpenSettingsHub, and only the shown text passes through
                // DisplayTitle.
                var title = r.Title;
                rows.Add(new Row(r.Icon, Ui.AccentText, SettingsCatalog.DisplayTitle(title), null,
                    () => Nav.OpenSettingsHub(Navigation, _api, title)));
            }
        return rows.ToArray();
    }

    /// <summary>
    /// Rows that go through here need a signed-in user. The page, the client and the tab route are
    /// handed to OpenSignedIn together with the target.
    /// </summary>
    Task Online(string what, Func<INavigation, Task> open) => OpenSignedIn(this, _api, what, open, _route);
}
