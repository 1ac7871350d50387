/*
 * Reports whether foreground location permission is granted without blocking: callers get a cached
 * flag, and at most once a minute a fresh check is posted to the main thread. Until that first
 * check completes, the flag reads false.
 */
using Microsoft.Maui.ApplicationModel;

namespace EucAppProject.Mobile.Services;

/// <summary>«здаёт» автокалибровки времени по спутникам без разрешения на геолокацию.</summary>
public static class DragAutoCalibPermission
{
    private static DateTime _checkedUtc = DateTime.MinValue;
    private static volatile bool _granted;
    private static int _busy;

    /// <summary>Разрешение на геолокацию есть (проверка раз в минуту).</summary>
    public static bool LocationGranted()
    {
        DateTime now = DateTime.UtcNow;
        // Only the caller that swaps _busy from 0 to 1 starts a check, so just one check runs at a
        // time; every other caller reads the cache.
        if ((now - _checkedUtc).TotalSeconds >= 60 && Interlocked.Exchange(ref _busy, 1) == 0)
        {
            _checkedUtc = now;
            try
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try { _granted = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() == Microsoft.Maui.ApplicationModel.PermissionStatus.Granted; }
                    catch { _granted = false; }
                    finally { Interlocked.Exchange(ref _busy, 0); }
                });
            }
            catch { Interlocked.Exchange(ref _busy, 0); }
        }
        return _granted;
    }
}
