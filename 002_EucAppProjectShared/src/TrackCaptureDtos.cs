/*
 * Immutable records exchanged for captured tracks: the full track with its point list, a requested
 * state change, a tidy result, and an entry for administrative listings.
 */
namespace EucAppProject.Shared;

public record CaptureTrackDto(
    Guid Id,
    string State,
    DateTime StartedAt,
    DateTime UpdatedAt,
    int Points,
    double LengthM,
    List<CaptureTrackPointDto> Pts);

public record CaptureTrackStateRequest(string State);

/// <summary>
/// Points are identified here by integer sequence numbers.
/// </summary>
public record CaptureTrackTidyResponse(
    int[] RemovedSeqs,
    int[] GapSeqs,
    int Points,
    double LengthM,
    double MarginM);

public record CaptureTrackAdminItem(
    Guid Id,
    Guid UserId,
    string Nick,
    string State,
    DateTime StartedAt,
    DateTime UpdatedAt,
    int Points,
    double LengthM,
    string GeoJson);
