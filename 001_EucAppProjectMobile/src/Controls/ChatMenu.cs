/*
 * Shows reactions and actions over the screen and hands the caller's pick back as an awaited
 * result. ShowAsync closes any pending menu, rebuilds the preview, emoji buttons and action rows,
 * stores a fresh completion source and animates in. Every tap path, including the scrim, ends in
 * Close, which hides the control and completes the stored task at most once.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

// A long-press menu: the whole screen scrims dark and a card of reactions and actions
// slides up from the bottom.
namespace EucAppProject.Mobile.Controls;

public sealed class ChatMenu : Grid
{
    private readonly Border _card;
    private readonly Label _preview;
    private readonly FlexLayout _emojis;
    private readonly VerticalStackLayout _actions;
    /// <summary>
    /// The result the current caller is awaiting, or null when no menu is pending.
    /// </summary>
    private TaskCompletionSource<ChatMenuChoice>? _tcs;

    public bool IsOpen => IsVisible;

    public ChatMenu()
    {
        IsVisible = false;
        BackgroundColor = Ui.Scrim;

        TapGestureRecognizer g = new();
        // A tap on the scrim outside the card resolves the awaited task to null.
        g.Tapped += (_, _) => Close(null);
        GestureRecognizers.Add(g);

        _preview = new Label
        {
            TextColor = Ui.Soft, FontSize = 13, MaxLines = 3,
            LineBreakMode = LineBreakMode.TailTruncation,
            Margin = new Thickness(4, 0, 4, 10),
        };
        _emojis = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceEvenly };
        _actions = new VerticalStackLayout { Spacing = 0 };

        _card = new Border
        {
            VerticalOptions = LayoutOptions.End,
            Margin            = new Thickness(12, 0, 12, 24),
            Padding           = new Thickness(12, 14, 12, 6),
            BackgroundColor   = Ui.SurfaceRaised,
            Stroke       = Ui.Edge, StrokeThickness = 1,
            StrokeShape       = new RoundRectangle { CornerRadius = 18 },
            Content           = new VerticalStackLayout
            {
                Spacing  = 0,
                Children = { _preview, _emojis, new BoxView { HeightRequest = 1, Color = Ui.Edge, Margin = new Thickness(0, 10, 0, 4) }, _actions },
            },
        };
        _card.GestureRecognizers.Add(new TapGestureRecognizer()); // swallow taps on the menu itself
        Children.Add(_card);
    }

    public Task<ChatMenuChoice?> ShowAsync(
        string preview,
        IReadOnlyList<string> emojis,
        ICollection<string> mine,
        IReadOnlyList<string> actions,
        string? danger = null)
    {
        // Resolves any earlier caller's task with null first, so it is not left waiting forever
        // once _tcs is replaced below.
        Close(null);
        _preview.Text = preview ?? "";
        // A null or whitespace-only preview hides the label, so the card has no blank line above
        // the emojis.
        _preview.IsVisible = !string.IsNullOrWhiteSpace(preview);

        _emojis.Children.Clear();
        foreach (var e in emojis)
        {
            // Emojis found in mine are drawn as already chosen, with a 1.5 accent stroke and chip
            // background; the rest have no stroke and a transparent background.
            var chosen = mine.Contains(e);
            Border b = new()
            {
                WidthRequest = 44, HeightRequest = 44, Margin = new Thickness(1, 2),
                StrokeShape = new RoundRectangle { CornerRadius = 22 },
                StrokeThickness = chosen ? 1.5 : 0,
                Stroke = Ui.Accent,
                BackgroundColor = chosen ? Ui.AccentChip : Colors.Transparent,
                Content = new Label { Text = e, FontSize = 24, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
            };
            SemanticProperties.SetDescription(b, L.F("control.chat_menu.reaction", e));
            TapGestureRecognizer t = new();
            // An emoji tap returns the emoji with no action; an action tap returns the action text
            // with no emoji.
            t.Tapped += (_, _) => Close(new ChatMenuChoice(e, null));
            b.GestureRecognizers.Add(t);
            _emojis.Children.Add(b);
        }

        _actions.Children.Clear();
        foreach (var a in actions)
        {
            Label l = new()
            {
                Text = a, FontSize = 16, Padding = new Thickness(8, 12),
                TextColor = a == danger ? Ui.Red : Ui.Ink,
            };
            TapGestureRecognizer t = new();
            t.Tapped += (_, _) => Close(new ChatMenuChoice(null, a));
            l.GestureRecognizers.Add(t);
            _actions.Children.Add(l);
        }

        // The task is returned straight away; the fade and slide below are started but not
        // awaited.
        _tcs = new();
        Opacity = 0;
        // Starts transparent with the card 40 units low, then fades in over 120 ms while the card
        // slides up to rest over 160 ms.
        _card.TranslationY = 40;
        IsVisible = true;
        this.FadeToAsync(1, 120);
        _card.TranslateToAsync(0, 0, 160, Easing.CubicOut);
        return _tcs.Task;
    }

    public void Close(ChatMenuChoice? choice = null)
    {
        IsVisible = false;
        // The field is cleared before TrySetResult. A continuation that runs inline and calls
        // ShowAsync again installs its own source, and nothing here overwrites it afterwards.
        var t = _tcs;
        _tcs = null;
        t?.TrySetResult(choice);
    }
}
