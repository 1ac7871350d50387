/*
 * Gives the settings page two helpers that hand its Navigation stack to Nav and return the
 * resulting task unawaited.
 */
using EucAppProject.Mobile.Controls;

namespace EucAppProject.Mobile.Pages;

public partial class NavigationSettingsPage : ContentPage
{
    private Task GoHomeAsync()
    {
        return Nav.GoHome(Navigation);
    }

    private Task GoToSectionAsync()
    {
        return Nav.GoToSection(Navigation);
    }
}
