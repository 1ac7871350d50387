using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Map;

/// <summary>Запомненная тема карты + следование теме приложения;
/// хранится в Preferences между сессиями.</summary>
public static class MapThemeStore
{
    const string Key = "map_theme";

    public static MapTheme Current
    {
        get
        {
            var v = Preferences.Get(Key, 0);
            // A stored value outside the enum falls back to Dark. Stored 0 is whatever MapTheme
            // value has number 0.
            return System.Enum.IsDefined(typeof(MapTheme), v) ? (MapTheme)v : MapTheme.Dark;
        }
        set => Preferences.Set(Key, (int)value);
    }

    /// <summary>Следовать теме приложения (по умолчанию — да).</summary>
    public static bool FollowAppTheme
    {
        // This key is separate from the theme key, so following and the chosen theme are stored
        // independently.
        get => Preferences.Get(UiThemeSwitchRule.MapFollowKey, UiThemeSwitchRule.MapFollowDefault);
        set => Preferences.Set(UiThemeSwitchRule.MapFollowKey, value);
    }

    /// <summary>Гонит тему карты следом за активной темой приложения. Чистое
    /// решение — в UiThemeSwitchRule.MapViewAfter.</summary>
    public static void FollowApp(bool appIsLight)
    {
        var after = UiThemeSwitchRule.MapViewAfter(FollowAppTheme, appIsLight);
        // A null result or an unknown name leaves the current theme unchanged.
        if (after is not null && System.Enum.TryParse<MapTheme>(after, out var t))
            Current = t;
    }

    /// <summary>Следующая тема в фиксированном порядке обхода; она же
    /// становится текущей.</summary>
    public static MapTheme Next() => Current = Current switch
    {
        MapTheme.Dark   => MapTheme.Light,
        MapTheme.Light  => MapTheme.Bright,
        _               => MapTheme.Dark,
    };

    /// <summary>Подпись темы для кнопки.</summary>
    public static string Label(MapTheme t) => t switch
    {
        MapTheme.Dark  => L.T("map.theme.label.dark"),
        MapTheme.Light => L.T("map.theme.label.light"),
        _              => L.T("map.theme.label.osm"),
    };

    /// <summary>Глиф темы для кнопки.</summary>
    public static string Glyph(MapTheme t) => t switch
    {
        MapTheme.Dark  => "◑",
        MapTheme.Light => "◐",
        _              => "◉",
    };
}
