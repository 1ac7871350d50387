/*
 * Holds the fixed rules for artifact stones, the level table and their Russian or catalog texts.
 * Regions groups density cells into connected regions. CountFor and CountForPeople size each
 * region, PickDistinct, LevelOf and Jitter choose cells, levels and exact points, and SeedOf
 * derives a seed from a slot. LastSlotUtc, NextSlotUtc, Due and ExpiresAt place spawns and
 * lifetimes in time, using Moscow wall-clock hours converted to UTC. Check, StatusOf and Phrase
 * turn a claim attempt into a status code and message. The class has no mutable state, only
 * constants and the read-only level table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>Правила и уровни артефактов: генерация и находка.
/// Слоты 10:00 и 21:00 МСК, радиус находки 100 м, МСК = UTC+3.</summary>
public static class ArtifactRules
{
    /// <summary>
    /// Must equal the number of entries in Levels, because Of and the clamps index the table by
    /// level minus one.
    /// </summary>
    public const int MaxLevel = 10;
    /// <summary>Сетка плотной застройки: 0.0002° ≈ 22 м по широте.</summary>
    public const double CellDeg = 0.0002;
    /// <summary>
    /// The metre size of one CellDeg step of latitude, matching the 22 m in the CellDeg summary.
    /// </summary>
    public const double CellKm = 0.022;
    public const int MinRiders = 2;
    public const int FullShareCells = 50;
    public const int ActiveDays = 30;
    /// <summary>Шаг границы активной зоны, метры.</summary>
    public const int BorderStepM = 10;

    /// <summary>
    /// Upper bound on the density term in CountFor.
    /// </summary>
    public const int MinPerRegion = 15;
    /// <summary>
    /// CountFor gives one stone per this many km from the dense term.
    /// </summary>
    public const double DenseKm = 2d;
    /// <summary>
    /// CountFor also gives one stone per this many km, rounded, and keeps the larger term.
    /// </summary>
    public const double SparseKm = 50d;
    public const double SmallKm = 0.3;
    public const int SmallMin = 2;
    /// <summary>0.5 камня на голос.</summary>
    public const double StonesPerPerson = 0.5;
    public const double MinVote = 0.25;          // меньше — не голос
    /// <summary>
    /// Bin size in degrees used by Regions, so one bin spans half a degree on each axis.
    /// </summary>
    public const double RegionDeg = 0.5;
    public static readonly TimeSpan LateMax = TimeSpan.FromMinutes(60);

    public const double ClaimRadiusM = 100;
    public const double MaxAccM = 50;
    public const double MaxFixAgeS = 15;
    public const double MaxWheelAgeS = 3;
    public const double MinMovingKmh = 3;
    public const double MaxJumpKmh = 80;
    public const double MinGapS = 2;

    /// <summary>
    /// The fallback branches of LastSlotUtc and NextSlotUtc take the last and first entries as the
    /// latest and earliest hours, so the array is kept ascending.
    /// </summary>
    public static readonly int[] SlotHoursMsk = new[] { 10, 21 };
    /// <summary>
    /// A fixed offset with no daylight-saving shift; every slot conversion adds it to get Moscow
    /// wall time and subtracts it to return to UTC.
    /// </summary>
    public static readonly TimeSpan MskOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Status codes exchanged as strings. StatusOf produces only ok, far, gps, no_wheel and
    /// stopped; Phrase turns some of the rest into text.
    /// </summary>
    public const string StOk = "ok", StTaken = "taken", StExpired = "expired", StFar = "far", StGps = "gps",
        StNoWheel = "no_wheel", StStopped = "stopped", StRate = "rate", StJump = "jump",
        StNotFound = "not_found", StOff = "off", StInactive = "inactive";

    public const string SignInPhrase = "Войдите, чтобы забирать артефакты";

    /// <summary>
    /// Entries run in level order 1..10, so Of can index with level minus one and LevelOf walks the
    /// weights in this order.
    /// </summary>
    public static readonly IReadOnlyList<ArtifactLevel> Levels = new[]
    {
        new ArtifactLevel(1, "Кварц", "Кварц", "Кварца", "Кварцев", 100, 1, 11, "#8C7A6A", "#CDBDAD"),
        new ArtifactLevel(2, "Мята", "Мяту", "Мяты", "Мят", 50, 2, 10, "#34D399", "#9AF3CF"),
        new ArtifactLevel(3, "Изумруд", "Изумруд", "Изумруда", "Изумрудов", 33, 3, 9, "#088A47", "#3CC872"),
        new ArtifactLevel(4, "Аквамарин", "Аквамарин", "Аквамарина", "Аквамаринов", 20, 5, 8, "#35BCD8", "#9DE7F5"),
        new ArtifactLevel(5, "Сапфир", "Сапфир", "Сапфира", "Сапфиров", 12, 8, 7, "#2C55D3", "#7FA2FF"),
        new ArtifactLevel(6, "Аметист", "Аметист", "Аметиста", "Аметистов", 8, 13, 6, "#8650DE", "#C6A3FF"),
        new ArtifactLevel(7, "Турмалин", "Турмалин", "Турмалина", "Турмалинов", 5, 21, 5, "#E9579D", "#FFA6D0"),
        new ArtifactLevel(8, "Топаз", "Топаз", "Топаза", "Топазов", 3, 34, 4, "#EEA019", "#FFD86E"),
        new ArtifactLevel(9, "Рубин", "Рубин", "Рубина", "Рубинов", 2, 55, 3, "#DC1A3D", "#FF7086"),
        new ArtifactLevel(10, "Бриллиант", "Бриллиант", "Бриллианта", "Бриллиантов", 1, 100, 2, "#CBD7E4", "#EEF4FB"),
    };

    /// <summary>Уровень по номеру, номер ограничен 1..10.</summary>
    public static ArtifactLevel Of(int level) => Levels[Math.Clamp(level, 1, MaxLevel) - 1];

    /// <summary>
    /// Recomputed by summing all weights on every read.
    /// </summary>
    public static int TotalWeight => Levels.Sum(l => l.Weight);

    /// <summary>Уровень по равномерному u ∈ [0, 1) пропорционально весам уровней.</summary>
    public static int LevelOf(double u)
    {
        // NaN and negative inputs are treated as 0 and fall into level 1.
        if (double.IsNaN(u) || u < 0) u = 0;
        // Capping u just below 1 keeps x under the total weight. For example, with weights 3 and 1
        // and u = 0.8, x = 3.2 passes the first level (3.2 ≥ 3, leaving 0.2) and returns the
        // second.
        double x = Math.Min(u, 0.999999999) * TotalWeight;
        foreach (var l in Levels)
        {
            if (x < l.Weight) return l.Level;
            x -= l.Weight;
        }
        // Reached only if the subtractions leave x at or above every remaining weight; the top
        // level is then returned.
        return MaxLevel;
    }

    /// <summary>Число камней по км региона: max(round(км/50), min(15, floor(км/2))),
    /// при км ≥ 0.3 — не меньше 2.</summary>
    public static int CountFor(double km)
    {
        // Zero, negative and NaN lengths give no stones.
        if (double.IsNaN(km) || km <= 0) return 0;
        // For 125 km, 2.5 rounds away from zero to 3, while the dense term is min(15, 62) = 15, so
        // 15 stones. For 1 km both terms are 0 and the small-region floor raises the result to 2.
        // For 0.2 km the result stays 0.
        var count = (int)Math.Round(km / SparseKm, MidpointRounding.AwayFromZero);
        var dense = Math.Min(MinPerRegion, (int)Math.Floor(km / DenseKm));
        var full = Math.Max(count, dense);
        return km >= SmallKm ? Math.Max(full, SmallMin) : full;
    }

    /// <summary>Число камней по голосам (6 знаков): 0.5 на голос, минимум 1; малые голоса и регионы — ноль.</summary>
    public static int CountForPeople(double votes, double km)
    {
        // Infinite votes give 0, while an infinite km still passes this guard.
        if (double.IsNaN(votes) || double.IsNaN(km) || double.IsInfinity(votes)) return 0;
        // Rounding to 6 places lets a sum like 0.2499999999 count as the 0.25 minimum.
        votes = Math.Round(votes, 6);
        if (votes < MinVote || km < SmallKm) return 0;
        // Three votes give 1.5, which rounds to 2. A single 0.25 vote gives 0.125, which rounds to
        // 0 and is lifted to the minimum of 1.
        return Math.Max(1, (int)Math.Round(votes * StonesPerPerson, MidpointRounding.AwayFromZero));
    }

    /// <summary>Регионы: бины по сетке 0.5°, соседние по стороне или диагонали объединяются;
    /// номера регионов — по убыванию суммарной плотности.</summary>
    public static int[] Regions(IReadOnlyList<(double, double)> cells)
    {
        // Each cell (Item1, Item2) is floored onto the 0.5° grid; (55.7, 37.6) lands in bin (111,
        // 75).
        var bins = new (int, int)[cells.Count];
        var count = new Dictionary<(int, int), int>();
        for (var i = 0; i < cells.Count; i++)
        {
            bins[i] = ((int)Math.Floor(cells[i].Item1 / RegionDeg), (int)Math.Floor(cells[i].Item2 / RegionDeg));
            // The bin's density is the number of input cells that fall in it.
            count[bins[i]] = count.TryGetValue(bins[i], out var c) ? c + 1 : 1;
        }
        var comp = new Dictionary<(int, int), int>();
        var regions = new List<(List<(int, int)>, int)>(); // (бины, сумма плотности)
        // Flood fills start from the densest bin, with ties broken by coordinates, so the grouping
        // is deterministic for the same input.
        foreach (var start in count.Keys.OrderByDescending(k => count[k]).ThenBy(k => k.Item1).ThenBy(k => k.Item2))
        {
            if (comp.ContainsKey(start)) continue;
            var bs = new List<(int, int)>();
            var st = new Stack<(int, int)>();
            st.Push(start);
            // -1 marks a bin as visited; the real region number is written only after all regions
            // are ranked.
            comp[start] = -1;
            while (st.Count > 0)
            {
                var b = st.Pop();
                bs.Add(b);
                // Visits the 8 neighbours, including diagonals. The bin itself is already marked
                // and is skipped.
                for (var dr = -1; dr <= 1; dr++)
                for (var dc = -1; dc <= 1; dc++)
                {
                    var n = (b.Item1 + dr, b.Item2 + dc);
                    if (count.ContainsKey(n) && !comp.ContainsKey(n)) { comp[n] = -1; st.Push(n); }
                }
            }
            regions.Add((bs, bs.Sum(x => count[x])));
        }
        // Regions are ranked by total density, with ties kept in discovery order, so region 0 is
        // the densest.
        var ordered = regions.Select((r, i) => (r, i)).OrderByDescending(x => x.r.Item2).ThenBy(x => x.i).ToList();
        for (var i = 0; i < ordered.Count; i++) foreach (var b in ordered[i].r.Item1) comp[b] = i;
        var result = new int[cells.Count];
        // Maps every input cell to its bin's region number; an empty list gives an empty array.
        for (var i = 0; i < cells.Count; i++) result[i] = comp[bins[i]];
        return result;
    }

    /// <summary>N различных позиций из pool: первые n шагов Fisher-Yates.</summary>
    public static int[] PickDistinct(int pool, int n, Random rnd)
    {
        // n is clamped into 0..pool, so asking for more positions than exist returns all of them.
        n = Math.Clamp(n, 0, Math.Max(0, pool));
        var a = new int[pool];
        for (var i = 0; i < pool; i++) a[i] = i;
        for (var i = 0; i < n; i++)
        {
            // j is drawn from i..pool-1, so each step swaps an unpicked index into slot i. The
            // first n slots are distinct and in random order.
            var j = i + rnd.Next(pool - i);
            (a[i], a[j]) = (a[j], a[i]);
        }
        return a.Take(n).ToArray();
    }

    /// <summary>Сдвиг точки в пределах клетки, округление до 6 знаков.</summary>
    public static (double, double) Jitter(double lat, double lon, double u1, double u2)
    {
        // u1 in [0, 1) shifts latitude by up to ±0.4 cell, which keeps the point within the middle
        // 80% of its cell.
        var dLat = (2 * CellDeg * 0.4) * (u1 - 0.5);
        // Longitude is widened by 1/cos(lat) so the east-west shift in metres matches the
        // north-south one; at 60° the span doubles to ±0.00016°. The 0.1 floor bounds the widening
        // near the poles.
        var dLon = CellDeg / Math.Max(0.1, Math.Cos(lat * Math.PI / 180)) * 0.8 * (u2 - 0.5);
        return (Math.Round(lat + dLat, 6), Math.Round(lon + dLon, 6));
    }

    /// <summary>Самый поздний слот (10:00 или 21:00 МСК) не позже now, в UTC.</summary>
    public static DateTime LastSlotUtc(DateTime nowUtc)
    {
        // The date is taken in Moscow time so that slot hours are matched against the Moscow
        // calendar day.
        var msk = nowUtc + MskOffset;
        // Checks today and then yesterday, later hours first. At 05:00 UTC (08:00 MSK) both of
        // today's slots are still ahead, so yesterday's 21:00 MSK, which is 18:00 UTC, is
        // returned.
        for (var day = 0; day <= 1; day++)
        {
            var date = msk.Date.AddDays(-day);
            foreach (var h in SlotHoursMsk.OrderByDescending(x => x))
            {
                var slot = DateTime.SpecifyKind(date.AddHours(h) - MskOffset, DateTimeKind.Utc);
                if (slot <= nowUtc) return slot;
            }
        }
        // Fallback is yesterday's latest slot hour.
        var fb = msk.Date.AddDays(-1); var last = SlotHoursMsk[^1];
        return DateTime.SpecifyKind(fb.AddHours(last) - MskOffset, DateTimeKind.Utc);
    }

    /// <summary>
    /// Returns the earliest slot strictly after now, checking today and then tomorrow with earlier
    /// hours first. At exactly 18:00 UTC, today's 21:00 MSK slot is not later than now, so
    /// tomorrow's 10:00 MSK (07:00 UTC) is returned, while LastSlotUtc returns the current instant.
    /// </summary>
    public static DateTime NextSlotUtc(DateTime nowUtc)
    {
        var msk = nowUtc + MskOffset;
        for (var day = 0; day <= 1; day++)
        {
            var date = msk.Date.AddDays(day);
            foreach (var h in SlotHoursMsk.OrderBy(x => x))
            {
                var slot = DateTime.SpecifyKind(date.AddHours(h) - MskOffset, DateTimeKind.Utc);
                if (slot > nowUtc) return slot;
            }
        }
        var fb = msk.Date.AddDays(2);
        return DateTime.SpecifyKind(fb.AddHours(SlotHoursMsk[0]) - MskOffset, DateTimeKind.Utc);
    }

    /// <summary>Слот наступил, и с него прошло не больше LateMax.</summary>
    public static bool Due(DateTime slotUtc, DateTime nowUtc) => nowUtc >= slotUtc && nowUtc - slotUtc <= LateMax;

    /// <summary>Срок жизни — часы уровня от рождения.</summary>
    public static DateTime ExpiresAt(DateTime spawnedUtc, int level) => spawnedUtc.AddHours(Of(level).Hours);

    /// <summary>Сид по часам слота из Ticks — детерминированный, без хэш-функций.</summary>
    public static int SeedOf(DateTime slotUtc) => (int)((slotUtc.Ticks / 36_000_000_000) % int.MaxValue);

    /// <summary>
    /// Checks run in a fixed order: distance, then GPS accuracy and age, then wheel data age, then
    /// speed. The first failure wins, so a fix 120 m away with poor accuracy reports Far. A NaN
    /// input fails its own check, and speed is compared by absolute value.
    /// </summary>
    public static ArtifactClaimState Check(double distM, double accM, double fixAgeS, double wheelAgeS, double wheelKmh)
    {
        if (double.IsNaN(distM) || distM > ClaimRadiusM) return ArtifactClaimState.Far;
        if (double.IsNaN(accM) || accM > MaxAccM || double.IsNaN(fixAgeS) || fixAgeS > MaxFixAgeS) return ArtifactClaimState.NoGps;
        if (double.IsNaN(wheelAgeS) || wheelAgeS > MaxWheelAgeS) return ArtifactClaimState.NoWheel;
        if (double.IsNaN(wheelKmh) || Math.Abs(wheelKmh) < MinMovingKmh) return ArtifactClaimState.Stopped;
        return ArtifactClaimState.Ok;
    }

    /// <summary>
    /// Haversine distance on a sphere of radius 6371 km; 0.001° of latitude gives about 111 m.
    /// Math.Min stops rounding from pushing the Asin argument above 1.
    /// </summary>
    public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
    {
        const double r = 6_371_000;
        var a1 = lat1 * Math.PI / 180;
        var a2 = lat2 * Math.PI / 180;
        var dLat = a2 - a1;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(a1) * Math.Cos(a2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return r * 2 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>
    /// Any state other than the four named ones maps to stopped.
    /// </summary>
    public static string StatusOf(ArtifactClaimState s) => s switch
    {
        ArtifactClaimState.Ok => StOk,
        ArtifactClaimState.Far => StFar,
        ArtifactClaimState.NoGps => StGps,
        ArtifactClaimState.NoWheel => StNoWheel,
        _ => StStopped,
    };

    /// <summary>
    /// Texts here are fixed Russian strings rather than catalog keys. Far, gps, rate, jump and off
    /// fall to the empty string, and JumpPhrase and GpsPhrase give the level-specific texts for the
    /// jump and GPS cases.
    /// </summary>
    public static string Phrase(string status, int level)
    {
        var l = Of(level);
        return status switch
        {
            StOk => $"{l.Name} ваш! +{l.Points} {PointsWord(l.Points)}",
            StNoWheel => "Подключите колесо, чтобы забрать артефакт",
            StStopped => "Забрать можно только на ходу: тронитесь",
            StTaken => "Этот камень уже забрал другой райдер",
            StExpired or StNotFound => "Камень исчез",
            StInactive => "Забирать артефакты нельзя: аккаунт заблокирован",
            _ => "",
        };
    }

    public static string JumpPhrase(int level) =>
        $"{Of(level).Name} дастся позже: от прошлой попытки или находки вы добрались слишком быстро. Будьте рядом — попробую снова";

    public static string GpsPhrase(int level) =>
        $"{Of(level).Name} рядом, но GPS сейчас неточный. Покатайтесь вокруг на ходу — заберу, как только поймаю точную точку";

    public static string PointsWord(int n) => Plural(n, "очко", "очка", "очков");
    public static string StonesWord(int n) => Plural(n, "камень", "камня", "камней");

    /// <summary>
    /// Russian plural choice by the last two digits of |n|: 1 and 21 take one, 2–4 and 22 take few,
    /// and 0, 5–20, 111 and 112 take many.
    /// </summary>
    public static string Plural(int n, string one, string few, string many)
    {
        var m10 = Math.Abs(n) % 10;
        var m100 = Math.Abs(n) % 100;
        if (m10 == 1 && m100 != 11) return one;
        if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) return few;
        return many;
    }

    /// <summary>
    /// Levels are clamped before grouping, so 0 and 1 merge into one group. [3, 10, 3] gives
    /// "10:1,3:2", and an empty sequence gives "". ParseSummary reads this format back.
    /// </summary>
    public static string Summary(IEnumerable<int> levels) =>
        string.Join(",", levels.GroupBy(x => Math.Clamp(x, 1, MaxLevel)).OrderByDescending(g => g.Key)
            .Select(g => g.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + g.Count().ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Drops parts that are not two invariant integers, levels outside 1..10 and counts below 1.
    /// Duplicate levels stay as separate rows, and null or blank input gives an empty list.
    /// </summary>
    public static List<(int Level, int Count)> ParseSummary(string? s)
    {
        var list = new List<(int, int)>();
        if (string.IsNullOrWhiteSpace(s)) return list;
        foreach (var part in s.Split(','))
        {
            var kv = part.Split(':');
            if (kv.Length == 2
                && int.TryParse(kv[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var lvl)
                && int.TryParse(kv[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cnt)
                && lvl is >= 1 and <= MaxLevel && cnt > 0) list.Add((lvl, cnt));
        }
        return list.OrderByDescending(x => x.Item1).ToList();
    }

    /// <summary>Имена уровней по ключам каталога; по умолчанию — LangBook.Ru.</summary>
    public static string LevelName(int level, ILangText? tx = null) => (tx ?? LangBook.Ru).T($"stone.{Math.Clamp(level, 1, MaxLevel).ToString(System.Globalization.CultureInfo.InvariantCulture)}.name");
    public static string LevelAcc(int level, ILangText? tx = null) => (tx ?? LangBook.Ru).T($"stone.{Math.Clamp(level, 1, MaxLevel).ToString(System.Globalization.CultureInfo.InvariantCulture)}.acc");
    /// <summary>
    /// A count of exactly 1 uses the plain name key, and any other count uses the plural key with
    /// the count.
    /// </summary>
    public static string CountName(int level, int count, ILangText? tx = null) { var t = tx ?? LangBook.Ru; var l = Math.Clamp(level, 1, MaxLevel).ToString(System.Globalization.CultureInfo.InvariantCulture); return count == 1 ? t.T($"stone.{l}.name") : t.N($"stone.{l}.count.n", count); }

    /// <summary>Строка о появлении камней: «N камней: 7 Бриллиант, 11 Рубин».</summary>
    public static string SpawnLine(int total, string summary, ILangText? tx = null)
    {
        var t = tx ?? LangBook.Ru;
        var names = ParseSummary(summary).Select(x => CountName(x.Level, x.Count, t)).ToList();
        // If the summary yields no valid entries, only the total is reported.
        return names.Count > 0 ? t.N("journal.art_spawn.list.n", total, string.Join(t.T("common.list_sep"), names)) : t.N("journal.art_spawn.n", total);
    }

    /// <summary>Доля оставшейся жизни: 1 → 0 между рождением и сроком.</summary>
    public static double LeftFraction(DateTime spawnedUtc, DateTime expiresUtc, DateTime nowUtc)
    {
        // A lifetime of zero or less gives 0. Spawned at 0 h, expiring at 4 h and read at 1 h
        // gives 0.75, clamped into 0..1.
        var total = (expiresUtc - spawnedUtc).TotalSeconds;
        return total > 0 ? Math.Clamp((expiresUtc - nowUtc).TotalSeconds / total, 0, 1) : 0;
    }

    /// <summary>«2 ч 17 мин», «<1 мин», ниже 1 часа — только минуты.</summary>
    public static string LeftText(DateTime expiresUtc, DateTime nowUtc, ILangText? tx = null)
    {
        var t = tx ?? LangBook.Ru;
        var left = expiresUtc - nowUtc;
        // Also covers times after expiry, because the negative remainder is below one minute.
        if (left.TotalMinutes < 1) return t.T("art.left.lt_min");
        // Whole hours are truncated from the total, and minutes are the remainder. 2 h 17 min 30 s
        // shows hours 2 and minutes 17, while 59 min uses the minutes-only text.
        var hours = (int)left.TotalHours;
        var min = left.Minutes;
        return hours <= 0 ? t.F("art.left.m", min) : t.F("art.left.h", hours, min);
    }

    /// <summary>«~340 м» / «~1.2 км».</summary>
    public static string DistanceText(double? m, ILangText? tx = null)
    {
        var t = tx ?? LangBook.Ru;
        if (!m.HasValue || double.IsNaN(m.Value)) return t.T("art.dist.unknown");
        var v = m.Value;
        // Values under 1000 m are shown in rounded metres, so 999.6 shows as 1000 m.
        if (v < 1000) return t.F("art.dist.m", (int)Math.Round(v));
        // Up to 9999 m one decimal is kept and from 10 km whole km are shown, in the catalog's
        // culture or else ru-RU. 1234 m becomes "1,2".
        return t.F("art.dist.km", (v / 1000).ToString(v < 10000 ? "0.0" : "0", t.NumberCulture ?? System.Globalization.CultureInfo.GetCultureInfo("ru-RU")));
    }

    public static List<(int Level, int Count)> Strip(int[] counts)
    {
        var rows = new List<(int, int)>();
        // Index l−1 holds the count for level l. Rows come out from level 10 down, zero counts are
        // skipped, and a short array just yields fewer rows.
        for (var l = MaxLevel; l >= 1; l--) if (counts.Length >= l && counts[l - 1] > 0) rows.Add((l, counts[l - 1]));
        return rows;
    }

    /// <summary>Безличное «кто-то» для чужих находок.</summary>
    public static string SomeoneWho(ILangText? tx = null) => (tx ?? LangBook.Ru).T("art.found.someone");

    /// <summary>Фраза об одном найденном камне.</summary>
    public static string FoundLine(string who, int level, int points, ILangText? tx = null)
    {
        // The level is given in the LevelAcc form from the same catalog as the rest of the line.
        var t = tx ?? LangBook.Ru;
        return t.F("art.found.line", who, LevelAcc(level, t), points);
    }
}

public sealed record ArtifactCity(string Name, double Lat, double Lon, double RadiusKm, int Min);
