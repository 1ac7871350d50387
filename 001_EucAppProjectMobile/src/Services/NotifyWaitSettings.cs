/*
 * Stores the notify-wait on/off flag in MAUI Preferences; default off.
 */
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public static class NotifyWaitSettings
{
    private const string KEnabled = "notify_wait_enabled";
    public static bool Enabled { get => Preferences.Get(KEnabled, false); set => Preferences.Set(KEnabled, value); }
}
