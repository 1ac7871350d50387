/*
 * Shows an admin list of phone models from drag checks, with a global admission mode and a
 * decision chip on each model. LoadAsync fetches the data into _data, or puts a message into
 * _error, and always calls Render, which rebuilds the whole page from these two fields. Switching
 * the mode or tapping a chip sends the change to the server and then calls LoadAsync again, so the
 * screen always shows the server's state, not a local change. _data is kept from the last
 * successful load.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>Админ-вкладка «Телефоны в драге»: по итогам проверок — какие модели
/// телефонов тянут драг, а какие нет. Решение по модели меняется нажатием на её метку.</summary>
public sealed class AdminDragPhonesPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly VerticalStackLayout _body;
    /// <summary>
    /// Not cleared when a load fails, so once data has loaded, a later error leaves the old list on
    /// screen and _error is not shown.
    /// </summary>
    private AdminDragPhonesDto? _data;
    private string? _error;

    public AdminDragPhonesPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _body = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 6, 16, 24) };
        var scroll = new ScrollView { Content = _body };
        Grid.SetRow(scroll, 1);
        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { Ui.BackHeader(this, "Телефоны в драге"), scroll },
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var result = await _api.AdminDragPhonesAsync();
            // A success clears any earlier error. A failure shows a network message or the
            // server's error text.
            if (result.Ok) { _data = result.Value; _error = null; }
            else _error = result.NoNetwork ? "Сервер не отвечает." : result.Error;
        }
        catch (Exception ex)
        {
            // Загрузка или разбор ответа не вышли — страница показывает сообщение вместо вылета.
            AppLog.Warn("DRAG", "телефоны в драге: " + ex.GetType().Name);
            // Render is still called after this, so the user sees the text instead of an empty
            // page.
            _error = "Список не загрузился.";
        }
        Render();
    }

    private void Render()
    {
        _body.Clear();
        _body.Add(DragUi.Text("Администрирование · по итогам проверок", 13, Ui.Muted));
        // With no data yet, the page shows either "loading" in muted colour or the error in amber.
        if (_data is null) { _body.Add(DragUi.Text(_error ?? "Загружаю…", 14, _error is null ? Ui.Muted : DragUi.AmberText)); return; }

        // Кого пускать в таблицу — всех, кроме закрытых, или только разрешённых.
        var modeRows = new VerticalStackLayout { Spacing = 8 };
        modeRows.Add(DragUi.Text("Кого пускать в таблицу", 13, Ui.Muted));
        // Index 1 is selected when OnlyAllowed is true. Choosing index 1 sends true, which means
        // only allowed models.
        modeRows.Add(DragUi.Segmented(new[] { "Всех, кроме закрытых", "Только разрешённых" },
            _data.OnlyAllowed ? 1 : 0,
            async i =>
            {
                try
                {
                    var result = await _api.AdminSetDragModeAsync(i == 1);
                    if (!result.Ok) await PageDialogs.Host(this).DisplayAlertAsync(
                        "Телефоны в драге", result.Error ?? "Сервер не отвечает.", "Понятно");
                    else AppLog.Info("DRAG", "админка: режим «только разрешённые» = " + (i == 1));
                    // The page reloads after both success and failure, so the segment shows the
                    // mode the server actually holds.
                    await LoadAsync();
                }
                catch (Exception ex) { AppLog.Warn("DRAG", "админка: режим: " + ex.GetType().Name); }
            }, "Кого пускать в таблицу"));
        modeRows.Add(DragUi.Text(
            "Само собой, без вас: телефон без акселерометра драг не откроет, а с GPS реже порога (по умолчанию — 5 раз в секунду) — только тренировки. Нажмите на метку модели, чтобы поменять решение.",
            12, Ui.Soft));
        _body.Add(Ui.Card(modeRows, Ui.Surface, Ui.Edge, 16, new Thickness(14, 12)));

        // The checks count is the sum of Tests over all models: two models with 3 and 5 checks
        // show 8.
        _body.Add(DragUi.Text(
            $"моделей: {_data.Phones.Count} · проверок: {_data.Phones.Sum(p => p.Tests)}",
            13, Ui.Muted));

        foreach (var phone in _data.Phones) _body.Add(Card(phone));
        if (_data.Phones.Count == 0)
            _body.Add(DragUi.Text("Проверок телефонов пока не было.", 14, Ui.Muted));
    }

    private View Card(AdminDragPhoneDto p)
    {
        var rows = new VerticalStackLayout { Spacing = 4 };

        // Шапка: модель слева, решение справа — нажатие по нему переключает на следующее решение.
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        head.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var title = new VerticalStackLayout { Spacing = 2 };
        title.Add(DragUi.Text(p.PhoneModel, 15, Ui.Ink, true));
        title.Add(DragUi.Text($"проверок {p.Tests} · заездов {p.Runs}", 12, Ui.Muted));
        head.Add(title, 0, 0);

        // Only the normalized values "ok" and "ban" get green or red colours. Any other status
        // gets the neutral hairline style.
        var status = DragPhoneStatus.Norm(p.Status);
        var chipBg = status == "ok" ? DragUi.GreenChip
                   : status == "ban" ? DragUi.RedChip : Ui.Hairline;
        var chipFg = status == "ok" ? Ui.OkText
                   : status == "ban" ? DragUi.RedText : Ui.Soft;
        var chip = new Border
        {
            StrokeThickness = 0, StrokeShape = Ui.Round(15), HeightRequest = 30, Padding = new Thickness(12, 0),
            VerticalOptions = LayoutOptions.Start,
            BackgroundColor = chipBg,
            Content = new Label
            {
                Text = DragPhoneStatus.Label(status), FontSize = 12, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center, TextColor = chipFg,
            },
        };
        Ui.Tap(chip, async () =>
        {
            // The next decision is worked out from the status captured when this card was built.
            // The reload afterwards redraws the card with the server's new value.
            var next = DragPhoneStatus.Next(status);
            var result = await _api.AdminSetDragPhoneAsync(p.PhoneModel, next);
            if (!result.Ok) await PageDialogs.Host(this).DisplayAlertAsync(
                "Телефоны в драге", result.Error ?? "Сервер не отвечает.", "Понятно");
            else AppLog.Info("DRAG", "админка: решение по модели телефона: " + next);
            await LoadAsync();
        }, "решение по телефону");
        SemanticProperties.SetDescription(chip,
            $"Решение по модели: {DragPhoneStatus.Label(status)}. Нажмите, чтобы сменить");
        head.Add(chip, 1, 0);
        rows.Add(head);

        // The metrics line appears only for models that have checks. The duplicate share appears
        // only above 0.01: for example, 0.034 is multiplied by 100 and shown with 0 decimals. The
        // barometer and accelerometer are mentioned only when missing.
        if (p.Tests > 0)
            rows.Add(DragUi.Text(
                $"GPS {DragText.Hz(p.GpsHz)}/с · ±{DragText.Num(p.GpsAccM, 1)} м" +
                (p.GpsDupShare > 0.01 ? $" · повторов {DragText.Num(p.GpsDupShare * 100, 0)} %" : "") +
                $" · с колесом ±{DragText.Num(p.WheelSpreadPct, 1)} %" +
                (p.HasBaro ? "" : " · без барометра") + (p.HasAccel ? "" : " · без акселерометра"),
                13, Ui.Soft));

        // Ярлык из вердикта — «драг на нём не откроется», «через тренировку», «заезды идут в таблицу».
        var verdict = p.Verdict < 0 ? "проверок нет — только заезды"
                    : p.Verdict == 2 ? "драг на нём не откроется"
                    : p.Verdict == 1 ? "только тренировки — по числам проверки"
                    : status == "ban" ? "в таблицу не идёт — закрыт вами"
                    : status != "ok" && _data!.OnlyAllowed ? "в таблицу не идёт — пока не разрешён"
                    : "заезды идут в таблицу";
        // The order matters: Verdict below 0, then 2, then 1 wins over the admin decision, and a
        // not-ok status hides the model only in only-allowed mode. Example: Verdict 0, a neutral
        // status and OnlyAllowed give "пока не разрешён". The colour is chosen by comparing
        // against the label text, so changing that text changes the colour.
        var ok = verdict == "заезды идут в таблицу";
        rows.Add(DragUi.Text(verdict, 12, ok ? Ui.AccentText : Ui.AmberText));

        // Banned models also get a red card edge, not just a red chip.
        return Ui.Card(rows, Ui.Surface, status == "ban" ? DragUi.RedEdge : Ui.Edge, 16, new Thickness(14, 10));
    }
}
