/*
 * Builds a modal card for a newly obtained stone at the given level: its picture, localized name,
 * level and points, the time left until expiry, the distance, and the one-line rule. The caller
 * may set OnFollow after construction, and OnAppearing then shows the follow button, which closes
 * the card and runs that action. The close button, the follow button and a tap on the background
 * all close the card through CloseAsync, which pops the modal and swallows any failure.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Карточка артефакта, который только что получен:
/// камень крупно, его имя, уровень и сколько очков он даёт, сколько ему осталось
/// и как далеко он. И правило одной строкой.
/// </summary>
public sealed class ArtifactCardPage : ContentPage
{
    /// <summary>
    /// Optional action for the follow button; if it is still null when the page appears, the button
    /// stays hidden.
    /// </summary>
    public Func<Task>? OnFollow { get; set; }
    private Button? _followButton;

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Visibility is decided here rather than in the constructor because OnFollow is assigned
        // after the page is built; the button is created hidden.
        if (_followButton != null) _followButton.IsVisible = OnFollow != null;
    }

    /// <summary>
    /// Evaluated on each read, so the text follows the current localization; the 100 is formatted
    /// with L.NumCulture before it is passed to the unit helpers.
    /// </summary>
    public static string RuleLine =>
        L.F("stone.card.rule", UnitText.Meters(100, L.Unit(100.ToString(L.NumCulture), "unit.m")));

    public ArtifactCardPage(int level, DateTime expiresUtc, double? distanceM)
    {
        BackgroundColor = Ui.Scrim;

        var d = ArtifactRules.Of(level);

        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 14 };
        // The image name pads the level to two digits, so level 3 loads gem03.png.
        grid.Add(new Image
        {
            Source = "gem" + level.ToString("00") + ".png", WidthRequest = 64, HeightRequest = 64,
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);

        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Children.Add(new Label { Text = L.T("stone." + d.Level + ".name"), TextColor = Color.FromArgb(d.Light), FontSize = 22, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap });
        text.Children.Add(new Label
        {
            Text = L.F("stone.card.level", d.Level, L.N("stone.points.n", d.Points)),
            TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
        });
        // Time left is measured against UtcNow once, when the card is built, so this label does
        // not count down while the card stays open.
        text.Children.Add(new Label
        {
            Text = ArtifactRules.LeftText(expiresUtc, DateTime.UtcNow, L.Book) + " · " + ArtifactRules.DistanceText(distanceM, L.Book),
            TextColor = Ui.Soft, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
        });
        grid.Add(text, 1, 0);

        var panel = new Microsoft.Maui.Controls.Border
        {
            BackgroundColor = Ui.Surface, Stroke = Ui.EdgeSoft, StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Padding = new Microsoft.Maui.Thickness(20, 18),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center, WidthRequest = 320
        };
        panel.Content = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                grid,
                new Button { Text = L.T("stone.card.follow"), BackgroundColor = Ui.Accent, TextColor = Ui.AccentDeep, FontAttributes = FontAttributes.Bold, CornerRadius = 24, MinimumHeightRequest = 48, IsVisible = false }
                    .Invoke(b => { _followButton = b; b.Clicked += async (_, _) =>
                    {
                        // OnFollow is read before closing, so the action that runs is the one set
                        // when the button was pressed; it runs only after the card is popped, and
                        // any exception it throws is swallowed.
                        var action = OnFollow;
                        await CloseAsync();
                        if (action != null) { try { await action(); } catch { } }
                    }; }),
                new Button { Text = L.T("common.close"), BackgroundColor = Ui.Surface, BorderColor = Ui.Edge, BorderWidth = 1, TextColor = Ui.Soft, FontAttributes = FontAttributes.Bold, CornerRadius = 24, MinimumHeightRequest = 48 }
                    .Invoke(b => { b.Clicked += async (_, _) => await CloseAsync(); }),
                new Label { Text = RuleLine, TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap }
            }
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await CloseAsync();
        var bg = new Microsoft.Maui.Controls.Grid();
        bg.Children.Add(panel);
        bg.GestureRecognizers.Add(tap);
        Content = bg;
    }

    private async Task CloseAsync()
    {
        try { await Navigation.PopModalAsync(); } catch { }
    }
}
