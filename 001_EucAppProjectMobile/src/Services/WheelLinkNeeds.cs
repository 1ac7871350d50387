namespace EucAppProject.Mobile.Services;

/// <summary>
/// What this adapter needs from the transport to talk AT ALL — link facts, not protocol facts
/// (§rule.transport_neutrality). One record with defaults instead of a growing list of defaulted
/// members on the protocol interface.
/// </summary>
/// <param name="ChunkBytes">Max bytes the link should carry in one go (0 = no cap).</param>
/// <param name="ProbeRounds">How many rounds of probing before giving up.</param>
/// <param name="PollMs">Real pause between probe/poll rounds (0 = back to back).</param>
public sealed record WheelLinkNeeds(int ChunkBytes = 0, int ProbeRounds = 1, int PollMs = 0)
{
    /// <summary>The neutral probe need: one round, back to back, no byte cap.</summary>
    public static readonly WheelLinkNeeds Default = new();
}
