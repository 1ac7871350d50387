/*
 * A square tappable icon: the grid is sized, a LineIcon and a description are added, and a tap
 * recognizer awaits onTap behind the _busy flag.
 */
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Color = Microsoft.Maui.Graphics.Color;

namespace EucAppProject.Mobile.Controls;

// Кнопка-значок: LineIcon по центру квадрата size×size, тап — onTap.
// Пока onTap не завершился, новые тапы не принимаются.
public sealed class IconButton : Grid
{
    bool _busy;

    public LineIcon Icon { get; }

    public IconButton(string icon, Color color, string description, Func<Task> onTap,
                      double size = 44, double iconSize = 24, string? logAs = null)
    {
        WidthRequest = size;
        HeightRequest = size;
        Icon = new LineIcon(icon, color, iconSize);
        Add(Icon);

        SemanticProperties.SetDescription(this, description);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            if (_busy) return;
            _busy = true;
            // If onTap throws, only the exception type name is logged and the exception is
            // swallowed; finally clears _busy so later taps still work.
            try { await onTap(); }
            catch (Exception ex)
            { AppLog.Warn("UI", "значок «" + (logAs ?? description) + "»: " + ex.GetType().Name); }
            finally { _busy = false; }
        };
        GestureRecognizers.Add(tap);
    }
}
