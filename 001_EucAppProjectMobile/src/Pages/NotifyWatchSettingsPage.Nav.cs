/*
 * Two private helpers pass this page's Navigation to the shared Nav home and section calls.
 */
namespace EucAppProject.Mobile.Pages;
public partial class NotifyWatchSettingsPage : ContentPage
{
    private Task GoHomeAsync() => EucAppProject.Mobile.Controls.Nav.GoHome(Navigation);
    private Task GoToSectionAsync() => EucAppProject.Mobile.Controls.Nav.GoToSection(Navigation);
}
