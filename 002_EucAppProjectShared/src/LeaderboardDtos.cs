using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

/// <summary>One row in the leaderboard.</summary>
public record LeaderboardRow(
    int Rank,
    Guid UserId,
    string Nick,
    long Points,
    int Hunts,
    int Caught,
    int? Escaped,
    bool IsMe);

/// <summary>A leaderboard of one kind for one period, with the caller's own entry.</summary>
public record LeaderboardResponse(
    string Kind,
    string Period,
    List<LeaderboardRow> Rows,
    LeaderboardRow Me,       // the caller's own entry
    int TotalRanked);
