using EucAppProject.Mobile.Map.MapLibreWeb;

namespace EucAppProject.Mobile.Map;

public static class MapEngineFactory
{
    /// <summary>Текущий движок карты.</summary>
    public const MapEngineKind Current = MapEngineKind.MapLibreWeb;
    
    private static string StyleUrlFrom(string apiBaseUrl)
    {
        // Null and whitespace-only values both fall back to the default address.
        var b = (apiBaseUrl ?? "").Trim();
        if (b.Length == 0) b = "https://api.mapservice.example/api";
        // Trailing slashes are stripped so the base never ends up with a double slash before the
        // style path.
        b = b.TrimEnd('/');
        return b + "/map/style.json";
    }

    /// <param name="apiBaseUrl">База API — из неё берётся style.json для MapLibre; null или пусто → адрес по умолчанию.</param>
    public static IMapEngine Create(string apiBaseUrl)
    {
        var styleUrl = StyleUrlFrom(apiBaseUrl);
        return new MapLibreWebEngine(styleUrl);  // WebView+MapLibre: консистентно на любой платформе
    }
}
