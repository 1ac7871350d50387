namespace EucAppProject.Mobile.Services;

/// <summary>
/// После отказа сервера захват БЕЗ снимка не шлёт ничего, пока колесо не уедет
/// дальше rearmM И не пройдёт minIntervalSec — иначе сервер получал бы тот же
/// результат каждый цикл.
/// Чистая, детерминированная, без сети — тестируется без устройства.
/// </summary>
public sealed class CaptureRejectGuard
{
    /// <summary>Минимальный интервал после отказа по умолчанию, с.</summary>
    public const int DefaultMinIntervalSec = 60;

    private readonly double _rearmM;
    private readonly int _minIntervalSec;
    private bool _armedOff;
    private double _lat, _lon;
    private DateTime _atUtc;
    private bool _leftZone;

    public CaptureRejectGuard(double rearmMeters, int minIntervalSec = DefaultMinIntervalSec)
    {
        // The radius has a floor of 1 m and the interval has a floor of 0 s. With 0 s, only
        // leaving the zone is required.
        _rearmM = Math.Max(1.0, rearmMeters);
        _minIntervalSec = Math.Max(0, minIntervalSec);
    }

    public bool IsDisarmed => _armedOff;

    public void NoteReject(double lat, double lon, DateTime nowUtc)
    {
        _armedOff = true;
        // Every new rejection restarts both the distance origin and the time window.
        _lat = lat; _lon = lon; _atUtc = nowUtc;
        _leftZone = false;
    }

    /// <summary>Сброс (новый запуск / успешная отправка / смена цели): снова шлём
    /// по каждому фиксу, как до отказа.</summary>
    public void Reset()
    {
        _armedOff = false;
        _leftZone = false;
    }

    /// <summary>True — слать сейчас. Оба условия обязательны: зона отъехала на
    /// rearmM (хотя бы однажды после отказа) И прошли minIntervalSec.</summary>
    public bool Allow(double lat, double lon, DateTime nowUtc)
    {
        if (!_armedOff)
            return true;
        // _leftZone latches. Once the rider has left the zone, coming back inside does not cancel
        // it, and only the time condition still blocks.
        if (DistanceM(_lat, _lon, lat, lon) > _rearmM)
            _leftZone = true;
        bool timeOk = (nowUtc - _atUtc).TotalSeconds >= _minIntervalSec;
        if (_leftZone && timeOk)
        {
            // The guard disarms itself on the first allowed send, so the next call returns true at
            // once until the next NoteReject.
            _armedOff = false;
            return true;
        }
        return false;
    }

    /// <summary>Человеку: почему пока молчим (пустая строка, если уже шлём).</summary>
    public string Why(double lat, double lon, DateTime nowUtc)
    {
        if (!_armedOff)
            return "";
        double d = DistanceM(_lat, _lon, lat, lon);
        // Seconds are truncated toward zero, so the remaining wait shown can be up to one second
        // shorter than the true wait.
        int sec = Math.Max(0, _minIntervalSec - (int)(nowUtc - _atUtc).TotalSeconds);
        if (!_leftZone && d <= _rearmM)
            return $"после отказа: отъедь ещё {_rearmM - d:F0} м";
        if (sec > 0)
            return $"после отказа: жду {sec} с";
        return "";
    }

    public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // This is the haversine distance on a sphere with a radius of 6371 km.
        return 2 * 6371000.0 * Math.Asin(Math.Sqrt(a));
    }
}
