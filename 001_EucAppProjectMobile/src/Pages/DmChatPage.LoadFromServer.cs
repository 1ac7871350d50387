/*
 * Refreshes a direct-message chat from the server. The current-user lookup (until it succeeds),
 * the latest page of messages and the conversation state are fetched in parallel. The code then
 * settles identity, applies the state and hands the page to the feed. A gone conversation or a
 * null page ends the refresh early, errors fall back to what the feed already holds, and the busy
 * flag is cleared on every path.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class DmChatPage : ContentPage
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    // Emoji dock under the action menu — fixed, quickly reachable set (thumb zone).
    private static readonly string[] QuickEmojis =
        ["👍", "❤️", "🔥", "😂", "👏", "🤔", "😮", "😢"];

    private ChatMsg W(DmMessageDto m) => ChatMsg.FromDm(m, _myUserId);

    // a deleted message leaves the chat
    private bool Gone(long id)
    {
        var r = _feed.Find(id);
        // An id the feed cannot find counts as gone, as well as one marked deleted.
        return r == null || r.IsDeleted;
    }

    private async Task LoadFromServerCoreAsync(bool opening)
    {
        if (_gone)
            return;
        // Both values are sampled before any await; the generation reaches the feed only if
        // realtime was connected at this moment.
        var staleGen = _feed.StaleGen;
        var realtimeWasUp = _inGroup && _rt != null && _rt.IsConnected;
        try
        {
            // Once the user is known, a completed null task replaces the lookup so WhenAll still
            // covers three tasks.
            var meTask = _meChecked ? Task.FromResult<MeResponse2?>(null) : _api.GetMe2Async();
            var pageTask = _api.GetDmPageAsync(_conversationId, 41, null);
            var stateTask = _api.GetDmStateAsync(_conversationId);
            await Task.WhenAll(meTask, pageTask, stateTask);

            if (!_meChecked) // one resolution; an account change resets feed+cache
            {
                if (meTask.Result is { } me)
                {
                    _meChecked = true;
                    if (_myUserId != me.Id)
                    {
                        _myUserId = me.Id;
                        _feed.Reset(ChatCache.DmKey(_conversationId), false); // before MyLastReadId
                        // Forcing opening makes the state's last-read id apply to the freshly
                        // reset feed.
                        opening = true;
                    }
                    ChatCache.EnsureOwner(me.Id);
                }
            }
            _feed.Owner = _myUserId;
            ApplyState(stateTask.Result);

            var (page, gone) = pageTask.Result;
            if (gone)
            {
                ShowGone();
                return;
            }
            if (page == null)
            {
                _feed.ShowWhatWeHave(); // offline — stale cache at most
                return;
            }

            await _feed.ApplyServerAsync(
                page.Select(m => ChatMsg.FromDm(m, _myUserId)).ToList(),
                opening ? stateTask.Result?.MyLastReadId : null,
                opening,
                realtimeWasUp ? staleGen : null);
            RestorePicked(); // the result may replace instances that had the menu open
        }
        catch (Exception ex)
        {
            AppLog.Warn("CHAT", $"личка: лента не загрузилась: {ex.GetType().Name}");
            _feed.ShowWhatWeHave();
        }
        finally
        {
            // Runs after early returns and caught errors alike.
            SetBusy(false);
        }
    }
}
