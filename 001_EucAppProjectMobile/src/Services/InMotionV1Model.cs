/*
 * Immutable record pairing a code and name with feature flags and a cell count.
 */
using EucAppProject.Shared.Services;

namespace EucAppProject.Mobile.Services;

public sealed record InMotionV1Model(int Code, string Name, bool Modern, bool DedicatedHorn,
    bool HasVolume, bool HasRideMode, int Cells);
