/*
 * Routes the page's menu tap to the absolute Shell route "//main", and each hint tap to a hint
 * chosen by the tapped button's ClassId.
 */
using System;
using Microsoft.Maui.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

public partial class CaptureSettingsPage : ContentPage
{
    private async void OnMenuClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//main");
    }

    private async void OnHintClicked(object sender, EventArgs e)
    {
        // Taps from non-buttons, or from buttons with an empty or null ClassId, are ignored.
        if (sender is Button btn && !string.IsNullOrEmpty(btn.ClassId))
            await SettingsHints.ShowAsync(this, btn.ClassId);
    }
}
