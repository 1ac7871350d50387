/*
 * Positional records carry icon state and two requests, one naming an icon and one sending pixels,
 * each with stones.
 */
using System.Collections.Generic;

namespace EucAppProject.Shared;

public record LookIconsDto(
    bool Enabled,
    string? Active,
    List<string> Owned,
    Dictionary<string, string> OwnPixels,
    LookRequestDto? Pending,
    LookRequestDto? LastDecided,
    int PriceCatalog,
    int PriceCustom,
    bool PayLater = false);

/// <summary>
/// An omitted Price stays null, and Exact defaults to false.
/// </summary>
public record LookIconRequest(string Icon, List<long> Stones, int? Price = null, bool Exact = false);

public record LookPixelsRequest(string Pixels, List<long> Stones, int? Price = null, bool Exact = false);
