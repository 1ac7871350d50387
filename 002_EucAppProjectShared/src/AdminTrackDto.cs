namespace EucAppProject.Shared;

/// <summary>
/// Admin view of a GPS track.
/// </summary>
public record AdminTrackDto(
    Guid Id,
    string State,
    int Points,
    double LengthM,
    DateTime StartedAt,
    DateTime UpdatedAt,
    DateTime?ClosedAt,
    DateTime?CreditedAt,
    double? CreditedM2,
    int LoopsDuring,
    string Device
);
