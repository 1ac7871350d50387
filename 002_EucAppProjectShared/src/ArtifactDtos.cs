namespace EucAppProject.Shared;

/// <summary>
/// Aktīvs artefakts (spawn).
/// </summary>
public record ArtifactDto(
    long Id,
    int Level,
    double Lat,
    double Lon,
    DateTime SpawnedAt,
    DateTime ExpiresAt);

/// <summary>Noķeršanas pieprasījums: GPS + riteņa telemetrija.</summary>
public record ArtifactClaimRequest(
    double Lat,
    double Lon,
    double AccM,
    double FixAgeS,
    double WheelAgeS,
    double WheelKmh);

/// <summary>Noķeršanas atbilde.</summary>
public record ArtifactClaimResponse(string Status, int Level, int Points);

/// <summary>Vienas rindas līderbords: punkti + visu līmeņu skaiti.</summary>
public record ArtifactLeaderDto(Guid UserId, string Nick, int Points, int[] Counts);
