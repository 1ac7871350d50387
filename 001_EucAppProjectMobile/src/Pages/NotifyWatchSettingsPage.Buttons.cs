/*
 * Button handlers for the notification-watch settings page: share the journal file through the
 * system share sheet, clear stored history, go back or to the main route, and show a hint for the
 * tapped button. Sharing and clearing both go through _store, and each clear is followed by a
 * Refresh of the page.
 */
using EucAppProject.Mobile.Services;
namespace EucAppProject.Mobile.Pages;

public partial class NotifyWatchSettingsPage : ContentPage
{
    // 客户端诊断日志：把本机完整脱敏日志交给消息 App / 邮件 / 网盘分享给开发者，
    // 用来查"为什么没转发" —— 每一步能连上哪条会看得很清楚。
    private async void OnShareJournalClicked(object? sender, EventArgs e)
    {
        // Any exception, including one from the share sheet, is swallowed so this async void
        // handler cannot crash the app.
        try
        {
            // SaveNow runs before the file is picked and measured, so the size check and the
            // shared copy come after it.
            _store.SaveNow();
            // 优先取诊断缓冲文件最后写入的那份（内容与持久式一致）；缓冲为空就退回持久日志。
            var path = _store.DiagEnabled && _store.Diag.Size > 0
                ? _store.Diag.Path
                : System.IO.Path.Combine(_store.Dir, "notify_journal.txt");
            // A missing or zero-length file gets an alert instead of an empty share sheet.
            if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length == 0)
            {
                await Controls.PageDialogs.Host(this).DisplayAlert(
                    L.T("notify_watch.journal.empty_title"),
                    L.T("notify_watch.journal.empty_body"), "OK");
                return;
            }
            await Microsoft.Maui.ApplicationModel.DataTransfer.Share.Default.RequestAsync(
                new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFileRequest
                {
                    Title = L.T("notify_watch.share_title"),
                    File = new Microsoft.Maui.ApplicationModel.DataTransfer.ShareFile(path)
                });
        }
        catch { }
    }

    // 清空抓通知历史记录：删磁盘日志（连归档）+ 清空诊断缓冲，卡片与计数一起归零。
    private async void OnClearClicked(object? sender, EventArgs e)
    {
        // Clearing goes ahead only on the confirm button; cancel returns with the store untouched.
        if (!await Controls.PageDialogs.Host(this).DisplayAlert(L.T("notify_watch.clear.title"), L.T("notify_watch.clear.body"),
                L.T("notify_watch.clear.yes"), L.T("common.cancel"))) return;
        _store.Clear();
        // Refresh comes after Clear so the page shows the emptied store.
        Refresh();
    }
    private async void OnBackClicked(object? sender, EventArgs e)
        => await Controls.Nav.Back(Navigation, this);
    /// <summary>
    /// Goes to the absolute "//main" route instead of stepping back.
    /// </summary>
    private async void OnMenuClicked(object? sender, EventArgs e)
        => await Shell.Current.GoToAsync("//main");
    private async void OnHintClicked(object? sender, EventArgs e)
    {
        // The button's ClassId is the hint key, so a button without one shows nothing.
        if (sender is Button b && !string.IsNullOrEmpty(b.ClassId))
            await Services.SettingsHints.ShowAsync(this, b.ClassId);
    }
}
