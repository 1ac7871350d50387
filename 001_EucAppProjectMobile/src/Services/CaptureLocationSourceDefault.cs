using Microsoft.Maui.Devices.Sensors;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Источник фиксов по умолчанию: системный Geolocation одиночным опросом с
/// периодом minTimeMs (не чаще раза в секунду). Всегда один провайдер (ОС сама
/// выбирает лучший действующий), поэтому режим всех источников не поддерживается.
/// </summary>
public sealed class CaptureLocationSourceDefault : ICaptureLocationSource
{
    /// <summary>Фоновый опрос пишет последний фикс, TryGetLatest читает —
    /// под одной блокировкой.</summary>
    private readonly object _lock = new object();
    private System.Threading.CancellationTokenSource? _cts;
    private double _lat, _lon;
    private double? _acc;
    private long _stampMs;
    private bool _has;

    public bool SupportsAllSources => false;

    public bool Start(bool allSources, int minTimeMs)
    {
        Stop();
        // _has is cleared outside the lock. Until a new fix arrives, TryGetLatest reports no fix
        // instead of returning a position from the previous run.
        _has = false;
        var cts = new System.Threading.CancellationTokenSource();
        // The loop captures its own cts and not the field, so a later Start or Stop cancels
        // exactly this loop.
        _cts = cts;
        // The poll period has a floor of one second. For example, minTimeMs 200 still polls every
        // 1000 ms.
        int period = Math.Max(1000, minTimeMs);
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The request timeout is the period minus 200 ms, with a floor of 1500 ms. A
                    // period of 5000 gives 4800 ms. At the 1000 ms floor the timeout is 1500 ms,
                    // so a slow fix can stretch a cycle past the period.
                    var loc = await Geolocation.GetLocationAsync(new GeolocationRequest(
                        GeolocationAccuracy.Best,
                        TimeSpan.FromMilliseconds(Math.Max(1500, period - 200))));
                    if (loc != null)
                    {
                        lock (_lock)
                        {
                            _lat = loc.Latitude; _lon = loc.Longitude;
                            _acc = loc.Accuracy;
                            // The stamp uses the monotonic TickCount64, so the reported age does
                            // not jump when the wall clock changes.
                            _stampMs = Environment.TickCount64; _has = true;
                        }
                    }
                }
                catch { /* нет фикса/сети; следующая попытка по таймеру (CA1031) */ }
                // Cancellation is only seen during the delay or at the loop check. A
                // GetLocationAsync call that is already running finishes first and may still write
                // one fix.
                try { await System.Threading.Tasks.Task.Delay(period, cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        }, cts.Token);
        return true;
    }

    public void Stop()
    {
        var c = _cts; _cts = null;
        try { c?.Cancel(); c?.Dispose(); }
        catch { /* уже отменён — останов идемпотентен (CA1031) */ }
    }

    public bool TryGetLatest(out double lat, out double lon,
        out double? accuracyM, out long ageMs)
    {
        lock (_lock)
        {
            lat = _lat; lon = _lon; accuracyM = _acc;
            // With no fix, the age is long.MaxValue so that any freshness check fails.
            ageMs = _has ? Environment.TickCount64 - _stampMs : long.MaxValue;
            return _has;
        }
    }

    public string Describe() => L.T("w8d.gps.single_shot");
}
