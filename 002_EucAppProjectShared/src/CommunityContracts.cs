using System;

namespace EucAppProject.Shared;

/// <summary>
/// CommunitiesBelow counts this node's own community too.
/// </summary>
public record GeoNodeDto(
    Guid Id,
    string Name,
    string TypeName,
    int Level,
    bool HasChildren,
    string FullPath,
    bool HasCommunity,          // má TENTO node komunitu?
    int CommunitiesBelow,       // počet komunit v podstromu (včetně sebe)
    int ObjectsBelow);          // celkem objektů v podstromu

/// <summary>
/// GeoNodeId is set for Scope "geo" and null for "model", where WheelModelId names the wheel model
/// instead; when MyRole is null, the role falls back to IsModerator.
/// </summary>
public record CommunityDto(
    Guid Id,
    Guid? GeoNodeId,            // null pro model-scoped komunitu
    string Title,
    Guid? CreatedBy,
    bool IsModerator,
    string? MyRole = null,      // atc-admin | atc-member | moderator | member (null fallback z isModerator)
    int UnreadCount = 0,        // nepřečtené zprávy
    // "geo" = komunita vázaná na geo uzel; "model" = wheel-model-scoped.
    string Scope = "geo",
    Guid? WheelModelId = null);

public record CreateCommunityRequest(Guid GeoNodeId, string Title);

public record TopicDto(Guid Id, string Title, int SortOrder, bool IsSystem);
public record CreateTopicRequest(string Title);
