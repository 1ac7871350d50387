/*
 * Implements IMapEngine with no real map: a rounded card shows text giving the camera centre and
 * zoom, the marker and polyline counts, and whether an own location has been set. Camera, marker,
 * line and location calls update in-memory state and then call Redraw. Redraw rewrites the label
 * only after CreateMapView has built it, and state collected earlier appears when the view is
 * first created. Tapping the card raises MapTapped at the current camera centre. Most layer,
 * capture, seed, edit and pin members are empty.
 */
namespace EucAppProject.Mobile.Map;

using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

/// <summary>Текстовая «фейк»-карта: камера, число меток и линий и наличие
/// своей точки выводятся надписью на карточке; тап по карточке сообщается
/// как тап в центр камеры.</summary>
public class StubMapEngine : IMapEngine
{
    /// <summary>
    /// The starting centre with zoom 10; SetCameraAsync replaces it, and ZoomBy and FitArea compute
    /// new positions from it.
    /// </summary>
    private CameraPosition _camera = new(new GeoPoint(55.7558, 37.6173), 10);
    /// <summary>
    /// Markers are keyed by Id, so adding a marker whose Id is already present replaces it and the
    /// count stays the same.
    /// </summary>
    private readonly Dictionary<string, MapMarker> _markers = [];
    /// <summary>
    /// Lines use the same Id keying, and only their count reaches the label.
    /// </summary>
    private readonly Dictionary<string, MapPolyline> _lines = [];
    /// <summary>
    /// Null until the first SetMyLocation; after that, this class never sets it back to null, so
    /// the label switches from hidden to shown once.
    /// </summary>
    private GeoPoint? _myLocation;
    /// <summary>
    /// Null until CreateMapView runs; Redraw returns early while it is null.
    /// </summary>
    private Label? _infoLabel;

    public event System.EventHandler<MarkerTappedEventArgs>? MarkerTapped;
    public event System.EventHandler<UserTrackTappedEventArgs>? UserTrackTapped;
    public event System.EventHandler<MapTappedEventArgs>? MapLongTapped;
    public event System.EventHandler<MarkerDroppedEventArgs>? MarkerDropped;
    public event System.EventHandler<MapTappedEventArgs>? MapTapped;
    public event System.EventHandler? CameraChanged;

    public View CreateMapView()
    {
        // Each call builds a new card and overwrites the stored label, so Redraw refreshes only
        // the most recently created view.
        _infoLabel = new Label
        {
            TextColor = Ui.Muted,
            FontSize = 13,
            HorizontalTextAlignment = TextAlignment.Center
        };

        Border card = new()
        {
            Stroke = Ui.Edge,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 18 },
            Padding = 16,
            BackgroundColor = Ui.Surface
        };
        card.Content = new VerticalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = L.T("mapstub.title"),
                    TextColor = Ui.Accent,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                },
                _infoLabel
            }
        };

        TapGestureRecognizer tap = new();
        // The card cannot map a screen point to coordinates, so a tap is reported at the camera
        // centre; the centre is read at tap time, so it reflects later camera moves.
        tap.Tapped += (_, _) => MapTapped?.Invoke(this, new MapTappedEventArgs(_camera.Center));
        card.GestureRecognizers.Add(tap);

        // Fills the label immediately with any state gathered before the view existed.
        Redraw();
        return card;
    }

    private void Redraw()
    {
        if (_infoLabel is null)
        {
            return;
        }
        // Joins three localized parts; the numbers are formatted with the current culture, so a
        // zoom of 10.6 under F0 prints as 11, and a latitude under F4 keeps four decimals.
        _infoLabel.Text =
            L.F("mapstub.cam", _camera.Center.Lat.ToString("F4"), _camera.Center.Lon.ToString("F4"),
                _camera.Zoom.ToString("F0")) +
            L.F("mapstub.counts", _markers.Count, _lines.Count) +
            (_myLocation is null ? L.T("mapstub.point.hidden") : L.T("mapstub.point.shown"));
    }

    public Task SetCameraAsync(CameraPosition position, bool animated)
    {
        _camera = position;
        // CameraChanged fires before the label is redrawn, and it fires whether or not the change
        // was animated.
        CameraChanged?.Invoke(this, EventArgs.Empty);
        Redraw();
        return Task.CompletedTask;
    }

    public CameraPosition GetCamera() => _camera;
    public bool LastCameraIntent => true;   // в стабе позиция всегда «преднамеренная»

    /// <summary>
    /// Fits only the south-west and north-east corners, with a padding factor of 0.6, then caps the
    /// zoom at maxZoom; for example, a fitted zoom of 14 with maxZoom 12 yields 12.
    /// </summary>
    public void FitArea(double south, double west, double north, double east,
        double padTop, double padBottom, double padLeft, double padRight, double maxZoom)
    {
        (GeoPoint center, double zoom) = CameraFit.Fit(
            [new GeoPoint(south, west), new GeoPoint(north, east)], padding: 0.6);
        // The returned task is discarded, but this SetCameraAsync finishes synchronously, so the
        // camera is already updated when FitArea returns.
        _ = SetCameraAsync(new CameraPosition(center, Math.Min(zoom, maxZoom)), false);
    }

    public void ZoomBy(double dz)
    {
        // Clamps the result to the range 1 to 20: zoom 19.5 with dz 2 becomes 20, and zoom 1.5
        // with dz -3 becomes 1.
        _ = SetCameraAsync(_camera with { Zoom = Math.Clamp(_camera.Zoom + dz, 1, 20) }, true);
    }

    public void SetTheme(MapTheme theme)
    {
        // «Фейк» на своих цветах (Ui) — тема на него не влияет.
    }

    public void AddOrUpdateMarker(MapMarker marker)
    {
        _markers[marker.Id] = marker;
        Redraw();
    }

    public void RemoveMarker(string markerId)
    {
        // Removing an Id that is not present leaves the dictionary unchanged, but the label is
        // still redrawn.
        _markers.Remove(markerId);
        Redraw();
    }

    public void ClearMarkers()
    {
        _markers.Clear();
        Redraw();
    }

    /// <summary>
    /// Fix flashes are not shown, and the call changes neither the state nor the label.
    /// </summary>
    public void FlashFix(double lat, double lon, bool accepted, string? reason = null, string? detail = null) { }

    public void AddOrUpdatePolyline(MapPolyline line)
    {
        _lines[line.Id] = line;
        Redraw();
    }

    public void RemovePolyline(string lineId)
    {
        _lines.Remove(lineId);
        Redraw();
    }

    public void SetMyLocation(GeoPoint point, short? rung = null, bool allSources = false, double minStepMeters = 0)
    {
        // Only the point is stored, so rung, allSources and minStepMeters have no effect on the
        // text.
        _myLocation = point;
        Redraw();
    }

    // «Фейк»-карта якорь не рисует.
    public void SetQuarantine(GeoPoint point) { }

    // «Фейк»-карте проснуться нечего, ForceRefresh — аналогично.
    public void WakeMap() { }

    public void ForceRefresh() { }

    public event System.EventHandler<int>? Restored;   // «фейку» нечего терять — слоёв нет
    public event System.EventHandler<MapLayersState>? LayersChanged;

    // Слои пятого режима: «фейку» нечего рисовать.
    public void ShowSeed() { }
    public void ShowCapture(Guid myUserId, Guid? myOwnerId = null) { }
    public void SetCaptureVisible(bool visible) { }
    public void CaptureApplyGained(string gainedGeoJson, double areaM2) { }
    public void SetSeedFilters(SeedFilter filter) { }
    public void SetLiveRiders(IReadOnlyList<LiveRiderMarker> riders) { }
    public void SetArtifacts(IReadOnlyList<ArtifactMarker> items, bool anim) { }
    public void SetSelfUserId(string? userId) { }
    public void SetSelfStatus(string status) { }
    public string? CurrentBbox => null;
    public event System.EventHandler<SeedPointTappedEventArgs>? SeedPointTapped;
    public event System.EventHandler<LiveRiderTappedEventArgs>? LiveRiderTapped;
    public event System.EventHandler<ArtifactTappedEventArgs>? ArtifactTapped;
    public event System.EventHandler<WriteToUserEventArgs>? WriteToUserTapped;
    public void SetPinMode(bool on) { }
    public void PinHere() { }
    public void SetFollow(FollowView view) { }
    // Правка точек кольца: фейк (карты нет) не интерактивен.
    public void ShowEditPoints(IReadOnlyList<GeoPoint> points) { }
    public void UpdateEditPoints(IReadOnlyList<GeoPoint> points) { }
    public void BeginDragNewPoint(GeoPoint point) { }
    public void HideEditPoints() { }
    public void SetMapTextScale(double scale) { }
    public event System.EventHandler<EditPointTappedEventArgs>? EditPointDoubleTapped;
    public event System.EventHandler<EditPointMovedEventArgs>? EditPointMoved;
    public event System.EventHandler<EditDragStateEventArgs>? EditDragStateChanged;
}
