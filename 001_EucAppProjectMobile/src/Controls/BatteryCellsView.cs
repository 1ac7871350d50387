/*
 * Draws the pack's cell voltages as bars on a 120-high GraphicsView through a private drawable.
 * Update swaps in the pack, hides the view when the pack is null or has no cells, and invalidates
 * so Draw runs again.
 */
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Ячейки пакета столбиками: высота — напряжение в окне min..max пакета, самая слабая —
/// красная, самая сильная — зелёная, номер под столбиком.
/// </summary>
public sealed class BatteryCellsView : ContentView
{
    private readonly CellsDrawable _d = new();
    private readonly GraphicsView _g;

    public BatteryCellsView()
    {
        _g = new GraphicsView { Drawable = _d, HeightRequest = 120 };
        Content = _g;
    }

    public void Update(BatteryPackSummary? pack)
    {
        _d.Pack = pack;
        IsVisible = pack != null && pack.Cells.Count > 0;
        _g.Invalidate();
    }

    private sealed class CellsDrawable : IDrawable
    {
        public BatteryPackSummary? Pack;

        public void Draw(ICanvas canvas, RectF r)
        {
            var p = Pack;
            if (p == null || p.Cells.Count == 0) return;
            int n = p.Cells.Count;
            const float labelH = 12;
            float w = r.Width / n;
            // The window runs from 10 mV below the lowest cell to 10 mV above the highest, and is
            // never narrower than 20 mV. Example: min 3.90, max 3.95 gives lo 3.89 and span 0.07.
            // If every cell reads 4.00, span is 0.02 and every bar is half height.
            double lo = p.MinV - 0.01, span = Math.Max(0.02, p.MaxV + 0.01 - lo);
            for (int i = 0; i < n; i++)
            {
                var c = p.Cells[i];
                // Height is scaled into the space above the number strip. A 3.92 V cell in the
                // example above fills 0.03/0.07, about 43%.
                float h = (float)((c.Volts - lo) / span) * (r.Height - labelH);
                float x = r.X + i * w;
                canvas.FillColor = c.Number == p.MinCellNumber ? Ui.Red
                                 : c.Number == p.MaxCellNumber ? Ui.Ok
                                 : Ui.Sky;
                // One unit of gap on each side, but never thinner than 1.
                canvas.FillRoundedRectangle(x + 1, r.Bottom - labelH - h, Math.Max(1, w - 2), h, 2);
                // Numbers are drawn only when a column is at least 10 wide. For example, 40 cells
                // across 300 gives 7.5 per column, so no numbers.
                if (w >= 10)
                {
                    canvas.FontColor = Ui.Muted; canvas.FontSize = 8;
                    canvas.DrawString(c.Number.ToString(), new RectF(x, r.Bottom - labelH, w, labelH),
                        HorizontalAlignment.Center, VerticalAlignment.Center);
                }
            }
        }
    }
}
