/*
 * Page that checks a new password locally, sends it with the current one through the API client,
 * and reports the result. Checks run in order (length, confirmation, same as current), and the
 * first failure is shown in the status label; a busy flag then covers the request, and success
 * pops back after an alert.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Pages;

// Change the signed-in account's password. When no current password is entered,
// the "same as current" check is skipped.
public partial class ChangePasswordPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Blocks a second save while the request is pending; the finally block resets it even if the
    /// call throws.
    /// </summary>
    private bool _busy;

    public ChangePasswordPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Crumbs.SetPath(
            (L.T("tab.home"),  () => Nav.GoHome(Navigation)),
            (L.T("profile.title"), () => Navigation.PopAsync()),
            (L.T("chgpass.title"), null));
    }

    private void ShowStatus(string text)
    {
        StatusLabel.Text = text;
        // Empty text hides the label, so clearing the status leaves no blank row.
        StatusLabel.IsVisible = text.Length > 0;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (_busy) return;
        ShowStatus("");
        string current = OldEntry.Text ?? "";
        string newPw   = NewEntry.Text ?? "";
        string again   = NewAgainEntry.Text ?? "";
        // For example, "abc12" has five characters and is rejected before any request.
        if (newPw.Length < 6)                { ShowStatus(L.T("chgpass.err.short"));    return; }
        if (newPw != again)                  { ShowStatus(L.T("chgpass.err.mismatch")); return; }
        if (current.Length > 0 && current == newPw) { ShowStatus(L.T("chgpass.err.same")); return; }
        _busy = true;
        SaveButton.IsEnabled = false;
        SaveButton.Text = L.T("chgpass.busy");
        try
        {
            var (ok, msg) = await _api.ChangePasswordAsync(current, newPw);
            // A server message takes precedence over the generic failure text.
            if (!ok) { ShowStatus(msg ?? L.T("chgpass.failed")); return; }
            await DisplayAlert(L.T("common.done"), L.T("chgpass.done.body"), L.T("common.ok"));
            await Navigation.PopAsync();
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
            SaveButton.Text = L.T("chgpass.save");
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // With only this page on the stack there is nothing to pop, so it routes to main instead.
        if (Navigation.NavigationStack.Count > 1) await Navigation.PopAsync();
        else await Shell.Current.GoToAsync("//main");
    }

    private async void OnMenuClicked(object? sender, EventArgs e) => await Shell.Current.GoToAsync("//main");
}
