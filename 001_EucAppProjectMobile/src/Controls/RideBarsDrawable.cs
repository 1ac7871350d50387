using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

/// <summary>Battery and range bars drawn beside the speedometer: the battery bar fills with the
/// charge percentage, the range bar fills with the range's light fraction and is labelled with
/// the distance left.</summary>
internal sealed class RideBarsDrawable : Microsoft.Maui.Graphics.IDrawable
{
    public double Battery;
    public RideRange Range;
    public bool HasData;

    private static Microsoft.Maui.Graphics.Color Track =>
        UiTheme.P.Key == "dark" ? Ui.EdgeSoft.WithAlpha(0.85f) : Ui.EdgeSoft;
    private static Microsoft.Maui.Graphics.Color Energy => Ui.OkDeep;
    private static Microsoft.Maui.Graphics.Color Light => Ui.OkText;
    private static Microsoft.Maui.Graphics.Color Dark => Ui.OkTint;

    public void Draw(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.RectF rect)
    {
        // Two runs stacked one above the other, each with its own symbol.
        var (x0, x1) = RideBarsLayout.Bars(rect.Left, rect.Right);
        // The width is floored at 10 so a very narrow rect still draws a visible track.
        float w = Math.Max(10, x1 - x0), h = 12;
        float yb = rect.Top + 20;          // battery bar
        float yr = yb + 36;                 // range bar
        // The charge is clamped to 0..100 so the fill never runs past the track; with no data the
        // fill stays empty and the label shows a dash.
        double frac = HasData ? Math.Clamp(Battery, 0, 100) : 0;

        // Battery run (top): symbol next to the bar, track + filled segment, caption above.
        c.FontSize = 18; c.FontColor = RideDialDrawable.Ink;
        c.DrawString("🔋", x0 - 30, yb - 6, 26, 24,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        // The track is drawn first so the fill paints over it.
        c.FillColor = Track; c.FillRoundedRectangle(x0, yb, w, h, 6);
        if (frac > 0) { c.FillColor = Energy; c.FillRoundedRectangle(x0, yb, (float)(w * frac / 100), h, 6); }
        c.FontSize = 15; c.FontColor = Ui.Ink;
        // The 60-wide caption is centred on the fill's end, so it follows the charge: at 40% of a
        // 200 px bar it centres 80 px from x0.
        c.DrawString(HasData ? $"{frac:0}%" : "—",
            x0 + (float)(w * frac / 100) - 30, yb - 18, 60, 16,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // Chevron drawn just beyond the end of the battery bar.
        c.FontSize = 16; c.FontColor = Ui.Chevron;
        c.DrawString("›", x1 + 6, yb - 5, 16, 22,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);

        // Range run (bottom): symbol beside the bar, dark base track,
        // light fill = the range's light fraction.
        c.FontSize = 16; c.FontColor = Ui.OkText;
        c.DrawString("➜", x0 - 30, yr - 6, 26, 24,
            Microsoft.Maui.Graphics.HorizontalAlignment.Center,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
        c.FillColor = Dark; c.FillRoundedRectangle(x0, yr, w, h, 6);
        // LightFraction is used as a 0..1 fraction, unlike Battery which is 0..100; for example
        // 0.25 on a 200 px bar fills 50 px.
        double lf = HasData ? Range.LightFraction : 0;
        if (lf > 0) { c.FillColor = Light; c.FillRoundedRectangle(x0, yr, (float)(w * lf), h, 6); }

        c.FontColor = Ui.Ink; c.FontSize = 16;
        // With no data, or when LeftKm is null, a dash is shown with the unit chosen from the
        // rider's setting; with a value, the kilometres are passed to UnitText.KmLong.
        c.DrawString(HasData && Range.LeftKm is double k ? UnitText.KmLong(k, L.Unit(k.ToString("0", L.NumCulture), "unit.km"), null)
            : L.Unit("—", L.Units == Shared.UnitSystem.Mi ? "unit.mi" : "unit.km"),
            x1 + 6, yr - 5, 64, 22,
            Microsoft.Maui.Graphics.HorizontalAlignment.Left,
            Microsoft.Maui.Graphics.VerticalAlignment.Center);
    }
}
