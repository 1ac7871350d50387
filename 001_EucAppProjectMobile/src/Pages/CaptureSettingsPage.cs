/*
 * Gives the page two async navigation helpers that hand its own Navigation stack to Nav.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using EucAppProject.Mobile.Controls;

namespace EucAppProject.Mobile.Pages;

public partial class CaptureSettingsPage : ContentPage
{
    /// <summary>
    /// Returns Nav's task unawaited, so callers must await it to observe completion or errors.
    /// </summary>
    private Task GoHomeAsync() => Nav.GoHome(Navigation);
    private Task GoToSectionAsync() => Nav.GoToSection(Navigation);
}
