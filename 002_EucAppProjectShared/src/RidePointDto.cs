/*
 * One track point; gap reason, marker and confidence default to null when omitted.
 */
namespace EucAppProject.Shared;

public record RidePointDto(
    int Seq,
    double Lat,
    double Lon,
    float? Speed,
    float? Accuracy,
    DateTime Ts,
    short? GapReason = null,
    string? Marker = null,
    short? Confidence = null
);
