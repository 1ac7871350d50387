/*
 * Records for uploading a batch of ride statistics with an optional removal list, answered by
 * three counts, plus a request and a reply that each carry one public flag.
 */
namespace EucAppProject.Shared;

public sealed record WheelRideStatUpload(
    string RideUid,
    System.DateTimeOffset StartedAt,
    int DistM,
    int Wh,
    int MovingS,
    int? OdoStartM,
    int? OdoEndM,
    string? Wheel);

/// <summary>
/// Remove defaults to null, not an empty list, when it is left out.
/// </summary>
public sealed record WheelRideStatsBatchRequest(
    System.Collections.Generic.List<WheelRideStatUpload> Rides,
    System.Collections.Generic.List<string>? Remove = null);

public sealed record WheelRideStatsBatchResponse(int Accepted, int Rejected, int Removed);

public sealed record WheelRideStatsPrefsRequest(bool Public);

public sealed record WheelRideStatsPrefsResponse(bool Public);
