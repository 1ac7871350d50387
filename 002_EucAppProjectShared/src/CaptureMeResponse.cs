namespace EucAppProject.Shared;

/// <summary>
/// Response for GET /api/capture-me?tag=&lt;deviceTag&gt;.
/// </summary>
public record CaptureMeResponse(
    double TotalM2,
    int Rank,
    int Players,
    string? ClanTag = null,
    double? MinLat = null,
    double? MinLon = null,
    double? MaxLat = null,
    double? MaxLon = null);

/// <summary>
/// Single captured territory piece with centroid and area.
/// </summary>
public record CapturePieceDto(
    double Lat,
    double Lon,
    double AreaM2);
