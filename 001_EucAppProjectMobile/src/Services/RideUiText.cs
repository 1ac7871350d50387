/*
 * Builds the short texts of the ride screen: header title, online badge, polling delay, update
 * banner, elapsed clock, and the title and detail pairs of the broadcast and capture cards. All
 * wording comes from L keys; the methods only choose which key applies.
 */
using System;

namespace EucAppProject.Mobile.Services;

public static class RideUiText
{
    public const string AppTitle = "EUC Community";

    public const int OnlineEverySec = 60;

    public const int OnlineRetrySec = 5;

    public static string HeaderTitle(string? nick) =>
        string.IsNullOrWhiteSpace(nick) ? AppTitle : nick!.Trim();

    public static string? OnlineBadge(int? others) =>
        others is > 0 ? (others > 99 ? "99+" : others.ToString()) : null;

    /// <summary>
    /// Polls every 60 s once the count is known, and retries after 5 s while it is not.
    /// </summary>
    public static int OnlineNextSec(bool known) => known ? OnlineEverySec : OnlineRetrySec;

    public static string UpdateBanner(string latest) => L.F("rideui.update.banner", latest);

    public static string Elapsed(TimeSpan t)
    {
        // Negative spans show as 0:00. From one hour up, hours are added: 3725 s gives "1:02:05"
        // and 125 s gives "2:05".
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes}:{t.Seconds:00}";
    }

    public static TimeSpan? Since(DateTime? startedUtc, DateTime nowUtc) =>
        startedUtc is { } s ? nowUtc - s : null;

    public static string CardNeedsSignIn => L.T("rideui.signin.card");

    public static (string title, string detail) Broadcast(bool on, bool busy, TimeSpan? elapsed, bool signedIn = true)
    {
        // While busy, the detail says stopping if the broadcast is on and starting if it is off.
        if (busy) return (L.T("rideui.broadcast.title"), on ? L.T("rideui.stopping") : L.T("rideui.starting"));
        if (!on) return (L.T("rideui.broadcast.start"), signedIn ? L.T("rideui.broadcast.off") : CardNeedsSignIn);
        string detail = elapsed is { } t ? L.F("rideui.broadcast.air", RideUiText.Elapsed(t)) : L.T("rideui.broadcast.air.short");
        return (L.T("rideui.broadcast.on"), detail);
    }

    public static (string title, string detail) Capture(bool running, bool paused, bool busy, TimeSpan? elapsed, bool signedIn = true)
    {
        if (busy) return (L.T("rideui.capture.title"), running ? L.T("rideui.stopping") : L.T("rideui.starting"));
        // When not running, signed-out users see the sign-in card text instead of the hint.
        if (!running) return (L.T("rideui.capture.start"), signedIn ? L.T("rideui.capture.hint") : CardNeedsSignIn);
        // A known elapsed time is added with a leading space; an unknown one adds nothing.
        string about = elapsed is { } t ? " " + RideUiText.Elapsed(t) : "";
        return paused ? (L.T("rideui.capture.paused"), L.F("rideui.capture.pause", about)) : (L.T("rideui.capture.running"), L.F("rideui.capture.run", about));
    }
}
