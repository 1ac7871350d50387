using System.Text.Json.Serialization;

namespace EucAppProject.Shared;

/// <summary>
/// Request body for publishing a ride log: a title, a JSON summary and the
/// gzip-compressed ride data.
/// </summary>
public record PublishRideLogRequest(
    string Title,
    string SummaryJson,
    byte[] DataGz
);

/// <summary>
/// Response to a publish request; the token and URL identify the stored log, and CreatedAt is a
/// DateTime whose kind the contract does not fix.
/// </summary>
public record PublishRideLogResponse(
    string Token,
    string Url,
    DateTime CreatedAt
);

/// <summary>
/// Row shape for a published ride log.
/// </summary>
public record PublishedRideLogDto(
    string Token,
    string Title,
    DateTime CreatedAt,
    string Url,
    int SizeBytes
);

// ─── Live presence ("in motion now") ─────────────────────────────────────────

/// <summary>
/// Request body for a live presence ping.
/// </summary>
public record LivePingRequest(
    double Lat,
    double Lon,
    float? SpeedKmh,
    double? Heading,
    int Role,
    bool IsGhost,
    DateTime DeviceTs
);

/// <summary>
/// ServerTtlSeconds is sent by the server, so clients can pace pings by it rather than by a
/// hardcoded interval.
/// </summary>
public record LivePingResponse(
    string Status,
    int ServerTtlSeconds
);

/// <summary>
/// Body for a nearby query. The map bounds are given in
/// <c>{minLon,minLat,maxLon,maxLat}</c> form. <c>IncludeSelf</c> defaults to
/// <c>false</c>.
/// </summary>
public record LiveNearbyRequest(
    double MinLon,
    double MinLat,
    double MaxLon,
    double MaxLat,
    bool IncludeSelf = false);
