/*
 * Shows one submitted map point on its own page, with labels filled from the point and a map
 * engine mounted into MapHost that draws a single marker there and zooms to it. Draw sets the
 * marker and camera; it runs on appearing, again after a short delay, and after each theme change.
 * A switch shows or hides neighbouring seed points, and tapping one reports its distance from this
 * point and may flag a likely duplicate. In moderation mode, the approve and reject buttons call
 * the API and pop the page when the call succeeds.
 */
using EucAppProject.Mobile.Services;


namespace EucAppProject.Mobile.Pages;

public partial class MapPointViewPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly EucAppProject.Shared.MapPointDto _pt;
    private readonly bool _moderation;

    private readonly EucAppProject.Mobile.Map.IMapEngine _map;
    private EucAppProject.Mobile.Map.MapTheme _theme;
    /// <summary>
    /// Draw passes this same id to AddOrUpdateMarker every time it runs, so each run targets one
    /// marker id.
    /// </summary>
    private const string PointMarkerId = "mpv-point";
    private const double PointZoom = 17;
    /// <summary>
    /// All nine flags false; the neighbours switch passes this when turned off and an all-true
    /// filter when turned on.
    /// </summary>
    private static readonly EucAppProject.Mobile.Map.SeedFilter NoSeed =
        new(false, false, false, false, false, false, false, false, false);

    public MapPointViewPage(ApiClient api, EucAppProject.Shared.MapPointDto pt, bool moderation = false)
    {
        _theme = EucAppProject.Mobile.Map.MapThemeStore.Current;
        InitializeComponent();
        EucAppProject.Mobile.Controls.LineIcon.Into(FitIconHost, "pin", "Accent", 24);
        _api = api;
        _pt = pt;
        _moderation = moderation;

        // A blank or whitespace title falls back to the localized generic point name; Draw applies
        // the same fallback to the marker label, using the kind name.
        TitleLabel.Text = string.IsNullOrWhiteSpace(pt.Title) ? L.T("map.kind.point") : pt.Title;
        // Points with a ReplacesId are edits and get their own subtitle; the creation time is
        // shown in local time as day.month hour:minute.
        SubtitleLabel.Text = pt.ReplacesId.HasValue
            ? L.F("map.point.sub_edit", pt.AuthorNick, pt.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm"))
            : L.F("map.point.sub", pt.AuthorNick, pt.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm"));
        if (!string.IsNullOrWhiteSpace(pt.Description))
        {
            DescrLabel.Text = pt.Description;
            DescrLabel.IsVisible = true;
        }
        KindLabel.Text = EucAppProject.Shared.PointKinds.NameOf(pt.Kind, L.Book);
        CoordLabel.Text = $"{MapPageText.F5(pt.Lat)}, {MapPageText.F5(pt.Lon)}";
        ModRow.IsVisible = moderation;

        // The default base URL is used unless remote config gives a non-blank value; any exception
        // while resolving the service keeps the default.
        var baseUrl = "https://app.example/api";
        try
        {
            var rc = IPlatformApplication.Current?.Services.GetService<RemoteConfig>();
            var u = rc?.Current.ApiBaseUrl;
            if (u != null && !string.IsNullOrWhiteSpace(u)) baseUrl = u;
        }
        catch { }
        // When no runtime is registered, a no-op runtime is passed instead.
        var rt = IPlatformApplication.Current?.Services.GetService<IWebViewRuntime>() ?? new WebViewRuntimeNoop();
        _map = EucAppProject.Mobile.Map.MapMount.Attach(MapHost, () => EucAppProject.Mobile.Map.MapEngineFactory.Create(baseUrl), rt);
        _map.ShowSeed();
        _map.SeedPointTapped += OnSeedPointTapped;
        try { ThemeButton.Text = EucAppProject.Mobile.Map.MapThemeStore.Glyph(_theme); } catch { }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try { _map.SetMapTextScale(RecordingSettings.MapTextScale); } catch { }
        // Draw runs now and again 300 ms later on the main thread, right after WakeMap, so the
        // marker and camera are set a second time once the map has been woken.
        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            MainThread.BeginInvokeOnMainThread(() => { _map.WakeMap(); Draw(); });
        });
        Draw();
    }

    private void Draw()
    {
        var center = new EucAppProject.Mobile.Map.GeoPoint(_pt.Lat, _pt.Lon, null, null);
        _map.AddOrUpdateMarker(new EucAppProject.Mobile.Map.MapMarker(PointMarkerId, center, MarkerKindFor(_pt.Kind),
            string.IsNullOrWhiteSpace(_pt.Title) ? EucAppProject.Shared.PointKinds.NameOf(_pt.Kind, L.Book) : _pt.Title, false, _pt.Kind));
        _map.SetCameraAsync(new EucAppProject.Mobile.Map.CameraPosition(center, PointZoom), false);
        // The status text appears only in moderation mode and is cleared otherwise.
        StatusLabel.Text = _moderation ? L.T("map.point.check") : "";
    }

    /// <summary>
    /// Any other kind string, null included, falls through to Spot.
    /// </summary>
    private static EucAppProject.Mobile.Map.MarkerKind MarkerKindFor(string kind) => kind switch
    {
        "charger_ev" => EucAppProject.Mobile.Map.MarkerKind.Charger,
        "danger" => EucAppProject.Mobile.Map.MarkerKind.Danger,
        "water" => EucAppProject.Mobile.Map.MarkerKind.Water,
        _ => EucAppProject.Mobile.Map.MarkerKind.Spot,
    };

    /// <summary>
    /// Same target as Draw, but animated, because the last argument is true here and false in Draw.
    /// </summary>
    private void OnFitClicked(object? sender, EventArgs e)
        => _map.SetCameraAsync(new EucAppProject.Mobile.Map.CameraPosition(new EucAppProject.Mobile.Map.GeoPoint(_pt.Lat, _pt.Lon, null, null), PointZoom), true);

    private void OnToggleThemeClicked(object? sender, EventArgs e)
    {
        _theme = EucAppProject.Mobile.Map.MapThemeStore.Next();
        try { ThemeButton.Text = EucAppProject.Mobile.Map.MapThemeStore.Glyph(_theme); } catch { }
        _map.SetTheme(_theme);
        // Redraws the marker and camera 350 ms after the theme switch, on the main thread.
        _ = Task.Run(async () => { await Task.Delay(350); MainThread.BeginInvokeOnMainThread(Draw); });
    }

    private void OnNeighborsToggled(object? sender, ToggledEventArgs e)
        => _map.SetSeedFilters(e.Value ? new EucAppProject.Mobile.Map.SeedFilter(true, true, true, true, true, true, true, true, true) : NoSeed);

    private async void OnSeedPointTapped(object? sender, EucAppProject.Mobile.Map.SeedPointTappedEventArgs e)
    {
        var kind = MapPageText.KindName(e.Kind);
        var distM = HaversineM(_pt.Lat, _pt.Lon, e.Point.Lat, e.Point.Lon);
        // Under 1000 m the distance shows as whole metres, otherwise as kilometres with one
        // decimal; for example 850 m gives 850 m, and 1234 m gives 1.2 km.
        var dist = distM < 1000 ? ScreenUnits.M(distM, "F0", false) : ScreenUnits.Km(distM / 1000, "0.0", false);
        var same = string.Equals(e.Kind, _pt.Kind, StringComparison.Ordinal);
        // The duplicate note is added only when both kinds match exactly and the points are less
        // than 100 m apart.
        var body = (string.IsNullOrWhiteSpace(e.Name) ? kind : kind + " · " + e.Name) + "\n\n" +
                   L.F("map.point.from", dist) + (same && distM < 100 ? "\n\n" + L.T("map.point.dup") : "");
        await DisplayAlert(L.T("map.point.neighbor"), body, L.T("common.ok"));
    }

    /// <summary>
    /// Haversine great-circle distance in metres on a sphere of radius 6,371,000 m; for example, a
    /// 0.001° latitude difference gives about 111 m.
    /// </summary>
    private static double HaversineM(double lat1, double lon1, double lat2, double lon2)
    {
        double rad = Math.PI / 180.0;
        double dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
        double x = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * 6371000.0 * Math.Atan2(Math.Sqrt(x), Math.Sqrt(1 - x));
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    private async void OnApproveClicked(object? sender, EventArgs e)
    {
        if (!await DisplayAlert(L.T("map.mod.approve"),
            _pt.ReplacesId.HasValue ? L.F("map.point.publish_ask_edit", _pt.Title) : L.F("map.point.publish_ask", _pt.Title),
            L.T("map.mod.publish"), L.T("common.cancel"))) return;
        // Both buttons stay disabled during the call; they are re-enabled only if it fails, since
        // success leaves the page.
        ApproveButton.IsEnabled = false; RejectButton.IsEnabled = false;
        if (!await _api.ApproveMapPointAsync(_pt.Id))
        {
            ApproveButton.IsEnabled = true; RejectButton.IsEnabled = true;
            await DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("map.mod.failed_body"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("common.done"), L.T("map.point.published"), L.T("common.ok"));
        await Navigation.PopAsync();
    }

    private async void OnRejectClicked(object? sender, EventArgs e)
    {
        var reason = await DisplayPromptAsync(L.T("map.mod.reject"), L.T("map.mod.reason"),
            L.T("map.mod.reject"), L.T("common.cancel"), null, maxLength: 300);
        // A null result means the prompt was cancelled; the trimmed reason must have at least two
        // characters, and the prompt caps input at 300.
        if (reason == null) return;
        reason = reason.Trim();
        if (reason.Length < 2) { await DisplayAlert(L.T("map.mod.reject"), L.T("map.mod.reason_short"), L.T("common.ok")); return; }
        ApproveButton.IsEnabled = false; RejectButton.IsEnabled = false;
        if (!await _api.RejectMapPointAsync(_pt.Id, reason))
        {
            ApproveButton.IsEnabled = true; RejectButton.IsEnabled = true;
            await DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("map.mod.failed_body"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("common.done"), L.T("map.mod.rejected"), L.T("common.ok"));
        await Navigation.PopAsync();
    }
}
