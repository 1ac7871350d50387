/*
 * Shows the rides returned by the API, ordered by a sort option that persists under a preference
 * key. Reload fetches into _raw, and RenderSortedAsync then rebuilds the bound collection in
 * batches, yielding to the UI between them. A render stops early when a newer one has started.
 * Changing the sort re-renders from _raw without a new request. The other handlers refresh the
 * list, open a read-only viewer, or create a local track and open it in the editor.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class TracksPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly ObservableCollection<RideSummaryDto> _items = new();
    /// <summary>
    /// Render generation counter. Each render increments it, and a render that finds a different
    /// value after yielding stops, so overlapping renders never add to the same list.
    /// </summary>
    private int _renderGen;
    /// <summary>
    /// Last successful fetch. Re-sorting reads from here, and a failed reload leaves it unchanged.
    /// </summary>
    private List<RideSummaryDto> _raw = new();
    private const string SortPrefKey = "tracks_sort_online";
    private TrackSort.Option _sort = TrackSort.Load(SortPrefKey, TrackSort.Option.DateDesc);

    public TracksPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Crumbs.SetPath(
            (L.T("tab.home"),               () => Nav.GoHome(Navigation)),
            (L.T("tab.tracks"),             () => Nav.GoToSection(Navigation)),
            (L.T("tab.tracks.online_tracks"), null));
        BindableLayout.SetItemsSource(ListHost, _items);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Reload();
    }

    // Сначала показываем спиннер, потом работаем: сеть + сброс + рендер россыпями.
    private async Task Reload()
    {
        SetBusy(true);
        _items.Clear();
        EmptyLabel.IsVisible = false;
        SummaryLabel.Text = "";

        // Lets the spinner and the cleared list draw before the network call starts.
        await Task.Yield();

        List<RideSummaryDto>? rides;
        // Any exception is treated like a null result and shows the failure message.
        try { rides = await _api.GetRidesAsync(); }
        catch { rides = null; }

        if (rides is null)
        {
            SetBusy(false);
            EmptyLabel.Text = L.T("track.list.failed");
            EmptyLabel.IsVisible = true;
            return;
        }

        _raw = rides;
        await RenderSortedAsync();
        SetBusy(false);
    }

    // Перестроить список из _raw в текущем порядке сортировки, россыпями.
    private async Task RenderSortedAsync()
    {
        var gen = ++_renderGen;
        _items.Clear();
        var sorted = TrackSort.ApplyOnline(_raw, _sort);

        int i = 0;
        foreach (var r in sorted)
        {
            _items.Add(r);
            // Yields after every 8 items, so 20 rides yield after items 8 and 16. A superseded
            // render returns here, before the summary, and leaves the summary to the newer render.
            if (++i % 8 == 0) { await Task.Yield(); if (gen != _renderGen) return; }
        }

        EmptyLabel.IsVisible = _items.Count == 0;
        // The summary variant is chosen by unfinished rides: with 5 rides and 2 unfinished, the
        // unfinished count is included.
        if (_items.Count > 0)
        {
            double totalKm = sorted.Sum(r => r.DistanceKm);
            int unfinished = sorted.Count(r => !r.IsFinished);
            var kmText = UnitText.Km(totalKm, L.Unit(totalKm.ToString("F1", L.NumCulture), "unit.km"));
            SummaryLabel.Text = unfinished > 0
                ? L.F("track.summary_rec", _items.Count, kmText, unfinished)
                : L.F("track.summary", _items.Count, kmText);
        }
        else
        {
            SummaryLabel.Text = "";
        }
    }

    private async void OnSortClicked(object? sender, EventArgs e)
    {
        var opts = TrackSort.OnlineOptions;
        var labels = opts.Select(TrackSort.Label).ToArray();
        var choice = await DisplayActionSheet(L.T("track.sort.title"), L.T("common.cancel"), null, labels);
        // Sort changes, is saved and is re-rendered only when the chosen label maps back to one of
        // the online options.
        if (TrackSort.TryFromLabel(choice, opts, out var o))
        {
            _sort = o;
            TrackSort.Save(SortPrefKey, o);
            await RenderSortedAsync();
        }
    }

    // Открыть выбранный трек (только просмотр, без редактирования).
    private async void OnTrackTapped(object? sender, TappedEventArgs e)
    {
        // Each list row's binding context is the RideSummaryDto added to _items, which identifies
        // the tapped ride.
        if (sender is BindableObject bo && bo.BindingContext is RideSummaryDto r)
            await Nav.Push(Navigation, new TrackViewPage(_api, r));
    }

    private async void OnRefreshClicked(object? sender, EventArgs e) => await Reload();

    // Модалка: название → создаём локально и открываем на редактирование.
    private async void OnNewTrackClicked(object? sender, EventArgs e)
    {
        var store = IPlatformApplication.Current?.Services.GetService<LocalTrackStore>();
        if (store is null)
        {
            await DisplayAlert(L.T("track.new.title"), L.T("track.new.no_store"), L.T("common.ok"));
            return;
        }

        var name = await DisplayPromptAsync(
            L.T("track.new.title"),
            L.T("track.new.name"),
            L.T("track.new.create"),
            L.T("common.cancel"),
            L.T("track.new.placeholder"),
            maxLength: 80,
            keyboard: Keyboard.Text,
            initialValue: "Новый трек");
        // A null result means the prompt was cancelled, so no track is created.
        if (name is null) return;

        // A blank name falls back to the default title; otherwise the name is trimmed.
        var title = string.IsNullOrWhiteSpace(name) ? "Новый трек" : name.Trim();
        var baseUrl = "https://tracks.example/api";
        try
        {
            // A non-blank API base URL from remote config replaces the default. Any exception
            // while reading it is ignored and the default is kept.
            var rcfg = IPlatformApplication.Current?.Services.GetService<RemoteConfig>()?.Current.ApiBaseUrl;
            if (!string.IsNullOrWhiteSpace(rcfg)) baseUrl = rcfg;
        }
        catch { }
        await DisplayAlert(L.T("track.new.title"), L.T("track.new.note"), L.T("common.got_it"));
        var target = new NewLocalTrackTarget(store, title);
        // The editor starts with an empty point list and receives a target bound to the local
        // store and the chosen title.
        await Nav.Push(Navigation, new TrackEditPage(title, new List<RidePointDto>(), target, baseUrl));
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Nav.GoToSection(Navigation);
    }

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }
}
