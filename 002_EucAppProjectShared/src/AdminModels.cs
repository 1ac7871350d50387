/*
 * Positional records carry one entry's fields and a decision reason. The clan fields default to
 * null when omitted.
 */
using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

/// <summary>
/// Record equality compares NearColors by list reference, not contents.
/// </summary>
public record AdminLookDto(
    long Id,
    Guid UserId,
    string Name,
    string Kind,
    string Color,
    string Pixels,
    DateTime CreatedAt,
    string CurrentColor,
    List<string> NearColors,
    string Check,
    Guid? ClanId = null,
    string? ClanTag = null);

public record AdminLookDecision(string Reason);
