/*
 * Records carry map tracks through submit, list and reject: a submit request holds the points, and
 * the response returns the new id and status.
 */
using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

public record MapTrackPointDto(double Lat, double Lon, short? GapReason = null, string? Marker = null);

public record MapTrackSubmitRequest(string Title, string Description, List<MapTrackPointDto> Points, Guid? SourceRideId = null,
    Guid? ReplacesId = null);

public record MapTrackSubmitResponse(Guid Id, string Status);

/// <summary>
/// Summary view giving point and marker counts and a distance instead of the points themselves.
/// </summary>
public record MapTrackDto(Guid Id, string Title, string Description, string Status, string? RejectReason,
    string? AuthorNick, int PointCount, float DistanceKm, int MarkerCount, DateTime CreatedAt, Guid? ReplacesId);

public record MapTrackRejectRequest(string? Reason);
