/*
 * Feeds phone accelerometer and gyroscope readings into an ImuAggregator and hands out its
 * ImuSecond batches through Drain. Start subscribes to the reading events before asking
 * PhoneMotion to switch each sensor on under the shared name "skill". The accelerometer is
 * required and the gyroscope is optional. Start and Stop run under a lock. Drain reads _on without
 * it and stops the sensors itself if UseSensors was switched off.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Maui.Devices.Sensors;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Источник движения из датчиков телефона через MAUI.Essentials.</summary>
    public sealed class RideMotionMaui : IRideMotion
    {
        private readonly object _gate = new();
        private readonly ImuAggregator _agg = new();
        /// <summary>
        /// One monotonic time base: every reading and every Drain pass seconds from this same
        /// stopwatch to the aggregator.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private const string Who = "skill";

        /// <summary>
        /// _accel and _gyro record which sensors PhoneMotion actually granted, so StopCore releases
        /// only those names.
        /// </summary>
        private bool _on, _accel, _gyro;
        /// <summary>
        /// Limits the start-failure log line to one per instance.
        /// </summary>
        private bool _failLogged;

        public bool Start()
        {
            lock (_gate)
            {
                if (_on) return true;
                if (!SkillPrefs.UseSensors) return false;
                try
                {
                    _agg.Reset();
                    Accelerometer.Default.ReadingChanged += OnAccel;
                    _accel = PhoneMotion.StartAccel(Who);
                    // Without an accelerometer the handler is detached and Start fails; a missing
                    // gyroscope only drops its handler and is noted in the log.
                    if (!_accel)
                    {
                        Accelerometer.Default.ReadingChanged -= OnAccel;
                        return false;
                    }
                    Gyroscope.Default.ReadingChanged += OnGyro;
                    _gyro = PhoneMotion.StartGyro(Who);
                    if (!_gyro) Gyroscope.Default.ReadingChanged -= OnGyro;

                    _on = true;
                    DiagLog.Write("SKILL", "датчики телефона включены" + (_gyro ? "" : " (гироскопа нет)"), false, null);
                    return true;
                }
                catch (System.Exception ex)
                {
                    if (!_failLogged) { _failLogged = true; DiagLog.Write("SKILL", "датчики телефона не включились: " + ex.GetType().Name, false, null); }
                    // Detaches both handlers and releases whichever sensor was granted before the
                    // exception.
                    StopCore();
                    return false;
                }
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (!_on) return;
                StopCore();
                DiagLog.Write("SKILL", "датчики телефона выключены", false, null);
            }
        }

        private void StopCore()
        {
            try { Accelerometer.Default.ReadingChanged -= OnAccel; } catch { }
            try { Gyroscope.Default.ReadingChanged -= OnGyro; } catch { }
            if (_accel) PhoneMotion.StopAccel(Who);
            if (_gyro) PhoneMotion.StopGyro(Who);
            _on = _accel = _gyro = false;
        }

        public IReadOnlyList<ImuSecond> Drain()
        {
            // Checked without the lock; the block below rechecks _on under the lock before
            // stopping.
            if (!_on) return System.Array.Empty<ImuSecond>();
            // Настройка могла выключиться прямо во время поездки: датчики гасим и ничего не отдаем.
            if (!SkillPrefs.UseSensors)
            {
                lock (_gate)
                {
                    if (_on) { StopCore(); DiagLog.Write("SKILL", "датчики телефона выключены в настройках", false, null); }
                }
                return System.Array.Empty<ImuSecond>();
            }
            return _agg.Drain(_clock.Elapsed.TotalSeconds);
        }

        private void OnAccel(object? s, AccelerometerChangedEventArgs e)
        {
            var a = e.Reading.Acceleration;
            _agg.Accel(_clock.Elapsed.TotalSeconds, a.X, a.Y, a.Z);
        }

        private void OnGyro(object? s, GyroscopeChangedEventArgs e)
        {
            var a = e.Reading.AngularVelocity;
            _agg.Gyro(_clock.Elapsed.TotalSeconds, a.X, a.Y, a.Z);
        }
    }
}
