/*
 * Plots a drag run's speed over time, with GPS as a solid line and wheel speed dashed, plus a
 * dashed amber target line, a dashed finish marker and axis labels. Update stores the series and
 * targets on the drawable and invalidates. Draw hands the padded plot size to DragChart.Map and
 * offsets every returned coordinate by the box origin.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Controls;

// График скорости заезда: GPS и колесо на общих осях, цель и финиш — пунктиром.
// Раскладка — EucAppProject.Shared.DragChart (инвариант поля: оба ряда делят одни оси).
public sealed class DragChartView : GraphicsView
{
    readonly ChartDrawable _d = new();

    public DragChartView()
    {
        Drawable = _d;
        HeightRequest = 130;
    }

    public void Update(IReadOnlyList<(double T, double V)> gps, IReadOnlyList<(double T, double V)> wheel,
        double finishT, double targetKmh)
    {
        // Nothing changes on screen until Invalidate triggers the next Draw with these values.
        _d.Gps = gps; _d.Wheel = wheel; _d.FinishT = finishT; _d.Target = targetKmh;
        Invalidate();
    }

    sealed class ChartDrawable : IDrawable
    {
        public IReadOnlyList<(double T, double V)> Gps = Array.Empty<(double, double)>();
        public IReadOnlyList<(double T, double V)> Wheel = Array.Empty<(double, double)>();
        public double FinishT, Target;

        public void Draw(ICanvas canvas, RectF r)
        {
            // The left gutter holds the speed labels and the bottom strip holds the finish time,
            // so the plot box is 30 px narrower and 20 px shorter than the view.
            const float padL = 26, padR = 4, padT = 6, padB = 14;
            var box = new RectF(r.X + padL, r.Y + padT, r.Width - padL - padR, r.Height - padT - padB);
            // With fewer than two GPS points, or a box under 10 px in either direction, nothing is
            // drawn, not even the baseline.
            if (Gps.Count < 2 || box.Width < 10 || box.Height < 10) return;
            var (g, w, yTarget, xFinish, vMax) = DragChart.Map(Gps, Wheel, FinishT, Target, box.Width, box.Height);
            canvas.StrokeColor = Ui.Edge; canvas.StrokeSize = 1;
            canvas.DrawLine(box.X, box.Bottom, box.Right, box.Bottom);
            // A NaN target y from Map skips the amber line entirely.
            if (!float.IsNaN(yTarget))
            {
                canvas.StrokeColor = Ui.Amber; canvas.StrokeDashPattern = new float[] { 4, 4 };
                canvas.DrawLine(box.X, box.Y + yTarget, box.Right, box.Y + yTarget);
                // Dash patterns persist on the canvas, so each dashed stroke resets the pattern to
                // null before the next solid one.
                canvas.StrokeDashPattern = null;
            }
            canvas.StrokeColor = Ui.Accent; canvas.StrokeSize = 1; canvas.StrokeDashPattern = new float[] { 2, 3 };
            canvas.DrawLine(box.X + xFinish, box.Y, box.X + xFinish, box.Bottom);
            canvas.StrokeDashPattern = null;
            // The wheel series is drawn first so the thicker GPS line lies over it where the two
            // overlap.
            Line(canvas, w, box, Ui.Sky, 2f, dashed: true);
            Line(canvas, g, box, Ui.Accent, 2.5f, dashed: false);
            canvas.FontColor = Ui.Muted; canvas.FontSize = 10;
            // The top label shows vMax with no decimals, right-aligned in the 22 px left of the
            // plot. The finish time below is centred on the finish line within a 60 px box, 30 px
            // each side.
            canvas.DrawString(DragText.Num(vMax, 0), new RectF(r.X, box.Y - 2, padL - 4, 12), HorizontalAlignment.Right, VerticalAlignment.Top);
            canvas.DrawString("0", new RectF(r.X, box.Bottom - 10, padL - 4, 12), HorizontalAlignment.Right, VerticalAlignment.Top);
            canvas.DrawString(DragText.Time(FinishT), new RectF(box.X + xFinish - 30, box.Bottom + 1, 60, 12), HorizontalAlignment.Center, VerticalAlignment.Top);
        }

        static void Line(ICanvas c, List<DragChart.P> pts, RectF box, Color col, float w, bool dashed)
        {
            // A series with fewer than two points, such as an empty wheel list, is skipped without
            // affecting the other lines.
            if (pts.Count < 2) return;
            var path = new PathF();
            path.MoveTo(box.X + pts[0].X, box.Y + pts[0].Y);
            for (var i = 1; i < pts.Count; i++) path.LineTo(box.X + pts[i].X, box.Y + pts[i].Y);
            c.StrokeColor = col; c.StrokeSize = w;
            c.StrokeLineJoin = LineJoin.Round;
            c.StrokeDashPattern = dashed ? new float[] { 2, 4 } : null;
            c.DrawPath(path);
            c.StrokeDashPattern = null;
        }
    }
}
