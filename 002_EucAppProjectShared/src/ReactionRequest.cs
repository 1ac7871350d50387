/*
 * Immutable record carrying a single emoji string, compared by value.
 */
namespace EucAppProject.Shared;

public record ReactionRequest(string Emoji);
