namespace EucAppProject.Mobile.Services;

// Font and button sizes that fit the text and rows they are shown in.
public static class LayoutFitRule
{
    // Average glyph advance as a share of the font size, sized for Cyrillic.
    public const double CyrAdvance = 0.62;
    // UI sizing floor.
    public const double MinSize = 10;
    public const double MaxButton = 54;
    public const double MinButton = 34;

    // The longest piece of text between spaces, line breaks, non-breaking spaces, hyphens, dashes and slashes.
    public static string LongestWord(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var best = "";
        foreach (var t in text.Split(new[] { ' ', '\n', '\u00A0', '-', '—', '/' },
                                     StringSplitOptions.RemoveEmptyEntries))
            if (t.Length > best.Length) best = t;
        return best;
    }

    // The size the widest word fits `widthDp` at; never above `baseSize`, never below MinSize.
    // `windowScale` is the screen's own scaling.
    public static double SizeFor(double baseSize, string text, double widthDp, double windowScale)
    {
        var word = LongestWord(text);
        if (word.Length == 0 || widthDp <= 0 || baseSize <= 0) return baseSize;
        var scale = double.IsNaN(windowScale) || windowScale <= 0 ? 1 : windowScale;
        if (word.Length * CyrAdvance * baseSize * scale <= widthDp) return baseSize;
        // Floored to the half step.
        var fit = Math.Floor(widthDp / (word.Length * CyrAdvance * scale) * 2) / 2;
        return Math.Max(MinSize, Math.Min(baseSize, fit));
    }

    // A settings row holds a title on the left and a button on the right; the button grows with the row's
    // actual height, between the sizes the page was written at.
    public static double ButtonSize(double rowHeight)
    {
        if (double.IsNaN(rowHeight) || rowHeight <= 0) return MaxButton;
        // Example: row 100 gives floor(48 - 5) = 43, clamped to 34 to 54; rows under about 81 get
        // the minimum.
        var fit = Math.Floor(rowHeight * 0.48d - 5);
        return Math.Max(MinButton, Math.Min(MaxButton, fit));
    }
}
