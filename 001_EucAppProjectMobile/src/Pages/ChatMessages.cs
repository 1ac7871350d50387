/*
 * Builds bindable chat rows from community messages, direct messages and locally cached rows, and
 * turns rows back into cache rows. Server content is init-only, so a content change means building
 * a new row through With, which carries the group flags, day header, unread header, ticks and
 * selection across; highlight and swipe progress start at their defaults. Setters for display
 * state raise PropertyChanged for themselves and for each property derived from them, so bound
 * views refresh values such as ShowNick or HasTicks. SameContent lets a caller keep an existing
 * row when an incoming copy shows nothing different.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.Concurrent;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// One row of a chat feed. Community lines show the nickname and moderation
/// state; direct-message lines don't.
public class ChatMsg : INotifyPropertyChanged, IChatSwipeHint
{
    public long Id { get; init; }
    public Guid? TopicId { get; init; }
    public Guid? UserId { get; init; }
    public string Nickname { get; init; } = "";
    public string Text { get; init; } = "";
    public bool IsMine { get; init; }
    public bool IsOther => !IsMine;
    public bool IsDeleted { get; init; }
    public bool IsEdited { get; init; }
    public bool IsPinned { get; init; }
    public long? ReplyToId { get; init; }
    public string? ReplyPreview { get; init; }
    public string? ReplyNick { get; init; }
    public string? ForwardedFromNick { get; init; }
    public ReactionSummary[]? Reactions { get; init; }
    public string ModStatus { get; init; } = "ok";
    public DateTime CreatedAt { get; init; }
    /// False for direct messages.
    public bool Community { get; init; }

    public string Initial => TabPeopleView.Initial(Nickname);

    /// <summary>
    /// One palette index from user id and nickname drives all three color properties, so a sender's
    /// avatar and nickname share a slot.
    /// </summary>
    private int Tone => ChatView.ColorIndex(UserId, Nickname);

    public Color AvatarBg => Color.FromArgb(ChatView.Palette[Tone].Bg);
    /// <summary>
    /// Nickname ink is checked against the raised surface it sits on, and avatar ink against the
    /// avatar's own background, both at a 4.5 contrast ratio.
    /// </summary>
    public Color NickColor => ReadableInk(ChatView.Palette[Tone].Ink, UiTheme.P.SurfaceRaised);
    public Color AvatarInk => ReadableInk(ChatView.Palette[Tone].Ink, ChatView.Palette[Tone].Bg);

    /// <summary>
    /// Static and concurrent, so every row reuses contrast results per ink and background pair
    /// instead of recomputing them for each binding.
    /// </summary>
    private static readonly ConcurrentDictionary<(string ink, string bg), Color> InkCache = new();

    private static Color ReadableInk(string ink, string bg) =>
        InkCache.GetOrAdd((ink, bg), k => Color.FromArgb(UiPaletteRule.Readable(k.ink, k.bg, 4.5)));

    public string Stamp => ChatView.Stamp(ChatFeedRules.TimeLabel(CreatedAt), ModStatus, Community);
    public bool ShowText => !IsHidden;
    /// <summary>
    /// ChatSettings.TintUnchecked is read on each get; this row raises no change for it.
    /// </summary>
    public bool IsUnchecked => ModStatus == "unchecked" && ChatSettings.TintUnchecked;
    /// <summary>
    /// Only "violation" hides text and only "ok" counts as moderated; any other status is neither
    /// hidden nor moderated.
    /// </summary>
    public bool IsHidden => ModStatus == "violation";
    public bool IsModerated => ModStatus == "ok";

    // Grouped-run bookkeeping, display-only like Ticks / SwipeProgress.
    private bool _firstInGroup = true, _lastInGroup = true;
    public bool FirstInGroup
    {
        get => _firstInGroup;
        // Returns early on an unchanged value so bindings aren't refreshed needlessly; ShowNick
        // and RowPadding derive from this flag and are raised with it.
        set { if (_firstInGroup == value) return; _firstInGroup = value; Changed(); Changed(nameof(ShowNick)); Changed(nameof(RowPadding)); }
    }
    public bool LastInGroup
    {
        get => _lastInGroup;
        set { if (_lastInGroup == value) return; _lastInGroup = value; Changed(); Changed(nameof(ShowAvatar)); Changed(nameof(AvatarOpacity)); }
    }

    /// <summary>
    /// The nickname appears only on the first row of a received community run, never on own
    /// messages or direct messages.
    /// </summary>
    public bool ShowNick => IsOther && Community && FirstInGroup;
    /// Drawn only on the last row of a received run.
    public bool ShowAvatar => IsOther && LastInGroup;
    /// Only the opacity changes; the avatar column keeps its width.
    public double AvatarOpacity => ShowAvatar ? 1 : 0;
    /// <summary>
    /// Only a run's first row gets a wider top gap: a run of three rows gets tops of 5, 1 and 1.
    /// </summary>
    public Thickness RowPadding => new(6, FirstInGroup ? 5 : 1, 6, 1);

    // Delivery marks; cleared by setting "", which HasTicks reflects.
    private string _ticks = "";
    public string Ticks
    {
        get => _ticks;
        set { if (_ticks == value) return; _ticks = value; Changed(); Changed(nameof(HasTicks)); }
    }
    public bool HasTicks => _ticks.Length > 0;

    private string? _dayHeader;
    private bool _unreadHeader, _highlight;
    /// Mutable: the feed recomputes the date band as rows move.
    public string? DayHeader
    {
        get => _dayHeader;
        set { if (_dayHeader == value) return; _dayHeader = value; Changed(); Changed(nameof(HasDayHeader)); }
    }
    public bool HasDayHeader => _dayHeader != null;
    public bool UnreadHeader { get => _unreadHeader; set { if (_unreadHeader == value) return; _unreadHeader = value; Changed(); } }
    public bool Highlight { get => _highlight; set { if (_highlight == value) return; _highlight = value; Changed(); } }

    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; Changed(); }
    }

    private double _swipe;
    public double SwipeProgress
    {
        get => _swipe;
        // Changes under 0.01 are dropped to limit notifications while dragging; the test is
        // against the stored value, so moving from 0.300 to 0.305 is ignored while moving to 0.320
        // is raised.
        set { if (Math.Abs(_swipe - value) < 0.01) return; _swipe = value; Changed(); }
    }

    public ChatRowKey Key => new(Id, UserId, CreatedAt, IsMine);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// IsMine holds only when both ids are present and equal, so a row with no user id is never the
    /// current user's; a missing status becomes "ok".
    /// </summary>
    public static ChatMsg From(MessageDto m, Guid? myUserId) => new()
    {
        Id = m.Id, TopicId = m.TopicId, UserId = m.UserId, Nickname = m.Nickname, Text = m.Text,
        IsMine = m.UserId is { } a && myUserId is { } b && a == b,
        IsDeleted = m.IsDeleted, IsEdited = m.IsEdited, IsPinned = m.IsPinned,
        ReplyToId = m.ReplyToId, ReplyPreview = m.ReplyPreview, ReplyNick = m.ReplyNick, ForwardedFromNick = m.ForwardedFromNick,
        Reactions = m.Reactions,
        ModStatus = m.ModStatus ?? "ok", CreatedAt = m.CreatedAt, Community = true,
    };

    /// <summary>
    /// Direct messages carry no topic, pin, forward source or moderation status, so ModStatus keeps
    /// its "ok" default and these rows are never hidden.
    /// </summary>
    public static ChatMsg FromDm(DmMessageDto m, Guid? myUserId) => new()
    {
        Id = m.Id, UserId = m.UserId, Nickname = m.Nickname, Text = m.Text,
        IsMine = m.UserId is { } a && myUserId is { } b && a == b,
        IsDeleted = m.IsDeleted, IsEdited = m.IsEdited, IsPinned = false,
        ReplyToId = m.ReplyToId, ReplyPreview = m.ReplyPreview, ReplyNick = m.ReplyNick, ForwardedFromNick = null,
        Reactions = m.Reactions,
        CreatedAt = m.CreatedAt, Community = false,
    };

    /// A copy with some fields replaced (edit / delete / pin echoes).
    public ChatMsg With(bool? isDeleted = null, bool? isEdited = null, bool? isPinned = null, string? text = null,
        ReactionSummary[]? reactions = null, bool clearReactions = false, string? modStatus = null) => new()
    {
        Id = Id, TopicId = TopicId, UserId = UserId, Nickname = Nickname, Text = text ?? Text,
        IsMine = IsMine, IsDeleted = isDeleted ?? IsDeleted, IsEdited = isEdited ?? IsEdited, IsPinned = isPinned ?? IsPinned,
        ReplyToId = ReplyToId, ReplyPreview = ReplyPreview, ReplyNick = ReplyNick, ForwardedFromNick = ForwardedFromNick,
        Reactions = clearReactions ? null : (reactions ?? Reactions),
        ModStatus = modStatus ?? ModStatus, CreatedAt = CreatedAt, Community = Community,
        _dayHeader = _dayHeader, _unreadHeader = _unreadHeader, _firstInGroup = _firstInGroup, _lastInGroup = _lastInGroup, _ticks = _ticks, _selected = _selected,
    };

    /// <summary>
    /// Compares only what a row shows; TopicId, UserId, CreatedAt, ReplyToId, ForwardedFromNick,
    /// Community and display state are not checked.
    /// </summary>
    public static bool SameContent(ChatMsg a, ChatMsg b) =>
        a.Id == b.Id && a.Text == b.Text && a.IsEdited == b.IsEdited && a.IsDeleted == b.IsDeleted &&
        a.IsPinned == b.IsPinned && a.ModStatus == b.ModStatus && a.Nickname == b.Nickname &&
        a.ReplyPreview == b.ReplyPreview && a.ReplyNick == b.ReplyNick && a.IsMine == b.IsMine && SameReactions(a.Reactions, b.Reactions);

    /// <summary>
    /// Null and empty arrays count as equal, because both lengths read as zero and the next line
    /// then returns true. Otherwise elements are matched by position, so the same reactions in
    /// another order differ.
    /// </summary>
    private static bool SameReactions(ReactionSummary[]? a, ReactionSummary[]? b)
    {
        if ((a?.Length ?? 0) != (b?.Length ?? 0)) return false;
        if (a == null || b == null) return true;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// IsMine, Community and display state are not stored; FromCache recomputes IsMine from the
    /// current user id and takes Community from its caller.
    /// </summary>
    public ChatCacheRow ToCache() => new(Id, TopicId, UserId, Nickname, Text, CreatedAt, IsDeleted, IsEdited, IsPinned, ReplyToId, ReplyPreview, ReplyNick, ForwardedFromNick, Reactions, ModStatus);

    /// <summary>
    /// Null nickname and text become "" and a null status becomes "ok", the same defaults the other
    /// factories give.
    /// </summary>
    public static ChatMsg FromCache(ChatCacheRow r, Guid? myUserId, bool community) => new()
    {
        Id = r.Id, TopicId = r.TopicId, UserId = r.UserId, Nickname = r.Nickname ?? "", Text = r.Text ?? "",
        IsMine = r.UserId is { } a && myUserId is { } b && a == b,
        IsDeleted = r.IsDeleted, IsEdited = r.IsEdited, IsPinned = r.IsPinned,
        ReplyToId = r.ReplyToId, ReplyPreview = r.ReplyPreview, ReplyNick = r.ReplyNick, ForwardedFromNick = r.ForwardedFromNick,
        Reactions = r.Reactions, ModStatus = r.ModStatus ?? "ok", CreatedAt = r.CreatedAt, Community = community,
    };
}

/// <summary>
/// Record equality compares the Reactions array by reference, not by its elements.
/// </summary>
public sealed record ChatCacheRow(long Id, Guid? TopicId, Guid? UserId, string Nickname, string Text, DateTime CreatedAt,
    bool IsDeleted, bool IsEdited, bool IsPinned, long? ReplyToId, string? ReplyPreview, string? ReplyNick, string? ForwardedFromNick,
    ReactionSummary[]? Reactions, string ModStatus);
