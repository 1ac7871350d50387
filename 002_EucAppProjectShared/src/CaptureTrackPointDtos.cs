/*
 * Defines the JSON records exchanged when players capture area and when track points are appended,
 * plus the integer codes that classify track holes.
 */
using System.Text.Json.Serialization;

namespace EucAppProject.Shared;

public record CapturePlayerDto(Guid UserId, string Nick, string Color, double AreaM2, int Rank, List<CapturePieceDto> Pieces,
    int PieceCount = 0, Guid? ClanId = null, string? ClanTag = null, int Members = 0);

/// <summary>
/// The optional wheel and hole fields serialize under short keys and are left out of the JSON when
/// null.
/// </summary>
public record CaptureTrackPointDto(int Seq, double Lat, double Lon, DateTime Ts, bool Gap,
    [property: JsonPropertyName("wm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? WheelM = null,
    [property: JsonPropertyName("wt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? WheelTag = null,
    [property: JsonPropertyName("hk"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Hole = null);

public static class CaptureHoleKind
{
    public const int None = 0, Run = 1, Death = 2, Pause = 3;
    public const double DeathMaxSec = 7200;
    /// <summary>
    /// Ignores elapsed time, so a Death hole of any age counts.
    /// </summary>
    public static bool Eligible(int? k) => k is Run or Death;
    /// <summary>
    /// Death holes expire by time. A 7300-second gap fails while a -3600-second gap passes, because
    /// the absolute value is compared with 7200.
    /// </summary>
    public static bool Eligible(int? k, double dtSec) => k == Run || (k == Death && Math.Abs(dtSec) <= DeathMaxSec);
}

public record CaptureTrackAppendRequest(List<CaptureTrackPointDto> Points, Guid? TrackId = null, string? Device = null);
public record CaptureTrackAppendResponse(Guid TrackId, string State, int Points, double LengthM, int NextSeq, int Skipped, bool HoleProof = false);
