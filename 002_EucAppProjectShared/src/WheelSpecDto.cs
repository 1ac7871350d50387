/*
 * Immutable record for one specification entry: key, label, value text, unit and sort order.
 */
namespace EucAppProject.Shared;

public record WheelSpecDto(
    string SpecKey,
    string Label,
    string Value,
    string Unit,
    int SortOrder);
