/*
 * Lets the user pick a telemetry recording level, put a sync mark on the connected wheel, share or
 * delete recorded log files, and turn one chosen log into a video-overlay file. The page keeps the
 * WheelSession passed to its constructor. While the page is visible it listens to the session's
 * Tick event, so its labels are redrawn as recording goes on. Each handler that changes state
 * calls Refresh afterwards, which reads the level setting and the session's Log again and repaints
 * the page. Export and delete stop recording before they touch the files and then start it again
 * through the session.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Запись телеметрии и журнал + выгрузка zip. Сверху — крошки.
/// </summary>
public partial class WheelLogsPage : ContentPage
{
    /// <summary>
    /// Session given by the caller; the handlers and Refresh read the connection, the recording
    /// state and the log files through it.
    /// </summary>
    private readonly WheelSession _s;

    public WheelLogsPage(WheelSession session)
    {
        InitializeComponent();
        _s = session;

        // The last crumb has no action because it stands for this page.
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
            (L.T("wheel.tab.logs"), null)
        );
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Subscribing here and unsubscribing in OnDisappearing means only a visible page repaints
        // on ticks. The Refresh call shows the current state without waiting for the first tick.
        _s.Tick += OnTick;
        Refresh();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _s.Tick -= OnTick;
    }

    /// <summary>
    /// The redraw is posted to the main thread because it touches controls.
    /// </summary>
    private void OnTick() => MainThread.BeginInvokeOnMainThread(Refresh);

    // ---- уровень записи ------------------------------------------------

    private void OnLevelOff(object sender, EventArgs e) => SetLevel(WheelLogLevel.Off);
    private void OnLevelBrief(object sender, EventArgs e) => SetLevel(WheelLogLevel.Brief);
    private void OnLevelFull(object sender, EventArgs e) => SetLevel(WheelLogLevel.Full);

    /// <summary>
    /// The level is saved to settings before Refresh runs, because Refresh paints from
    /// WheelSettings.LogLevel and not from the session.
    /// </summary>
    private void SetLevel(WheelLogLevel level)
    {
        WheelSettings.LogLevel = level;
        _s.ApplyLogLevel(level);
        Refresh();
    }

    // ---- синхронная метка ----------------------------------------------

    private async void OnSyncClicked(object sender, EventArgs e)
    {
        // With no wheel connected, no mark is written and the label says why.
        if (!_s.IsConnected)
        {
            SyncLabel.Text = L.T("wheel.logs.no_wheel");
            return;
        }
        _s.SyncMark();
        try
        {
            // белая вспышка в экране — по ней потом найти метку в записи
            Flash.IsVisible = true;
            // The flash fades in over 60 ms, holds for 330 ms and fades out over 60 ms, about 450
            // ms in all. Animation errors are swallowed, and the finally block hides the overlay
            // whether or not the animation failed.
            await Flash.FadeTo(1, 60);
            await Task.Delay(330);
            await Flash.FadeTo(0, 60);
        }
        catch { }
        finally { try { Flash.IsVisible = false; } catch { } }

        SyncLabel.Text = L.F("wheel.logs.marked", "СИНХРО-МЕТКА");
        Refresh();
    }

    // ---- выгрузка ------------------------------------------------------

    private async void OnExportClicked(object sender, EventArgs e)
    {
        if (_s.Log.IsRecording)
        {
            // Cancelling leaves recording untouched. Otherwise recording is stopped and started
            // again at once, so the zip is built while no file is being written and logging
            // carries on.
            if (!await DisplayAlert(L.T("wheel.logs.writing"), L.T("wheel.logs.writing_msg"), L.T("wheel.logs.close_export"), L.T("common.cancel")))
                return;
            _s.StopLog("выгрузка логов");
            _s.StartLogIfNeeded(); // запись остаётся включённой
        }
        try
        {
            var zip = _s.Log.ExportZip();
            // A null zip means there was nothing to pack. Exceptions from zipping or from the
            // share sheet reach the catch, which shows their message.
            if (zip == null)
            {
                await DisplayAlert(L.T("wheel.tab.logs"), L.T("wheel.logs.no_files"), "OK");
                return;
            }
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = L.T("wheel.logs.share_title"),
                File = new ShareFile(zip),
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert(L.T("wheel.tab.logs"), L.F("wheel.logs.export_failed", ex.Message), "OK");
        }
        Refresh();
    }

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        // The file count decides the early exit and also goes into the warning text.
        var n = _s.Log.Files().Length;
        if (n == 0) { await DisplayAlert(L.T("wheel.tab.logs"), L.T("wheel.logs.nothing"), "OK"); return; }
        if (!await DisplayAlert(RideLogText.DeleteTitle, RideLogText.DeleteAllWarning(n), RideLogText.DeleteYes, L.T("common.cancel")))
            return;

        // Stopping is called whether or not recording was running. Recording is restarted only if
        // it ran before, so deleting never turns logging on.
        bool wasRec = _s.Log.IsRecording;
        _s.StopLog("удаление логов");
        _s.Log.DeleteAll();
        if (wasRec) _s.StartLogIfNeeded();
        Refresh();
    }

    // ---- синхронизация с видео: журнал в файл для наложения телеметрии ---

    private async void OnExportOverlayClicked(object sender, EventArgs e)
    {
        var files = _s.Log.Files();
        if (files.Length == 0)
        {
            await DisplayAlert(L.T("wheel.logs.exp"), L.T("wheel.logs.no_logs"), L.T("common.ok"));
            return;
        }

        // Берём не обязательно последний: пользователь выбирает заезд сам.
        var names = files.Select(f =>
        {
            // Each entry shows the file name with its size. If the size can't be read, the bare
            // name is shown.
            try { return System.IO.Path.GetFileName(f) + "  (" + Human(new System.IO.FileInfo(f).Length) + ")"; }
            catch { return System.IO.Path.GetFileName(f); }
        }).ToArray();

        var pickRun = await DisplayActionSheet(L.T("wheel.logs.which_run"), L.T("common.cancel"), null, names);
        // Dismissing the sheet gives null or the cancel text, and both end the export.
        if (string.IsNullOrEmpty(pickRun) || pickRun == L.T("common.cancel")) return;
        // An index in names matches the same index in files, because names was built from files in
        // order.
        int idx = Array.IndexOf(names, pickRun);
        if (idx < 0) return;

        TelemetryLog log;
        try
        {
            // Read or parse failures are reported and end the export.
            log = OverlayExport.Read(File.ReadAllText(files[idx]), System.IO.Path.GetFileName(files[idx]));
        }
        catch (Exception ex)
        {
            await DisplayAlert(L.T("wheel.logs.exp"), L.F("wheel.logs.read_failed", ex.Message), L.T("common.ok"));
            return;
        }
        if (log.Samples.Count == 0)
        {
            await DisplayAlert(L.T("wheel.logs.exp"), L.T("wheel.logs.no_telemetry"), L.T("common.ok"));
            return;
        }

        // Formats are offered in enum order. Each title is the extension without its dot,
        // upper-cased, so an extension such as ".abc" is shown as "ABC".
        var formats = ((OverlayFormat[])Enum.GetValues(typeof(OverlayFormat)));
        var titles = formats
            .Select(f => OverlayExport.Extension(f).TrimStart('.').ToUpperInvariant())
            .ToArray();
        var pickFmt = await DisplayActionSheet(L.T("wheel.logs.which_fmt"), L.T("common.cancel"), null, titles);
        if (string.IsNullOrEmpty(pickFmt) || pickFmt == L.T("common.cancel")) return;
        // fx indexes formats because titles was built from formats in the same order.
        int fx = Array.IndexOf(titles, pickFmt);
        if (fx < 0) return;
        var fmt = formats[fx];

        // Shows the chosen format's description. Declining stops the export.
        if (!await DisplayAlert(pickFmt, OverlayExport.Describe(fmt), L.T("wheel.logs.next"), L.T("common.cancel")))
            return;

        // Сдвиг: точка синхронизации в телеметрии.
        long offset = 0;
        // The shift is asked for only when the log holds a sync mark. The mark is shown in
        // seconds, so a SyncMarkMs of 12340 is shown as "12.3".
        if (log.SyncMarkMs is { } m)
        {
            var ans = await DisplayPromptAsync(
                L.T("wheel.logs.sync_title"),
                L.F("wheel.logs.sync_q", (m / 1000.0).ToString("F1", L.NumCulture)),
                L.T("common.done"), L.T("wheel.logs.skip"),
                placeholder: "12.25", maxLength: 10, keyboard: Keyboard.Numeric);
            // The answer is parsed in the current culture first and in the invariant culture if
            // that fails. An empty, skipped or unparsable answer leaves offset at 0.
            if (!string.IsNullOrWhiteSpace(ans) &&
                (double.TryParse(ans, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var s) ||
                 double.TryParse(ans, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s)))
                offset = OverlayExport.OffsetMs(log, s);
        }

        try
        {
            // The output goes into an "overlay" folder inside the log directory, named after the
            // log with the format's extension. It is written as UTF-8 without a BOM.
            var text = OverlayExport.Build(log, fmt, offset);
            // Имя файла берём по имени лога.
            var outName = System.IO.Path.GetFileNameWithoutExtension(files[idx]) + OverlayExport.Extension(fmt);
            var outDir = System.IO.Path.Combine(_s.Log.Dir, "overlay");
            System.IO.Directory.CreateDirectory(outDir);
            var outPath = System.IO.Path.Combine(outDir, outName);
            File.WriteAllText(outPath, text, new System.Text.UTF8Encoding(false));

            // The hint gives the file name, the sample count and the rate text, then either the
            // shift in seconds with two decimals or the no-shift text. An offset of 1500 ms
            // becomes "1.50".
            OverlayHintLabel.Text = L.F("wheel.logs.overlay_info",
                outName, log.Samples.Count, log.FromRawFrames ? L.T("wheel.logs.rate_raw") : L.T("wheel.logs.rate_1"))
                + (offset != 0 ? L.F("wheel.logs.shift", (offset / 1000.0).ToString("F2", L.NumCulture)) : L.T("wheel.logs.no_shift"));

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = L.T("wheel.logs.overlay_share"),
                File = new ShareFile(outPath),
            });
        }
        catch (Exception ex)
        {
            await DisplayAlert(L.T("wheel.logs.exp"), L.F("wheel.logs.failed", ex.Message), L.T("common.ok"));
        }
    }

    private void OnBackClicked(object sender, EventArgs e)
        => Navigation.PopAsync();

    private void Refresh()
    {
        // All errors are swallowed so that a failing repaint on a tick can't crash the page.
        try
        {
            var lvl = WheelSettings.LogLevel;
            Paint(BtnOff, lvl == WheelLogLevel.Off);
            Paint(BtnBrief, lvl == WheelLogLevel.Brief);
            Paint(BtnFull, lvl == WheelLogLevel.Full);
            LevelHint.Text = WheelSettings.LevelHint(lvl);

            // There are three states here: recording with part, frames and size; level off; or
            // waiting, where the text depends on whether a wheel is connected.
            RecLabel.Text = _s.Log.IsRecording
                ? L.F("wheel.logs.recording", _s.Log.Part, _s.Log.Frames, Human(_s.Log.PayloadBytes))
                : lvl == WheelLogLevel.Off
                    ? L.T("wheel.logs.rec_off")
                    : _s.IsConnected ? L.T("wheel.logs.rec_wait") : L.T("wheel.logs.rec_later");

            var files = _s.Log.Files();
            FilesLabel.Text = files.Length == 0
                ? L.T("wheel.logs.no_files_short")
                : L.N("wheel.logs.files.n", files.Length, Human(_s.Log.TotalBytes()));
            // Export is disabled when there are no log files.
            ExportButton.IsEnabled = files.Length != 0;
        }
        catch { }
    }

    private void Paint(Button b, bool on)
    {
        // The selected level button gets the active colours and bold text, and the other two are
        // dimmed.
        b.BackgroundColor = on ? Col("SurfaceActive") : Col("SurfaceRaised");
        b.TextColor = on ? Col("AccentBright") : Col("TextMuted");
        b.FontAttributes = on ? FontAttributes.Bold : FontAttributes.None;
    }

    private static string Human(long bytes)
    {
        // Sizes under 1024 are shown as bytes. Sizes under 1 MiB are shown as whole kilobytes, so
        // 2048 becomes "2". Larger sizes are shown as megabytes with one decimal, so 3670016
        // becomes "3.5".
        if (bytes < 1024 * 1024) return bytes < 1024 ? L.F("wheel.logs.b", bytes) : L.F("wheel.logs.kb", (bytes / 1024.0).ToString("F0", L.NumCulture));
        return L.F("wheel.logs.mb", (bytes / 1024.0 / 1024).ToString("F1", L.NumCulture));
    }

    /// <summary>
    /// Falls back to Ui.Muted when there is no application or the resource isn't a Color.
    /// </summary>
    private static Color Col(string key)
        => Application.Current?.Resources.TryGetValue(key, out var v) == true && v is Color c ? c : Ui.Muted;
}
