/*
 * Holds a fixed list of voice pulse steps and two shortcuts that navigate home or to the section.
 */
namespace EucAppProject.Mobile.Pages;

/// <summary>«Прием трансляций» — настройки.</summary>
public partial class BroadcastSettingsPage : ContentPage
{
    static readonly int[] VoicePulseSteps = [0, 5, 10, 15, 20, 25, 30, 60];

    Task Home() => Controls.Nav.GoHome(Navigation);
    Task Section() => Controls.Nav.GoToSection(Navigation);
}
