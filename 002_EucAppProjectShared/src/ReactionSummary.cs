/*
 * Record pairing an emoji with a count and a flag named Mine.
 */
namespace EucAppProject.Shared;

public record ReactionSummary(string Emoji, int Count, bool Mine);
