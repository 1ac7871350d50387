/*
 * Handles what the user does with chat bubbles on this page (long-press menu, double-tap heart,
 * swipe to reply, quote and reaction-chip taps), the reply and edit bars above the input, message
 * search, the favorites menu and live group events. Reply mode (_replyToId) and edit mode
 * (_editingId) exclude each other: starting one clears the other. Server calls go through _api,
 * and only a successful result updates _feed, which holds messages that are replaced through With
 * copies. SetupRealtime subscribes the handlers once and joins the community group; OnDisappearing
 * reverses this after saving the feed state.
 */
using System.Linq;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class CommunityChatPage : ContentPage
{
    /// <summary>
    /// Builds the long-press menu from localized labels, then matches the returned label back
    /// against those same strings to pick an action.
    /// </summary>
    private async void OnBubbleLongPressed(object? sender, EventArgs e)
    {
        var msg = MsgOf(sender as Element);
        // Deleted messages get no menu at all.
        if (msg == null || msg.IsDeleted) return;
        var isMod = _community.IsModerator;
        var rReply = L.T("chat.act.reply");
        var rCopy = L.T("chat.act.copy");
        var rShare = L.T("community.chat.act.share");
        var rPin = L.T("community.chat.act.pin");
        var rUnpin = L.T("community.chat.act.unpin");
        var rEdit = L.T("chat.act.edit");
        var rDel = L.T("common.delete");
        var items = new List<string> { rReply };
        // Hidden messages offer no copy or share, but role-based items still apply.
        if (!msg.IsHidden)
        {
            items.Add(rCopy);
            items.Add(rShare);
        }
        if (isMod) items.Add(msg.IsPinned ? rUnpin : rPin);
        if (msg.IsMine) items.Add(rEdit);
        // Authors and moderators can delete; only the author can edit.
        if (msg.IsMine || isMod) items.Add(rDel);
        // The emojis this user has already reacted with, so the menu can mark them; an empty set
        // when the message has no reactions.
        var mine = msg.Reactions?.Where(r => r.Mine).Select(r => r.Emoji).ToHashSet() ?? new HashSet<string>();
        var chosen = await Menu.ShowAsync(PreviewOf(msg), QuickEmojis, mine, items, rDel);
        if (chosen == null) return;

        var m = _feed.Find(msg.Id) ?? msg;  // актуальную версию — снимок мог устареть
        // An emoji pick toggles that reaction and skips the action switch.
        if (chosen.Emoji is { } em) { await ToggleReaction(m.Id, em); return; }
        var action = chosen.Action;
        switch (action)
        {
            case var c when c == rReply: StartReply(m); break;
            case var c when c == rCopy: await Clipboard.SetTextAsync(m.Text); break;
            case var c when c == rShare:
                await Share.RequestAsync(new ShareTextRequest { Text = m.Text, Title = L.F("community.chat.share_title", _community.Title) });
                break;
            case var c when c == rPin: await TogglePin(m, true); break;
            case var c when c == rUnpin: await TogglePin(m, false); break;
            case var c when c == rEdit: StartEdit(m); break;
            case var c when c == rDel: await DeleteMessage(m); break;
        }
    }

    private async void OnBubbleDoubleTapped(object? sender, EventArgs e)
    {
        var msg = MsgOf(sender as Element);
        // Adds or removes a heart (with the emoji variation selector); ignored on deleted or
        // hidden messages.
        if (msg != null && !msg.IsDeleted && !msg.IsHidden) await ToggleReaction(msg.Id, "❤\uFE0F");
    }

    // Свайп вправо — ответить (как в Telegram)
    private void OnBubbleSwiped(object? sender, EventArgs e)
    {
        var msg = MsgOf(sender as Element);
        if (msg != null && !msg.IsDeleted) StartReply(msg);
    }

    // Тап по блоку цитаты — перейти к оригинальному сообщению
    private async void OnQuoteTapped(object? sender, TappedEventArgs e)
    {
        // Only messages that quote another one react; an alert is shown when the feed cannot jump
        // to the quoted message.
        if (MsgOf(sender as Element)?.ReplyToId is not { } replyId) return;
        if (!await _feed.JumpToAsync(replyId))
            await DisplayAlertAsync(L.T("chat.quote.title"), L.T("community.quote.missing"), L.T("common.ok"));
    }

    private async void OnReactionChipTapped(object? sender, TappedEventArgs e)
    {
        // The chip's BindingContext is the reaction, and the owning message is resolved from the
        // chip's parent element.
        if (sender is not Element { BindingContext: ReactionSummary r } chip) return;
        var msg = MsgOf(chip.Parent);
        if (msg != null) await ToggleReaction(msg.Id, r.Emoji);
    }

    private void StartReply(ChatMsg msg)
    {
        // Leaves edit mode first, so the send path sees only a reply target.
        ClearEdit();
        _replyToId = msg.Id;
        QuoteNick.Text = L.F("chat.reply_to", msg.Nickname);
        QuotePreview.Text = msg.Text;
        QuoteBar.IsVisible = true;
        MessageEntry.Focus();
    }

    private void OnClearQuoteClicked(object? sender, EventArgs e) => ClearQuote();

    private void ClearQuote()
    {
        _replyToId = null;
        QuoteBar.IsVisible = false;
    }

    private void StartEdit(ChatMsg msg)
    {
        // Drops any reply target, then loads the message text into the input for editing.
        ClearQuote();
        _editingId = msg.Id;
        MessageEntry.Text = msg.Text;
        EditBar.IsVisible = true;
        MessageEntry.Focus();
    }

    private void OnClearEditClicked(object? sender, EventArgs e)
    {
        // Cancelling an edit also empties the input, whereas ClearEdit alone leaves the text in
        // place.
        MessageEntry.Text = string.Empty;
        ClearEdit();
    }

    private void ClearEdit()
    {
        _editingId = null;
        EditBar.IsVisible = false;
    }

    private async Task ToggleReaction(long messageId, string emoji)
    {
        // The server returns the message's full reaction list after the toggle; null means the
        // call failed and nothing is changed locally.
        var list = await _api.ToggleReactionAsync(_community.Id, messageId, emoji);
        if (list == null) return;
        var old = _feed.Find(messageId);
        // The message may have left the feed while the call was running, in which case the result
        // is dropped.
        if (old == null) return;
        // An empty list clears reactions through the explicit clearReactions flag instead of
        // storing an empty array.
        _feed.Replace(list.Count <= 0
            ? old.With(reactions: null, clearReactions: true)
            : old.With(reactions: list.ToArray()));
    }

    private async Task TogglePin(ChatMsg msg, bool pin)
    {
        // The local pin flag changes only after the server confirms; a failure shows an alert and
        // leaves the bubble as it was.
        if (!await _api.PinMessageAsync(_community.Id, msg.Id, pin))
        {
            await DisplayAlert(L.T("community.chat.pin_title"), L.T("community.chat.pin_failed"), L.T("common.ok"));
            return;
        }
        var old = _feed.Find(msg.Id);
        if (old != null) _feed.Replace(old.With(isPinned: pin));
    }

    private async Task DeleteMessage(ChatMsg msg)
    {
        // Asks for confirmation first, and removes the message locally only when the server delete
        // succeeds.
        if (!await DisplayAlert(L.T("common.delete"), L.T("chat.delete.q"), L.T("common.delete"), L.T("common.cancel"))) return;
        if (!await _api.DeleteMessageAsync(_community.Id, msg.Id))
        {
            await DisplayAlert(L.T("chat.delete.title"), L.T("chat.delete.failed"), L.T("common.ok"));
            return;
        }
        _feed.Remove(msg.Id);
    }

    private void OnSearchToggleClicked(object? sender, EventArgs e)
    {
        // Closing the search bar also hides the results and clears the query, so reopening it
        // starts empty.
        var open = !SearchBar.IsVisible;
        SearchBar.IsVisible = open;
        if (open) SearchEntry.Focus();
        else
        {
            SearchResultsPanel.IsVisible = false;
            SearchEntry.Text = string.Empty;
        }
    }

    private async void OnSearchSubmit(object? sender, EventArgs e)
    {
        var query = SearchEntry.Text?.Trim();
        // Queries shorter than two characters after trimming are ignored, e.g. " a " becomes "a",
        // length 1, and is not sent.
        if (string.IsNullOrWhiteSpace(query) || query.Length < 2) return;
        var res = await _api.SearchMessagesAsync(query, _community.Id, 30);
        // Old results are cleared before refilling; when the server returns null the panel still
        // opens, showing an empty list.
        _searchResults.Clear();
        if (res != null) foreach (var r in res) _searchResults.Add(r);
        SearchResultsPanel.IsVisible = true;
    }

    private async void OnSearchResultTapped(object? sender, TappedEventArgs e)
    {
        // Results that belong to another community are ignored.
        if (sender is not Element { BindingContext: MessageSearchResult r } || r.CommunityId != _community.Id) return;
        SearchResultsPanel.IsVisible = false;
        SearchBar.IsVisible = false;
        SearchEntry.Text = string.Empty;
        // Если найденное — в другой теме, сначала переключаемся на неё
        if (r.TopicId is Guid tid && tid != _currentTopicId && _topics.Any(x => x.Id == tid))
            await SwitchTopic(tid);
        // When the target topic is not in _topics, no switch happens and the jump runs in the
        // current topic.
        if (!await _feed.JumpToAsync(r.Id))
            await DisplayAlertAsync(L.T("community.chat.search_title"), L.T("community.chat.search_missing"), L.T("common.ok"));
    }

    private async void OnBackClicked(object? sender, EventArgs e) => await Navigation.PopAsync();

    private async void OnAuthorTapped(object? sender, EventArgs e)
    {
        // No profile is opened for messages without a user id or for this user's own messages.
        if (sender is not Element { BindingContext: ChatMsg m } || m.UserId is not { } profileUser || profileUser == _myUserId) return;
        // Taps on the avatar Border count only when that message actually shows its avatar.
        if (sender is Border && !m.ShowAvatar) return;
        await Controls.Nav.Push(Navigation, new PublicProfilePage(_api, profileUser), true);
    }

    private async Task RefreshFavoriteState()
    {
        var list = await _api.GetFavoritesAsync();
        // A failed call (null) keeps the previously known favorite state.
        if (list == null) return;
        var fav = list.FirstOrDefault(f => f.CommunityId == _community.Id);
        _isFavorite = fav != null;
        _favoriteKind = fav?.Kind;
    }

    private async void OnMenuClicked(object? sender, EventArgs e)
    {
        var menu = new List<string>();
        var miHome = HomeChatItem;
        var miAdd = L.T("community.chat.fav_add");
        var miRem = L.T("community.chat.fav_remove");
        var miRoles = L.T("community.chat.roles");
        var miRefresh = L.T("community.chat.refresh");
        // A "home" favorite shows an info item in place of add or remove, so it cannot be removed
        // from this menu.
        if (_favoriteKind == "home") menu.Add(miHome!);
        else menu.Add(_isFavorite ? miRem : miAdd);
        // The roles page is offered only to the community owner.
        if (_community.MyRole == "owner") menu.Add(miRoles);
        menu.Add(miRefresh);
        var choice = await DisplayActionSheet(L.T("community.chat.menu_title"), L.T("common.cancel"), null, menu.ToArray());
        switch (choice)
        {
            // A null choice means the sheet was dismissed.
            case null: break;
            case var c when c == miHome:
                await DisplayAlert(L.T("community.chat.home_title"), L.T("community.chat.home_text"), L.T("common.ok"));
                break;
            case var c when c == miAdd:
                // Adds the favorite with kind "manual" and updates local state only when the
                // server accepts it.
                if (await _api.AddFavoriteAsync(_community.Id, "manual"))
                {
                    _isFavorite = true;
                    _favoriteKind = "manual";
                    await DisplayAlert(L.T("community.chat.fav_title"), L.T("community.chat.fav_added"), L.T("common.ok"));
                }
                else await DisplayAlert(L.T("community.chat.fav_title"), L.T("community.chat.fav_add_failed"), L.T("common.ok"));
                break;
            case var c when c == miRem:
                if (await _api.RemoveFavoriteAsync(_community.Id))
                {
                    _isFavorite = false;
                    _favoriteKind = null;
                    await DisplayAlert(L.T("community.chat.fav_title"), L.T("community.chat.fav_removed"), L.T("common.ok"));
                }
                else await DisplayAlert(L.T("community.chat.fav_title"), L.T("community.chat.fav_remove_failed"), L.T("common.ok"));
                break;
            case var c when c == miRoles: await Controls.Nav.Push(Navigation, new RolesPage(_api, _community), true); break;
            case var c when c == miRefresh: await ReloadFeed(); break;
        }
    }

    private async void OnMessageEntryFocused(object? sender, FocusEventArgs e)
    {
        // Курсор в строке ввода — лента доезжает до низа (после анимации клавиатуры),
        // только если виден нижний хвост
        if (_feed.Items.Count == 0 || !_feed.AtBottom) return;
        await Task.Delay(300);
        _feed.ScrollToLast(false);
    }

    protected override bool OnBackButtonPressed()
    {
        // While the message menu is open, the back button closes it and consumes the press instead
        // of leaving the page.
        if (Menu.IsOpen) { Menu.Close(); return true; }
        return base.OnBackButtonPressed();
    }

    private async Task SetupRealtime()
    {
        // Realtime is set up only while the page is shown; the service is resolved once and kept,
        // and without it the page runs without live updates.
        if (!_shown) return;
        _rt ??= IPlatformApplication.Current?.Services.GetService<RealtimeService>();
        if (_rt == null) return;
        // The _rtSubscribed flag keeps repeated calls from attaching the handlers twice, while the
        // join itself runs on every call.
        if (!_rtSubscribed)
        {
            _rt.OnGroupMessage += HandleGroupMessage;
            _rt.OnGroupEdited += HandleGroupEdited;
            _rt.OnGroupDeleted += HandleGroupDeleted;
            _rt.OnGroupModStatus += HandleGroupModStatus;
            _rt.OnGroupReaction += HandleGroupReaction;
            _rt.OnLinkLost += HandleLinkLost;
            _rt.OnRejoined += HandleRejoined;
            _rtSubscribed = true;
        }
        _inGroup = await _rt.JoinCommunityAsync(_community.Id);
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        _shown = false;
        // The current-community marker is cleared only if it still holds this community's id, so
        // any other value is left intact.
        if (CurrentCommunityId == _community.Id) CurrentCommunityId = null;
        _inGroup = false;
        // Feed state is marked stale, its watcher stopped, read state flushed and the cache saved
        // before the awaited leave.
        _feed.MarkStale();
        _feed.StopWatch();
        _feed.FlushRead();
        SafetyWave.Active = false;
        Menu.Close();
        _feed.SaveCacheNow();
        if (_rt == null) return;
        // Handlers are detached and the flag reset before leaving, so the next SetupRealtime
        // subscribes again.
        if (_rtSubscribed)
        {
            _rt.OnGroupMessage -= HandleGroupMessage;
            _rt.OnGroupEdited -= HandleGroupEdited;
            _rt.OnGroupDeleted -= HandleGroupDeleted;
            _rt.OnGroupModStatus -= HandleGroupModStatus;
            _rt.OnGroupReaction -= HandleGroupReaction;
            _rt.OnLinkLost -= HandleLinkLost;
            _rt.OnRejoined -= HandleRejoined;
            _rtSubscribed = false;
        }
        await _rt.LeaveCommunityAsync(_community.Id);
    }

    private void HandleGroupMessage(Guid communityId, MessageDto m)
    {
        // Events for other communities or topics are filtered here on the raising thread; the
        // topic is checked again on the main thread because it can change before the dispatched
        // code runs.
        if (communityId != _community.Id || m.TopicId != _currentTopicId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (m.IsDeleted) return;
            if (m.TopicId != _currentTopicId) return;
            // A message already in the feed, for example one the user just sent, is not appended
            // twice.
            if (_feed.Find(m.Id) != null) return;
            _feed.Append(ChatMsg.From(m, _myUserId));
        });
    }

    private void HandleGroupEdited(Guid communityId, MessageDto m)
    {
        if (communityId != _community.Id) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var old = _feed.Find(m.Id);
            // Edits apply only to messages already loaded; unknown ids are ignored.
            if (old != null) _feed.Replace(old.With(isEdited: m.IsEdited, isPinned: m.IsPinned, text: m.Text, modStatus: m.ModStatus));
        });
    }

    private void HandleGroupDeleted(Guid communityId, long messageId)
    {
        if (communityId != _community.Id) return;
        MainThread.BeginInvokeOnMainThread(() => _feed.Remove(messageId));
    }

    private void HandleGroupModStatus(Guid communityId, long messageId, string status)
    {
        if (communityId != _community.Id) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var old = _feed.Find(messageId);
            // A "violation" status also replaces the text with a fixed placeholder; any other
            // status changes only the status field.
            if (old != null) _feed.Replace(status == "violation"
                ? old.With(text: "(нарушитель)", modStatus: status)
                : old.With(modStatus: status));
        });
    }

    private void HandleLinkLost() => MainThread.BeginInvokeOnMainThread(() =>
    {
        // Losing the link marks the feed stale and records that the page is out of the group until
        // a rejoin.
        _inGroup = false;
        _feed.MarkStale();
    });

    private void HandleRejoined() => MainThread.BeginInvokeOnMainThread(async () =>
    {
        // After a rejoin the feed is refreshed only if the page is still shown and its initial
        // load has started.
        if (!_shown) return;
        _inGroup = _rt?.IsConnected ?? false;
        if (!_openLoadStarted) return;
        AppLog.Info("CHAT", "сообщество: снова на связи — освежаю ленту");
        await RefreshAsync();
    });

    private void HandleGroupReaction(Guid communityId, long messageId, ReactionSummary[] summary)
    {
        if (communityId != _community.Id) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var old = _feed.Find(messageId);
            // An empty summary clears reactions; otherwise the summary is merged with the old
            // reactions through ChatFeedRules.KeepMine, unlike ToggleReaction, which stores the
            // server list as is.
            if (old != null) _feed.Replace(summary.Length == 0
                ? old.With(reactions: null, clearReactions: true)
                : old.With(reactions: ChatFeedRules.KeepMine(old.Reactions, summary)));
        });
    }

    /// <summary>
    /// Looks up a Color in the application resources and falls back to Ui.Muted when the key is
    /// missing or holds something that is not a Color.
    /// </summary>
    private static Color ColorRes(string key)
        => Microsoft.Maui.Controls.Application.Current!.Resources.TryGetValue(key, out var c) && c is Color col ? col : Ui.Muted;
}
