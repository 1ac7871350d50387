// Модели карты, не зависящие от движка.

namespace EucAppProject.Mobile.Map;

/// <summary>
/// GapReason and Confidence are optional, so plain coordinates need only Lat and Lon.
/// </summary>
public record GeoPoint(double Lat, double Lon, short? GapReason = null, short? Confidence = null);

public record CameraPosition(GeoPoint Center, double Zoom);

/// <summary>
/// PointKind is optional; when it is null, no code is available for TrackMarkerVisuals.
/// </summary>
public record MapMarker(string Id, GeoPoint Point, MarkerKind Kind, string Title, bool Draggable = false, string? PointKind = null);

public class MarkerDroppedEventArgs : EventArgs
{
    public MarkerDroppedEventArgs(string markerId, GeoPoint point)
    {
        MarkerId = markerId;
        Point = point;
    }
    public string MarkerId { get; }
    public GeoPoint Point { get; }
}

public static class TrackMarkerVisuals
{
    /// <summary>Вид маркера по коду точки трека.</summary>
    public static MarkerKind KindFor(string code) => code switch
    {
        "turn_left" => MarkerKind.TurnLeft,
        "turn_right" => MarkerKind.TurnRight,
        "straight" => MarkerKind.Straight,
        "u_turn" => MarkerKind.UTurn,
        "danger" => MarkerKind.Danger,
        "bridge" => MarkerKind.Bridge,
        "ford" => MarkerKind.Ford,
        "charging" => MarkerKind.Charger,
        "water" => MarkerKind.Water,
        _ => MarkerKind.Spot,
    };
}

/// <summary>
/// Optional Icon and Pixels default to null, so callers may leave them out.
/// </summary>
public record LiveRiderMarker(
    Guid UserId,
    GeoPoint Point,
    int Role,
    string Nick,
    int AgeSeconds,
    string? Icon = null,
    string? Pixels = null);

/// <summary>Что показывает карта в режиме следования.</summary>
/// <param name="Me">моя позиция</param>
/// <param name="Target">точка, на которую смотрит камера</param>
/// <param name="HeadingDeg">курс в градусах (null — нет данных)</param>
/// <param name="MeY">0..1 — где стоит Me на экране от верхнего края</param>
/// <param name="Label">подпись</param>
public record FollowView(
    GeoPoint Me,
    GeoPoint Target,
    double? HeadingDeg,
    double MeY,
    string Label,
    double TopInset,
    double BottomInset);
