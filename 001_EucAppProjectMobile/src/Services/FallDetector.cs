/*
 * Detects a likely fall from phone sensors and a GPS speed feed. Each accelerometer reading goes
 * into a five-sample ring, and the second-largest magnitude is compared against the impact
 * threshold, which is lowered for a few seconds after a gyroscope spike. In Normal, an impact that
 * passes the cooldown, the minimum ride speed and, for thresholds below 6g, the recent free-fall
 * dip check starts Observing. During Observing, FeedSpeed passes GPS speeds to FallResumeRule, and
 * a confirmed resume returns to Normal. The window's expiry is checked only when an accelerometer
 * reading arrives: no GPS speed during the window cancels, otherwise EnterAlarm raises
 * FallSuspected, or in test mode only logs. Resolve ends any state and starts a 60-second
 * cooldown.
 */
using System.Numerics;
using Microsoft.Maui.Devices.Sensors;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Двухступенчатый детектор падения:
/// 1) <b>Удар</b> — второй по величине модуль ускорения среди последних замеров пробил
///    <see cref="FallAlertSettings.ImpactThresholdG"/> (при низком пороге перед ним нужен ещё провал ускорения);
/// 2) <b>Наблюдение</b> — если перед ударом скорость была не ниже <see cref="FallAlertSettings.MinRideSpeedKmh"/>,
///    в течение <see cref="FallAlertSettings.ObserveWindowSeconds"/>с смотрится скорость;
/// 3) <b>Решение</b> — поездка возобновилась → отбой;
///    GPS-скорости за окно не было → отбой;
///    иначе → тревога.
/// </summary>
public sealed class FallDetector
{
    /// <summary>
    /// Alarm lasts until Resolve, Stop or Start's Reset; the accelerometer and gyroscope handlers
    /// ignore readings while in it.
    /// </summary>
    public enum State { Normal, Observing, Alarm }
    public State Current { get; private set; } = State.Normal;

    /// <summary>
    /// Raised once per entry into Alarm; an exception thrown by a handler is swallowed.
    /// </summary>
    public event EventHandler? FallSuspected;   // поднята тревога → запускать отправку
    public bool IsRunning { get; private set; }

    private DateTime _impactTimeUtc;
    private double   _speedBeforeImpactKmh;
    private double   _lastSpeedKmh;
    private bool     _gyroSpike;
    private int      _magIdx;
    /// <summary>
    /// Set by any GPS reading during Observing, even a slow one; it tells a rider who stopped apart
    /// from a missing GPS feed.
    /// </summary>
    private bool     _sawSpeedInWindow;
    private double   _observePeakG;

    // ── калибровка ───────────────────────────────────────────────────────
    private const double FreeFallG    = 0.6;   // «состояние свободного падения»
    /// <summary>
    /// Checked only when the configured impact threshold is below 6g.
    /// </summary>
    private const double FreeFallWindowSec = 1.5;   // за сколько сек до удара искать этот провал
    /// <summary>
    /// After Resolve or a test-mode alarm, impacts within this many seconds are ignored.
    /// </summary>
    private const double CooldownSec  = 60;

    // ── гироскоп: после всплеска вращения порог удара ──────────────────
    // на GyroSpikeWindowSec с снижается до 80 %
    private const double GyroSpikeRadPerSec = 3.5;
    /// <summary>
    /// For example, a 4.5g threshold drops to 3.6g for 3 seconds after a spike.
    /// </summary>
    private const double GyroSpikeWindowSec = 3;

    // ── датчики ──────────────────────────────────────────────────────────
    private const string MotionUser = "fall";

    public void Start()
    {
        // A repeated Start does nothing; when the detector is disabled, no handlers are attached
        // and IsRunning stays false.
        if (IsRunning) return;
        if (!FallAlertSettings.DetectorEnabled)
        {
            return;
        }
        // Resets before subscribing, so the ring holds resting values before the first reading
        // arrives.
        Reset();
        try
        {
            if (Accelerometer.Default.IsSupported)
            {
                Accelerometer.Default.ReadingChanged += OnAccelChanged;
                PhoneMotion.StartAccel(MotionUser);
            }
            if (FallAlertSettings.UseGyroscope && Gyroscope.Default.IsSupported)
            {
                Gyroscope.Default.ReadingChanged += OnGyroChanged;
                PhoneMotion.StartGyro(MotionUser);
            }
            IsRunning = true;
            DiagLog.Write("FALL", "детектор запущен");
        }
        catch (Exception ex)
        {
            DiagLog.Write("FALL", $"старт не удался: {ex.Message}");
            // Detaches whatever was attached before the failure; removing a handler that was never
            // added is harmless.
            StopSensors();
            IsRunning = false;
        }
    }

    public void Stop()
    {
        StopSensors();
        IsRunning = false;
        Reset();
        DiagLog.Write("FALL", "детектор остановлен");
    }

    private void StopSensors()
    {
        try { Accelerometer.Default.ReadingChanged -= OnAccelChanged; } catch { }
        PhoneMotion.StopAccel(MotionUser);
        try { Gyroscope.Default.ReadingChanged -= OnGyroChanged; } catch { }
        PhoneMotion.StopGyro(MotionUser);
    }

    /// <summary>
    /// The mute deadline, free-fall and gyro timestamps and the last GPS speed are not cleared, so
    /// a cooldown survives Stop and Start.
    /// </summary>
    private void Reset()
    {
        Current = State.Normal;
        _impactTimeUtc = default;
        _speedBeforeImpactKmh = 0;
        _gyroSpike = false;
        _magIdx = 0;
        // Filling with 1g keeps the second peak at resting gravity until real readings arrive.
        for (int i = 0; i < _magWindow.Length; i++) _magWindow[i] = 1.0;   // в покое — 1g, не 0
    }

    // ── сигнал скорости от GPS ───────────────────────────────────────────
    public void FeedSpeed(double speedKmh)
    {
        // Stored in every state; the accelerometer handler treats this latest value as the speed
        // before an impact, however old it is.
        _lastSpeedKmh = speedKmh;
        if (Current != State.Observing) return;

        _sawSpeedInWindow = true;

        var resumeKmh = FallAlertSettings.ResumeSpeedKmh;
        var elapsed   = (DateTime.UtcNow - _impactTimeUtc).TotalSeconds;

        // Одного быстрого замера мало — условия см. FallResumeRule.
        if (_resume.Feed(elapsed, speedKmh, resumeKmh, FallAlertSettings.ObserveWindowSeconds))
        {
            DiagLog.Write("FALL", $"поездка возобновлена ({speedKmh:F0} км/ч ≥ {resumeKmh:F0}, " +
                                  $"замеров подряд {_resume.Streak}) — отбой");
            FallAlertSettings.LastEvent = $"{DateTime.Now:HH:mm} пик {_observePeakG:F1}g — поехал дальше, отбой";
            // No cooldown here, so the next impact can start a new observation.
            Current = State.Normal;
        }
    }

    // ── события акселерометра ────────────────────────────────────────────
    private readonly double[] _magWindow = new double[5];   // последние замеры |a|, Gs
    private DateTime _freeFallSeenUtc = DateTime.MinValue;
    private DateTime _muteUntilUtc    = DateTime.MinValue;
    private readonly FallResumeRule _resume = new();
    private DateTime _gyroSpikeUtc = DateTime.MinValue;

    private void OnAccelChanged(object? sender, AccelerometerChangedEventArgs e)
    {
        var r = e.Reading.Acceleration;
        // Magnitude in g, so a phone lying still reads about 1.
        var mag = Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z);

        // кольцо из замеров — удар виден на любом из них, а не первым пришедшим
        _magWindow[_magIdx] = mag;
        _magIdx = (_magIdx + 1) % _magWindow.Length;
        double peak1 = 0, peak2 = 0;
        foreach (var v in _magWindow)
        {
            // Keeps the two largest values; a value equal to the maximum becomes the second peak.
            // A ring of {1, 1, 9, 1, 1} gives 1, no impact; {1, 6, 9, 1, 1} gives 6.
            if (v > peak1) { peak2 = peak1; peak1 = v; }
            else if (v > peak2) peak2 = v;
        }
        var peakG = peak2;   // второй максимум: одиночный выброс ударом не считается

        // Uses the raw reading, not the ring, and is recorded in every state.
        if (mag < FreeFallG) _freeFallSeenUtc = DateTime.UtcNow;

        switch (Current)
        {
            case State.Normal:
                if (IsImpact(peakG))
                {
                    var now = DateTime.UtcNow;
                    // The cooldown is checked only after the peak already counts as an impact.
                    if (now < _muteUntilUtc) break;

                    var minSpeed = FallAlertSettings.MinRideSpeedKmh;
                    // With the default 8 km/h and a last GPS speed of 5, the impact is dropped; a
                    // setting of 0 skips this check.
                    if (minSpeed > 0 && _lastSpeedKmh < minSpeed)
                    {
                        DiagLog.Write("FALL", $"удар {peakG:F1}g проигнорирован: скорость {_lastSpeedKmh:F0} < {minSpeed:F0} км/ч");
                        break;
                    }

                    // при низком пороге удар без предшествующего провала ускорения — скорее кочка
                    if (FallAlertSettings.ImpactThresholdG < 6.0)
                    {
                        // With a 4.5g threshold and the last dip 2 s ago, the impact is rejected.
                        if ((now - _freeFallSeenUtc).TotalSeconds > FreeFallWindowSec)
                        {
                            DiagLog.Write("FALL", $"удар {peakG:F1}g проигнорирован: не было провала ускорения (похоже на кочку)");
                            break;
                        }
                    }

                    _impactTimeUtc = now;
                    _speedBeforeImpactKmh = _lastSpeedKmh;
                    _gyroSpike = false;
                    _sawSpeedInWindow = false;
                    _resume.Reset();
                    _observePeakG = peakG;
                    Current = State.Observing;
                    // Counts observations started, not alarms raised.
                    FallAlertSettings.TriggerCount++;
                    DiagLog.Write("FALL", $"удар: пик {peakG:F1}g, скорость до {_speedBeforeImpactKmh:F0} км/ч — наблюдаем");
                }
                break;

            case State.Observing:
                // Read on every reading, so a changed setting takes effect during an observation
                // already under way.
                var window = FallAlertSettings.ObserveWindowSeconds;
                var elapsed = (DateTime.UtcNow - _impactTimeUtc).TotalSeconds;
                // после недавней быстрой езды тревогу ещё придерживаем — см. FallResumeRule.HoldAlarm
                if (elapsed >= window && !_resume.HoldAlarm(elapsed, window))
                {
                    if (!_sawSpeedInWindow)
                    {
                        DiagLog.Write("FALL", "окно истекло, но GPS-скорости не было ни разу — тревогу не поднимаем");
                        FallAlertSettings.LastEvent = $"{DateTime.Now:HH:mm} пик {_observePeakG:F1}g — нет данных GPS, тревога отменена";
                        Current = State.Normal;   // без Mute: пусть следующий удар отработает
                        _gyroSpike = false;
                        break;
                    }
                    EnterAlarm(peakG: _observePeakG);
                }
                break;

            case State.Alarm:
                break;
        }
    }

    /// <summary>
    /// Удар — пик не ниже порога. В течение <see cref="GyroSpikeWindowSec"/>с после
    /// всплеска вращения порог снижен до 80 %.
    /// </summary>
    private bool IsImpact(double peakG)
    {
        var threshold = FallAlertSettings.ImpactThresholdG;
        // The spike time starts at DateTime.MinValue, so there is no reduction before the first
        // spike.
        if ((DateTime.UtcNow - _gyroSpikeUtc).TotalSeconds <= GyroSpikeWindowSec)
            threshold *= 0.8;
        return peakG >= threshold;
    }

    private void EnterAlarm(double peakG)
    {
        DiagLog.Write("FALL", $"ТРЕВОГА: поездка не возобновлена после удара " +
                              $"(пик удара {peakG:F1}g, скорость до {_speedBeforeImpactKmh:F0} км/ч, кувырок={_gyroSpike})");
        FallAlertSettings.LastEvent = $"{DateTime.Now:HH:mm} пик {_observePeakG:F1}g, скорость до {_speedBeforeImpactKmh:F0} км/ч — ТРЕВОГА";
        if (FallAlertSettings.TestMode)
        {
            // Тестовый режим: тревога записана в журнал, но не поднята — ни предупреждения, ни отправки.
            DiagLog.Write("FALL", "тихий режим: тревога записана, но не поднята");
            Current = State.Normal;
            _gyroSpike = false;
            _muteUntilUtc = DateTime.UtcNow.AddSeconds(CooldownSec);
            // Reset leaves the mute deadline set just above in place, so the cooldown still
            // applies.
            Reset();
            return;
        }
        Current = State.Alarm;
        // If a handler throws, the state stays Alarm.
        try { FallSuspected?.Invoke(this, EventArgs.Empty); } catch { }
    }

    // ── гироскоп ─────────────────────────────────────────────────────────
    private void OnGyroChanged(object? sender, GyroscopeChangedEventArgs e)
    {
        var w = e.Reading.AngularVelocity;
        var rate = Math.Sqrt(w.X * w.X + w.Y * w.Y + w.Z * w.Z);
        // Spikes during Alarm are ignored, so they cannot lower the threshold for a later impact.
        if (rate >= GyroSpikeRadPerSec && Current is State.Normal or State.Observing)
        {
            _gyroSpike = true;
            _gyroSpikeUtc = DateTime.UtcNow;
        }
    }

    public void Resolve()
    {
        // Callable from any state; it always starts the cooldown, even when no alarm was raised.
        if (Current == State.Alarm) DiagLog.Write("FALL", "тревога снята пользователем");
        Current = State.Normal;
        _gyroSpike = false;
        _muteUntilUtc = DateTime.UtcNow.AddSeconds(CooldownSec);
        Reset();
    }
}
