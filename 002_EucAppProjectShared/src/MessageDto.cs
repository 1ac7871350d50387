/*
 * Immutable record for one message, with optional reply, forward, pin, reaction and moderation
 * fields.
 */
namespace EucAppProject.Shared;

/// <summary>
/// Every parameter after CreatedAt defaults to false or null, so callers may omit them.
/// </summary>
public record MessageDto(
    long Id,
    Guid? TopicId,
    Guid? UserId,
    string Nickname,
    string Text,
    DateTime CreatedAt,
    bool IsDeleted = false,
    bool IsEdited = false,
    long? ReplyToId = null,
    string? ReplyPreview = null,
    string? ReplyNick = null,
    string? ForwardedFromNick = null,
    bool IsPinned = false,
    ReactionSummary[]? Reactions = null,
    string? ModStatus = null);
