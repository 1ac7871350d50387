/*
 * Shows pending appearance requests (own ground colours, icons, clan colours and emblems) and lets
 * a supervisor approve or refuse each one. Every time the page appears, LoadAsync fetches the
 * requests and rebuilds one card per request. Colour cards show the old and new colour over both
 * map backgrounds, plus nearby colours. Icon cards show the pixel grid enlarged and at small size.
 * Both buttons call DecideAsync, which sends the decision and then reloads the list. The _busy
 * flag is shared across all cards.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Moderation of own colours/icons — approve or refuse with a reason.
///
/// Shows the current and the new colour against the dark and the light map; for
/// icons the enlarged grid and both small versions; and the colours already used
/// within 10 km. The supervisor's eyes are the check.
/// </summary>
public sealed class AdminLooksPage : ContentPage
{
    /// <summary>
    /// Every swatch and icon preview is placed on these two backgrounds, so a colour can be judged
    /// against both the dark and the light map.
    /// </summary>
    private static readonly Color DarkMap = Color.FromArgb("#1B252D");
    private static readonly Color LightMap = Color.FromArgb("#E8ECEF");

    /// <summary>
    /// Public because AdminHubPage uses it as the title when opening this page. It also titles the
    /// dialogs here.
    /// </summary>
    public const string Title0 = "Модерация внешнего вида";
    /// <summary>
    /// Shown through the PresetHint button in the header.
    /// </summary>
    public const string Hint = "Свои цвета земли, свои значки, цвета и эмблемы кланов. Монеты спишутся у игрока (у клана — у лидера) только при одобрении; не хватит — заявка закроется сама, без списания. Одобрить — цвет сразу на карте, значок — у игрока, эмблема — у клана. Отказать — с причиной: игрок её увидит, монеты не списываются (заявки, оплаченные при подаче в 2.0.25, — возвращаются). Смотрите, чтобы цвет не путался с соседями, а в рисунке не было надписей, рекламы, оскорблений и чужих логотипов.";

    private readonly ApiClient _api;
    /// <summary>
    /// Holds the loading message, the failure message or the request count.
    /// </summary>
    private readonly Label _status = new()
    {
        TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0),
        LineBreakMode = LineBreakMode.WordWrap,
    };
    /// <summary>
    /// Emptied and refilled by every LoadAsync call.
    /// </summary>
    private readonly VerticalStackLayout _list = new() { Spacing = 12 };
    /// <summary>
    /// True while a moderation request is in flight. DecideAsync returns early while it is set, so
    /// a tap on any card's buttons does nothing during that time.
    /// </summary>
    private bool _busy;

    public AdminLooksPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };
        content.Children.Add(_status);
        content.Children.Add(_list);

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(Ui.BackHeader(this, Title0,
            PresetHint.Button(this, Title0,
                Hint)), 0, 0);
        root.Add(new ScrollView { Content = content }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// The list reloads on every appearance. Because this override is async void, exceptions are
    /// caught here and only their type name is logged.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { AppLog.Warn("ADMIN", "внешний вид: экран: " + ex.GetType().Name); }
    }

    /// <summary>
    /// The list is cleared before the null check, so old cards disappear when a load fails. A null
    /// result is reported as no connection or no supervisor rights. With three items, for example,
    /// the status reads "Заявок: 3" and three cards are added.
    /// </summary>
    private async Task LoadAsync()
    {
        _status.Text = "Загружаю…";
        var items = await _api.AdminLooksAsync();
        _list.Clear();
        if (items is null)
        {
            _status.Text = "Не загрузилось — нет связи или нет прав супервизора.";
            return;
        }
        _status.Text = items.Count == 0 ? "Заявок нет." : "Заявок: " + items.Count;

        foreach (var x in items) _list.Add(Card(x));
        AppLog.Info("ADMIN", "внешний вид: заявок " + items.Count);
    }

    /// <summary>
    /// If PlayerColors.Normalize does not return a string, the inner box is transparent, so a
    /// missing current colour shows as an empty tile. Otherwise the colour is drawn at 0.55 alpha
    /// over the given background.
    /// </summary>
    private static View Swatch(string? hex, Color bg, double size = 36) => new Border
    {
        BackgroundColor = bg,
        Padding = 6,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        StrokeThickness = 0,
        Content = new BoxView
        {
            WidthRequest = size, HeightRequest = size, CornerRadius = 6,
            Color = PlayerColors.Normalize(hex) is string c
                ? Color.FromArgb(c).WithAlpha(0.55f)
                : Colors.Transparent,
        },
    };

    private View Card(AdminLookDto x)
    {
        var card = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(14, 12) };

        // A non-null ClanTag selects the clan wording. Any Kind other than "color" is labelled as
        // an icon or emblem. For example, tag "ABC" with Kind "color" gives "цвет клана [ABC]".
        var kindText = x.ClanTag is { } tag
            ? (x.Kind == "color" ? "цвет клана [" + tag + "]" : "эмблема клана [" + tag + "]")
            : (x.Kind == "color" ? "свой цвет земли" : "свой значок");

        // The creation time is converted to local time and shown as day.month hours:minutes.
        card.Add(new Label
        {
            Text = $"{x.Name} · {kindText} · {x.CreatedAt.ToLocalTime():dd.MM HH:mm}",
            TextColor = Ui.Ink, FontSize = 15, LineBreakMode = LineBreakMode.WordWrap,
        });

        if (x.Kind == "color")
        {
            // Four swatches in order: current on dark, current on light, new on dark, new on
            // light.
            var pair = new HorizontalStackLayout { Spacing = 8 };
            pair.Add(new Label { Text = "было", TextColor = Ui.Muted, FontSize = 12, VerticalOptions = LayoutOptions.Center });
            pair.Add(Swatch(x.CurrentColor, DarkMap));
            pair.Add(Swatch(x.CurrentColor, LightMap));
            pair.Add(new Label { Text = "станет", TextColor = Ui.Muted, FontSize = 12, VerticalOptions = LayoutOptions.Center });
            pair.Add(Swatch(x.Color, DarkMap));
            pair.Add(Swatch(x.Color, LightMap));
            card.Add(pair);

            // Only Check equal to "ok" gets the OK colour; any other value is shown in amber.
            card.Add(new Label
            {
                Text = $"{x.Color} · " +
                       ColorPalette.CheckText(x.Check, L.Book),
                TextColor = x.Check == "ok" ? Ui.OkText : Ui.Amber,
                FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
            });

            // Neighbours for the supervisor's own eyes.
            if (x.NearColors.Count > 0)
            {
                // Shows at most the first 40 neighbour colours, wrapped into rows. These go
                // straight to Color.FromArgb without normalizing.
                card.Add(new Label { Text = "Соседи ближе 10 км:", TextColor = Ui.Muted, FontSize = 12 });
                var row = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
                foreach (var c in x.NearColors.Take(40))
                    row.Add(new BoxView
                    {
                        WidthRequest = 20, HeightRequest = 20, CornerRadius = 4,
                        Color = Color.FromArgb(c), Margin = new Thickness(0, 0, 4, 4),
                    });
                card.Add(row);
            }
        }
        else
        {
            // The 144-unit preview draws the icon with its pixel grid. The two 24-unit previews on
            // dark and light show it at roughly map size.
            var pair = new HorizontalStackLayout { Spacing = 10 };
            pair.Add(new Border
            {
                BackgroundColor = DarkMap, Padding = 6,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                StrokeThickness = 0,
                Content = new GraphicsView
                {
                    Drawable = new Controls.PixelDrawable(x.Pixels) { Grid = true },
                    WidthRequest = 144, HeightRequest = 144,
                },
            });
            var right = new VerticalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
            right.Children.Add(new Border
            {
                BackgroundColor = DarkMap, Padding = 6,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                StrokeThickness = 0,
                Content = new GraphicsView { Drawable = new Controls.PixelDrawable(x.Pixels), WidthRequest = 24, HeightRequest = 24 },
            });
            right.Children.Add(new Border
            {
                BackgroundColor = LightMap, Padding = 6,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                StrokeThickness = 0,
                Content = new GraphicsView { Drawable = new Controls.PixelDrawable(x.Pixels), WidthRequest = 24, HeightRequest = 24 },
            });
            pair.Add(right);
            card.Add(pair);

            card.Add(new Label
            {
                Text = IconPixels.CheckText(x.Check, L.Book),
                TextColor = x.Check == "ok" ? Ui.OkText : Ui.Amber,
                FontSize = 13,
            });
        }

        var approve = new Button
        {
            Text = "Одобрить",
            BackgroundColor = Ui.Accent, TextColor = Ui.AccentDeep,
            FontAttributes = FontAttributes.Bold, CornerRadius = 20, MinimumHeightRequest = 44,
        };
        var refuse = new Button
        {
            Text = "Отказать",
            BackgroundColor = Ui.Surface, BorderColor = Ui.Red, BorderWidth = 1,
            TextColor = Ui.Red, CornerRadius = 20, MinimumHeightRequest = 44,
        };
        // Each handler catches its own exceptions because an async lambda on an event runs as
        // async void.
        approve.Clicked += async (_, _) =>
        {
            try { await DecideAsync(x, true); }
            catch (Exception ex) { AppLog.Warn("LOOKS", "модерация: " + ex.GetType().Name); }
        };
        refuse.Clicked += async (_, _) =>
        {
            try { await DecideAsync(x, false); }
            catch (Exception ex) { AppLog.Warn("LOOKS", "модерация: " + ex.GetType().Name); }
        };

        // Two equal Star columns give both buttons the same width.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
        };
        grid.Add(approve, 0, 0);
        grid.Add(refuse, 1, 0);
        card.Add(grid);

        return Ui.Card(card);
    }

    /// <summary>
    /// The busy check comes before the prompt. On refuse, cancelling the prompt returns null, and
    /// nothing is sent. An empty reason is still sent.
    /// </summary>
    private async Task DecideAsync(AdminLookDto x, bool approve)
    {
        if (_busy) return;
        string? reason = null;
        if (!approve)
        {
            // The player sees the reason.
            reason = await DisplayPromptAsync(
                Title0, "Причина отказа — её увидит игрок (монеты не спишутся; оплаченное при подаче — вернётся):",
                accept: "Отказать", cancel: "Отмена",
                placeholder: "например: похож на соседа", maxLength: 200);
            if (reason is null) return;
        }

        // _busy is set only after the prompt closes and is cleared in finally, even if the request
        // throws.
        _busy = true;
        try
        {
            // On failure, the server's notice is shown if present; otherwise a generic message is
            // shown.
            var (ok, notice) = await _api.ModerateLookAsync(approve, x.Id, reason);
            AppLog.Info("ADMIN", "внешний вид: " + (approve ? "одобрено" : "отказано") + (ok ? "" : " — не прошло"));
            if (!ok)
                await DisplayAlertAsync(Title0, notice ?? "Не получилось", "Понятно");
            // Reloads after both success and failure, so the cards match the server's current
            // list.
            await LoadAsync();
        }
        finally { _busy = false; }
    }
}
