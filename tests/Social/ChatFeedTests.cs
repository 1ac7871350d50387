/*
 * Checks how ChatFeed merges a server page with cached and live rows. It uses a plain
 * CollectionView, a loader that returns null, and a read callback that records each id it is asked
 * to mark.
 */
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>The chat feed under the community and DM pages: server merge, live rows, read marks, clears.</summary>
public class ChatFeedTests
{
    /// <summary>
    /// Each row's text is "t" plus its id, and min sets its minute after 10:00 UTC.
    /// </summary>
    static ChatMsg Msg(long id, Guid? user, Guid me, int min = 0) =>
        ChatMsg.FromDm(new DmMessageDto(id, Guid.Empty, user, "n", "t" + id, new DateTime(2026, 12, 13, 10, min, 0, DateTimeKind.Utc)), me);

    [Fact]
    public async Task ServerPageMergesKeepsLiveRowsAndMarksRead()
    {
        var me = Guid.NewGuid(); var other = Guid.NewGuid();
        var read = new List<long>();
        var feed = new ChatFeed(new CollectionView(), "dm-test", _ => Task.FromResult<List<ChatMsg>?>(null),
            id => { read.Add(id); return Task.FromResult(true); }) { TicksOf = m => ChatFeedRules.Ticks(m.IsMine, m.Id, 2) };
        // The generation is read before any change and handed to ApplyServerAsync.
        int gen = feed.StaleGen;
        feed.ShowCached([Msg(1, other, me), Msg(2, me, me)]);
        feed.Append(Msg(5, other, me, 3));                       // arrived live while the page loaded
        // The server page lacks id 5, yet the expected items keep it after 3.
        await feed.ApplyServerAsync([Msg(1, other, me), Msg(2, me, me, 1), Msg(3, me, me, 2)], 1, true, gen);

        Assert.Equal(new long[] { 1, 2, 3, 5 }, feed.Items.Select(m => m.Id));
        Assert.Equal(5, read.Max());
        Assert.Equal((ChatFeedRules.Ticks(true, 2, 2), ChatFeedRules.Ticks(true, 3, 2)), (feed.Find(2)!.Ticks, feed.Find(3)!.Ticks));
        // The call drops ids 1 and 2 and returns their count; LastId remains 5.
        Assert.Equal(2, feed.DropUpTo(2));
        Assert.Equal(5, feed.LastId);
    }
}
