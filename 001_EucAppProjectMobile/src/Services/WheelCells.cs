/*
 * Works out how many series cells a wheel battery has and renders that count for the UI and the
 * log. Resolve takes a manual count, a wheel-reported count whose source may be BMS samples, a
 * count parsed from the Bluetooth name and a legacy stored value, and returns the first valid one
 * in that order. A count is valid only between Min and Max, and 0 means unknown throughout. The
 * remaining helpers turn a count and its source into labels, status lines and journal text.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EucAppProject.Mobile.Services;

public static class WheelCells
{
    public const int LegacyDefault = 40;
    public const int Min = 10;
    public const int Max = 120;
    public const double CellFullVolts = 4.2;
    /// <summary>
    /// Counts offered as quick choices by Choices().
    /// </summary>
    public static readonly int[] Common = { 16, 20, 24, 30, 32, 36, 40, 42 };

    /// <summary>
    /// Case-insensitively matches SV at the start of the name followed by two or three digits and
    /// no further digit; FromBleName treats those digits as a voltage.
    /// </summary>
    private static readonly Regex SvName =
        new Regex(@"^SV(\d{2,3})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool Valid(int cells) => cells >= Min && cells <= Max;

    public static double FullVolts(int cells) => cells * CellFullVolts;

    public static string Count(int cells) => L.N("wcells.count.n", cells);

    /// <summary>
    /// Full-charge voltage with at most one decimal and a comma as separator: 24 cells give 100.8,
    /// shown as "100,8", and 20 cells give "84".
    /// </summary>
    public static string Volts(int cells) =>
        L.Unit(FullVolts(cells).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ','), "wcells.unit.v");

    /// <summary>
    /// Names the adapter check recognises use its own cell lookup. Otherwise the digits of an SV
    /// name are divided by 4.2 and rounded, and the result is kept only if it is in range and
    /// within 1 V of an exact full charge. Example: SV84 gives 20 cells; SV100 gives 23.8, rounded
    /// to 24, and 24 × 4.2 = 100.8 is within 1 V, so the result is 24.
    /// </summary>
    public static int FromBleName(string? name)
    {
        var n = (name ?? "").Trim();
        if (KingsongAdapter.IsKsName(n))
        {
            int ksCells = KingsongAdapter.CellsOf(n);
            return Valid(ksCells) ? ksCells : 0;
        }

        var m = SvName.Match((name ?? "").Trim());
        if (!m.Success) return 0;
        if (!int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int v)) return 0;
        int cells = (int)Math.Round(v / CellFullVolts);
        if (!Valid(cells)) return 0;
        if (Math.Abs(v - cells * CellFullVolts) > 1.0) return 0;
        return cells;
    }

    /// <summary>
    /// Returns the first of the link, scan and stored names that WheelNameGuess does not treat as
    /// nameless, trimmed, or an empty string when none qualifies.
    /// </summary>
    public static string BestName(string? linkName, string? scanName, string? storedName)
    {
        foreach (var c in new[] { linkName, scanName, storedName })
            if (!WheelNameGuess.IsNameless(c)) return c!.Trim();
        return "";
    }

    /// <summary>
    /// A stored value equal to LegacyDefault (40) counts as never set, so a 40 saved under the old
    /// key is ignored.
    /// </summary>
    public static int LegacyFrom(bool keyExists, int stored) =>
        !keyExists || stored == LegacyDefault || !Valid(stored) ? 0 : stored;

    /// <summary>
    /// Manual beats wheel, wheel beats the Bluetooth name, and the name beats legacy. A wheel count
    /// keeps the Bms source only when wheelSource says Bms and is otherwise reported as Wheel.
    /// Example: manual 0, wheel 20 from Bms and name 24 give (20, Bms).
    /// </summary>
    public static (int Cells, CellsSource Source) Resolve(int manual, int wheel, CellsSource wheelSource, int byName, int legacy)
    {
        if (Valid(manual)) return (manual, CellsSource.Manual);
        if (Valid(wheel))
            return (wheel, wheelSource == CellsSource.Bms ? CellsSource.Bms : CellsSource.Wheel);
        if (Valid(byName)) return (byName, CellsSource.BleName);
        if (Valid(legacy)) return (legacy, CellsSource.Legacy);
        return (0, CellsSource.None);
    }

    /// <summary>
    /// Returns 0 when either input is not positive; the negated comparison also rejects a NaN pack
    /// voltage. Example: 84 V against a raw reading of 6720 gives 84 × 1600 / 6720 = 20.
    /// </summary>
    public static double BmsRatioSample(double bmsPackVolts, int liveRawCentiVolts)
    {
        if (!(bmsPackVolts > 0) || liveRawCentiVolts <= 0) return 0;
        return bmsPackVolts * 1600.0 / liveRawCentiVolts;
    }

    public const int BmsSamplesNeeded = 5;
    public const double BmsMaxDeviation = 0.3;

    /// <summary>
    /// Needs at least five positive, finite samples after filtering. Their median is rounded and
    /// accepted only if it is in range and lies within 0.3 of that integer. Example: 19.8, 19.9,
    /// 20.0, 20.1 and 20.2 give a median of 20.0, so 20 cells; a median of 20.5 is rejected.
    /// </summary>
    public static int FromBmsSamples(IReadOnlyList<double>? samples)
    {
        if (samples == null || samples.Count < BmsSamplesNeeded) return 0;
        var clean = samples.Where(x => x > 0 && !double.IsNaN(x) && !double.IsInfinity(x)).OrderBy(x => x).ToList();
        if (clean.Count < BmsSamplesNeeded) return 0;
        // An even count averages the two middle values.
        double median = clean.Count % 2 == 1
            ? clean[clean.Count / 2]
            : (clean[clean.Count / 2 - 1] + clean[clean.Count / 2]) / 2.0;
        int cells = (int)Math.Round(median);
        if (!Valid(cells)) return 0;
        if (Math.Abs(median - cells) > BmsMaxDeviation) return 0;
        return cells;
    }

    public static string SourceText(CellsSource s, string? model = null) => s switch
    {
        CellsSource.Manual => L.T("wcells.src.manual"),
        CellsSource.Wheel => string.IsNullOrWhiteSpace(model)
            ? L.T("wcells.src.wheel")
            : L.F("wcells.src.wheel_named", model.Trim()),
        CellsSource.Bms => L.T("wcells.src.bms"),
        CellsSource.BleName => L.T("wcells.src.ble"),
        CellsSource.Legacy => L.T("wcells.src.legacy"),
        _ => L.T("wcells.src.unknown"),
    };

    /// <summary>
    /// Checks run in order: disconnected, known count, no data yet, scaled readings, percent
    /// supplied by the wheel, then unknown. A valid count is reported even before any data has
    /// arrived.
    /// </summary>
    public static string Status(bool connected, bool hasData, int cells, CellsSource src,
        string? model, bool scaled, bool percentFromWheel)
    {
        if (!connected) return L.T("wcells.status.off");
        if (Valid(cells)) return L.F("wcells.status.now", Count(cells), Volts(cells), SourceText(src, model));
        if (!hasData) return L.T("wcells.status.waiting");
        if (scaled) return L.F("wcells.status.scaled", Named(model));
        if (percentFromWheel) return Why(model) + L.T("wcells.status.percent");
        return Why(model) + L.T("wcells.status.unknown");
    }

    private static string Named(string? model)
        => !string.IsNullOrWhiteSpace(model) ? L.F("wcells.named", model.Trim()) : "";

    public static bool ModelNamed(string? model) => !string.IsNullOrWhiteSpace(model);

    private static string Why(string? model) => model == null || string.IsNullOrWhiteSpace(model)
        ? L.T("wcells.why.unnamed")
        : L.F("wcells.why.named", model.Trim());

    /// <summary>
    /// Builds log text from fixed strings and appends the model after the protocol when one is
    /// named; SourceText gets a null model so the name does not appear twice.
    /// </summary>
    public static string JournalLine(int cells, CellsSource src, string? model, string protocol)
    {
        var named = string.IsNullOrWhiteSpace(model) ? "" : ", модель «" + model!.Trim() + "»";
        if (Valid(cells)) return "банки: " + cells + " — " + SourceText(src, null) + " (" + protocol + named + ")";
        if (!ModelNamed(model)) return "банки: не знаю — колесо модель не назвало (" + protocol + ")";
        return "банки: не знаю — модели нет в таблице (" + protocol + named + ")";
    }

    /// <summary>
    /// Pairs each common count with a label: the count text, a dash, then the full-charge voltage.
    /// </summary>
    public static IReadOnlyList<(int N, string Label)> Choices() =>
        Common.Select(c => (c, Count(c) + " — " + Volts(c))).ToList();

    public static string ChoiceOther => L.T("wcells.choice.other");
    public static string ChoiceFromWheel => L.T("wcells.choice.from_wheel");
}
