/*
 * Scores each ride on six criteria and turns them into a rider's overall skill state, with
 * localized text to explain the result. Compute groups rides by wheel and works out a safe speed
 * once per wheel, using that wheel's speed-band PWM history. It then rates each ride with Rate and
 * takes medians over the newest counted rides. Growth compares two states from Compute, and Upload
 * packs a state for sending. SkillText builds display strings from the same states, and it calls
 * MarginSeconds so the K6 explanation matches the K6 score.
 */
using EucAppProject.Shared;
using static EucAppProject.Shared.SkillRules;

namespace EucAppProject.Mobile.Services;

public static class SkillRule
{
    /// <summary>≥ 0.7 от своей удержанной = 100 (71 и 99 = одинаково).</summary>
    public const double SafeShareFrom = 0.7;
    /// <summary>≤ 0.55 от своей = 0.</summary>
    public const double SafeSharePart = 0.55;
    /// <summary>
    /// Seconds of margin riding that earn a full speed score: 900 seconds (15 minutes) gives 100.
    /// </summary>
    public const int SpeedFullSec = 900;
    /// <summary>
    /// Acceleration time that scores 100; AccSlowSec scores 0, and times in between are scored
    /// linearly.
    /// </summary>
    public const double AccFastSec = 3;
    public const double AccSlowSec = 9;
    /// <summary>
    /// The speed and acceleration parts of K6 have weights that add up to 1.
    /// </summary>
    public const double SpeedWeight = 0.7;
    public const double AccWeight = 0.3;

    /// <summary>
    /// Limits for estimating a wheel's safe speed from PWM per speed band (see SafeFromBands).
    /// </summary>
    public const int SafeWindowDays = 120;
    public const int SafeMinSteadySec = 600;
    public const int SafeBandMinSec = 60;
    public const double SafeMinSlope = 0.2;
    public const int SafeFitBands = 4;
    public const double SafeMaxBeyondKmh = 30;
    public const double SafeLoKmh = 20;
    public const double SafeHiKmh = 150;

    /// <summary>
    /// The GPS distance must be at least 1000 m and between 0.5 and 1.3 times GpsWheelM for a ride
    /// to count.
    /// </summary>
    public const int GpsMinMeters = 1000;
    public const double GpsShareLo = 0.5;
    public const double GpsShareHi = 1.3;

    /// <summary>
    /// An address and a wheel name can never collide, because name keys get a "name:" prefix.
    /// Addresses are upper-cased and names lower-cased so keys match case-insensitively.
    /// </summary>
    public static string WheelKey(RideSummary r) =>
        string.IsNullOrWhiteSpace(r.Address) ? "name:" + (r.Wheel ?? "").Trim().ToLowerInvariant() : r.Address.Trim().ToUpperInvariant();

    /// <summary>
    /// Sums per-band seconds and seconds-weighted median PWM over all given rides, then passes the
    /// totals to SafeFromBands.
    /// </summary>
    public static double? WheelSafeKmh(IEnumerable<RideSummary> wheelRides, DateTime asOfUtc)
    {
        var m = new long[RideSkillCalc.BandCount];
        var sum = new double[RideSkillCalc.BandCount];
        foreach (var r in wheelRides)
        {
            // Rides without both band arrays add nothing.
            if (r.Skill?.PwmBandSec is not { } band || r.Skill.PwmBandMed is not { } bandMed) continue;
            // Only rides from the SafeWindowDays before asOfUtc are used; later rides are skipped.
            if (r.StartedUtc > asOfUtc || (asOfUtc - r.StartedUtc).TotalDays > SafeWindowDays) continue;
            for (int i = 0; i < band.Count && i < bandMed.Count && i < m.Length; i++)
            {
                m[i] += band[i];
                // bandMed is divided by 10, so sum / seconds later gives the time-weighted mean
                // PWM for the band.
                sum[i] += band[i] * (bandMed[i] / 10.0);
            }
        }
        return SafeFromBands(m, sum);
    }

    /// <summary>
    /// Estimates the speed at which mean PWM reaches RideSkillCalc.SafePwm. Returns null if the
    /// data is too thin or the result is below SafeLoKmh; otherwise the result is capped at
    /// SafeHiKmh and rounded to 0.1.
    /// </summary>
    public static double? SafeFromBands(long[] n, double[] sum)
    {
        // Needs at least 600 steady seconds in total.
        if (n.Sum() < SafeMinSteadySec) return null;

        var pts = new List<(double Kmh, double Med)>();
        for (int i = 0; i < n.Length; i++)
            if (n[i] >= SafeBandMinSec) pts.Add((SafeLoKmh + (i + 0.5) * RideSkillCalc.BandStepKmh, sum[i] / n[i]));
        if (pts.Count < 2) return null;

        double v;
        // The first qualifying band whose PWM reaches the threshold decides the case: the slowest
        // band, a later band, or none (-1).
        int j = pts.FindIndex(p => p.Med >= RideSkillCalc.SafePwm);
        if (j == 0) v = pts[0].Kmh;
        else if (j > 0)
        {
            var (a, b) = (pts[j - 1], pts[j]);
            // Linear interpolation between the two bands. For example, with a threshold of 70 and
            // bands (40 km/h, 60) and (50 km/h, 80), v = 40 + 10·10/20 = 45. A PWM step of 0.01 or
            // less falls back to the upper band's speed.
            v = b.Med - a.Med > 0.01 ? a.Kmh + (RideSkillCalc.SafePwm - a.Med) * (b.Kmh - a.Kmh) / (b.Med - a.Med) : b.Kmh;
        }
        else
        {
            // No band reaches the threshold, so a seconds-weighted line is fitted through up to
            // four of the fastest qualifying bands and extended upward.
            var top = new List<(double Kmh, double Med, double Weight)>();
            for (int i = n.Length - 1; i >= 0 && top.Count < SafeFitBands; i--)
                if (n[i] >= SafeBandMinSec) top.Add((SafeLoKmh + (i + 0.5) * RideSkillCalc.BandStepKmh, sum[i] / n[i], n[i]));
            double w = top.Sum(x => x.Weight);
            double mk = top.Sum(x => x.Kmh * x.Weight) / w, mp = top.Sum(x => x.Med * x.Weight) / w;
            double varK = top.Sum(x => x.Weight * (x.Kmh - mk) * (x.Kmh - mk));
            double cov = top.Sum(x => x.Weight * (x.Kmh - mk) * (x.Med - mp));
            // The slope is never below 0.2, which stops a flat or falling fit from pushing the
            // estimate very far out.
            double slope = Math.Max(SafeMinSlope, varK > 0 ? cov / varK : 0);
            double maxKmh = pts[^1].Kmh;
            // The extrapolated speed stays between the fastest observed band and 30 km/h above it.
            v = Math.Min(mk + (RideSkillCalc.SafePwm - mp) / slope, maxKmh + SafeMaxBeyondKmh);
            v = Math.Max(v, maxKmh);
        }
        return v >= SafeLoKmh ? Math.Round(Math.Min(v, SafeHiKmh), 1) : null;
    }

    /// <summary>
    /// Counts seconds spent with a margin to the safe speed. Speeds up to 55% of safe earn nothing,
    /// speeds from 70% earn full credit, and speeds in between earn linear credit. Example: with
    /// safe 60 and a bucket centred at 37.5, the ratio is 0.625, so half of that bucket's seconds
    /// count.
    /// </summary>
    public static int MarginSeconds(RideSkill f, double safeKmh)
    {
        // The !(> 0) test also rejects NaN.
        if (f.MarginHist is not { } hist || !(safeKmh > 0)) return 0;
        double secs = 0;
        for (int i = 0; i < hist.Count; i++)
            secs += Math.Clamp(((RideSkillCalc.HistFromKmh + (i + 0.5) * RideSkillCalc.HistStepKmh) / safeKmh - SafeSharePart) / (SafeShareFrom - SafeSharePart), 0, 1) * hist[i];
        return (int)Math.Round(secs);
    }

    /// <summary>
    /// Returns null when there is no PWM or the ride is too short. Returns 0 after any PWM85 event
    /// or when the wheel has no safe speed. Example: 450 margin seconds give a speed score of 50,
    /// and a 6 s acceleration gives 50, so K6 is 50.
    /// </summary>
    public static double? K6(RideSkill f, double? wheelSafeKmh)
    {
        if (!f.HasPwm || f.MovingSec < RideSkillCalc.MinMovingSec) return null;
        if (f.Pwm85Count > 0) return 0;
        if (wheelSafeKmh is not { } safe) return 0;

        double speed = Math.Clamp(100.0 * MarginSeconds(f, safeKmh: safe) / SpeedFullSec, 0, 100);
        if (f.AccelSec is not { } a) return Math.Round(speed, 1);
        double acc = Math.Clamp(100.0 * (AccSlowSec - a) / (AccSlowSec - AccFastSec), 0, 100);
        return Math.Round(SpeedWeight * speed + AccWeight * acc, 1);
    }

    /// <summary>
    /// Takes a weighted mean over all Criteria slots, with unknown slots scored as EmptyScore. It
    /// gives null when fewer than RideMinCriteria slots are known.
    /// </summary>
    public static double? Total(double?[] k)
    {
        double sum = 0, wsum = 0;
        int known = 0;
        for (int i = 0; i < Criteria; i++)
        {
            double? kk = i < k.Length ? k[i] : null;
            if (kk is not null) known++;
            sum += (kk ?? EmptyScore) * Weights[i];
            wsum += Weights[i];
        }
        return known >= RideMinCriteria && wsum > 0 ? Math.Round(sum / wsum, 1) : null;
    }

    /// <summary>
    /// Total is computed even for rides that are not counted. WhyNot records the first failed
    /// check.
    /// </summary>
    public static SkillRide Rate(RideSummary ride, double? wheelSafeKmh)
    {
        var x = new SkillRide { Ride = ride, WheelSafeKmh = wheelSafeKmh };
        var f = ride.Skill;
        if (f is null)
        {
            // When skill data is missing, the reason is chosen in this order: an older schema,
            // then a ride too short, then a failed calculation.
            x.WhyNot = ride.Schema < RideSummary.SchemaNow ? L.T("skillrule.why.not_recounted") : ride.MovingSec < RideSkillCalc.MinMovingSec ? L.T("skillrule.why.too_short") : L.T("skillrule.why.failed");
            return x;
        }
        if (f.Version < 2)
        {
            x.OldMethod = true;
            x.WhyNot = OldMethodWhy;
            return x;
        }
        x.K[0] = f.K1; x.K[1] = f.K2; x.K[2] = f.K3; x.K[3] = f.K4; x.K[4] = f.K5;
        x.K[5] = K6(f, wheelSafeKmh);
        x.Total = Total(x.K);

        // The checks run in order and only the first failure is reported. Counted is set only when
        // every check passes.
        if (string.IsNullOrWhiteSpace(ride.Wheel) && string.IsNullOrWhiteSpace(ride.Address)) x.WhyNot = L.T("skillrule.why.no_wheel");
        else if (f.MovingSec < RideMinMovingSec) x.WhyNot = L.T("skillrule.why.lt10min");
        else if (f.Meters < RideMinMeters) x.WhyNot = L.T("skillrule.why.lt2km");
        else if (!f.HasPwm) x.WhyNot = L.T("skillrule.why.no_pwm_k6");
        else if (f.GpsM < GpsMinMeters) x.WhyNot = L.T("skillrule.why.gps_lt_1km");
        else if (f.GpsM < GpsShareLo * f.GpsWheelM) x.WhyNot = L.T("skillrule.why.gps_lt_half");
        else if (f.GpsM > GpsShareHi * f.GpsWheelM) x.WhyNot = L.T("skillrule.why.gps_gt_wheel");
        else if (x.Total is null) x.WhyNot = L.T("skillrule.why.lt3criteria");
        else x.Counted = true;
        return x;
    }

    public static string OldMethodWhy => L.T("skillrule.old_method.why");

    /// <summary>
    /// Future and null rides are dropped. The rest are sorted newest first, so Used holds the
    /// newest TopRides counted rides from the window.
    /// </summary>
    public static SkillState Compute(IEnumerable<RideSummary> rides, DateTime nowUtc)
    {
        var raw = rides.Where(r => r is not null && r.StartedUtc <= nowUtc).OrderByDescending(r => r.StartedUtc).ToList();
        var byWheel = raw.GroupBy(WheelKey).ToDictionary(g => g.Key, g => g.ToList());
        var safeKmh = new Dictionary<string, double?>();
        var st = new SkillState();
        foreach (var r in raw)
        {
            var key = WheelKey(r);
            // The safe speed is computed lazily, once per wheel key, from all of that wheel's
            // rides.
            if (!safeKmh.TryGetValue(key, out var safe)) safeKmh[key] = safe = WheelSafeKmh(byWheel[key], nowUtc);
            st.All.Add(Rate(r, safe));
        }
        var win = st.All.Where(x => x.Counted && (nowUtc - x.Ride.StartedUtc).TotalDays <= WindowDays).ToList();
        st.CountedInWindow = win.Count;
        st.Used = win.Take(TopRides).ToList();
        if (st.Used.Count == 0) return st;

        // The median total is scaled by 10, rounded away from zero and clamped to 0..MaxPoints.
        st.Points = (int)Math.Round(HealthText.Median(st.Used.Select(x => x.Total!.Value)) * 10, MidpointRounding.AwayFromZero);
        st.Points = Math.Clamp(st.Points.Value, 0, MaxPoints);
        for (int i = 0; i < Criteria; i++)
        {
            var vals = st.Used.Where(x => x.K[i] is not null).Select(x => x.K[i]!.Value).ToList();
            // The median for each criterion uses only the rides where that criterion is known.
            if (vals.Count > 0) st.K[i] = Math.Round(HealthText.Median(vals), 0);
        }
        // Weakest is the lowest known criterion. The strict < means ties keep the lower index.
        double worst = double.MaxValue;
        for (int i = 0; i < Criteria; i++)
            if (st.K[i] is { } kk && kk < worst)
            {
                worst = kk;
                st.Weakest = i;
            }
        // The wheel comes from the newest ride in Used.
        st.Wheel = st.Used[0].Ride.Wheel ?? "";
        st.WheelAddress = st.Used[0].Ride.Address;
        return st;
    }

    /// <summary>
    /// Returns null unless there is a new level above baseLevel or the points rose since a month
    /// ago. Top holds the two biggest criterion gains of at least 1, with ties going to the lower
    /// index.
    /// </summary>
    public static SkillUp? Growth(SkillState now, SkillState monthAgo, int? baseLevel)
    {
        if (now.Points is not { } g) return null;
        bool newLevel = now.HasLevel && baseLevel is { } b && now.Level > b;
        if (!newLevel && !(monthAgo.Points is { } month && month < g)) return null;
        var top = new List<SkillDelta>();
        for (int i = 0; i < Criteria; i++)
            if (now.K[i] is { } nowK && monthAgo.K[i] is { } monthK && nowK - monthK >= 1)
                top.Add(new SkillDelta { K = i, Delta = (int)Math.Round(nowK - monthK) });
        return new SkillUp
        {
            From = monthAgo.Points is { } why && why < g ? why : null,
            NewLevel = newLevel,
            Top = top.OrderByDescending(t => t.Delta).ThenBy(t => t.K).Take(2).ToArray(),
        };
    }

    /// <summary>
    /// Points defaults to 0 and each criterion is rounded and clamped to 0..100.
    /// </summary>
    public static SkillUpload Upload(SkillState st, string wheelModel, SkillUp up) => new()
    {
        Method = MethodVersion,
        Points = st.Points ?? 0,
        Rides = Math.Clamp(st.Used.Count, 0, TopRides),
        Criteria = st.K.Select(x => x is { } v ? (int?)Math.Clamp((int)Math.Round(v), 0, 100) : null).ToArray(),
        Wheel = CleanWheel(wheelModel),
        Up = up,
    };
}

public static class SkillText
{
    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats invariantly and then uses a comma as the decimal separator.
    /// </summary>
    static string N(double x, string f = "0") => x.ToString(f, C).Replace('.', ',');

    public static string LevelCap(int level)
    {
        string n = Shared.SkillRules.LevelName(level, L.Book);
        return n.Length == 0 ? n : char.ToUpperInvariant(n[0]) + n[1..];
    }

    public static string NextLevel(int points)
    {
        int lvl = Shared.SkillRules.Level(points);
        // Level 4 and above is treated as the top, so no next level is shown.
        if (lvl >= 4) return L.T("skillrule.level.top");
        int need = Shared.SkillRules.LevelFloor(lvl + 1) - points;
        return L.N("skillrule.next_level.n", need, Shared.SkillRules.LevelName(lvl + 1, L.Book));
    }

    public static string Confidence(SkillState st)
    {
        int n = st.Used.Count;
        if (n == 0) return L.T("skillrule.confidence.none");
        int kk = st.K.Count(x => x is not null);
        string line = L.N("skillrule.confidence.n", n, SkillRules.WindowDays, kk, SkillRules.Criteria);
        // Fewer than LevelMinRides rides get a preliminary note.
        return n < SkillRules.LevelMinRides ? line + L.T("skillrule.confidence.prelim") : line;
    }

    public static string BoardLine(SkillState st) => st.InBoard
        ? L.F("skillrule.board.enough", st.CountedInWindow)
        : L.N("skillrule.board.need.n", SkillRules.BoardMinRides - st.CountedInWindow);

    public static string Rule => L.T("skillrule.rule");

    public static string Advice(int k) => k switch
    {
        0 => L.T("skillrule.advice.k0"), 1 => L.T("skillrule.advice.k1"), 2 => L.T("skillrule.advice.k2"),
        3 => L.T("skillrule.advice.k3"), 4 => L.T("skillrule.advice.k4"), 5 => L.T("skillrule.advice.k5"),
        _ => "",
    };

    public static string Empty(int k, RideSkill? f, double? wheelSafeKmh)
    {
        if (f is null) return L.T("skillrule.empty.no_ride");
        // Explains why criterion k has no value; index 5 is K6.
        return k switch
        {
            0 or 1 => L.T("skillrule.empty.lt2min"),
            2 => f.HasPwm ? L.T("skillrule.empty.lt2min") : L.T("skillrule.empty.no_pwm"),
            3 => f.Brakes == 0 ? L.T("skillrule.empty.no_brakes") : L.F("skillrule.empty.brakes_n", f.Brakes, 4),
            4 => f.ImuSec is null ? L.T("skillrule.empty.no_imu")
                : !f.ImuGood ? L.F("skillrule.empty.imu_pct", N(f.ImuPct ?? 0))
                : L.T("skillrule.empty.few_turns"),
            5 => f.HasPwm ? L.T("skillrule.empty.lt2min") : L.T("skillrule.empty.no_pwm"),
            _ => "",
        };
    }

    public static string Facts(int k, RideSkill f, double? wheelSafeKmh)
    {
        switch (k)
        {
            case 0:
                return L.F("skillrule.facts.k0", N(f.SmoothPct ?? 0, "0.#"), f.Harsh);
            case 1:
                return f.SlowCount == 0 ? L.T("skillrule.facts.k1.none")
                    : L.F("skillrule.facts.k1.list", f.SlowCount, string.Join(", ", (f.SlowTop ?? new()).Take(3)));
            case 2:
                return f.HasPwm
                    ? L.F("skillrule.facts.k2", f.Pwm65Sec, f.Pwm70Sec, f.Pwm75Sec, f.Pwm80Sec, f.Pwm85Count)
                    : "";
            case 3:
                return L.F("skillrule.facts.k3", f.Brakes, f.BrakesSmooth);
            case 4:
                return f.ImuSec is null ? "" : L.F("skillrule.facts.k4", f.Turns, f.TurnsJerky, f.Wobbles);
            default:
                if (!f.HasPwm) return "";
                if (f.Pwm85Count > 0) return L.T("skillrule.facts.k6.pwm85");
                if (wheelSafeKmh is not { } safe) return L.T("skillrule.facts.k6.no_safe");
                // MarginSeconds / 60 uses integer division, so this shows whole minutes.
                string s = L.F("skillrule.facts.k6.margin", N(safe), N(SkillRule.SafeShareFrom * safe), N(SkillRule.SafeSharePart * safe), SkillRule.MarginSeconds(f, safeKmh: safe) / 60);
                return f.AccelSec is { } a ? s + L.F("skillrule.facts.k6.accel", N(a, "0.0")) : s;
        }
    }

    public static string GrowthLine(int now, SkillUp? up, int? monthAgo)
    {
        // With no growth, the month-ago points are shown only if they were higher.
        if (up is null) return monthAgo is { } m && m > now ? L.F("skillrule.growth.month_ago", m) : "";
        string what = up.Top is { Length: > 0 }
            ? ": " + string.Join(", ", up.Top.Select(t => SkillRules.NameLow(t.K, L.Book) + " +" + t.Delta))
            : "";
        return up.From is { } b ? L.F("skillrule.growth.line", b, now, what)
            : up.NewLevel ? L.F("skillrule.level.new", Shared.SkillRules.LevelName(Shared.SkillRules.Level(now), L.Book)) : "";
    }

    /// <summary>
    /// The spoken text is always in Russian, whatever the current language.
    /// </summary>
    public static string Voice(int points) =>
        $"Новый уровень навыка езды: {Shared.SkillRules.LevelName(Shared.SkillRules.Level(points), LangBook.Ru)}. Навык {points}.";

    public static string MethodLine => L.T("skillrule.method.line");

    public static string LevelPending(int rides) => L.F("skillrule.level.pending", SkillRules.LevelMinRides, rides);

    public static string EmptyNote => L.T("skillrule.empty_note");
}
