/*
 * Records carrying favorite communities with unread counts, and requests to add one.
 */
using System;

namespace EucAppProject.Shared;

public record FavoriteDto(
    Guid CommunityId,
    string Title,
    string Kind,
    string RegionPath,
    int UnreadCount);

/// <summary>
/// Source defaults to "manual" when the caller omits it.
/// </summary>
public record AddFavoriteRequest(Guid CommunityId, string Source = "manual");
