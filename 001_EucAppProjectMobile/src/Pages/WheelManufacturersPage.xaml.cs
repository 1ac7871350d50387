/*
 * Shows the list of wheel manufacturers from the API, each with a localized model count, and lets
 * the user open a manufacturer's models page or add a new brand. Reload clears the bound
 * collection and refills it in batches of eight, yielding between batches. A generation counter
 * makes an older reload stop once a newer one has started. The add button appears only when the
 * role check returns true, and a created brand triggers a fresh reload.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using System.Collections.ObjectModel;

namespace EucAppProject.Mobile.Pages;

public partial class WheelManufacturersPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly ObservableCollection<ManufacturerRow> _items = new();
    /// <summary>
    /// Each Reload increments this, and a run that finds it changed after an await abandons its
    /// work, so only the newest reload fills the list.
    /// </summary>
    private int _reloadGen;

    public WheelManufacturersPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // The collection itself is the binding context, so each row added shows up in the view at
        // once.
        BindingContext = _items;
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
                       (L.T("tab.people"), () => Nav.GoToSection(Navigation)),
                       (L.T("tab.people.by_models_what"), null));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Reload();
        // An exception from the role check hides the button instead of surfacing an error.
        try { AddButton.IsVisible = await _api.EnsureRoleAsync(); }
        catch { AddButton.IsVisible = false; }
    }

    private async void OnAddBrandClicked(object sender, EventArgs e)
    {
        var name = (await DisplayPromptAsync(
            L.T("wheel.brand.new"), L.T("wheel.brand.name_q"),
            L.T("login.create_short"), L.T("common.cancel"),
            L.T("wheel.brand.hint"), maxLength: 60)) ?? "";

        // Cancel yields null, which is coalesced to empty, so both cancel and whitespace-only
        // input end here.
        name = name.Trim();
        if (name.Length == 0)
        {
            return;
        }

        SetBusy(true);
        var (manufacturer, duplicate) = await _api.CreateManufacturerAsync(name);
        SetBusy(false);

        // Duplicate is checked before null, so a taken name gets its own message rather than the
        // generic failure.
        if (duplicate)
        {
            await DisplayAlert(L.T("wheel.brand.new"),
                L.F("wheel.brand.taken", name), L.T("common.ok_latin"));
            return;
        }

        if (manufacturer is null)
        {
            await DisplayAlert(L.T("wheel.brand.new"),
                L.T("wheel.brand.failed"), L.T("common.ok_latin"));
            return;
        }

        await Reload();
    }

    private async Task Reload()
    {
        int gen = ++_reloadGen;
        SetBusy(true);
        _items.Clear();
        EmptyLabel.IsVisible = false;

        // Let the wheel draw before the awaited fetch.
        await Task.Yield();
        var list = await _api.GetManufacturersAsync();
        // If refresh is tapped during the fetch, run 1 sees the counter at 2 and returns, leaving
        // busy state and the list to run 2.
        if (gen != _reloadGen)
        {
            return;
        }

        if (list is null)
        {
            SetBusy(false);
            EmptyLabel.Text = L.T("wheel.brand.load_failed");
            EmptyLabel.IsVisible = true;
            return;
        }

        // Rows go in chunks, yielding so the wheel
        // keeps turning while the rows go in.
        int n = 0;
        foreach (var m in list)
        {
            _items.Add(new ManufacturerRow(m.Id, m.Name, L.N("wheel.models.n", m.ModelCount)));

            // Yields after rows 8, 16, 24 and so on, then checks again, since a newer reload may
            // have cleared the list meanwhile.
            if (++n % 8 == 0)
            {
                await Task.Yield();
                if (gen != _reloadGen)
                {
                    return;
                }
            }
        }

        SetBusy(false);
        EmptyLabel.IsVisible = _items.Count == 0;
    }

    private async void OnManufacturerTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: ManufacturerRow row })
        {
            await Nav.Push(Navigation,
                new WheelModelsPage(_api, row.Id, row.Name));
        }
    }

    private async void OnRefreshClicked(object sender, EventArgs e)
        => await Reload();

    private async void OnBackClicked(object sender, EventArgs e)
        => await Navigation.PopAsync();

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }

    /// <summary>
    /// Chooses by the last digits: 21 gives one, 22 gives few, 12 and 11 give many because mod100
    /// falls in 10 to 19.
    /// </summary>
    private static string Plural(int n, string one, string few, string many)
    {
        int mod10 = n % 10, mod100 = n % 100;
        if (mod10 == 1 && mod100 != 11)
        {
            return one;
        }

        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 10 || mod100 >= 20))
        {
            return few;
        }

        return many;
    }
}
