namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Вкладка «Люди» в строке внизу — раздел сообщества.
/// </summary>
public sealed class TabPeoplePage : SectionPage
{
    public TabPeoplePage(EucAppProject.Mobile.Services.ApiClient api)
        : base(api, SectionKind.Community, "tab_people")
    {
    }
}
