using System;

namespace EucAppProject.Shared;

/// <summary>
/// Broadcast payload: rider -> rider.
/// Role is carried as a number; the nickname is not part of this payload.
///
/// The <see cref="Icon"/> field is optional and defaults to null.
/// </summary>
public record LivePositionDto(
    Guid UserId,
    double Lat,
    double Lon,
    double? SpeedKmh,
    double? Heading,
    int Role,
    bool IsGhost,
    int AgeSeconds,
    string? Icon = null);

/// <summary>
/// Rider row returned to viewers, with identity, role, age of the last
/// position and speed.
/// </summary>
public record LiveRiderInfoDto(
    Guid UserId,
    string? Nickname,
    string? AvatarUrl,
    int Role,
    int AgeSeconds,
    double? SpeedKmh);

// === Subscription system ===

/// <summary>Request to subscribe to a target rider.</summary>
public record LiveSubscribeRequest(Guid TargetUserId);

/// <summary>One row in the "subscribed to" list. Enriched with target identity + live status.</summary>
public record LiveSubscriptionDto(
    Guid TargetUserId,
    string TargetNick,
    string? TargetAvatar,
    bool IsLiveNow);

// === Hunt system ===

/// <summary>Hunt selection request.</summary>
public record HuntSelectRequest(Guid FoxUserId);

/// <summary>Response to a hunt selection request.</summary>
public record HuntSelectResponse(
    string Status,
    Guid? HuntId,
    double? DistanceM);

/// <summary>Hunt cancellation request.</summary>
public record HuntCancelRequest(Guid HuntId);
