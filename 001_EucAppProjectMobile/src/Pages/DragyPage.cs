/*
 * Shows the state of the Dragy session and lets the user search for a device, pick one, reconnect
 * or forget it. The page holds the session while it is on screen and releases it when it leaves. A
 * 500 ms dispatcher timer builds a signature string from the session state and redraws the whole
 * body when that string changes. Otherwise the timer only refreshes the "now" row in place. During
 * a search the `_searching` flag hides the buttons and keeps the timer off that row. After the
 * search, a dialog or action sheet leads to `UseAsync` or to reconnecting the known device.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Экран Dragy: поиск и выбор устройства, переподключение, забывание
/// и текущее состояние приёма скорости.
/// </summary>
public sealed class DragyPage : ContentPage
{
    private readonly DragySession _dragy;
    private readonly WheelSession _wheel;
    private readonly IDragSensors _sensors;
    private readonly DragStore _store;
    private readonly DragThresholds _th;
    private readonly VerticalStackLayout _body;

    private IDispatcherTimer? _timer;
    /// <summary>
    /// Makes sure `Hold` and `Release` are called as a pair, once per visible period, even if the
    /// appear and disappear events repeat.
    /// </summary>
    private bool _held;
    /// <summary>
    /// While true, `Rebuild` draws no action buttons and the "now" row shows the searching text,
    /// which the timer leaves alone.
    /// </summary>
    private bool _searching;
    /// <summary>
    /// Lets async continuations skip redrawing and skip dialogs once the page is off screen.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// The signature the body was last drawn from; the timer compares it with a fresh one.
    /// </summary>
    private string _sig = "";
    /// <summary>
    /// Holds the row the timer updates without a full rebuild; it stays null when the platform is
    /// unsupported.
    /// </summary>
    private Grid? _nowRow;

    public DragyPage(DragySession dragy, WheelSession wheel, IDragSensors sensors,
                     DragStore store, DragThresholds th)
    {
        _body = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 6, 16, 24) };

        _dragy = dragy;
        _wheel = wheel;
        _sensors = sensors;
        _store = store;
        // A null threshold set falls back to the defaults.
        _th = th ?? DragThresholds.Default;

        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        var header = Ui.BackHeader(this, "Dragy",
            PresetHint.Button(this, "Dragy", DragViews.HintDragy));
        grid.Add(header, 0, 0);
        grid.Add(new ScrollView { Content = _body }, 0, 1);

        Content = grid;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _visible = true;

        if (!_held)
        {
            _held = true;
            _dragy.Hold();
        }

        Rebuild();

        // Stops any timer left from an earlier appearance before a new one replaces it.
        try { _timer?.Stop(); } catch { }
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(500);
        _timer.Tick += (_, _) =>
        {
            try
            {
                // A changed signature means the buttons or hints may differ, so the body is fully
                // redrawn. Returning skips the row update because the rebuild already drew the
                // current line.
                if (Sig() != _sig)
                {
                    Rebuild();
                    return;
                }

                // На поиске строку не трогаем.
                if (_nowRow != null && !_searching)
                {
                    var (text, met) = Line();
                    DragUi.SetCheck(_nowRow, met, text);
                }
            }
            catch (Exception ex) { AppLog.Warn("DRAGY", "экран: тик: " + ex.GetType().Name); }
        };
        _timer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _visible = false;

        try { _timer?.Stop(); } catch { }
        _timer = null;

        // Releases only if this page took the hold.
        if (_held) { _held = false; _dragy.Release(); }
    }

    private DragyView ViewNow() => _dragy.View(_sensors.NowSec());
    private (string, bool?) Line() => DragViews.DragyLine(ViewNow(), _th.MinDragyHz);
    /// <summary>
    /// Joins the stage, known, connected, connecting, searching and server flags with "|". A change
    /// in any one of them triggers a rebuild, and a null `ServerDragy` adds nothing after the last
    /// separator.
    /// </summary>
    private string Sig() => DragViews.DragyStage(ViewNow()) + "|" + _dragy.Known + "|"
        + _dragy.Connected + "|" + _dragy.Connecting + "|" + _searching + "|" + _store.ServerDragy;

    private void Rebuild()
    {
        // Stores the signature before drawing, so the next tick does not rebuild again for the
        // same state.
        _sig = Sig();
        _body.Clear();
        _nowRow = null;

        if (!_dragy.Supported)
        {
            _body.Add(DragUi.Text(L.T("drag.dragy.only_android"), 15, Ui.Soft));
            return;
        }

        var (text, met) = Line();
        // While searching, the row has no pass or fail mark and shows the searching text instead
        // of the live line.
        var now = DragUi.Check(_searching ? null : met, L.T("drag.dragy.now"),
            _searching ? L.T("drag.dragy.searching") : text);
        _nowRow = now;

        _body.Add(DragUi.Rows(
            DragUi.Check(_dragy.Known ? true : null, "Dragy", _dragy.Known ? _dragy.Label : L.T("drag.dragy.none")),
            now));

        // False and null get different warnings; true shows no warning.
        if (_store.ServerDragy == false)
            _body.Add(DragUi.Text(L.T("drag.dragy.server_no"), 13, DragUi.AmberText));
        else if (_store.ServerDragy is null)
            _body.Add(DragUi.Text(L.T("drag.dragy.no_settings"), 13, DragUi.AmberText));

        _body.Add(DragUi.Text(L.F("drag.dragy.time_rule", DragNum.Num(_th.MinDragyHz, 0)), 13, Ui.Muted));

        // During a search only the status is drawn, so no second search, reconnect or forget can
        // start.
        if (_searching) return;

        _body.Add(DragUi.Big(_dragy.Known ? L.T("drag.dragy.find_other") : L.T("drag.dragy.find"),
                              !_dragy.Known, SearchAsync));

        if (_dragy.Known)
        {
            // Reconnect is offered only when the device is neither connected nor connecting. After
            // the await, the page redraws only if still visible.
            if (!_dragy.Connected && !_dragy.Connecting)
                _body.Add(DragUi.Big(L.T("drag.dragy.reconnect"), true, async () =>
                {
                    await _dragy.ConnectAsync();
                    if (_visible) Rebuild();
                }));
            _body.Add(DragUi.Big(L.T("drag.dragy.forget"), false, ForgetAsync));
        }
    }

    private async Task SearchAsync()
    {
        if (_searching) return;

        // Пока колесо подключено, сначала спрашиваем
        if (_wheel.IsConnected &&
            !await PageDialogs.Host(this).DisplayAlertAsync(L.T("drag.dragy.find"),
                L.T("drag.dragy.search_text"), L.T("drag.dragy.search_go"), L.T("common.cancel")))
            return;

        _searching = true;
        Rebuild(); // строку "Сейчас" забирает поиск, чтобы таймер её не перетирал

        DragySearch res;
        // The finally block clears `_searching` even if the search throws; the exception then
        // leaves this method.
        try { res = await _dragy.SearchAsync(CancellationToken.None); }
        finally { _searching = false; }

        // Ушли с экрана - дорисовывать некуда, лишь переподключаем известную Dragy.
        if (!_visible)
        {
            // With the page gone, no dialogs are shown; the known device is reconnected in the
            // background without awaiting.
            if (_dragy.Known) _ = _dragy.ConnectAsync();
            return;
        }

        Rebuild();
        var host = PageDialogs.Host(this);

        if (res.Found.Count == 0)
        {
            // Maps the reason code to a message; any other code goes to the generic text.
            var why = res.Why switch
            {
                "bluetooth_off" => L.T("drag.dragy.why_bt_off"),
                "no_permission" => L.T("drag.dragy.why_no_perm"),
                "scan_failed" => L.T("drag.dragy.why_scan"),
                _ => L.T("drag.dragy.why_other"),
            };
            await host.DisplayAlertAsync(L.T("drag.dragy.not_found"), why, L.T("common.got_it"));
            if (_dragy.Known) _ = _dragy.ConnectAsync();
            return;
        }

        var names = res.Found.Select(f => L.F("drag.dragy.pick_item",
            string.IsNullOrWhiteSpace(f.Name) ? L.T("drag.dragy.unnamed") : f.Name, f.Rssi)).ToArray();
        var pick = await host.DisplayActionSheetAsync(res.Found.Count == 1
            ? L.T("drag.dragy.pick_one") : L.T("drag.dragy.pick_many"), L.T("common.cancel"), null, names);

        // A cancel or a dismissal gives a value not in `names`, so `i` is -1. For example, picking
        // the second of two entries gives `i = 1` and `Found[1]`.
        var i = pick == null ? -1 : Array.IndexOf(names, pick);
        if (i < 0)
        {
            if (_dragy.Known) _ = _dragy.ConnectAsync();
            if (_visible) Rebuild();
            return;
        }

        Rebuild();
        var ok = await _dragy.UseAsync(res.Found[i]);

        if (!_visible) return;
        Rebuild();
        // On failure, shows an alert and then restarts the connection to the known device if it is
        // idle.
        if (!ok)
        {
            await host.DisplayAlertAsync("Dragy", L.T("drag.dragy.connect_failed"), L.T("common.got_it"));
            if (_dragy.Known && !_dragy.Connected && !_dragy.Connecting) _ = _dragy.ConnectAsync();
            if (_visible) Rebuild();
        }
    }

    private async Task ForgetAsync()
    {
        if (!await PageDialogs.Host(this).DisplayAlertAsync(L.T("drag.dragy.forget_title"),
                L.T("drag.dragy.forget_text"), L.T("drag.dragy.forget_btn"), L.T("common.cancel"))) return;

        // Redraws right away so the body shows the session state after forgetting.
        _dragy.Forget();
        Rebuild();
    }
}
