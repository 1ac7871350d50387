/*
 * Shows a path as a row of labels inside a horizontal ScrollView with no scroll bar. SetPath
 * clears and rebuilds both the row and Labels on every call, putting a chevron between
 * neighbouring links.
 */
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Controls;

/// <summary>Путь страницы «Главная › Раздел › Экран». Звенья с переходом нажимаются, последнее —
/// сама страница, без перехода. Второе звено — раздел, по нему Chrome выбирает вкладку.</summary>
public sealed class BreadcrumbBar : ContentView
{
    private readonly HorizontalStackLayout _row = new() { Spacing = 4, VerticalOptions = LayoutOptions.Center };
    private readonly List<string> _labels = new();

    public BreadcrumbBar()
    {
        Padding = new Thickness(12, 6, 12, 2);
        Content = new ScrollView { Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never, Content = _row };
    }

    /// <summary>Подписи звеньев по порядку.</summary>
    public IReadOnlyList<string> Labels => _labels;

    public void SetPath(params (string Label, Func<Task>? Go)[] path)
    {
        _row.Children.Clear();
        _labels.Clear();
        for (int i = 0; i < path.Length; i++)
        {
            var (label, go) = path[i];
            _labels.Add(label);
            // A chevron goes before every link but the first, so n links get n−1 separators.
            if (i > 0)
                _row.Children.Add(new Label { Text = "›", TextColor = Ui.Chevron, FontSize = 13, VerticalOptions = LayoutOptions.Center });
            var last = i == path.Length - 1;
            // Colour depends first on whether the link has an action (accent text), then on
            // whether it is last (body), otherwise muted. Bold marks the last link in either case.
            var l = new Label
            {
                Text = label, FontSize = 13, VerticalOptions = LayoutOptions.Center,
                TextColor = go != null ? Ui.AccentText : last ? Ui.Body : Ui.Muted,
                FontAttributes = last ? FontAttributes.Bold : FontAttributes.None,
            };
            // Only links with an action get a tap handler. A last link given an action stays
            // tappable.
            if (go != null) Ui.Tap(l, go, "путь: " + label);
            _row.Children.Add(l);
        }
    }
}
