/*
 * Keeps the fixed step values for three voice settings, plus shortcuts that go home or to the
 * section menu.
 */
using EucAppProject.Mobile.Controls;

namespace EucAppProject.Mobile.Pages;

// 4 шага MS, 5 STILL, 8 PULSE.
public partial class RecordingSettingsPage : ContentPage
{
    /// <summary>
    /// Each step array is ascending and starts at 0.
    /// </summary>
    private static readonly int[] VoiceMsSteps = new[] { 0, 1, 2, 5 };
    private static readonly int[] VoiceStillSteps = new[] { 0, 3, 5, 7, 10 };
    private static readonly int[] VoicePulseSteps = new[] { 0, 5, 10, 15, 20, 25, 30, 60 };
    Task GoHome() => Nav.GoHome(Navigation);
    Task GoMenu() => Nav.GoToSection(Navigation);
}
