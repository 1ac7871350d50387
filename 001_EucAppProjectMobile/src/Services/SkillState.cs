/*
 * Describes the skill state at one moment and each ride's part in it. SkillRide holds one ride's
 * per-criterion scores, its total and whether it counted. SkillState gathers the points, the
 * combined scores, the rides used and all rides. Level and board eligibility are derived from the
 * points and the ride counts.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Одна поездка и то, как она вошла в итог.</summary>
public sealed class SkillRide
{
    public RideSummary Ride = null!;
    public double?[] K = new double?[SkillRules.Criteria];
    public double? Total;
    public bool Counted;
    public bool OldMethod;
    /// <summary>Безопасная скорость колеса, км/ч.</summary>
    public double? WheelSafeKmh;
    public string WhyNot = "";

    /// <summary>
    /// Counts the criteria that received a score; null entries are criteria this ride could not
    /// rate.
    /// </summary>
    public int Have => K.Count(x => x != null);
}

/// <summary>Состояние на момент.</summary>
public sealed class SkillState
{
    public int? Points;
    public double?[] K = new double?[SkillRules.Criteria];
    public int? Weakest;
    public List<SkillRide> Used = new();
    public List<SkillRide> All = new();
    public int CountedInWindow;
    /// <summary>Модель колеса, на котором считали.</summary>
    public string Wheel = "";
    public string? WheelAddress;

    /// <summary>
    /// Level is 0 whenever Points is null.
    /// </summary>
    public int Level => Points is int p ? SkillRules.Level(p) : 0;
    /// <summary>
    /// A level is shown only once enough rides were used, even if points already exist.
    /// </summary>
    public bool HasLevel => Points != null && Used.Count >= SkillRules.LevelMinRides;
    public bool InBoard => CountedInWindow >= SkillRules.BoardMinRides;
}
