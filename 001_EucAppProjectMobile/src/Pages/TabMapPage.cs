namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Вкладка «Куда» в строке внизу — раздел локаций.
/// </summary>
public sealed class TabMapPage : SectionPage
{
    /// <summary>
    /// The locations section built on SectionPage under the tab_map route.
    /// </summary>
    public TabMapPage(EucAppProject.Mobile.Services.ApiClient api)
        : base(api, SectionKind.Locations, "tab_map")
    {
    }
}
