/*
 * Runs a phone-side capture of a wheel's Bluetooth LE traffic. The user grants permissions, scans,
 * taps a found device to connect, then records numbered log parts that hold every frame, manual
 * ride marks, GPS fixes and notes about commands sent. The link's status, device-found and frame
 * events are wired up in the constructor, and all UI work is posted to the main thread. The page
 * shares a busy flag that guards connecting, an address-to-button map for scan results, and a
 * capped list of recent screen lines. Leaving the page stops the scan, the GPS timer and the
 * recording, then disconnects.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Телефонная разведка протокола колеса:
///  — порядок «разрешения → скан → ТАП по колесу → запись»;
///  — скан с кнопкой-тогглом;
///  — уход со страницы останавливает скан, запись и соединение.
/// </summary>
public partial class AdminBlePage : ContentPage
{
    private readonly IWheelLink _link;
    private readonly WheelSniffLog _log;
    private readonly ICaptureLocationSource _gps;
    /// <summary>
    /// Exists only while a part is being recorded. It is created by StartGpsTimer and cleared by
    /// StopGpsTimer.
    /// </summary>
    private System.Timers.Timer? _gpsTimer;
    /// <summary>
    /// True only while ConnectAsync runs, so extra taps on device buttons during a connect are
    /// ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the newest line first and is trimmed to MaxLines. It is changed only inside
    /// main-thread callbacks, so no lock is needed.
    /// </summary>
    private readonly List<string> _lines = new();
    private const int MaxLines = 40;
    /// <summary>
    /// Keyed by device address, so repeated advertisements from one device update its button
    /// instead of adding another.
    /// </summary>
    private readonly Dictionary<string, Button> _devices = new();

    public AdminBlePage(IWheelLink link, ICaptureLocationSource gps)
    {
        InitializeComponent();
        _link = link;
        _gps = gps;
        // Log files go into a "wheelsniff" subfolder of the app data directory.
        _log = new WheelSniffLog(Path.Combine(FileSystem.AppDataDirectory, "wheelsniff"));
        Crumbs.SetPath(
            ("Главная", () => Nav.GoHome(Navigation)),
            ("Настройки", () => Nav.GoToSection(Navigation)),
            ("Разведка колеса", null));

        _link.Status += OnLinkStatus;
        _link.DeviceFound += OnDeviceFound;
        _link.FrameReceived += OnFrame;

        Say(_link.IsSupported
            ? "Готов. Порядок: разрешения → поиск → тап по колесу → запись части."
            : "На этой платформе Bluetooth-разведка недоступна (нужен Android).");
        // Sets the scan, record and export captions from the current link and log state.
        RefreshState();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Each teardown step has its own try, so a failure in one step does not skip the later
        // ones. The log is closed before Disconnect, so the closing note is written while the link
        // is still up.
        try { _link.StopScan(); } catch { }
        StopGpsTimer();
        if (_log.IsRecording)
        {
            _log.Note("страница закрыта");
            _log.Stop();
        }
        try { _link.Disconnect(); } catch { }
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    private async void OnPermsClicked(object? sender, EventArgs e)
    {
        try
        {
            // Геолокацию запрашиваем напрямую: без неё BLE-скан может ничего не находить.
            if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
        }
        catch { }
        // Errors from the location request are swallowed. The link's own permission check alone
        // decides which message is shown.
        var ok = await _link.EnsurePermissionsAsync();
        Say(ok ? "Разрешения на месте." : "Разрешений пока нет — разреши и нажми ещё раз.");
    }

    private void OnScanClicked(object? sender, EventArgs e)
    {
        if (_link.IsScanning)
        {
            _link.StopScan();
        }
        else
        {
            // The list is cleared only when a new scan starts, so results stay visible after the
            // scan is stopped.
            ClearDevices();
            if (!_link.IsAdapterOn())
            {
                Say("Bluetooth выключен в телефоне — включи и повтори.");
                return;
            }
            _link.StartScan();
        }
        RefreshState();
    }

    private void OnDeviceFound(object? sender, BleDeviceInfo d)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Devices without an address are dropped because the address is the map key.
                if (string.IsNullOrEmpty(d.Address)) return;
                if (_devices.TryGetValue(d.Address, out var existing))
                {
                    existing.Text = DeviceCaption(d);   // обновили RSSI, строку не плодим
                    return;
                }
                var b = new Button
                {
                    Text = DeviceCaption(d),
                    BackgroundColor = Ui.SurfaceRaised,
                    TextColor = Ui.Body,
                    CornerRadius = 8,
                    HeightRequest = 40,
                    FontSize = 12,
                };
                // The address is copied to a local so each button's handler connects to its own
                // device.
                string addr = d.Address;
                b.Clicked += async (_, _) => await ConnectAsync(addr);
                _devices[d.Address] = b;
                DevList.Children.Add(b);
            }
            catch { }
        });
    }

    private static string DeviceCaption(BleDeviceInfo d) =>
        $"{d.Name}   {d.Address}   {d.Rssi} dBm";

    private void ClearDevices()
    {
        _devices.Clear();
        try { DevList.Children.Clear(); } catch { }
    }

    private async Task ConnectAsync(string address)
    {
        if (_busy) return;
        _busy = true;
        // Because _busy is reset in the outer finally, a failed or throwing connect still lets the
        // user tap another device.
        try
        {
            _link.StopScan();
            Say("Подключаюсь к " + address + "…");
            // Разведка: на время коннекта разрешаем подключение к любому устройству.
            ConnectPlan.ExploreAnyDevice = true;
            bool ok;
            // The inner finally resets the explore flag even if ConnectAsync throws, so only this
            // one attempt can reach any device.
            try { ok = await _link.ConnectAsync(address); }
            finally { ConnectPlan.ExploreAnyDevice = false; }
            Say(ok
                ? "Подключено: " + _link.ConnectedName
                : "Подключиться не вышло. Колесо включено? Не занято ли другим приложением?");
            RefreshState();
            // The characteristic picker is filled only after a successful connect.
            if (ok) FillWritable();
        }
        finally { _busy = false; }
    }

    private void OnDisconnectClicked(object? sender, EventArgs e)
    {
        // The note is written before Stop so it ends up inside the part being closed.
        if (_log.IsRecording)
        {
            _log.Note("отключение");
            _log.Stop();
            StopGpsTimer();
        }
        _link.Disconnect();
        Say("Отключено.");
        RefreshState();
    }

    private void FillWritable()
    {
        try
        {
            // Takes a list copy for the picker and preselects the first characteristic when there
            // is at least one.
            SendCharPicker.ItemsSource = _link.WritableCharacteristics.ToList();
            if (_link.WritableCharacteristics.Count > 0)
                SendCharPicker.SelectedIndex = 0;
        }
        catch { }
    }

    private void OnRecClicked(object? sender, EventArgs e)
    {
        if (_log.IsRecording)
        {
            _log.Stop();
            StopGpsTimer();
            try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
            // The file count shown already includes the part just closed.
            Say($"Часть записана. Всего файлов: {_log.Files().Length}.");
        }
        else
        {
            if (!_link.IsConnected)
            {
                Say("Сначала подключись к колесу.");
                return;
            }
            // Start receives the device name, address, GATT tree and app version text, and returns
            // the new file's path.
            var path = _log.Start(_link.ConnectedName, _link.ConnectedAddress, _link.GattTree, AppInfoText());
            StartGpsTimer();
            // Пока идёт запись части, экран не гасим.
            try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
            Say($"Пишу часть {_log.Part}: {Path.GetFileName(path)}. " +
                "Экран не гасим — соединение живёт в приложении.");
        }
        RefreshState();
    }

    // Метки по ходу заезда: привязывают события в логе к действиям райдера.
    private void OnMarkStandClicked(object? sender, EventArgs e) => Mark("стою");
    private void OnMarkSlowClicked(object? sender, EventArgs e) => Mark("медленно");
    private void OnMarkFastClicked(object? sender, EventArgs e) => Mark("быстро");
    private void OnMarkBrakeClicked(object? sender, EventArgs e) => Mark("торможу");

    private void Mark(string label)
    {
        if (!_log.IsRecording) { Say("Запись не идёт — метка некуда."); return; }
        _log.Mark(label);
        Say("Метка: " + label);
    }

    private void OnFrame(object? sender, BleFrame f)
    {
        // Каждый кадр — в файл, а на экран — только каждый десятый, чтобы не перегружать главный поток.
        _log.Frame(f.CharUuid, f.Data);
        // The counter is read after the frame is logged. The frames shown are those where it
        // equals 1, 11, 21 and so on.
        if (_log.Frames % 10 != 1) return;
        var hex = WheelSniffLog.Hex(f.Data);
        // Hex text longer than 60 characters is cut to 60 and given an ellipsis.
        if (hex.Length > 60) hex = hex[..60] + "…";
        Line($"{Short(f.CharUuid)}  {hex}");
    }

    // GPS-метки раз в секунду: берём последний фикс, если он не старше 5 с.
    private void StartGpsTimer()
    {
        // Stopping first means a second start never leaves an older timer running.
        StopGpsTimer();
        try { _gps.Start(true, 1000); } catch { }
        _gpsTimer = new System.Timers.Timer(1000) { AutoReset = true };
        // System.Timers.Timer raises Elapsed on a thread-pool thread. Every error is swallowed so
        // a failing tick does not break the timer.
        _gpsTimer.Elapsed += (_, _) =>
        {
            try
            {
                if (!_log.IsRecording) return;
                // The altitude is passed as null. Only latitude, longitude and accuracy are
                // logged.
                if (_gps.TryGetLatest(out var lat, out var lon, out var acc, out var tsMs) && tsMs <= 5000)
                    _log.Gps(lat, lon, null, acc);
            }
            catch { }
        };
        _gpsTimer.Start();
    }

    private void StopGpsTimer()
    {
        // After Stop and Dispose the field is nulled, so the next start builds a fresh timer. The
        // GPS source is stopped as well.
        try { _gpsTimer?.Stop(); _gpsTimer?.Dispose(); } catch { }
        _gpsTimer = null;
        try { _gps.Stop(); } catch { }
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        var bytes = WheelSniffLog.ParseHex(HexEntry.Text);
        if (bytes == null) { Say("Не понял HEX. Нужны пары цифр, например: AA 55 или AA55."); return; }
        var uuid = SendCharPicker.SelectedItem as string;
        if (string.IsNullOrEmpty(uuid)) { Say("Выбери характеристику для записи."); return; }

        // The command is noted before the awaited write, so it comes ahead of any frames the wheel
        // sends in reply.
        _log.Note("отправляю " + WheelSniffLog.Hex(bytes) + " в " + uuid);
        bool ok = await _link.SendAsync(uuid, bytes);
        Say(ok ? "Отправлено." : "Отправить не вышло.");
    }

    private async void OnExportClicked(object? sender, EventArgs e)
    {
        // Flushing during a recording lets the archive include frames still buffered in the
        // current part.
        if (_log.IsRecording) _log.Flush();
        if (_log.Files().Length == 0) { Say("Логов пока нет."); return; }

        var zip = _log.ExportZip();
        if (zip == null) { Say("Не удалось собрать архив."); return; }

        try
        {
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Логи разведки колеса",
                File = new ShareFile(zip)
            });
        }
        catch (Exception ex)
        {
            Say("Поделиться не вышло: " + ex.Message);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Nothing is deleted unless the user confirms. The warning shows the current number of
        // files.
        if (!await DisplayAlert(
            Services.RideLogText.DeleteTitle,
            Services.RideLogText.DeleteAllWarning(_log.Files().Length),
            Services.RideLogText.DeleteYes, "Отмена")) return;

        StopGpsTimer();
        int n = _log.DeleteAll();
        Say($"Удалено файлов: {n}.");
        RefreshState();
    }

    private void OnBackClicked(object? sender, EventArgs e) => Navigation.PopAsync();

    private void OnLinkStatus(object? sender, string text) => Say(text);

    /// <summary>
    /// Shows the text in the status label and also adds it to the scrolling log below.
    /// </summary>
    private void Say(string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { StateLabel.Text = text; } catch { }
        });
        Line(text);
    }

    private void Line(string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Each line is stamped with local time and inserted at the top. With MaxLines at
                // 40, the 41st line pushes out the oldest one at the end.
                _lines.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + text);
                if (_lines.Count > MaxLines) _lines.RemoveAt(_lines.Count - 1);
                LogView.Text = string.Join("\n", _lines);
            }
            catch { }
        });
    }

    private void RefreshState()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // The circled numbers match the steps in the greeting: permissions, search,
                // record, export.
                ScanButton.Text = _link.IsScanning ? "② Стоп поиска" : "② Искать колесо";
                RecButton.Text = _log.IsRecording
                    ? $"■ Остановить часть {_log.Part} (кадров {_log.Frames})"
                    : "③ Начать запись части";
                ExportButton.Text = $"④ Выгрузить логи (ZIP), файлов {_log.Files().Length}";
            }
            catch { }
        });
    }

    private static string Short(string uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return "?";
        // For standard 128-bit UUID text such as "0000ffe1-0000-1000-8000-00805f9b34fb",
        // characters 4–7 give the short form "ffe1". Strings shorter than 8 characters are
        // returned unchanged.
        return uuid.Length >= 8 ? uuid.Substring(4, 4) : uuid;
    }

    private static string AppInfoText()
    {
        // The project version and build tag are joined with a space. The result is passed to the
        // log header when a part starts.
        return Shared.AppInfo.ProjectVersion + " " + Shared.AppInfo.BuildTag;
    }
}
