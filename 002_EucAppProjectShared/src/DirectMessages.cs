using System;

namespace EucAppProject.Shared;

/// <summary>
/// Conversation summary seen from the current user. LastId and ClearedUpto default to zero, so
/// comparing message ids against ClearedUpto hides nothing by default.
/// </summary>
public record DmConversationDto(
    Guid ConversationId,
    Guid OtherUserId,
    string? OtherNick,
    string? OtherAvatar,
    string? LastText,
    DateTime? LastAt,
    int UnreadCount,
    long LastId = 0L,      // newest message id
    long ClearedUpto = 0L);

// A single DM message.
public record DmMessageDto(
    long Id,
    Guid ConversationId,
    Guid? UserId,          // sender
    string Nickname,
    string Text,
    DateTime CreatedAt,
    bool IsDeleted = false,
    bool IsEdited = false,
    long? ReplyToId = null, // quoted message id, if any
    string? ReplyPreview = null, // quoted text
    string? ReplyNick = null,    // quoted sender
    ReactionSummary[]? Reactions = null);

// Open (or create) the conversation with another user.
public record StartDmRequest(Guid OtherUserId);
