using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>Просмотр фото версий моделей колеса во весь экран: пролистывание, подпись под фото.
/// Закрыть крестом или «назад» устройства.</summary>
public sealed class WheelPhotoViewerPage : ContentPage
{
    /// <summary>
    /// The same list feeds the carousel's ItemsSource, so a carousel position indexes straight into
    /// it when building the caption.
    /// </summary>
    private readonly IReadOnlyList<WheelPhotoDto> _photos;
    private readonly Label _caption = new()
    {
        FontSize = 13,
        TextColor = Color.FromArgb("#C9D6D3"),
        HorizontalOptions = LayoutOptions.Center,
        Margin = new Thickness(16, 6, 16, 16),
    };

    public WheelPhotoViewerPage(IReadOnlyList<WheelPhotoDto> photos, int start)
    {
        _photos = photos;
        BackgroundColor = Colors.Black;
        var carousel = new CarouselView
        {
            Loop = false,
            ItemsSource = photos,
            ItemTemplate = new DataTemplate(() =>
            {
                var img = new Image { Aspect = Aspect.AspectFit };
                img.SetBinding(Image.SourceProperty, nameof(WheelPhotoDto.Url));
                return img;
            }),
        };
        // Each swipe fires PositionChanged, which rebuilds the caption for the new photo.
        carousel.PositionChanged += (_, e) => SetCaption(e.CurrentPosition);
        var close = new Button
        {
            Text = "✕", FontSize = 20, TextColor = Colors.White, BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.End, Margin = new Thickness(0, 24, 8, 0),
        };
        close.Clicked += async (_, _) => await CloseAsync();
        SemanticProperties.SetDescription(close, L.T("wheel.photo.close"));
        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
        };
        grid.Add(close, 0, 0);
        grid.Add(carousel, 0, 1);
        grid.Add(_caption, 0, 2);
        Content = grid;
        // The start index is clamped into range. With 3 photos and start 7, pos becomes 2. With no
        // photos, Math.Max keeps the range at 0 to 0.
        var pos = Math.Clamp(start, 0, Math.Max(0, photos.Count - 1));
        // Scrolling waits for Loaded. If ScrollTo still throws, the exception is swallowed so the
        // caption is set anyway.
        Loaded += (_, _) =>
        {
            try { carousel.ScrollTo(pos, position: ScrollToPosition.MakeVisible, animate: false); }
            catch { /* ранний вызов до раскладки */ }
            SetCaption(pos);
        };
    }

    private void SetCaption(int i)
    {
        if (_photos.Count == 0) return;
        i = Math.Clamp(i, 0, _photos.Count - 1);
        var line = WheelGallery.Caption(_photos[i]);
        // For 3 photos at index 1 with a non-empty line, the text is the counter formatted with 2
        // and 3, then " · ", then the line. A single photo shows only the line.
        _caption.Text = (_photos.Count > 1 ? L.F("platform.ble.of", i + 1, _photos.Count) + (line.Length > 0 ? " · " : "") : "") + line;
    }

    private async Task CloseAsync()
    {
        // This runs fire-and-forget from the back button, so a failed pop is only logged by
        // exception type and never rethrown.
        try { await Navigation.PopModalAsync(); }
        catch (Exception ex) { AppLog.Warn("NAV", "фото во весь экран: закрыть: " + ex.GetType().Name); }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the press, so the page closes only through its own modal pop.
        _ = CloseAsync();
        return true;
    }
}
