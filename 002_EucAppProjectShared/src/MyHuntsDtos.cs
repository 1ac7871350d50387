using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

/// <summary>
/// One hunt the caller is participating in (as either a hunter or the fox).
/// </summary>
public record ActiveHuntDto(
    Guid HuntId,
    string Role,
    Guid OtherUserId,
    string OtherNick,
    DateTime SelectedAt,
    int ConcurrentHunters,
    double? DistanceM = null);

/// <summary>
/// The caller's hunts, split by the role the caller plays in them.
/// </summary>
public record MyHuntsResponse(
    List<ActiveHuntDto> AsHunter,
    List<ActiveHuntDto> AsFox);
