/*
 * Shows the chat moderation queue to a supervisor and sends each decision back through ApiClient.
 * OnAppearing checks the role, highlights the active filter and loads the list. The filter buttons
 * change the shared _filter, repaint and reload, and _reloadSeq makes sure only the newest
 * response fills ItemsHost. Each message becomes a card whose two buttons both go through
 * ActAsync, which locks them during the call and takes the card out of the list when the call
 * succeeds.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Очередь модерации чата — только для супервизора. Фильтры: нарушения
/// (то, что автомат заглушил сам), сообщения «на разбор» и все сразу.
/// «Вернуть» — админ решил, что сообщение вполне приемлемо.
/// «Удалить» — админ заглушает его сам. Решение уходит на сервер.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Skip)]
public partial class AdminModerationPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Holds "violation", "manual" or "all"; both the button highlighting and the list request read
    /// it.
    /// </summary>
    private string _filter = "violation";
    /// <summary>
    /// Each reload increments this counter and applies its result only if the value has not moved
    /// since the request began.
    /// </summary>
    private int _reloadSeq;

    public AdminModerationPage(ApiClient api, string filter = "violation")
    {
        InitializeComponent();
        _api = api;
        // Неизвестное значение не принимаем — показываем нарушения.
        _filter = filter == "manual" || filter == "all" ? filter : "violation";

        // The last crumb has a null action because it is the current page.
        Crumbs.SetPath(
            ("Главная", () => Nav.GoHome(Navigation)),
            ("Настройки", () => Nav.GoToSection(Navigation)),
            ("Модерация", null));
    }

    /// <summary>
    /// Because this is async void, no caller can observe an exception, so the catch below is the
    /// only place one ends.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // Страница только для супервизора — остальных возвращаем назад.
            if (!await _api.EnsureRoleAsync())
            {
                await DisplayAlert("Администрирование", "Доступно только супервизору.", "Ок");
                // The alert is awaited first, so the user sees why the page closes before it pops.
                await Navigation.PopAsync();
                return;
            }

            // The buttons are painted before loading so the highlight already matches the request
            // in flight.
            PaintFilters();
            await ReloadAsync();
        }
        catch { }   // обрыв сети или переход назад посреди загрузки — норма
    }

    /// <summary>Вкладка «Пользователи»: открываем её вместо этой страницы.</summary>
    private async void OnUsersTabTapped(object sender, TappedEventArgs e)
    {
        try
        {
            var nav = Navigation;   // запоминаем до удаления страницы из стека
            await Nav.OpenAdminUsers(nav, _api);
            // The users page is pushed first and this page is then removed beneath it, so going
            // back from users skips the moderation page.
            nav.RemovePage(this);
        }
        catch { }
    }

    private async void OnFilterClicked(object sender, EventArgs e)
    {
        // Senders are compared by reference, and any button other than FilterManual or FilterAll
        // means "violation".
        _filter = sender == FilterManual
            ? "manual"
            : sender == FilterAll ? "all" : "violation";
        PaintFilters();
        try { await ReloadAsync(); }
        catch { }
    }

    private void PaintFilters()
    {
        void Paint(Button b, bool active)
        {
            b.BackgroundColor = active ? Res("Accent") : Res("SurfaceRaised");
            b.TextColor = active ? Res("BgPrimary") : Res("TextMuted");
        }
        Paint(FilterViolations, _filter == "violation");
        Paint(FilterManual, _filter == "manual");
        Paint(FilterAll, _filter == "all");
    }

    /// <summary>
    /// Falls back to Ui.Muted when there is no application, the key is missing or the resource is
    /// not a Color.
    /// </summary>
    private static Color Res(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c
            ? c : Ui.Muted;

    private async Task ReloadAsync()
    {
        // Example: two quick taps start reloads 1 and 2; when reload 1 returns, _reloadSeq is
        // already 2, so its items are discarded. Clearing happens before the await, so the stale
        // list never stays visible.
        var seq = ++_reloadSeq;
        StatusLabel.IsVisible = true;
        StatusLabel.Text = "Загрузка…";
        ItemsHost.Clear();

        var items = await _api.AdminModListAsync(_filter);
        // Only the latest load fills the list; an older one that returns later is dropped.
        if (seq != _reloadSeq) return;
        // A null result counts as failure, while an empty list is a valid, empty queue.
        if (items == null) { StatusLabel.Text = "Не удалось получить список (сеть или доступ)."; return; }
        if (items.Count == 0)
        {
            // The "all" filter also gets the no-violations text.
            StatusLabel.Text = _filter == "manual"
                ? "Разбирать нечего — модель со всем справилась."
                : "Нарушений нет. Чистота!";
            return;
        }

        StatusLabel.IsVisible = false;
        foreach (var it in items)
            ItemsHost.Add(MakeCard(it));
    }

    private View MakeCard(AdminModMessageDto it)
    {
        var meta = new Label
        {
            Text = $"@{it.AuthorNick} · {it.CreatedAt.ToLocalTime():dd.MM HH:mm}",
            FontSize = 12,
            TextColor = Res("TextMuted"),
        };
        var verdict = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End,
        };
        // Any status other than "manual_review" is shown as a violation, and an empty category
        // string falls back to a generic word.
        if (it.ModStatus == "manual_review")
        {
            verdict.Text = "🔍 на разбор";
            verdict.TextColor = Res("GoldBright");
        }
        else
        {
            verdict.Text = "⛔ " + (it.ModCategories.Length > 0 ? it.ModCategories : "нарушение");
            verdict.TextColor = Res("Danger");
        }
        var body = new Label { Text = it.Text, TextColor = Res("TextBody"), FontSize = 14 };

        // Что модель об этом сказала — решение принимают с этим, а не с текстом наобум.
        var verdictInfo = new List<string>();
        // The parts are joined with " · " and the label is hidden when none are present. Example:
        // Reason "spam" and Confidence 0.873 give "spam · уверенность 0.87".
        if (!string.IsNullOrWhiteSpace(it.Reason)) verdictInfo.Add(it.Reason);
        if (it.Confidence != null) verdictInfo.Add($"уверенность {it.Confidence:0.00}");
        if (!string.IsNullOrWhiteSpace(it.Model)) verdictInfo.Add(it.Model);
        var modInfo = new Label
        {
            Text = "🤖 " + string.Join(" · ", verdictInfo),
            TextColor = Res("TextFaint"),
            FontSize = 12,
            IsVisible = verdictInfo.Count > 0,
        };

        var restoreBtn = new Button
        {
            Text = "Вернуть в чат",
            BackgroundColor = Res("SurfaceRaised"),
            TextColor = Res("Accent"),
            CornerRadius = 12,
            HeightRequest = 40,
        };
        var removeBtn = new Button
        {
            Text = "Удалить",
            BackgroundColor = Res("SurfaceRaised"),
            TextColor = Res("Danger"),
            CornerRadius = 12,
            HeightRequest = 40,
        };
        var actions = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        actions.Add(restoreBtn, 0, 0);
        actions.Add(removeBtn, 1, 0);

        // The author line takes the remaining width and the verdict takes only as much as it
        // needs.
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        head.Add(meta, 0, 0);
        head.Add(verdict, 1, 0);

        var content = new VerticalStackLayout { Spacing = 8 };
        content.Add(head);
        content.Add(body);
        content.Add(modInfo);
        content.Add(actions);

        // Стиль карточки берём из ресурсов по ключу «Card».
        var card = new Border { Content = content, Margin = new Thickness(0, 4) };
        // The style is applied only when the "Card" resource exists and really is a Style.
        if (Application.Current?.Resources.TryGetValue("Card", out var style) == true
            && style is Style cardStyle)
            card.Style = cardStyle;

        // The handlers capture this card and this item's Id; restoring goes straight to the
        // server, while removing asks for confirmation first.
        restoreBtn.Clicked += async (_, _) =>
            await ActAsync(card, restoreBtn, removeBtn,
                () => _api.AdminModRestoreAsync(it.Id), "Сообщение возвращено в чат.");
        removeBtn.Clicked += async (_, _) =>
        {
            var ok = await DisplayAlert("Удалить",
                "Удалить сообщение? Действие сразу видно всем в чате.", "Удалить", "Отмена");
            // Cancelling leaves the card and its buttons untouched.
            if (!ok) return;
            await ActAsync(card, restoreBtn, removeBtn,
                () => _api.AdminModRemoveAsync(it.Id), "Сообщение удалено.");
        };

        return card;
    }

    /// <summary>
    /// Общий разбор исхода под кнопками: при ошибке алерт и кнопки назад,
    /// при успехе карточка уходит из ленты и пустую очередь честно подписываем.
    /// </summary>
    private async Task ActAsync(View card, Button b1, Button b2,
        Func<Task<string?>> action, string doneText)
    {
        try
        {
            // Both buttons are disabled before the call so that a second tap cannot send another
            // decision while the first is pending.
            b1.IsEnabled = false;
            b2.IsEnabled = false;
            var err = await action();
            // A non-null string is an error message from the server call, and null means success.
            if (err != null)
            {
                await DisplayAlert("Не получилось", err, "Ок");
                b1.IsEnabled = true;
                b2.IsEnabled = true;
                return;
            }
            // On success only this card is removed; the rest of the list is not reloaded.
            ItemsHost.Remove(card);
            if (ItemsHost.Count == 0)
            {
                StatusLabel.IsVisible = true;
                StatusLabel.Text = "Список пуст.";
            }
            await DisplayAlert("Готово", doneText, "Ок");
        }
        catch { b1.IsEnabled = true; b2.IsEnabled = true; }
    }
    
    private async void OnBackClicked(object sender, EventArgs e)
    {
        // Passes this page so that Nav.Back knows which page is leaving; a failure is only logged.
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", $"«назад»: {ex.GetType().Name}"); }
    }
}
