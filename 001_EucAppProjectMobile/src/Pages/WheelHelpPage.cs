/*
 * Runs a timed, spoken routine against the wheel session while logging is forced to full detail,
 * then packs the log recorded since the routine began and uploads it with an optional note.
 * StartAsync raises the log level, begins the script and starts a one-second timer. Each tick asks
 * the script for a cue based on whether the link is up, and turns that cue into log marks and
 * speech. When the script reaches Done or Aborted, Finish ends the run; the Stop button takes the
 * same path through Abort. Refresh rebuilds every label and button state from the script phase,
 * and sending is allowed only while the script reports CanSend.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using AppInfo = EucAppProject.Shared.AppInfo;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Wheel-help capture: the user rides through a spoken routine while the app keeps the full log,
/// marks each step itself, and can send what was captured to the maintainer.
/// </summary>
public sealed class WheelHelpPage : ContentPage
{
    private readonly WheelSession _s;
    private readonly ApiClient? _api;
    private readonly Label _state = new() { FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation };
    private readonly Label _step = new() { FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation };
    private readonly Label _detail = new() { FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation };
    private readonly Button _start, _stop, _send;
    private readonly Label _sendState = new() { FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation, IsVisible = false };
    private System.Timers.Timer? _timer;
    private readonly WheelHelpScript _script = new();
    /// <summary>
    /// Log level in effect before the routine started. It is restored by Finish only when
    /// _levelChanged says this page raised it.
    /// </summary>
    private WheelLogLevel _prevLevel;
    private bool _levelChanged;
    /// <summary>
    /// Start of the current run. The export uses it so the archive covers this routine rather than
    /// older logs.
    /// </summary>
    private DateTime _sessionStartUtc;
    /// <summary>
    /// Blocks a second upload while one is in progress. Refresh also reads it when deciding whether
    /// Send is enabled.
    /// </summary>
    private bool _sending;

    public WheelHelpPage(WheelSession session, ApiClient? api)
    {
        _s = session; _api = api;
        Title = L.T("wheel.help.title");
        Background = Res<Brush>("BrushPageBg");

        var crumbs = new BreadcrumbBar();
        crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
                       (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
                       (L.T("wheel.help.title"), null));

        var back = new Button { Text = "‹ " + L.T("control.ui.back") }; back.Style = Res<Style>("HeaderTextButton");
        back.Clicked += (_, _) => _ = Navigation.PopAsync();
        var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
        head.Add(back);
        var t = new Label { Text = L.T("wheel.help.title") }; t.Style = Res<Style>("HeaderTitle");
        Grid.SetColumn(t, 1); head.Add(t);

        var stack = new VerticalStackLayout { Spacing = 10 };
        var intro = new Label { Text = L.T("wheel.help.intro"), TextColor = C("TextBody"), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        var howBtn = SmallButton(L.T("wheel.alerts.how"), C("Accent"));
        howBtn.Clicked += async (_, _) => await DisplayAlert(L.T("wheel.alerts.how"), L.T("wheel.help.how_text"), L.T("common.got_it"));
        stack.Add(Card(new VerticalStackLayout { Spacing = 8, Children = { intro, howBtn } }));

        _state.TextColor = C("GoldBright"); _step.TextColor = C("TextBody"); _detail.TextColor = C("TextMuted");
        stack.Add(Card(new VerticalStackLayout { Spacing = 6, Children = { _state, _step, _detail } }, teal: true));

        _start = SmallButton(L.T("wheel.help.start"), C("AccentBright")); _start.HeightRequest = 48;
        _start.Clicked += async (_, _) => await StartAsync();
        _stop = SmallButton(L.T("wheel.help.stop"), C("Danger")); _stop.IsEnabled = false;
        _stop.Clicked += (_, _) => Stop();
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(110)) }, ColumnSpacing = 8 };
        row.Add(_start);
        Grid.SetColumn(_stop, 1); row.Add(_stop);
        stack.Add(row);

        _send = SmallButton(L.T("wheel.help.send"), C("GoldBright")); _send.HeightRequest = 48; _send.IsEnabled = false;
        _send.Clicked += async (_, _) => await SendAsync();
        _sendState.TextColor = C("TextMuted");
        stack.Add(Card(new VerticalStackLayout { Spacing = 6, Children = { _send, _sendState } }));

        // Three rows: breadcrumbs, the header, and then the scrolling content, which takes the
        // remaining height.
        var grid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }, RowSpacing = 8, Padding = new Thickness(14, 10, 14, 12) };
        grid.Add(crumbs);
        Grid.SetRow(head, 1); grid.Add(head);
        var scroll = new ScrollView { Content = stack };
        Grid.SetRow(scroll, 2); grid.Add(scroll);
        Content = grid;
        // Sets the first labels and button states before the page is shown; in Idle this includes
        // the routine's total length.
        Refresh();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Keeps the screen on while the page is visible. A failure is ignored so the page still
        // opens where this setting is unavailable.
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        Refresh();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Only the screen setting is undone here; a running routine and its timer are not stopped
        // when the page disappears.
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    private async Task StartAsync()
    {
        // Ignores a repeated Start while a run is already in progress; a finished or aborted run
        // can be started again.
        if (_script.Phase == WheelHelpPhase.Running || _script.Phase == WheelHelpPhase.Connecting) return;
        // With no live connection and no stored wheel there is nothing to connect to, so the user
        // is told instead of starting.
        if (!_s.IsConnected && _s.Store.Count == 0)
        {
            await DisplayAlert(L.T("wheel.help.title"), L.T("wheel.help.never"), L.T("common.got_it"));
            return;
        }
        _sessionStartUtc = DateTime.UtcNow;
        _sendState.IsVisible = false;
        _prevLevel = _s.LogLevel;
        // Raises logging to full and remembers that it did, so Finish can put back the earlier
        // level instead of stopping the log.
        if (_prevLevel != WheelLogLevel.Full) { _levelChanged = true; _s.ApplyLogLevel(WheelLogLevel.Full); }
        _script.Begin(DateTime.UtcNow);
        Say(WheelHelpScript.SayIntro);
        Refresh();
        if (!_s.IsConnected)
        {// it cannot mark what it is not connected to — connect in the background
            // Fire-and-forget: the connection attempt runs in the background and any error is
            // swallowed, while the script waits in its Connecting phase until the link comes up.
            _ = Task.Run(async () => { try { await _s.TryAutoConnectAsync(10); } catch { } });
        }
        // AutoReset makes the timer fire every second. Its Elapsed handler runs on a pool thread,
        // which is why Tick hands Refresh to the main thread.
        _timer = new System.Timers.Timer(1000) { AutoReset = true };
        _timer.Elapsed += (_, _) => Tick();
        _timer.Start();
    }

    private void Tick()
    {
        try
        {
            // A link counts as up only when the session is connected and the link has not been
            // reported lost. The script uses this to decide whether to advance.
            var linkUp = _s.IsConnected && !_s.LinkLost;
            var act = _script.Tick(DateTime.UtcNow, linkUp);
            Apply(act);
            // Once the script ends on its own, Finish releases the timer. The Refresh below is
            // still queued, so the final phase is shown.
            if (_script.Phase == WheelHelpPhase.Done || _script.Phase == WheelHelpPhase.Aborted) Finish();
            MainThread.BeginInvokeOnMainThread(Refresh);
        }
        catch { }
    }

    private void Apply(WheelHelpScript.Cue act)
    {
        // Each session call has its own try block, so a failure in one does not skip the rest. The
        // order is: start the log and write the start marker, then the step marker, then speech,
        // then the end marker.
        if (act.StartLog) { try { _s.StartLogIfNeeded(); } catch { } try { _s.Mark("ПОМОЩЬ С КОЛЕСОМ: начало сценария"); } catch { } }
        if (act.Mark.Length > 0) { try { _s.Mark("шаг: " + act.Mark); } catch { } }
        if (act.Say.Length > 0) Say(act.Say);
        if (act.StopLog) { try { _s.Mark("ПОМОЩЬ С КОЛЕСОМ: конец сценария"); } catch { } }
    }

    private void Stop()
    {
        // Abort returns a cue like a tick does, and applying it lets the end-of-routine marker be
        // written to the log.
        var act = _script.Abort(DateTime.UtcNow);
        Apply(act);
        Finish();
        Refresh();
    }

    private void Finish()
    {
        try { _timer?.Stop(); _timer?.Dispose(); } catch { }
        // Cleared so the next StartAsync builds a fresh timer.
        _timer = null;
        // Put back what the user chose. Stopping the log would drop a level the button itself chose.
        if (_levelChanged)
        {
            _levelChanged = false;
            try { _s.ApplyLogLevel(_prevLevel); } catch { }
        }
        else
        {
            // The level was already full, so there is nothing to restore. Instead the current log
            // is stopped, and logging starts again if the wheel is still connected.
            try { _s.StopLog("помощь с колесом: сценарий окончен"); } catch { }
            try { if (_s.IsConnected) _s.StartLogIfNeeded(); } catch { }
        }
    }

    /// <summary>
    /// Speech is optional: a missing Speak handler or an exception from it is ignored.
    /// </summary>
    private void Say(string text) { try { _s.Speak?.Invoke(text); } catch { } }

    private async Task SendAsync()
    {
        if (_sending || !_script.CanSend) return;
        if (_api == null) { await DisplayAlert(L.T("wheel.help.sending"), L.T("wheel.help.no_server"), L.T("common.ok")); return; }
        // One optional question, then send. Empty is allowed.
        var note = await DisplayPromptAsync(L.T("wheel.help.what"), L.T("wheel.help.what_msg"),
            L.T("wheel.help.send_btn"), L.T("common.cancel"), placeholder: L.T("wheel.help.what_hint"), maxLength: 1000);
        // Null means the user cancelled the prompt. An empty string goes on as a note-less send.
        if (note == null) return;
        _sending = true; _send.IsEnabled = false; _sendState.IsVisible = true;
        _sendState.Text = L.T("wheel.help.packing");
        try
        {
            string? zip = null;
            // Flushes buffered entries before export so the final markers are included in the
            // archive.
            try { _s.Log.Flush(); } catch { }
            try { zip = _s.Log.ExportZip(_sessionStartUtc); } catch { }
            // A null path from the export, or an export that threw, means there is nothing to
            // send.
            if (zip == null) { _sendState.Text = L.T("wheel.help.nothing"); return; }
            var bytes = await File.ReadAllBytesAsync(zip);
            // Validate returns an error text to show, or null when the bytes and note are
            // acceptable.
            var bad = WheelHelpUpload.Validate(bytes, note);
            if (bad != null) { _sendState.Text = bad; return; }
            // Size is shown in whole kilobytes by integer division; for example, 153600 bytes
            // shows as 150.
            _sendState.Text = L.F("wheel.help.uploading", bytes.Length / 1024);
            // The device name comes from the session identity when it is non-empty, otherwise from
            // the first stored wheel, and may end up null.
            var req = new WheelHelpRequest(
                BleName: _s.Identity.DeviceName.Length > 0 ? _s.Identity.DeviceName : _s.Store.All().FirstOrDefault()?.Name,
                Protocol: _s.Adapter?.Id ?? "",
                Model: _s.State.ModelName,
                Note: note.Trim(),
                AppVersion: AppInfo.ProjectVersion + " " + AppInfo.BuildTag,
                Zip: bytes);
            var (ok, msg) = await _api.SendWheelHelpAsync(req);
            _sendState.Text = msg;
            // The server's message is shown either way; only the colour tells success apart from
            // failure.
            _sendState.TextColor = ok ? C("AccentBright") : C("Gold");
            if (ok) { Say("Отправлено. Спасибо."); _s.ConnectLog.Note($"помощь с колесом: архив отправлен, {bytes.Length / 1024} КБ"); }
        }
        catch (Exception ex) { _sendState.Text = L.F("wheel.help.send_failed", ex.Message); _sendState.TextColor = C("Gold"); }
        finally { _sending = false; _send.IsEnabled = _script.CanSend; }
    }

    private void Refresh()
    {
        try
        {
            var now = DateTime.UtcNow;
            // Describe and TotalRemaining take the same timestamp, so the two labels agree.
            _state.Text = _script.Describe(now);
            var step = _script.Current;
            // In Idle the total length is split into minutes and seconds; for example, 150 seconds
            // gives 2 and 30.
            _step.Text = _script.Phase switch
            {
                WheelHelpPhase.Idle => L.F("wheel.help.idle", WheelHelpScript.TotalSeconds / 60, WheelHelpScript.TotalSeconds % 60),
                WheelHelpPhase.Connecting => _s.Activity.Describe(),
                WheelHelpPhase.Running => step?.Say ?? "",
                WheelHelpPhase.Done => L.T("wheel.help.done"),
                WheelHelpPhase.Aborted => L.T("wheel.help.aborted"),
                _ => ""
            };
            // If no adapter is present, the text says whether the wheel is connected with an
            // unknown protocol or not connected at all.
            var proto = _s.Adapter == null ? (_s.IsConnected ? L.T("wheel.help.proto_unknown") : L.T("wheel.help.not_connected")) : _s.Protocol.Describe();
            _detail.Text = proto + (_script.Phase == WheelHelpPhase.Running ? L.F("wheel.help.remaining", _script.TotalRemaining(now)) : "");
            var running = _script.Phase == WheelHelpPhase.Running || _script.Phase == WheelHelpPhase.Connecting;
            _start.IsEnabled = !running;
            // After any run, Start is relabelled as a redo action.
            _start.Text = _script.Phase == WheelHelpPhase.Idle ? L.T("wheel.help.start") : L.T("wheel.help.redo");
            _stop.IsEnabled = running;
            _send.IsEnabled = _script.CanSend && !_sending;
        }
        catch { }
    }

    private static Button SmallButton(string text, Color color) => new()
    {
        Text = text, BackgroundColor = C("SurfaceRaised"), TextColor = color, CornerRadius = 10,
        HeightRequest = 40, FontSize = 13, Padding = 0
    };
    private static Border Card(View content, bool teal = false) => new()
    {
        Background = Res<Brush>(teal ? "BrushCardTeal" : "BrushCard"), Stroke = C(teal ? "BorderTeal" : "BorderSubtle"),
        StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        Padding = new Thickness(12, 10), Content = content
    };
    /// <summary>
    /// Returns null when there is no current application, the key is missing, or the value is not
    /// of type T.
    /// </summary>
    private static T? Res<T>(string key) where T : class
        => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as T : null;
    /// <summary>
    /// Falls back to Ui.Ink when the colour key cannot be resolved.
    /// </summary>
    private static Color C(string key)
        => (Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Color : null) ?? Ui.Ink;
}
