using EucAppProject.Mobile.Controls;
using EucAppProject.Shared;
using System.Globalization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// The garage FORM'S reading of the weight field (§rule.editor_working_state): what is
/// SHOWN (converted out of kg — one decimal in metric, whole units in imperial) and
/// what an edit MEANS on save.
///
/// The rule this guards: the field is converted output, so a save that re-parses the shown
/// value writes back a rounded rendering and destroys the rider's value. An untouched field
/// is never re-saved, and "left as shown" is a separate fact from "emptied" — see
/// <see cref="Verdict.Unchanged"/> vs <see cref="Verdict.Clear"/>.
/// </summary>
public static class WeightInput
{
    /// <summary>Renders a kg value for the entry box — numeric only, no unit letter.</summary>
    public static string Shown(double? kg, UnitSystem u)
    {
        // No stored weight shows as an empty box, which Decide then treats as unchanged.
        if (kg is not double v) return "";
        if (u == UnitSystem.Imperial)
        {
            var (x, _) = UnitsRule.SettingImperial(UnitKind.Weight, v);
            // Imperial shows whole units only; metric keeps one decimal and drops a trailing zero,
            // so 72.0 shows as 72.
            return x.ToString("0", CultureInfo.InvariantCulture);
        }
        return v.ToString("0.#", CultureInfo.InvariantCulture);
    }

    public enum Verdict { Unchanged, Clear, Save, Range }

    /// <summary>
    /// What the save makes of the weight FIELD. Unchanged = the rider did not edit it, so the
    /// SAVED value must be kept (not cleared!). Clear = they emptied it to blank-out the value.
    /// Save = a new value (kg). Range = present but unreadable or implausible — save is refused.
    /// </summary>
    public static (Verdict Verdict, double Weight) Decide(string? input, string shown, UnitSystem u)
    {
        var raw = Norm(input);
        // This check must run before the empty check: a field shown empty and left empty means
        // unchanged, not clear.
        if (raw == Norm(shown)) return (Verdict.Unchanged, double.NaN);
        if (raw.Length == 0) return (Verdict.Clear, double.NaN);
        // Text that does not parse, and a weight that WeightOk rejects, both fall through to
        // Range.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
        {
            var kg = UnitsRule.FromUser(UnitKind.Weight, n, u);
            if (GarageBook.WeightOk(kg)) return (Verdict.Save, kg);
        }
        return (Verdict.Range, double.NaN);
    }

    /// <summary>
    /// A comma decimal becomes a dot, so "72,5" parses as 72.5 under the invariant culture.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().Replace(',', '.');
}
