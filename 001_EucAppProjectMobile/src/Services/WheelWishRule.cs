/*
 * Pure rules for the wish to stay linked to a wheel, plus the status card text. Each rule combines
 * the link-state flags passed in and keeps no state of its own.
 */
namespace EucAppProject.Mobile.Services;

public sealed record WheelShade(string Title, string Text, string? Hint);

public static class WheelWishRule
{
    // Titulek cedulky.
    public static string TitleOnline => L.T("wwish.title_online");

    public static string TitleWaiting => L.T("wwish.title_waiting");

    public static string OffHint
        => L.T("wwish.off_hint");

    public static string BluetoothOffLine
        => L.T("wwish.bt_off_line");

    public static bool Toggle(bool wish) => wish;

    /// <summary>Povolíme proces, jen když něco dělá nebo chce.</summary>
    public static bool KeepsProcess(bool wish, bool connected, bool linkLost, bool waiting)
        => wish || connected || linkLost || waiting;

    public static bool ResumeOnOpen(bool wish, string? address, bool connected, bool busy, bool waitingOrLost)
        => wish && !string.IsNullOrEmpty(address) && !connected && !busy && !waitingOrLost;

    public static bool WaitAfterFailedConnect(bool wish, bool bluetoothOff)
        => wish && !bluetoothOff;

    /// <summary>
    /// GPS stays on while connected, or for under 900 seconds while waiting after a lost link (not
    /// fresh).
    /// </summary>
    public static bool GpsWanted(bool connected, bool waiting, bool fresh, double sinceLossSec)
        => connected || (waiting && !fresh && sinceLossSec < 900);

    public static string Duration(double seconds)
    {
        // Negative, NaN and infinite values count as 0, and the rest is truncated to whole
        // seconds. Example: 3720 gives m 62, then h 1 and m 2, so the hour-and-minute text; 90000
        // gives 1 day and 1 hour.
        var s = seconds > 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds)
            ? (long)seconds
            : 0L;
        if (s < 60) return L.F("wwish.dur.sec", s);
        var m = s / 60;
        if (m < 60) return L.F("wwish.dur.min", m);
        var h = m / 60;
        m %= 60;
        if (h < 24) return m == 0 ? L.F("wwish.dur.hour", h) : L.F("wwish.dur.hour_min", h, m);
        var d = h / 24;
        h %= 24;
        return h == 0 ? L.F("wwish.dur.day", d) : L.F("wwish.dur.day_hour", d, h);
    }

    public static WheelShade Shade(bool connected, bool linkLost, bool waiting, bool adapterOn,
                                 string onlineLine, string target, double waitSec, bool fresh)
    {
        // Connected with a lost link falls through to the waiting card.
        if (connected && !linkLost)
        {
            return new WheelShade(TitleOnline, onlineLine, null);
        }
        var who = WheelStoreNames.Short(target);
        // Adapter off wins over waiting, which wins over a lost link. While waiting, the duration
        // text is followed by the onair text, which carries the short target name when that name
        // is non-empty.
        var line = !adapterOn
            ? BluetoothOffLine
            : waiting
                ? (fresh
                       ? L.F("wwish.seeking.dur", Duration(waitSec))
                       : L.F("wwish.lost.dur", Duration(waitSec)))
                  + (who.Length > 0 ? L.F("wwish.onair.who", who) : L.T("wwish.onair"))
                : linkLost
                    ? L.T("wwish.lost.retry")
                    : L.T("wwish.waiting");
        // The hint repeats the line and adds the connect text only when the adapter is on, then
        // OffHint on a new line.
        var how = adapterOn ? ". " + L.T("wwish.how.connects") : ".";
        return new WheelShade(TitleWaiting, line, line + how + "\n" + OffHint);
    }
}
