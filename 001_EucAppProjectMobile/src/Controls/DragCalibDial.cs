/*
 * Draws a calibration dial: a filled disk inside a circular track, with a coloured arc that sweeps
 * clockwise from the top for a fraction from 0 to 1. Set stores the clamped values on the private
 * drawable and calls Invalidate, so the change shows on the next Draw pass. The view lets touches
 * pass through.
 */
namespace EucAppProject.Mobile.Controls;

// Циферблат калибровки: диск, трек и цветная дуга доли от -90° по часовой.
public sealed class DragCalibDial : GraphicsView
{
    readonly DialD _d = new();

    public DragCalibDial()
    {
        Drawable = _d;
        InputTransparent = true;
    }

    public void Set(double fraction, Color fill, Color disk)
    {
        // Clamping keeps the sweep within one full turn, so 1.5 draws a closed circle and -0.2
        // draws no arc.
        _d.Fraction = Math.Clamp(fraction, 0, 1);
        _d.Fill = fill; _d.Disk = disk;
        Invalidate();
    }

    sealed class DialD : IDrawable
    {
        public double Fraction;
        public Color Fill = Ui.Accent, Disk = Ui.Surface;
        static Color Track => Ui.EdgeSoft;

        public void Draw(ICanvas c, RectF rect)
        {
            float thick = 14;
            // For a 100×100 view, r = 50 - 14 = 36 and the disk radius is 36 - 7 = 29. That meets
            // the inner edge of the 14-wide track stroke centred on r, so no gap shows between
            // disk and track.
            var r = MathF.Min(rect.Width, rect.Height) / 2f - thick;
            if (r < 8) return;
            float cx = rect.Center.X, cy = rect.Center.Y;
            c.FillColor = Disk;
            c.FillCircle(cx, cy, r - thick / 2);
            c.StrokeLineCap = LineCap.Round;
            c.StrokeSize = thick;
            c.StrokeColor = Track;
            c.DrawCircle(cx, cy, r);
            if (Fraction <= 0) return;
            double sweep = Math.PI * 2 * Fraction;
            var path = new PathF();
            double start = -Math.PI / 2;
            path.MoveTo(cx + (float)(r * Math.Cos(start)), cy + (float)(r * Math.Sin(start)));
            const double step = Math.PI / 60;
            // The loop stops short of sweep, and the final LineTo adds the exact end point, so the
            // arc never overshoots its fraction.
            for (double t = step; t < sweep; t += step)
                path.LineTo(cx + (float)(r * Math.Cos(start + t)), cy + (float)(r * Math.Sin(start + t)));
            path.LineTo(cx + (float)(r * Math.Cos(start + sweep)), cy + (float)(r * Math.Sin(start + sweep)));
            c.StrokeColor = Fill; c.StrokeLineJoin = LineJoin.Round;
            c.DrawPath(path);
        }
    }
}
