using System.Windows.Input;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

// A rider's clan for an event row: a small pill with the clan's emblem, or a swatch in the
// clan's colour when it has none, followed by its tag.
//
// Nothing to draw for a rider with no clan, not even a placeholder: a dash per row would
// push the names apart exactly where lists are longest.
namespace EucAppProject.Mobile.Controls;

public sealed class ClanTag : ContentView
{
    /// <summary>
    /// Changing either the clan or the command rebuilds the whole tag.
    /// </summary>
    public static readonly BindableProperty ClanProperty = BindableProperty.Create(
        nameof(Clan), typeof(JournalClan), typeof(ClanTag), propertyChanged: (b, _, _) => ((ClanTag)b).Build());

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(
        nameof(Command), typeof(System.Windows.Input.ICommand), typeof(ClanTag),
        propertyChanged: (b, _, _) => ((ClanTag)b).Build());

    public JournalClan? Clan
    {
        get => (JournalClan?)GetValue(ClanProperty);
        set => SetValue(ClanProperty, value);
    }

    public System.Windows.Input.ICommand? Command
    {
        get => (System.Windows.Input.ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    // Small enough not to compete for the eye with the name beside it.
    public const double EmblemSize = 14D;

    public ClanTag()
    {
        // Hidden and tap-transparent until a clan with a tag arrives, so an empty tag takes no
        // space and steals no taps.
        IsVisible = false;
        InputTransparent = true;
    }

    private void Build()
    {
        // Cleared first so a rebuild never stacks tap recognizers.
        GestureRecognizers.Clear();
        // A clan with a null or empty tag is treated like no clan.
        if (Clan is not { Tag.Length: > 0 } clan)
        {
            Content = null;
            IsVisible = false;
            InputTransparent = true;
            return;
        }

        View mark;
        // An emblem wins over the colour swatch; without one the swatch is drawn.
        if (!string.IsNullOrEmpty(clan.Emblem))
        {
            mark = new LookIconView(clan.Emblem, clan.EmblemPixels, EmblemSize)
            {
                VerticalOptions = LayoutOptions.Center,
            };
        }
        else
        {
            mark = new BoxView
            {
                WidthRequest  = EmblemSize,  HeightRequest = EmblemSize,  CornerRadius = 4,
                // The clan's own colour, not a hash of the tag.
                Color = ColorOf(clan.Color),
                VerticalOptions = LayoutOptions.Center, InputTransparent = true,
            };
        }

        HorizontalStackLayout row = new() { Spacing = 4, InputTransparent = true };
        row.Add(mark);
        row.Add(new Label
        {
            Text = clan.Tag, TextColor = Ui.Body, FontSize = 11, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center, InputTransparent = true,
        });

        // A pill, not the mark on its own: a bare emblem next to a name read as a second
        // rider sharing the space rather than a label for the first.
        Content = new Border
        {
            BackgroundColor = Ui.SurfaceDeep,
            Stroke = Ui.Edge, StrokeThickness = 1, StrokeShape = Ui.Round(7),
            Padding = new Thickness(4, 2, 6, 2),
            HorizontalOptions = LayoutOptions.Start, InputTransparent = true,
            Content = row,
        };
        SemanticProperties.SetDescription(this, L.F("journal.clan.other", clan.Tag));
        IsVisible = true;
        // No command, no reason to intercept the tap: the row's own tap holds as before.
        // With one, tapping the tag runs it.
        ICommand? command = Command;
        // With a command the whole tag takes taps; every inner view stays input-transparent so the
        // tap lands here.
        InputTransparent = command is null;
        if (command is not null)
            GestureRecognizers.Add(new TapGestureRecognizer { Command = command });
    }

    /// <summary>
    /// Any colour that fails to normalize or parse falls back to the muted colour instead of
    /// throwing during build.
    /// </summary>
    private static Color ColorOf(string? hex)
    {
        try
        {
            var hex6 = PlayerColors.Normalize(hex);
            return hex6 != null ? Color.FromArgb(hex6) : Ui.Muted;
        }
        catch { return Ui.Muted; }
    }
}
