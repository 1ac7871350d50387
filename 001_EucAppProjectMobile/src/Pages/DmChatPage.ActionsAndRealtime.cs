/*
 * Handles the private chat page's user actions (multi-select delete, clearing or removing the
 * chat, reactions, quoting, editing, back navigation) and its live updates. Each action calls the
 * API with _conversationId. Only when the result is non-null does it patch the in-memory _feed in
 * place instead of reloading it. SetupRealtime subscribes the realtime handlers once while the
 * page is shown, guarded by _rtSubscribed, and OnDisappearing unsubscribes them and leaves the
 * group. Every handler ignores other conversations and applies its feed change on the main thread,
 * sharing _selecting, _gone, _clearedSeen, _hiddenHere and _inGroup with the rest of the page.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
///     Приватный диалог с одним пользователем. Общение идёт двумя путями сразу:
///     HTTP даёт историю и подтверждает отправку, а SignalR-группа доставляет живое.
///     Группа — всегда по conversationId.
/// </summary>
public partial class DmChatPage : ContentPage
{
    private async void OnSelectDeleteClicked(object? sender, EventArgs e)
    {
        // The picked set is recomputed first so it matches the current feed; ids whose message is
        // gone come back null from Find and are dropped by OfType below.
        UpdatePicked();
        if (_picked.Count == 0) return;
        // The cap is checked before any request: 201 picked messages only shows the alert and
        // nothing is sent.
        if (_picked.Count > 200)
        {
            await DisplayAlert("", Dm("За раз можно удалить не больше 200 сообщений."), L.T("common.ok"));
            return;
        }

        var parts = DmHideRules.Split(_picked.Select(_feed.Find).OfType<ChatMsg>()
            .Select(m => (m.Id, m.IsMine, m.IsDeleted)).ToList());
        var mine = parts.Item1;
        var others = parts.Item2;
        int total = mine.Count + others.Count;
        // If Split leaves nothing to act on, selection mode just ends without a server call.
        if (total == 0) { EndSelect(); return; }

        // Своё сотрётся у всех, чужое скроется только у этого аккаунта — спросить придётся,
        // иначе человек жмёт «удалить», а чужое внезапно остаётся у него же на экране, и он
        // уверен, что оно исчезло отовсюду.
        if (!await DisplayAlert(DmHideRules.DeleteTitle(total, L.Book),
                DmHideRules.DeleteText(mine.Count, others.Count, L.Book), Dm("Удалить"), Dm("Отмена")))
            return;

        // Disabled for the duration of the request so repeated taps cannot send the same batch
        // twice.
        SelectDeleteButton.IsEnabled = false;
        // Own and others' ids go in one request; the reply separates them into Deleted (gone for
        // everyone) and Hidden (gone only for this account).
        var (r, why) = await _api.DeleteDmManyAsync(_conversationId, [.. mine, .. others]);
        if (r is null)
        {
            AppLog.Warn("CHAT", $"личка: удалить выборочно не вышло — {WhyNot(why)}");
            // Диалога уже нет на сервере: дальше только закрываться.
            if (why == "Этой переписки больше нет на сервере.") { EndSelect(); ShowGone(); return; }
            // On any other failure the selection stays open and is recomputed, so the user can
            // retry.
            UpdatePicked();
            await DisplayAlert("", Dm(why ?? "Не получилось — проверьте связь и попробуйте ещё раз."), L.T("common.ok"));
            return;
        }

        // Hidden ids are remembered so HandleDmMessage can later blank the quote preview of any
        // new reply that points at them.
        foreach (long id in r.Hidden) _hiddenHere.Add(id);
        foreach (long id in r.Deleted.Concat(r.Hidden)) _feed.Remove(id);
        AppLog.Info("CHAT", $"личка: удалено выборочно — своих {r.Deleted.Length}, скрыто чужих {r.Hidden.Length}");
        EndSelect();
        // The badge refresh is fired without awaiting it.
        UnreadBadge.RefreshAsync(true);
    }

    private async void OnMoreClicked(object? sender, EventArgs e)
    {
        if (_gone) return;
        if (_selecting) { EndSelect(); return; }
        var mSel = Dm("Выбрать сообщения");
        var mClr = Dm("Очистить переписку");
        var mRem = Dm("Удалить чат");
        // «Select messages» is offered only when _meChecked is true; otherwise the menu holds just
        // clear and remove.
        var acts = _meChecked ? new[] { mSel, mClr, mRem } : new[] { mClr, mRem };
        // A null result means the menu was dismissed, and nothing happens.
        string? act = (await Menu.ShowAsync(null, Array.Empty<string>(), Array.Empty<string>(), acts, mRem))?.Action;
        if (act == null) return;
        if (act == mSel) StartSelect(null);
        else if (act == mClr) await ClearAsync(remove: false);
        else if (act == mRem) await ClearAsync(remove: true);
    }

    private async Task ClearAsync(bool remove)
    {
        bool ok = remove
            ? await DisplayAlert(Dm("Удалить чат?"), Dm("Чат исчезнет только у вас — у собеседника переписка останется. Новое сообщение вернёт чат в список."), Dm("Да"), Dm("Отмена"))
            : await DisplayAlert(Dm("Очистить переписку?"), Dm("Сообщения исчезнут только у вас — у собеседника переписка останется."), Dm("Да"), Dm("Отмена"));
        if (!ok) return;
        // Граница — последняя запись ленты в памяти.
        long upto = _feed.LastId;
        var (r, why) = remove ? await _api.RemoveDmAsync(_conversationId, upto) : await _api.ClearDmAsync(_conversationId, upto);
        if (r == null)
        {
            AppLog.Warn("CHAT", $"личка: {(remove ? "удалить чат" : "очистить")} не вышло — {WhyNot(why)}");
            // Unlike the selection path, there is no selection to end here, so a missing
            // conversation goes straight to ShowGone.
            if (why == "Этой переписки больше нет на сервере.") { ShowGone(); return; }
            await DisplayAlert("", Dm(why ?? "Не получилось — проверьте связь и попробуйте ещё раз."), L.T("common.ok"));
            return;
        }

        // Math.Max keeps the clear boundary from moving backwards: with _clearedSeen at 500 and a
        // reply of 450 it stays 500. HandleDmMessage compares quoted ids against it.
        _clearedSeen = Math.Max(_clearedSeen, r.ClearedUpto);
        UnreadBadge.RefreshAsync(true);
        if (remove)
        {
            AppLog.Info("CHAT", "личка: чат удалён у себя");
            _gone = true;
            // NoSave is set before Reset and the cache file is deleted explicitly; together with
            // the _gone check in OnDisappearing, the removed chat is not written back to disk.
            _feed.NoSave = true;
            _feed.Reset(ChatCache.DmKey(_conversationId), clearFile: false);
            ChatCache.Delete(ChatCache.DmKey(_conversationId));
            // A navigation failure after removal is only logged; the page is already marked gone.
            try { await Nav.Back(Navigation, this); }
            catch (Exception ex) { AppLog.Warn("NAV", $"после «Удалить чат»: {ex.GetType().Name}"); }
        }
        else
        {
            // Clearing keeps the page open: rows up to the server's boundary are dropped and their
            // count is logged.
            int n = _feed.DropUpTo(r.ClearedUpto);
            AppLog.Info("CHAT", $"личка: переписка очищена у себя — убрано строк {n}");
            // Picked messages may have just been dropped, so the selection is recomputed.
            if (_selecting) UpdatePicked();
        }
    }

    /// <summary>
    ///     Строка для лога, по которой можно понять, ПОЧЕМУ серверная часть не ответила.
    /// </summary>
    private static string WhyNot(string? err)
        => err == "Сервер ещё не обновлён — попробуйте позже." ? "сервер без миграции 129"
         : err == "Этой переписки больше нет на сервере." ? "беседы нет на сервере (404)"
         : "нет связи или ошибка";

    // Слова идут сквозь DmHideRules.Show.
    private static string Dm(string raw) => DmHideRules.Show(raw, L.Book);

    /// <summary>Двойной тап по пузырю — поставить или снять ❤️.</summary>
    private async void OnBubbleDoubleTapped(object? sender, EventArgs e)
    {
        // In selection mode, gestures on bubbles do not react or quote.
        if (_selecting) return;
        var msg = MsgOf(sender as Element);
        // The heart is U+2764 followed by the emoji variation selector FE0F; deleted messages
        // cannot be reacted to.
        if (msg != null && !msg.IsDeleted) await ToggleReaction(msg.Id, "❤\uFE0F");
    }

    /// <summary>«Цитировать» — свайп вправо пузыря.</summary>
    private void OnBubbleSwiped(object? sender, EventArgs e)
    {
        if (_selecting) return;
        var msg = MsgOf(sender as Element);
        if (msg != null && !msg.IsDeleted) StartReply(msg);
    }

    private async void OnQuoteTapped(object? sender, TappedEventArgs e)
    {
        // In selection mode, tapping a quote toggles that message's pick instead of jumping.
        if (_selecting)
        {
            var picked = MsgOf(sender as Element);
            if (picked != null && !picked.IsDeleted) TogglePick(picked);
            return;
        }
        var msg = MsgOf(sender as Element);
        if (msg?.ReplyToId is not long id) return;
        // JumpToAsync reports false when the quoted message cannot be found, which leads to the
        // alert.
        bool found = await _feed.JumpToAsync(id);
        if (!found) await DisplayAlertAsync(L.T("chat.quote.title"), L.T("dm.quote.missing"), L.T("common.ok"));
    }

    private async void OnReactionChipTapped(object? sender, TappedEventArgs e)
    {
        // The chip's binding context must be a ReactionSummary, and its message is resolved from
        // the chip's Parent element.
        if ((sender as Element)?.BindingContext is not ReactionSummary summary) return;
        if (_selecting) { var picked = MsgOf((sender as Element)!.Parent); if (picked != null && !picked.IsDeleted) TogglePick(picked); return; }
        var msg = MsgOf((sender as Element)?.Parent);
        if (msg != null) await ToggleReaction(msg.Id, summary.Emoji);
    }

    private void StartReply(ChatMsg msg)
    {
        // Reply and edit exclude each other: starting one clears the other.
        ClearEdit();
        _replyToId = msg.Id;
        QuoteNick.Text = L.F("chat.reply_to", msg.Nickname);
        QuotePreview.Text = msg.Text;
        QuoteBar.IsVisible = true;
        MessageEntry.Focus();
    }

    private void OnClearQuoteClicked(object? sender, EventArgs e) => ClearQuote();
    private void ClearQuote() { _replyToId = null; QuoteBar.IsVisible = false; }

    private void StartEdit(ChatMsg msg)
    {
        ClearQuote();
        _editingId = msg.Id;
        // Editing pre-fills the entry with the current text and replaces whatever was typed.
        MessageEntry.Text = msg.Text;
        EditBar.IsVisible = true;
        MessageEntry.Focus();
    }

    private void OnClearEditClicked(object? sender, EventArgs e)
    {
        // Cancelling an edit also empties the entry, while cancelling a quote keeps the typed
        // text.
        MessageEntry.Text = string.Empty;
        ClearEdit();
    }
    private void ClearEdit() { _editingId = null; EditBar.IsVisible = false; }

    private async Task ToggleReaction(long messageId, string emoji)
    {
        var summary = await _api.ToggleDmReactionAsync(_conversationId, messageId, emoji);
        // A null summary (failed request) leaves the feed untouched, and so does a message that
        // has left the feed meanwhile.
        if (summary is null) return;
        var existing = _feed.Find(messageId);
        if (existing == null) return;
        // Own toggles take the server summary as is, while the realtime path merges it through
        // KeepMine; an empty summary uses the same With(…, true, …) form as HandleDmReaction.
        _feed.Replace(summary.Count <= 0
            ? existing.With(null, null, null, null, null, true, null)
            : existing.With(null, null, null, null, summary.ToArray(), false, null));
    }

    private async Task DeleteMessage(ChatMsg msg)
    {
        if (!await DisplayAlert(L.T("common.delete"), L.T("chat.delete.q"), L.T("common.delete"), L.T("common.cancel")))
            return;
        // The row is removed only after the server confirms the deletion.
        if (!await _api.DeleteDmAsync(_conversationId, msg.Id))
        {
            await DisplayAlert(L.T("chat.delete.title"), L.T("chat.delete.failed"), L.T("common.ok"));
            return;
        }
        _feed.Remove(msg.Id);
    }

    /// <summary>
    ///     Тап по шапке — как в любом мессенджере: открывает профиль собеседника.
    /// </summary>
    private async void OnTitleTapped(object? sender, EventArgs e)
        => await Nav.Push(Navigation, new PublicProfilePage(_api, _otherUserId), animated: true);

    /// <summary>
    ///     Поле ввода получило фокус, а лента стоит у низа — после появления клавиатуры
    ///     снова прокрутить к последнему сообщению.
    /// </summary>
    private async void OnMessageEntryFocused(object? sender, FocusEventArgs e)
    {
        // Only when the feed is non-empty and already at the bottom; the 300 ms wait lets the
        // keyboard resize the layout before scrolling.
        if (_feed.Items.Count == 0 || !_feed.AtBottom) return;
        await Task.Delay(300);
        _feed.ScrollToLast(false);
    }

    protected override bool OnBackButtonPressed()
    {
        // Back closes the menu first, then ends selection, and only then navigates; returning true
        // consumes the press.
        if (Menu.IsOpen) { Menu.Close(null); return true; }
        if (_selecting) { EndSelect(); return true; }
        return base.OnBackButtonPressed();
    }

    private async Task SetupRealtime()
    {
        // Realtime is set up only while the page is shown; the service is resolved once from the
        // app's service container and skipped if it is unavailable.
        if (!_shown) return;
        _rt ??= IPlatformApplication.Current?.Services.GetService(typeof(RealtimeService)) as RealtimeService;
        if (_rt is null) return;
        // The flag prevents a second subscription, which would deliver each event twice.
        if (!_rtSubscribed)
        {
            _rt.OnDmMessage  += HandleDmMessage;
            _rt.OnDmEdited   += HandleDmEdited;
            _rt.OnDmDeleted  += HandleDmDeleted;
            _rt.OnDmReaction += HandleDmReaction;
            _rt.OnDmRead     += HandleDmRead;
            _rt.OnDmTyping   += HandleDmTyping;
            _rt.OnLinkLost   += HandleLinkLost;
            _rt.OnRejoined   += HandleRejoined;
            _rtSubscribed = true;
        }

        // _inGroup records whether joining the conversation's group succeeded.
        _inGroup = await _rt.JoinDmAsync(_conversationId);
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        _shown = false;
        _inGroup = false;
        // The feed is marked stale so the next appearance catches up on events missed while
        // hidden.
        _feed.MarkStale();
        _feed.StopWatch();
        _feed.FlushRead();
        CurrentConversationId = null;
        UnreadBadge.RefreshAsync(true);
        SafetyWave.Active = false;
        _tick?.Stop();
        Menu.Close(null);

        // A removed chat is not saved back, matching NoSave set in ClearAsync.
        if (!_gone) _feed.SaveCacheNow();

        if (_rt is null) return;

        // Unsubscribing mirrors SetupRealtime so that a later appearance subscribes again exactly
        // once.
        if (_rtSubscribed)
        {
            _rt.OnDmMessage  -= HandleDmMessage;
            _rt.OnDmEdited   -= HandleDmEdited;
            _rt.OnDmDeleted  -= HandleDmDeleted;
            _rt.OnDmReaction -= HandleDmReaction;
            _rt.OnDmRead     -= HandleDmRead;
            _rt.OnDmTyping   -= HandleDmTyping;
            _rt.OnLinkLost   -= HandleLinkLost;
            _rt.OnRejoined   -= HandleRejoined;
            _rtSubscribed = false;
        }

        // Leaving the group is the last step and happens after the handlers are detached.
        await _rt.LeaveDmAsync(_conversationId);
    }

    private void HandleDmMessage(Guid cid, DmMessageDto m)
    {
        // Events for other conversations are ignored; the feed is touched only on the main thread.
        if (cid != _conversationId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Пришло сообщение не от меня — индикатор «печатает» больше не нужен.
            if (m.UserId != _myUserId) { _typingAt = double.NaN; UpdateSub(); }
            // Цитата ссылается на сообщение, которое здесь уже очищено или скрыто.
            if (m.ReplyToId is { } rp && (rp <= _clearedSeen || _hiddenHere.Contains(rp)))
                m = m with { ReplyPreview = "сообщение удалено" };
            _feed.Append(ChatMsg.FromDm(m, _myUserId));
        });
    }

    /// <summary>
    ///     Сообщение в личке исправлено — обновление по месту.
    /// </summary>
    private void HandleDmEdited(Guid cid, DmMessageDto m)
    {
        if (cid != _conversationId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var existing = _feed.Find(m.Id);
            // Unknown ids are ignored; a known message is replaced in place with the new text.
            if (existing != null) _feed.Replace(existing.With(null, true, null, m.Text, null, false, null));
            // Edits and deletions can change which picks are still valid, so the selection is
            // recomputed.
            if (_selecting) UpdatePicked();
        });
    }

    /// <summary>
    ///     Сообщение удалено — убрать его из ленты.
    /// </summary>
    private void HandleDmDeleted(Guid cid, long messageId)
    {
        if (cid != _conversationId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _feed.Remove(messageId);
            if (_selecting) UpdatePicked();
        });
    }

    /// <summary>
    ///     Реакции на сообщение изменились: пустой список снимает их, иначе свои
    ///     отметки сохраняются через ChatFeedRules.KeepMine.
    /// </summary>
    private void HandleDmReaction(Guid cid, long messageId, ReactionSummary[] summary)
    {
        // Unlike ToggleReaction, an incoming non-empty summary is merged with the user's own marks
        // through KeepMine.
        if (cid != _conversationId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var existing = _feed.Find(messageId);
            if (existing != null)
                _feed.Replace(summary.Length == 0
                    ? existing.With(null, null, null, null, null, true, null)
                    : existing.With(null, null, null, null, ChatFeedRules.KeepMine(existing.Reactions, summary), false, null));
        });
    }

    private void HandleLinkLost()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // После разрыва события могли пропасть — лента помечается устаревшей,
            // чтобы потом догрузиться.
            _inGroup = false;
            // The stale mark lets the feed catch up later, and _inGroup is cleared because the
            // group membership was lost with the link.
            _feed.MarkStale();
        });
    }

    /// <summary>
    ///     Связь вернулась прямо в открытой переписке — освежить ленту.
    /// </summary>
    private void HandleRejoined()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (!_shown) return;
            // Membership is taken from the connection state here, not from a fresh JoinDmAsync
            // call.
            _inGroup = _rt?.IsConnected == true;
            if (!_openLoadStarted || _gone) return; // история ещё не загрузилась — это сделает OnAppearing
            AppLog.Info("CHAT", "личка: снова на связи — освежаю ленту");
            // RefreshAsync runs only after the initial load has started and while the chat is not
            // gone.
            await RefreshAsync();
        });
    }

    /// <summary>Галочки прочтения — идут отдельным событием, вне edited.</summary>
    private void HandleDmRead(Guid cid, Guid reader, long lastReadId)
    {
        // Read receipts from this account are ignored; only the other person's ticks matter.
        if (cid != _conversationId || reader == _myUserId) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The read mark only moves forward: after 120, a late 110 is dropped and the ticks
            // stay as they are.
            if (lastReadId <= _otherLastRead) return;
            _otherLastRead = lastReadId;
            _feed.RefreshTicks();
        });
    }

    private void HandleDmTyping(Guid cid, Guid who)
    {
        if (cid != _conversationId || who == _myUserId) return;
        // Only the time is stored; UpdateSub decides whether the typing subtitle is shown.
        MainThread.BeginInvokeOnMainThread(() => { _typingAt = Now; UpdateSub(); });
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // The on-screen back button also ends selection first, the same as the hardware back
        // button.
        if (_selecting) { EndSelect(); return; }
        await Navigation.PopAsync();
    }
}
