/*
 * Builds a code-only placeholder page for a wheel section with three rows: a breadcrumb trail, a
 * header with a back button and an icon title, and a scrolling list with an intro line, a
 * highlighted "when" card and one card per heading/body pair. The public Settings factory gathers
 * localized strings through L.T and L.F and passes them to the private constructor, which builds
 * the whole layout at once. Theme values come through Res and C, which still return a value when
 * the application or the key is absent.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Grid = Microsoft.Maui.Controls.Grid;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Slim v1 page for a per-wheel section whose full UI ships later. It shows a
/// breadcrumb and the exact list of "soon" items so nothing looks broken; built
/// with code-behind so there's no second XAML file to maintain for what's
/// temporary scaffolding.
/// </summary>
public sealed class WheelSoonPage : ContentPage
{
    /// <summary>Settings — one stop for app prefs and per-wheel tuning.</summary>
    public static WheelSoonPage Settings() => new(L.T("wheel.tab.settings"), "🎛",
        L.T("wheel.soon.settings.intro"),
        new[]
        {
            (L.T("wheel.soon.settings.i1_t"), L.T("wheel.soon.settings.i1_x")),
            (L.T("wheel.soon.settings.i2_t"), L.T("wheel.soon.settings.i2_x")),
            (L.T("wheel.soon.settings.i3_t"), L.T("wheel.soon.settings.i3_x")),
            (L.T("wheel.soon.settings.i4_t"), L.T("wheel.soon.settings.i4_x")),
            (L.T("wheel.presets.title"),      L.T("wheel.soon.settings.i5_x")),
            (L.T("wheel.soon.settings.i6_t"), L.T("wheel.soon.settings.i6_x")),
        }, L.T("wheel.soon.settings.when"));

    /// <summary>
    /// Items appear in array order; an empty array leaves only the intro and the "when" card.
    /// </summary>
    private WheelSoonPage(string title, string icon, string intro,
                          (string Head, string Body)[] items, string when)
    {
        Title = title;
        Background = Res<Brush>("BrushPageBg");

        var crumbs = new BreadcrumbBar();
        // The last segment is the page itself and gets a null action, while Home and Wheel
        // navigate through Nav.
        crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
            (title, null));

        var backBtn = new Button { Text = "‹ " + L.T("control.ui.back"), Style = Res<Style>("HeaderTextButton") };
        backBtn.Clicked += (_, _) => Navigation.PopAsync();

        // The Auto column fits the back button and the Star column gives the title the rest of the
        // width.
        var header = new Grid { ColumnDefinitions = new() { new(GridLength.Auto), new(GridLength.Star) } };
        // No column is set, so the button stays in the default column 0.
        header.Add(backBtn);
        var titleLbl = new Label { Text = $"{icon}  {title}", Style = Res<Style>("HeaderTitle") };
        Grid.SetColumn(titleLbl, 1);
        header.Add(titleLbl);

        var stack = new VerticalStackLayout { Spacing = 10 };
        stack.Add(new Label { Text = intro, TextColor = C("TextBody"), FontSize = 14, LineBreakMode = LineBreakMode.WordWrap });
        stack.Add(new Border
        {
            Background = Res<Brush>("BrushCardTeal"),
            Stroke = C("BorderTeal"),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(12, 10),
            Content = new Label
            {
                Text = L.F("wheel.soon.when", when),
                TextColor = C("AccentBright"),
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap,
            },
        });
        // Each pair becomes a card with a bold gold heading over smaller body text, so Settings'
        // six pairs give six cards below the "when" card.
        foreach (var (head, body) in items)
        {
            var row = new VerticalStackLayout { Spacing = 3 };
            row.Add(new Label { Text = head, TextColor = C("GoldBright"), FontSize = 14, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap });
            row.Add(new Label { Text = body, TextColor = C("TextBody"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap });
            stack.Add(new Border
            {
                Background = Res<Brush>("BrushCard"),
                Stroke = C("BorderSubtle"),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(12, 10),
                Content = row,
            });
        }

        // Both Auto rows size to their content and the Star row takes the remaining height, so the
        // breadcrumb and header stay fixed while only the list scrolls.
        var grid = new Grid
        {
            RowDefinitions = new() { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) },
            RowSpacing = 10,
            Padding = new Thickness(14, 10, 14, 12),
        };
        // The breadcrumb gets no row setting and so sits in row 0.
        grid.Add(crumbs);
        Grid.SetRow(header, 1);
        grid.Add(header);
        var scroll = new ScrollView { Content = stack };
        Grid.SetRow(scroll, 2);
        grid.Add(scroll);
        Content = grid;
    }

    /// <summary>
    /// This returns null when there is no current application, the key is missing or the value is
    /// not a T, and the null is assigned as is.
    /// </summary>
    private static T? Res<T>(string key) where T : class =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as T : null;

    /// <summary>
    /// A missing key or a value that is not a Color falls back to Ui.Ink, so text always gets a
    /// color.
    /// </summary>
    private static Color C(string key) =>
        Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : Ui.Ink;
}
