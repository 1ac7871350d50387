/*
 * Lists one manufacturer's wheel models, reloading them each time the page appears and on refresh.
 * Reload clears the bound collection, fetches the list and fills it in batches, and a generation
 * counter makes an older load stop once a newer one starts. After each load, the add button's
 * visibility follows the role check. Adding prompts for a name, creates the model and opens its
 * edit page; tapping a row opens that model's page.
 */
using System.Collections.ObjectModel;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Model list of one wheel manufacturer. Taps drill into a model's detail; "+" creates a new entry and opens it
/// for editing. The create button stays hidden until EnsureRoleAsync confirms the required role.
/// </summary>
public partial class WheelModelsPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Guid _manufacturerId;
    private readonly string _manufacturerName;
    private readonly ObservableCollection<WheelModelRow> _items = [];
    /// <summary>
    /// Bumped by each Reload; a load whose captured value no longer matches stops touching the
    /// list.
    /// </summary>
    private int _reloadGen;

    public WheelModelsPage(ApiClient api, Guid manufacturerId, string manufacturerName)
    {
        InitializeComponent();
        _api = api;
        _manufacturerId = manufacturerId;
        _manufacturerName = manufacturerName;
        BindingContext = _items;
        TitleLabel.Text = manufacturerName;
        // The last crumb has no action because it is the current page.
        Crumbs.SetPath([
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.people"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.people.by_models_what"), () => Navigation.PopAsync()),
            (manufacturerName, null)
        ]);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Reload();
        // Runs after the list loads; any exception from the role check hides the button.
        try { AddButton.IsVisible = await _api.EnsureRoleAsync(); }
        catch { AddButton.IsVisible = false; }
    }

    private async Task Reload()
    {
        var gen = ++_reloadGen;
        SetBusy(true);
        _items.Clear();
        EmptyLabel.IsVisible = false;
        // Lets the cleared list and spinner render before the fetch starts.
        await Task.Yield();
        var list = await _api.GetWheelModelsAsync(_manufacturerId);
        // Another Reload began during the fetch, so this result is stale and dropped.
        if (gen != _reloadGen) return;
        if (list is null) { SetBusy(false); EmptyLabel.Text = L.T("wheel.models.load_failed"); EmptyLabel.IsVisible = true; return; }
        var i = 0;
        foreach (var m in list)
        {
            _items.Add(new WheelModelRow(m.Id, m.Name, ReleaseText(m), m.PhotoUrl));
            // Yields after every 8th row, for example rows 8 and 16, so large lists don't freeze
            // the UI, then rechecks for a newer load.
            if (++i % 8 == 0) { await Task.Yield(); if (gen != _reloadGen) return; }
        }
        SetBusy(false);
        EmptyLabel.IsVisible = _items.Count == 0;
    }

    /// <summary>Release line shown on the list row, marked as draft when unpublished; empty for a published entry without a known date.</summary>
    private static string ReleaseText(WheelModelDto m)
    {
        // ReleaseDate's year wins over ReleaseYear; an unpublished model without either shows the
        // draft text alone.
        var year = m.ReleaseDate?.Year ?? m.ReleaseYear;
        var text = year is { } y ? L.F("wheel.models.release", y.ToString()) : "";
        if (!m.IsPublished)
            text = text.Length > 0 ? L.F("wheel.models.draft_after", text) : L.T("wheel.models.draft");
        return text;
    }

    private async void OnAddModelClicked(object? sender, EventArgs e)
    {
        // A cancelled prompt returns null, which becomes an empty name and exits below.
        var name = (await DisplayPromptAsync(L.T("wheel.models.new"), L.F("wheel.models.name_q", _manufacturerName),
            L.T("login.create_short"), L.T("common.cancel"),
            placeholder: L.T("wheel.models.hint"), maxLength: 80) ?? "").Trim();
        if (name.Length == 0) return;
        SetBusy(true);
        var (created, duplicate) = await _api.CreateWheelModelAsync(_manufacturerId, name);
        SetBusy(false);
        // Duplicate is checked first, so a taken name gets its own message rather than the generic
        // failure.
        if (duplicate) { await DisplayAlert(L.T("wheel.models.new"), L.F("wheel.models.taken", _manufacturerName, name), L.T("common.ok_latin")); return; }
        if (created is null) { await DisplayAlert(L.T("wheel.models.new"), L.T("wheel.models.failed"), L.T("common.ok_latin")); return; }
        await Nav.Push(Navigation, new WheelModelEditPage(_api, created));
    }

    private async void OnModelTapped(object? sender, TappedEventArgs e)
    {
        // The tapped element's BindingContext is the row it was bound to.
        if ((sender as BindableObject)?.BindingContext is not WheelModelRow m) return;
        await Nav.Push(Navigation, new WheelModelPage(_api, m.Id, m.Name));
    }

    private async void OnRefreshClicked(object? sender, EventArgs e) => await Reload();
    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    private void SetBusy(bool busy) { Busy.IsVisible = busy; Busy.IsRunning = busy; }
}
