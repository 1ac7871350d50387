/*
 * Positional records for a ride in two shapes: a summary with last point time and sharing flag,
 * and a detail adding duration and speeds.
 */
using System;

namespace EucAppProject.Shared;

public record RideSummaryDto(
    Guid Id,
    string Title,
    bool IsFinished,
    DateTime StartedAt,
    int PointCount,
    float DistanceKm,
    DateTime? LastPointAt,
    bool IsShared = false
);

public record RideDetailDto(
    Guid Id,
    string Title,
    bool IsFinished,
    DateTime StartedAt,
    int PointCount,
    float DistanceKm,
    int DurationS,
    float? AvgSpeed,
    float? MaxSpeed
);
