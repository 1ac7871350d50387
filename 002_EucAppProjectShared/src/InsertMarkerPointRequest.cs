/*
 * Describes one marker point by position, timestamp and preceding sequence.
 */
namespace EucAppProject.Shared;

public record InsertMarkerPointRequest(
    int    AfterSeq,
    double Lat,
    double Lon,
    string Marker,
    DateTime Ts
);
