/*
 * Builds a supervisor page that sends a broadcast with a title and text to all users, optionally
 * also to the logbook and the Telegram group, and shows the result and a history list. The
 * constructor only builds the controls. OnAppearing loads the history. The fill button puts
 * ready-made text into the fields. SendAsync checks the input, blocks repeat sends through the
 * _sending flag and the disabled button, calls ApiClient, writes a summary into _state and then
 * reloads the history. The _state label is shared: both sending and filling write to it.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>Супервизор → широковещательное уведомление: всем пользователям и, по
/// тумблерам, в Бортжурнал и в Telegram-группу.</summary>
public sealed class AdminBroadcastPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Entry _title;
    private readonly Editor _body;
    private readonly Switch _journal;
    private readonly Switch _telegram;
    private readonly Button _fill;
    private readonly Button _send;
    private readonly Label _state;
    private readonly VerticalStackLayout _history;
    /// <summary>
    /// Set before the request is awaited and cleared in finally, so a second tap during a send does
    /// nothing.
    /// </summary>
    private bool _sending;

    public AdminBroadcastPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _title = new Entry { Placeholder = "Заголовок", MaxLength = 120, TextColor = Ui.Ink, Background = Ui.BgSunken, PlaceholderColor = Ui.Muted };
        _body = new Editor
        {
            Placeholder = "Текст объявления", MaxLength = 2000, AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 110, TextColor = Ui.Ink, Background = Ui.BgSunken, PlaceholderColor = Ui.Muted,
        };
        // The logbook target starts on and Telegram starts off, so a plain send never posts to
        // Telegram unless the switch is turned on.
        _journal = new Switch { IsToggled = true, OnColor = Ui.Accent, VerticalOptions = LayoutOptions.Center };
        _telegram = new Switch { IsToggled = false, OnColor = Ui.Accent, VerticalOptions = LayoutOptions.Center };
        _fill = new Button
        {
            Text = "Заполнить анонс версии 2.1.4", CornerRadius = 10, Background = Ui.Surface, TextColor = Ui.Ink,
        };
        _fill.Clicked += (_, _) => FillVersionAnnounce();
        _send = new Button { Text = "Отправить всем", CornerRadius = 10, Background = Ui.Accent, TextColor = Ui.AccentText };
        _send.Clicked += async (_, _) => await SendAsync();
        _state = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0) };
        _history = new VerticalStackLayout { Spacing = 10 };

        var targets = Ui.Rows(
            new Ui.Row("flag", Ui.Amber, "В Бортжурнал", "новость в ленте «что было ночью»", null, _journal),
            new Ui.Row("bell", Ui.Amber, "В Telegram-группу", "анонс в группу сообщества", null, _telegram));

        var body = new VerticalStackLayout
        {
            Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
            Children =
            {
                _title, _body,
                _fill,
                targets,
                _send,
                _state,
                new Label
                {
                    Text = "Получают все активные пользователи: шторка и голос на телефоне, объявление в приложении; " +
                           "по тумблерам — новость в бортжурнал и пост в Telegram.",
                    TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0),
                },
                new Label { Text = "История рассылок", TextColor = Ui.Soft, FontSize = 15, FontAttributes = FontAttributes.Bold, Margin = new Thickness(4, 10, 4, 0) },
                _history,
            },
        };

        var scroll = new ScrollView { Content = body };
        // The scroll view goes in the Star row 1 and fills the space under the Auto-height header
        // in row 0.
        Grid.SetRow(scroll, 1);

        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { Ui.BackHeader(this, "Широковещательное уведомление"), scroll },
        };
    }

    /// <summary>
    /// The history reloads every time the page appears, so coming back to it shows a fresh list.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadHistoryAsync();
    }

    /// <summary>Заголовок и текст по умолчанию — анонс 2.1.4. Поля остаются редактируемыми.</summary>
    private void FillVersionAnnounce()
    {
        // Overwrites anything already typed in both fields and clears the last send result, so an
        // old status does not seem to belong to the new text.
        _title.Text = "Вышло обновление 2.1.4";
        _body.Text = "Что нового: раздел «Батарея» в телеметрии — ячейки Smart BMS с цветовой подсветкой разброса и температура по датчикам, открывается нажатием на шкалу батарейки на Главной; графики параметров колеса с историей до 30 дней — до 4 параметров на одном графике; рейтинг «Поездки» по показаниям колеса — в приложении и на wheelrank.example; до 5 фото в профиле; значок силы Bluetooth-сигнала на Главной. Обновите приложение — всё это уже внутри.";
        _state.Text = "";
    }

    private async Task SendAsync()
    {
        if (_sending) return;
        var title = (_title.Text ?? "").Trim();
        var body = (_body.Text ?? "").Trim();
        // Both fields must have at least 2 characters after trimming: " A " trims to "A", which
        // has length 1, so the message is shown and nothing is sent.
        if (title.Length < 2 || body.Length < 2) { _state.Text = "Нужны заголовок и текст."; return; }

        _sending = true;
        _send.IsEnabled = false;
        try
        {
            // The switch states are read at the moment of sending, and the project version goes
            // into the request.
            var result = await _api.SendBroadcastAsync(new AdminBroadcastRequest(title, body, _journal.IsToggled, _telegram.IsToggled, EucAppProject.Shared.AppInfo.ProjectVersion));
            // A null result covers both no connection and missing supervisor rights, so the
            // message cannot say which one happened.
            if (result is null) _state.Text = "Не удалось: нет связи с сервером или нет прав супервизора.";
            else
            {
                // Если в Telegram не ушло — с причиной, когда сервер её указал.
                var tg = result.TelegramSent ? "отправлен"
                       : "не отправлен" + (string.IsNullOrEmpty(result.TelegramNote) ? "" : $" ({result.TelegramNote})");
                // Example: PushSent 12, JournalSaved true, TelegramSent false and TelegramNote "x"
                // give "Пуш доставлен на 12 устройств. Бортжурнал: записан. Telegram: не отправлен
                // (x)."
                _state.Text = $"Пуш доставлен на {result.PushSent} устройств. " +
                              $"Бортжурнал: {(result.JournalSaved ? "записан" : "нет")}. Telegram: {tg}.";
                // The fields are cleared only on a non-null result, so after a failure the text
                // stays for a retry.
                _title.Text = ""; _body.Text = "";
            }
            // The history reloads after both outcomes; if the send call throws, finally still
            // resets the flag and the button.
            await LoadHistoryAsync();
        }
        finally { _sending = false; _send.IsEnabled = true; }
    }

    private async Task LoadHistoryAsync()
    {
        // The list is cleared only after the fetch finishes, so old rows stay visible while the
        // request runs.
        var history = await _api.GetBroadcastHistoryAsync();
        _history.Clear();
        if (history is null)
        {
            _history.Add(new Label { Text = "История недоступна — нет связи с сервером.", TextColor = Ui.Muted, FontSize = 13 });
            return;
        }

        // Адрес Telegram-группы, который сообщил сервер.
        _history.Add(new Label
        {
            Text = string.IsNullOrEmpty(history.TelegramChatId)
                ? "Telegram-группа: адрес не определён."
                : "Telegram-группа: " + history.TelegramChatId,
            TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0),
        });

        // The chat-id label is added before this check, so an empty history still shows the group
        // address line.
        if (history.Items.Count == 0)
        {
            _history.Add(new Label { Text = "Рассылок пока не было.", TextColor = Ui.Muted, FontSize = 13 });
            return;
        }

        foreach (var item in history.Items)
        {
            // TgPostedAt задан — рассылка ушла в Telegram: пометка «[TG]» в строке заголовка.
            var when = $"{item.CreatedAt.ToLocalTime():dd.MM HH:mm} — {item.Title}";
            if (item.TgPostedAt is not null) when += "  [TG]";

            var row = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = when, TextColor = Ui.Ink, FontSize = 14, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap },
                    new Label { Text = item.Body, TextColor = Ui.Body, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 3 },
                },
            };
            // Each body is cut to 3 lines, so long announcements take a fixed amount of space in
            // the list.
            _history.Add(row);
        }
    }
}
