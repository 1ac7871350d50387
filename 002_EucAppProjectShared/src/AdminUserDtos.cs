/*
 * Immutable record types that carry admin user, activity-report and moderation values with no
 * behavior; any parameter given a null default may be left out by callers.
 */
namespace EucAppProject.Shared;

/// <summary>
/// LastSeenAt and every parameter after it default to null when omitted.
/// </summary>
public record AdminUserDto(
    Guid Id,
    string Nickname,
    string DisplayName,
    string Email,
    bool EmailVerified,
    string Role,
    string Status,
    DateTime CreatedAt,
    DateTime? LastSeenAt = null,

    string? Activity = null,
    string? AppVersion = null,
    List<string>? Categories = null,
    string? LastPlatform = null
);

public record ActivityReport(
    bool Broadcast,
    bool Record,
    bool Capture,
    bool Wheel,
    string? Lang = null
);

public record AdminCreateUserRequest(
    string DisplayName,
    string Email,
    string Password,
    string? Role = null,
    string? Status = null
);

/// <summary>
/// None of these parameters has a default, so each must be passed, even when null.
/// </summary>
public record AdminModMessageDto(
    long Id,
    Guid CommunityId,
    string AuthorNick,
    string Text,
    DateTime CreatedAt,

    string ModStatus,
    string? ModCategories,
    string? Reason,
    decimal? Confidence,
    string? Model,
    DateTime? ViolationAt
);
