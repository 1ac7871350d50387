/*
 * Shows a rider's avatar, name, role and online status as a modal card over a scrim, with optional
 * follow, message and profile actions. The host supplies these actions as async callbacks. The
 * constructor builds the whole view tree, and the three action buttons start hidden. OnAppearing
 * then shows each button only if its callback is set, so callbacks must be assigned before the
 * page appears. Each action pops the modal through CloseAsync first, then runs its callback and
 * swallows any exception. FluentExt.Invoke lets a button be configured inline while still being
 * passed to Children.Add.
 */
using EucAppProject.Mobile.Services;
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using EucAppProject.Mobile.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages
{
    public class RiderCardPage : ContentPage
    {
        /// <summary>
        /// These references are captured through Invoke during construction, so OnAppearing can
        /// toggle visibility on buttons that were built inside anonymous expressions.
        /// </summary>
        private Button _profileButton;
        private Button _writeButton;
        private Button _followButton;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refresh button visibility (callbacks may be assigned after construction).
            if (_profileButton != null) _profileButton.IsVisible = OnOpenProfile != null;
            if (_writeButton != null) _writeButton.IsVisible = OnWriteMessage != null;
            if (_followButton != null) _followButton.IsVisible = OnFollow != null;
        }

        /// <summary>
        /// Each callback is read when its button or avatar is tapped, not when the page is built,
        /// so assigning it after construction still takes effect.
        /// </summary>
        public Func<Task> OnFollow { get; set; }
        public Func<Task> OnWriteMessage { get; set; }
        public Func<Task> OnOpenProfile { get; set; }

        public RiderCardPage(string name, string roleText, string avatarUrl, string onlineText)
        {
            BackgroundColor = Ui.Scrim;

            // The initial is the first character after trimming and upper-casing, so "  anna"
            // gives "A". A null, empty or whitespace-only name gives "?".
            var initial = string.IsNullOrWhiteSpace(name)
                ? "?"
                : name.Trim().Substring(0, 1).ToUpperInvariant();

            var avatarFallback = new Label
            {
                Text = initial,
                TextColor = Ui.AccentText,
                FontSize = 40,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            var avatarGrid = new Grid { WidthRequest = 96, HeightRequest = 96 };
            // The letter label is added first so that an Image added later in the same grid cell
            // is drawn on top of it. Without a usable URL, only the letter shows.
            avatarGrid.Children.Add(avatarFallback);

            if (!string.IsNullOrWhiteSpace(avatarUrl))
            {
                Uri avatarUri = null;
                // The single-argument Uri constructor throws on relative or malformed strings.
                // That exception is swallowed, so such a URL leaves avatarUri null and no Image is
                // added.
                try { avatarUri = new Uri(avatarUrl); } catch { }
                if (avatarUri != null)
                {
                    avatarGrid.Children.Add(new Image
                    {
                        Source = ImageSource.FromUri(avatarUri),
                        Aspect = Aspect.AspectFill,
                        WidthRequest = 96, HeightRequest = 96
                    });
                }
            }

            // A CornerRadius of 48 is half the 96-unit size, which turns the rounded rectangle
            // into a circle.
            var avatarBorder = new Border
            {
                StrokeThickness = 2,
                Stroke = Ui.Accent,
                BackgroundColor = Ui.SurfaceRaised,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 48 },
                WidthRequest = 96, HeightRequest = 96,
                HorizontalOptions = LayoutOptions.Center,
                Content = avatarGrid
            };

            var avatarTap = new TapGestureRecognizer();
            avatarTap.Tapped += async (_, __) =>
            {
                // Open the profile via the host-provided callback; fall back to
                // the avatar viewer if none was wired.
                var open = OnOpenProfile;
                if (open != null)
                {
                    // The card is popped before the callback runs, so whatever the callback shows
                    // is not stacked above this modal.
                    await CloseAsync();
                    try { await open(); } catch { }
                }
                else if (!string.IsNullOrWhiteSpace(avatarUrl))
                {
                    await CloseAsync();
                    try { await Controls.Nav.Push(Navigation, new AvatarViewPage(avatarUrl, name), true); } catch { }
                }
            };
            avatarBorder.GestureRecognizers.Add(avatarTap);

            var card = new Border
            {
                BackgroundColor = Ui.Surface,
                Stroke = Ui.Edge,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
                Padding = 24,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 300
            };

            var layout = new VerticalStackLayout { Spacing = 12 };

            layout.Children.Add(avatarBorder);

            layout.Children.Add(new Label
            {
                Text = name,
                TextColor = Ui.Ink,
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            });

            layout.Children.Add(new Label
            {
                Text = roleText,
                TextColor = Ui.Muted,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center
            });

            layout.Children.Add(new Label
            {
                Text = onlineText,
                TextColor = Ui.Muted,
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // Follow button (wired by the host before presenting; hidden
            // otherwise). Closes the card on tap.
            layout.Children.Add(new Button
            {
                Text = L.T("rcard.follow"),
                BackgroundColor = Ui.ActionWarm,
                TextColor = Ui.OnStrong,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 12,
                Margin = new Thickness(0, 10, 0, 0),
                IsVisible = false
            }.Invoke(b =>
            {
                // Clicking always closes the card, even when no follow callback is set. The
                // callback is taken before the await so it runs after the pop.
                _followButton = b;
                b.Clicked += async (_, __) =>
                {
                    var follow = OnFollow;
                    await CloseAsync();
                    if (follow != null)
                    {
                        try { await follow(); } catch { }
                    }
                };
            }));

            // Write-a-message button (wired by the host before presenting;
            // hidden otherwise).
            layout.Children.Add(new Button
            {
                Text = L.T("rcard.write"),
                BackgroundColor = Ui.AccentDim,
                TextColor = Ui.AccentDeep,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 12,
                Margin = new Thickness(0, 10, 0, 0),
                IsVisible = false
            }.Invoke(b =>
            {
                // Follows the same pattern as the follow button: capture the callback, close, then
                // invoke it with exceptions swallowed.
                _writeButton = b;
                b.Clicked += async (_, __) =>
                {
                    var msg = OnWriteMessage;
                    await CloseAsync();
                    if (msg != null)
                    {
                        try { await msg(); } catch { }
                    }
                };
            }));

            // Open-profile button (wired by the host before presenting;
            // hidden in contexts where a profile page isn't provided
            // so the tap still falls back to the avatar expand).
            layout.Children.Add(new Button
            {
                Text = L.T("rcard.profile"),
                BackgroundColor = Ui.SurfaceRaised,
                TextColor = Ui.AccentText,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 12,
                Margin = new Thickness(0, 10, 0, 0),
                IsVisible = false
            }.Invoke(b =>
            {
                // This button runs the same callback as the avatar tap. When the button is hidden
                // because no callback is set, the avatar tap still falls back to the avatar
                // viewer.
                _profileButton = b;
                b.Clicked += async (_, __) =>
                {
                    var open = OnOpenProfile;
                    await CloseAsync();
                    if (open != null)
                    {
                        try { await open(); } catch { }
                    }
                };
            }));

            // Close button
            var closeButton = new Button
            {
                Text = L.T("common.close"),
                BackgroundColor = Ui.Accent,
                TextColor = Ui.AccentDeep,
                FontAttributes = FontAttributes.Bold,
                CornerRadius = 12,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // The close button, unlike the three action buttons, is always visible and only pops
            // the modal.
            layout.Children.Add(closeButton.Invoke(b =>
            {
                b.Clicked += async (_, __) =>
                {
                    await CloseAsync();
                };
            }));

            card.Content = layout;

            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += async (_, __) =>
            {
                await CloseAsync();
            };
            
            // The grid fills the page, so the Scrim background surrounds the centered 300-wide
            // card. The tap gesture on the grid closes the page when the backdrop is tapped.
            var backdropGrid = new Grid();
            backdropGrid.Children.Add(card);
            backdropGrid.GestureRecognizers.Add(tapGesture);

            Content = backdropGrid;
        }

        /// <summary>
        /// Every close path in the page goes through here. Because any exception from PopModalAsync
        /// is swallowed, the action handlers continue to their callbacks even if the pop fails.
        /// </summary>
        private async Task CloseAsync()
        {
            try { await Navigation.PopModalAsync(); } catch { }
        }
    }

    internal static class FluentExt
    {
        /// <summary>
        /// Runs the action on the instance and returns that same instance, so an object can be
        /// configured inside an expression such as an argument to Children.Add.
        /// </summary>
        public static T Invoke<T>(this T self, Action<T> action)
        {
            action(self);
            return self;
        }
    }
}
