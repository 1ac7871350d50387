/*
 * A MAUI diagnostic page that tries several ways of reading the device position and writes each
 * result into a text log, newest line first. The one-shot and last-known buttons await a single
 * Geolocation call. Method 1 runs a background polling loop whose cancellation source is kept in
 * _pollCts. StopAll cancels that loop and is called before method 1 starts, from the stop button,
 * on back and when the page disappears. Log queues every UI update onto the main thread, so the
 * loop can call it from a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using EucAppProject.Mobile.Controls;

namespace EucAppProject.Mobile.Pages;

public partial class GpsTestPage : ContentPage
{
    /// <summary>
    /// Caps the log buffer: when a 121st line is inserted, the oldest line at the end is dropped.
    /// </summary>
    private const int MaxLines = 120;
    private CancellationTokenSource? _pollCts;
    private readonly List<string> _lines = new();
    /// <summary>
    /// An empty string means nothing is running, and StopAll then writes no stop line.
    /// </summary>
    private string _activeMethod = "";

    public GpsTestPage()
    {
        InitializeComponent();
        Crumbs.SetPath(
            ("Главная", () => Nav.GoHome(Navigation)),
            ("Настройки", () => Nav.GoToSection(Navigation)),
            ("Тестирование GPS", null));
        Log("=== GPS тест-полигон готов ===");
        Log("Нажми способ, смотри что выдаёт. «Стоп» — отписаться.");
    }

    private void Log(string s)
    {
        // The timestamp is taken on the calling thread when Log is called, not when the queued UI
        // update runs.
        var line = $"{DateTime.Now:HH:mm:ss.fff}  {s}";
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _lines.Insert(0, line);
            if (_lines.Count > MaxLines)
                _lines.RemoveAt(_lines.Count - 1);
            // The whole text is rebuilt from the list on every call.
            LogView.Text = string.Join("\n", _lines);
        });
    }

    private void Clear()
    {
        _lines.Clear();
        MainThread.BeginInvokeOnMainThread(() => LogView.Text = "");
    }

    // ── публичные способы через .NET (всегда доступны)

    private async void OnOnceClicked(object? sender, EventArgs e)
    {
        Log("[РАЗОВО] запрашиваю позицию (Best, 10с)…");
        try
        {
            // Best accuracy with a 10-second timeout. A null result is logged as no fix. Any
            // exception is caught and logged because an exception escaping an async void handler
            // would not reach a caller.
            var loc = await Geolocation.GetLocationAsync(
                new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10)));
            if (loc == null)
                Log("[РАЗОВО] null (не определилось)");
            else
                Log($"[РАЗОВО] {loc.Latitude:F6}, {loc.Longitude:F6}  acc={loc.Accuracy:F0}м  " +
                    $"alt={(loc.Altitude?.ToString("F0") ?? "—")}  " +
                    $"src={loc.IsFromMockProvider}");
        }
        catch (Exception ex) { Log("[РАЗОВО] ошибка: " + ex.GetType().Name + ": " + ex.Message); }
    }

    private async void OnLastKnownClicked(object? sender, EventArgs e)
    {
        Log("[LAST-KNOWN] запрашиваю последнюю известную…");
        try
        {
            var loc = await Geolocation.GetLastKnownLocationAsync();
            if (loc == null) Log("[LAST-KNOWN] null");
            else Log($"[LAST-KNOWN] {loc.Latitude:F6}, {loc.Longitude:F6}  acc={loc.Accuracy:F0}м");
        }
        catch (Exception ex) { Log("[LAST-KNOWN] ошибка: " + ex.Message); }
    }

    // ── способ 1: Geolocation.GetLocationAsync в цикле

    private void OnMethod1Clicked(object? sender, EventArgs e)
    {
        // Cancels any running loop before a new token source replaces the old one.
        StopAll();
        _activeMethod = "1-Essentials-цикл";
        Log("► СПОСОБ 1: Geolocation.GetLocationAsync в цикле (раз/сек)");
        _pollCts = new CancellationTokenSource();
        var ct = _pollCts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                var t0 = DateTime.UtcNow;
                try
                {
                    var loc = await Geolocation.GetLocationAsync(
                        new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromMilliseconds(900)), ct);
                    if (loc != null)
                        Log($"  [1] {loc.Latitude:F6}, {loc.Longitude:F6}  acc={loc.Accuracy:F0}м");
                    else Log("  [1] null");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log("  [1] ошибка: " + ex.Message); }

                // Pads each pass to about one second. A request taking 350 ms leaves 650 ms of
                // waiting. One taking 1200 ms gives a negative value, so the next request starts
                // at once.
                var left = 1000 - (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                if (left > 0) { try { await Task.Delay(left, ct); } catch (OperationCanceledException) { break; } }
            }
            Log("  [1] цикл остановлен");
        }, ct);
    }

    // ── способы 2/3/4/5/6: нативный LocationManager (только Android)

    private void OnMethod2Clicked(object? sender, EventArgs e) => StartNative("2-GPS", "gps");
    private void OnMethod3Clicked(object? sender, EventArgs e) => StartNative("3-Network", "network");
    private void OnMethod4Clicked(object? sender, EventArgs e) => StartNative("4-Fused", "fused");
    private void OnMethod5Clicked(object? sender, EventArgs e) => StartNative("5-Passive", "passive");
    private void OnMethod6Clicked(object? sender, EventArgs e) => StartNative("6-ВСЕ", "gps", "network", "passive", "fused");

    private void StartNative(string label, params string[] providers)
    {
        // Only writes a notice. _activeMethod is not set, so a later stop writes no stop line for
        // this button.
        Log("Нативные способы только на Android");
    }

    // ── стоп / очистка / назад

    private void OnStopClicked(object? sender, EventArgs e) => StopAll();

    private void StopAll()
    {
        // Cancel, dispose, then clear the field. Any exception here is swallowed so stopping never
        // throws out of the handlers.
        try { _pollCts?.Cancel(); _pollCts?.Dispose(); _pollCts = null; } catch { }
        if (!string.IsNullOrEmpty(_activeMethod)) Log("■ Стоп (был способ " + _activeMethod + ")");
        _activeMethod = "";
    }

    private void OnClearClicked(object? sender, EventArgs e) => Clear();

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        StopAll();
        // Pops only when a page lies beneath this one.
        if (Navigation.NavigationStack.Count > 1)
            await Navigation.PopAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Leaving the page stops the polling loop.
        StopAll();
    }
}
