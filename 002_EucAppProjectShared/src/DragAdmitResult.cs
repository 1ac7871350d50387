/*
 * Immutable record pairing an Ok flag with texts, flags and an optional code.
 */
namespace EucAppProject.Shared;

public sealed record DragAdmitResult(bool Ok, string Why, string Warn, bool Training, bool ByGps = false,
                                     string Code = "", string[]? Args = null);
