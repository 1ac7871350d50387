/*
 * Debug page for a Bluetooth wheel link. The user grants permissions, scans, taps a found device
 * to connect, then runs a chosen test script. Every received frame goes to a sniff log and into a
 * decoder. From connect on, a one-second timer advances the script; while recording, it also
 * appends recent GPS fixes and decoded lines to the log, then refreshes the shown values on the
 * main thread. Stopping the script, disconnecting or finishing detaches the script events, closes
 * the log and releases keep-screen-on. Logs can be exported as a shared ZIP or deleted.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Globalization;

namespace EucAppProject.Mobile.Pages;

/// <summary>Отладка связи с колесом. Жмёшь кнопки → в логе видно, доходит ли команда и что отвечает контроллер.</summary>
public partial class AdminWheelTestPage : ContentPage
{
    readonly IWheelLink _link;
    readonly WheelSniffLog _log;
    readonly ICaptureLocationSource _gps;
    /// <summary>
    /// Script currently in use, or null. Its StepStarted and Finished handlers are attached only
    /// while this field is set.
    /// </summary>
    WheelScript? _script;
    readonly SvDecoder _dec = new();
    /// <summary>
    /// Buttons keyed by device address, so repeated sightings of one device update its text instead
    /// of adding another button.
    /// </summary>
    readonly Dictionary<string, Button> _devices = new();
    /// <summary>
    /// Picker indexes map straight into this list.
    /// </summary>
    readonly List<WheelScript> _scripts = [.. WheelScript.All];
    /// <summary>
    /// Feed lines, newest first, capped at MaxLines.
    /// </summary>
    readonly List<string> _lines = new();
    const int MaxLines = 20;
    /// <summary>
    /// Shared timer that drives the script tick, GPS and decoded log lines and the UI refresh. Null
    /// means it is not running.
    /// </summary>
    System.Timers.Timer? _timer;
    /// <summary>
    /// Ignores further connect taps while a connection attempt is in progress.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Frames since the last successful connect. OnFrame uses it to sample the on-screen feed.
    /// </summary>
    int _framesSeen;

    public AdminWheelTestPage(IWheelLink link, ICaptureLocationSource gps)
    {
        InitializeComponent();
        _link = link;
        _gps = gps;
        // Log files live in a "wheelsniff" folder under app data.
        _log = new WheelSniffLog(Path.Combine(FileSystem.AppDataDirectory, "wheelsniff"));

        Crumbs.SetPath(
            ("Главная", () => Nav.GoHome(Navigation)),
            ("Настройки", () => Nav.GoToSection(Navigation)),
            ("Тест колеса", null));

        ScriptPicker.ItemsSource = _scripts.Select(s => s.Name).ToList();
        ScriptPicker.SelectedIndex = 0;

        _link.Status += OnLinkStatus;
        _link.DeviceFound += OnDeviceFound;
        _link.FrameReceived += OnFrame;

        Say(_link.IsSupported ? "Порядок: разрешения → поиск → тап по колесу → выбрать сценарий → старт."
                              : "На этой платформе Bluetooth недоступен (нужен Android).");
        RefreshState();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Each teardown step is wrapped on its own, so one failure does not skip the rest.
        try { _link.StopScan(); } catch { }
        StopTimer();
        if (_log.IsRecording) { _log.Note("страница закрыта"); _log.Stop(); }
        try { _link.Disconnect(); } catch { }
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    async void OnPermsClicked(object? sender, EventArgs e)
    {
        try
        {
            // Location permission is asked for separately and its failures are swallowed, so the
            // link's own permission check below always runs.
            if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
        catch { }
        var ok = await _link.EnsurePermissionsAsync();
        Say(ok ? "Разрешения на месте." : "Разрешений нет — разреши и нажми ещё раз.");
    }

    void OnScanClicked(object? sender, EventArgs e)
    {
        // The same button toggles scanning.
        if (_link.IsScanning) _link.StopScan();
        else
        {
            // The dictionary and the button list are cleared together. An address left in _devices
            // would otherwise update a button that is no longer shown.
            _devices.Clear();
            try { DevList.Children.Clear(); } catch { }
            if (!_link.IsAdapterOn()) { Say("Bluetooth выключен в телефоне."); return; }
            _link.StartScan();
        }
        RefreshState();
    }

    /// <summary>
    /// Runs on the main thread because it creates and edits buttons.
    /// </summary>
    void OnDeviceFound(object? sender, BleDeviceInfo d) => MainThread.BeginInvokeOnMainThread(() =>
    {
        try
        {
            // The address is the dictionary key, so devices without one are dropped.
            if (string.IsNullOrEmpty(d.Address)) return;
            var text = $"{d.Name}   {d.Address}   {d.Rssi} dBm";
            if (_devices.TryGetValue(d.Address, out var b)) { b.Text = text; return; }
            var btn = new Button
            {
                Text = text,
                BackgroundColor = Ui.SurfaceRaised,
                TextColor = Ui.Body,
                CornerRadius = 8,
                HeightRequest = 40,
                FontSize = 12,
            };
            // Local copy so each button's handler connects to its own device.
            var addr = d.Address;
            btn.Clicked += async (_, _) => await ConnectAsync(addr);
            _devices[d.Address] = btn;
            DevList.Children.Add(btn);
        }
        catch { }
    });

    async Task ConnectAsync(string address)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            _link.StopScan();
            Say("Подключаюсь к " + address + "…");
            // Тестовая страница подключается к ЛЮБОМУ найденному устройству.
            ConnectPlan.ExploreAnyDevice = true;
            bool ok;
            try { ok = await _link.ConnectAsync(address); }
            catch (Exception ex) { ok = false; Line(ex.Message); }
            finally { ConnectPlan.ExploreAnyDevice = false; }
            Say(ok ? "Подключено: " + _link.ConnectedName
                   : "Не вышло. Колесо включено? Не занято другим приложением?");
            if (ok)
            {
                // The decoder and frame counter start fresh for each connection, so stats and feed
                // sampling reflect only this device.
                _dec.Reset();
                _framesSeen = 0;
                StartTimer();
            }
            RefreshState();
        }
        finally { _busy = false; }
    }

    void OnDisconnectClicked(object? sender, EventArgs e)
    {
        StopScriptAndLog("отключение");
        _link.Disconnect();
        Say("Отключено.");
        RefreshState();
    }

    void OnStartClicked(object? sender, EventArgs e)
    {
        // While a script runs, the start button acts as stop.
        if (_script is { Running: true })
        {
            StopScriptAndLog("сценарий остановлен вручную");
            Say("Сценарий остановлен. Лог закрыт.");
            RefreshState();
            return;
        }
        if (!_link.IsConnected) { Say("Сначала подключись к колесу."); return; }

        // SelectedIndex is -1 when nothing is picked; it is clamped to the first script.
        var idx = Math.Max(0, ScriptPicker.SelectedIndex);
        _script = _scripts[idx];
        // Script instances come from the shared list and can be reused. StopScriptAndLog detaches
        // these handlers, which stops them piling up on restart.
        _script.StepStarted += OnStepStarted;
        _script.Finished += OnScriptFinished;

        // A new log part is opened only if none is recording. The note then marks the script start
        // in whichever file is open.
        if (!_log.IsRecording)
        {
            var path = _log.Start(_link.ConnectedName, _link.ConnectedAddress, _link.GattTree, AppInfoText());
            Say($"Пишу часть {_log.Part}: {Path.GetFileName(path)}");
        }
        _log.Note("сценарий: " + _script.Name);
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        // No-op if the timer is already running from connect.
        StartTimer();
        _script.Start();
        RefreshState();
    }

    void OnNextClicked(object? sender, EventArgs e)
    {
        if (_script is { Running: true }) _script.Next();
        else Say("Сценарий не запущен.");
    }

    /// <summary>
    /// Can be raised off the UI thread. Logging and speech run directly, labels via the main
    /// thread, and the zero-based index is shown 1-based.
    /// </summary>
    void OnStepStarted(int index, ScriptStep step)
    {
        _log.Mark($"шаг {index + 1}: {step.Title}");
        VoiceOut.Speak("WHEEL", step.Voice);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StepLabel.Text = $"{index + 1}. {step.Title}";
            HintLabel.Text = step.Hint;
        });
    }

    void OnScriptFinished()
    {
        _log.Note("сценарий закончен");
        VoiceOut.Speak("WHEEL", "Сценарий закончен. Останови колесо.");
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StepLabel.Text = "Сценарий закончен";
            HintLabel.Text = "Выгружай логи архивом и присылай — посмотрим, что получилось.";
            StopScriptAndLog("сценарий закончен");
            RefreshState();
        });
    }

    /// <summary>
    /// Shared teardown for manual stop, disconnect and script finish. _script is cleared even if
    /// unsubscribing or Stop throws.
    /// </summary>
    void StopScriptAndLog(string why)
    {
        try
        {
            if (_script != null)
            {
                _script.StepStarted -= OnStepStarted;
                _script.Finished -= OnScriptFinished;
                _script.Stop();
            }
        }
        catch { }
        _script = null;
        if (_log.IsRecording) { _log.Note(why); _log.Stop(); }
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    void OnFrame(object? sender, BleFrame f)
    {
        // Всё — в файл (полные кадры). Всплывающая лента — только кратко и не каждый кадр.
        _log.Frame(f.CharUuid, f.Data);
        _framesSeen++;
        try { _dec.Push(f.Data); } catch { }
        // The counter is incremented first, so frames 1, 11, 21… reach the feed. The file still
        // gets every frame.
        if (_framesSeen % 10 == 1)
        {
            var hex = WheelSniffLog.Hex(f.Data);
            // Keeps a feed line short: hex longer than 56 characters is cut and ends with an
            // ellipsis.
            if (hex.Length > 56) hex = hex[..56] + "…";
            Line(Short(f.CharUuid) + "  " + hex);
        }
    }

    void StartTimer()
    {
        // Idempotent. Connect and script start can both call it.
        if (_timer != null) return;
        try { _gps.Start(true, 1000); }
        catch { }
        _timer = new System.Timers.Timer(1000) { AutoReset = true };
        _timer.Elapsed += (_, _) =>
        {
            try
            {
                // Advances the script once per elapsed second.
                _script?.Tick();
                if (_log.IsRecording)
                {
                    // Fixes older than 5000 ms are skipped so a stale position is not logged
                    // again.
                    if (_gps.TryGetLatest(out var lat, out var lon, out var spd, out var ageMs) && ageMs <= 5000)
                        _log.Gps(lat, lon, null, spd);
                    if (_dec.State.HasLive) _log.Decoded(_dec.LogLine());
                }
                // Elapsed fires on a pool thread, so label updates go through the main thread.
                MainThread.BeginInvokeOnMainThread(UpdateValues);
            }
            catch { }
        };
        _timer.Start();
    }

    void StopTimer()
    {
        try { _timer?.Stop(); _timer?.Dispose(); } catch { }
        _timer = null;
        // The GPS source starts and stops together with the timer.
        try { _gps.Stop(); } catch { }
    }

    void UpdateValues()
    {
        try
        {
            // Invariant culture keeps "." as the decimal separator on any phone locale.
            var inv = CultureInfo.InvariantCulture;
            var st = _dec.State;
            // Without live data the value labels keep their last text.
            if (st.HasLive)
            {
                ValV.Text = st.VoltageV.ToString("F1", inv) + " В";
                ValKmh.Text = st.SpeedKmh.ToString("F1", inv);
                ValPwm.Text = st.PwmPercent.ToString("F1", inv) + " %";
                ValA.Text = st.BatteryA.ToString("F1", inv) + " А";
                ValPh.Text = st.PhaseA.ToString("F0", inv) + " А";
                ValT.Text = st.TempC.ToString("F1", inv) + " °C";
            }
            // TotalMeters 12345 is shown as "12.345 км".
            OdoLabel.Text = st.HasOdometer
                ? $"пробег всего {st.TotalMeters / 1000.0:F3} км   ·   за сессию {st.TripMeters} м"
                  + (st.HasLive ? $"   ·   мощность {st.PowerW:F0} Вт" + $"   ·   заряд {st.BatteryPercent:F0} %" : "")
                : "пробег: кадр ещё не приходил";
            SetLabel.Text = st.HasSettings || st.HasModes
                ? $"экстрим: {st.ExtremeFlag}   тормоз: {st.BrakePercent}% ({st.BrakeCurrentA:F0} А)   "
                  + $"режим педалей: {st.PedalMode}   писк на ШИМ: {st.PwmBeepPercent}%"
                : "настройки: кадры ещё не приходили";
            ProtoLabel.Text = _dec.Recognized
                ? "протокол опознан (SV / Begode).  " + _dec.Stats()
                : "протокол не опознан: байт получено " + _dec.BytesIn + ", кадров нет. "
                  + "Если колесо молчит — возможно, ему надо что-то отправить.";
            var sc = _script;
            // Appends the seconds remaining in the current step.
            if (sc != null && sc.Running && sc.Current != null)
                StepLabel.Text = $"{sc.Index + 1}. {sc.Current.Title}   —   {sc.Remaining} с";
            RefreshState();
        }
        catch { }
    }

    async void OnExportClicked(object? sender, EventArgs e)
    {
        // Export is refused while recording because the open file is still being written.
        if (_log.IsRecording) { Say("Сначала останови сценарий — файл ещё пишется."); return; }
        try
        {
            var path = _log.ExportZip(null);
            // A null path means there are no log files to pack.
            if (path == null) { Say("Логов пока нет."); return; }
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Логи телеметрии колеса",
                File = new ShareFile(path),
            });
        }
        catch (Exception ex) { Say("Выгрузка не удалась: " + ex.Message); }
    }

    async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // The warning shows how many log files will be removed. Cancel returns without deleting.
        if (!await DisplayAlert(RideLogText.DeleteTitle,
            RideLogText.DeleteAllWarning(_log.Files().Length), RideLogText.DeleteYes, "Отмена")) return;
        var n = _log.DeleteAll();
        Say($"Удалено файлов: {n}.");
        RefreshState();
    }

    void OnBackClicked(object? sender, EventArgs e)
    {
        Navigation.PopAsync();
    }

    void OnLinkStatus(object? sender, string text) => Say(text);

    /// <summary>
    /// Updates the status label and also adds the text to the feed.
    /// </summary>
    void Say(string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { StateLabel.Text = text; } catch { }
        });
        Line(text);
    }

    void Line(string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                _lines.Insert(0, text);
                // Inserting at 0 keeps the newest first. At 21 entries, RemoveRange(20, 1) drops
                // the oldest.
                if (_lines.Count > MaxLines) _lines.RemoveRange(MaxLines, _lines.Count - MaxLines);
                LogView.Text = string.Join("\n", _lines);
            }
            catch { }
        });
    }

    /// <summary>
    /// Syncs button texts, visibility and enabled states with the link and script state. Called
    /// after every action and each timer tick.
    /// </summary>
    void RefreshState()
    {
        try
        {
            ScanButton.Text = _link.IsScanning ? "⏹ Остановить поиск" : "② Искать колесо";
            DisconnectButton.IsVisible = _link.IsConnected;
            var running = _script is { Running: true };
            StartButton.Text = running ? "⏹ Стоп сценария" : "▶ Старт сценария";
            NextButton.IsEnabled = running;
            ScriptPicker.IsEnabled = !running;
            ExportButton.Text = $"Выгрузить логи (ZIP): {_log.Files().Length} шт";
        }
        catch { }
    }

    /// <summary>
    /// For "0000ffe1-0000-1000-…" the first '-' is at 8, giving "ffe1". A UUID with no dash past
    /// index 4 is returned whole.
    /// </summary>
    static string Short(string uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return "?";
        var i = uuid.IndexOf('-');
        return i > 4 ? uuid.Substring(4, i - 4) : uuid;
    }

    /// <summary>
    /// Version text passed into each new log part's header.
    /// </summary>
    static string AppInfoText() => EucAppProject.Shared.AppInfo.ProjectVersion + " " + EucAppProject.Shared.AppInfo.BuildTag;
}
