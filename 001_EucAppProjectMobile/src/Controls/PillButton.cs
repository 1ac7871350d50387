/*
 * A 44-high rounded pill with a LineIcon and a bold label side by side; the whole border is the
 * tap target. Taps follow a single-flight pattern: _busy drops taps while onTap runs, exceptions
 * are logged by type name and swallowed, and the flag is reset in finally.
 */
using EucAppProject.Mobile.Services;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace EucAppProject.Mobile.Controls;

// Кнопка-плашка со скруглёнными краями: значок и подпись в строку.
// Пока onTap не завершился, новые тапы не принимаются.
public sealed class PillButton : Border
{
    bool _busy;

    public PillButton(string icon, string text, Color bg, Color ink,
                      string description, Func<Task> onTap, string? logAs = null)
    {
        StrokeThickness = 0;
        // A radius of 22 is half the height of 44, so both ends are full semicircles.
        StrokeShape = new Shapes.RoundRectangle { CornerRadius = 22 };
        BackgroundColor = bg;
        HeightRequest = 44;
        Padding = new Thickness(12, 0, 16, 0);
        Margin = new Thickness(6, 0, 8, 0);
        VerticalOptions = LayoutOptions.Center;

        var row = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
            // тап ловит вся плашка: содержимое его не перехватывает
            InputTransparent = true,
        };
        // LineIcon multiplies the 2.2 thickness by its own scale factor, so the visible line width
        // depends on the 22 px size.
        row.Add(new LineIcon(icon, ink, 22, 2.2)
        { VerticalOptions = LayoutOptions.Center });
        row.Add(new Label
        {
            Text = text,
            TextColor = ink,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        });
        Content = row;

        SemanticProperties.SetDescription(this, description);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            if (_busy) return;
            _busy = true;
            try { await onTap(); }
            catch (Exception ex)
            { AppLog.Warn("UI", "кнопка «" + (logAs ?? description) + "»: " + ex.GetType().Name); }
            finally { _busy = false; }
        };
        GestureRecognizers.Add(tap);
    }
}
