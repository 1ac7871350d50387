using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Map;

/// <summary>Which engine built the map control. <see cref="Stub"/> means the platform has no real map.</summary>
public enum MapEngineKind { Stub, MapLibreWeb, MapLibre }

/// <summary>
/// Colour style the map is drawn with.
/// </summary>
public enum MapTheme { Dark, Light, Bright }

public enum MarkerKind
{
    Spot, Charger, Danger, Rider, Start, Finish, TurnLeft, TurnRight,
    Straight, UTurn, Bridge, Ford, Water, CloseTarget
}

/// <summary>What the app asks of the map; controls never reference the engine directly.</summary>
public interface IMapEngine
{
    /// <summary>Builds the map control for the current platform.</summary>
    View CreateMapView();

    /// <summary>
    /// When animated is false the camera jumps instead of moving.
    /// </summary>
    Task SetCameraAsync(CameraPosition position, bool animated);

    CameraPosition GetCamera();

    /// <summary>Fits the given bounds inside the map, padded inward from each edge, with the zoom capped at <paramref name="maxZoom"/>.</summary>
    void FitArea(double south, double west, double north, double east, double padTop, double padBottom, double padLeft, double padRight, double maxZoom);

    bool LastCameraIntent { get; }

    /// <summary>Nudges the zoom by <paramref name="dz"/> levels (+1 one level closer, -1 one level away)</summary>
    void ZoomBy(double dz);

    void SetTheme(MapTheme theme);

    void AddOrUpdateMarker(MapMarker marker);

    void RemoveMarker(string markerId);

    void ClearMarkers();

    /// <summary>Briefly marks a location fix on the map as accepted or rejected.</summary>
    void FlashFix(double lat, double lon, bool accepted, string? reason = null, string? detail = null);

    void AddOrUpdatePolyline(MapPolyline line);

    void RemovePolyline(string lineId);

    /// <summary>Position of the rider's own marker.</summary>
    void SetMyLocation(GeoPoint point, short? rung = null, bool allSources = false, double minStepMeters = 0);

    void SetQuarantine(GeoPoint point);

    void WakeMap();

    /// <summary>Forces a repaint even when the size looks unchanged.</summary>
    void ForceRefresh();

    /// <summary>
    /// The event carries an int value.
    /// </summary>
    event EventHandler<int>? Restored;

    event EventHandler<MapLayersState>? LayersChanged;

    void ShowSeed();
    void SetSeedFilters(SeedFilter filter);

    /// <summary>
    /// The list replaces the riders shown.
    /// </summary>
    void SetLiveRiders(IReadOnlyList<LiveRiderMarker> riders);

    /// <summary>
    /// anim chooses whether items appear with animation.
    /// </summary>
    void SetArtifacts(IReadOnlyList<ArtifactMarker> items, bool anim);

    /// <summary>Raised when an artifact marker is tapped.</summary>
    event EventHandler<ArtifactTappedEventArgs>? ArtifactTapped;

    void SetSelfUserId(string userId);

    void SetSelfStatus(string status);

    /// <summary>Visible extent right now.</summary>
    string CurrentBbox { get; }

    void ShowEditPoints(IReadOnlyList<GeoPoint> points);
    void UpdateEditPoints(IReadOnlyList<GeoPoint> points);
    void BeginDragNewPoint(GeoPoint point);
    void HideEditPoints();

    /// <summary>Scales the text of the points drawn on the map (1.0 = default)</summary>
    void SetMapTextScale(double scale);

    event EventHandler<MarkerTappedEventArgs>? MarkerTapped;
    event EventHandler<MarkerDroppedEventArgs>? MarkerDropped;
    event EventHandler<MapTappedEventArgs>? MapTapped;
    event EventHandler? CameraChanged;
    event EventHandler<SeedPointTappedEventArgs>? SeedPointTapped;
    event EventHandler<UserTrackTappedEventArgs>? UserTrackTapped;
    event EventHandler<MapTappedEventArgs>? MapLongTapped;

    void ShowCapture(Guid myUserId, Guid? myOwnerId = null);
    void SetCaptureVisible(bool visible);
    /// <summary>Adds a just-gained area straight onto the map.</summary>
    void CaptureApplyGained(string gainedGeoJson, double areaM2);

    void SetPinMode(bool on);
    void PinHere();

    void SetFollow(FollowView view);

    event EventHandler<LiveRiderTappedEventArgs>? LiveRiderTapped;

    event EventHandler<WriteToUserEventArgs>? WriteToUserTapped;

    /// <summary>An edit-point marker was double-tapped</summary>
    event EventHandler<EditPointTappedEventArgs>? EditPointDoubleTapped;

    /// <summary>An edit-point marker finished a drag to a new map position</summary>
    event EventHandler<EditPointMovedEventArgs>? EditPointMoved;

    event EventHandler<EditDragStateEventArgs>? EditDragStateChanged;
}
