using EucAppProject.Shared;

namespace EucAppProject.Mobile.Controls;

/// <summary>Холст рисунка 24×24 (IconPixels) и его превью на подложке.</summary>
public static class PixelCanvas
{
    /// <summary>Рисует клетки (hex или null — прозрачно), при Grid — сетку.</summary>
    public sealed class Drawing : IDrawable
    {
        public string?[] Cells { get; set; } = new string?[IconPixels.Cells];
        /// <summary>Непрозрачность линий сетки, 0 — без сетки.</summary>
        public float GridAlpha { get; init; }
        public Color? Plate { get; init; }
        /// <summary>Сторона рисунка в точках; 0 — во весь холст.</summary>
        public float Px { get; init; }

        public void Draw(ICanvas canvas, RectF rect)
        {
            if (Plate is { } plate) { canvas.FillColor = plate; canvas.FillRectangle(rect); }
            float side = Px > 0 ? Math.Min(Px, Math.Min(rect.Width, rect.Height)) : Math.Min(rect.Width, rect.Height);
            float x0 = rect.X + (rect.Width - side) / 2, y0 = rect.Y + (rect.Height - side) / 2;
            float cell = side / IconPixels.Size;
            for (int i = 0; i < Cells.Length && i < IconPixels.Cells; i++)
            {
                if (Cells[i] is not { } hex) continue;
                canvas.FillColor = Color.FromArgb(hex);
                canvas.FillRectangle(x0 + i % IconPixels.Size * cell, y0 + i / IconPixels.Size * cell, cell, cell);
            }
            if (GridAlpha <= 0) return;
            canvas.StrokeColor = Colors.Gray.WithAlpha(GridAlpha);
            canvas.StrokeSize = 1;
            for (int k = 0; k <= IconPixels.Size; k++)
            {
                canvas.DrawLine(x0 + k * cell, y0, x0 + k * cell, y0 + side);
                canvas.DrawLine(x0, y0 + k * cell, x0 + side, y0 + k * cell);
            }
        }
    }

    /// <summary>Доска для рисования: холст с сеткой (gridPct — непрозрачность линий, %).</summary>
    public static Grid Board(out GraphicsView canvas, int gridPct)
    {
        canvas = new GraphicsView { Drawable = new Drawing { GridAlpha = gridPct / 100f } };
        return new Grid { Children = { canvas } };
    }

    /// <summary>Превью рисунка размером px на подложке цвета plate.</summary>
    public static GraphicsView OnPlate(Color plate, int px) => new()
    {
        Drawable = new Drawing { Plate = plate, Px = px },
        WidthRequest = px * 2,
        HeightRequest = px * 2,
        HorizontalOptions = LayoutOptions.Center,
    };

    /// <summary>Отдать холстам одни и те же клетки: правка видна сразу на всех.</summary>
    public static void Show(string?[] cells, params GraphicsView[] views)
    {
        foreach (var v in views)
            if (v.Drawable is Drawing d) d.Cells = cells;
    }
}
