namespace EucAppProject.Shared;

/// <summary>
/// Aktīvs artefakts (RING.md §1.6/§1.8 — spawn).
/// </summary>
public record ArtifactDto(
    long Id,
    int Level,
    double Lat,
    double Lon,
    DateTime SpawnedAt,
    DateTime ExpiresAt);

/// <summary>Noķeršanas pieprasījums: GPS + riteņa telemetrija (RING.md §1.8).</summary>
public record ArtifactClaimRequest(
    double Lat,
    double Lon,
    double AccM,
    double FixAgeS,
    double WheelAgeS,
    double WheelKmh);

/// <summary>Noķeršanas atbilde (RING.md CLAIM_2).</summary>
public record ArtifactClaimResponse(string Status, int Level, int Points);

/// <summary>Vienas rindas līderbords (RING.md §1.8): punkti + visu 7 līmeņu skaiti.</summary>
public record ArtifactLeaderDto(Guid UserId, string Nick, int Points, int[] Counts);
