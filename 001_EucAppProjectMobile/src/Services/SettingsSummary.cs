/*
 * Builds the one-line summaries shown under settings group headers, plus the preset chip rows and
 * chip labels for auto-off hours, track milestones, pulse minutes and heartbeat distances. Each
 * summary picks text keys from its inputs, clamping or defaulting out-of-range numbers first.
 * Distance text uses Russian number formatting. The Ui variants take an ILangText, fall back to
 * L.Book, and switch to imperial output when its Units say so. Chip rows start from a static base
 * array, insert a custom current value in sorted order, and always return a new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Строки подписок под заголовками групп.
/// </summary>
public static class SettingsSummary
{
    /// <summary>
    /// ru-RU formatting uses a comma as the decimal separator, so Distance(2.34) yields "2,3 км"
    /// and Distance(0.5) yields "500 м"; Lower also uses this culture for lowercasing.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// The scale is clamped to 0..10 before it becomes a rounded percentage: 1.5 gives "150 %", 12
    /// is capped to "1000 %", and negatives show "0 %".
    /// </summary>
    static string Pct(double scale) => $"{Math.Round(System.Math.Clamp(scale, 0, 10) * 100):0} %";

    /// <summary>
    /// Zero or negative hours select the manual key instead of formatting the hour count; the vibro
    /// or no-vibro text is appended in both cases.
    /// </summary>
    public static string Broadcast(int autoOffHours, bool vibroPulse) =>
        (autoOffHours <= 0 ? L.T("setsumm.bcast.manual") : L.F("setsumm.bcast.autooff", autoOffHours))
        + (vibroPulse ? L.T("setsumm.bcast.vibro") : L.T("setsumm.bcast.novibro"));

    /// <summary>Запись трека и голос.</summary>
    public static string Capture(double milestoneKm, int pulseMinutes) => CaptureIn(milestoneKm, pulseMinutes, null);
    /// <summary>
    /// With no tx, L.Book decides the units. Only an imperial setting is passed on, so metric takes
    /// exactly the same path as Capture.
    /// </summary>
    public static string CaptureUi(double milestoneKm, int pulseMinutes, EucAppProject.Shared.ILangText tx = null)
    {
        EucAppProject.Shared.ILangText a = tx ?? L.Book;
        return CaptureIn(milestoneKm, pulseMinutes, a.Units == EucAppProject.Shared.UnitSystem.Imperial ? a : null);
    }
    /// <summary>imp == null означает метрическую норму.</summary>
    static string CaptureIn(double milestoneKm, int pulseMinutes, EucAppProject.Shared.ILangText imp)
    {
        // The one-kilometre key is used only in metric mode and only within 1e-9 of 1.0. Positive
        // imperial values always go through DistanceUi instead.
        string record = milestoneKm <= 0 ? L.T("setsumm.capt.off")
            : imp == null && Math.Abs(milestoneKm - 1) < 1e-9 ? L.T("setsumm.capt.every1km")
            : L.F("setsumm.capt.every", imp == null ? Distance(milestoneKm) : DistanceUi(milestoneKm, imp));
        // A zero or negative pulse interval drops the pulse part and uses the voice-only key.
        return pulseMinutes <= 0
            ? L.F("setsumm.capt.voice", record)
            : L.F("setsumm.capt.voicepulse", record, pulseMinutes);
    }

    /// <summary>Метры ниже километра, иначе километры с одной дробной цифрой.</summary>
    public static string Distance(double km) => km < 1
        ? $"{Math.Round(km * 1000):0} м"
        : $"{km.ToString("0.#", Ru)} км";

    /// <summary>Расстояние в единицах языка; запасной текст — <see cref="Distance"/>.</summary>
    public static string DistanceUi(double km, EucAppProject.Shared.ILangText tx = null) => UnitText.Km(km, Distance(km), tx);

    /// <summary>
    /// freshMinutes is floored at 1, so 0 or a negative value shows as 1 when auto-resume is on.
    /// </summary>
    public static string Recording(bool autoResume, int freshMinutes) =>
        !autoResume ? L.T("setsumm.rec.ask") : L.F("setsumm.rec.auto", Math.Max(1, freshMinutes));

    /// <summary>
    /// Same rule as Recording, with separate keys.
    /// </summary>
    public static string ResumeSub(bool autoResume, int freshMinutes) =>
        !autoResume ? L.T("setsumm.resume.ask") : L.F("setsumm.resume.auto", Math.Max(1, freshMinutes));

    public static string Navigation(bool gpsAlarm) =>
        !gpsAlarm ? L.T("setsumm.nav.off") : L.T("setsumm.nav.on");

    /// <summary>
    /// Тревога при падении: выключатель и число адресатов в одной строке.
    /// Предупреждающий тон — когда тревога выключена или адресатов нет.
    /// </summary>
    public static SettingLine Fall(bool master, int dmTargets, int smsTargets, int groupTargets)
    {
        // Negative counts are treated as zero before summing: 2 DMs, -1 SMS and 1 group give a
        // total of 3.
        int total = Math.Max(0, dmTargets) + Math.Max(0, smsTargets) + Math.Max(0, groupTargets);
        string who = total == 0 ? L.T("setsumm.fall.nowho") : Recipients(total);
        // With the alarm off the line always warns, even when recipients exist; with it on, only a
        // zero total warns.
        if (!master)
        {
            return new SettingLine(L.F("setsumm.fall.off", who), Warn: true);
        }
        return total == 0 ? new SettingLine(L.T("setsumm.fall.onnowho"), Warn: true) : new SettingLine(L.F("setsumm.fall.on", who));
    }

    public static string Recipients(int n) => L.N("setsumm.fall.recipients.n", n);

    public static string Voice(int volumePercent, VoiceDuck duck)
    {
        // Volume outside 0..100 is clamped, so 130 shows as 100.
        int v = Math.Clamp(volumePercent, 0, 100);
        // Any value besides Duck and Pause, including undefined enum values, falls through to the
        // over key.
        string how = duck switch
        {
            VoiceDuck.Duck => L.T("setsumm.snd.duck"),
            VoiceDuck.Pause => L.T("setsumm.snd.pause"),
            _ => L.T("setsumm.snd.over"),
        };
        return L.F("setsumm.snd.vol", v, how);
    }

    public static string NotifyVoice(bool watch, bool voiceNow)
    {
        // An off watch switch wins over voiceNow, which only chooses between the two watching
        // keys.
        if (!watch)
        {
            return L.T("setsumm.nv.off");
        }
        return voiceNow ? L.T("setsumm.nv.read") : L.T("setsumm.nv.listen");
    }

    public static string View(double fontScale, double mapTextScale) =>
        L.F("setsumm.view.scales", Pct(fontScale), Pct(mapTextScale));

    /// <summary>
    /// Blank or whitespace-only names select the none key; other names are trimmed before
    /// formatting.
    /// </summary>
    public static string Wheel(string lastWheel) =>
        string.IsNullOrWhiteSpace(lastWheel)
            ? L.T("setsumm.wheel.none")
            : L.F("setsumm.wheel.params", lastWheel.Trim());

    public static string SignedOutTitle => L.T("setsumm.profile.signedout");
    public static string SignedOutSub => L.T("setsumm.profile.signin");
    public static string NoNick => L.T("setsumm.profile.noname");
    public static string ProfileEmptySub => L.T("setsumm.profile.empty");

    public static (string Title, string Sub, string Initial) Profile(bool signedIn, string nick, string region, string wheel)
    {
        if (!signedIn)
        {
            // A signed-out profile ignores nick, region and wheel, and uses "?" as the initial.
            return (SignedOutTitle, SignedOutSub, "?");
        }
        string title = string.IsNullOrWhiteSpace(nick) ? NoNick : nick.Trim();
        // Region is cut to its last segment and wheel is trimmed, with null becoming empty. Empty
        // pieces are dropped, so the separator never dangles.
        string[] parts = new[] { RegionShort(region), (wheel ?? "").Trim() }.Where(x => x.Length > 0).ToArray();
        string sub = parts.Length == 0 ? ProfileEmptySub : string.Join(" · ", parts);
        // The initial comes from the raw nick, not the trimmed title.
        return (title, sub, TabPeopleView.Initial(nick));
    }

    /// <summary>
    /// Последний элемент пути региона, разделённого запятыми.
    /// </summary>
    public static string RegionShort(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return "";
        }
        // Segments are trimmed and empty ones removed, so "A, B, " yields "B" and ", ," yields an
        // empty string.
        string[] bits = fullPath.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return bits.Length == 0 ? "" : bits[^1];
    }

    public static readonly int[] AutoOffBase = { 1, 2, 4, 8, 0 };

    /// <summary>Варианты авто-сброса: текущее — всегда в ряду, «никогда» — последним.</summary>
    public static int[] AutoOffChips(int current)
    {
        // A negative current value or one already in the base returns a copy, so callers never get
        // the shared static array.
        if (current < 0 || Array.IndexOf(AutoOffBase, current) >= 0) return AutoOffBase.ToArray();
        // A custom value is sorted among the positive hours and 0 ("never") is added last: current
        // 6 gives [1, 2, 4, 6, 8, 0].
        List<int> chips = AutoOffBase.Where(hours => hours > 0).Append(current).OrderBy(hours => hours).ToList();
        chips.Add(0);
        return chips.ToArray();
    }

    public static string AutoOffChip(int hours) => hours <= 0 ? L.T("setsumm.chip.never") : L.F("setsumm.chip.hours", hours);

    public static readonly double[] MilestoneBase = { 0, 0.5, 1.0, 2.0 };

    /// <summary>
    /// Unlike auto-off, the off value 0 sorts first here: current 1.5 gives [0, 0.5, 1, 1.5, 2]. A
    /// match within 1e-9 counts as present.
    /// </summary>
    public static double[] MilestoneChips(double currentKm) =>
        currentKm < 0 || MilestoneBase.Any(k => Math.Abs(k - currentKm) < 1e-9)
            ? MilestoneBase.ToArray()
            : MilestoneBase.Append(currentKm).OrderBy(k => k).ToArray();

    /// <summary>
    /// Uses the same 1e-9 tolerance as MilestoneChips and CaptureIn.
    /// </summary>
    public static bool SameKm(double a, double b) => Math.Abs(a - b) < 1e-9;

    public static string MilestoneChip(double km) => km <= 0 ? "выкл" : Distance(km);

    public static string MilestoneChipUi(double km, EucAppProject.Shared.ILangText tx = null) =>
        km <= 0 ? L.T("setsumm.chip.off")
        : ChipUi(km, MilestoneBase.Any(b => SameKm(b, km)), MilestoneBase, tx);

    static string ChipUi(double km, bool inBase, IEnumerable<double> baseKm, EucAppProject.Shared.ILangText tx)
    {
        string text = DistanceUi(km, tx);
        var t = tx ?? L.Book;
        // Preset values, and any unit system other than imperial, use the plain converted text.
        if (inBase || t.Units != EucAppProject.Shared.UnitSystem.Imperial) return text;
        // These are the labels of positive presets in the same units. A custom value that rounds
        // to one of them would otherwise look like a duplicate chip.
        var taken = baseKm.Where(b => b > 0).Select(b => DistanceUi(b, t)).ToHashSet();
        if (!taken.Contains(text)) return text;
        // Asks UnitText.Setting for a label with step 1, then step 2, and keeps the first one not
        // already taken.
        for (int step = 1; step <= 2; step++)
        {
            string alt = UnitText.Setting(EucAppProject.Shared.UnitKind.Distance, km, Distance(km), t, 0, step);
            if (!taken.Contains(alt)) return alt;
        }
        // If both attempts collide, the label is built from the value in meters.
        return UnitText.Setting(EucAppProject.Shared.UnitKind.Meters, km * 1000, Distance(km), t);
    }
    /// <summary>Базовый ряд с текущим значением: текущее вставляется по порядку.</summary>
    public static int[] WithCurrent(int[] baseValues, int current) =>
        current < 0 || Array.IndexOf(baseValues, current) >= 0 ? (int[])baseValues.Clone()
        : baseValues.Append(current).OrderBy(v => v).ToArray();

    public static readonly int[] PulseBase = { 0, 5, 10, 15 };

    /// <summary>
    /// Current 7 gives [0, 5, 7, 10, 15]; a negative value returns the base unchanged.
    /// </summary>
    public static int[] PulseChips(int currentMinutes) => WithCurrent(PulseBase, currentMinutes);

    public static string PulseChip(int minutes) => minutes <= 0 ? L.T("setsumm.chip.off") : L.F("setsumm.chip.minutes", minutes);

    public static readonly int[] HeartbeatMetersBase = { 0, 250, 500, 700, 1000 };
    public static readonly int[] HeartbeatMinutesBase = { 0, 1, 2, 5 };

    /// <summary>Пресеты пульса — базовый ряд с возвратом значения.</summary>
    public static int[] HeartbeatMeterChips(int currentMeters) => WithCurrent(HeartbeatMetersBase, currentMeters);
    public static int[] HeartbeatMinuteChips(int currentMinutes) => WithCurrent(HeartbeatMinutesBase, currentMinutes);

    public static string MetersChip(int meters) => meters <= 0 ? "выкл" : Distance(meters / 1000.0);

    /// <summary>
    /// The value and the base row are both converted from meters to kilometres so ChipUi compares
    /// them in one unit. The preset test itself uses exact integer meters, e.g. 700.
    /// </summary>
    public static string MetersChipUi(int meters, EucAppProject.Shared.ILangText tx = null) =>
        meters <= 0 ? L.T("setsumm.chip.off")
        : ChipUi(meters / 1000.0, Array.IndexOf(HeartbeatMetersBase, meters) >= 0, HeartbeatMetersBase.Select(m => m / 1000.0), tx);

    /// <summary>
    /// Перечень озвучиваемых видов: ни одного — «тишина», все — отдельной строкой.
    /// </summary>
    public static string Spoken(IEnumerable<(string Kind, bool On)> kinds)
    {
        // Materialised once because the input is both counted and filtered.
        var all = kinds.ToList();
        var on = all.Where(k => k.On).Select(k => Lower(k.Kind)).ToList();
        // An empty input also lands here, so it reads as silent rather than as all.
        if (on.Count == 0) return L.T("setsumm.spoken.silent");
        // When every kind is on, the list is wrapped in the all key; a partial set is returned as
        // the bare comma-joined list.
        return on.Count == all.Count ? L.F("setsumm.spoken.all", string.Join(", ", on)) : string.Join(", ", on);
    }

    /// <summary>
    /// Only the first character is lowercased, using Russian culture; null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string Lower(string s) => string.IsNullOrEmpty(s) ? s : char.ToLower(s[0], Ru) + s[1..];
}
