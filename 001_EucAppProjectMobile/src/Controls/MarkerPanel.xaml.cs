
namespace EucAppProject.Mobile.Controls;

public partial class MarkerPanel : ContentView
{
    public event EventHandler<string>? KindChosen;

    public MarkerPanel() => InitializeComponent();

    private void OnBtnClicked(object? sender, EventArgs e)
    {
        // Buttons without a ClassId never raise KindChosen.
        if (sender is Button b && !string.IsNullOrEmpty(b.ClassId))
            KindChosen?.Invoke(this, b.ClassId);  // ClassId carries the marker kind, not the display Text
    }

    /// <summary>
    /// Shows which marker tool is currently armed for placement. The button whose ClassId equals
    /// <paramref name="kind"/> gets an accent ring; null clears all rings.
    /// </summary>
    public void SetArmed(string? kind)
    {
        // Walks the Border → Grid tree laid out in the XAML; if that nesting changes, this returns
        // silently and no ring is shown or cleared.
        if (Content is not Border border || border.Content is not Grid grid) return;
        foreach (var child in grid.Children)
        {
            if (child is not Button b) continue;
            // A null kind matches no button, so every ring is removed.
            bool isArmed = kind != null && b.ClassId == kind;
            b.BorderColor = isArmed ? Ui.Accent : Colors.Transparent;
            b.BorderWidth = isArmed ? 3 : 0;
        }
    }
}
