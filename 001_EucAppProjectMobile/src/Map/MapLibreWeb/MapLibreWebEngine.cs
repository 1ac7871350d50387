// Stand-in: the real MapLibreWebEngine draws the map with MapLibre GL inside a WebView, and that
// web renderer can't run here. This class keeps the IMapEngine contract the way StubMapEngine
// does (it is a StubMapEngine with the style address kept) and draws nothing of its own.
namespace EucAppProject.Mobile.Map.MapLibreWeb;

/// <summary>Движок карты WebView+MapLibre (здесь — заглушка на <see cref="StubMapEngine"/>).</summary>
public sealed class MapLibreWebEngine : StubMapEngine
{
    /// <summary>Диагностика движка карты (строки из WebView); заглушка ничего не шлёт.</summary>
    public static event EventHandler<string>? Diagnostic;

    /// <summary>Адрес style.json, с которым карта была бы нарисована.</summary>
    public string StyleUrl { get; }

    public MapLibreWebEngine(string styleUrl)
    {
        StyleUrl = styleUrl;
    }
}
