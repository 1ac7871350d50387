/*
 * Turns the outcome of a parameter write into a highlight kind and a localized message. The status
 * alone decides both, and only an echo equal to the sent value counts as success.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Результат записи параметра колеса — проверяется не «отправлено», а эхо обратно.</summary>
public sealed record WheelWriteResult(WheelWriteStatus Status, int Sent, int? Echoed, string Message)
{
    /// <summary>
    /// True only for the echo-confirmed status; Sent and Unchanged are not Ok.
    /// </summary>
    public bool Ok => Status == WheelWriteStatus.Ok;
}

/// <summary>Правило подсветки после записи. «Применено» — только эхо обратно.</summary>
public static class WheelFlashRule
{
    public const int HoldMs = 90, FadeMs = 420;

    /// <summary>Эхо равно отправке — зелёный; уже такое — не моргает; отправлено без эха — своя подсветка;
    ///  всё прочее — красный.</summary>
    public static WheelFlash For(WheelWriteStatus st) => st switch
    {
        WheelWriteStatus.Ok => WheelFlash.Ok,
        WheelWriteStatus.Unchanged => WheelFlash.None,
        WheelWriteStatus.Sent => WheelFlash.Sent,
        _ => WheelFlash.Bad,
    };
}

/// <summary>Человеческие формулировки результата записи.</summary>
public static class WheelWriteText
{
    /// <summary>
    /// sent and echoed are display values, both passed through WheelParams.Format, so a missing
    /// echo prints as a dash unless the parameter is an action.
    /// </summary>
    public static string Describe(WheelParam p, WheelWriteStatus st, int sent, int? echoed)
    {
        // The NoEcho text quotes the echo timeout in seconds with a decimal comma, so 1500 ms
        // becomes 1,5. Action parameters get a Sent message with no value, and any status not
        // listed falls to the no-write text.
        return st switch
        {
            WheelWriteStatus.Ok => L.F("wparam.write.ok", WheelParams.Format(p, sent)),
            WheelWriteStatus.Mismatch => L.F("wparam.write.mismatch",
                WheelParams.Format(p, sent),
                WheelParams.Format(p, echoed)),
            WheelWriteStatus.NoEcho => L.F("wparam.write.noecho",
                (WheelParams.EchoWaitMs / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')),
            WheelWriteStatus.OutOfRange => L.F("wparam.write.oor", p.Min, p.Max),
            WheelWriteStatus.SendFailed => L.T("wparam.write.sendfailed"),
            WheelWriteStatus.ReadOnly => L.T("wparam.write.readonly"),
            WheelWriteStatus.Unchanged => L.F("wparam.write.unchanged", WheelParams.Format(p, sent)),
            WheelWriteStatus.Sent => p.IsAction ? L.T("wparam.write.sent_action") : L.F("wparam.write.sent_value", WheelParams.Format(p, sent)),
            _ => L.T("wparam.write.nowrite"),
        };
    }
}
