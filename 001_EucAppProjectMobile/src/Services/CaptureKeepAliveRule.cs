namespace EucAppProject.Mobile.Services;

/// <summary>
/// Живучесть захвата: когда после старта спросить про ограничение батареи (не чаще раза в
/// <see cref="RepeatDays"/> дней) и про экран автозапуска производителя (один раз).
/// Причина начинается с префикса — по нему экран решает, какие кнопки показать.
/// </summary>
public static class CaptureKeepAliveRule
{
    public const string ReasonBatteryPrefix = "battery:";
    public const string ReasonAutostartPrefix = "autostart:";
    public const int RepeatDays = 7;

    public static List<string> PromptReasons(bool batteryRestricted, bool hasVendorAutostart, string? vendorName,
        DateTime? lastPromptUtc, bool autostartAsked, DateTime nowUtc)
    {
        var r = new List<string>();
        if (batteryRestricted && (lastPromptUtc is not DateTime last || (nowUtc - last).TotalDays >= RepeatDays))
            r.Add(ReasonBatteryPrefix + L.T("capkeep.reason_battery"));
        if (hasVendorAutostart && !autostartAsked)
            r.Add(ReasonAutostartPrefix + (string.IsNullOrWhiteSpace(vendorName)
                ? L.T("capkeep.reason_autostart") : L.F("capkeep.reason_autostart_vendor", vendorName)));
        return r;
    }

    /// <summary>Текст вопроса: вступление и причины без префиксов, по строке на причину.</summary>
    public static string PromptMessage(IReadOnlyList<string> reasons)
        => L.T("capkeep.intro") + "\n\n" + string.Join("\n", reasons.Select(x =>
            "• " + (x.StartsWith(ReasonBatteryPrefix) ? x[ReasonBatteryPrefix.Length..]
                 : x.StartsWith(ReasonAutostartPrefix) ? x[ReasonAutostartPrefix.Length..] : x)));
}
