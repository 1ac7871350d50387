/*
 * Declares immutable positional records for drag-run results: one run with its timing, conditions
 * and issues, plus keyed board entries and ranked leaderboard rows.
 */
using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

/// <summary>
/// When callers omit them, TimeSource defaults to "gps" and DragyModel to null; both must stay last
/// because optional parameters follow the required ones.
/// </summary>
public sealed record DragRunDto(
    long Id,
    string Discipline,
    bool Finished,
    double TimeSec,
    bool Counted,
    List<DragIssue> Issues,
    double ChargePct,
    string PhoneModel,
    string WheelBrand,
    string WheelModel,
    double? SlopePct,
    double MaxKmh,
    double DistanceM,
    double WheelSpreadPct,
    DateTime CreatedAt,
    bool PersonalBest,
    string TimeSource = "gps",
    string? DragyModel = null);

public sealed record DragBoardCrumb(string Key, string Name);

/// <summary>
/// Same Key and Name pair as a crumb, with an added Count.
/// </summary>
public sealed record DragBoardChild(string Key, string Name, int Count);

// One row on the leaderboard. Wheel / phone / charge are those of the run
// that set the time.
public sealed record DragBoardRow(
    int Rank,
    Guid UserId,
    string Name,
    bool IsMe,
    double TimeSec,
    string WheelBrand,
    string WheelModel,
    string PhoneModel,
    double ChargePct,
    string Region,
    DateTime At,
    string TimeSource = "gps",
    string? DragyModel = null);
