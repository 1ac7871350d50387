/*
 * Holds the fixed settings sliders and their snapping rules, and moves stored values back onto
 * metric grids. Each slider is a static UnitSlider built once, and All pairs each one with its
 * field name. NormalizeToMetric reads values through caller-supplied Binding records with Get,
 * snaps them with the binding's slider and writes them back with Set.
 */
using System;
using System.Collections.Generic;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

// Unit-aware settings sliders: their metric ranges, steps and snapping, plus the imperial
// variants where they differ.
public static class SettingSliders
{
    /// <summary>
    /// Used to move between acres and the square-foot buckets in MinAreaImperial.
    /// </summary>
    public const double SqFtPerAcre = 43560;

    // Snaps a metric minimum area (ha) to 0.005 below 0.1, 0.05 below 1, else 0.25.
    public static double MinAreaMetric(double v)
    {
        // Math.Round here uses its default midpoint rule, halves to even. Example: 0.037 gives
        // 7.4, so 0.035; 0.37 gives 7.4, so 0.35; 3.7 gives 14.8, rounded to 15, so 3.75.
        if (v < 0.1)
            return Math.Round(v * 200) / 200;
        if (v < 1)
            return Math.Round(v * 20) / 20;
        return Math.Round(v * 4) / 4;
    }

    // Snaps an imperial minimum area (acres): 250 sq ft buckets for small areas, then
    // 0.05, 0.25 and 0.5 acre steps.
    public static double MinAreaImperial(double acres)
    {
        // Small areas are snapped in square feet and converted back: 0.05 acre is 2178 sq ft,
        // 8.712 buckets round to 9, so 2250 sq ft, about 0.0517 acre.
        double sqft = acres * SqFtPerAcre;
        if (sqft < 4300)
            return Math.Round(sqft / 250, MidpointRounding.AwayFromZero) * 250 / SqFtPerAcre;
        // From 4300 sq ft (about 0.099 acre) up to 1 acre: 0.099 acre gives 1.98, rounded to 2, so
        // 0.1.
        if (acres < 1)
            return Math.Max(0.1, Math.Round(acres * 20, MidpointRounding.AwayFromZero) / 20);
        // Example: 5.1 acres gives 20.4, so 5; past 10 acres, 12.3 gives 24.6, so 12.5.
        if (acres < 10)
            return Math.Round(acres * 4, MidpointRounding.AwayFromZero) / 4;
        return Math.Round(acres * 2, MidpointRounding.AwayFromZero) / 2;
    }

    /// <summary>
    /// True only for a switch from imperial to any other system.
    /// </summary>
    public static bool BackToMetric(UnitSystem before, UnitSystem after)
        => before == UnitSystem.Imperial && after != UnitSystem.Imperial;

    // Re-snaps every bound value onto its metric grid. Returns how many values changed and how
    // many were read.
    public static (int, int) NormalizeToMetric(IEnumerable<Binding> bindings)
    {
        int changed = 0;
        int seen = 0;
        foreach (Binding binding in bindings)
        {
            try
            {
                double value = binding.Get();
                seen++;
                // NaN and infinities count as seen but are left as they are.
                if (!double.IsFinite(value))
                    continue;
                double normalized = binding.S.NormalizeMetric(value);
                // Exact equality: a value already on its grid is not written back.
                if (normalized == value)
                    continue;
                // If Set throws, the catch skips the increment, so the value counts as seen but
                // not changed.
                binding.Set(normalized);
                changed++;
            }
            catch
            {
                // A binding that fails is skipped.
            }
        }
        return (changed, seen);
    }

    /// <summary>
    /// Lambdas using (int)v truncate, so 4.9 gives 4; the Math.Round ones round to nearest, as
    /// CapMaxAcc turns 37 into 7.4, then 7, so 35.
    /// </summary>
    public static readonly UnitSlider RecMinStep =
        new UnitSlider(UnitKind.Distance, 1, 50, 5, v => (int)v, 1, null, null, 1, null);
    public static readonly UnitSlider RecMaxSpeed =
        new UnitSlider(UnitKind.Speed, 20, 300, 1, v => (int)v, 1, null, null, 1, null);
    public static readonly UnitSlider RecMaxAcc =
        new UnitSlider(UnitKind.Distance, 5, 200, 5, v => (int)v, 1, null, null, 1, null);
    public static readonly UnitSlider RecWarmupAcc =
        new UnitSlider(UnitKind.Distance, 5, 100, 5, v => (int)v, 1, null, null, 1, null);
    public static readonly UnitSlider RecDash =
        new UnitSlider(UnitKind.Distance, 15, 200, 5, v => (int)v, 1, null, null, 1, null);
    /// <summary>
    /// Rounds to the nearest 10 and clamps: 47 becomes 50, 12 becomes 10 and is raised to 20.
    /// </summary>
    public static readonly UnitSlider GpsAlarmAcc =
        new UnitSlider(UnitKind.Distance, 20, 150, 10, v => Math.Clamp((int)Math.Round(v / 10) * 10, 20, 150), 1, null, null, 10, null);
    public static readonly UnitSlider CapMinStep =
        new UnitSlider(UnitKind.Distance, 2, 50, 5, v => Math.Round(v), 1, null, null, 1, null);
    public static readonly UnitSlider CapMaxAcc =
        new UnitSlider(UnitKind.Distance, 0, 200, 10, v => Math.Round(v / 5) * 5, 1, null, null, 5, null);
    public static readonly UnitSlider CapMaxSpeed =
        new UnitSlider(UnitKind.Speed, 0, 150, 5, v => Math.Round(v / 5) * 5, 1, null, null, 5, null);
    public static readonly UnitSlider CapClose =
        new UnitSlider(UnitKind.Distance, 10, 100, 5, v => Math.Round(v), 1, null, null, 1, null);
    public static readonly UnitSlider CapTerrAway =
        new UnitSlider(UnitKind.Distance, 10, 300, 10, v => Math.Round(v / 5) * 5, 1, null, null, 5, null);
    /// <summary>
    /// The only slider given both MinAreaMetric and MinAreaImperial.
    /// </summary>
    public static readonly UnitSlider CapMinArea =
        new UnitSlider(UnitKind.Area, 0.005, 5, 0, MinAreaMetric, 10000, MinAreaImperial, (0.01721763085399449, 12), 1, MinAreaMetric);
    public static readonly UnitSlider FallResume =
        new UnitSlider(UnitKind.Speed, 3, 20, 1, v => v, 1, null, null, 1, null);
    public static readonly UnitSlider FallMinRide =
        new UnitSlider(UnitKind.Speed, 0, 25, 1, v => Math.Round(v), 1, null, null, 1, null);

    /// <summary>
    /// Names come from nameof, so each entry's name always equals its field's name.
    /// </summary>
    public static readonly IReadOnlyList<(string, UnitSlider)> All = new (string, UnitSlider)[]
    {
        (nameof(RecMinStep), RecMinStep),
        (nameof(RecMaxSpeed), RecMaxSpeed),
        (nameof(RecMaxAcc), RecMaxAcc),
        (nameof(RecWarmupAcc), RecWarmupAcc),
        (nameof(RecDash), RecDash),
        (nameof(GpsAlarmAcc), GpsAlarmAcc),
        (nameof(CapMinStep), CapMinStep),
        (nameof(CapMaxAcc), CapMaxAcc),
        (nameof(CapMaxSpeed), CapMaxSpeed),
        (nameof(CapClose), CapClose),
        (nameof(CapTerrAway), CapTerrAway),
        (nameof(CapMinArea), CapMinArea),
        (nameof(FallResume), FallResume),
        (nameof(FallMinRide), FallMinRide)
    };

    /// <summary>
    /// NormalizeToMetric uses S, Get and Set; Name is not read there.
    /// </summary>
    public sealed record Binding(string Name, UnitSlider S, Func<double> Get, Action<double> Set);
}
