/*
 * Draws a progress ring: a full track circle with a coloured arc running clockwise from the top
 * for a fraction clamped to 0..1. Set stores the values and invalidates, and the ring passes
 * touches through to views beneath it.
 */
namespace EucAppProject.Mobile.Controls;

// Кольцо-дуга доли: от -90° по часовой.
public sealed class DragRing : GraphicsView
{
    readonly RingD _d = new();

    public DragRing()
    {
        Drawable = _d;
        InputTransparent = true;
    }

    public void Set(double fraction, Color fill)
    {
        // Clamping keeps the sweep between nothing and one full turn.
        _d.Fraction = Math.Clamp(fraction, 0, 1);
        _d.Fill = fill; Invalidate();
    }

    sealed class RingD : IDrawable
    {
        public double Fraction;
        public Color Fill = Ui.Accent;
        static Color Track => Ui.EdgeSoft;

        public void Draw(ICanvas c, RectF rect)
        {
            float thick = 10;
            // In a 60×60 view, r = 30 - 10 = 20, so the 10-wide stroke spans radii 15 to 25 and
            // stays inside the view. Below r = 8 nothing is drawn.
            var r = MathF.Min(rect.Width, rect.Height) / 2f - thick;
            if (r < 8) return;
            float cx = rect.Center.X, cy = rect.Center.Y;
            c.StrokeLineCap = LineCap.Round;
            c.StrokeSize = thick;
            c.StrokeColor = Track;
            c.DrawCircle(cx, cy, r);   // трек — полный круг
            if (Fraction <= 0) return;
            double sweep = Math.PI * 2 * Fraction;
            var path = new PathF();
            double start = -Math.PI / 2;
            // Дуга полигоном с шагом 3°, последняя точка — ровно на конце дуги.
            path.MoveTo(cx + (float)(r * Math.Cos(start)), cy + (float)(r * Math.Sin(start)));
            const double step = Math.PI / 60;
            // For a fraction of 0.01 the sweep is 3.6°. The loop adds only the 3° point and the
            // final LineTo ends the arc at exactly 3.6°.
            for (double t = step; t < sweep; t += step)
                path.LineTo(cx + (float)(r * Math.Cos(start + t)), cy + (float)(r * Math.Sin(start + t)));
            path.LineTo(cx + (float)(r * Math.Cos(start + sweep)), cy + (float)(r * Math.Sin(start + sweep)));
            c.StrokeColor = Fill; c.StrokeLineJoin = LineJoin.Round;
            c.DrawPath(path);
        }
    }
}
