// Stand-in: the real MapLibreWebEngine draws the map with MapLibre GL inside a WebView, and that
// web renderer can't run here. This class keeps what the pages hand the map (camera, markers, lines,
// live riders, stones, edit points, pin mode), draws none of it (its view is an empty WebView), and
// offers the finger's gestures on a rendered map as public methods that raise the renderer's events.
// The layers the renderer loads by itself from the server (seed points, user tracks, capture) are not
// loaded here.
using System.Globalization;

namespace EucAppProject.Mobile.Map.MapLibreWeb;

/// <summary>Движок карты WebView+MapLibre (здесь — заменитель без отрисовки, жесты — методами).</summary>
public sealed class MapLibreWebEngine : IMapEngine
{
    /// <summary>Диагностика движка карты (строки из WebView); заглушка ничего не шлёт.</summary>
    public static event EventHandler<string>? Diagnostic;

    /// <summary>Адрес style.json, с которым карта была бы нарисована.</summary>
    public string StyleUrl { get; }

    public MapLibreWebEngine(string styleUrl)
    {
        StyleUrl = styleUrl;
    }

    /// <summary>The WebView the renderer would draw in; it carries its engine for whoever shows it.</summary>
    public sealed class MapWebView(MapLibreWebEngine engine) : WebView
    {
        public MapLibreWebEngine Engine => engine;
    }

    private MapWebView? _view;
    private CameraPosition _camera = new(new GeoPoint(55.7558, 37.6173), 10);
    private readonly Dictionary<string, MapMarker> _markers = [];
    private readonly Dictionary<string, MapPolyline> _lines = [];
    private readonly List<GeoPoint> _edit = [];

    public IReadOnlyCollection<MapMarker> Markers => _markers.Values;
    public IReadOnlyCollection<MapPolyline> Lines => _lines.Values;
    public IReadOnlyList<LiveRiderMarker> LiveRiders { get; private set; } = [];
    public IReadOnlyList<ArtifactMarker> Artifacts { get; private set; } = [];
    public IReadOnlyList<GeoPoint> EditPoints => _edit;
    public GeoPoint? MyLocation { get; private set; }
    public string? SelfUserId { get; private set; }
    public FollowView? Follow { get; private set; }
    public bool PinMode { get; private set; }

    public event EventHandler<MarkerTappedEventArgs>? MarkerTapped;
    public event EventHandler<MarkerDroppedEventArgs>? MarkerDropped;
    public event EventHandler<MapTappedEventArgs>? MapTapped;
    public event EventHandler? CameraChanged;
    // Seed points and user tracks are layers that are not loaded here: nothing of theirs can be tapped.
    public event EventHandler<SeedPointTappedEventArgs>? SeedPointTapped { add { } remove { } }
    public event EventHandler<UserTrackTappedEventArgs>? UserTrackTapped { add { } remove { } }
    public event EventHandler<MapTappedEventArgs>? MapLongTapped;
    public event EventHandler<int>? Restored;
    public event EventHandler<MapLayersState>? LayersChanged;
    public event EventHandler<ArtifactTappedEventArgs>? ArtifactTapped;
    public event EventHandler<LiveRiderTappedEventArgs>? LiveRiderTapped;
    public event EventHandler<WriteToUserEventArgs>? WriteToUserTapped;
    public event EventHandler<EditPointTappedEventArgs>? EditPointDoubleTapped;
    public event EventHandler<EditPointMovedEventArgs>? EditPointMoved;
    public event EventHandler<EditDragStateEventArgs>? EditDragStateChanged;

    public View CreateMapView() => _view = new MapWebView(this);

    public Task SetCameraAsync(CameraPosition position, bool animated)
    {
        _camera = position;
        CameraChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public CameraPosition GetCamera() => _camera;

    // Every camera move here comes from the app: no finger pans this map.
    public bool LastCameraIntent => true;

    public void FitArea(double south, double west, double north, double east,
        double padTop, double padBottom, double padLeft, double padRight, double maxZoom)
    {
        (GeoPoint center, double zoom) = CameraFit.Fit(
            [new GeoPoint(south, west), new GeoPoint(north, east)], padding: 0.6);
        _ = SetCameraAsync(new CameraPosition(center, Math.Min(zoom, maxZoom)), false);
    }

    public void ZoomBy(double dz) =>
        _ = SetCameraAsync(_camera with { Zoom = Math.Clamp(_camera.Zoom + dz, 1, 20) }, true);

    /// <summary>
    /// Visible extent "west,south,east,north" (minLon,minLat,maxLon,maxLat, the order both map pages
    /// pass on to LiveNearbyAsync), in web-mercator with 256-px tiles for the view's size; null until
    /// the view has a size, as the renderer has no bounds before its map is laid out.
    /// </summary>
    public string? CurrentBbox
    {
        get
        {
            if (_view is not { Width: > 0, Height: > 0 } v) return null;
            double world = 256 * Math.Pow(2, _camera.Zoom);
            double x = (_camera.Center.Lon + 180) / 360 * world;
            double lat = _camera.Center.Lat * Math.PI / 180;
            double y = (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * world;
            double Lon(double px) => px / world * 360 - 180;
            double Lat(double py) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * py / world))) * 180 / Math.PI;
            return string.Join(",", new[] { Lon(x - v.Width / 2), Lat(y + v.Height / 2), Lon(x + v.Width / 2), Lat(y - v.Height / 2) }
                .Select(d => d.ToString("R", CultureInfo.InvariantCulture)));
        }
    }

    // Цвета темы и размер подписей — дело отрисовки, здесь её нет.
    public void SetTheme(MapTheme theme) { }
    public void SetMapTextScale(double scale) { }

    public void AddOrUpdateMarker(MapMarker marker) => _markers[marker.Id] = marker;
    public void RemoveMarker(string markerId) => _markers.Remove(markerId);
    public void ClearMarkers() => _markers.Clear();
    public void AddOrUpdatePolyline(MapPolyline line) => _lines[line.Id] = line;
    public void RemovePolyline(string lineId) => _lines.Remove(lineId);

    public void SetMyLocation(GeoPoint point, short? rung = null, bool allSources = false, double minStepMeters = 0) =>
        MyLocation = point;

    // Вспышки фиксов, якорь, пробуждение и перерисовка — только визуальные.
    public void FlashFix(double lat, double lon, bool accepted, string? reason = null, string? detail = null) { }
    public void SetQuarantine(GeoPoint point) { }
    public void WakeMap() { }
    public void ForceRefresh() { }

    // Слои, которые рендерер сам грузит с сервера (посев, треки, захват): здесь не грузятся.
    public void ShowSeed() { }
    public void SetSeedFilters(SeedFilter filter) { }
    public void ShowCapture(Guid myUserId, Guid? myOwnerId = null) { }
    public void SetCaptureVisible(bool visible) { }
    public void CaptureApplyGained(string gainedGeoJson, double areaM2) { }

    public void SetLiveRiders(IReadOnlyList<LiveRiderMarker> riders) => LiveRiders = riders;
    public void SetArtifacts(IReadOnlyList<ArtifactMarker> items, bool anim) => Artifacts = items;
    public void SetSelfUserId(string userId) => SelfUserId = userId;
    public void SetSelfStatus(string status) { }
    public void SetFollow(FollowView view) => Follow = view;
    public void SetPinMode(bool on) => PinMode = on;

    /// <summary>The pin stands at the camera centre: it is reported as a long tap there, which adds a point.</summary>
    public void PinHere() => LongTap(_camera.Center);

    public void ShowEditPoints(IReadOnlyList<GeoPoint> points) => UpdateEditPoints(points);

    public void UpdateEditPoints(IReadOnlyList<GeoPoint> points)
    {
        _edit.Clear();
        _edit.AddRange(points);
    }

    /// <summary>The new point joins the edited line as its last point, ready to be dragged.</summary>
    public void BeginDragNewPoint(GeoPoint point) => _edit.Add(point);

    public void HideEditPoints() => _edit.Clear();

    // ---- what a finger does on the rendered map ----
    public void TapMarker(string markerId) => MarkerTapped?.Invoke(this, new MarkerTappedEventArgs(markerId));

    public void TapRider(LiveRiderMarker r) =>
        LiveRiderTapped?.Invoke(this, new LiveRiderTappedEventArgs(r.UserId, r.Role, r.Nick, r.Point));

    public void TapArtifact(ArtifactMarker a) => ArtifactTapped?.Invoke(this, new ArtifactTappedEventArgs(a.Id, a.Level, a.Point));

    public void LongTap(GeoPoint point) => MapLongTapped?.Invoke(this, new MapTappedEventArgs(point));

    public void DoubleTapEditPoint(int index) => EditPointDoubleTapped?.Invoke(this, new EditPointTappedEventArgs(index));

    /// <summary>Press, move and release: the point follows the finger, then the drop is reported.</summary>
    public void DragEditPoint(int index, GeoPoint to)
    {
        EditDragStateChanged?.Invoke(this, new EditDragStateEventArgs(index, true));
        _edit[index] = to;
        EditDragStateChanged?.Invoke(this, new EditDragStateEventArgs(index, false));
        EditPointMoved?.Invoke(this, new EditPointMovedEventArgs(index, to));
    }

    /// <summary>A draggable marker dropped at a new position.</summary>
    public void DragMarker(string markerId, GeoPoint to)
    {
        _markers[markerId] = _markers[markerId] with { Point = to };
        MarkerDropped?.Invoke(this, new MarkerDroppedEventArgs(markerId, to));
    }
}
