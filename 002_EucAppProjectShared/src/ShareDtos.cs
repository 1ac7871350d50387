/*
 * Records for sharing a ride: a link reply holding token, URL and a creation flag, and a track
 * whose points carry coordinates and an optional gap reason.
 */
using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

public record ShareLinkResponse(
    string Token,
    string Url,
    bool Created
);

public record SharedTrackDto(
    string         Title,
    DateTime       StartedAt,
    int            PointCount,
    float          DistanceKm,
    int            DurationS,
    float?         AvgSpeed,
    float?         MaxSpeed,
    List<SharedPointDto> Points
);

public record SharedPointDto(
    double Lat,
    double Lon,
    short? GapReason = null
);
