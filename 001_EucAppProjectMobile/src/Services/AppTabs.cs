using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>Вкладка нижней ленты: маршрут, значок и ключ подписи.</summary>
public sealed record AppTab(string Route, string Icon, string TitleKey) { public string Title => L.T(TitleKey); }

/// <summary>Состав нижней ленты и правила навигации, без UI.</summary>
public static class AppTabs
{
    /// <summary>
    /// Titles are capped at 7 characters so they fit under the tab icons.
    /// </summary>
    public const int MaxTitleChars = 7;

    /// <summary>Размер значка главной и остальных вкладок.</summary>
    public const double HomeIconSize = 26, IconSize = 24;

    /// <summary>Цвет главной кнопки — красный тёмной палитры.</summary>
    public static string HomeInk => UiPaletteRule.Resolve("dark", true).Red;

    /// <summary>
    /// The order here is the order of the tabs; the first route must equal HomeRoute.
    /// </summary>
    public static readonly IReadOnlyList<AppTab> All =
    [
        new("main",      "home",   "tab.home"),
        new("tab_map",   "map",    "tab.map"),
        new("tab_live",  "efir",   "tab.live"),
        new("tab_tracks","tracks", "tab.tracks"),
        new("tab_people","people", "tab.people"),
        new("tab_wheel", "wheel",  "tab.wheel"),
    ];

    /// <summary>Маршрут главной.</summary>
    public const string HomeRoute = "main";

    public static bool IsHome(string route) => route == HomeRoute;
    /// <summary>
    /// An unknown route gives null rather than throwing.
    /// </summary>
    public static AppTab? Find(string route) => All.FirstOrDefault(t => t.Route == route);
    /// <summary>Навигационный адрес с AppShell: абсолютный, из корня.</summary>
    public static string Uri(string route) => "//" + route;
}
