/*
 * Record of message text and optional topic, with reply and forward ids defaulting to null.
 */
namespace EucAppProject.Shared;

public record SendMessageRequest(string Text, Guid? TopicId, long? ReplyToId = null, long? ForwardedFromId = null);
