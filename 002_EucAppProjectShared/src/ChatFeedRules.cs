using System;
using System.Globalization;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>
/// The chat feed's rules as plain, testable functions: paging, the cache
/// merge and trim, grouping and day headers, time and last-seen phrases,
/// the tick word, the top cap, the typing beat and the new-rows badge.
/// </summary>
public static class ChatFeedRules
{
    /// <summary>One screenful.</summary>
    public const int PageSize = 40;

    /// <summary>
    /// One screenful and one id beyond, so HasMoreAfter can tell whether
    /// there is more.
    /// </summary>
    public const int FetchSize = PageSize + 1;

    /// <summary>
    /// How many rows the client keeps.
    /// </summary>
    public const int CacheSize = 60;

    /// <summary>
    /// Two messages more than this many minutes apart are not one group.
    /// </summary>
    public const double GroupGapMinutes = 10.0;

    /// <summary>How close to the top the first visible row has to be to load more.</summary>
    public const int NearTopItems = 3;

    /// <summary>How many screenfuls a jump to an old unread is allowed to read.</summary>
    public const int JumpMaxPages = 10;

    /// <summary>
    /// These are seconds on the caller's clock. A beat is sent every 3 s and the indicator lasts 6
    /// s, so one lost beat does not make it blink.
    /// </summary>
    public const double TypingShowSec  = 6.0;
    public const double TypingSendEverySec = 3.0;
    public const double HighlightSec   = 1.6;

    public const string Heart = "❤\uFE0F";

    /// <summary>
    /// What a lifted cap becomes: everything.
    /// </summary>
    public const long NoCap = long.MaxValue;

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private static readonly string[] MonthsGen =
    {
        "января", "февраля", "марта", "апреля", "мая", "июня",
        "июля", "августа", "сентября", "октября", "ноября", "декабря",
    };

    // ── Time ──

    // Kind guards: a time that is not marked local is read as UTC, a
    // local one is converted. Public so the blocks do not convert on
    // their own: one seam either way.
    public static System.DateTime AsUtc(System.DateTime t)
        => t.Kind != System.DateTimeKind.Local
            ? System.DateTime.SpecifyKind(t, System.DateTimeKind.Utc)
            : t.ToUniversalTime();

    /// <summary>
    /// This goes through AsUtc, so an unspecified kind is read as UTC, not as local.
    /// </summary>
    public static System.DateTime ToLocal(System.DateTime t)
        => AsUtc(t).ToLocalTime();

    /// <summary>
    /// The day header above a group: today, yesterday, otherwise the day and
    /// month from the string book, with the year only when it is not this year.
    /// </summary>
    /// <remarks>
    /// localDay/localToday are LOCAL dates: the day a rider's clock says.
    /// </remarks>
    public static string DayLabel(System.DateTime localDay, System.DateTime localToday, ILangText? tx = null)
    {
        // With no book given, Russian is the default.
        var lang = tx ?? LangBook.Ru;
        var d = localDay.Date;
        var now = localToday.Date;
        if (d == now) return lang.T("chatr.today");
        // Only exactly one day back reads as yesterday. Two days back gets a date.
        if (d == now.AddDays(-1)) return lang.T("chatr.yesterday");
        // The key is built from the month number 1 to 12 in invariant digits, so the culture
        // cannot change the key.
        var month = lang.T("chatr.month." + d.Month.ToString(CultureInfo.InvariantCulture));
        return d.Year == now.Year
            ? lang.F("chatr.date", d.Day, month)
            : lang.F("chatr.date_year", d.Day, month, d.Year);
    }

    // Returns "" for the unset instant; the clock is formatted with Ru.
    public static string TimeLabel(System.DateTime createdUtc,
        System.Func<System.DateTime, System.DateTime>? toLocal = null)
        => createdUtc == default ? ""
            : (toLocal ?? ToLocal)(createdUtc).ToString("HH:mm", Ru);

    // ── Groups ──

    public static bool NewGroup(ChatRowKey? prev, ChatRowKey cur)
        => prev is null
        || prev.UserId != cur.UserId
        || prev.Mine != cur.Mine
        || (AsUtc(cur.AtUtc) - AsUtc(prev.AtUtc)).TotalMinutes > GroupGapMinutes;

    /// <summary>
    /// Everything the editor computed per row while it drew: the day a
    /// rider's clock says, the fold, the bounds. Day is re-derived from
    /// the dates on every beat, not remembered.
    /// </summary>
    /// <remarks>
    /// localDay/localToday are LOCAL dates.
    /// </remarks>
    public static System.Collections.Generic.List<ChatRowLayout> Layout(
        System.Collections.Generic.IReadOnlyList<ChatRowKey> rows,
        long? firstUnreadId,
        System.Func<System.DateTime, System.DateTime>? toLocal = null,
        System.DateTime? localToday = null,
        ILangText? tx = null)
    {
        var local = toLocal ?? ToLocal;
        // Today falls back to the machine clock. Tests should pass localToday so the labels stay
        // fixed.
        var now = localToday ?? DateTime.Now;
        var days = new string?[rows.Count];
        var newGroup = new bool[rows.Count];
        var unreadHead = new bool[rows.Count];

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var prev = i > 0 ? rows[i - 1] : null;
            // The first row always opens a day. After that, a day opens when the rider's local
            // date changes, not the UTC date.
            var day = prev is null || local(r.AtUtc).Date != local(prev.AtUtc).Date;
            days[i] = day ? DayLabel(local(r.AtUtc), now, tx) : null;
            // Only a row whose id equals firstUnreadId gets the unread header. A null id marks no
            // row.
            unreadHead[i] = firstUnreadId is { } u && r.Id == u;
            // A day header or an unread header always starts a new group, even inside the
            // 10-minute gap.
            newGroup[i] = day || unreadHead[i] || NewGroup(prev, r);
        }

        var layout = new System.Collections.Generic.List<ChatRowLayout>(rows.Count);
        // This is a second pass because LastInGroup reads the next row's newGroup, which the first
        // pass has to fill in first.
        for (var i = 0; i < rows.Count; i++)
            layout.Add(new ChatRowLayout(
                days[i],
                unreadHead[i],
                newGroup[i],
                i == rows.Count - 1 || newGroup[i + 1]));
        return layout;
    }

    /// <summary>
    /// The first unread row that is not one's own, the anchor of most jumps.
    /// </summary>
    public static long? FirstUnread(System.Collections.Generic.IReadOnlyList<ChatRowKey> rows, long lastReadId)
    {
        // The rows are read in list order, so for the first unread row they must be sorted by id,
        // oldest first.
        foreach (var r in rows)
            if (!r.Mine && r.Id > lastReadId) return r.Id;
        return null;
    }

    /// <summary>
    /// The tail's tick: nothing on a pending row (id 0) or an incoming one.
    /// Double means read; single means sent.
    /// </summary>
    public static string Ticks(bool mine, long id, long otherLastReadId)
        => mine && id > 0 ? id <= otherLastReadId ? "✓✓" : "✓" : "";

    /// <summary>
    /// The last-seen phrase from the string book, Russian by default.
    /// </summary>
    public static string LastSeen(bool online, System.DateTime? lastSeenUtc, System.DateTime nowUtc,
        System.Func<System.DateTime, System.DateTime>? toLocal = null,
        ILangText? tx = null)
    {
        var lang = tx ?? LangBook.Ru;
        if (online) return lang.T("chatr.seen.online");
        // A null or default time gives an empty phrase, not "long ago".
        if (lastSeenUtc is not { } raw || raw == default) return "";
        var local = toLocal ?? ToLocal;
        // Subtract the same domain it was stored in: the caller's nowUtc may
        // be kind-marked either way.
        var diff = AsUtc(nowUtc) - AsUtc(raw);
        if (diff.TotalMinutes < 1) return lang.T("chatr.seen.now");
        // The minutes are truncated. Example: 59.9 minutes reads as 59.
        if (diff.TotalMinutes < 60) return lang.F("chatr.seen.min", (int)diff.TotalMinutes);

        var d = local(raw);
        var n = local(nowUtc);
        var time = d.ToString("HH:mm", Ru);
        // At an hour or more, the phrase is the local clock time. Today and yesterday are compared
        // by local date, not by the 24-hour difference.
        if (d.Date == n.Date) return lang.F("chatr.seen.at", time);
        if (d.Date == n.Date.AddDays(-1)) return lang.F("chatr.seen.yesterday", time);

        // Anything older is the day it happened.
        return lang.F("chatr.seen.day", DayLabel(d, n, lang));
    }

    /// <summary>
    /// What the app already has plus what a fetch returned, sorted, once per
    /// id, the server's copy winning.
    /// </summary>
    /// <remarks>
    /// A full page keeps the cached rows older than it, but only when the
    /// cache reaches into the page; a short page is the whole thread.
    /// </remarks>
    public static System.Collections.Generic.List<T> Merge<T>(
        System.Collections.Generic.IReadOnlyList<T>? cached,
        System.Collections.Generic.IReadOnlyList<T> server,
        System.Func<T, long> id,
        int pageSize = PageSize)
    {
        var all = new System.Collections.Generic.List<T>();
        // A short page skips the cache entirely. Rows cached but missing from the server then drop
        // out as deleted.
        if (server.Count >= pageSize && cached is { Count: > 0 })
        {
            var oldest = server.Min(id);
            // Older cached rows are kept only when the cache overlaps the page. A cache that lies
            // wholly below the page could leave a gap, so it is dropped.
            if (cached.Max(id) >= oldest)
                all.AddRange(cached.Where(c => id(c) < oldest));
        }
        all.AddRange(server);
        // Server rows come after cached ones, so Last() lets the server's copy win for a duplicate
        // id.
        return all.GroupBy(id).Select(g => g.Last()).OrderBy(id).ToList();
    }

    /// <summary>
    /// Keeps rows on screen that are newer than the server's reply and still
    /// live, then sorts the merge by id again.
    /// </summary>
    public static void KeepLive<T>(
        System.Collections.Generic.List<T> merged,
        System.Collections.Generic.IEnumerable<T> shown,
        long serverMaxId,
        System.Collections.Generic.ICollection<long> live,
        System.Func<T, long> id)
    {
        var have = new System.Collections.Generic.HashSet<long>(merged.Select(id));
        foreach (var row in shown)
        {
            var rowId = id(row);
            // HashSet.Add returning false skips an id already in the merge, so no row is added
            // twice.
            if (rowId > serverMaxId && live.Contains(rowId) && have.Add(rowId))
                merged.Add(row);
        }
        merged.Sort((a, b) => id(a).CompareTo(id(b)));
    }

    /// <summary>
    /// The incoming reactions, each with its Mine flag taken from the old
    /// ones of the same emoji (false when there is none).
    /// </summary>
    public static ReactionSummary[] KeepMine(ReactionSummary[]? old, ReactionSummary[] incoming)
        => incoming
            .Select(s => s with { Mine = old?.FirstOrDefault(o => o.Emoji == s.Emoji)?.Mine ?? false })
            .ToArray();

    /// <summary>
    /// This sorts by id and keeps the newest 60 by default. With fewer, it keeps them all.
    /// </summary>
    public static System.Collections.Generic.List<T> Tail<T>(
        System.Collections.Generic.IEnumerable<T> items,
        System.Func<T, long> id,
        int keep = CacheSize)
        => items.OrderBy(id).TakeLast(keep).ToList();

    /// <summary>
    /// Brings cur in step with target, both sorted by id, through the
    /// insert, remove and replace callbacks.
    /// </summary>
    public static void SyncSorted<T>(
        System.Collections.Generic.IList<T> cur,
        System.Collections.Generic.IReadOnlyList<T> target,
        System.Func<T, long> id, System.Func<T, T, bool> same,
        System.Action<int, T> insert, System.Action<int> removeAt, System.Action<int, T> replace)
    {
        // The loop walks both lists in one pass. A current row with a smaller id than the one
        // wanted is not in the target, so it goes.
        var at = 0;
        var next = 0;
        while (next < target.Count)
        {
            var want = target[next];
            var wantId = id(want);
            if (at < cur.Count)
            {
                var curId = id(cur[at]);
                if (curId < wantId)
                {
                    removeAt(at);
                    // Here at stays put because removeAt shifts the next row into this index.
                    continue;
                }
                if (curId == wantId)
                {
                    if (!same(cur[at], want)) replace(at, want);
                    at++;
                    next++;
                    continue;
                }
            }
            // A current row with a larger id, or the end of cur, means the wanted row is missing,
            // so it is inserted before.
            insert(at, want);
            at++;
            next++;
        }
        // Rows left past the target's end are removed from the back, so the indices stay valid.
        while (cur.Count > at)
            removeAt(cur.Count - 1);
    }

    public static int InsertIndex<T>(
        System.Collections.Generic.IReadOnlyList<T> cur, long newId,
        System.Func<T, long> id)
    {
        var index = cur.Count;
        // The scan runs from the end because a new id is usually the newest. An equal id goes
        // after the existing one.
        while (index > 0 && id(cur[index - 1]) > newId)
            index--;
        return index;
    }

    /// <summary>
    /// Near the top of the page while there is more above: the rule that
    /// keeps a rider from having to find the button with their thumb.
    /// </summary>
    public static bool NearTop(int firstVisibleIndex, bool loading, bool hasMore)
        => hasMore && !loading
        && firstVisibleIndex >= 0
        && firstVisibleIndex <= NearTopItems;

    /// <summary>
    /// Whether the server has more beyond a page: the endpoint returns
    /// pageSize+1, and the extra row is the only word it has on that.
    /// </summary>
    public static bool HasMoreAfter(int pageCount) => pageCount > PageSize;

    /// <summary>
    /// What a finished page does to the window's top cap.
    /// </summary>
    public static long CapAfterPage(long cap, bool live, long serverMax)
        => live ? NoCap : cap != NoCap ? Math.Max(cap, serverMax) : serverMax;

    // ── Jumping up ──

    /// <summary>
    /// A server reply proved the ids past `lastId` do not exist, so the cap
    /// comes down to it.
    /// </summary>
    public static long CapAfterLoss(long cap, long lastId) => Math.Min(cap, lastId);

    /// <summary>
    /// A page never asks past the cap.
    /// </summary>
    public static long ReadUpTo(long want, long cap) => Math.Min(want, cap);

    /// <summary>
    /// A cap that rose mid-read re-asks from the larger of what was sent
    /// and the old cap. A want at or below the old cap, or no rise, stands.
    /// </summary>
    public static long WantAfterCapRise(long want, long sent, long capBefore, long capAfter)
        => capAfter > capBefore && want > capBefore
            ? Math.Max(sent, capBefore)
            : want;

    // ── Leaving the bottom ──

    /// <summary>At the now edge: what newNews and the badge measure from.</summary>
    public static bool AtBottom(int lastVisibleIndex, int count) => count == 0 || lastVisibleIndex >= count - 1;

    /// <summary>How many rows arrived while a rider reads older ones, as a badge.</summary>
    public static string NewBadge(int n) => n <= 0 ? "" : n > 99 ? "99+" : n.ToString(Ru);

    // ── Typing ──

    /// <summary>A beat is due: there is text to say it with, and three seconds have passed.</summary>
    public static bool TypingDue(string? text, double now, double lastSent)
        => !string.IsNullOrWhiteSpace(text) && (double.IsNaN(lastSent) || now - lastSent >= TypingSendEverySec);

    /// <summary>The indicator has not lapsed. Pure: the caller owns what `now` and `lastEvent` mean.</summary>
    public static bool TypingVisible(double now, double lastEvent)
        => !double.IsNaN(lastEvent) && now - lastEvent < TypingShowSec;

    /// <summary>A message that did not go must not disappear with the entry that carried it: the failed text, then what is typed now.</summary>
    public static string EntryAfterFail(string? sent, string? now)
    {
        var was = (sent ?? "").Trim();
        if (string.IsNullOrWhiteSpace(now)) return was;
        return was.Length == 0 ? now! : was + " " + now;
    }
}

/// <summary>One row's identity, which is all the grouping reads of it.</summary>
public sealed record ChatRowKey(long Id, Guid? UserId, DateTime AtUtc, bool Mine);

/// <summary>Everything Layout computes about one row, in the row's own order.</summary>
public sealed record ChatRowLayout(string? DayHeader, bool UnreadHeader, bool FirstInGroup, bool LastInGroup);

/// <summary>The read and presence state of a direct-message pair.</summary>
/// <param name="ClearedUpto">
/// The newest id this pair has cleared; 0 when absent.
/// </param>
public sealed record DmStateDto(
    long MyLastReadId, long OtherLastReadId,
    DateTime? OtherLastSeenAt, bool OtherOnline, long ClearedUpto = 0);
