namespace EucAppProject.Shared;

// Wire DTOs exchanged with the server for drag runs. An upload carries the run's metrics
// together with the phone, wheel and app details it was recorded with; the server answers
// with what it accepted or flagged.

/// <summary>One run the client wants counted. <paramref name="StartedAtUtc"/> is the run's start in UTC;
/// <paramref name="RawGz"/> is an optional gzipped side-channel capture; <paramref name="DragyModel"/>
/// rides along only when the run came off a Dragy GPS unit.</summary>
public sealed record DragRunUploadDto(
    Guid ClientRunId,
    DragRunMetrics Metrics,
    string? PhoneModel,
    string WheelBrand,
    string WheelModel,
    string AppVersion,
    DateTime StartedAtUtc,
    string? RawGz = null,
    string? DragyModel = null);

/// <summary>Where a run ranks within one scope bucket. Scope is the bucket key; Place is 1-based;
/// Total = entries in that bucket.</summary>
public sealed record DragPlaceDto(string Scope, int Place, int Total);

/// <summary>What the server accepted/flagged, for the replay screen to echo back.</summary>
public sealed record DragRunSavedDto(
    long Id,
    bool Counted,
    List<DragIssue> Issues,
    bool PersonalBest,
    double? PrevBestSec,
    List<DragPlaceDto> Places);
