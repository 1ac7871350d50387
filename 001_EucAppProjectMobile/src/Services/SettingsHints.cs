/*
 * Shows a settings hint as an alert: SettingsHintTexts supplies the title and body for the key,
 * and the button text is translated.
 */
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Services;

public static class SettingsHints
{
    public static async Task ShowAsync(Page page, string key)
    {
        var (title, body) = SettingsHintTexts.Get(key, null);
        await PageDialogs.Host(page).DisplayAlert(title, body, L.T("common.got_it"));
    }
}
