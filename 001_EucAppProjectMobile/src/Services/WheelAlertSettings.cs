/*
 * Persists per-wheel and per-alert settings in the platform preferences store and copies them back
 * onto live alert rules. Cell-count overrides and a current-sign flag are stored under keys built
 * from the wheel address. Alert switches and thresholds are stored per alert kind and fall back to
 * the rule's own values when nothing is stored. Apply loads stored values into an alert set,
 * ResetAll erases them and restores defaults, and Step, Range and Format describe how a threshold
 * is edited and shown. Storage errors are swallowed and answered with the fallback value.
 */
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public static class WheelAlertSettings
{
    private const string Prefix = "wheel_alert_";
    /// <summary>
    /// Older global cell-count key, read only through LegacyCells and not tied to any wheel
    /// address.
    /// </summary>
    private const string KeyCells = "wheel_alert_cells";

    public const int CellsMin = 10;
    public const int CellsMax = 120;

    private const string KeyWheelCells = "wheel_cells_";
    private const string KeyCurrentSign = "wheel_cursign_";

    /// <summary>
    /// Returns 0 when WheelCells.LegacyFrom rejects the stored value (key absent, still the legacy
    /// default, or out of range) or when storage throws.
    /// </summary>
    public static int LegacyCells
    {
        get
        {
            try
            {
                return WheelCells.LegacyFrom(Preferences.ContainsKey(KeyCells), Preferences.Get(KeyCells, WheelCells.LegacyDefault));
            }
            catch { return 0; }
        }
    }

    /// <summary>
    /// Keeps only the upper-cased letters and digits of the address, so "ab:12" and "AB-12" both
    /// become "wheel_cells_AB12"; a null address gives the bare prefix.
    /// </summary>
    private static string CellsKey(string? address)
    {
        var sb = new System.Text.StringBuilder(KeyWheelCells);
        var a = (address ?? "").ToUpperInvariant();
        for (int i = 0; i < a.Length; i++)
        {
            char c = a[i];
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns 0 for a blank address, a missing key, a stored value outside WheelCells' valid
    /// range, or a storage error.
    /// </summary>
    public static int ManualCellsFor(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return 0;
        try
        {
            int k = Preferences.Get(CellsKey(address), 0);
            return WheelCells.Valid(k) ? k : 0;
        }
        catch { return 0; }
    }

    public static void SetManualCells(string? address, int cells)
    {
        if (string.IsNullOrWhiteSpace(address)) return;
        try
        {
            // Any invalid count, including 0, deletes the key, which is how a manual override is
            // cleared.
            if (WheelCells.Valid(cells))
                Preferences.Set(CellsKey(address), cells);
            else
                Preferences.Remove(CellsKey(address));
        }
        catch { }
    }

    /// <summary>
    /// Uses the same normalisation as CellsKey under the sign prefix, so both settings for one
    /// wheel share the same address part.
    /// </summary>
    private static string SignKey(string? address)
    {
        var sb = new System.Text.StringBuilder(KeyCurrentSign);
        var a = (address ?? "").ToUpperInvariant();
        for (int i = 0; i < a.Length; i++)
        {
            char c = a[i];
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns 1 for a blank address, a missing key or a storage error; a stored value is passed
    /// through CurrentSignRule.Valid before it is returned.
    /// </summary>
    public static int CurrentSignFor(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return 1;
        try { return CurrentSignRule.Valid(Preferences.Get(SignKey(address), 1)); }
        catch { return 1; }
    }

    public static void SetCurrentSign(string? address, int sign)
    {
        if (string.IsNullOrWhiteSpace(address)) return;
        try
        {
            // Only a negative sign is stored, and always as -1; zero or a positive sign removes
            // the key, so later reads fall back to 1.
            if (sign < 0) Preferences.Set(SignKey(address), -1);
            else Preferences.Remove(SignKey(address));
        }
        catch { }
    }

    /// <summary>
    /// These keys embed the enum's numeric value, so renumbering WheelAlertKind would detach stored
    /// switches and thresholds from their kinds.
    /// </summary>
    private static string OnKey(WheelAlertKind k) => Prefix + ((int)k) + "_on";
    private static string ValKey(WheelAlertKind k) => Prefix + ((int)k) + "_val";

    /// <summary>
    /// Falls back to the rule's current Enabled value when nothing is stored or storage throws.
    /// </summary>
    public static bool IsEnabled(WheelAlertRule r)
    {
        try { return Preferences.Get(OnKey(r.Kind), r.Enabled); }
        catch { return r.Enabled; }
    }

    public static void SetEnabled(WheelAlertKind k, bool on)
    {
        try { Preferences.Set(OnKey(k), on); }
        catch { }
    }

    /// <summary>
    /// Uses the same fallback as IsEnabled, returning the rule's current Threshold.
    /// </summary>
    public static double GetThreshold(WheelAlertRule r)
    {
        try { return Preferences.Get(ValKey(r.Kind), r.Threshold); }
        catch { return r.Threshold; }
    }

    public static void SetThreshold(WheelAlertKind k, double v)
    {
        try { Preferences.Set(ValKey(k), v); }
        catch { }
    }

    /// <summary>
    /// Overwrites Enabled and Threshold on each rule in place; kinds with nothing stored keep their
    /// values, because both getters fall back to the rule itself.
    /// </summary>
    public static void Apply(WheelAlerts? alerts)
    {
        if (alerts == null) return;
        foreach (var r in alerts.Rules)
        {
            r.Enabled = IsEnabled(r);
            r.Threshold = GetThreshold(r);
        }
    }

    /// <summary>
    /// Deletes both keys for every enum value, even kinds with no rule. When an alert set is given,
    /// it then copies Enabled and Threshold from a fresh Defaults() list onto matching rules; a
    /// rule whose kind has no default is left unchanged.
    /// </summary>
    public static void ResetAll(WheelAlerts? alerts = null)
    {
        try
        {
            foreach (WheelAlertKind k in Enum.GetValues(typeof(WheelAlertKind)))
            {
                Preferences.Remove(OnKey(k));
                Preferences.Remove(ValKey(k));
            }
        }
        catch { }
        if (alerts == null) return;
        var defaults = WheelAlerts.Defaults();
        foreach (var r in alerts.Rules)
        {
            var d = defaults.FirstOrDefault(x => x.Kind == r.Kind);
            if (d == null) continue;
            r.Enabled = d.Enabled;
            r.Threshold = d.Threshold;
        }
    }

    /// <summary>
    /// Editing increment: 0.05 for the per-cell voltage unit used by the two cell rules, and 1 for
    /// every other unit.
    /// </summary>
    public static double Step(WheelAlertRule r) => r.Unit switch
    {
        "В/банку" => 0.05,
        "В" => 1.0,
        _ => 1.0,
    };

    /// <summary>
    /// Threshold span per kind for the editor; kinds not listed get 0 to 100.
    /// </summary>
    public static (double Min, double Max) Range(WheelAlertRule r) => r.Kind switch
    {
        WheelAlertKind.PwmCritical => (50, 100),
        WheelAlertKind.PwmWarn => (30, 100),
        WheelAlertKind.VoltageSag => (5, 60),
        WheelAlertKind.TempCritical => (40, 110),
        WheelAlertKind.TempWarn => (30, 100),
        WheelAlertKind.CellCritical => (2.8, 3.8),
        WheelAlertKind.CellLow => (3.0, 4.0),
        WheelAlertKind.Speed => (5, 100),
        _ => (0, 100),
    };

    /// <summary>
    /// Per-cell values show two decimals in the current culture, so 3.3 becomes "3.30" or "3,30"
    /// followed by the unit; other values are rounded to a whole number, so 79.6 % becomes "80 %".
    /// </summary>
    public static string Format(WheelAlertRule r, double v)
    {
        return r.Unit == "В/банку"
            ? v.ToString("F2", System.Globalization.CultureInfo.CurrentCulture) + " " + r.Unit
            : ((int)Math.Round(v)) + " " + r.Unit;
    }
}
