/*
 * Declares a MapLibre-backed map engine as an abstract base for IMapEngine. Derived classes supply
 * the view, the camera, the theme, markers, polylines, location, the capture layers and the edit
 * points. The base class stores the style URL and declares the shared events. The pin, follow,
 * live-rider, artifact and self-identity members are concrete empty methods, and CurrentBbox
 * returns null. None of these are virtual, so a subclass cannot override them and inherits them as
 * inert behaviour.
 */
namespace EucAppProject.Mobile.Map.MapLibre;

/// <summary>Движок карты на MapLibre: реализация отрисовки отложена,
/// здесь заданы только стиль и общий контракт движка.</summary>
public abstract class MapLibreEngine : IMapEngine
{
    /// <summary>
    /// The style source is given once at construction and is readonly, so it cannot change for the
    /// life of the engine.
    /// </summary>
    private readonly string _styleUrl;

    /// <summary>
    /// Although it is public, the class is abstract, so this constructor runs only through a
    /// derived class's constructor chain.
    /// </summary>
    public MapLibreEngine(string styleUrl)
    {
        _styleUrl = styleUrl;
    }

    /// <summary>
    /// These are field-like events, so C# lets only code inside this class invoke them directly.
    /// </summary>
    public event System.EventHandler<MarkerTappedEventArgs>? MarkerTapped;
    public event System.EventHandler<MarkerDroppedEventArgs>? MarkerDropped;
    public event System.EventHandler<MapTappedEventArgs>? MapTapped;
    public event System.EventHandler? CameraChanged;

    public abstract View CreateMapView();
    public abstract Task SetCameraAsync(CameraPosition position, bool animated);
    public abstract bool LastCameraIntent { get; }
    /// <summary>
    /// Bounds arrive as south, west, north and east coordinates, followed by a padding for each
    /// screen edge and a ceiling for the resulting zoom.
    /// </summary>
    public abstract void FitArea(double south, double west, double north, double east, double padTop, double padBottom, double padLeft, double padRight, double maxZoom);
    public abstract CameraPosition GetCamera();
    public abstract void ZoomBy(double dz);
    public abstract void SetTheme(MapTheme theme);
    public abstract void AddOrUpdateMarker(MapMarker marker);
    public abstract void RemoveMarker(string markerId);
    public abstract void ClearMarkers();
    public abstract void FlashFix(double lat, double lon, bool accepted, string? reason = null, string? detail = null);
    public abstract void AddOrUpdatePolyline(MapPolyline line);
    public abstract void RemovePolyline(string lineId);
    public abstract void SetMyLocation(GeoPoint point, short? rung = null, bool allSources = false, double minStepMeters = 0);
    public abstract void SetQuarantine(GeoPoint point);
    public abstract void WakeMap();
    public abstract void ForceRefresh();
    public abstract void ShowSeed();
    public abstract void ShowCapture(Guid myUserId, Guid? myOwnerId = null);
    public abstract void SetCaptureVisible(bool visible);
    public abstract void CaptureApplyGained(string gainedGeoJson, double areaM2);
    public abstract void SetSeedFilters(SeedFilter filter);
    public void SetPinMode(bool on) { }   // карты нет (заглушка) — стоять не во что
    public void PinHere() { }
    public void SetFollow(FollowView view) { }
    public void SetLiveRiders(IReadOnlyList<LiveRiderMarker> riders) { }
    public void SetArtifacts(IReadOnlyList<ArtifactMarker> items, bool anim) { }
    public void SetSelfUserId(string? userId) { }
    public void SetSelfStatus(string status) { }
    /// <summary>
    /// A constant null, so callers never receive a visible-bounds string from this engine.
    /// </summary>
    public string? CurrentBbox => null;
    public abstract void ShowEditPoints(IReadOnlyList<GeoPoint> points);
    public abstract void UpdateEditPoints(IReadOnlyList<GeoPoint> points);
    public abstract void BeginDragNewPoint(GeoPoint point);
    public abstract void HideEditPoints();
    public abstract void SetMapTextScale(double scale);
    public event System.EventHandler<SeedPointTappedEventArgs>? SeedPointTapped;
    public event System.EventHandler<UserTrackTappedEventArgs>? UserTrackTapped;
    public event System.EventHandler<MapTappedEventArgs>? MapLongTapped;
    public event System.EventHandler<LiveRiderTappedEventArgs>? LiveRiderTapped;
    public event System.EventHandler<ArtifactTappedEventArgs>? ArtifactTapped;
    public event System.EventHandler<WriteToUserEventArgs>? WriteToUserTapped;
    public event System.EventHandler<EditPointTappedEventArgs>? EditPointDoubleTapped;
    public event System.EventHandler<EditPointMovedEventArgs>? EditPointMoved;
    public event System.EventHandler<EditDragStateEventArgs>? EditDragStateChanged;
    public event System.EventHandler<int>? Restored;
    public event System.EventHandler<MapLayersState>? LayersChanged;
}
