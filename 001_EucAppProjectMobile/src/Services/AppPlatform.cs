/*
 * Maps the MAUI device platform to "android", "ios" or "windows", returning an empty string for
 * other platforms or when reading it throws.
 */
using Microsoft.Maui.Devices;

namespace EucAppProject.Mobile.Services;

internal static class AppPlatform
{
    public static string Current()
    {
        try
        {
            var platform = DeviceInfo.Current.Platform;
            if (platform == DevicePlatform.Android) return "android";
            if (platform == DevicePlatform.iOS) return "ios";
            if (platform == DevicePlatform.WinUI) return "windows";
        }
        catch { }
        return "";
    }
}
