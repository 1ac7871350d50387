/*
 * Holds a fixed table of line icons and looks them up by name. Each icon is an array of strokes
 * whose path strings use SVG path syntax on a 24-unit square. Get resolves a name to its strokes
 * and falls back to a small filled dot for null or unknown names, while Has reports whether a name
 * is in the table without falling back. Each stroke carries its path, a fill flag and an optional
 * color of its own. The path strings put a single space between every command letter and number,
 * which is the form IconScale.Scale splits on when it resizes a path.
 */
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// The table is built once when the type is initialized, and no member of the class changes it
/// afterwards. Names are compared by the dictionary's default string comparer, which is ordinal and
/// case-sensitive: 'gear' finds the gear icon, but 'Gear' does not, and Get then returns the dot
/// instead.
/// </summary>
public static class IconPaths
{
    /// <summary>
    /// This is the side of the square that the path coordinates in All are drawn against, with its
    /// center at (12,12): the full circles in wheel, help, info, globe and clock all run from x 3
    /// to x 21 around that center. To draw an icon at another size, the coordinates can be
    /// multiplied by size / Grid. For example, IconScale.Scale(path, 48 / Grid) doubles every
    /// coordinate and turns M 3 12 into M 6 24.
    /// </summary>
    public const double Grid = 24.0;
    /// <summary>
    /// This is the key of the icon Get returns for null or unknown names, and it must stay a key in
    /// All. Get indexes All[Fallback] directly, so if the key were missing, every fallback lookup
    /// would throw KeyNotFoundException instead of returning an icon. The dot entry it names is one
    /// filled circle of radius 3 centered at (12,12), drawn as two half arcs from (9,12) to (15,12)
    /// and back.
    /// </summary>
    public const string Fallback = "dot";
    /// <summary>
    /// Maps each icon name to its strokes; every path is SVG path data in absolute coordinates. M
    /// moves, L draws a line, C and S draw cubic curves, Z closes, and A rx ry rotation large-arc
    /// sweep x y draws an elliptical arc. A full circle is two arcs: M 3 12 A 9 9 0 1 0 21 12 A 9 9
    /// 0 1 0 3 12 Z goes from (3,12) to (21,12) and back with radius 9 around (12,12). Only the
    /// inner circle of rec sets its own color. Because the initializer uses indexer assignments, a
    /// repeated key silently replaces the earlier entry instead of throwing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IconStroke[]> All = new Dictionary<string, IconStroke[]>
    {
        ["home"]       = new[] { new IconStroke("M 3.5 11 L 12 4 L 20.5 11"),
                                 new IconStroke("M 6 9.5 L 6 20 L 18 20 L 18 9.5"),
                                 new IconStroke("M 10 20 L 10 14.5 L 14 14.5 L 14 20") },
        ["ride"]       = new[] { new IconStroke("M 4 16 A 8 8 0 0 1 20 16"),
                                 new IconStroke("M 12 16 L 16.5 11.5"),
                                 new IconStroke("M 10.8 16 A 1.2 1.2 0 1 0 13.2 16 A 1.2 1.2 0 1 0 10.8 16 Z") },
        ["map"]        = new[] { new IconStroke("M 9 4 L 3 6 L 3 20 L 9 18 L 15 20 L 21 18 L 21 4 L 15 6 L 9 4 Z"),
                                 new IconStroke("M 9 4 L 9 18"),
                                 new IconStroke("M 15 6 L 15 20") },
        ["efir"]       = new[] { new IconStroke("M 10 12 A 2 2 0 1 0 14 12 A 2 2 0 1 0 10 12 Z"),
                                 new IconStroke("M 8.2 8.2 A 5.4 5.4 0 0 0 8.2 15.8"),
                                 new IconStroke("M 15.8 8.2 A 5.4 5.4 0 0 1 15.8 15.8"),
                                 new IconStroke("M 5.3 5.3 A 9.5 9.5 0 0 0 5.3 18.7"),
                                 new IconStroke("M 18.7 5.3 A 9.5 9.5 0 0 1 18.7 18.7") },
        ["tracks"]     = new[] { new IconStroke("M 3.8 18 A 2.2 2.2 0 1 0 8.2 18 A 2.2 2.2 0 1 0 3.8 18 Z"),
                                 new IconStroke("M 15.8 6 A 2.2 2.2 0 1 0 20.2 6 A 2.2 2.2 0 1 0 15.8 6 Z"),
                                 new IconStroke("M 8.2 18 L 15 18 A 3 3 0 0 0 15 12 L 9 12 A 3 3 0 0 1 9 6 L 15.8 6") },
        ["people"]     = new[] { new IconStroke("M 5.6 8 A 3.4 3.4 0 1 0 12.4 8 A 3.4 3.4 0 1 0 5.6 8 Z"),
                                 new IconStroke("M 2.8 20 A 6.2 6.2 0 0 1 15.2 20"),
                                 new IconStroke("M 14.4 9 A 2.6 2.6 0 1 0 19.6 9 A 2.6 2.6 0 1 0 14.4 9 Z"),
                                 new IconStroke("M 16.2 14.3 A 5 5 0 0 1 21.4 20") },
        ["wheel"]      = new[] { new IconStroke("M 3 12 A 9 9 0 1 0 21 12 A 9 9 0 1 0 3 12 Z"),
                                 new IconStroke("M 9 12 A 3 3 0 1 0 15 12 A 3 3 0 1 0 9 12 Z"),
                                 new IconStroke("M 12 3 L 12 9"),
                                 new IconStroke("M 12 15 L 12 21"),
                                 new IconStroke("M 3 12 L 9 12"),
                                 new IconStroke("M 15 12 L 21 12") },
        ["help"]       = new[] { new IconStroke("M 3 12 A 9 9 0 1 0 21 12 A 9 9 0 1 0 3 12 Z"),
                                 new IconStroke("M 9.6 9.3 A 2.5 2.5 0 0 1 14.4 10.3 C 14.4 12 12 12.4 12 14"),
                                 new IconStroke(Path: "M 11.4 17.2 A 0.6 0.6 0 1 0 12.6 17.2 A 0.6 0.6 0 1 0 11.4 17.2 Z", Fill: true) },
        ["user"]       = new[] { new IconStroke("M 8 8 A 4 4 0 1 0 16 8 A 4 4 0 1 0 8 8 Z"),
                                 new IconStroke("M 4 21 A 8 8 0 0 1 20 21") },
        ["gear"]       = new[] { new IconStroke("M 18.885 9.895 L 21.482 10.498 L 21.482 13.502 L 18.885 14.105 L 18.357 15.38 L 19.767 17.643 L 17.643 19.767 L 15.38 18.357 L 14.105 18.885 L 13.502 21.482 L 10.498 21.482 L 9.895 18.885 L 8.62 18.357 L 6.357 19.767 L 4.233 17.643 L 5.643 15.38 L 5.115 14.105 L 2.518 13.502 L 2.518 10.498 L 5.115 9.895 L 5.643 8.62 L 4.233 6.357 L 6.357 4.233 L 8.62 5.643 L 9.895 5.115 L 10.498 2.518 L 13.502 2.518 L 14.105 5.115 L 15.38 5.643 L 17.643 4.233 L 19.767 6.357 L 18.357 8.62 Z"),
                                 new IconStroke("M 9 12 A 3 3 0 1 0 15 12 A 3 3 0 1 0 9 12 Z") },
        ["search"]     = new[] { new IconStroke("M 4.5 11 A 6.5 6.5 0 1 0 17.5 11 A 6.5 6.5 0 1 0 4.5 11 Z"),
                                 new IconStroke("M 20 20 L 15.8 15.8") },
        ["bell"]       = new[] { new IconStroke("M 6 16 L 6 11 A 6 6 0 0 1 18 11 L 18 16 L 19.5 18 L 4.5 18 Z"),
                                 new IconStroke("M 10 20.5 A 2 2 0 0 0 14 20.5") },
        ["target"]     = new[] { new IconStroke("M 3.5 12 A 8.5 8.5 0 1 0 20.5 12 A 8.5 8.5 0 1 0 3.5 12 Z"),
                                 new IconStroke("M 7.5 12 A 4.5 4.5 0 1 0 16.5 12 A 4.5 4.5 0 1 0 7.5 12 Z"),
                                 new IconStroke("M 12 12 L 17 7") },
        ["sliders"]    = new[] { new IconStroke("M 4 7 L 14 7"),
                                 new IconStroke("M 18 7 L 20 7"),
                                 new IconStroke("M 14 7 A 2 2 0 1 0 18 7 A 2 2 0 1 0 14 7 Z"),
                                 new IconStroke("M 4 17 L 8 17"),
                                 new IconStroke("M 12 17 L 20 17"),
                                 new IconStroke("M 8 17 A 2 2 0 1 0 12 17 A 2 2 0 1 0 8 17 Z") },
        ["flag"]       = new[] { new IconStroke("M 5 21 L 5 4"),
                                 new IconStroke("M 5 4 L 17 4 L 14.5 8.5 L 17 13 L 5 13") },
        ["speaker"]    = new[] { new IconStroke("M 4 10 L 4 14 L 7 14 L 12 18 L 12 6 L 7 10 L 4 10 Z"),
                                 new IconStroke("M 16 9.2 A 4 4 0 0 1 16 14.8"),
                                 new IconStroke("M 18.6 6.6 A 7.6 7.6 0 0 1 18.6 17.4") },
        ["speaker_off"]= new[] { new IconStroke("M 4 10 L 4 14 L 7 14 L 12 18 L 12 6 L 7 10 L 4 10 Z"),
                                 new IconStroke("M 16 9 L 21 15"),
                                 new IconStroke("M 21 9 L 16 15"),
                                 new IconStroke("M 3 3 L 21 21") },
        ["rec"]        = new[] { new IconStroke("M 3.5 12 A 8.5 8.5 0 1 0 20.5 12 A 8.5 8.5 0 1 0 3.5 12 Z"),
                                 new IconStroke("M 8.4 12 A 3.6 3.6 0 1 0 15.6 12 A 3.6 3.6 0 1 0 8.4 12 Z", true, "#F87171") },
        ["journal"]    = new[] { new IconStroke("M 6 3 L 15 3 L 19 7 L 19 21 L 6 21 Z"),
                                 new IconStroke("M 14 3 L 14 8 L 19 8"),
                                 new IconStroke("M 9 13 L 16 13"),
                                 new IconStroke("M 9 17 L 14 17") },
        ["cloud_up"]   = new[] { new IconStroke("M 7 18 A 4.51 4.51 0 0 1 6.4 9 A 6 6 0 0 1 17.8 10.6 A 3.8 3.8 0 0 1 17.5 18"),
                                 new IconStroke("M 12 12 L 12 20"),
                                 new IconStroke("M 9 15 L 12 12 L 15 15") },
        ["cloud_off"]  = new[] { new IconStroke("M 3 3 L 21 21"),
                                 new IconStroke("M 8.5 8.7 A 6 6 0 0 1 17.8 10.6 A 3.8 3.8 0 0 1 19 17.6"),
                                 new IconStroke("M 7 18 A 4.5 4.5 0 0 1 5.4 9.3") },
        ["back"]       = new[] { new IconStroke("M 15 5 L 8 12 L 15 19") },
        ["chevron"]    = new[] { new IconStroke("M 9 6 L 15 12 L 9 18") },
        ["battery"]    = new[] { new IconStroke("M 5 7 L 17 7 A 2 2 0 0 1 19 9 L 19 15 A 2 2 0 0 1 17 17 L 5 17 A 2 2 0 0 1 3 15 L 3 9 A 2 2 0 0 1 5 7 Z"),
                                 new IconStroke("M 21 10.5 L 21 13.5"),
                                 new IconStroke("M 6.5 9.5 L 12.5 9.5 A 1 1 0 0 1 13.5 10.5 L 13.5 13.5 A 1 1 0 0 1 12.5 14.5 L 6.5 14.5 A 1 1 0 0 1 5.5 13.5 L 5.5 10.5 A 1 1 0 0 1 6.5 9.5 Z", Fill: true) },
        ["pulse"]      = new[] { new IconStroke("M 3 12 L 7 12 L 10 5 L 14 19 L 17 12 L 21 12") },
        ["calendar"]   = new[] { new IconStroke("M 6 5 L 18 5 A 2 2 0 0 1 20 7 L 20 18 A 2 2 0 0 1 18 20 L 6 20 A 2 2 0 0 1 4 18 L 4 7 A 2 2 0 0 1 6 5 Z"),
                                 new IconStroke("M 4 10 L 20 10"),
                                 new IconStroke("M 9 3 L 9 7"),
                                 new IconStroke("M 15 3 L 15 7") },
        ["info"]       = new[] { new IconStroke("M 3 12 A 9 9 0 1 0 21 12 A 9 9 0 1 0 3 12 Z"),
                                 new IconStroke("M 12 11 L 12 17"),
                                 new IconStroke(Path: "M 11.4 7.6 A 0.6 0.6 0 1 0 12.6 7.6 A 0.6 0.6 0 1 0 11.4 7.6 Z", Fill: true) },
        ["cloud"]      = new[] { new IconStroke("M 7 18 A 4.51 4.51 0 0 1 6.4 9 A 6 6 0 0 1 17.8 10.6 A 3.8 3.8 0 0 1 17.5 18 Z") },
        ["phone"]      = new[] { new IconStroke("M 9 3 L 15 3 A 2 2 0 0 1 17 5 L 17 19 A 2 2 0 0 1 15 21 L 9 21 A 2 2 0 0 1 7 19 L 7 5 A 2 2 0 0 1 9 3 Z"),
                                 new IconStroke("M 11 18 L 13 18") },
        ["globe"]      = new[] { new IconStroke("M 3 12 A 9 9 0 1 0 21 12 A 9 9 0 1 0 3 12 Z"),
                                 new IconStroke("M 3 12 L 21 12"),
                                 new IconStroke("M 12 3 A 14 14 0 0 1 12 21"),
                                 new IconStroke("M 12 3 A 14 14 0 0 0 12 21") },
        ["pin"]        = new[] { new IconStroke("M 12 21 S 5.5 15 5.5 10 A 6.5 6.5 0 0 1 18.5 10 C 18.5 15 12 21 12 21 Z"),
                                 new IconStroke("M 9.7 10 A 2.3 2.3 0 1 0 14.3 10 A 2.3 2.3 0 1 0 9.7 10 Z") },
        ["navigate"]   = new[] { new IconStroke("M 12 2 L 20 21 L 12 17 L 4 21 Z") },
        ["gem"]        = new[] { new IconStroke("M 6 4 L 18 4 L 22 9 L 12 21 L 2 9 Z"),
                                 new IconStroke("M 2 9 L 22 9"),
                                 new IconStroke("M 6 4 L 9 9 L 12 4 L 15 9 L 18 4"),
                                 new IconStroke("M 9 9 L 12 21 L 15 9") },
        ["trophy"]     = new[] { new IconStroke("M 7 4 L 17 4 L 17 9 A 5 5 0 0 1 7 9 Z"),
                                 new IconStroke("M 7 6 L 4 6 L 4 7 A 3 3 0 0 0 7 10"),
                                 new IconStroke("M 17 6 L 20 6 L 20 7 A 3 3 0 0 1 17 10"),
                                 new IconStroke("M 12 14 L 12 18"),
                                 new IconStroke("M 8 20 L 16 20") },
        ["chat"]       = new[] { new IconStroke("M 4 6 L 20 6 L 20 16 L 8 16 L 4 20 Z") },
        ["plus"]       = new[] { new IconStroke("M 12 5 L 12 19"),
                                 new IconStroke("M 5 12 L 19 12") },
        ["models"]     = new[] { new IconStroke("M 3 12 A 9 9 0 1 0 21 12 A 9 9 0 1 0 3 12 Z"),
                                 new IconStroke("M 9 12 A 3 3 0 1 0 15 12 A 3 3 0 1 0 9 12 Z"),
                                 new IconStroke("M 12 3 L 12 9"),
                                 new IconStroke("M 12 15 L 12 21"),
                                 new IconStroke("M 3 12 L 9 12"),
                                 new IconStroke("M 15 12 L 21 12") },
        ["alert"]      = new[] { new IconStroke("M 12 3 L 21 19 L 3 19 Z"),
                                 new IconStroke("M 12 10 L 12 14"),
                                 new IconStroke(Path: "M 11.4 16.8 A 0.6 0.6 0 1 0 12.6 16.8 A 0.6 0.6 0 1 0 11.4 16.8 Z", Fill: true) },
        ["message"]    = new[] { new IconStroke("M 4 6 L 20 6 L 20 16 L 8 16 L 4 20 Z"),
                                 new IconStroke("M 9 10 L 15 10") },
        ["font"]       = new[] { new IconStroke("M 4 19 L 9 5 L 10 5 L 15 19"),
                                 new IconStroke("M 6 14 L 13 14"),
                                 new IconStroke("M 15 19 L 18 11 L 21 19"),
                                 new IconStroke("M 16 16.5 L 20 16.5") },
        ["shield"]     = new[] { new IconStroke("M 12 3 L 20 6 L 20 12 C 20 17 16.5 20 12 21 C 7.5 20 4 17 4 12 L 4 6 Z") },
        ["more"]       = new[] { new IconStroke(Path: "M 10.5 5 A 1.5 1.5 0 1 0 13.5 5 A 1.5 1.5 0 1 0 10.5 5 Z", Fill: true),
                                 new IconStroke(Path: "M 10.5 12 A 1.5 1.5 0 1 0 13.5 12 A 1.5 1.5 0 1 0 10.5 12 Z", Fill: true),
                                 new IconStroke(Path: "M 10.5 19 A 1.5 1.5 0 1 0 13.5 19 A 1.5 1.5 0 1 0 10.5 19 Z", Fill: true) },
        ["clock"]      = new[] { new IconStroke("M 3 12 A 9 9 0 1 0 21 12 A 9 9 0 1 0 3 12 Z"),
                                 new IconStroke("M 12 7 L 12 12 L 15.5 14") },
        ["edit"]       = new[] { new IconStroke("M 4 20 L 4 16 L 15 5 L 19 9 L 8 20 Z"),
                                 new IconStroke("M 13 7 L 17 11") },
        ["unlink"]     = new[] { new IconStroke("M 3 3 L 21 21"),
                                 new IconStroke("M 9 7 L 8 7 A 5 5 0 0 0 8 17 L 11 17"),
                                 new IconStroke("M 15 7 L 16 7 A 5 5 0 0 1 18.9 16.1") },
        ["stopwatch"]  = new[] { new IconStroke("M 4 13 A 8 8 0 1 0 20 13 A 8 8 0 1 0 4 13 Z"),
                                 new IconStroke("M 12 13 L 15.5 9.5"),
                                 new IconStroke("M 10 2.5 L 14 2.5"),
                                 new IconStroke("M 12 2.5 L 12 5") },
        ["check"]      = new[] { new IconStroke("M 5 12.5 L 9.5 17 L 19 7.5") },
        ["close"]      = new[] { new IconStroke("M 6 6 L 18 18"),
                                 new IconStroke("M 18 6 L 6 18") },
        ["baro"]       = new[] { new IconStroke("M 3 19 L 9 10 L 13 15 L 16 11 L 21 19 Z") },
        ["down"]       = new[] { new IconStroke("M 6 9.5 L 12 15.5 L 18 9.5") },
        ["reply"]      = new[] { new IconStroke("M 10 5 L 4 11 L 10 17"),
                                 new IconStroke("M 4 11 L 13 11 A 7 7 0 0 1 20 18 L 20 19") },
        ["auto_fit"]   = new[] { new IconStroke("M 3 8.5 L 3 5 A 2 2 0 0 1 5 3 L 8.5 3"),
                                 new IconStroke("M 15.5 3 L 19 3 A 2 2 0 0 1 21 5 L 21 8.5"),
                                 new IconStroke("M 21 15.5 L 21 19 A 2 2 0 0 1 19 21 L 15.5 21"),
                                 new IconStroke("M 8.5 21 L 5 21 A 2 2 0 0 1 3 19 L 3 15.5"),
                                 new IconStroke("M 7.5 15.5 C 10 15.5 9.8 12 12 12 C 14.2 12 14 8.5 16.5 8.5") },
        ["layers"]     = new[] { new IconStroke("M 12 4.5 L 21 9.5 L 12 14.5 L 3 9.5 Z"),
                                 new IconStroke("M 3 14.5 L 12 19.5 L 21 14.5") },
        ["pin_add"]    = new[] { new IconStroke("M 12 21.4 C 12 21.4 5 15.5 5 9.6 A 7 7 0 0 1 19 9.6 C 19 15.5 12 21.4 12 21.4 Z"),
                                 new IconStroke("M 12 6.6 L 12 12.6"),
                                 new IconStroke("M 9 9.6 L 15 9.6") },
        ["zoom_in"]    = new[] { new IconStroke("M 3 10.5 A 7.5 7.5 0 1 0 18 10.5 A 7.5 7.5 0 1 0 3 10.5 Z"),
                                 new IconStroke("M 15.8 15.8 L 21 21"),
                                 new IconStroke("M 10.5 7 L 10.5 14"),
                                 new IconStroke("M 7 10.5 L 14 10.5") },
        ["zoom_out"]   = new[] { new IconStroke("M 3 10.5 A 7.5 7.5 0 1 0 18 10.5 A 7.5 7.5 0 1 0 3 10.5 Z"),
                                 new IconStroke("M 15.8 15.8 L 21 21"),
                                 new IconStroke("M 7 10.5 L 14 10.5") },
        ["dot"]        = new[] { new IconStroke(Path: "M 9 12 A 3 3 0 1 0 15 12 A 3 3 0 1 0 9 12 Z", Fill: true) }
    };

    /// <summary>
    /// Looks the name up in All and returns the stored array itself, not a copy, so a caller that
    /// writes into that array changes the icon for every later lookup of the name. A null name
    /// skips the lookup, because Dictionary throws ArgumentNullException on a null key. Null and
    /// any name that is not a key return All[Fallback], the dot. For example, Get("gear") returns
    /// the two gear strokes, while Get("Gear") and Get(null) each return the single filled dot
    /// stroke.
    /// </summary>
    public static IconStroke[] Get(string? name)
        => name is not null && All.TryGetValue(name, out var s) ? s : All[Fallback];

    /// <summary>
    /// Uses the same case-sensitive lookup as Get but without the fallback, so a caller can tell a
    /// real icon from the dot that Get substitutes. Has("dot") is true, while Has("Gear") and
    /// Has(null) are false, yet Get returns the dot for all three. The null check comes first
    /// because ContainsKey throws on a null key.
    /// </summary>
    public static bool Has(string? name)
        => name is not null && All.ContainsKey(name);
}

/// <summary>Один штрих значка: путь в сетке <see cref="IconPaths.Grid"/>, заливка и, если задан,
/// свой цвет («#RRGGBB»), который перекраска значка не трогает.</summary>
public sealed record IconStroke(string Path, bool Fill = false, string? Color = null)
{
    /// <summary>
    /// This is a read-only alias of Fill, so both report the same flag set through the constructor.
    /// The flag defaults to false, which makes most strokes outlines. Only the small dots, the
    /// battery level bar and the rec center pass true.
    /// </summary>
    public bool Filled => Fill;
    /// <summary>Путь как строка данных геометрии.</summary>
    public string D => Path;
}
