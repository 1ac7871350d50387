/*
 * Runs after a user-initiated capture start and asks the platform battery-optimization service
 * whether the OS may cut tracking, then reads the saved prompt history from Preferences and passes
 * both to CaptureKeepAliveRule to get prompt reasons. Reasons are sorted into battery and
 * autostart kinds by prefix. The prompt timestamp and the autostart flag are saved before any
 * dialog appears, so dismissing the dialog still counts as having asked. The user's chosen button
 * opens the matching system screen, and any exception becomes a warning in the log.
 */
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Разовый диалог живучести захвата при ЯВНОМ старте — только если
/// ОС реально может срезать трекинг. Чистое правило — CaptureKeepAliveRule.
/// Ничего не делает сам: пользователь выбирает кнопку, причина — в разъяснении.
/// </summary>
public static class CaptureKeepAliveUi
{
    /// <summary>
    /// Holds the UTC ticks of the last battery prompt; the default 0 means never prompted and is
    /// read back as a null lastPrompt.
    /// </summary>
    private const string PrefLast = "cap_keep_prompt_utc";
    private const string PrefAutostart = "cap_keep_autostart_asked";

    public static string BtnBattery => L.T("capkeep.btn_battery");
    public static string BtnAutostart => L.T("capkeep.btn_autostart");
    public static string BtnLater => L.T("capkeep.btn_later");
    public static string BtnSetup => L.T("capkeep.btn_setup");
    public static string Title => L.T("capkeep.title");

    /// <summary>Проверяет окружение и, если нужно, зовёт пользователя.
    /// Вызывать ТОЛЬКО после явного действия пользователя — не при
    /// автоподъёме, иначе диалог будет выпрыгивать поверх езды.</summary>
    public static async Task AfterStartAsync(Microsoft.Maui.Controls.Page? page)
    {
        if (page == null) return;
        try
        {
            var battery = Microsoft.Maui.IPlatformApplication.Current?.Services?
                .GetService<IBatteryOptimization>();
            if (battery == null || !battery.IsSupported) return;

            // Restricted means the OS still applies battery optimization to the app, which is the
            // condition that can cut tracking.
            bool batteryRestricted = !battery.IsIgnoringBatteryOptimizations();
            var last = Microsoft.Maui.Storage.Preferences.Get(PrefLast, 0L);
            DateTime? lastPrompt = last > 0 ? new DateTime(last, DateTimeKind.Utc) : null;
            bool autoAsked = Microsoft.Maui.Storage.Preferences.Get(PrefAutostart, false);

            var reasons = CaptureKeepAliveRule.PromptReasons(
                batteryRestricted, battery.HasVendorAutostart, battery.VendorName,
                lastPrompt, autoAsked, DateTime.UtcNow);
            if (reasons.Count == 0) return;

            // Reasons are plain strings, so each one is classified by its rule-defined prefix; one
            // reason list can yield both kinds.
            bool wantBattery = reasons.Any(r => r.StartsWith(CaptureKeepAliveRule.ReasonBatteryPrefix));
            bool wantAuto = reasons.Any(r => r.StartsWith(CaptureKeepAliveRule.ReasonAutostartPrefix));
            if (wantBattery)
                Microsoft.Maui.Storage.Preferences.Set(PrefLast, DateTime.UtcNow.Ticks);
            if (wantAuto)
                Microsoft.Maui.Storage.Preferences.Set(PrefAutostart, true);

            // The choice is later compared against this exact string, so the label in the list and
            // the comparison must stay identical.
            var autoBtn = BtnAutostart +
                (string.IsNullOrWhiteSpace(battery.VendorName) ? "" : " (" + battery.VendorName + ")");
            var buttons = new List<string>();
            if (wantBattery) buttons.Add(BtnBattery);
            if (wantAuto) buttons.Add(autoBtn);

            string msg = CaptureKeepAliveRule.PromptMessage(reasons);
            string? choice = null;
            // With one button, the alert's accept button is the action itself; with two, the user
            // confirms first and then picks from an action sheet whose cancel text is BtnLater.
            if (buttons.Count == 1)
            {
                bool go = await page.DisplayAlert(Title, msg, buttons[0], BtnLater);
                choice = go ? buttons[0] : null;
            }
            else if (await page.DisplayAlert(Title, msg, BtnSetup, BtnLater))
            {
                choice = await page.DisplayActionSheet(L.T("capkeep.what_open"),
                    BtnLater, null, buttons.ToArray());
            }

            // A dismissed dialog yields null or BtnLater, which matches neither branch, so nothing
            // opens and the log records "позже".
            if (choice == BtnBattery) battery.RequestIgnore();
            else if (choice == autoBtn) battery.OpenVendorAutostartSettings();

            AppLog.Info("CAP", "живучесть при старте захвата: причин " + reasons.Count +
                (wantBattery ? ", батарея ограничена" : "") +
                (wantAuto ? ", есть экран автозапуска" : "") +
                "; выбор: " + (choice == BtnBattery ? "батарея" : choice == autoBtn ? "автозапуск" : "позже"));
        }
        catch (Exception ex)
        {
            AppLog.Warn("CAP", "проверка живучести при старте: " + ex.GetType().Name);
        }
    }
}
