/*
 * Lists rides from either the on-device track store or the server API, chosen by a flag fixed at
 * construction, and opens a map preview for the tapped ride. OnAppearing loads the list once, and
 * the refresh button reloads it. LoadAsync binds the rows to the list host and writes a count,
 * empty or error text into the status label. A tap loads every point of that ride, rejects rides
 * with fewer than two points and pushes the preview page, while a busy flag drops further taps
 * until it finishes.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Pages;

// Track-Picker Lokal/Online — Liste im Dark-/Spine-Kartenstil,
// Tap öffnet die vorhandene Kartenvorschau (NavTrackPreviewPage). Lokal:
// vollständige Punkte direkt aus dem LocalTrackStore (kein Netzwerk, schneller,
// funktioniert im Flugmodus). Online: GetRidePointsAsync(-1) lädt alle.
public partial class NavTrackPickerPage : ContentPage
{
    // Anzeigezeile: Name + Meta-Zeile (Datum/Distanz/Punkte) + Id, in
    // LoadLocalAsync/LoadOnlineAsync aufgebaut, in LoadAsync an die Stack-Liste.
    public sealed record PickRow(string Title, string Subtitle, Guid Id);

    private readonly ApiClient _api;
    private readonly bool _local;
    /// <summary>
    /// Keeps the last loaded rows so the tap handler can restore the count text after a track has
    /// loaded.
    /// </summary>
    private List<PickRow> _rows = new();
    private bool _loadedOnce, _busy;

    public NavTrackPickerPage(ApiClient api, bool local)
    {
        InitializeComponent();
        _api = api;
        _local = local;
        HeaderTitle.Text = local
            ? L.T("navpick.title.local")
            : L.T("navpick.title.online");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing fires again when the preview page is popped; the flag keeps the current list
        // then, so only the refresh button reloads.
        if (_loadedOnce) return;
        _loadedOnce = true;
        await LoadAsync();
    }

    private async void OnRefreshClicked(object? sender, EventArgs e) => await LoadAsync();

    // Lädt die Fahrtenliste je nach Quelle in die Stack-Liste.
    private async Task LoadAsync()
    {
        StatusLabel.Text = L.T("navpick.loading.list");
        try
        {
            var list = _local ? await LoadLocalAsync() : await LoadOnlineAsync();
            _rows = list;
            BindableLayout.SetItemsSource(ListHost, list);
            StatusLabel.Text = list.Count == 0
                ? (_local ? L.T("navpick.empty.local") : L.T("navpick.empty.online"))
                : L.F("navpick.count", list.Count);
        }
        catch (Exception ex)
        {
            // The previous rows stay bound on failure, because the items source is replaced only
            // after a successful load.
            StatusLabel.Text = L.F("navpick.list.failed", ex.Message);
        }
    }

    private async Task<List<PickRow>> LoadLocalAsync()
    {
        var store = IPlatformApplication.Current?.Services.GetService<LocalTrackStore>();
        // Without a registered store the page shows the empty-local message instead of failing.
        if (store is null) return new List<PickRow>();
        var rides = await store.GetRidesAsync();
        var counts = await store.GetAllPointCountsAsync();
        var list = new List<PickRow>();
        foreach (var r in rides)
        {
            // Rides whose LocalId is not a Guid are skipped, because the tap handler looks their
            // points up by that Guid.
            if (!Guid.TryParse(r.LocalId, out var gid)) continue;
            // A ride missing from the count map shows 0 points; only the first tuple item is used
            // as the count.
            var pts = counts.TryGetValue(r.LocalId, out var c) ? c.Item1 : 0;
            var title = string.IsNullOrWhiteSpace(r.Title) ? L.T("track.local.untitled") : r.Title;
            var sub = L.F("navpick.row.local", r.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), pts);
            list.Add(new PickRow(title, sub, gid));
        }
        return list;
    }

    private async Task<List<PickRow>> LoadOnlineAsync()
    {
        // A null response counts as an empty ride list.
        var rides = await _api.GetRidesAsync() ?? new List<RideSummaryDto>();
        return rides.Select(r =>
        {
            var title = string.IsNullOrWhiteSpace(r.Title) ? L.T("track.local.untitled") : r.Title;
            // Distance is shown with one decimal, e.g. 12.34 km becomes "12.3".
            var sub = L.F("navpick.row.online", r.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), r.DistanceKm.ToString("0.0"), r.PointCount);
            return new PickRow(title, sub, r.Id);
        }).ToList();
    }

    // Tap auf Zeile → Vollread-Punkte laden → dieselbe Kartenvorschau wie Ride-Detail.
    private async void OnRowTapped(object? sender, TappedEventArgs e)
    {
        if (_busy) return;
        if ((sender as BindableObject)?.BindingContext is not PickRow row) return;
        // The flag is set only after both checks pass, so an ignored tap never leaves the page
        // blocked.
        _busy = true;
        StatusLabel.Text = L.F("navpick.loading.track", row.Title);
        try
        {
            List<RidePointDto>? pts;
            if (_local)
            {
                var store = IPlatformApplication.Current?.Services.GetService<LocalTrackStore>();
                var local = store is null ? new List<LocalPoint>() : await store.GetAllPointsAsync(row.Id);
                // Local points carry no values for the seventh and ninth DTO fields, so those stay
                // null.
                pts = local.Select(p => new RidePointDto(p.Seq, p.Lat, p.Lon, p.SpeedKmh, p.AccuracyM, p.TsUtc, null, p.Marker, null)).ToList();
            }
            else
            {
                pts = await _api.GetRidePointsAsync(row.Id, -1); // -1 = alle Punkte
            }

            // A single point cannot draw a route; the early return still runs the finally block
            // and clears the busy flag.
            if (pts is null || pts.Count < 2) // Minimum ≥2
            {
                StatusLabel.Text = L.T("navpick.few_points");
                return;
            }

            StatusLabel.Text = L.F("navpick.count", _rows.Count);
            // The ride id goes into the third argument for local rides and the fourth for online
            // ones, leaving the other null.
            await Nav.Push(Navigation, _local
                ? new NavTrackPreviewPage(row.Title, pts, row.Id, null)
                : new NavTrackPreviewPage(row.Title, pts, null, row.Id));
        }
        catch (Exception ex)
        {
            StatusLabel.Text = L.F("navpick.track.failed", ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();
}
