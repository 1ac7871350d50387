/*
 * Declares shared enums and string constants for phone checks, test phases, capture trust,
 * artifact claim states and a send gate. ArtifactClaimState pins explicit numbers, so each member
 * keeps its value even if members are reordered.
 */
namespace EucAppProject.Shared;

public enum PhoneVerdict
{
    /// Подходит — мерим как сейчас.
    Records,
    TrainingOnly,
    Unfit,
}

public enum PhoneTestPhase
{
    Still,
    Ride,
    Done,
}

public static class CaptureLeavePiece
{
    public const string Same = "same";
    public const string Other = "other";
    public const string None = "none";
}

public enum CaptureTrust
{
    NoWheel,
    Weak,
    Full,
}

public enum ArtifactClaimState
{
    Ok = 0,
    Far = 1,
    NoGps = 2,
    NoWheel = 3,
    Stopped = 4,
}

public enum LoopGate { Send, TooSmall, TooSoon }
