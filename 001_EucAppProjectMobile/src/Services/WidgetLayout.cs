/*
 * Defines the widget grid model: a 12×8 field, a cycle of size presets with titles, and placement
 * and layout types stored as JSON under short keys. ScreenGeometry turns screen size into a
 * geometry key, and field size and gaps into cell and row metrics.
 */
using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>Předvolba velikosti v mřížce widgetů.</summary>
public sealed record WidgetSizePreset(int W, int H, string Title, string Note);

public static class WidgetSizes
{
    public const int Columns = 12;

    public const int Rows = 8;

    /// <summary>
    /// Order matters, because Next steps through this list and wraps from the last entry back to
    /// the first.
    /// </summary>
    public static readonly IReadOnlyList<WidgetSizePreset> All = new[]
    {
        new WidgetSizePreset(3, 1, L.T("wlay.size.q14"),       L.T("wlay.hint.small")),
        new WidgetSizePreset(4, 1, L.T("wlay.size.q13"),       L.T("wlay.hint.three")),
        new WidgetSizePreset(6, 1, L.T("wlay.size.q12"),       L.T("wlay.hint.two")),
        new WidgetSizePreset(6, 2, L.T("wlay.size.q12tall"),   L.T("wlay.hint.half")),
        new WidgetSizePreset(12, 1, L.T("wlay.size.full"),     L.T("wlay.hint.strip")),
        new WidgetSizePreset(12, 2, L.T("wlay.size.fulltall"), L.T("wlay.hint.chart")),
        new WidgetSizePreset(12, 4, L.T("wlay.size.fullsquare"), L.T("wlay.hint.gauge")),
    };

    public static WidgetSizePreset? Find(int w, int h)
    {
        foreach (var s in All)
        {
            if (s.W == w && s.H == h) return s;
        }
        return null;
    }

    /// <summary>Jak má velikost znít uživateli.</summary>
    public static string Title(int w, int h)
    {
        var s = Find(w, h);
        // Sizes that are not presets get fraction text, with row text added only when taller than
        // one row.
        return s != null ? s.Title : Fraction(w) + (h > 1 ? L.F("wlay.rows", h) : "");
    }

    public static string Fraction(int w)
    {
        if (w >= Columns) return L.T("wlay.size.full");
        if (w * 2 == Columns) return L.T("wlay.size.q12");
        if (w * 3 == Columns) return L.T("wlay.size.q13");
        if (w * 4 == Columns) return L.T("wlay.size.q14");
        // Widths at or above the column count, and exact halves, thirds and quarters, get named
        // text; anything else shows as w/12, so 5 gives 5/12.
        return w + "/" + Columns;
    }

    public static (int W, int H) Next(int w, int h)
    {
        for (var i = 0; i < All.Count; i++)
        {
            if (All[i].W == w && All[i].H == h)
                return (All[(i + 1) % All.Count].W, All[(i + 1) % All.Count].H);
        }
        // A size that is not a preset restarts the cycle at the first preset.
        return (All[0].W, All[0].H);
    }

    /// <summary>
    /// Limits to the full 12×8 field, not to a layout's own Columns.
    /// </summary>
    public static (int W, int H) Clamp(int w, int h)
        => (Math.Clamp(w, 1, Columns), Math.Clamp(h, 1, Rows));
}

/// <summary>Jedna dlaždice.</summary>
public sealed class WidgetPlacement
{
    /// <summary>
    /// The JSON keys come from these attributes, so renaming them would stop saved layouts from
    /// reading back.
    /// </summary>
    [JsonPropertyName("k")] public WheelWidgetKind Kind { get; set; }
    [JsonPropertyName("w")] public int W { get; set; } = 3;
    [JsonPropertyName("h")] public int H { get; set; } = 1;

    [JsonPropertyName("c")] public int Col { get; set; }
    [JsonPropertyName("r")] public int Row { get; set; }

    [JsonIgnore]
    public string SizeTitle => WidgetSizes.Title(W, H);

    public WidgetPlacement Copy()
        => new() { Kind = Kind, W = W, H = H, Col = Col, Row = Row };
}

public sealed class WidgetLayout
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    [JsonPropertyName("geo")] public string Geometry { get; set; } = "pphone";

    [JsonPropertyName("cols")] public int Columns { get; set; } = WidgetSizes.Columns;

    [JsonPropertyName("items")] public List<WidgetPlacement> Items { get; set; } = [];

    /// <summary>
    /// Placements are copied one by one, so editing the copy leaves the original unchanged.
    /// </summary>
    public WidgetLayout Copy()
        => new() { Name = Name, Geometry = Geometry, Columns = Columns, Items = Items.Select(i => i.Copy()).ToList() };
}

/// <summary>
/// Geometrie plochy widgetů.
/// </summary>
public static class ScreenGeometry
{
    /// <summary>
    /// Both column lookups ignore their argument and always return 12.
    /// </summary>
    public static int ColumnsFor(double widthDp) => WidgetSizes.Columns;

    public static string Key(double widthDp, double heightDp)
    {
        // A square screen counts as portrait, and width alone picks the size class: 900×400 gives
        // lwide and 400×800 gives pphone.
        var prefix = widthDp > heightDp ? 'l' : 'p';
        return prefix + (widthDp >= 840 ? "wide" : widthDp >= 600 ? "mid" : "phone");
    }

    public static int ColumnsOfKey(string key) => WidgetSizes.Columns;

    public static double CellWidth(double fieldW) => fieldW > 0 ? fieldW / WidgetSizes.Columns : 0;

    public static double RowHeight(double fieldW, double fieldH) => fieldH > 0 ? fieldH / WidgetSizes.Rows : 0;

    /// <summary>
    /// The eleven gaps between twelve columns are taken out before dividing, so width 360 with gap
    /// 4 gives 316 / 12 ≈ 26.3.
    /// </summary>
    public static double CellWidthGap(double fieldW, double gap)
        => fieldW > 0 ? (fieldW - gap * (WidgetSizes.Columns - 1)) / WidgetSizes.Columns : 0;

    public static double RowHeightGap(double fieldH, double gap)
        => fieldH > 0 ? (fieldH - gap * (WidgetSizes.Rows - 1)) / WidgetSizes.Rows : 0;

    /// <summary>
    /// This is the offset of the first row plus h rows and the h - 1 gaps inside the widget: row 2,
    /// h 2, rowH 50 and gap 4 give 108 + 100 + 4 = 212.
    /// </summary>
    public static double BottomOf(int row, int h, double rowH, double gap)
        => row * (rowH + gap) + h * rowH + (h - 1) * gap;

    public static double RightOf(int col, int w, double cellW, double gap)
        => col * (cellW + gap) + w * cellW + (w - 1) * gap;

    public static int CellsInField => WidgetSizes.Columns * WidgetSizes.Rows;

    /// <summary>
    /// Keys outside the six known ones are returned as they are, and null as empty text.
    /// </summary>
    public static string Describe(string key) => key switch
    {
        "pphone" => L.T("wlay.geom.pphone"),
        "lphone" => L.T("wlay.geom.lphone"),
        "pmid" => L.T("wlay.geom.pmid"),
        "lmid" => L.T("wlay.geom.lmid"),
        "pwide" => L.T("wlay.geom.pwide"),
        "lwide" => L.T("wlay.geom.lwide"),
        _ => key ?? "",
    };
}
