/*
 * Supervisor screen for moderating submitted map tracks. Each time it appears, it checks the
 * user's role through the API client and leaves the page if the check fails; otherwise it rebuilds
 * one card per pending submission in ItemsHost. Approve and reject on each card share a local
 * helper that locks both buttons, calls the API and, on success, removes only that card.
 * StatusLabel and ItemsHost are the state shared between the reload and those card actions.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class AdminMapTracksPage : ContentPage
{
    readonly ApiClient _api;

    public AdminMapTracksPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        Crumbs.SetPath(
            ("Главная", () => Controls.Nav.GoHome(Navigation)),
            ("Настройки", () => Controls.Nav.GoToSection(Navigation)),
            ("Модерация треков", null));
    }

    /// <summary>
    /// Because this is async void, the empty catch keeps any failure in the role check, navigation
    /// or reload from reaching the UI thread; the page then stays as it was, possibly still showing
    /// the loading text.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // A false role check shows an alert and pops the page before any list request is made.
            if (!await _api.EnsureRoleAsync())
            {
                await DisplayAlert("Модерация треков", "Доступно только супервизору.", "Ок");
                await Navigation.PopAsync();
                return;
            }
            // This runs on every appearance, so returning from the map preview reloads the list
            // from the server.
            await ReloadAsync();
        }
        catch { }
    }

    /// <summary>
    /// Falls back to Ui.Muted when there is no current application, the key is missing or the
    /// resource is not a Color.
    /// </summary>
    static Microsoft.Maui.Graphics.Color Res(string key)
        => Application.Current?.Resources.TryGetValue(key, out var col) == true
           && col is Microsoft.Maui.Graphics.Color c ? c : Ui.Muted;

    async Task ReloadAsync()
    {
        StatusLabel.IsVisible = true;
        StatusLabel.Text = "Загрузка…";
        // Clearing before the request means old cards never remain beside an error or empty
        // message.
        ItemsHost.Clear();

        var items = await _api.GetMapTrackModerationAsync();
        // A null list means the request failed, which is reported separately from an empty queue;
        // the status label stays visible in both cases.
        if (items == null) { StatusLabel.Text = "Не удалось получить список (сеть или доступ)."; return; }
        if (items.Count == 0) { StatusLabel.Text = "Заявок нет. Чистота!"; return; }

        StatusLabel.IsVisible = false;
        foreach (var it in items) ItemsHost.Add(MakeCard(it));
    }

    View MakeCard(MapTrackDto it)
    {
        var meta = new Label
        {
            FontSize = 12,
            TextColor = Res("TextMuted"),
            Text = $"{it.AuthorNick} · {it.CreatedAt.ToLocalTime():dd.MM HH:mm}",
        };
        var badge = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End,
            Text = it.ReplacesId == null ? "🆕 новая" : "✎ правка",
            TextColor = it.ReplacesId == null ? Res("Accent") : Res("GoldBright"),
        };

        // The card is created first so the ActAsync closure can remove it from ItemsHost later.
        var card = new Border();
        var approveBtn = new Button { Text = "Одобрить", BackgroundColor = Res("SurfaceRaised"), TextColor = Res("Accent"), CornerRadius = 12, HeightRequest = 40 };
        var rejectBtn = new Button { Text = "Отклонить", BackgroundColor = Res("SurfaceRaised"), TextColor = Res("Danger"), CornerRadius = 12, HeightRequest = 40 };

        var actions = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Star) },
            ColumnSpacing = 8,
        };
        actions.Add(approveBtn, 0, 0);
        actions.Add(rejectBtn, 1, 0);

        // Both buttons are disabled during the call so a second tap cannot send another request. A
        // false result or an exception re-enables them, and success removes the card without a
        // full reload.
        async Task ActAsync(Func<Task<bool>> action, string doneText)
        {
            try
            {
                approveBtn.IsEnabled = rejectBtn.IsEnabled = false;
                var ok = await action();
                if (!ok)
                {
                    await DisplayAlert("Не получилось", "Действие не выполнено (сеть, доступ или заявку уже разобрали).", "Ок");
                    approveBtn.IsEnabled = rejectBtn.IsEnabled = true;
                    return;
                }
                ItemsHost.Remove(card);
                // Removing the last card shows the same empty message that ReloadAsync uses.
                if (ItemsHost.Count == 0) { StatusLabel.IsVisible = true; StatusLabel.Text = "Заявок нет. Чистота!"; }
                await DisplayAlert("Готово", doneText, "Ок");
            }
            catch { approveBtn.IsEnabled = rejectBtn.IsEnabled = true; }
        }

        // Посмотреть, что человек предложил, до того как решишь.
        var previewBtn = new Button
        {
            Text = "🗺 Посмотреть на карте",
            BackgroundColor = Res("SurfaceRaised"),
            TextColor = Res("TextBody"),
            CornerRadius = 12,
            HeightRequest = 40,
        };
        // The subtitle combines the author and the distance with one decimal, for example "nick ·
        // 12.3 км".
        previewBtn.Clicked += async (_, _) => await EucAppProject.Mobile.Controls.Nav.OpenMapTrackView(
            Navigation, _api, it.Id, it.Title, $"{it.AuthorNick} · {it.DistanceKm:0.0} км", it.Description, true);

        var header = new Grid
        {
            ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
        };
        header.Add(meta, 0, 0);
        header.Add(badge, 1, 0);

        var body = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                header,
                new Label { Text = it.Title, TextColor = Res("TextBody"), FontSize = 16, FontAttributes = FontAttributes.Bold },
                new Label { Text = it.Description, TextColor = Res("TextBody"), FontSize = 14, IsVisible = !string.IsNullOrWhiteSpace(it.Description) },
                new Label
                {
                    FontSize = 12,
                    TextColor = it.MarkerCount > 0 ? Res("TextFaint") : Res("GoldBright"),
                    Text = $"{it.DistanceKm:0.0} км · точек {it.PointCount} · " +
                           (it.MarkerCount > 0 ? $"значков {it.MarkerCount}" : "⚠ без значков навигации"),
                },
                previewBtn,
                actions,
            },
        };

        card.Content = body;
        card.Margin = new Thickness(0, 4);
        // The Card style is applied only if the resource exists and is a Style.
        if (Application.Current?.Resources.TryGetValue("Card", out var cs) == true && cs is Style s) card.Style = s;

        approveBtn.Clicked += async (_, _) =>
        {
            // For an edit, where ReplacesId is set, the confirmation adds that the old version
            // will be replaced.
            var ok = await DisplayAlert("Одобрить", $"Опубликовать «{it.Title}» на общей карте?" +
                (it.ReplacesId == null ? "" : " Старая версия будет заменена."), "Опубликовать", "Отмена");
            if (ok) await ActAsync(() => _api.ApproveMapTrackAsync(it.Id), "Трек опубликован на общей карте.");
        };

        rejectBtn.Clicked += async (_, _) =>
        {
            var reason = await DisplayPromptAsync("Отклонить", "Причина отказа (автор её увидит):",
                "Отклонить", "Отмена", maxLength: 300);
            // A null reason means the prompt was cancelled.
            if (reason == null) return;
            // The check runs after trimming, so " a " is refused; the trimmed text is what gets
            // sent.
            if ((reason = reason.Trim()).Length < 2) { await DisplayAlert("Отклонить", "Причина: от 2 символов.", "Ок"); return; }
            await ActAsync(() => _api.RejectMapTrackAsync(it.Id, reason), "Заявка отклонена, автор увидит причину.");
        };

        return card;
    }

    /// <summary>
    /// Navigation errors are logged under "NAV" with only the exception type name rather than
    /// escaping this async void handler.
    /// </summary>
    async void OnBackClicked(object sender, EventArgs e)
    { try { await Nav.Back(Navigation, this); } catch (Exception ex) { AppLog.Warn("NAV", $"«назад»: {ex.GetType().Name}"); } }
}
