using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using ui = EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Что присылать супервизору пуш. Три вида: техподдержка, заявки на модерацию и скрытое фильтром.
/// Хранится на сервере.
/// </summary>
public sealed class AdminPushPrefsPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Switch _support = new()
        { OnColor = ui.Accent, VerticalOptions = LayoutOptions.Center, IsEnabled = false };
    private readonly Switch _requests = new()
        { OnColor = ui.Accent, VerticalOptions = LayoutOptions.Center, IsEnabled = false };
    private readonly Switch _hidden = new()
        { OnColor = ui.Accent, VerticalOptions = LayoutOptions.Center, IsEnabled = false };
    private readonly Label _state = new() { TextColor = ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
        Margin = new Thickness(4, 0) };

    /// <summary>
    /// Переключатели выставляются из <see cref="Show"/>; пока это идёт, Toggled ничего не сохраняет.
    /// </summary>
    private bool _loading;
    /// <summary>Защита от двойного тапа, пока прежнее сохранение ещё не ушло.</summary>
    private bool _saving;
    /// <summary>
    /// Последнее подтверждённое сервером состояние. К нему откатываются переключатели после
    /// сбоя сохранения, и по его <see cref="SupervisorPushPrefs.CanChange"/> они снова разблокируются.
    /// </summary>
    private SupervisorPushPrefs? _saved;

    public AdminPushPrefsPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = ui.PageBrush();

        var rows = ui.Rows(
            new ui.Row("bell", ui.Amber, "Техподдержка", "новое сообщение в чате поддержки", null, _support),
            new ui.Row("pin", ui.Amber, "Заявки на модерацию", "точка или маршрут на общую карту", null, _requests),
            new ui.Row("search", ui.Amber, "Скрытое фильтром", "сообщение скрыто или ждёт ручной проверки", null, _hidden));

        // Содержимое прокручивается; подпись состояния стоит сразу под строками.
        var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };
        content.Add(rows);
        content.Add(_state);
        content.Add(new Label { Text = "Пуши приходят на все телефоны, где вы вошли. "
            + "О своих заявках и о сообщениях супервизоров в техподдержке пуша нет.",
            TextColor = ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(4, 0) });

        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        grid.Add(ui.BackHeader(this, "Уведомления супервизора"), 0, 0);
        grid.Add(new ScrollView { Content = content }, 0, 1);
        Content = grid;

        // Сохраняется сразу, кнопки нет.
        _support.Toggled += (_, _) => SaveAsync();
        _requests.Toggled += (_, _) => SaveAsync();
        _hidden.Toggled += (_, _) => SaveAsync();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _state.Text = "Загружаю…";
        // This runs every time the page appears, so the switches are refreshed from the server
        // after each return to the page.
        var prefs = await _api.GetPushPrefsAsync();
        if (prefs is null)
        {
            _state.Text = "Не удалось загрузить — нет связи с сервером или нет прав супервизора.";
            return;
        }
        Show(prefs);
        // This is set after Show, so the confirmed state always matches what the switches display.
        _saved = prefs;
        // The switches start disabled and are unlocked only here, after a successful load, and
        // only when the server allows changes.
        _support.IsEnabled = _requests.IsEnabled = _hidden.IsEnabled = prefs.CanChange;
        _state.Text = prefs.CanChange ? ""
            : "Все три вида включены. Выключить их можно будет после обновления базы на сервере (миграция 127).";
    }

    private void Show(SupervisorPushPrefs p)
    {
        _loading = true;
        // Each assignment raises Toggled; the _loading flag set above makes SaveAsync ignore these
        // events, including during a rollback.
        _support.IsToggled = p.Support;
        _requests.IsToggled = p.Requests;
        _hidden.IsToggled = p.Hidden;
        _loading = false;
    }

    private async Task SaveAsync()
    {
        // Запись из Show выше тоже шлёт Toggled — без этой проверки открытие страницы само бы
        // отправило значения на сервер.
        if (_loading || _saving) return;
        // A tap during a save is dropped, not queued; the switch keeps its new position until the
        // next save or rollback.
        _saving = true;
        // All three switches are locked while the request is in flight, so the values in the
        // payload cannot change under it.
        _support.IsEnabled = _requests.IsEnabled = _hidden.IsEnabled = false;
        try
        {
            // The last argument is CanChange. A save can only start from an enabled switch, and
            // the switches are enabled only when the confirmed state allows changes, so true
            // matches the state being saved.
            var value = new SupervisorPushPrefs(_support.IsToggled, _requests.IsToggled, _hidden.IsToggled, true);
            var error = await _api.SavePushPrefsAsync(value);
            if (error is null)
            {
                _saved = value; // подтверждено: теперь это и есть подтверждённое состояние
                _state.Text = "Сохранено.";
            }
            else
            {
                // попытка не прошла — вернуть переключатели туда, где последний раз подтвердил сервер
                if (_saved is not null) Show(_saved);
                _state.Text = "Не сохранено: " + error;
            }
        }
        finally
        {
            _saving = false;
            // If nothing was ever loaded, the switches stay disabled, because there is no
            // confirmed state to roll back to.
            _support.IsEnabled = _requests.IsEnabled = _hidden.IsEnabled
                = _saved?.CanChange ?? false;
        }
    }
}
