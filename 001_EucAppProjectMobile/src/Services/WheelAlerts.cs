/*
 * Turns each live telemetry snapshot into at most one spoken alert. Tick compares every enabled
 * rule with a value derived from the snapshot and requires the condition to hold continuously for
 * the rule's debounce time. It then picks the highest-priority rule that qualifies and holds it
 * back until its repeat interval has passed since it last spoke. The speed rule goes through
 * SpeedWatch instead, and only when no other rule qualifies. Two dictionaries carry state between
 * calls: when each condition started holding and when each kind last fired. Reset clears both,
 * along with the speed watcher and the implausible-PWM flags.
 */
using System.Globalization;

namespace EucAppProject.Mobile.Services;

public sealed class WheelAlerts
{
    public List<WheelAlertRule> Rules { get; }

    /// <summary>
    /// Read once per Tick, so every debounce and repeat comparison in a call uses the same instant;
    /// replacing it shifts all timing together.
    /// </summary>
    public Func<DateTime> NowUtc { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Below this absolute speed the ride counts as quiet: only rules with IgnoreQuiet are
    /// evaluated, and the speed rule is not checked.
    /// </summary>
    public double QuietBelowKmh { get; set; } = 3.5;

    public SpeedWatch Speed { get; } = new SpeedWatch();

    /// <summary>
    /// Set when a PWM reading fails PwmScale.Plausible, and stays set until Reset; the offending
    /// value is kept in ImplausiblePwmValue.
    /// </summary>
    public bool ImplausiblePwmSeen { get; private set; }

    public double ImplausiblePwmValue { get; private set; }

    /// <summary>
    /// Start of the current unbroken run for each kind whose condition holds; the entry is removed
    /// as soon as the condition stops holding.
    /// </summary>
    private readonly Dictionary<WheelAlertKind, DateTime> _held = new();
    /// <summary>
    /// Time each kind last produced a fire, used for the repeat interval; it survives loss of live
    /// data and is cleared only by Reset.
    /// </summary>
    private readonly Dictionary<WheelAlertKind, DateTime> _spoke = new();

    public WheelAlerts()
    {
        Rules = Defaults();
    }

    /// <summary>
    /// Builds new rule objects on every call, so callers can read defaults without touching live
    /// rules. Priorities fall from 100 to 40 in list order; voltage sag and speed start disabled,
    /// and only PWM critical ignores quiet mode.
    /// </summary>
    public static List<WheelAlertRule> Defaults() => new()
    {
        new WheelAlertRule
        {
            Kind = WheelAlertKind.PwmCritical, Priority = 100, Threshold = 90, DebounceSec = 0, RepeatSec = 5,
            IgnoreQuiet = true,
            Title = L.T("walert.pwm_critical.title"), Unit = "%",
            Note = L.T("walert.pwm_critical.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.PwmWarn, Priority = 90, Threshold = 80, DebounceSec = 1, RepeatSec = 20,
            Title = L.T("walert.pwm_warn.title"), Unit = "%",
            Note = L.T("walert.pwm_warn.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.VoltageSag, Priority = 80, Threshold = 20, DebounceSec = 2, RepeatSec = 60, Enabled = false,
            Title = L.T("walert.voltage_sag.title"), Unit = "В",
            Note = L.T("walert.voltage_sag.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.TempCritical, Priority = 70, Threshold = 70, DebounceSec = 3, RepeatSec = 60,
            Title = L.T("walert.temp_critical.title"), Unit = "°C",
            Note = L.T("walert.temp_critical.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.TempWarn, Priority = 60, Threshold = 60, DebounceSec = 5, RepeatSec = 180,
            Title = L.T("walert.temp_warn.title"), Unit = "°C",
            Note = L.T("walert.temp_warn.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.CellCritical, Priority = 55, Threshold = 3.3, DebounceSec = 3, RepeatSec = 90,
            Title = L.T("walert.cell_critical.title"), Unit = "В/банку",
            Note = L.T("walert.cell_critical.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.CellLow, Priority = 50, Threshold = 3.5, DebounceSec = 5, RepeatSec = 300,
            Title = L.T("walert.cell_low.title"), Unit = "В/банку",
            Note = L.T("walert.cell_low.note"),
        },
        new WheelAlertRule
        {
            Kind = WheelAlertKind.Speed, Priority = 40, Threshold = 40, DebounceSec = 2, RepeatSec = 60, Enabled = false,
            Title = L.T("walert.speed.title"), Unit = "км/ч",
            Note = L.T("walert.speed.note"),
        },
    };

    public WheelAlertRule? Rule(WheelAlertKind k) => Rules.FirstOrDefault(r => r.Kind == k);

    /// <summary>
    /// Returns the alert to speak for this snapshot, or null. maxVoltageSeen only feeds the
    /// voltage-sag value, which is maxVoltageSeen minus the current pack voltage.
    /// </summary>
    public WheelAlertFire? Tick(SvState s, double maxVoltageSeen)
    {
        // With no snapshot or no live data, every hold timer is dropped so debounce starts over
        // when data returns, but last-spoken times are kept.
        if (s == null || !s.HasLive)
        {
            _held.Clear();
            return null;
        }

        var now = NowUtc();
        bool quiet = Math.Abs(s.SpeedKmh) < QuietBelowKmh;

        WheelAlertRule? best = null;
        double bestValue = 0;
        foreach (var r in Rules)
        {
            if (!r.Enabled || r.Kind == WheelAlertKind.Speed) continue;
            // Quiet mode also resets the hold timer, so the condition must hold for its full
            // debounce time again once the wheel speeds up.
            if (quiet && !r.IgnoreQuiet)
            {
                _held.Remove(r.Kind);
                continue;
            }

            double v = ValueFor(r.Kind, s, maxVoltageSeen);
            bool holds = Holds(r, v);
            if (!holds)
            {
                _held.Remove(r.Kind);
                continue;
            }

            // The first tick of a new run starts the timer, and with DebounceSec 0 the rule
            // qualifies on that same tick. Example: PWM warn, with a 1 s debounce, seen at 0 s,
            // 0.5 s and 1 s qualifies only on the third tick.
            if (!_held.TryGetValue(r.Kind, out var since))
            {
                _held[r.Kind] = now;
                since = now;
            }
            if ((now - since).TotalSeconds < r.DebounceSec) continue;

            // Strict greater-than keeps the earlier rule in list order when two priorities tie.
            if (best == null || r.Priority > best.Priority)
            {
                best = r;
                bestValue = v;
            }
        }

        // Speed is evaluated only when nothing else qualified, and SpeedWatch decides on its own
        // when to announce. Its result skips the repeat check below and is not recorded as last
        // spoken.
        if (best == null)
        {
            var speedRule = Rule(WheelAlertKind.Speed);
            if (speedRule != null && speedRule.Enabled && !quiet)
            {
                SpeedSay? fire = Speed.Tick(Math.Abs(s.SpeedKmh), speedRule.Threshold, now);
                if (fire is SpeedSay f)
                    return new WheelAlertFire(WheelAlertKind.Speed, Phrase(WheelAlertKind.Speed, f.Kmh), f.Kmh, speedRule.Priority);
            }
        }

        if (best == null) return null;

        // If the winner spoke too recently, the whole tick returns null, and a lower-priority rule
        // that also qualifies is not offered in its place. The winner's hold timer keeps running,
        // so it can fire as soon as the interval has passed.
        if (_spoke.TryGetValue(best.Kind, out var last))
        {
            if ((now - last).TotalSeconds < EffectiveRepeatSec(best, bestValue)) return null;
        }
        _spoke[best.Kind] = now;
        return new WheelAlertFire(best.Kind, Phrase(best.Kind, bestValue), bestValue, best.Priority);
    }

    /// <summary>
    /// Gives the value each rule compares with its threshold. Voltage sag is the drop from maxVolt
    /// (84 V seen and 62 V now gives 22) and is 0 when maxVolt is not positive or the pack voltage
    /// is not known.
    /// </summary>
    private double ValueFor(WheelAlertKind k, SvState s, double maxVolt) => k switch
    {
        WheelAlertKind.PwmCritical or WheelAlertKind.PwmWarn => PwmFor(s),
        WheelAlertKind.TempCritical or WheelAlertKind.TempWarn => s.TempC,
        WheelAlertKind.CellCritical or WheelAlertKind.CellLow => s.CellVolts,
        WheelAlertKind.Speed => Math.Abs(s.SpeedKmh),
        WheelAlertKind.VoltageSag => maxVolt > 0 && s.PackVoltsKnown ? maxVolt - s.VoltageV : 0,
        _ => 0,
    };

    /// <summary>
    /// PWM rules repeat faster as duty rises. At 96 % the interval is min(RepeatSec, 2), which is 2
    /// s for the critical rule; at 82 % it is min(20, 8) = 8 s for the warning. Other kinds use
    /// RepeatSec unchanged.
    /// </summary>
    public static double EffectiveRepeatSec(WheelAlertRule r, double value)
    {
        if (r.Kind != WheelAlertKind.PwmCritical && r.Kind != WheelAlertKind.PwmWarn) return r.RepeatSec;
        double fast = value >= 95 ? 2 : value >= 90 ? 3 : value >= 85 ? 5 : value >= 80 ? 8 : 12;
        return Math.Min(r.RepeatSec, fast);
    }

    /// <summary>
    /// Cell rules hold at or below the threshold, and a 0 reading never triggers them; all other
    /// kinds hold at or above the threshold.
    /// </summary>
    private static bool Holds(WheelAlertRule r, double value)
    {
        return r.Kind == WheelAlertKind.CellCritical || r.Kind == WheelAlertKind.CellLow
            ? value > 0 && value <= r.Threshold
            : value >= r.Threshold;
    }

    /// <summary>
    /// An implausible reading is recorded and replaced with 0, so PWM rules with a positive
    /// threshold do not hold on it.
    /// </summary>
    private double PwmFor(SvState s)
    {
        if (PwmScale.Plausible(s.PwmPercent)) return s.PwmPercent;
        ImplausiblePwmSeen = true;
        ImplausiblePwmValue = s.PwmPercent;
        return 0;
    }

    /// <summary>
    /// PWM, temperature and speed phrases include the value rounded by Round; voltage sag and the
    /// cell rules use fixed text without the value.
    /// </summary>
    public string Phrase(WheelAlertKind k, double v)
    {
        return k switch
        {
            WheelAlertKind.PwmCritical => L.F("voice.walert.pwm_critical", Round(v)),
            WheelAlertKind.PwmWarn => L.F("voice.walert.pwm_warn", Round(v)),
            WheelAlertKind.VoltageSag => L.T("walert.voltage_sag.title"),
            WheelAlertKind.TempCritical => L.F("voice.walert.temp_crit", Round(v)),
            WheelAlertKind.TempWarn => L.F("voice.walert.temp_warn", Round(v)),
            WheelAlertKind.CellCritical => L.T("voice.walert.cell_crit"),
            WheelAlertKind.CellLow => L.T("voice.walert.cell_low"),
            WheelAlertKind.Speed => L.F("voice.walert.speed", Round(v)),
            _ => "",
        };
    }

    /// <summary>
    /// Rounds to the nearest integer and writes invariant digits, so 89.6 becomes "90".
    /// </summary>
    private static string Round(double v) => ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture);

    public void Reset()
    {
        Speed.Reset();
        _held.Clear();
        _spoke.Clear();
        ImplausiblePwmSeen = false;
        ImplausiblePwmValue = 0;
    }

    /// <summary>
    /// Null when the kind has not fired since construction or the last Reset; speed fires are never
    /// recorded here.
    /// </summary>
    public DateTime? LastSpoken(WheelAlertKind k) => _spoke.TryGetValue(k, out var t) ? t : null;
}
