/*
 * Immutable record with value equality, bundling one model's identifier, name, layout, boolean
 * feature flags and cell count.
 */
namespace EucAppProject.Mobile.Services;

public sealed record InMotionV2Model(
    int Id,
    string Name,
    InMotionV2Layout Layout,
    bool MaxSpeedWithAlarm,
    bool HornIsBeep,
    bool LightTwoBytes,
    bool HasDrl,
    int Cells);
