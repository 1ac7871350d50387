/*
 * Draws one health metric as a chart inside a GraphicsView. Set stores the card and the
 * bottom-left caption on the private drawable, updates the accessibility description and calls
 * Invalidate so that Draw runs again. Draw cuts a plot rectangle out of the view bounds and gets
 * point and band coordinates from HealthChart.Map relative to that rectangle. It then paints the
 * baseline, then either the empty message or the norm band, line, dots, axis labels and date, in
 * that order. Until the first Set, Card is null and nothing is drawn.
 */
using System.Globalization;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

// График показателя здоровья на GraphicsView: точки замеров, линия между ними,
// полоса нормы. Координаты точек считает HealthChart.Map.
public sealed class HealthChartView : GraphicsView
{
    /// <summary>
    /// One drawable instance lives as long as the view; Set changes its fields instead of replacing
    /// Drawable.
    /// </summary>
    readonly D _d = new();

    public HealthChartView()
    {
        Drawable = _d;
        HeightRequest = 200;
        // The chart only displays data: taps pass through to whatever lies beneath it.
        InputTransparent = true;
    }

    // Цвет точек — уровень норматива карточки. Слева внизу — подпись,
    // справа — дата последнего замера.
    public void Set(HealthCard card, string leftLabel)
    {
        _d.Card = card;
        _d.Left = leftLabel;
        SemanticProperties.SetDescription(this, L.F("control.health_chart.desc", card.Detail));
        // Changing _d's fields does not repaint by itself; without Invalidate the previous chart
        // stays on screen.
        Invalidate();
    }

    sealed class D : IDrawable
    {
        public HealthCard? Card;
        public string Left = "";

        public void Draw(ICanvas c, RectF r)
        {
            if (Card is not { } card) return;

            // The left margin of 34 holds the axis labels (their box is pad - 3 = 31 wide), and
            // the bottom 16 holds the caption and date row, which is 12 high at plot.Bottom + 2.
            const float pad = 34, bottom = 16, top = 8, right = 8;
            // Example: a 300×200 view gives a plot at (34, 8) sized 258×176.
            var plot = new RectF(r.X + pad, r.Y + top, r.Width - pad - right,
                                 r.Height - top - bottom);
            // Below 20 px on either side nothing is drawn, not even the baseline.
            if (plot.Width < 20 || plot.Height < 20) return;

            // Map only receives the plot size, so every returned coordinate is an offset from the
            // plot's top-left corner, and each draw call adds plot.X/plot.Y.
            var m = HealthChart.Map(card, plot.Width, plot.Height);

            c.StrokeColor = Ui.Edge;
            c.StrokeSize = 1;
            c.DrawLine(plot.X, plot.Bottom, plot.Right, plot.Bottom);

            if (m.Pts.Count == 0)
            {
                c.FontColor = Ui.Muted;
                c.FontSize = 12;
                c.DrawString(L.T("control.health_chart.empty"), plot,
                             HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }

            // Норма — закрашенная полоса с подписью справа вверху.
            if (m.HasBand)
            {
                // Band edges are clamped into the plot, so a norm range that reaches past the data
                // still draws inside; e.g. a BandTop of -15 with a height of 176 becomes 0.
                var t = Math.Clamp(m.BandTop, 0, plot.Height);
                var b = Math.Clamp(m.BandBottom, 0, plot.Height);

                c.FillColor = Ui.Ok.WithAlpha(0.1f);
                // Math.Max keeps at least a 1 px strip when both edges clamp to the same value.
                c.FillRectangle(plot.X, plot.Y + t, plot.Width, Math.Max(1, b - t));

                c.FontColor = Ui.AccentText;
                c.FontSize = 10;
                c.DrawString(L.T("control.health_chart.norm"),
                             new RectF(plot.Right - 90, plot.Y + t + 2, 88, 12),
                             HorizontalAlignment.Right, VerticalAlignment.Top);
            }

            // Цвет значения — уровень норматива; без уровня — Sky.
            var accent = card.Level == HealthLevel.Bad ? Ui.Red :
                         card.Level == HealthLevel.Warn ? Ui.Amber :
                         card.Level == HealthLevel.Ok   ? Ui.Ok : Ui.Sky;

            // A single measurement gets only a dot, with no path.
            if (m.Pts.Count >= 2)
            {
                var path = new PathF();
                path.MoveTo(plot.X + m.Pts[0].X, plot.Y + m.Pts[0].Y);
                for (var i = 1; i < m.Pts.Count; i++)
                    path.LineTo(plot.X + m.Pts[i].X, plot.Y + m.Pts[i].Y);
                c.StrokeColor = accent;
                c.StrokeSize = 2;
                c.StrokeLineJoin = LineJoin.Round;
                c.DrawPath(path);
            }

            // Dots are filled after the line so they sit on top of it.
            c.FillColor = accent;
            foreach (var p in m.Pts)
                c.FillCircle(plot.X + p.X, plot.Y + p.Y, 3.5f);

            // Подписи осей
            c.FontColor = Ui.Muted;
            c.FontSize = 10;
            // m.Max is written level with the plot top and m.Min level with its bottom, both
            // right-aligned in the margin strip.
            c.DrawString(AxisLabel(m.Max, card), new RectF(r.X, plot.Y - 2, pad - 3, 12),
                         HorizontalAlignment.Right, VerticalAlignment.Top);
            c.DrawString(AxisLabel(m.Min, card), new RectF(r.X, plot.Bottom - 10, pad - 3, 12),
                         HorizontalAlignment.Right, VerticalAlignment.Top);

            c.DrawString(Left, new RectF(plot.X, plot.Bottom + 2, plot.Width / 2, 12),
                         HorizontalAlignment.Left, VerticalAlignment.Top);
            c.DrawString(GarageText.Date(m.LastUtc),
                         new RectF(plot.X + plot.Width / 2, plot.Bottom + 2, plot.Width / 2, 12),
                         HorizontalAlignment.Right, VerticalAlignment.Top);
        }

        /// <summary>
        /// Non-percent values are rounded to a whole number with the invariant culture, so the
        /// output does not depend on the device locale; Math.Round rounds half to even, so 2.5
        /// prints as "2".
        /// </summary>
        static string AxisLabel(double v, HealthCard card)
            => card.Unit == "%"
                   ? HealthText.Fmt(v) + "%"
                   : Math.Round(v).ToString(CultureInfo.InvariantCulture) + card.Unit;
    }
}
