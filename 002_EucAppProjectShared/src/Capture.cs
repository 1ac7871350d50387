/*
 * Declares immutable records for capture data: a loop request built from points with optional
 * settings, plus a coordinate query and its GeoJSON-and-area reply.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EucAppProject.Shared;

/// <summary>
/// Only Points is required; every other parameter defaults to null or false, so callers set just
/// the options they need.
/// </summary>
public record CaptureLoopRequest(
    List<CapturePointDto> Points,
    string? Mode = null,
    double? MinAreaM2 = null,
    Guid? TrackId = null,
    int? TrimFromSeq = null,
    CaptureWheelProof? Wheel = null,
    bool RingFound = false,
    int? TrimToSeq = null,
    int? KeepSeq = null,
    bool TrimLandOnly = false,
    int[]? Breaks = null,
    int[]? ProofHoles = null,
    List<CapturePointDto>? ProofBefore = null,
    List<CapturePointDto>? ProofAfter = null,
    bool DissolveInside = false,
    bool AcrossPause = false,
    int[]? Seams = null);
/// <summary>
/// Km defaults to 5 when omitted.
/// </summary>
public record CaptureMineRequest(double Lat, double Lon, double Km = 5);
public record CaptureMineResponse(string GeoJson, double AreaM2, string? ClanTag = null);
