/*
 * Shows one or more image URLs full-screen with pinch and double-tap zoom. When there are several,
 * swipes and arrow buttons step through them. The constructor wires gestures that share _index,
 * _currentScale, _startScale and _pinchAt. Step is the one path that changes the photo: it resets
 * zoom and refreshes the counter and arrows through UpdateNav. Static helpers build 64-pt
 * thumbnail tiles and resolve a wheel name to a model page via the API client, falling back to the
 * manufacturers catalogue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Аватар на весь экран с зумом.
/// </summary>
public sealed class AvatarViewPage : ContentPage
{
    /// <summary>
    /// Used as both width and height of every Tile.
    /// </summary>
    public const int ThumbPx = 64;
    const double ThumbRadius = 14, MaxScale = 4, DoubleTapScale = 2.5;
    /// <summary>
    /// Step ignores any call that arrives within this many milliseconds of the last pinch update,
    /// whether it comes from a swipe or an arrow button.
    /// </summary>
    const long PinchQuietMs = 600;

    private readonly Image _img;
    private readonly IReadOnlyList<string> _urls;
    private readonly int _count;
    private int _index;
    private Label? _counter;
    private Button? _prev, _next;
    /// <summary>
    /// Starting at half of long.MinValue makes TickCount64 minus it a large positive value without
    /// overflow, so the first Step always passes the quiet-window check.
    /// </summary>
    private long _pinchAt = long.MinValue / 2;
    private double _currentScale = 1.0;
    /// <summary>
    /// Scale at pinch start; each Running update multiplies it by e.Scale rather than compounding
    /// _currentScale.
    /// </summary>
    private double _startScale = 1.0;

    public AvatarViewPage(string imageUrl, string title)
        : this(new[] { imageUrl }, 0, title) { }

    /// <summary>Листание галереи: пустой urls — бросает ArgumentException; свайпы, пинч, дабл-тап.</summary>
    public AvatarViewPage(IReadOnlyList<string> urls, int startIndex = 0, string? title = null)
    {
        if (urls == null || urls.Count == 0) throw new ArgumentException("Список фото пуст", nameof(urls));
        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = Ui.Bg;
        _urls = urls;
        _count = urls.Count;
        // Out-of-range start indexes are pulled to the ends: 5 with three URLs gives 2, and -1
        // gives 0.
        _index = Math.Clamp(startIndex, 0, _count - 1);
        _img = new Image { Source = _urls[_index], Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += (_, e) =>
        {
            // Every pinch status, including completion, refreshes the timestamp that Step checks.
            _pinchAt = Environment.TickCount64;
            if (e.Status == GestureStatus.Started)
            {
                _startScale = _img.Scale;
                // Зум от центра изображения.
                _img.AnchorX = 0.5; _img.AnchorY = 0.5;
            }
            else if (e.Status == GestureStatus.Running)
            {
                // Example: _startScale 2 with e.Scale 3 gives 6, clamped to 4; with e.Scale 0.4 it
                // gives 0.8, clamped to 1.
                _currentScale = Math.Clamp(_startScale * e.Scale, 1.0, MaxScale);
                _img.Scale = _currentScale;
            }
        };
        _img.GestureRecognizers.Add(pinch);
        var doubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        doubleTap.Tapped += (_, _) =>
        {
            // Toggle: any scale above 1.1 snaps back to 1, anything at or below it (e.g. 1.05)
            // jumps to 2.5.
            _currentScale = _currentScale > 1.1 ? 1.0 : DoubleTapScale;
            _img.Scale = _currentScale;
        };
        _img.GestureRecognizers.Add(doubleTap);
        if (_count > 1)
        {
            var swipe = new SwipeGestureRecognizer { Direction = SwipeDirection.Left | SwipeDirection.Right };
            swipe.Swiped += (_, e) =>
            {
                // Swiping left moves to the next photo, swiping right to the previous one.
                Step(e.Direction == SwipeDirection.Left ? 1 : -1);
            };
            _img.GestureRecognizers.Add(swipe);
        }
        var header = Ui.BackHeader(this, string.IsNullOrWhiteSpace(title) ? L.T("profile.photos.title") : title!);
        if (_count > 1)
        {
            _counter = new Label { TextColor = Ui.Muted, FontSize = 15, VerticalOptions = LayoutOptions.Center };
            // The counter goes into a new Auto column appended to the header grid, placed after
            // its existing columns.
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.Add(_counter, header.ColumnDefinitions.Count - 1, 0);
        }
        // Заголовок в Auto-строке, изображение занимает остальное место.
        var content = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }, BackgroundColor = Ui.Bg };
        content.Add(header, 0, 0);
        if (_count > 1)
        {
            // Three columns exist only in gallery mode; the header spans all three in row 0.
            content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            content.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Grid.SetColumnSpan(header, 3);
            _prev = Arrow("‹", L.T("profile.photos.prev"), -1);
            _next = Arrow("›", L.T("profile.photos.next"), 1);
            content.Add(_prev, 0, 1);
            content.Add(_img, 1, 1);
            content.Add(_next, 2, 1);
            // Sets the initial counter text and arrow states for the start index.
            UpdateNav();
        }
        else
        {
            content.Add(_img, 0, 1);
        }
        Content = content;
    }

    private Button Arrow(string glyph, string name, int delta)
    {
        var b = new Button
        {
            Text = glyph, WidthRequest = 48, HeightRequest = 48, Padding = 0,
            BackgroundColor = Colors.Transparent, TextColor = Ui.Body,
            VerticalOptions = LayoutOptions.Center,
        };
        // If the app defines a "BackButton" Style, it replaces the inline look set above;
        // otherwise the inline values stay.
        if (Application.Current?.Resources.TryGetValue("BackButton", out var r) == true && r is Style s) b.Style = s;
        SemanticProperties.SetDescription(b, name);
        b.Clicked += (_, _) => Step(delta);
        return b;
    }

    private void UpdateNav()
    {
        // In single-photo mode these controls are never created, so there is nothing to update.
        if (_counter == null || _prev == null || _next == null) return;
        // The counter is 1-based: _index 0 of 3 is shown with the arguments 1 and 3.
        _counter.Text = L.F("profile.photos.counter", _index + 1, _count);
        _prev.IsEnabled = _index > 0;
        _next.IsEnabled = _index < _count - 1;
        // Disabled arrows stay visible but are dimmed to 0.35 opacity.
        _prev.Opacity = _prev.IsEnabled ? 1.0 : 0.35;
        _next.Opacity = _next.IsEnabled ? 1.0 : 0.35;
    }

    private void Step(int delta)
    {
        if (Environment.TickCount64 - _pinchAt < PinchQuietMs) return;
        int next = _index + delta;
        // There is no wrap-around: stepping past either end is ignored.
        if (next < 0 || next >= _count) return;
        _index = next;
        // Both scales reset so the next photo and the next pinch start unzoomed.
        _currentScale = _startScale = 1.0;
        _img.Scale = 1.0;
        _img.Source = _urls[_index];
        UpdateNav();
    }

    // Плитка 64 pt со скруглёнными углами (SurfaceRaised, Edge или Accent-рамка).
    public static Border Tile(View content, bool accent) => new()
    {
        WidthRequest = ThumbPx, HeightRequest = ThumbPx, Padding = 0,
        BackgroundColor = Ui.SurfaceRaised,
        Stroke = accent ? Ui.Accent : Ui.Edge, StrokeThickness = accent ? 2 : 1,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(ThumbRadius) },
        Content = content,
    };

    /// <summary>
    /// An empty or blank URL yields an empty Grid inside the tile; isMain selects the 2-pt accent
    /// border.
    /// </summary>
    public static Border Thumb(string? thumbUrl, bool isMain) =>
        Tile(string.IsNullOrWhiteSpace(thumbUrl)
                 ? new Grid()
                 : new Image { Source = thumbUrl, Aspect = Aspect.AspectFill, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill },
             isMain);

    /// <summary>Открывает карточку модели колеса по имени; если брендов больше 12, перебираются
    /// только те, чьё имя входит в строку. Не нашлось — открывается каталог производителей.</summary>
    public static async Task OpenWheelByNameAsync(INavigation nav, Services.ApiClient api, string? wheelName)
    {
        var q = (wheelName ?? "").Trim();
        // Blank input, a dash or the localized "no wheel" text returns without any navigation.
        if (q.Length == 0 || q == "—" || q == L.T("pubprof.wheel.none")) return;
        try
        {
            var brands = await api.GetManufacturersAsync();
            if (brands != null)
                foreach (var m in brands)
                {
                    // With 12 or fewer brands every brand's models are fetched; with more, only
                    // brands whose name occurs in q.
                    if (!q.Contains(m.Name, StringComparison.OrdinalIgnoreCase) && brands.Count > 12) continue;
                    var models = await api.GetWheelModelsAsync(m.Id);
                    // A model matches if q equals its name, equals brand plus space plus name, or
                    // ends with its name; the first match in brand order wins.
                    var hit = models?.FirstOrDefault(x => string.Equals(x.Name, q, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(m.Name + " " + x.Name, q, StringComparison.OrdinalIgnoreCase)
                        || q.EndsWith(x.Name, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) { await Controls.Nav.Push(nav, new WheelModelPage(api, hit.Id, hit.Name)); return; }
                }
        }
        catch { }
        // Reached when nothing matched or any call threw, since the empty catch swallows all
        // exceptions.
        await Controls.Nav.Push(nav, new WheelManufacturersPage(api)); // каталог хоть что-то откроет
    }
}
