/*
 * Builds a fixed list of 160 hex colors once, on first use, and answers questions about player
 * colors. The list has five tones, each a lightness with a chroma cap, and each tone has 32 hues.
 * The hues are spaced evenly by OkLab distance around that tone's gamut contour, and a hue is
 * darkened when it lands near a service color. At, IndexOf, Contains and ToneOf read the cached
 * array, and Busy marks palette indices close to neighbors' colors. Check tests a free-form color
 * against lightness, chroma, service and neighbor limits and returns a code that CheckText turns
 * into text. The remaining helpers compute change cooldowns and wait or status texts, and convert
 * between OkLCH and hex.
 */
using System.Globalization;

namespace EucAppProject.Shared;

/// Палитра 160 фиксированных цветов (OkLCH, зашита в код).
public static class ColorPalette
{
    public sealed record Tone(string Name, double L, double MaxChroma);

    // Пять тонов: светлота и предел насыщенности.
    public static readonly IReadOnlyList<Tone> Tones = new[]
    {
        new Tone("пастельный", 0.87, 0.13),
        new Tone("светлый",    0.79, 0.17),
        new Tone("яркий",      0.71, 0.22),
        new Tone("насыщенный", 0.63, 0.26),
        new Tone("глубокий",   0.55, 0.20),
    };

    /// <summary>
    /// Count must equal Tones.Count * Hues (5 * 32 = 160), because Build writes slot t * Hues + n
    /// and ToneOf divides by Hues.
    /// </summary>
    public const int Hues = 32, Count = 160;
    /// <summary>
    /// Sample 0 of every tone's contour is at this hue, and want = 0 always selects it, so color 0
    /// of each tone has hue 20°.
    /// </summary>
    public const double HueStart = 20;
    // Сервисные цвета: палитра держится от них подальше.
    public static readonly IReadOnlyList<string> Service =
        new[] { "#2DD4BF", "#9AA7B4", "#C8B99A", "#E24B4A" };
    // Минимальное расстояние до сервисного цвета (OkLab).
    public const double ServiceGap = 0.06;
    // Занятость: ближе этого к цвету соседа.
    public const double BusyDistance = 0.03;
    // Цвет на выбор: минимальное расстояние до соседа.
    public const double CustomMinDistance = 0.05;
    /// <summary>
    /// These limits are OkLab lightness and chroma, and Check applies them only to free-form
    /// colors.
    /// </summary>
    public const double MinL = 0.5, MaxL = 0.9, MinChroma = 0.05;
    // Коды отказа и статусы заявок.
    public const string CkOk = "ok", CkFormat = "format", CkDark = "dark", CkLight = "light",
        CkGrey = "grey", CkService = "service", CkNear = "near", CkSame = "same";
    public const string StBusy = "busy", StWait = "wait", StBad = "bad", StPending = "pending",
        StNotPalette = "not_palette", StLimit = "req_limit";
    // Лимит заявок: не больше трёх за сутки.
    public const int RequestsPerDay = 3;

    // Порядок: тон за тоном, внутри тона — по кругу оттенков.
    public static IReadOnlyList<string> Colors => Built.Value;
    /// <summary>
    /// Out-of-range indices are clamped instead of throwing: -5 gives the first color and 999 gives
    /// the last.
    /// </summary>
    public static string At(int index) => Built.Value[Math.Clamp(index, 0, Count - 1)];
    public static int IndexOf(string? hex)
    {
        var h = PlayerColors.Normalize(hex);
        // The input is normalized first, so unparseable input returns -1 without a search;
        // otherwise this is an exact string match against Build's output.
        return h == null ? -1 : Array.IndexOf(Built.Value, h);
    }
    public static bool Contains(string? hex) => IndexOf(hex) >= 0;
    public static string ToneName(int tone, ILangText? tx = null)
        => (tx ?? LangBook.Ru).T("pal.tone." + Math.Clamp(tone, 0, Tones.Count - 1)
            .ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Build fills the array tone by tone, so index / Hues is the tone: index 70 gives 70 / 32 = 2,
    /// the third tone.
    /// </summary>
    public static string ToneOf(int index, ILangText? tx = null) => ToneName(Math.Clamp(index, 0, Count - 1) / Hues, tx);

    /// Светлота и насыщенность цвета (OkLab).
    public static (double L, double C) Lc(string hex)
    {
        var (L, a, b) = PlayerColors.OkLab(hex);
        return (L, Math.Sqrt(a * a + b * b));
    }
    /// Ближе порога к любому из цветов.
    public static bool NearAny(string hex, IEnumerable<string> others, double limit)
    {
        // Only the entries in others are normalized and null ones skipped, so hex must already be
        // parseable. Check passes its normalized value. The test is strict, so a distance equal to
        // limit does not count as near.
        var l = PlayerColors.OkLab(hex);
        foreach (var o in others)
        {
            var n = PlayerColors.Normalize(o);
            if (n != null && PlayerColors.Dist(l, PlayerColors.OkLab(n)) < limit) return true;
        }
        return false;
    }

    /// Номера палитры слишком близко к цвету соседей.
    public static HashSet<int> Busy(IEnumerable<string?> nearOwners)
    {
        // Neighbor colors are normalized, nulls are dropped and duplicates are removed before
        // conversion, so each distinct neighbor is converted to OkLab once.
        var owners = nearOwners.Select(PlayerColors.Normalize).Where(n => n != null).Distinct()
            .Select(n => PlayerColors.OkLab(n!)).ToList();
        var busy = new HashSet<int>();
        var cols = Built.Value;
        // The returned indices match the positions used by At and IndexOf.
        for (var i = 0; i < cols.Length; i++)
            if (owners.Any(l => PlayerColors.Dist(PlayerColors.OkLab(cols[i]), l) < BusyDistance))
                busy.Add(i);
        return busy;
    }

    /// Можно ли взять цвет (код CkOk/…); свой текущий — CkSame.
    public static string Check(string? hex, IEnumerable<string> nearOwners, string? current)
    {
        var h = PlayerColors.Normalize(hex);
        if (h == null) return CkFormat;
        // The player's own current color short-circuits every later check, so it returns CkSame
        // even if it is too dark or sits near a service color.
        if (PlayerColors.Normalize(current) == h) return CkSame;
        var (l, c) = Lc(h);
        if (l < MinL) return CkDark;
        if (l > MaxL) return CkLight;
        if (c < MinChroma) return CkGrey;
        // The service gap (0.06) is tested before the neighbor gap (0.05), so a color near both
        // reports CkService.
        if (NearAny(h, Service, ServiceGap)) return CkService;
        if (NearAny(h, nearOwners, CustomMinDistance)) return CkNear;
        return CkOk;
    }

    /// Текст отказа для пользователя.
    public static string CheckText(string code, ILangText? tx = null)
    {
        tx ??= LangBook.Ru;
        // Any code not listed, including a status code, falls back to the generic pal.check.other
        // text.
        return code switch
        {
            CkOk => tx.T("pal.check.ok"),
            CkFormat => tx.T("pal.check.format"),
            CkSame => tx.T("pal.check.same"),
            CkDark => tx.T("pal.check.dark"),
            CkLight => tx.T("pal.check.light"),
            CkGrey => tx.T("pal.check.grey"),
            CkService => tx.T("pal.check.service"),
            CkNear => tx.T("pal.check.near"),
            _ => tx.T("pal.check.other"),
        };
    }

    /// Следующая разрешённая смена цвета (UTC); days ≤ 0 — без ограничений.
    public static DateTime? NextChange(DateTime? lastChangeUtc, int days)
        => lastChangeUtc is { } last && days > 0 ? last.AddDays(days) : null;

    /// Пора ли менять цвет.
    public static bool CanChange(DateTime? lastChangeUtc, int days, DateTime nowUtc)
        => NextChange(lastChangeUtc, days) is not { } next || nowUtc >= next;

    /// Сколько ждать: минуты, часы или дни.
    public static string WaitText(DateTime nextUtc, DateTime nowUtc, ILangText? tx = null)
    {
        tx ??= LangBook.Ru;
        var d = nextUtc - nowUtc;
        // When the time has already come, the result is an empty string rather than zero minutes.
        if (d <= TimeSpan.Zero) return "";
        // Below one hour, minutes are rounded up and never below 1, so 30.2 minutes gives 31. From
        // 1 to 24 hours, hours are rounded up (1.5 gives 2), and after that days are rounded up
        // (25 hours gives 2 days).
        if (d.TotalHours < 1) return tx.F("pal.wait.min", Math.Max(1, (int)Math.Ceiling(d.TotalMinutes)));
        if (d.TotalHours < 24) return tx.N("pal.wait.hour.n", (int)Math.Ceiling(d.TotalHours));
        return tx.N("pal.wait.day.n", (int)Math.Ceiling(d.TotalDays));
    }

    /// Текст статуса (остальные — через общую таблицу кодов).
    public static string StatusText(string? st, ILangText? tx = null) => (tx ?? LangBook.Ru) switch
    {
        var l when st == StBusy => l.T("pal.status.busy"),
        var l when st == StWait => l.T("pal.status.wait"),
        var l when st == StPending => l.T("pal.status.pending"),
        var l when st == StNotPalette => l.T("pal.status.not_palette"),
        var l when st == StLimit => l.F("pal.status.req_limit", RequestsPerDay),
        var l when st == StBad => l.T("pal.status.bad"),
        var l => WalletRules.ProblemText(st, l),
    };

    // Палитра строится один раз.
    private static readonly Lazy<string[]> Built = new(Build);
    private static string[] Build()
    {
        var svc = Service.Select(PlayerColors.OkLab).ToList();
        var cols = new string[Count];
        for (var t = 0; t < Tones.Count; t++)
        {
            var tone = Tones[t];
            // Контур тона с шагом 0.25°.
            var contour = new List<(double h, double mc, (double L, double a, double b) lab)>();
            // 1440 samples at 0.25° cover the full circle from HueStart, and % 360 wraps hues past
            // 360.
            for (var i = 0; i < 1440; i++)
            {
                var h = (HueStart + i * 0.25) % 360;
                var mc = MaxGamutChroma(tone.L, h, tone.MaxChroma);
                // Lab is taken from the hex round trip, so distances measure the 8-bit colors
                // actually stored.
                contour.Add((h, mc, PlayerColors.OkLab(PlayerColors.Hex(PlayerColors.FromLch(tone.L, mc, h)))));
            }
            var cum = new double[contour.Count];
            for (var i = 1; i < contour.Count; i++)
                cum[i] = cum[i - 1] + PlayerColors.Dist(contour[i - 1].lab, contour[i].lab);
            // cum[i] is the path length from sample 0 to sample i, and total adds the closing
            // segment back to sample 0, so the loop is closed.
            var total = cum[^1] + PlayerColors.Dist(contour[^1].lab, contour[0].lab);

            for (var n = 0; n < Hues; n++)
            {
                // Hues are spaced evenly by perceived distance along the contour, not by hue
                // angle, so gaps look equal.
                var want = n * total / Hues;
                // Without an exact hit, ~i is the insertion point, and the nearer neighbor is
                // taken. For example, with want 5.3, cum[10] 5.2 and cum[11] 5.5, 0.1 < 0.2 gives
                // i = 10. A want beyond cum[^1] takes the last sample.
                var i = Array.BinarySearch(cum, want);
                if (i < 0)
                {
                    i = ~i;
                    if (i >= cum.Length || (i > 0 && want - cum[i - 1] < cum[i] - want)) i--;
                }
                var (h, mc, _) = contour[Math.Clamp(i, 0, contour.Count - 1)];
                var L = tone.L;
                var hex = PlayerColors.Hex(PlayerColors.FromLch(L, mc, h));
                // At most six steps lower L by 0.05 each (0.30 in total, so 0.71 can reach 0.41),
                // with chroma refitted under the earlier mc. If the color is still near a service
                // color after six steps, it is kept anyway.
                for (var step = 0; step < 6 && svc.Any(s => PlayerColors.Dist(PlayerColors.OkLab(hex), s) < ServiceGap); step++)
                {
                    L -= 0.05;
                    hex = PlayerColors.Hex(PlayerColors.FromLch(L, MaxGamutChroma(L, h, mc), h));
                }
                cols[t * Hues + n] = hex;
            }
        }
        return cols;
    }

    /// <summary>
    /// Returns cap if it already fits the gamut. Otherwise it steps down by 0.001 until a fitting
    /// chroma is found, stopping once chroma reaches 0.02.
    /// </summary>
    private static double MaxGamutChroma(double L, double h, double cap)
    {
        var c = cap;
        while (c > 0.02 && !PlayerColors.InGamut(PlayerColors.FromLch(L, c, h))) c -= 0.001;
        return c;
    }

    /// OkLCH → #RRGGBB, насыщенность ужата в гамут.
    public static string FromOklch(double L, double C, double h)
    {
        L = Math.Clamp(L, 0, 1);
        // The hue is wrapped into 0..360 (-30 gives 330), and chroma is clamped to 0.02..0.37
        // before the gamut fit.
        h = ((h % 360) + 360) % 360;
        return PlayerColors.Hex(PlayerColors.FromLch(L, MaxGamutChroma(L, h, Math.Clamp(C, 0.02, 0.37)), h));
    }

    /// OkLCH из #RRGGBB: L 0..1, C, h в градусах.
    public static (double L, double C, double h) ToOklch(string hex)
    {
        var (L, a, b) = PlayerColors.OkLab(hex);
        // Atan2 returns -180..180 degrees, so negative angles are shifted: -90 becomes 270.
        var h = Math.Atan2(b, a) * 180.0 / Math.PI;
        return (L, Math.Sqrt(a * a + b * b), h < 0 ? h + 360 : h);
    }

    /// <summary>
    /// Each channel is written as two uppercase hex digits with the invariant culture.
    /// </summary>
    public static string Hex(int r, int g, int b)
        => "#" + r.ToString("X2", CultureInfo.InvariantCulture)
             + g.ToString("X2", CultureInfo.InvariantCulture)
             + b.ToString("X2", CultureInfo.InvariantCulture);
}
