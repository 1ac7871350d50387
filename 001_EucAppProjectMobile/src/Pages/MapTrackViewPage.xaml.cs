/*
 * Shows one community map track on an embedded map and lets the user ride it or, in moderation
 * mode, approve or reject it. The constructor fills the header labels and mounts a map engine.
 * OnAppearing loads the points from the API once and caches them, and DrawTrack and ComputeMetrics
 * both read that cache. DrawTrack runs again after a theme switch, so each map element is sent
 * with the same id every time. The ride and moderation handlers use the same cached points and
 * track id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class MapTrackViewPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Guid _trackId;
    private readonly string _title;
    private readonly bool _moderation;
    private readonly IMapEngine _map;
    /// <summary>
    /// Starts from the stored theme; OnToggleThemeClicked replaces it with the value
    /// MapThemeStore.Next returns.
    /// </summary>
    private MapTheme _theme = MapThemeStore.Current;

    /// <summary>
    /// DrawTrack passes these same ids on every call, so a redraw targets the same map objects.
    /// </summary>
    private const string TrackLineId = "mt-track";
    private const string StartMarkerId = "mt-start";
    private const string FinishMarkerId = "mt-finish";

    /// <summary>
    /// Holds the points as map coordinates, parallel to _raw: index i in one matches index i in the
    /// other. Both lists stay empty until a load succeeds.
    /// </summary>
    private List<GeoPoint> _points = new();
    private List<MapTrackPointDto> _raw = new();

    public MapTrackViewPage(ApiClient api, Guid trackId, string title, string? subtitle = null,
        string? descr = null, bool moderation = false)
    {
        InitializeComponent();
        LineIcon.Into(FitIconHost, "auto_fit", "Accent", 24);
        _api = api; _trackId = trackId;
        // A blank title falls back to a localized default, which then also appears in the publish
        // prompt and the ride session.
        _title = string.IsNullOrWhiteSpace(title) ? L.T("journal.track_default") : title;
        _moderation = moderation;

        TitleLabel.Text = _title;
        SubtitleLabel.Text = subtitle ?? L.T("map.track.community");
        if (!string.IsNullOrWhiteSpace(descr)) { DescrLabel.Text = descr; DescrLabel.IsVisible = true; }

        // модератор видит кнопки одобрения/отклонения
        ModRow.IsVisible = moderation;

        var baseUrl = "https://backend.example/api";
        // Keeps the built-in base URL unless remote config supplies a non-blank one; any exception
        // while reading the config leaves the default in place.
        try { var rc = IPlatformApplication.Current?.Services.GetService<RemoteConfig>(); if (rc?.Current.ApiBaseUrl is { } b && !string.IsNullOrWhiteSpace(b)) baseUrl = b!; } catch { }
        // Without a registered web view runtime, a no-op runtime is used instead.
        var webView = IPlatformApplication.Current?.Services.GetService<IWebViewRuntime>()
                   ?? new WebViewRuntimeNoop();
        _map = MapMount.Attach(MapHost, () => MapEngineFactory.Create(baseUrl), webView);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance so a text-scale setting changed elsewhere takes effect; errors
        // are ignored.
        try { _map.SetMapTextScale(RecordingSettings.MapTextScale); } catch { }
        // Wakes the map 300 ms later on the main thread without awaiting it, so loading starts at
        // once.
        _ = Task.Run(async () => { await Task.Delay(300); MainThread.BeginInvokeOnMainThread(() => _map.WakeMap()); });
        // Loads only while nothing is cached; a failed load leaves _raw empty, so the next
        // appearance tries again.
        if (_raw.Count == 0) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        Busy.IsVisible = true;
        StatusLabel.Text = L.T("map.track.loading");
        var pts = await _api.GetMapTrackPointsAsync(_trackId);
        Busy.IsVisible = false;

        // A null result and an empty list are handled the same way: a failure message is shown and
        // riding is hidden.
        if (pts is null || pts.Count == 0)
        {
            StatusLabel.Text = L.T("map.track.load_failed");
            RideButton.IsVisible = false;
            return;
        }

        _raw = pts;
        _points = pts.Select(p => new GeoPoint(p.Lat, p.Lon, p.GapReason)).ToList();
        DrawTrack();
        ComputeMetrics();
        // Riding needs at least two points, the same limit OnRideClicked checks.
        RideButton.IsVisible = _points.Count >= 2;
        StatusLabel.Text = "";
    }

    private void DrawTrack()
    {
        // With a single point, only the start marker is drawn, with no line and no finish marker.
        if (_points.Count == 0) return;
        if (_points.Count >= 2)
            _map.AddOrUpdatePolyline(new MapPolyline(TrackLineId, _points, true));
        _map.AddOrUpdateMarker(new MapMarker(StartMarkerId, _points[0], MarkerKind.Start, L.T("map.start")));
        if (_points.Count >= 2)
            _map.AddOrUpdateMarker(new MapMarker(FinishMarkerId, _points[^1], MarkerKind.Finish, L.T("map.finish")));

        // именные маркеры заездов вдоль линии
        for (var i = 0; i < _raw.Count; i++)
        {
            // Only points that carry a marker get one, and its id uses the point index: point 5
            // becomes "mtmk:5" on every redraw. Points without a marker are skipped.
            var m = _raw[i].Marker;
            if (string.IsNullOrEmpty(m)) continue;
            _map.AddOrUpdateMarker(new MapMarker($"mtmk:{i}",
                new GeoPoint(_raw[i].Lat, _raw[i].Lon),
                TrackMarkerVisuals.KindFor(m), TrackMarkers.NameOf(m, L.Book)));
        }

        // Fits the camera to all points without animation; the fit button does the same with
        // animation.
        var (c, z) = CameraFit.Fit(_points);
        _ = _map.SetCameraAsync(new CameraPosition(c, z), false);
    }

    private void ComputeMetrics()
    {
        double dist = 0;
        // Adds the great-circle distance of each consecutive pair, so 3 points give 2 segments;
        // points with a gap reason are included too.
        for (var i = 1; i < _points.Count; i++)
            dist += HaversineKm(_points[i - 1].Lat, _points[i - 1].Lon, _points[i].Lat, _points[i].Lon);
        var markers = _raw.Count(p => !string.IsNullOrEmpty(p.Marker));
        DistLabel.Text = ScreenUnits.Km(dist, "F2");
        PointsLabel.Text = _points.Count.ToString();
        // Zero markers shows localized text instead of "0".
        MarkersLabel.Text = markers > 0 ? markers.ToString() : L.T("map.track.no_markers");
    }

    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        // Mean Earth radius in km. For example, one degree of latitude at equal longitude gives
        // 6371 × π/180 ≈ 111.19 km.
        const double R = 6371.0;
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private void OnFitTrackClicked(object? sender, EventArgs e)
    {
        if (_points.Count == 0) return;
        var (c, z) = CameraFit.Fit(_points);
        _ = _map.SetCameraAsync(new CameraPosition(c, z), true);
    }

    private void OnToggleThemeClicked(object? sender, EventArgs e)
    {
        // Advances the stored theme and returns the new one.
        _theme = MapThemeStore.Next();
        try { ThemeButton.Text = MapThemeStore.Glyph(_theme); } catch { }
        _map.SetTheme(_theme);
        // стиль подгружается лениво — переотправить трек, когда он наверняка готов
        _ = Task.Run(async () => { await Task.Delay(350);
            MainThread.BeginInvokeOnMainThread(DrawTrack); });
    }

    private async void OnBackClicked(object? sender, EventArgs e)
        => await Navigation.PopAsync();

    private async void OnRideClicked(object? sender, EventArgs e)
    {
        // Needs at least two points to ride.
        if (_raw.Count < 2)
        {
            await DisplayAlert(L.T("tab.tracks.navigation"), L.T("map.track.few_points"), L.T("common.ok"));
            return;
        }
        var pts = new List<RidePointDto>(_raw.Count);
        for (var i = 0; i < _raw.Count; i++)
        {
            var p = _raw[i];
            // Each point is stamped with its index as sequence number, the current UTC time, its
            // gap reason and its marker; the other fields are null.
            pts.Add(new RidePointDto(i, p.Lat, p.Lon, null, null, DateTime.UtcNow, p.GapReason, p.Marker, null));
        }
        // Resolves the base URL the same way the constructor does.
        var baseUrl = "https://backend.example/api";
        try { var rc = IPlatformApplication.Current?.Services.GetService<RemoteConfig>(); if (rc?.Current.ApiBaseUrl is { } b && !string.IsNullOrWhiteSpace(b)) baseUrl = b!; } catch { }
        await NavigationSession.StartAsync(this, Navigation, _title, pts, baseUrl);
    }

    // ===== Модерация =====

    private async void OnApproveClicked(object? sender, EventArgs e)
    {
        if (!await DisplayAlert(L.T("map.mod.approve"),
            L.F("map.track.publish_ask", _title), L.T("map.mod.publish"), L.T("common.cancel"))) return;

        // Both buttons are disabled while the request runs and are re-enabled only if it fails.
        ApproveButton.IsEnabled = RejectButton.IsEnabled = false;
        if (!await _api.ApproveMapTrackAsync(_trackId))
        {
            ApproveButton.IsEnabled = RejectButton.IsEnabled = true;
            await DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("map.mod.failed_body"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("common.done"), L.T("map.track.published"), L.T("common.ok"));
        // On success, the page closes.
        await Navigation.PopAsync();
    }

    private async void OnRejectClicked(object? sender, EventArgs e)
    {
        var reason = await DisplayPromptAsync(L.T("map.mod.reject"), L.T("map.mod.reason"),
            L.T("map.mod.reject"), L.T("common.cancel"), maxLength: 300);
        // A null result means the prompt was cancelled.
        if (reason is null) return;
        reason = reason.Trim();
        // The reason is checked after trimming: " a " becomes "a" and is refused.
        if (reason.Length < 2)
        {
            await DisplayAlert(L.T("map.mod.reject"), L.T("map.mod.reason_short"), L.T("common.ok"));
            return;
        }
        ApproveButton.IsEnabled = RejectButton.IsEnabled = false;
        if (!await _api.RejectMapTrackAsync(_trackId, reason))
        {
            ApproveButton.IsEnabled = RejectButton.IsEnabled = true;
            await DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("map.mod.failed_body"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("common.done"), L.T("map.mod.rejected"), L.T("common.ok"));
        await Navigation.PopAsync();
    }
}
