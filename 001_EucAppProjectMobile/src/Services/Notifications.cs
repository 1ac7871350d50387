/*
 * Holds the plain data shapes for captured notifications, with no logic besides the At fallback.
 * NotifyItem is an immutable snapshot of one posted notification: its timing, flags, conversation
 * details and per-message tallies. NotifySource keeps running first-seen, last-seen and count
 * totals for one package, and holds the NotifyNode entries beneath it, which track their own
 * totals and enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public sealed record NotifyItem
{
    public string Package { get; init; } = "";
    public string AppLabel { get; init; } = "";
    public DateTime PostedUtc { get; init; }
    public DateTime ReceivedUtc { get; init; }
    /// <summary>
    /// Unlike the strings above, this and the two lists and BodyText have no initializer, so they
    /// stay null unless an init sets them.
    /// </summary>
    public string PostKey { get; init; }
    public bool Ongoing { get; init; }
    public bool ForegroundService { get; init; }
    public bool GroupSummary { get; init; }
    public string? Category { get; init; }
    public string? Title { get; init; }
    public bool HasText { get; init; }
    public string? ConversationTitle { get; init; }
    public bool? IsGroupConversation { get; init; }
    public string? ShortcutId { get; init; }
    public int MessageCount { get; init; }
    public IReadOnlyList<long> MessageTimes { get; init; }
    public int OwnMessages { get; init; }
    public int OwnByEmptySender { get; init; }
    public int OwnByUserMatch { get; init; }
    public bool? SelfKnown { get; init; }
    public bool LastIsOwn { get; init; }
    public IReadOnlyList<NotifyMsg> Messages { get; init; }
    public string BodyText { get; init; }
    /// <summary>Receipt time when known, otherwise the post time.</summary>
    public DateTime At => ReceivedUtc != default ? ReceivedUtc : PostedUtc;
    /// <summary>
    /// Starts at -1 rather than zero, so an unset value stays distinct from a real count of zero.
    /// </summary>
    public int ActiveOfPackage { get; init; } = -1;
    public int ApiLevel { get; init; }
}

public sealed class NotifyNode
{
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsGroup { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int Count { get; set; }
    public long LastMessageMs { get; set; }
    /// <summary>
    /// Nodes start enabled, while a source's Enabled has no initializer and starts false.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

public sealed class NotifySource
{
    public NotifySourceKind Kind { get; set; }
    public string Package { get; set; } = "";
    public string Label { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int Count { get; set; }
    public int MaxActive { get; set; }
    public bool Enabled { get; set; }
    public List<NotifyNode> Nodes { get; set; } = new();
}
