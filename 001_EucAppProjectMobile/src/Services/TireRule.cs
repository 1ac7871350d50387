using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services
{
    /// <summary>The tire-pressure check, as a rule — no knob asks.</summary>
    public static class TireRule
    {
        // --- the few facts that could be argued: fixed, named, in one place.
        public const double WarnPct = 1.0;        // above 1 % room is warn, above 2 % bad
        public const double BadPct = 2.0;
        public const double WarnSigmas = 3.0;     // this many normal swings is the floor
        public const double BadSigmas = 6.0;      // twice that is bad
        public const double MaxSigma = 1.0;       // spread beyond this is noisy, not a method
        public const double MinGpsPct = 50.0;     // below this the speed itself is wrong
        public const long MinDistanceM = 2000;    // too short, the lead never forms
        public const int MinBandSec = 120;        // a band's lead needs ≥ 2 min ridden in it
        public const double BandShare = 0.7;      // a band counts when 70 % of the rides have it
        public const int RecentCount = 3;         // the latest rides form the likeness
        public const int RecentMin = 2;           // fewer than this and we hold back
        public const int RecentDays = 14;         // the newest rides are most reliable
        public const int RefMin = 3;              // fewer judged rides to base on, and we hold back
        public const int RefFromDays = 7;         // the base: a week back
        public const int RefToDays = 45;          // and no older than this…
        public const int FirstCount = 3;          // …or the first three
        public const int LastCount = 5;           // or the five last
        public const int RefMaxDays = 120;        // a baseline older than this says nothing now
        public const double MinRatio = 0.8;       // ratios outside these bounds are dropped
        public const double MaxRatio = 1.2;
        public const int NoDataRides = 5;         // no GPS for this many: a distance, not a shrug

        public const double HoldRelease = 0.5;    // below this share of the warn floor counts as back on track
        public const double TopMargin = 0.5;
        public const int ShortEpisode = 3;        // an episode this short or shorter was no decision
        public const double BandBelow = 1.0;

        /// <summary>Does this garage entry kind reset the tire norm?</summary>
        public static bool ResetsNorm(string kind) => GarageKinds.ResetsTireNorm(kind);

        /// <summary>Lead in percent from a speed ratio; a ratio above 1 gives a negative lead.</summary>
        public static double LeadOf(double ratio) => (1 / ratio - 1) * 100;

        /// <summary>
        /// <paramref name="rides"/> may be all of the account’s: <see cref="GarageMatch.Belongs"/>
        /// keeps only this wheel’s rides.
        /// <paramref name="all"/> is the wheels the account has, next to <paramref name="w"/>.
        /// </summary>
        public static TireHealth Check(GarageWheel w, IEnumerable<RideSummary> rides,
            IReadOnlyList<GarageWheel> all, DateTime nowUtc)
        {
            // The norm window opens at the last norm-resetting garage entry. The ten-minute
            // allowance lets an entry made just now still count.
            var h = new TireHealth { EpochUtc = w.NormSince(ResetsNorm, nowUtc.AddMinutes(10)) };

            var mine = new List<RideSummary>();
            foreach (var r in rides)
                if (r != null && GarageMatch.Belongs(r, w, all) && (h.EpochUtc == null || r.StartedUtc >= h.EpochUtc)
                    && r.StartedUtc <= nowUtc.AddMinutes(5))
                    mine.Add(r);

            // A stitched ride is one ride: one tour, one answer.
            var chains = RideStitch.Chains(mine);
            var list = new List<Ride>();
            int looked = 0, recentLooked = 0;
            foreach (var chain in chains)
            {
                var ride = new Ride { Start = chain[0].StartedUtc };
                double metres = 0, whm = 0, wkm = 0;
                foreach (var rr in chain)
                {
                    // A ride with weak GPS, no distance or no bands adds nothing, not even metres.
                    // A chain can then fall under MinDistanceM even when its raw distance is
                    // enough.
                    if (rr.GpsPct < MinGpsPct || rr.DistanceM <= 0 || rr.GpsBands == null) continue;
                    metres += rr.DistanceM;
                    foreach (var g in rr.GpsBands)
                    {
                        int i = g == null ? -1 : Array.IndexOf(RideMetrics.BandLo, g.LoKmh);
                        // Bands whose lower bound is not in BandLo, with no time, or with a ratio
                        // out of bounds are skipped. The negated comparisons also reject NaN.
                        if (i < 0 || !(g.Seconds > 0) || !(g.Ratio >= MinRatio && g.Ratio <= MaxRatio)) continue;
                        ride.Sec[i] += g.Seconds;
                        ride.Sum[i] += g.Ratio * g.Seconds;
                    }
                    if (rr.WhPerKm > 0) { whm += rr.Wh; wkm += rr.Km; }
                }
                // looked and recentLooked count long-enough chains whose parts all have Schema 4
                // or higher, whatever their GPS quality. They feed the "no usable GPS" reasons
                // further down.
                if (chain.All(x => x.Schema >= RideSummary.SchemaGarage))
                {
                    if (chain.Sum(x => Math.Max(0, x.DistanceM)) >= MinDistanceM)
                    {
                        looked++;
                        if ((nowUtc - chain[0].StartedUtc).TotalDays <= RecentDays) recentLooked++;
                    }
                }
                if (metres < MinDistanceM) continue;
                ride.WhPerKm = wkm > 0 ? whm / wkm : null;
                list.Add(ride);
            }

            // The band everything is read at: the newest band most recent rides have, preferably
            // one ridden in the last two weeks. Else the newest with that share, else the most-ridden band.
            int bandIdx = -1;
            {
                // Freshness is measured from the newest usable ride, not from now. A long pause
                // therefore does not empty fresh. If nothing falls within RefMaxDays, all rides
                // are used.
                var asOf = list.Count > 0 ? list.Max(x => x.Start) : nowUtc;
                var fresh = list.Where(x => (asOf - x.Start).TotalDays <= RefMaxDays).ToList();
                if (fresh.Count == 0) fresh = list;
                int nb = RideMetrics.BandLo.Length;
                var qHalf = Enumerable.Range(0, nb).Select(b => fresh.Count(x => x.Lead(b) != null)).ToArray();
                var qWeek = Enumerable.Range(0, nb).Select(b => list.Count(x => x.Lead(b) != null && (asOf - x.Start).TotalDays <= RecentDays)).ToArray();
                int qAny = fresh.Count(x => Enumerable.Range(0, nb).Any(b => x.Lead(b) is double));
                for (int i = nb - 1; i >= 0 && bandIdx < 0; i--)
                    if (qHalf[i] > 0 && qHalf[i] >= BandShare * qAny && qWeek[i] >= 2) bandIdx = i;   // newest: an active band
                for (int i = nb - 1; i >= 0 && bandIdx < 0; i--)
                    if (qHalf[i] > 0 && qHalf[i] >= BandShare * qAny) bandIdx = i;                    // newest with the share
                for (int i = nb - 1; i >= 0 && bandIdx < 0; i--)
                    if (qHalf[i] > 0 && qHalf[i] == qHalf.Max()) bandIdx = i;                         // the most-ridden band
            }
            var pts = new List<TirePoint>();
            if (bandIdx >= 0)
            {
                h.BandLoKmh = RideMetrics.BandLo[bandIdx];
                foreach (var x in list)
                {
                    var lead = x.Lead(bandIdx);
                    if (lead != null) pts.Add(new TirePoint(x.Start, (double)lead, x.WhPerKm));
                }
            }
            // Run and Judge walk backwards by index and compare ages, so the points must be in
            // time order.
            pts.Sort((a, b) => a.StartedUtc.CompareTo(b.StartedUtc));
            h.Points = pts;

            var run = Run(pts);
            h.HeldRides = run.Held;
            h.Holding = run.Holding;
            var res = run.Res;
            double daysSilent = pts.Count > 0 ? (nowUtc - pts[^1].StartedUtc).TotalDays : 0;
            // After more than RecentDays without a point, only a warn or bad verdict survives, and
            // only until RefMaxDays. Any other result becomes None.
            if (daysSilent > RecentDays && (res is not (Outcome.Warn or Outcome.Bad) || daysSilent > RefMaxDays)) res = Outcome.None;

            // `and` binds tighter than `or`, so run.Shown is checked only together with Bad. Ok
            // and Warn enter without that check.
            if (res is Outcome.Ok or Outcome.Warn or Outcome.Bad && run.Shown != null)
            {
                var run2 = run.Shown;
                h.RecentPct = run2.Rec; h.RefPct = run2.Ref; h.DeltaPct = run2.Delta; h.WarnAtPct = run2.WarnAt;
                h.RecentWhPerKm = run2.RecWh; h.RefWhPerKm = run2.RefWh;
                h.Level = res == Outcome.Bad ? HealthLevel.Bad : res == Outcome.Warn ? HealthLevel.Warn : HealthLevel.Ok;
            }

            int recentPts = pts.Count(p => (nowUtc - p.StartedUtc).TotalDays <= RecentDays);
            if (res == Outcome.Noisy)
            {
                h.Level = HealthLevel.None; h.Noisy = true;
                h.Why = L.T("ghealth.tire.why.noisy");                              // spread too wide to judge
            }
            else if (res == Outcome.Uneven)
            {
                h.Level = HealthLevel.None;
                h.Why = L.T("ghealth.tire.why.uneven");                              // too wide a spread over too few baseline rides
            }
            else if (res == Outcome.None && pts.Count == 0
                     && mine.Any(x => x.Schema < RideSummary.SchemaGarage))
            {
                h.Level = HealthLevel.None;
                h.Why = HealthText.StaleWhy;
            }
            else if (res == Outcome.None && pts.Count == 0 && looked >= NoDataRides)                     // enough rides, none with usable GPS
            {
                h.Level = HealthLevel.None;
                h.Why = L.T("ghealth.tire.why.no_gps_check");
            }
            else if (res == Outcome.None && recentPts < RecentMin && recentLooked >= NoDataRides)         // recent rides without usable GPS
            {
                h.Level = HealthLevel.None;
                h.Why = L.T("ghealth.tire.why.no_gps_recent") + (h.BandLoKmh is int bl ? L.F("ghealth.tire.why.at_speed", new object[] { BandText(bl) }) : "") + L.T("ghealth.tire.why.no_gps_tail");
            }
            else if (res == Outcome.None)                                  // not enough rides behind a number
            {
                h.Level = HealthLevel.None;
                // This simulates k extra rides at the newest lead, at most 8, and keeps the first
                // k that yields a verdict. NeedMore stays 0 if none does.
                for (int k = 1; k <= 8 && h.NeedMore == 0; k++)       // how many more rides in that band would give an answer?
                {
                    var plus = new List<TirePoint>(pts);
                    var anchor = pts.Count > 0 ? pts[^1].LeadPct : 0;
                    // Each simulated ride is one second apart after nowUtc, so it sorts after
                    // every real point and counts as recent.
                    for (int j = 0; j < k; j++) plus.Add(new TirePoint(nowUtc.AddSeconds(j + 1), anchor, null));
                    var r2 = Run(plus).Res;
                    if (!(r2 is Outcome.None or Outcome.Uneven)) h.NeedMore = k;
                }
                bool any2w = pts.Any(p => (nowUtc - p.StartedUtc).TotalDays <= RecentDays);
                string why = pts.Count == 0
                    ? (h.EpochUtc != null ? L.T("ghealth.tire.reason.restarted") : L.T("ghealth.reason.little"))
                    : run.Restarted && any2w ? L.T("ghealth.tire.reason.harder")
                    : any2w ? L.T("ghealth.tire.reason.forming")
                    : pts.Any(p => (nowUtc - p.StartedUtc).TotalDays <= RefMaxDays) ? L.T("ghealth.tire.reason.stale2w")
                    : L.T("ghealth.tire.reason.longidle");
                h.Why = why + HealthText.NeedTail(h.NeedMore, L.T("ghealth.tire.need.what"));
            }
            return h;
        }

        // A run: bad shows at once; a warn episode holds its rides out of the baseline until the
        // lead is back within half the warn floor. A drop well below the norm starts the norm anew.

        // Spread of a baseline: the larger of the scaled median absolute deviation and the trimmed
        // range over its expected span; with fewer than five values, the range over 1.5.
        public static int TrimOf(int n) => Math.Max(1, (n + 10) / 20);
        public static double Sigma(IReadOnlyList<double> xs) => SigmaTop(xs).Item1;
        public static (double, double) SigmaTop(IReadOnlyList<double> xs)
        {
            int n = xs.Count;
            if (n == 0) return (0, 0);
            if (n < 2) return (0, xs[0]);
            var s = xs.OrderBy(x => x).ToList();
            // With 2 to 4 values, the spread is the full range over 1.5. Example: leads 0.2, 0.5
            // and 1.1 give 0.9/1.5 = 0.6.
            if (n < 5) return ((s[n - 1] - s[0]) / 1.5, s[n - 1]);
            double median = HealthText.Median(s);
            // 1.4826 scales the median absolute deviation to a normal standard deviation.
            double spread = 1.4826 * HealthText.Median(s.Select(x => Math.Abs(x - median)));
            int trim = TrimOf(n);
            // This is the expected distance between the trimmed extreme order statistics of a
            // normal sample, using Blom-style positions.
            double span = 2 * HealthText.NormInv((n - trim - 0.375) / (n + 0.25));
            return (Math.Max(spread, (s[n - 1 - trim] - s[trim]) / span), s[n - 1 - trim]);
        }

        /// <summary>
        /// Per-band accumulators over a stitched chain: Sum holds ratio times seconds, so Sum/Sec
        /// is the time-weighted mean ratio. A band yields a lead only with at least MinBandSec
        /// seconds and a mean inside MinRatio..MaxRatio.
        /// </summary>
        private sealed class Ride { public DateTime Start; public double[] Sec = new double[RideMetrics.BandLo.Length], Sum = new double[RideMetrics.BandLo.Length]; public double? WhPerKm; public double? Lead(int b) => Sec[b] >= MinBandSec && Sum[b] / Sec[b] is double v && v >= MinRatio && v <= MaxRatio ? LeadOf(v) : (double?)null; }
        private sealed class Step { public Outcome Res; public double Rec, Ref, Delta, WarnAt; public bool Down; public double? RecWh, RefWh; public List<int> Recent = new(); }

        private static Step Judge(List<TirePoint> pts, int i, bool[] held, int normFrom, bool wide)
        {
            var st = new Step();
            DateTime t = pts[i].StartedUtc;
            double age(int j) => (t - pts[j].StartedUtc).TotalDays;
            int b = i;
            while (b > normFrom && age(b - 1) <= RefMaxDays) b--;                // back over the rides since the norm, no older than the baseline limit
            // While a warn episode is holding, the recent window widens from RecentDays to
            // RefToDays so the episode can still be judged.
            int need = wide ? RefToDays : RecentDays;
            for (int j = i; j >= b && st.Recent.Count < RecentCount && age(j) <= need; j--) st.Recent.Insert(0, j);
            if (st.Recent.Count < RecentMin) return st;
            var first = pts[st.Recent[0]].StartedUtc;
            var before = new List<int>();
            // Only rides strictly earlier than the first recent ride can be baseline. This keeps
            // the recent and baseline sets apart.
            for (int j = b; j < st.Recent[0]; j++) if (pts[j].StartedUtc < first) before.Add(j);
            var src = before.Where(j => !held[j]).ToList();
            List<int> baseSel(List<int> from)
            {
                var sel = from.Where(j => age(j) >= RefFromDays && age(j) <= RefToDays).ToList();
                // Baseline preference: rides 7–45 days old, then the oldest three within 45 days,
                // then the last five within RefMaxDays. Each fallback needs at least three rides.
                if (sel.Count < 3) sel = from.Where(j => age(j) <= RefToDays).Take(FirstCount).ToList();
                if (sel.Count < 3) sel = from.Where(j => age(j) <= RefMaxDays).TakeLast(LastCount).ToList();
                return sel;
            }
            var baseline = baseSel(src);
            // If held rides leave too few, the baseline is rebuilt with them included. A long
            // episode still gets judged this way, against its own rides.
            if (baseline.Count < 3) baseline = baseSel(before);
            if (baseline.Count < RefMin) return st;
            var vals = baseline.Select(j => pts[j].LeadPct).ToList();
            var (sg, trimmedMax) = SigmaTop(vals);
            // A spread wider than MaxSigma withholds a verdict. With five or more baseline rides
            // it is Noisy; with fewer it is Uneven.
            if (sg > MaxSigma) { st.Res = baseline.Count >= 5 ? Outcome.Noisy : Outcome.Uneven; return st; }
            st.Ref = HealthText.Median(vals);
            // With five or more values, the floor is also raised to the gap between the trimmed
            // top and the median, plus HoldRelease. Example: median 0.4, trimmed top 1.6 gives a
            // shift of 1.7.
            double shift = vals.Count >= 5 ? Math.Max(0, trimmedMax - st.Ref) + HoldRelease : 0;
            st.WarnAt = Math.Max(Math.Max(WarnPct, WarnSigmas * sg), shift);
            double badAt = Math.Max(Math.Max(BadPct, BadSigmas * sg), 2 * shift);
            bool showRec = st.Recent.Count >= 3;
            var rv = st.Recent.Select(j => pts[j].LeadPct).ToList();
            st.Rec = showRec ? HealthText.Median(rv)
                      : wide ? rv.Max() : rv.Min();
            st.Delta = st.Rec - st.Ref;
            // Bad needs three recent rides. Two rides can reach Warn at most.
            st.Res = st.Delta >= badAt && showRec ? Outcome.Bad : st.Delta >= st.WarnAt ? Outcome.Warn : Outcome.Ok;
            // Down requires three recent rides. The median must be at least the warn floor below
            // the norm, and every ride at least half of it below.
            st.Down = showRec && st.Delta <= -st.WarnAt && rv.All(v => v - st.Ref <= -st.WarnAt * HoldRelease);
            st.RecWh = HealthText.MedianOrNull(st.Recent.Select(j => pts[j].WhPerKm));
            st.RefWh = HealthText.MedianOrNull(baseline.Select(j => pts[j].WhPerKm));
            return st;
        }
        private sealed class RunResult { public Outcome Res; public Step? Shown; public int Held; public bool Holding; public bool Restarted; }
        private static RunResult Run(List<TirePoint> pts)
        {
            var held = new bool[pts.Count];
            bool hold = false;
            DateTime first = default;
            var episodeHeld = new List<int>();
            var runs = new List<(DateTime, List<int>)>();
            int normFrom = 0;
            var last = new RunResult();
            for (int i = 0; i < pts.Count; i++)
            {
                var t = pts[i].StartedUtc;
                // A hold older than RefMaxDays is dropped, and its rides count in the baseline
                // again.
                if (hold && (t - first).TotalDays > RefMaxDays)
                { foreach (var h in episodeHeld) held[h] = false; hold = false; episodeHeld = new List<int>(); }
                var st = Judge(pts, i, held, normFrom, hold);
                last.Res = st.Res; last.Holding = false;
                if (st.Res is Outcome.Warn or Outcome.Bad)
                {
                    if (!hold) { hold = true; first = t; episodeHeld = new List<int>(); }
                    last.Shown = st;
                    foreach (var j in st.Recent)
                        if (pts[j].LeadPct - st.Ref >= st.WarnAt * HoldRelease && !held[j])
                        { held[j] = true; episodeHeld.Add(j); }
                }
                else if (st.Res == Outcome.Ok)
                {
                    last.Shown = st;
                    // An Ok result still inside half the warn floor keeps the episode open and is
                    // reported as a holding warn.
                    if (hold && st.Delta >= st.WarnAt * HoldRelease)
                    {                                            // not back on track yet:
                        if (!held[i]) { held[i] = true; episodeHeld.Add(i); }   // this ride is held too
                        last.Res = Outcome.Warn; last.Holding = true;            // and the warn stays.
                        continue;
                    }
                    if (hold)
                    {
                        hold = false;
                        if (episodeHeld.Count <= ShortEpisode)                    // short episodes: two within 45 days release their held rides
                        {
                            runs.Add((t, episodeHeld));
                            var recent = runs.Where(e => (t - e.Item1).TotalDays <= RefToDays).ToList();
                            // Episodes of at most ShortEpisode held rides are kept. If two or more
                            // ended within RefToDays of this one, their held rides are released as
                            // ordinary variation.
                            if (recent.Count >= 2) foreach (var e in recent) foreach (var j in e.Item2) held[j] = false;
                        }
                        episodeHeld = new List<int>();
                    }
                    // The norm restarts at the first recent ride, so earlier rides drop out of
                    // later baselines. The result is None until a new baseline forms.
                    if (st.Down) { normFrom = st.Recent[0]; last.Res = Outcome.None; last.Shown = null; }
                }
                else if (hold)
                {
                    if (!held[i]) { held[i] = true; episodeHeld.Add(i); }
                    last.Res = Outcome.Warn; last.Holding = true;
                }
                else { hold = false; episodeHeld = new List<int>(); last.Shown = null; }
            }
            last.Held = held.Count(x => x);
            // Restarted is set only while fewer than 2·RecentCount points exist since the restart
            // and there is still no verdict.
            last.Restarted = normFrom > 0 && last.Res == Outcome.None && pts.Count - normFrom < RecentCount * 2;
            return last;
        }

        private enum Outcome { None, Noisy, Uneven, Ok, Warn, Bad }

        public static string Title(HealthLevel l) => l switch
        {
            HealthLevel.Bad => L.T("ghealth.tire.title.bad"),
            HealthLevel.Warn => L.T("ghealth.tire.title.warn"),
            HealthLevel.Ok => L.T("ghealth.tire.title.ok"),
            _ => L.T("ghealth.tire.title.none"),
        };
        public static string Short(HealthLevel l) => HealthText.Short(l);
        public static string Fmt(double v) => HealthText.Fmt(v);
        public static string Lead(double v) => v >= 0 ? L.F("ghealth.tire.lead.ahead", Fmt(v)) : L.F("ghealth.tire.lead.behind", Fmt(-v));
        public static string Detail(TireHealth h)
        {
            if (h.Level == HealthLevel.None) return h.Why;
            var s = L.F("ghealth.tire.detail", Lead(h.RecentPct ?? 0), Lead(h.RefPct ?? 0));
            if (h.Level >= HealthLevel.Warn)
            {
                s += L.F("ghealth.tire.detail.delta", Fmt(h.DeltaPct ?? 0));
                // Energy change is mentioned only from 3 % up, rounded to a whole percent.
                if (h.WhChangePct is double wc && Math.Abs(wc) >= 3)
                    s += L.F("ghealth.tire.detail.wh", wc > 0 ? L.T("ghealth.tire.wh.up") : L.T("ghealth.tire.wh.down"), Math.Round(Math.Abs(wc)));
            }
            return s + (h.Holding ? L.T("ghealth.tire.detail.holding") : ".");
        }
        public static string Why => L.T("ghealth.tire.why");
        public static string Advice => L.T("ghealth.tire.advice");

        public static string BandText(int loKmh)
        {
            int i = Array.IndexOf(RideMetrics.BandLo, loKmh);
            // The last band, or a value not in BandLo, has no upper bound and is shown as "from".
            return i < 0 || i + 1 >= RideMetrics.BandLo.Length ? L.F("ghealth.band.from", loKmh) : L.F("ghealth.band.range", loKmh, RideMetrics.BandLo[i + 1]);
        }
        public static string Need(TireHealth h) => L.F("ghealth.tire.need", h.BandLoKmh is int bl ? BandText(bl) : L.T("ghealth.tire.band.default"));

        public static string VoiceTitle(GarageWheel w, string? knownTitle)
            => string.IsNullOrWhiteSpace(knownTitle) ? (w.Nick.Length > 0 ? w.Nick : w.Name.Length > 0 ? w.Name : L.T("voice.ghealth.wheel")) : knownTitle.Trim();
        public static string Voice(string wheelTitle) => L.F("voice.ghealth.pressure", wheelTitle);

        public static string Sub(TireHealth h) => h.Level switch
        {
            HealthLevel.Ok => L.T("ghealth.tire.sub.ok"),
            HealthLevel.Warn or HealthLevel.Bad => h.Holding ? L.T("ghealth.tire.sub.holding") : L.F("ghealth.tire.sub.bad", Fmt(h.DeltaPct ?? 0)),
            _ => h.Why,
        };
        public static string Banner(HealthLevel l) => L.F("ghealth.tire.banner", l == HealthLevel.Bad ? L.T("ghealth.tire.banner.bad") : L.T("ghealth.tire.banner.warn"));
    }
}
