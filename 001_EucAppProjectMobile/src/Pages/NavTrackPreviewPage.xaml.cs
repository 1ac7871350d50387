/*
 * Previews a ride track on a map before navigation starts. The constructor converts the DTO points
 * to geo points once and mounts a map engine. It fills the subtitle with the summed track length
 * in km, the point count, and a local or online label chosen by whether a local ride id was given.
 * Drawing waits until the page appears. Go hands the original points and both ids to
 * NavigationSession.
 */
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Aperçu d’un tracé sur la carte avant de lancer la navigation :
/// départ, arrivée, distance, nombre de points et bascule du thème de carte.
/// </summary>
public partial class NavTrackPreviewPage : ContentPage
{
    private readonly IMapEngine _map;
    private readonly string _title;
    private readonly List<RidePointDto> _pts;
    /// <summary>
    /// Built once from _pts and used for both drawing and length; index 0 is the start and the last
    /// index is the finish.
    /// </summary>
    private readonly List<GeoPoint> _geo;
    private readonly Guid? _localRideId, _serverRideId;
    /// <summary>
    /// Starts from the shared store; each toggle then takes the store's next theme.
    /// </summary>
    private MapTheme _theme = MapThemeStore.Current;
    private const string TrackLineId = "preview_track";

    public NavTrackPreviewPage(string title, List<RidePointDto> pts,
        Guid? localRideId = null, Guid? serverRideId = null)
    {
        InitializeComponent();
        _title = title; _pts = pts;
        _geo = pts.Select(p => new GeoPoint(p.Lat, p.Lon)).ToList();
        _localRideId = localRideId; _serverRideId = serverRideId;

        // Faute de runtime WebView enregistré, on se rabat sur
        // l’implémentation nulle.
        var rt = Microsoft.Maui.IPlatformApplication.Current?.Services
                     .GetService<IWebViewRuntime>()
                 ?? new WebViewRuntimeNoop();
        _map = MapMount.Attach(MapHost,
            () => MapEngineFactory.Create(NavigationSession.ResolveMapBaseUrl()),
            rt);

        TitleLabel.Text = title;
        // Formatted with "0.0", so a track of 1234 m shows as "1.2".
        var km = LengthM(_geo) / 1000.0;
        SubLabel.Text = L.F("navprev.sub",
            km.ToString("0.0"),
            pts.Count,
            localRideId.HasValue ? L.T("navprev.kind.local") : L.T("navprev.kind.online"));
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Dessine le tracé après un court délai, sur le thread UI.
        _ = Task.Run(async () =>
        {
            // The 300 ms wait runs off the UI thread, and the map calls are then posted back to
            // the main thread.
            await Task.Delay(300);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The map is woken before any shapes are added.
                _map.WakeMap();
                DrawTrack();
            });
        });
    }

    private void DrawTrack()
    {
        // An empty track draws nothing and leaves the camera unchanged.
        if (_geo.Count == 0)
            return;
        // A single point gets only the start marker, with no polyline and no finish marker.
        if (_geo.Count >= 2)
            _map.AddOrUpdatePolyline(new MapPolyline(TrackLineId, _geo, IsAccent: true));
        _map.AddOrUpdateMarker(new MapMarker("preview_start", _geo[0],
            MarkerKind.Start, L.T("map.start")));
        if (_geo.Count >= 2)
            _map.AddOrUpdateMarker(new MapMarker("preview_finish", _geo[^1],
                MarkerKind.Finish, L.T("map.finish")));

        // The camera is fitted to all points, passing 0.6 to CameraFit. The returned task is
        // discarded, so its failures go unobserved.
        var (center, zoom) = CameraFit.Fit(_geo, 0.6);
        _ = _map.SetCameraAsync(new CameraPosition(center, zoom), animated: false);
    }

    private void OnToggleThemeClicked(object sender, EventArgs e)
    {
        _theme = MapThemeStore.Next();
        _map.SetTheme(_theme);
        // Errors while updating the glyph are swallowed, so the theme switch still applies.
        try { ThemeButton.Text = MapThemeStore.Glyph(_theme); } catch { }
    }

    private async void OnGoClicked(object sender, EventArgs e) =>
        await NavigationSession.StartAsync(
            this, Navigation, _title, _pts,
            NavigationSession.ResolveMapBaseUrl(),
            _localRideId, _serverRideId);

    private async void OnBackClicked(object sender, EventArgs e) =>
        await Navigation.PopAsync();

    /// <summary>
    /// Adds up haversine distances between consecutive points on a sphere of radius 6371000 m, and
    /// returns 0 for fewer than two points. For example, two points 0.01° of latitude apart give
    /// 0.0001745 rad, which is about 1112 m.
    /// </summary>
    private static double LengthM(List<GeoPoint> g)
    {
        double d = 0;
        for (int i = 1; i < g.Count; i++)
        {
            var dLat = (g[i].Lat - g[i - 1].Lat) * Math.PI / 180.0;
            var dLon = (g[i].Lon - g[i - 1].Lon) * Math.PI / 180.0;
            var lat1 = g[i - 1].Lat * Math.PI / 180.0;
            var lat2 = g[i].Lat * Math.PI / 180.0;
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                  + Math.Cos(lat1) * Math.Cos(lat2)
                  * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            d += 6371000.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
        return d;
    }
}
