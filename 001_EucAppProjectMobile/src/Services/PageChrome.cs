namespace EucAppProject.Mobile.Services;

/// <summary>Обвязка страницы: вкладка сверху и стрелка «назад» — правила в
/// одном месте, чтобы их не размазать по десятку страниц.</summary>
public static class PageChrome
{
    /// <summary>Секция → вкладка: не главная вкладка, чей заголовок совпадает
    /// с именем секции.</summary>
    public static string TabForSection(string? section)
    {
        // An empty section has no tab, and the result is null, not an empty string.
        if (string.IsNullOrEmpty(section)) return null;
        return AppTabs.All.FirstOrDefault(t =>
            !AppTabs.IsHome(t.Route) && t.Title == section)?.Route;
    }

    /// <summary>Секция страницы — второй элемент её пути, первый — «главная».</summary>
    public static string SectionOf(System.Collections.Generic.IReadOnlyList<string> path)
        => path != null && path.Count >= 2 ? path[1] : null;

    /// <summary>Вид раздела → ключ вкладки; для прочих видов — null.</summary>
    public static string TabForSectionKind(string kind) => kind switch
    {
        "Wheel" => "tab_wheel",
        "TrackRecording" or "Tracks" or "Navigation" => "tab_tracks",
        "LiveBroadcast" => "tab_live",
        "Community" => "tab_people",
        "Locations" => "tab_map",
        _ => null
    };

    /// <summary>Вкладка для страницы: подсказка, если такая вкладка есть; иначе
    /// вкладка секции; иначе родительская вкладка, если она есть; иначе
    /// «Главная».</summary>
    public static string PickTab(string section, string parentTab, string hint = null)
    {
        // Priority: a hint that names an existing tab, then the section's tab, then an existing
        // parent tab, then "main".
        return (hint != null && AppTabs.Find(hint) != null) ? hint
              : TabForSection(section)
        ?? ((parentTab == null || AppTabs.Find(parentTab) == null) ? AppTabs.HomeRoute : parentTab);
    }

    /// <summary>Страницы, которые показываются без полосы вкладок.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> NoTabs = new[]
    {
        "CommunityChatPage", "DmChatPage", "TrackNavigatePage",
        "FallAlarmPage", "LoginPage",
        "TrackEditPage", "WheelModelEditPage",
        "DragRunPage", "DragCalibPage"
    };

    /// <summary>Нужна ли странице полоса вкладок.</summary>
    public static bool WantsTabs(string pageType)
        => !NoTabs.Contains(pageType);

    /// <summary>Тап по активной вкладке, когда поверх неё ничего не открыто,
    /// ничего не делает.</summary>
    public static bool TapDoesNothing(string tapped, string active, bool pushed)
        => tapped == active && !pushed;

    /// <summary>«Назад» при стеке из одной страницы или пустом ведёт на главную.</summary>
    public static bool BackGoesHome(int stackCount) => stackCount <= 1;

    /// <summary>Повторное «Назад» в пределах этого интервала пропускается.</summary>
    public const int BackRepeatMs = 1000;

    public static bool BackIgnored(System.DateTime lastUtc, System.DateTime nowUtc)
        => lastUtc != System.DateTime.MinValue && nowUtc >= lastUtc
            && (nowUtc - lastUtc).TotalMilliseconds < BackRepeatMs;
}
