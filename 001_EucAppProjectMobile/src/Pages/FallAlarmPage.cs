/*
 * Shows the fall alarm's countdown from FallAlarmState, ticking once per second from construction.
 * The OK button stops the timer, clears the alarm on TrackRecorder and closes the page. At zero
 * the timer stops; if the alarm is still active and test mode is off, the alert is sent through
 * TrackRecorder and its description is shown.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Тревога падения поверх приложения: отсчёт FallAlarmState, «Я в порядке» её снимает,
/// по нулю уходит оповещение и показывается, кому оно ушло.
/// </summary>
public sealed class FallAlarmPage : ContentPage
{
    private readonly TrackRecorder _rec;
    private readonly FallAlertSender _sender;
    private readonly Label _left = new() { FontSize = 28, FontAttributes = FontAttributes.Bold, TextColor = Ui.Danger };
    private readonly Label _result = Ui.Note("");
    private readonly IDispatcherTimer _timer;

    public FallAlarmPage(TrackRecorder rec, FallAlertSender sender)
    {
        _rec = rec; _sender = sender;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var ok = Ui.Button(L.T("fall_alarm.ok"));
        ok.Clicked += async (_, _) =>
        {
            _timer.Stop();
            _rec.ClearFallAlarm();
            await Nav.Back(Navigation, this);
        };
        var layout = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        layout.Add(Ui.TabHeader(L.T("fall_alarm.title")), 0, 0);
        layout.Add(new Ui.Screen(_left, _result, ok), 0, 1);
        Content = layout;
        // Отсчёт идёт, даже если страницу закрыли сверху: оповещение важнее.
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // Called once directly so the remaining seconds appear at once rather than after the first
        // interval.
        Tick();
    }

    private async void Tick()
    {
        var left = FallAlarmState.RemainingSec(DateTime.UtcNow);
        _left.Text = L.F("fall_alarm.left", left);
        if (left > 0) return;
        _timer.Stop();
        // An alarm cleared elsewhere before zero sends nothing.
        if (!FallAlarmState.Active) return;
        // Тестовый режим: сообщения никому не уходят.
        if (FallAlertSettings.TestMode) { _result.Text = L.T("fall_alert.main.test"); return; }
        _result.Text = L.T("fall_alarm.sending");
        // A null result leaves the text empty; any exception is logged by its type name only and
        // shown as a generic error.
        try { _result.Text = (await _rec.SendFallAlertAsync(_sender))?.Describe() ?? ""; }
        catch (Exception ex) { AppLog.Warn("FALL", "оповещение: " + ex.GetType().Name); _result.Text = L.T("common.error"); }
    }
}
