using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Color = Microsoft.Maui.Graphics.Color;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace EucAppProject.Mobile.Controls;

// Линейный значок из путей IconPaths, в квадрате size×size (пути — в сетке 24).
// Пути с одинаковой заливкой и цветом собраны в один Path.
// InputTransparent: значок не перехватывает тапы.
public sealed class LineIcon : Grid
{
    public string IconName { get; }

    // Каждый путь — со своим штрихом: SetColor перекрашивает их все.
    readonly List<(Path Path, Services.IconStroke Stroke)> _shapes = new();

    public LineIcon(string name, Color color, double size = 24, double thickness = 1.8)
    {
        IconName = name;
        WidthRequest = size;
        HeightRequest = size;
        InputTransparent = true;
        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;

        // A missing name is only logged. The icon is still built from whatever IconPaths.Get
        // returns.
        if (!IconPaths.Has(name))
            AppLog.Warn("UI", "значок «" + name + "» не найден — рисую точку");

        // Paths are drawn on a 24-unit grid. For size 48, k = 2, and a thickness of 1.8 becomes a
        // 3.6 stroke.
        var k = size / IconPaths.Grid;

        // There is one Path per (Filled, Color) pair. Merging paths into a group keeps the child
        // count low, while every member of a group shares one brush.
        foreach (var g in IconPaths.Get(name).GroupBy(x => (x.Filled, x.Color)))
        {
            var first = g.First();
            Geometry geo;
            // If a group fails to parse, it is logged and skipped, and the rest of the icon still
            // draws.
            try { geo = (Converter.ConvertFromInvariantString(
                             Services.IconScale.Join(g.Select(x => x.D), k)) as Geometry)!; }
            catch (Exception e)
            {
                AppLog.Warn("UI", "значок «" + name + "»: путь не разобран: "
                                  + e.GetType().Name);
                continue;
            }
            if (geo is null) continue;

            var path = new Path
            {
                Data = geo,
                StrokeThickness = thickness * k,
                StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                WidthRequest = size,
                HeightRequest = size,
                InputTransparent = true,
            };
            // The first stroke of the group stands for the whole group in SetColor. This works
            // because every member shares Filled and Color.
            _shapes.Add((path, first));
            Add(path);
        }

        // Brushes are applied only after all groups are added, so every shape gets painted.
        SetColor(color);
    }

    static readonly PathGeometryConverter Converter = new();

    // Значок цвета из словаря ресурсов — содержимым host.
    public static LineIcon Into(ContentView host, string name, string colorKey,
        double size = 24)
    {
        var icon = new LineIcon(name, ThemeColor(colorKey), size);
        host.Content = icon;
        return icon;
    }

    // Цвет из словаря ресурсов приложения; нет ключа — запасной цвет.
    public static Color ThemeColor(string key)
    {
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v)
                is true
            && v is Color cc)
            return cc;
        // The fallback is chosen by key name, so an unknown key gets the accent color.
        return key == "TextMuted" ? Ui.Muted : key == "TextBody" ? Ui.Body : Ui.Accent;
    }

    // Путь со своим цветом остаётся своего цвета, остальные красятся в color.
    public void SetColor(Color color)
    {
        foreach (var (path, stroke) in _shapes)
        {
            // A literal color fixed in the path wins over the color argument, so recoloring leaves
            // it unchanged.
            var ink = stroke.Color is { } literal ? Color.FromArgb(literal) : color;
            path.Stroke = new SolidColorBrush(ink);
            path.Fill = stroke.Filled ? new SolidColorBrush(ink) : null;
        }
    }
}
