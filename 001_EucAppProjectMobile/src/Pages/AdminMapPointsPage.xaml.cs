/*
 * Loads the pending map-point requests from the API and turns each one into a card with view,
 * approve and reject buttons. OnAppearing checks the role first and fetches the list only if that
 * check passes. Approve and reject share ActAsync, which locks the card's two buttons, runs the
 * API call and, on success, removes just that card instead of reloading the list. When the last
 * card goes, the empty-state status label comes back.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Модерация пользовательских point-точек (только супервизор): список заявок,
/// «Посмотреть на карте» — общий экран деталей без редактирования (canView),
/// «Одобрить» (публикует и заменяет предшественника) / «Отклонить» (с причиной).
/// </summary>
public partial class AdminMapPointsPage : ContentPage
{
    private readonly ApiClient _api;
    public AdminMapPointsPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Crumbs.SetPath(("Главная", () => Controls.Nav.GoHome(Navigation)),
            ("Настройки", () => Controls.Nav.GoToSection(Navigation)), ("Модерация точек", null));
    }

    /// <summary>
    /// async void handler: the catch swallows every exception, so a failed role check or fetch can
    /// leave the page as it is, possibly still showing "Загрузка…". If the role check fails, the
    /// user is alerted and the page is popped before any list request.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            if (!await _api.EnsureRoleAsync())
            {
                await DisplayAlert("Модерация точек", "Доступно только супервизору.", "Ок");
                await Navigation.PopAsync();
                return;
            }
            await ReloadAsync();
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Returns the app resource colour for the key. It falls back to Controls.Ui.Muted when there
    /// is no current Application, the key is missing or the value is not a Color.
    /// </summary>
    private static Color Res(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Controls.Ui.Muted;

    /// <summary>
    /// Cards are cleared before the request, so a failed fetch shows no stale entries. A null list
    /// means the fetch failed and gets a different message from an empty list. The status label is
    /// hidden only when there are cards to show.
    /// </summary>
    private async Task ReloadAsync()
    {
        StatusLabel.IsVisible = true;
        StatusLabel.Text = "Загрузка…";
        ItemsHost.Clear();
        var list = await _api.GetMapPointModerationAsync();
        if (list == null) { StatusLabel.Text = "Не удалось получить список (сеть или доступ)."; return; }
        if (list.Count == 0) { StatusLabel.Text = "Заявок нет. Чистота!"; return; }
        StatusLabel.IsVisible = false;
        foreach (var it in list) ItemsHost.Add(MakeCard(it));
    }

    private View MakeCard(MapPointDto it)
    {
        var meta = new Label { FontSize = 12, TextColor = Res("TextMuted"),
            Text = $"{it.AuthorNick} · {it.CreatedAt.ToLocalTime():dd.MM HH:mm}" };
        // A ReplacesId value marks an edit of an existing point. Without one the request is a new
        // point, and the tag text and colour follow that.
        var tag = new Label
        {
            FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.End,
            Text = !it.ReplacesId.HasValue ? "🆕 новая" : "✎ правка",
            TextColor = !it.ReplacesId.HasValue ? Res("Accent") : Res("GoldBright")
        };
        var kind = new Label { Text = PointKinds.NameOf(it.Kind, LangBook.Ru),
            TextColor = it.Kind == "danger" ? Res("Danger") : Res("Accent"),
            FontSize = 12, FontAttributes = FontAttributes.Bold };
        var title = new Label { Text = it.Title, TextColor = Res("TextBody"), FontSize = 16, FontAttributes = FontAttributes.Bold };
        var desc = new Label { Text = it.Description, TextColor = Res("TextBody"), FontSize = 14,
            IsVisible = !string.IsNullOrWhiteSpace(it.Description) };
        var geo = new Label { FontSize = 12, TextColor = Res("TextFaint"),
            Text = $"широта {it.Lat:F5} · долгота {it.Lon:F5}" };
        var approveBtn = new Button { Text = "Одобрить", BackgroundColor = Res("SurfaceRaised"),
            TextColor = Res("Accent"), CornerRadius = 12, HeightRequest = 40 };
        var rejectBtn = new Button { Text = "Отклонить", BackgroundColor = Res("SurfaceRaised"),
            TextColor = Res("Danger"), CornerRadius = 12, HeightRequest = 40 };
        var actions = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        actions.Add(approveBtn, 0, 0);
        actions.Add(rejectBtn, 1, 0);
        // верх карточки: мета слева, тег справа
        var metaRow = new Grid { ColumnDefinitions =
            { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        metaRow.Add(meta, 0, 0);
        metaRow.Add(tag, 1, 0);
        var viewBtn = new Button { Text = "🗺 Посмотреть на карте", BackgroundColor = Res("SurfaceRaised"),
            TextColor = Res("TextBody"), CornerRadius = 12, HeightRequest = 40 };
        viewBtn.Clicked += async (_, _) => await Controls.Nav.OpenMapPointView(Navigation, _api, it, canView: true);
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Add(metaRow);
        stack.Add(kind);
        stack.Add(title);
        stack.Add(desc);
        stack.Add(geo);
        stack.Add(viewBtn);
        stack.Add(actions);
        var card = new Border { Content = stack, Margin = new Thickness(0, 4) };
        // The shared "Card" style is applied only if that resource exists and is a Style.
        // Otherwise the Border keeps its defaults.
        if (Application.Current?.Resources.TryGetValue("Card", out var s) == true && s is Style st) card.Style = st;

        approveBtn.Clicked += async (_, _) =>
        {
            // The replacement warning is added only when ReplacesId has a value. Choosing "Отмена"
            // returns before any API call.
            if (!await DisplayAlert("Одобрить",
                    $"Опубликовать точку «{it.Title}» на общей карте?" + (!it.ReplacesId.HasValue ? "" : " Старая версия будет заменена."),
                    "Опубликовать", "Отмена")) return;
            await ActAsync(card, approveBtn, rejectBtn, () => _api.ApproveMapPointAsync(it.Id), "Точка опубликована на общей карте.");
        };
        rejectBtn.Clicked += async (_, _) =>
        {
            // The prompt returns null on cancel. Length is checked after trimming: "  a " becomes
            // "a", length 1, so the alert shows and nothing is sent. maxLength caps the input at
            // 300 characters.
            var reason = await DisplayPromptAsync("Отклонить", "Причина отказа (автор её увидит):", "Отклонить", "Отмена",
                maxLength: 300);
            if (reason == null) return;
            reason = reason.Trim();
            if (reason.Length < 2) { await DisplayAlert("Отклонить", "Причина: от 2 символов.", "Ок"); return; }
            await ActAsync(card, approveBtn, rejectBtn, () => _api.RejectMapPointAsync(it.Id, reason), "Заявка отклонена, автор увидит причину.");
        };
        return card;
    }

    /// <summary>
    /// Both buttons are disabled first so a second tap cannot start another call while this one
    /// runs. A false result shows an alert, re-enables the buttons and keeps the card. On success
    /// the card is removed, the empty status appears if no cards remain, and then doneText is
    /// shown. Any exception silently re-enables the buttons.
    /// </summary>
    private async Task ActAsync(View card, Button b1, Button b2, Func<Task<bool>> action, string doneText)
    {
        try
        {
            b1.IsEnabled = false; b2.IsEnabled = false;
            var ok = await action();
            if (!ok) { await DisplayAlert("Не получилось", "Действие не выполнено (сеть, доступ или заявку уже разобрали).", "Ок"); b1.IsEnabled = true; b2.IsEnabled = true; return; }
            ItemsHost.Remove(card);
            if (ItemsHost.Count == 0) { StatusLabel.IsVisible = true; StatusLabel.Text = "Заявок нет. Чистота!"; }
            await DisplayAlert("Готово", doneText, "Ок");
        }
        catch { b1.IsEnabled = true; b2.IsEnabled = true; }
    }

    /// <summary>
    /// Navigation errors are logged with only the exception type name, and the page stays open.
    /// </summary>
    private async void OnBackClicked(object sender, EventArgs e)
    {
        try { await Controls.Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }
}
