/*
 * Turns rides into skill states and decides whether to upload or delete the owner's row on the
 * server. SkillHub.Load reads the finished ride files, Build stitches them and computes the
 * current and month-earlier states, and SyncAsync asks SkillSync.Plan for an action. After a
 * successful call, Sent or Deleted records the result in the local skill book. SkillChart turns
 * the same states into chart and sparkline coordinates. A semaphore lets only one sync run at a
 * time, and the static Last, LastCode and LastOwner keep the latest outcome for the status line.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Как присутствие в таблицах приводится к строке сервера.</summary>
public static class SkillSync
{
    public const int RefreshHours = 24;

    /// <summary>
    /// Both states use the same merged chains; only the cutoff moves back 30 days.
    /// </summary>
    public static (SkillState now, SkillState monthAgo) States(IEnumerable<RideSummary> summaries, DateTime nowUtc)
    {
        var chains = RideStitch.Chains(summaries).Select(c => RideStitch.Merge(c)).ToList();
        return (SkillRule.Compute(chains, nowUtc), SkillRule.Compute(chains, nowUtc.AddDays(-30)));
    }

    /// <summary>
    /// Checks run in order: sign-in, the board preference, enough counted rides, then whether the
    /// server already holds the same row. An empty plan means do nothing.
    /// </summary>
    public static SkillSyncPlan Plan(SkillState now, SkillState monthAgo, SkillBookData book, string owner, bool inBoard, bool journal,
        string wheelModel, DateTime nowUtc, bool complete = true)
    {
        var p = new SkillSyncPlan();
        if (string.IsNullOrEmpty(owner)) { p.Why = "нужен вход"; return p; }

        // Book values belong to another account if the owner differs, so they all become null, as
        // if nothing had been sent.
        bool mine = book.Owner == owner;
        int? ownPts = mine ? book.SentPoints : null;
        DateTime? sentUtc = mine ? book.SentUtc : null;
        DateTime? jrnUtc = mine ? book.JournalUtc : null;
        DateTime? joined = mine ? book.JoinedUtc : null;
        int? jrnPts = mine ? book.JournalPoints : null;

        if (!inBoard)
        {
            // Already recorded as out for this owner with no own points sent, so no delete is
            // repeated.
            if (book.OutOwner == owner && ownPts == null) p.Why = "в таблицах не участвует";
            else { p.Kind = SkillSyncKind.Delete; p.Why = "выход из таблиц"; }
            return p;
        }
        if (!now.Points.HasValue || !now.InBoard)
        {
            // With complete false (some rides still await rebuilt metrics), a row is not deleted
            // on a possibly partial count.
            if (ownPts != null && complete)
            { p.Kind = SkillSyncKind.Delete; p.Why = "зачётных поездок меньше пяти — строка убирается"; }
            else p.Why = "зачётных поездок меньше пяти";
            return p;
        }

        int pts = now.Points!.Value;
        string wheel = SkillRules.CleanWheel(wheelModel);
        // True when the server row already has the same points, ride count and cleaned wheel name.
        bool want = ownPts == pts && book.SentRides == now.Used.Count && book.SentWheel == wheel;
        // A send time in the future, for example after the clock went back, counts as stale and
        // forces a refresh.
        bool fresh = sentUtc.HasValue && (nowUtc - sentUtc.Value).TotalHours < RefreshHours && sentUtc.Value <= nowUtc;
        // Journal due after JournalEveryDays since the last entry, or if that entry lies in the
        // future; with no entry yet, counted from the join time.
        bool monthDue = jrnUtc.HasValue ? (nowUtc - jrnUtc.Value).TotalDays >= SkillRules.JournalEveryDays || jrnUtc.Value > nowUtc
            : joined.HasValue && (nowUtc - joined.Value).TotalDays >= SkillRules.JournalEveryDays;

        SkillUp? up = null;
        if (journal && monthDue)
        {
            // Baseline level comes from the last journal points; otherwise it comes from the
            // month-ago state, but only if that state had a level.
            int? prev = jrnPts.HasValue ? SkillRules.Level(jrnPts.Value) : monthAgo.HasLevel ? monthAgo.Level : null;
            up = SkillRule.Growth(now, monthAgo, prev);
            // Within 30 days of the last journal entry, growth is dropped unless points rose above
            // the journaled points.
            if (up != null && jrnUtc.HasValue && (nowUtc - jrnUtc.Value).TotalDays <= 30 && jrnPts.HasValue && pts <= jrnPts.Value)
                up = null;
        }
        if (want && fresh && up == null)
        { p.Why = "на сервере то же"; return p; }

        p.Kind = SkillSyncKind.Upload;
        p.Upload = SkillRule.Upload(now, wheel, up);
        // The reason names the journal row first, then a plain refresh of an unchanged row after
        // 24 hours, else changed points.
        p.Why = up != null ? "очки и строка журнала" : want ? "освежить строку" : "новые очки";
        return p;
    }

    public static void Sent(SkillBook book, string owner, SkillUpload up, SkillUploadResult res, DateTime nowUtc)
    {
        book.Update(d =>
        {
            // On a change of account, the previous owner's join and journal data are cleared
            // before the new owner's data is stored.
            if (d.Owner != owner) { d.JoinedUtc = null; d.JournalUtc = null; d.JournalPoints = null; }
            d.Owner = owner; d.OutOwner = "";
            // Join time is set only on the first successful send for this owner.
            d.JoinedUtc ??= nowUtc;
            d.SentPoints = up.Points;
            d.SentRides = up.Rides;
            d.SentWheel = up.Wheel ?? "";
            d.SentUtc = nowUtc;
            // A server-supplied journal time and points take precedence; otherwise a journaled
            // upload is dated now with the uploaded points.
            if (res.JournalAtUtc is { } at)
            { d.JournalUtc = at; d.JournalPoints = res.JournalPoints; }
            else if (res.Journal)
            { d.JournalUtc = nowUtc; d.JournalPoints = up.Points; }
        });
    }

    public static void Deleted(SkillBook book, string owner)
    {
        book.Update(d =>
        {
            // OutOwner is always set, but sent data is wiped only if the book was this owner's or
            // had no owner.
            d.OutOwner = owner;
            if (d.Owner == owner || d.Owner.Length == 0)
            {
                d.Owner = ""; d.SentPoints = null; d.SentRides = 0; d.SentWheel = "";
                d.SentUtc = null; d.JournalUtc = null; d.JournalPoints = null; d.JoinedUtc = null;
            }
        });
    }
}

public static class SkillStatusText
{
    public static string Line(SkillState st, bool inBoardPref, SkillStatus last, int lastCode)
    {
        // Board preference off: the text shows that the user has left, must sign in, or is still
        // waiting to leave.
        if (!inBoardPref)
            return last == SkillStatus.NotNeeded || last == SkillStatus.Left ? L.T("skbook.status.left")
                : last == SkillStatus.NeedSignIn ? L.T("skbook.status.out_signin") : L.T("skbook.status.out_pending");
        return last switch
        {
            SkillStatus.NeedSignIn => L.T("skbook.status.in_signin"),
            SkillStatus.Offline => L.F("skbook.status.offline", SkillText.BoardLine(st)),
            SkillStatus.Refused => L.F("skbook.status.refused", SkillText.BoardLine(st), lastCode),
            _ => SkillText.BoardLine(st),
        };
    }
}

/// <summary>Одна точка графика.</summary>
public sealed class SkillPoint
{
    public DateTime Utc;
    public int Points;
    public SkillRide Ride = null!;
    public double?[] K = new double?[SkillRules.Criteria];
}

/// <summary>Как значения ложатся в окно графика. По оси Y и деления уровней.</summary>
public sealed class SkillChartMap
{
    public int Min, Max;
    public List<(float X, float Y)> Pts = new();
    public List<(float Y, string Name)> Levels = new();
}

public static class SkillChart
{
    /// <summary>Не больше стольких точек.</summary>
    public const int MaxPoints = 400;

    /// <summary>Только зачётные поездки: в графике и итог выглядели бы иначе.</summary>
    public static List<SkillPoint> Series(IReadOnlyList<RideSummary> rides, DateTime fromUtc, DateTime nowUtc)
    {
        var list = new List<SkillPoint>();
        var order = rides.Where(r => r != null && r.StartedUtc >= fromUtc && r.StartedUtc <= nowUtc)
            .OrderBy(r => r.StartedUtc).ToList();
        if (order.Count > MaxPoints)
            order = order.Skip(order.Count - MaxPoints).ToList();
        foreach (var ride in order)
        {
            /// <summary>Состояние сразу после конца этой поездки.</summary>
            var st = SkillRule.Compute(rides, ride.EndUtc.AddSeconds(1));
            // Matched by instance, so the ride must be the same object the caller passed; rides
            // that did not count yield no point.
            var use = st.Used.FirstOrDefault(x => ReferenceEquals(x.Ride, ride));
            if (use != null && st.Points is int p)
                list.Add(new SkillPoint { Utc = ride.StartedUtc, Points = p, K = st.K, Ride = use });
        }
        return list;
    }

    public static SkillChartMap Map(IReadOnlyList<SkillPoint> s, float w, float h)
    {
        var m = new SkillChartMap { Min = 0, Max = SkillRules.MaxPoints };
        if (s.Count == 0 || w <= 0 || h <= 0) return m;

        int lo = s.Min(x => x.Points), hi = s.Max(x => x.Points);
        /// <summary>Запас сверху и снизу, но не до потолка и дна: иначе график превращается в прямую.</summary>
        m.Min = Math.Max(0, (lo - 30) / 100 * 100);
        m.Max = Math.Min(SkillRules.MaxPoints, (hi + 30 + 99) / 100 * 100);
        // A span under 200 is widened. Example: lo 350, hi 360 first gives 300..400, then Max 500
        // and Min 300. If the cap clips Max, Min is pulled down to keep 200.
        if (m.Max - m.Min < 200)
        {
            m.Max = Math.Min(SkillRules.MaxPoints, m.Min + 200);
            m.Min = Math.Max(0, m.Max - 200);
        }
        /// <summary>По времени, не по порядку: между поездками иногда месяцы.</summary>
        double t0 = s[0].Utc.Ticks, t1 = s[s.Count - 1].Utc.Ticks;
        foreach (var p in s)
        {
            // Assumes the series is time-sorted, as Series returns it. One point, or all points at
            // the same time, are drawn at the horizontal centre.
            float x = t1 > t0 ? (float)((p.Utc.Ticks - t0) / (t1 - t0) * w) : w / 2;
            m.Pts.Add((x, Y(p.Points, m, h)));
        }
        // Starts at 1, so level 0's floor never gets a line.
        for (int i = 1; i < SkillRules.Levels; i++)
        {
            int floor = SkillRules.LevelFloor(i);
            /// <summary>Только если порог попадает в окно: иначе рисуется пунктир у самого края.</summary>
            if (floor > m.Min && floor < m.Max)
                m.Levels.Add((Y(floor, m, h), SkillRules.LevelName(i, L.Book)));
        }
        return m;
    }

    /// <summary>
    /// Inverted because screen Y grows downward: Min maps to h and Max maps to 0.
    /// </summary>
    private static float Y(double points, SkillChartMap m, float h)
        => (float)(h - (points - m.Min) / (m.Max - m.Min) * h);

    /// <summary>Мини-график под плиткой: одна величина, без осей.</summary>
    public static List<(float X, float Y)> Spark(IReadOnlyList<double?> values, float w, float h)
    {
        // Nulls are dropped before spacing, so X follows the index among the present values, not
        // the original positions.
        var vals = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        var p = new List<(float X, float Y)>();
        if (vals.Count == 0 || w <= 0 || h <= 0) return p;
        double lo = vals.Min(), hi = vals.Max();
        // A span under 10 is widened to exactly 10 around the midpoint; this also avoids division
        // by zero when all values are equal.
        if (hi - lo < 10)
        {
            var mid = (hi + lo) / 2;
            lo = mid - 5;
            hi = mid + 5;
        }
        for (int i = 0; i < vals.Count; i++)
            p.Add((vals.Count > 1 ? (float)i / (vals.Count - 1) * w : w / 2, (float)(h - (vals[i] - lo) / (hi - lo) * h)));
        return p;
    }

    /// <summary>
    /// Returns -1 for an empty map; on a tie the earlier point wins.
    /// </summary>
    public static int Nearest(SkillChartMap m, float x)
    {
        int best = -1;
        float bd = float.MaxValue;
        for (int i = 0; i < m.Pts.Count; i++)
        {
            var d = Math.Abs(m.Pts[i].X - x);
            if (d < bd)
            {
                bd = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Оценки, с которых начинали и на которых остановились.</summary>
    public static (int From, int To)? FromTo(IReadOnlyList<double?> values)
    {
        var vals = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // First and last present values, rounded; null when none are present.
        return vals.Count == 0 ? null : ((int)Math.Round(vals[0]), (int)Math.Round(vals[vals.Count - 1]));
    }

    /// <summary>Итог шкалы из одной поездки.</summary>
    public static int Contribution(double?[] k, int i)
    {
        if (i < 0 || i >= SkillRules.Criteria) return 0;
        // A missing or out-of-array score falls back to EmptyScore.
        double v = i < k.Length && k[i] != null ? k[i]!.Value : SkillRules.EmptyScore;
        // Example: score 80 with weight 25 gives 80*25/100*10 = 200.
        return (int)Math.Round(v * SkillRules.Weights[i] / 100 * 10);
    }

    public static int WeightPct(double?[] k, int i)
        => i < 0 || i >= SkillRules.Criteria ? 0 : SkillRules.Weights[i];
}

/// <summary>Готовое к выводу. Состояние страницы.</summary>
public sealed class SkillView
{
    public SkillUp? Growth;
    public SkillState Now = new();
    public SkillState MonthAgo = new();
    public List<RideSummary> Rides = new();
    /// <summary>
    /// Keyed by reference, so two merged rides with equal contents keep separate file lists.
    /// </summary>
    public Dictionary<RideSummary, IReadOnlyList<string>> Files = new(ReferenceEqualityComparer.Instance);

    /// <summary>Сколько поездок ждёт пересборки её метрик.</summary>
    public int Stale;
}

/// <summary>Синхронизация с сервером.</summary>
public static class SkillHub
{
    /// <summary>
    /// Tick count of the last accepted RidesChanged event, used for throttling; Gate lets only one
    /// SyncAsync run at a time.
    /// </summary>
    private static long _lastTicks;
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static SkillView Build(System.Collections.Generic.IEnumerable<RideSummary> sums, DateTime nowUtc)
    {
        var v = new SkillView();
        var all = sums.Where(s => s != null).ToList();
        // A non-zero count makes the plan incomplete, which blocks deletions.
        v.Stale = all.Count(RideIndex.IsStale);
        foreach (var chain in RideStitch.Chains(all))
        {
            var merged = RideStitch.Merge(chain);
            v.Rides.Add(merged);
            v.Files[merged] = chain.Select(x => x.File).ToList();
        }
        v.Now = SkillRule.Compute(v.Rides, nowUtc);
        v.MonthAgo = SkillRule.Compute(v.Rides, nowUtc.AddDays(-30));
        // Growth is measured against the month-ago level only if that state had one.
        v.Growth = SkillRule.Growth(v.Now, v.MonthAgo, v.MonthAgo.HasLevel ? v.MonthAgo.Level : null);
        return v;
    }

    /// <summary>Набор файлов: всё, кроме пишущегося.</summary>
    public static SkillView Load(WheelSession s)
    {
        /// <summary>Пишущийся до проверки в итог не входит.</summary>
        string cur = s.Log.CurrentFile;
        var files = s.Log.Files().Where(f => !string.Equals(f, cur, StringComparison.Ordinal)).ToArray();
        return Build(RideLibrary.LoadReady(files), DateTime.UtcNow);
    }

    public static string WheelModel(WheelSession s, SkillState st)
    {
        var a = st.WheelAddress;
        // Empty when the state has no wheel address or the garage does not know it.
        return a == null || a.Length == 0 ? "" : s.Garage.Find(a)?.TableLine ?? "";
    }

    public static int LastCode { get; private set; }
    public static SkillStatus Last { get; private set; } = SkillStatus.None;
    public static string LastOwner { get; private set; } = "";

    /// <summary>
    /// The last result is shown only if it was recorded for this same owner; otherwise the status
    /// is None.
    /// </summary>
    public static string StatusLine(SkillState st, bool inBoardPref, string owner)
        => SkillStatusText.Line(st, inBoardPref, string.Equals(owner ?? "", LastOwner, StringComparison.Ordinal) ? Last : SkillStatus.None, LastCode);

    /// <summary>Одна постановка за раз.</summary>
    public static async Task SyncAsync(WheelSession s, ApiClient api, SkillView v)
    {
        await Gate.WaitAsync();
        try
        {
            var now = DateTime.UtcNow;
            string owner = api.DragOwner;
            // Recorded before the early returns, so the status that follows belongs to this owner.
            LastOwner = owner;
            if (owner.Length == 0) { Last = SkillStatus.NeedSignIn; return; }
            // An owner who has not yet seen the skill feature gets no sync and no status.
            if (!SkillPrefs.SeenBy(owner)) { Last = SkillStatus.None; return; }

            bool inBoard = SkillPrefs.InBoardOf(owner);
            var plan = SkillSync.Plan(v.Now, v.MonthAgo, s.Skill.Get(), owner, inBoard, SkillPrefs.Journal, WheelModel(s, v.Now), now, v.Stale == 0);
            if (plan.Kind == SkillSyncKind.Upload && plan.Upload != null)
            {
                var r = await api.SaveSkillAsync(plan.Upload);
                if (r.Ok && r.Value is { } res)
                {
                    SkillSync.Sent(s.Skill, owner, plan.Upload, res, now);
                    Last = SkillStatus.Ok;
                    AppLog.Info("SKILL", "навык отправлен: " + plan.Why + (res.Journal ? ", строка журнала записана" : ""));
                }
                else
                {
                    Fail(r.NoNetwork, r.Status, "навык не принят сервером", false);
                }
            }
            else if (plan.Kind == SkillSyncKind.Delete)
            {
                var r = await api.DeleteSkillAsync();
                if (r.Ok)
                {
                    SkillSync.Deleted(s.Skill, owner);
                    // If the user still wants to be on the board (for example, the row was removed
                    // for too few rides), the status is Pending rather than Left.
                    Last = inBoard ? SkillStatus.Pending : SkillStatus.Left;
                    AppLog.Info("SKILL", "строка навыка на сервере убрана: " + plan.Why);
                }
                else
                {
                    Fail(r.NoNetwork, r.Status, "строка навыка на сервере не убрана", !inBoard);
                }
            }
            else
            {
                Last = inBoard ? SkillStatus.Pending : SkillStatus.Left;
            }
            if (s.Skill.SaveProblem != null) AppLog.Warn("SKILL", "память навыка не записана на телефон");
        }
        catch (Exception ex)
        {
            AppLog.Warn("SKILL", "обмен с сервером: " + ex.GetType().Name);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Priority: 401 means sign-in, then a failed exit, then no network, else refusal. Only
    /// refusals other than 401 are logged with their code.
    /// </summary>
    private static void Fail(bool noNetwork, int code, string what, bool leaving)
    {
        LastCode = code;
        Last = code == 401 ? SkillStatus.NeedSignIn
            : leaving ? SkillStatus.LeaveFailed
            : noNetwork ? SkillStatus.Offline
            : SkillStatus.Refused;
        if (!noNetwork && code != 401) AppLog.Warn("SKILL", what + ": код " + code);
    }

    /// <summary>Пересобрать метрики в фоне и отправить состояние навыка.</summary>
    public static void Attach(WheelSession s, Func<ApiClient> api)
    {
        s.RidesChanged += () =>
        {
            var now = Environment.TickCount64;
            // Events within 20 seconds of the last accepted one are ignored; an accepted one syncs
            // after a 3-second delay.
            if (now - Interlocked.Read(ref _lastTicks) < 20_000) return;
            Interlocked.Exchange(ref _lastTicks, now);
            Run(3000);
        };
        /// <summary>Не только при пересборке.</summary>
        Run(30000);

        void Run(int delayMs)
            => Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs);
                var a = api();
                // Skips the sync when there is no client or the owner has not seen the feature.
                if (a == null || !SkillPrefs.SeenBy(a.DragOwner)) return;
                await SyncAsync(s, a, Load(s));
            }
            catch (Exception ex)
            {
                AppLog.Warn("SKILL", "пересчёт навыка: " + ex.GetType().Name);
            }
        });
    }
}
