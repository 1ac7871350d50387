/*
 * Renders a look icon in one of two ways, chosen by its key. An own key becomes a GraphicsView
 * that paints a 24×24 cell grid through PixelDrawable. Any other key resolves to a catalog icon,
 * whose vector parts are scaled to the requested size and stacked as Path children. Children are
 * added in drawing order, so the background circle goes under the parts. PixelDrawable decodes the
 * pixel string once and, on each Draw, fills the non-empty cells and can overlay grid lines.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

// Значок образа: собственный (пиксели) или из каталога (ключ "cat:…"),
// который рисуется путями.
public sealed class LookIconView : Grid
{
    static readonly PathGeometryConverter Converter = new();

    public LookIconView(string key, string pixels, double size = 44)
    {
        WidthRequest = size;
        HeightRequest = size;
        // Значок не перехватывает тапы.
        InputTransparent = true;

        // Only an own key uses pixels, and this early return also skips the accessibility
        // description set at the end.
        if (IconCatalog.IsOwnKey(key))
        {
            Add(new GraphicsView
            {
                Drawable = new PixelDrawable(pixels), WidthRequest = size, HeightRequest = size,
                InputTransparent = true,
            });
            return;
        }

        // Ключ не из каталога — значок по умолчанию.
        var icon = IconCatalog.IsCatalogKey(key)
            ? IconCatalog.Find(key[IconCatalog.CatPrefix.Length..]) : IconCatalog.Default;
        // k converts catalog grid units to pixels; path coordinates and stroke widths are both
        // multiplied by it.
        var k = size / IconCatalog.Grid;

        // Под значком каталога — тёмный круг.
        if (icon != IconCatalog.Default)
            AddPart(new IconPart(IconCatalog.Norm(IconCatalog.Circle(22, 22, 20)),
                                 "#0E1116", null, 0), k, size);
        foreach (var part in icon.Parts)
            AddPart(part, k, size);

        SemanticProperties.SetDescription(this, icon.Title);
    }

    // Один кусок значка: заливка и/или контур, цвета — из самого значка
    void AddPart(IconPart p, double k, double size)
    {
        Geometry? geo;
        try
        {
            // The path data is rescaled by k before parsing; a parse error or a null geometry
            // drops only this one part.
            geo = Converter.ConvertFromInvariantString(IconScale.Scale(p.D, k)) as Geometry;
        }
        catch (Exception e)
        {
            AppLog.Warn("UI", "значок каталога: путь не разобран: " + e.GetType().Name);
            return;
        }
        if (geo is null) return;

        var path = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = geo,
            StrokeThickness = p.Stroke is null ? 0d : p.Width * k,
            StrokeLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            WidthRequest = size,
            HeightRequest = size,
            InputTransparent = true,
        };
        if (p.Fill is not null)
            path.Fill = new SolidColorBrush(Color.FromArgb(p.Fill));
        if (p.Stroke is not null)
            path.Stroke = new SolidColorBrush(Color.FromArgb(p.Stroke));
        Add(path);
    }
}

// Пиксельный значок 24×24: каждая клетка — цвет или пусто.
public sealed class PixelDrawable : IDrawable
{
    /// <summary>
    /// Draw indexes entries 0 to 575, so the decoded array must hold at least that many.
    /// </summary>
    readonly string?[] _cells;   // 576 клеток, цвет или null — клетка пустая
    public bool Grid { get; set; }   // сетка поверх клеток

    public PixelDrawable(string pixels) => _cells = IconPixels.Decode(pixels);

    // Уже разобранные клетки.
    public PixelDrawable(string?[] cells) => _cells = cells;

    public void Draw(ICanvas canvas, RectF r)
    {
        // Cell size comes from the shorter side, so the icon stays square and anchored top-left; a
        // 44×60 rect gives cells of 44/24 ≈ 1.83.
        var cell = System.Math.Min(r.Width, r.Height) / 24;
        for (var row = 0; row < 24; row++)
            for (var col = 0; col < 24; col++)
            {
                // Cells are stored row by row: row 2, column 5 is index 2·24 + 5 = 53.
                var hex = _cells[row * 24 + col];
                if (hex is null) continue;
                canvas.FillColor = Color.FromArgb(hex);
                // +0.5: без зазоров между клетками
                canvas.FillRectangle(r.X + col * cell, r.Y + row * cell, cell + 0.5f, cell + 0.5f);
            }
        if (!Grid) return;

        canvas.StrokeColor = Color.FromArgb("#33FFFFFF");
        canvas.StrokeSize = 0.5f;
        // i runs from 0 to 24 inclusive, giving 25 lines each way, so both outer edges are drawn.
        for (var i = 0; i <= 24; i++)
        {
            canvas.DrawLine(r.X + i * cell, r.Y, r.X + i * cell, r.Y + 24 * cell);
            canvas.DrawLine(r.X, r.Y + i * cell, r.X + 24 * cell, r.Y + i * cell);
        }
    }
}
