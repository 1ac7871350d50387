namespace EucAppProject.Mobile.Services;

/// <summary>
/// Whether a value fits its tile, with no UI framework in it.
/// <para>
/// It depends on the tile, not on the screen.
/// </para>
/// </summary>
public static class TileFit
{
    /// <summary>
    /// Mean advance of a digit, in em.
    /// </summary>
    public const double DigitAdvance = 0.52;

    /// <summary>Advance per character of the unit and its separating space, in em.</summary>
    public const double UnitAdvance = 0.30;

    /// <summary>Mean advance per label letter, in em.</summary>
    public const double LabelAdvance = 0.50;

    /// <summary>Horizontal padding on each side of the tile.</summary>
    public const double Padding = 6;

    /// <summary>Line height per font size.</summary>
    public const double LineFactor = 1.45;

    /// <summary>
    /// Vertical inset on each side of the tile.
    /// </summary>
    public const double CardInset = 5;

    /// <summary>
    /// Bounds of the value size.
    /// </summary>
    public const double MinValue = 11, MaxValue = 92;

    /// <summary>
    /// Bounds of the label size.
    /// </summary>
    public const double MinLabel = 7,  MaxLabel = 13;

    /// <summary>Share of the inner height the label may take.</summary>
    public const double LabelHeightShare = 0.30;

    /// <summary>Share of the inner height the value may take beside a gauge.</summary>
    public const double ValueHeightShareWithGauge = 0.30;

    /// <summary>Smallest tile height that holds the smallest value and the smallest label.</summary>
    public static double MinTileHeight => (MinValue + MinLabel) * LineFactor + 2 * CardInset;

    /// <summary>The content height inside the tile.</summary>
    public static double InnerHeight(double tileH) => Math.Max(1, tileH - 10);

    /// <summary>
    /// Estimated width of the value and its unit, with a space before the unit.
    /// </summary>
    public static double TextWidth(string? value, string? unit, double fontSize)
    {
        // Every character counts as a digit width, whatever it actually is.
        double w = (value?.Length ?? 0) * DigitAdvance * fontSize;
        // The unit adds one extra character for its leading space: unit 'km' at 20 pt adds 3 ×
        // 0.30 × 20 = 18.
        if (!string.IsNullOrEmpty(unit)) w += (unit.Length + 1) * UnitAdvance * fontSize;
        return w;
    }

    /// <summary>
    /// Label width from character count alone, the same estimate used for measuring.
    /// </summary>
    public static double LabelWidth(string? label, double fontSize) =>
        (label?.Length ?? 0) * LabelAdvance * fontSize;

    /// <summary>Size of the label: the largest the tile's area, width and height allow (<see cref="LabelHeightShare"/>), within the label bounds.</summary>
    public static double LabelSize(double tileW, double tileH, string? label)
    {
        // A tile with no size gets the smallest label instead of a division by zero.
        if (tileW <= 0 || tileH <= 0) return MinLabel;
        double innerW = Math.Max(1, tileW - 2 * Padding);
        // The area term keeps the label proportionate: a 100×100 tile allows about 11.5.
        double byArea = Math.Sqrt(tileW * tileH) * 0.115;
        double widthAt1 = LabelWidth(label, 1);
        // An empty label puts no width limit, leaving height and area to decide.
        double byW = widthAt1 > 1e-4 ? innerW / widthAt1 : MaxLabel;
        // The label takes at most 30 % of the inner height, expressed as a font size by dividing
        // by the line factor.
        double byBox = InnerHeight(tileH) * LabelHeightShare / LineFactor;
        // The smallest of the three limits wins, then the bounds; MinLabel may still overflow a
        // tiny tile.
        return Math.Clamp(Math.Min(Math.Min(byArea, byW), byBox), MinLabel, MaxLabel);
    }

    /// <summary>
    /// Value size: the largest by area, by height and by width, within the value bounds; beside a
    /// gauge the height share is <see cref="ValueHeightShareWithGauge"/>.
    /// </summary>
    public static double ValueSize(double tileW, double tileH, string? value, string? unit,
                                   bool hasGauge = false, string? label = null)
    {
        // Unsized tiles get the smallest value size rather than dividing by zero.
        if (tileW <= 0 || tileH <= 0) return MinValue;
        double innerW = Math.Max(1, tileW - 2 * Padding);
        // Beside a gauge the area factor drops from 0.44 to 0.26, leaving room for the gauge.
        double byArea = Math.Sqrt(tileW * tileH) * (hasGauge ? 0.26 : 0.44);
        double innerH = InnerHeight(tileH);
        // Without a gauge the value gets whatever height the label's line leaves, so label sizing
        // comes first.
        double byHeight = hasGauge ? innerH * ValueHeightShareWithGauge : (innerH - LabelSize(tileW, tileH, label) * LineFactor) / LineFactor;
        double widthAt1 = TextWidth(value, unit, 1);
        double byW = widthAt1 > 1e-4 ? innerW / widthAt1 : MaxValue;
        // Clamping to MinValue can return a size that still does not fit; TooNarrow reports that
        // case.
        return Math.Clamp(Math.Min(Math.Min(byArea, byHeight), byW), MinValue, MaxValue);
    }

    /// <summary>True if the value fits the tile's width at this font size.</summary>
    public static bool Fits(double tileW, string? value, string? unit, double fontSize) =>
        TextWidth(value, unit, fontSize) <= tileW - 2 * Padding + 1e-3;

    /// <summary>True if the value and its label fit the tile's height one above the other.</summary>
    public static bool FitsHeight(double tileH, double valueFs, double labelFs) =>
        (valueFs + labelFs) * LineFactor + 2 * CardInset <= tileH + 1e-3;

    /// <summary>Value + label fit the tile together at the sizes chosen for them.</summary>
    public static bool FitsBox(double tileW, double tileH, string? value, string? unit, string? label)
    {
        // Uses the no-gauge layout only, so it answers for plain tiles.
        double vs = ValueSize(tileW, tileH, value, unit, label: label);
        double ls = LabelSize(tileW, tileH, label);
        // Both checks are needed because the clamp to minimum sizes can break either width or
        // height.
        return Fits(tileW, value, unit, vs) && FitsHeight(tileH, vs, ls);
    }

    /// <summary>
    /// True when the value is too wide even at <see cref="MinValue"/>.
    /// </summary>
    public static bool TooNarrow(double tileW, string? value, string? unit) =>
        !Fits(tileW, value, unit, MinValue);
}

/// <summary>
/// The 'Плитки' sizes as whole tiles against a 12-column, 8-row grid, shown as percentages.
/// </summary>
public static class TilePercent
{
    /// <summary>Tile widths the size can take, in columns of 12.</summary>
    public static readonly int[] WidthCols = [3, 4, 6, 8, 9, 12];

    /// <summary>Tile heights the size can take, in rows of 8.</summary>
    public static readonly int[] HeightRows = [1, 2, 3, 4, 5, 6, 7, 8];

    /// <summary>Share, rounded to whole percent; halves round away from zero.</summary>
    public static int WidthPercent(int cols) => (int)Math.Round(100.0 * cols / WidgetSizes.Columns, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Eighths give halves: 1 row is 12.5, rounded away from zero to 13 %; 3 rows is 37.5, giving
    /// 38 %.
    /// </summary>
    public static int HeightPercent(int rows) => (int)Math.Round(100.0 * rows / WidgetSizes.Rows, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Widths in twelfths: 4 columns give 33 %, 8 give 67 %.
    /// </summary>
    public static string WidthLabel(int cols) => WidthPercent(cols) + " %";
    public static string HeightLabel(int rows) => HeightPercent(rows) + " %";

    /// <summary>The whole choice in one line: the width and then the height.</summary>
    public static string Describe(int cols, int rows) => $"{WidthLabel(cols)} × {HeightLabel(rows)}";
}
