/*
 * Draws a thin horizontal range bar. Update clamps both fractions into 0..1, stores them on a
 * private drawable and invalidates the view. The drawable's Draw then paints the track and the
 * average tick, and, only when a value exists, a segment and a marker.
 */
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

/// <summary>Fixed-scale range bar: the whole track is the metric's reference range, the vertical tick is the session average, and the accent segment runs from the average to the current value marker.</summary>
public sealed class MetricRangeBarView : GraphicsView
{
    private readonly D _d = new();
    public MetricRangeBarView()
    {
        Drawable = _d;
        HeightRequest = 14;
        BackgroundColor = Colors.Transparent;
        InputTransparent = true;
    }

    public void Update(double currentFrac, double avgFrac, Color color, bool hasValue)
    {
        _d.Cur = Clamp01(currentFrac);
        _d.Avg = Clamp01(avgFrac);
        _d.Color = color;
        _d.Has = hasValue;
        Invalidate();
    }

    /// <summary>
    /// NaN or infinite fractions become 0, so a bad average puts the tick at the track's left end.
    /// </summary>
    private static double Clamp01(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Clamp(v, 0, 1);

    private sealed class D : IDrawable
    {
        public double Cur, Avg;
        public Color Color = Ui.Accent;
        public bool Has;
        public void Draw(ICanvas c, RectF rect)
        {
            if (rect.Width < 8 || rect.Height < 4) return;
            float cy = rect.Center.Y;
            // A 4.5 inset equals the marker radius, so a marker at 0 or 1 stays inside the view.
            float x1 = rect.Left + 4.5f, x2 = rect.Right - 4.5f;
            if (x2 <= x1) return;
            c.FillColor = Ui.EdgeSoft;
            c.FillRoundedRectangle(x1, cy - 1.5f, x2 - x1, 3, 1.5f);
            // Fractions map linearly onto the inset track. For example, a width of 108 gives a
            // 99-wide track, so an Avg of 0.5 lands at x 54.
            float ax = (float)(x1 + Avg * (x2 - x1));
            c.StrokeColor = Ui.Muted; c.StrokeSize = 1;
            c.DrawLine(ax, cy - 5, ax, cy + 5);
            // Without a value, only the track and the tick are drawn.
            if (!Has) return;
            float x = (float)(x1 + Cur * (x2 - x1));
            c.StrokeColor = Color; c.StrokeSize = 3; c.StrokeLineCap = LineCap.Round;
            c.DrawLine(ax, cy, x, cy);
            c.FillColor = Color; c.FillCircle(x, cy, 4.5f);
            // A surface-coloured ring outlines the marker against the segment.
            c.StrokeColor = Ui.Surface; c.StrokeSize = 1.5f; c.DrawCircle(x, cy, 4.5f);
        }
    }
}
