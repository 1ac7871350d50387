using System;
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Частота опроса голоса: раз в секунду, когда озвучка включена или хаб занят,
/// иначе раз в 30 с.
/// </summary>
public static class VoiceTickRule
{
    public const int ActiveMs = 1000;
    public const int IdleMs = 30000;

    public static int PeriodMs(bool voiceEnabled, bool hubBusy)
        => (voiceEnabled || hubBusy) ? ActiveMs : IdleMs;
}

/// <summary>
/// Кривая напряжение → проценты для одной баночки Li-Ion, с линейной
/// интерполяцией между точками таблицы.
/// </summary>
public static class BatteryCurve
{
    /// <summary>
    /// Ordered from high to low voltage, and both loops rely on that order. The percentage falls
    /// monotonically, from 100 at 4.20 V to 0 at 3.30 V.
    /// </summary>
    private static readonly (double V, double Pct)[] Table = {
        (4.20, 100), (4.15, 92.4), (4.10, 86.0), (4.05, 80.7), (4.00, 76.2),
        (3.95, 71.7), (3.90, 66.8), (3.85, 61.3), (3.80, 55.9), (3.75, 50.8),
        (3.70, 46.1), (3.65, 41.2), (3.60, 36.1), (3.55, 31.0), (3.50, 26.0),
        (3.45, 20.0), (3.40, 14.0), (3.35, 7.0),  (3.30, 0.0),
    };

    /// <summary>Процент по напряжению одной баночки (В). NaN или 0 — 0.</summary>
    public static double PercentFromCell(double cellVolts)
    {
        if (double.IsNaN(cellVolts) || cellVolts <= 0) return 0;
        if (cellVolts >= Table[0].V) return 100;
        if (cellVolts <= Table[^1].V) return 0;
        for (int i = 0; i < Table.Length - 1; i++)
        {
            var hi = Table[i];
            var lo = Table[i + 1];
            // Inclusive on both ends, so a voltage that sits exactly on a table point matches the
            // first pair that holds it; both pairs give the same value.
            if (cellVolts <= hi.V && cellVolts >= lo.V)
            {
                // Example: 3.725 V lies between 3.75 (50.8) and 3.70 (46.1), so t = 0.5 and the
                // result is 48.45.
                double t = (cellVolts - lo.V) / (hi.V - lo.V);
                return lo.Pct + t * (hi.Pct - lo.Pct);
            }
        }
        return 0;
    }

    /// <summary>
    /// Процент по напряжению сборки: напряжение делится на число баночек.
    /// Число баночек 0 или меньше — 0.
    /// </summary>
    public static double Percent(double packVolts, int cellCount)
        => cellCount <= 0 ? 0 : PercentFromCell(packVolts / cellCount);

    /// <summary>Напряжение баночки при проценте — обратная кривая.</summary>
    public static double CellVoltsFor(double percent)
    {
        percent = System.Math.Clamp(percent, 0, 100);
        for (int i = 0; i < Table.Length - 1; i++)
        {
            var hi = Table[i];
            var lo = Table[i + 1];
            // 100 matches the first pair and 0 matches the last, so after clamping the fallback
            // return is not reached by any number.
            if (percent <= hi.Pct && percent >= lo.Pct)
            {
                double span = hi.Pct - lo.Pct;
                // The guard covers a pair of points with equal percentages, which would otherwise
                // divide by zero.
                return span <= 0 ? lo.V : lo.V + (percent - lo.Pct) / span * (hi.V - lo.V);
            }
        }
        return Table[^1].V;
    }
}

/// <summary>
/// Напряжение без нагрузки: самое высокое напряжение за последние
/// <see cref="WindowSeconds"/> секунд среди опросов, где ток по модулю
/// не больше <see cref="QuietAmps"/>.
/// </summary>
public sealed class RestingVoltage
{
    public double QuietAmps { get; set; } = 3.0;
    public int WindowSeconds { get; set; } = 60;

    private readonly List<(DateTime T, double V)> _quiet = new();
    private double _last;

    public double Value => _last;
    public bool HasValue => _last > 0;

    public void Add(double volts, double amps, DateTime nowUtc)
    {
        if (volts <= 0) return;
        // Only readings taken at low current count, because voltage sags under load.
        if (System.Math.Abs(amps) <= QuietAmps) _quiet.Add((nowUtc, volts));
        var cutoff = nowUtc.AddSeconds(-WindowSeconds);
        for (int i = _quiet.Count - 1; i >= 0; i--)
            if (_quiet[i].T < cutoff) _quiet.RemoveAt(i);
        if (_quiet.Count > 0)
        {
            // The value is the maximum inside the window, not the latest reading, so a brief dip
            // after load does not lower it.
            double m = _quiet[0].V;
            foreach (var (_, v) in _quiet) if (v > m) m = v;
            _last = m;
            return;
        }
        // Тихих опросов в окне нет — старое значение остаётся, а пока его нет, берётся текущее.
        if (_last <= 0) _last = volts;
    }

    public void Reset()
    {
        _quiet.Clear();
        _last = 0;
    }
}

/// <summary>Заглушка для платформ без настроек оптимизации батареи.</summary>
public sealed class BatteryOptimizationNoop : IBatteryOptimization
{
    public bool IsSupported => false;
    public bool IsIgnoringBatteryOptimizations() => true;
    public void RequestIgnore() {}
    public void OpenBatterySettings() {}
    public string VendorName => "";
    public bool HasVendorAutostart => false;
    public void OpenVendorAutostartSettings() {}
}
