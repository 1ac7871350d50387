/*
 * Runs navigation along a recorded track. The constructor builds a TrackNavigator over the ride
 * points, mounts the map engine and subscribes to the navigator's events. OnAppearing then asks
 * for the travel direction, location permission, voice and battery settings, and starts GPS.
 * Navigator events arrive off the UI thread and are marshalled to MainThread to update the labels,
 * the map position and the finish overlay. A marker tap either tags a nearby track point or
 * inserts a new point, then saves the change to the local store or the server. The _leaving flag
 * decides whether leaving the page stops navigation or leaves it running.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Pages;

public partial class TrackNavigatePage : ContentPage
{
    /// <summary>
    /// Fixed map ids, so repeated DrawTrack calls replace the line and the start/finish pins
    /// instead of adding copies.
    /// </summary>
    private const string TrackLineId = "nav-track";
    private const string StartId = "nav-start";
    private const string FinishId = "nav-finish";

    private readonly IMapEngine _map;
    private MapTheme _theme;
    private readonly TrackNavigator _nav;
    /// <summary>
    /// The caller's list itself, not a copy, so marker edits and inserted points made here are
    /// visible to the caller too.
    /// </summary>
    private readonly List<RidePointDto> _points;
    /// <summary>
    /// Kept parallel to _points: index i refers to the same point in both lists, so every insertion
    /// must go into both.
    /// </summary>
    private readonly List<GeoPoint> _geo;
    private bool _started;
    private bool _leaving;
    private readonly IBatteryOptimization _battery;
    private readonly Guid? _localRideId;
    private readonly Guid? _serverRideId;
    /// <summary>
    /// Written by OnNavFix on the navigator's thread and read by marker placement; it stays null
    /// until the first fix arrives.
    /// </summary>
    private TrackNavigator.GeoFix? _lastFix;
    /// <summary>
    /// A fix within this many metres of the track tags an existing point; a fix farther away gets a
    /// new point of its own.
    /// </summary>
    private const double NearAttachM = 20;
    /// <summary>
    /// Ids of the marker pins currently on the map, used to remove pins whose points are no longer
    /// marked.
    /// </summary>
    private readonly HashSet<string> _navPinIds = new();

    /// <summary>
    /// Tracks points inserted into _points, which the navigator's own indexes do not include.
    /// </summary>
    private readonly NavIndexMap _navMap;

    private void OnToggleThemeClicked(object? sender, EventArgs e)
    {
        _theme = MapThemeStore.Next();
        _map.SetTheme(_theme);
        // Theme switching still works if setting the button glyph throws.
        try { ThemeButton.Text = MapThemeStore.Glyph(_theme); } catch { }
    }

    /// <summary>
    /// Converts a navigator point index into an index in _points, taking into account the points
    /// inserted so far.
    /// </summary>
    private int PageIdx(int navIdx) => _navMap.ToPage(navIdx);

    public TrackNavigatePage(string title, List<RidePointDto> points, string? mapBaseUrl,
        Guid? localRideId = null, Guid? serverRideId = null)
    {
        _theme = MapThemeStore.Current;
        // May be null when the service is not registered; MaybePromptBatteryFirstTimeAsync checks
        // for that.
        _battery = IPlatformApplication.Current?.Services.GetService<IBatteryOptimization>();
        InitializeComponent();
        EucAppProject.Mobile.Controls.LineIcon.Into(FitIconHost, "auto_fit", "Accent", 24);
        TitleLabel.Text = string.IsNullOrWhiteSpace(title) ? L.T("tab.tracks.navigation") : title;

        _points = points;
        _geo = points.Select(p => new GeoPoint(p.Lat, p.Lon)).ToList();
        _nav = new TrackNavigator(points);

        // Sized to the original point count, before any insertions.
        _navMap = new NavIndexMap(points.Count);

        SubLabel.Text = L.F("track.nav.route_len", ScreenUnits.Km(_nav.TotalM / 1000.0));

        // Falls back to a no-op runtime so MapMount.Attach always gets one.
        var wvSvc = IPlatformApplication.Current?.Services.GetService<IWebViewRuntime>()
            ?? new WebViewRuntimeNoop();
        _map = MapMount.Attach(MapHost, () => MapEngineFactory.Create(mapBaseUrl), wvSvc);

        // Finished is the only handler removed again, in StopAll.
        _nav.StateChanged += OnNavState;
        _nav.Spoke += OnNavSpoke;
        _nav.FixReceived += OnNavFix;
        _nav.Finished += OnNavFinishedRide;
        _nav.GpsLostChanged += OnGpsLostChanged;

        _localRideId = localRideId;
        _serverRideId = serverRideId;
        // The marker panel is shown only when there is a ride id to save markers against.
        MarkerPanelCtl.IsVisible = localRideId.HasValue || serverRideId.HasValue;
        MarkerPanelCtl.KindChosen += OnMarkerKindChosen;
    }

    private async void OnMarkerKindChosen(object? sender, string kind)
    {
        if (_lastFix is not { } f)
        {
            StatusLabel.Text = L.T("track.nav.no_fix");
            return;
        }

        var tappedName = TrackMarkers.NameOf(kind, L.Book);

        bool inverted = false;
        // Turn markers depend on the direction of travel. When riding the track backwards (dir <
        // 0), the mirrored kind is stored, and inverted makes the status name both the tapped kind
        // and the stored kind.
        if (kind == "turn_left" || kind == "turn_right")
        {
            var dir = _nav.Direction;
            if (dir == 0)
            {
                StatusLabel.Text = L.T("track.nav.no_dir");
                return;
            }

            if (dir < 0)
            {
                kind = TrackMarkers.Mirror(kind);
                inverted = true;
            }
        }

        var loc = _nav.Locate(f.Lat, f.Lon);

        // The duplicate check looks at the projected distance and, when the marker will attach to
        // a point, also at that point's distance. The NaN guard skips the second check when CumAt
        // gives no value.
        double firstM = (loc.OffTrackM <= NearAttachM) ? _nav.CumAt(loc.Item5) : loc.Dist;
        if (_nav.HasMarkerNear(loc.Dist, kind) ||
            (!double.IsNaN(firstM) && _nav.HasMarkerNear(firstM, kind)))
        {
            StatusLabel.Text = L.F("track.nav.marker_exists", tappedName);
            return;
        }

        bool saved = false;
        string where;
        // Example: 12 m off the track tags point Item5, while 35 m off the track inserts a new
        // point at the projected position.
        if (loc.OffTrackM <= NearAttachM)
        {
            var n   = loc.Item5;
            var pg  = PageIdx(n);
            var po  = _points[pg];

            _points[pg] = po with { Marker = kind };
            // The navigator takes its own index n, while _points is updated at the mapped page
            // index pg.
            _nav.AddMarkerAt(n, kind);
            RefreshNavMarkerPins();
            where = L.F("track.nav.where_point", pg + 1);

            try
            {
                if (_localRideId is Guid localId)
                {
                    // Counts as saved only when the update reports at least one changed row.
                    if (IPlatformApplication.Current?.Services.GetService<LocalTrackStore>() is { } store)
                        saved = await store.UpdateMarkerByLocalIdAsync(localId, po.Seq, kind) > 0;
                }
                else if (_serverRideId is Guid serverId &&
                         IPlatformApplication.Current?.Services.GetService<ApiClient>() is { } api)
                    saved = await api.SetPointMarkerAsync(serverId, po.Seq, kind);
            }
            catch { }
        }
        else
        {
            // Example: if SegIdx maps to page 7 and _points[7].Seq is 40, the new point goes in at
            // index 8 with Seq 41. The later points, previously 41 and 42, become 42 and 43.
            var before   = PageIdx(loc.SegIdx);
            var after    = before + 1;
            var afterSeq = _points[before].Seq;

            for (int j = after; j < _points.Count; j++)
                _points[j] = _points[j] with { Seq = _points[j].Seq + 1 };

            var np = new RidePointDto(
                afterSeq + 1, loc.Lat, loc.Lon, null, null,
                DateTime.UtcNow, Marker: kind);
            _points.Insert(after, np);
            _geo.Insert(after, new GeoPoint(loc.Lat, loc.Lon));
            // Without this, later PageIdx calls would point one element too early for indexes past
            // the insertion.
            _navMap.NoteInsert(after);
            // An inserted point has no navigator index, so the navigator gets the marker by
            // distance along the route.
            _nav.AddMarkerAtDistance(loc.Dist, kind);
            RefreshNavMarkerPins();
            where = L.T("track.nav.where_new");

            try
            {
                if (_localRideId is Guid localId)
                {
                    if (IPlatformApplication.Current?.Services.GetService<LocalTrackStore>() is { } store)
                    {
                        // The store receives the Seq of the preceding point; saved becomes true
                        // only if the call does not throw.
                        await store.InsertMarkerPointByLocalIdAsync(localId, afterSeq, loc.Lat, loc.Lon, kind, np.Ts);
                        saved = true;
                    }
                }
                else if (_serverRideId is Guid serverId &&
                         IPlatformApplication.Current?.Services.GetService<ApiClient>() is { } api)
                    saved = await api.InsertMarkerPointAsync(serverId, afterSeq, loc.Lat, loc.Lon, kind);
            }
            catch { }
        }

        // Three outcomes: saved as tapped, saved with a mirrored kind (naming both kinds), or not
        // saved.
        StatusLabel.Text = saved
            ? (inverted
                ? L.F("track.nav.marker_placed_norm", tappedName, where, TrackMarkers.NameOf(kind, L.Book))
                : L.F("track.nav.marker_placed", tappedName, where))
            : L.F("track.nav.marker_unsaved", tappedName);
    }

    /// <summary>
    /// Pin ids are based on the index in _points, so an insertion renumbers the pins after it. For
    /// example, tmk:9 becomes tmk:10, and the old tmk:9 is removed unless point 9 is still marked.
    /// </summary>
    private void RefreshNavMarkerPins()
    {
        var keep = new HashSet<string>();
        for (int i = 0; i < _points.Count; i++)
        {
            var mk = _points[i].Marker;
            if (string.IsNullOrEmpty(mk)) continue;
            var pinId = "tmk:" + i;
            keep.Add(pinId);
            _map.AddOrUpdateMarker(new MapMarker(
                pinId, _geo[i],
                TrackMarkerVisuals.KindFor(mk),
                TrackMarkers.NameOf(mk, L.Book)));
        }
        foreach (var old in _navPinIds)
            if (!keep.Contains(old))
                _map.RemoveMarker(old);

        // From here on, the set holds exactly the pins drawn in this pass.
        _navPinIds.Clear();
        foreach (var id in keep) _navPinIds.Add(id);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Shortly after attach: wake the map and draw the track.
        _ = Task.Run(async () =>
        {
            // Runs on every appearance, including the return from the settings page, and redraws
            // after a 300 ms delay on the main thread.
            await Task.Delay(300);
            MainThread.BeginInvokeOnMainThread(() => { _map.WakeMap(); DrawTrack(); });
        });
        // Only the first appearance runs the setup below; later ones just reapply the
        // keep-screen-on setting, which may have changed meanwhile.
        if (_started)
        {
            try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = NavigationSettings.NavKeepScreenOn; } catch { }
            return;
        }
        _started = true;

        var dirFwd = L.T("track.nav.dir_fwd");
        var dirBack = L.T("track.nav.dir_back");
        var choice = await DisplayActionSheet(
            L.T("track.nav.where_to"), null, null, dirFwd, dirBack);
        // Anything other than the backward choice, including a dismissed sheet, means forward.
        _nav.SetDirection(choice == dirBack ? -1 : +1);

        try
        {
            // Exceptions from the permission API are swallowed and startup continues.
            var perm = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>();
            if (perm != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
                perm = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.LocationWhenInUse>();
            if (perm != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
            {
                StatusLabel.Text = L.T("track.nav.no_perm");
                await DisplayAlert(L.T("tab.tracks.navigation"), L.T("track.nav.no_perm_body"), L.T("common.ok"));
                return;
            }
        }
        catch { }

        // The voice check only warns the user; navigation still starts when no usable engine is
        // found.
        var (voiceOk, voiceCount) = await TrackNavigator.CheckVoiceAsync();
        if (!voiceOk)
        {
            var title = L.T("voice.tnav.title");
            var body = voiceCount == 0
                ? L.T("voice.tnav.no_engine")
                : L.T("voice.tnav.no_russian");
            await DisplayAlert(title, body, L.T("common.got_it"));
        }

        await MaybePromptBatteryFirstTimeAsync();

        if (!await _nav.StartAsync(externalGps: false))
        {
            StatusLabel.Text = L.T("track.nav.gps_failed");
            return;
        }
        try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = NavigationSettings.NavKeepScreenOn; } catch { }
        StatusLabel.Text = L.T("track.nav.started");
    }

    /// <summary>
    /// The battery prompt is shown at most once per install.
    /// </summary>
    private const string PrefNavBatteryPrompted = "nav_battery_prompted";

    private async Task MaybePromptBatteryFirstTimeAsync()
    {
        if (_battery == null || !_battery.IsSupported) return;
        if (_battery.IsIgnoringBatteryOptimizations()) return;
        if (Preferences.Get(PrefNavBatteryPrompted, false)) return;
        // The flag is set before the dialog, so choosing later also counts as prompted.
        Preferences.Set(PrefNavBatteryPrompted, true);

        if (await DisplayAlert(
                L.T("track.nav.bg_title"),
                L.T("track.nav.bg_body"),
                L.T("track.nav.bg_allow"), L.T("common.later")))
        {
            try { _battery.RequestIgnore(); } catch { }
        }
    }

    private void DrawTrack()
    {
        // A single point gets only the start pin, because a line and a finish pin need at least
        // two points.
        if (_geo.Count == 0) return;
        if (_geo.Count >= 2)
            _map.AddOrUpdatePolyline(new MapPolyline(TrackLineId, _geo));
        _map.AddOrUpdateMarker(new MapMarker(StartId, _geo[0], MarkerKind.Start, L.T("map.start")));
        if (_geo.Count >= 2)
            _map.AddOrUpdateMarker(new MapMarker(FinishId, _geo[^1], MarkerKind.Finish, L.T("map.finish")));
        RefreshNavMarkerPins();

        var (center, zoom) = CameraFit.Fit(_geo, padding: 0.60);
        _ = _map.SetCameraAsync(new CameraPosition(center, zoom), false);
    }

    private void OnNavState(object? sender, NavSnapshot s)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            RemainLabel.Text = ScreenUnits.Dist950(s.RemainingM);
            SpeedLabel.Text = ScreenUnits.Kmh(s.SpeedKmh);
            OffsetLabel.Text = ScreenUnits.M(s.OffsetM);
            // Off-track offsets turn red; otherwise the colour comes from the AccentBright app
            // resource.
            OffsetLabel.TextColor = s.OffTrack
                ? EucAppProject.Mobile.Controls.Ui.Red
                : (Microsoft.Maui.Graphics.Color)Microsoft.Maui.Controls.Application.Current!.Resources["AccentBright"];

            if (s.NextMarker is { } next)
            {
                NextLabel.Text = L.F("track.nav.next", next, ScreenUnits.Dist950(s.NextMarkerM));
                NextLabel.IsVisible = true;
            }
            else
            {
                NextLabel.IsVisible = false;
            }

            // Diagnostic line built from snapshot counters and the direction sign.
            var dirWord = s.Direction > 0 ? "→нач→кон"
                        : s.Direction < 0 ? "→кон→нач"
                        : "не опр.";
            DebugLabel.Text =
                $"GPS {s.GpsMode}: {s.FixCount} фикс · голос: {s.SpokenOk} фраз"
                + (s.VoiceErr > 0 ? $" · TTS ошибок: {s.VoiceErr}" : "")
                + $" · знаков: {s.MarkersLoaded}"
                + $" · dir {dirWord}"
                + (s.WrongWay ? " · ⛔ НАЗАД" : "");

            if (s.Arrived)
                StatusLabel.Text = L.T("track.nav.arrived");
        });
    }

    private void OnNavSpoke(object? sender, string text)
    {
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = text);
    }

    private void OnGpsLostChanged(object? sender, bool lost)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { GpsAlarmBanner.IsVisible = lost; } catch { }
        });
    }

    private void OnNavFix(object? sender, TrackNavigator.GeoFix f)
    {
        // Assigned before marshalling, so a marker tap right after a fix already sees it.
        _lastFix = f;
        MainThread.BeginInvokeOnMainThread(() =>
            _map.SetMyLocation(new GeoPoint(f.Lat, f.Lon)));
    }

    private void OnNavFinishedRide(object? sender, RideResult r)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            FinTimeLabel.Text  = FmtClock(r.TotalTime);
            FinMovingLabel.Text = FmtClock(r.MovingTime);
            FinDistLabel.Text  = ScreenUnits.Dist950(r.DistanceM);
            FinRouteLabel.Text = ScreenUnits.Dist950(r.TrackM);
            FinAvgLabel.Text   = ScreenUnits.Kmh(r.AvgKmh, "0.0");
            FinMaxLabel.Text   = ScreenUnits.Kmh(r.MaxKmh);
            // Hides the marker, flip and next controls and stops GPS, but keeps the page open for
            // the summary.
            MarkerPanelCtl.IsVisible = false;
            FlipButton.IsVisible    = false;
            NextLabel.IsVisible     = false;
            FinishOverlay.IsVisible = true;
            StopGps();
        });
    }

    /// <summary>
    /// Example: 1 h 5 min 3 s gives "1:05:03", and 4 min 7 s gives "04:07".
    /// </summary>
    private static string FmtClock(TimeSpan t)
        => t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes:00}:{t.Seconds:00}";

    private async void OnFinishDoneClicked(object? sender, EventArgs e)
    {
        _leaving = true;
        StopAll();
        await Navigation.PopAsync();
    }

    private void OnFlipClicked(object? sender, EventArgs e)
    {
        _nav.FlipDirection();
    }

    private async void OnNavSettingsClicked(object? sender, EventArgs e)
    {
        await Nav.Push(Navigation, new NavigationSettingsPage(), true);
    }

    private void OnFitTrackClicked(object? sender, EventArgs e)
    {
        if (_geo.Count == 0) return;
        var (center, zoom) = CameraFit.Fit(_geo, padding: 0.60);
        _ = _map.SetCameraAsync(new CameraPosition(center, zoom), animated: true);
    }

    private async void OnStopClicked(object? sender, EventArgs e)
    {
        _leaving = true;
        StopAll();
        await Navigation.PopAsync();
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // With no active navigator there is nothing to keep running, so everything stops.
        // Otherwise navigation continues after the page is popped.
        if (TrackNavigator.Active is null)
        {
            _leaving = true;
            StopAll();
        }
        else
            StatusLabel.Text = L.T("track.nav.bg_going");
        await Navigation.PopAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        if (TrackNavigator.Active is null)
        {
            _leaving = true;
            StopAll();
        }
        return base.OnBackButtonPressed();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Explicit exits have already called StopAll, so on those paths it runs a second time
        // here. Without _leaving, navigation keeps going and only a log line is written.
        if (_leaving)
        {
            StopAll();
            return;
        }

        DiagLog.Write("NAV",
            "экран погас/приложение в фоне — навигация живёт в сервисе");
    }

    private void StopGps() => _nav.Stop();

    private void StopAll()
    {
        // Unsubscribing first means a Finished event raised during or after the stop no longer
        // touches this page's UI.
        _nav.Finished -= OnNavFinishedRide;
        StopGps();
        try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = false; } catch { }
        // Removes this page from NavigationSession once navigation has stopped.
        NavigationSession.Clear(this);
    }

    /// <summary>
    /// Lets outside code end this page's navigation with the same cleanup as the Stop button,
    /// without popping the page.
    /// </summary>
    public void ShutdownExternally()
    {
        _leaving = true;
        StopAll();
    }
}
