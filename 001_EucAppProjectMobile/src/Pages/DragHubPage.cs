/*
 * Builds the drag hub. It has three preparation rows (phone test, calibration, Dragy), one row per
 * standard discipline, and rows for own runs and leaderboards, each pushing its page with the
 * shared services. On each appearance it starts sending queued drag data in the background. Until
 * a config has been received, it also asks the server for this phone model's config and copies its
 * flags into DragStore for the other drag screens to read.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Хаб драга (плитка «Драг» вкладки «Колесо»): подготовка в порядке списка готовности
/// (телефон, калибровка, Dragy), заезд по дисциплине, мои заезды и таблицы.
/// </summary>
public sealed class DragHubPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly WheelSession _wheel;
    private readonly IDragSensors _sensors;
    private readonly DragStore _store;
    private DragConfigDto? _cfg;

    public DragHubPage(ApiClient api, WheelSession wheel, IDragSensors sensors, DragStore store, DragySession dragy)
    {
        _api = api; _wheel = wheel; _sensors = sensors; _store = store;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var col = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 6, 16, 24) };
        // Th is evaluated when a row is tapped, so the calibration and Dragy pages get server
        // thresholds once the config has arrived, and the store's auto-calibration thresholds
        // before that.
        col.Add(Ui.Rows(
            new Ui.Row("phone", Ui.Amber, L.T("dragstep.phone"), null, () => Nav.Push(Navigation, new PhoneTestPage(_api, _wheel, _sensors, _store))),
            new Ui.Row("sliders", Ui.Amber, L.T("dragstep.calib"), null, () => Nav.Push(Navigation, new DragCalibPage(_api, _wheel, _sensors, _store, Th))),
            new Ui.Row("navigate", Ui.Amber, L.T("dragstep.dragy"), null, () => Nav.Push(Navigation, new DragyPage(dragy, _wheel, _sensors, _store, Th)))));
        // Без правил 2.14 дисциплины 0–100 нет — как в таблицах.
        col.Add(Ui.Rows(DragDisciplines.Standard.Where(d => d != DragDisciplines.S100 || _store.ServerRules214 != false)
            .Select(d => (View)new Ui.Row("stopwatch", Ui.Amber, DragDisciplines.Title(d, L.Book), null,
                () => Nav.Push(Navigation, new DragRunPage(_api, _wheel, _sensors, _store, d, _cfg, _api.DragOwner)))).ToArray()));
        col.Add(Ui.Rows(
            new Ui.Row("calendar", Ui.Amber, L.T("drag.my.title"), null, () => Nav.Push(Navigation, new DragMyRunsPage(_api, _store))),
            new Ui.Row("trophy", Ui.Amber, L.T("drag.board.title"), null, () => Nav.Push(Navigation, new DragBoardPage(_api)))));
        var layout = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        layout.Add(Ui.BackHeader(this, L.T("wheel.tab.drag")), 0, 0);
        layout.Add(new ScrollView { Content = col }, 0, 1);
        Content = layout;
    }

    /// <summary>
    /// Server thresholds take precedence; without a config yet, the store's auto-calibration
    /// thresholds are used.
    /// </summary>
    private DragThresholds Th => _cfg?.Thresholds ?? _store.AutoCalibThresholds();

    // Конфиг сервера для этого телефона: пороги — экранам, флаги сервера — в DragStore.
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Заезды и проверки телефона, ждущие связи, уходят при открытии хаба; неудача — остаются в очереди.
        _ = Task.Run(async () => { try { await _api.FlushDragAsync(_store); } catch { } });
        // Returns early once a config is held, so the server is asked on each appearance until a
        // reply with a value arrives; a reply without one leaves _cfg null.
        if (_cfg != null || (await _api.GetDragConfigAsync(_sensors.PhoneModel)).Value is not { } c) return;
        _cfg = c;
        // The discipline list was built in the constructor, so Rules214 set to false here hides
        // 0–100 only on a hub built afterwards; a null value keeps it listed.
        _store.ServerWheelTime = c.WheelTime; _store.ServerRules214 = c.Rules214; _store.ServerDragy = c.Dragy;
        _store.ServerCalibAgeDays = c.Thresholds.MaxCalibAgeDays; _store.ServerPhoneStatus = c.PhoneStatus; _store.ServerOnlyAllowed = c.OnlyAllowed;
    }
}
