/*
 * Draws a red ring that drains clockwise from the top as the bound Fraction falls from 1 to 0.
 * Each change is clamped, pushed into the drawable and repainted.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// A prominent countdown animation: a draining red ring around a card's danger/countdown content.
/// Purely visual — the owning card drives it by setting Fraction (1 → 0 over the countdown).
/// </summary>
public class CountdownRing : GraphicsView {
    public static readonly BindableProperty FractionProperty = BindableProperty.Create(nameof(Fraction), typeof(double), typeof(CountdownRing),
        defaultValue: 1.0, propertyChanged: (b, _, n) => { var r = (CountdownRing)b; r._d.Fraction = n is double v ? Math.Clamp(v, 0, 1) : 0; r.Invalidate(); });

    private readonly RingDrawable _d = new();

    public CountdownRing() {
        Drawable = _d;
        // Touches pass through to the card content beneath the ring.
        InputTransparent = true;
    }

    public double Fraction {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }
}

internal sealed class RingDrawable : IDrawable {
    public double Fraction = 1;
    private static Color Track => Ui.Red.WithAlpha(0.22f);
    private static Color Fill => Ui.Red;

    public void Draw(ICanvas c, RectF rect) {
        float stroke = Math.Max(6, Math.Min(rect.Width, rect.Height) * 0.05f);
        // Subtracting the whole stroke keeps the ring inside the view; a 200-wide square gives
        // stroke 10 and radius 90.
        float r = Math.Min(rect.Width, rect.Height) / 2 - stroke;
        if (r < 8) return;
        float cx = rect.Center.X, cy = rect.Center.Y;

        c.StrokeLineCap = LineCap.Square;
        c.StrokeSize = stroke;
        c.StrokeColor = Track;
        c.DrawCircle(cx, cy, r);

        if (Fraction <= 0) return;
        double sweep = 2 * Math.PI * Fraction;
        const double step = Math.PI / 60;
        var path = new PathF();
        // Starts at twelve o'clock; screen y grows downward, so increasing angles run clockwise.
        double top = -Math.PI / 2;
        path.MoveTo(cx + (float)(r * Math.Cos(top)), cy + (float)(r * Math.Sin(top)));
        for (double t = step; t < sweep; t += step) {
            path.LineTo(cx + (float)(r * Math.Cos(top + t)), cy + (float)(r * Math.Sin(top + t)));
        }
        // Ends exactly at the sweep angle, which the strict 3° loop never reaches; Fraction 0.5
        // gives a sweep of π.
        path.LineTo(cx + (float)(r * Math.Cos(top + sweep)), cy + (float)(r * Math.Sin(top + sweep)));
        c.StrokeColor = Fill;
        c.StrokeLineJoin = LineJoin.Round;
        c.DrawPath(path);
    }
}
