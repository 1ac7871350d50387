using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Личная переписка с одним человеком.
/// </summary>
public partial class DmChatPage : ContentPage
{
    private readonly ApiClient _api;
    private RealtimeService _rt;
    private bool _rtSubscribed;
    private readonly Guid _conversationId;
    private readonly Guid _otherUserId;
    private readonly string _otherNick;

    /// <summary>
    /// Переписка, открытая сейчас на экране.
    /// </summary>
    public static Guid? CurrentConversationId { get; private set; }

    /// <summary>
    /// Лента переписки — <see cref="ChatFeed"/>.
    /// </summary>
    private readonly ChatFeed _feed;

    private static double Now => Clock.Elapsed.TotalSeconds;

    /// <summary>Мой id пользователя; до ответа сервера берётся у кеша.</summary>
    private Guid? _myUserId;
    /// <summary>Мой id проверен с сервера.</summary>
    private bool _meChecked;

    /// <summary>
    /// Первое открытие уже запущено — дальше каждый заход только входит в беседу
    /// и догружает ленту с сервера.
    /// </summary>
    private bool _opened;
    /// <summary>Беседы нет на сервере: копия на телефоне стёрта.</summary>
    private bool _gone;
    /// <summary>Страница на экране.</summary>
    private bool _shown;

    /// <summary>
    /// Первая сетевая загрузка уже ушла. До неё <see cref="RefreshAsync"/> ничего не делает.
    /// </summary>
    private bool _openLoadStarted;
    /// <summary>
    /// Страница уже в полёте догрузки. Второй заход не должен стартовать вторую
    /// закачку, пока первая ещё дожидается ответа.
    /// </summary>
    private bool _refreshBusy;
    /// <summary>
    /// Попросили повторную догрузку, пока шла <see cref="_refreshBusy"/> — она
    /// выполнится сразу после первой.
    /// </summary>
    private bool _refreshAgain;
    /// <summary>
    /// Сокет уже вошёл в беседу — повторно входить не нужно.
    /// </summary>
    private bool _inGroup;

    private long? _replyToId;
    private long? _editingId;

    /// <summary>
    /// Последнее, что прочитал собеседник, — по нему галки моих сообщений.
    /// Приходит из состояния беседы.
    /// </summary>
    private long _otherLastRead;
    private DmStateDto? _state;
    private DateTime _stateAt;

    private IDispatcherTimer? _tick;
    private int _tickCount;
    private bool _selecting;
    private readonly HashSet<long> _picked = new();
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>До какого id переписка уже очищена на другом устройстве.</summary>
    private long _clearedSeen;
    /// <summary>
    /// id сообщений, скрытых только у меня.
    /// </summary>
    private readonly HashSet<long> _hiddenHere = new();

    /// <summary>
    /// Отправка в полёте: второй тап «Отправить» до ответа игнорируется.
    /// </summary>
    private bool _sending;

    public DmChatPage(ApiClient api, DmConversationDto conv)
    {
        InitializeComponent();
        ChatBgImage.IsVisible = !UiTheme.P.IsLight;
        // Иконки «ответить» появляются в ленте позже — узнаём их по IconName
        // и красим в акцентный цвет.
        MessagesView.DescendantAdded += (_, ev) =>
        {
            if (ev.Element is LineIcon icon && icon.IconName == "reply")
            {
                icon.SetColor(Ui.AccentText);
            }
        };
        _api = api;
        _conversationId = conv.ConversationId;
        _otherUserId = conv.OtherUserId;
        _otherNick = conv.OtherNick;

        TitleLabel.Text = conv.OtherNick;
        _feed = new ChatFeed(
            MessagesView,
            ChatCache.DmKey(_conversationId),
            OlderAsync,
            MarkReadAsync)
        {
            // Галки своих сообщений — по общему правилу ленты.
            TicksOf = m => ChatFeedRules.Ticks(m.IsMine, m.Id, _otherLastRead)
        };
        _feed.BottomChanged += UpdateDownButton;
        _feed.Refresh = () => RefreshAsync();
        ListEmptyHint.Attach(MessagesView, EmptyLabel);
        DownButton.Content = new LineIcon("down", Ui.Soft, 22, 1.8);
        SemanticProperties.SetDescription(DownButton, L.T("chat.to_new"));
        SelectCount.Text = DmHideRules.Picked(0, L.Book);

        // Заглушка на случай, если кружочек не закачался.
        HeaderInitial.Text = string.IsNullOrWhiteSpace(conv.OtherNick) ? "?" : conv.OtherNick.Trim().Substring(0, 1).ToUpper();
        var headerUrl = _api.AbsoluteUrl(conv.OtherAvatar);
        if (!string.IsNullOrEmpty(headerUrl))
        {
            HeaderAvatar.Source = ImageSource.FromUri(new Uri(headerUrl));
            HeaderAvatar.IsVisible = true;
            HeaderInitial.IsVisible = false;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _shown = true;
        _feed.StartWatch();
        CurrentConversationId = _conversationId;
        SafetyWave.Active = !FallAlertSettings.DetectorEnabled;
        StartTick();
        if (!_opened)
        {
            _opened = true;
            await OpenAsync();
        }
        else
        {
            await JoinFirstAsync();
            _openLoadStarted = true;
            await LoadFromServerAsync(false);
        }
    }

    /// <summary>
    /// Вход в беседу ждём не дольше 3 с; опоздавший вход потом сам освежит ленту.
    /// </summary>
    private async Task JoinFirstAsync()
    {
        var rt = SetupRealtime();
        if (await Task.WhenAny(rt, Task.Delay(3000)) == rt)
        {
            return;
        }
        _ = CatchUpAfterJoinAsync(rt);
    }

    private async Task CatchUpAfterJoinAsync(Task rt)
    {
        try
        {
            // A failed or faulted join is swallowed here; the checks below then decide whether a
            // late refresh still makes sense.
            await rt;
        }
        catch
        {
        }
        // The page may have been left, the conversation found gone, or the join may never have
        // succeeded while waiting; refreshing in any of those cases would be wasted or would hit a
        // deleted conversation.
        if (!_shown || _gone || !_inGroup)
        {
            return;
        }
        AppLog.Info("CHAT", "личка: вход в беседу дольше 3 с — освежаю ленту");
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Before the first network load has been started, a refresh would race the opening load,
        // so it is dropped rather than queued.
        if (!_openLoadStarted || _gone || !_shown)
        {
            return;
        }
        // A request arriving mid-load only sets a flag, so any number of overlapping requests
        // collapse into at most one extra pass after the current one.
        if (_refreshBusy)
        {
            _refreshAgain = true;
            return;
        }
        _refreshBusy = true;
        try
        {
            do
            {
                // Cleared before the load, so a request arriving during this pass is not lost: it
                // sets the flag again and the loop runs once more.
                _refreshAgain = false;
                if (!_inGroup)
                {
                    // The socket join is retried here but waited on for at most 3 s, so a slow hub
                    // never holds the list back.
                    await Task.WhenAny(SetupRealtime(), Task.Delay(3000));
                }
                await LoadFromServerAsync(false);
            }
            while (_refreshAgain && _shown && !_gone);
        }
        finally
        {
            _refreshBusy = false;
        }
    }

    /// <summary>
    /// Первое открытие: сначала лента из кеша, затем вход в беседу и загрузка с сервера.
    /// </summary>
    private async Task OpenAsync()
    {
        _myUserId ??= ChatCache.Owner();
        if (_myUserId is not null)
        {
            // The cache is read only when an owner id is known, because cached rows are split into
            // mine and theirs by that id.
            _feed.ShowCached(await ChatFeed.ReadCacheAsync(ChatCache.DmKey(_conversationId), _myUserId, false));
        }
        // The user left while the cache was being read: opening is undone so the next appearance
        // runs the full open again instead of the short path.
        if (!_shown)
        {
            _opened = false;
            return;
        }
        // The spinner shows only when the cache gave nothing; with cached rows the list stays
        // visible while the server load runs.
        SetBusy(_feed.Items.Count == 0);
        await JoinFirstAsync();
        _openLoadStarted = true;
        await LoadFromServerAsync(true);
    }

    private async Task LoadFromServerAsync(bool opening)
    {
        // The gate serialises loads from appearing, refresh and late join, so two server responses
        // never merge into the list at once.
        await _loadGate.WaitAsync();
        try
        {
            // Until the feed reports ready, every load is treated as an opening load, even when it
            // comes from a later appearance.
            await LoadFromServerCoreAsync(opening || !_feed.Ready);
        }
        finally
        {
            _loadGate.Release();
        }
    }

    private async Task<List<ChatMsg>?> OlderAsync(long beforeId)
    {
        // A null result tells the feed the older page could not be loaded; a 404 also wipes the
        // conversation through ShowGone.
        var (page, gone) = await _api.GetDmPageAsync(_conversationId, 41, beforeId);
        if (gone)
        {
            ShowGone();
            return null;
        }
        return page?.Select(m => ChatMsg.FromDm(m, _myUserId)).ToList();
    }

    /// <summary>
    /// Беседы нет на сервере: стираем копию на телефоне и закрываем ввод.
    /// </summary>
    private void ShowGone()
    {
        // Both paging and loads can report a missing conversation; the guard keeps the cache wipe
        // and UI teardown to a single run.
        if (_gone)
        {
            return;
        }
        _gone = true;
        AppLog.Info("CHAT", "личка: беседы нет на сервере (404) — копия на телефоне стёрта");
        // Saving is switched off before the cache is deleted, so the feed cannot write the wiped
        // conversation back afterwards.
        _feed.NoSave = true;
        ChatCache.Delete(ChatCache.DmKey(_conversationId));
        _feed.Reset(ChatCache.DmKey(_conversationId), false);
        _feed.ShowWhatWeHave();
        EmptyLabel.Text = L.T("dm.chat.gone");
        MessageEntry.IsEnabled = false;
        SendButton.IsEnabled = false;
        _state = null;
        _tick?.Stop();
        SubLabel.IsVisible = false;
        ClearQuote();
        ClearEdit();
    }

    private async Task<bool> MarkReadAsync(long id)
    {
        var ok = await _api.MarkDmReadAsync(_conversationId, id);
        // The badge refresh is not awaited, so a slow badge request never delays the read result
        // returned to the feed.
        _ = UnreadBadge.RefreshAsync(true);
        return ok;
    }

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
        EmptyLabel.Opacity = busy ? 0 : 1;
    }

    private void UpdateDownButton()
    {
        var show = _feed.ShowDown;
        DownButton.IsVisible = show;
        var badge = _feed.Badge;
        DownBadgeText.Text = badge;
        DownBadge.IsVisible = show && badge.Length > 0;
    }

    private void OnDownTapped(object? sender, TappedEventArgs e)
    {
        _feed.ScrollToLast(true);
    }

    /// <summary>
    /// Применяет состояние: галки собеседника и очистку переписки. Таймер
    /// зовёт его раз в минуту.
    /// </summary>
    private void ApplyState(DmStateDto? s)
    {
        if (s is null)
        {
            return;
        }
        _state = s;
        _stateAt = DateTime.UtcNow;
        // Read positions only move forward; an older or equal value from a stale state response is
        // ignored.
        if (s.OtherLastReadId > _otherLastRead)
        {
            _otherLastRead = s.OtherLastReadId;
            // Только галки — пузыри не трогаем.
            _feed.RefreshTicks();
        }
        // Like the read position, the cleared mark only grows, so rows are dropped once per new
        // clear and never restored.
        if (s.ClearedUpto > _clearedSeen)
        {
            _clearedSeen = s.ClearedUpto;
            var dropped = _feed.DropUpTo(s.ClearedUpto);
            if (dropped > 0)
            {
                AppLog.Info("CHAT", $"личка: очищено на другом устройстве — убрано строк {dropped}");
            }
            // Cleared rows may have been picked; the count and the delete button are recomputed so
            // they match what is left.
            if (_selecting)
            {
                UpdatePicked();
            }
        }
        UpdateSub();
    }

    /// <summary>Строка под именем: «печатает…», «в сети», «был(а) …».</summary>
    private void UpdateSub()
    {
        var typing = ChatFeedRules.TypingVisible(Now, _typingAt);
        // An "online" flag counts only while the last state is fresher than the presence window;
        // an old state therefore drifts to "last seen" by itself.
        var online = _state is { OtherOnline: true } && DateTime.UtcNow - _stateAt < PresenceRule.OnlineWindow;
        var text = typing
            ? L.T("dm.typing")
            : _state is null
                ? ""
                : ChatFeedRules.LastSeen(online, _state.OtherLastSeenAt, DateTime.UtcNow, null, L.Book);
        SubLabel.Text = text;
        SubLabel.IsVisible = text.Length > 0;
        SubLabel.TextColor = typing || online ? Ui.AccentText : Ui.Muted;
    }


    private void StartTick()
    {
        // The timer is created once and reused on every appearance; the counter restarts so the
        // first server poll comes a full minute after showing.
        _tick ??= Dispatcher.CreateTimer();
        _tick.Interval = TimeSpan.FromSeconds(1);
        // Обработчик один: снимаем и вешаем заново, чтобы не копились дубли.
        _tick.Tick -= OnTick;
        _tick.Tick += OnTick;
        _tickCount = 0;
        _tick.Start();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        // Каждую секунду — подпись; раз в минуту, если приложение не в фоне, —
        // состояние с сервера.
        UpdateSub();
        // Example: with the 1 s interval, ticks 60, 120, 180 poll the server; all others only
        // redraw the subtitle.
        if (++_tickCount % 60 != 0)
        {
            return;
        }
        // No polling while the app is in the background or after the conversation is gone.
        if (UnreadBadge.Background || _gone)
        {
            return;
        }
        try
        {
            ApplyState(await _api.GetDmStateAsync(_conversationId));
        }
        catch
        {
        }
    }

    /// <summary>Когда собеседник печатал и когда я сам последний раз сообщил, что печатаю (секунды <see cref="Now"/>).</summary>
    private double _typingAt = double.NaN;
    private double _typingSent = double.NaN;

    private void OnMessageTextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits send no typing signal, and nothing can be sent before the realtime service exists.
        if (_editingId is not null || _rt is null)
        {
            return;
        }
        if (!ChatFeedRules.TypingDue(e.NewTextValue, Now, _typingSent))
        {
            return;
        }
        // The send time is stored so TypingDue can throttle repeated typing signals while the user
        // keeps typing.
        _typingSent = Now;
        _ = _rt.TypingDmAsync(_conversationId);
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        var text = MessageEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Второй тап до первого ответа игнорируем.
        if (_sending)
        {
            return;
        }
        _sending = true;
        // The edit id is captured before the await; the user may start another edit or reply while
        // the request is in flight.
        var editId = _editingId;
        // The entry is cleared right away so the text cannot be sent twice; on failure it is given
        // back below.
        MessageEntry.Text = string.Empty;
        var done = false;
        (string Title, string Body)? fail = default;
        try
        {
            fail = await SendCoreAsync(text, editId);
            done = true;
        }
        finally
        {
            if (!done || fail is not null)
            {
                // The text is restored only if the edit state did not change meanwhile, so a newly
                // started edit is not overwritten with the old text.
                var untouched = _editingId == editId;
                if (untouched)
                {
                    MessageEntry.Text = ChatFeedRules.EntryAfterFail(text, MessageEntry.Text);
                }
            }
            // Reset in finally so an exception in sending never leaves the Send button dead for
            // good.
            _sending = false;
        }
        if (fail is { } f)
        {
            await DisplayAlert(f.Title, f.Body, L.T("common.ok"));
        }
    }

    /// <summary>
    /// Отправка или правка на сервере. Ошибка возвращается заголовком и текстом —
    /// тогда поле ввода отдаётся обратно.
    /// </summary>
    private async Task<(string Title, string Body)?> SendCoreAsync(string text, long? editId)
    {
        if (editId is not null)
        {
            var editedMsg = await _api.EditDmAsync(_conversationId, editId.Value, text);
            if (editedMsg is null)
            {
                return (L.T("chat.edit.title"), L.T("chat.edit.failed"));
            }
            if (_feed.Find(editedMsg.Id) is { } e)
            {
                _feed.Replace(e.With(null, true, null, editedMsg.Text, null, false, null));
            }
            // Edit mode is closed only if it still refers to the same message; a different edit
            // started during the request is kept.
            if (_editingId == editId)
            {
                ClearEdit();
            }
            return null;
        }
        var replyId = _replyToId;
        var msg = await _api.SendDmAsync(_conversationId, text, replyId);
        if (msg is null)
        {
            return (L.T("chat.send.title"), L.T("dm.send.failed"));
        }
        // Своё сообщение добавляем в ленту сразу.
        _feed.Append(ChatMsg.FromDm(msg, _myUserId));
        // After a real send, the next keystroke may announce typing again without waiting for the
        // throttle.
        _typingSent = double.NaN;
        // The quote is cleared only if the user has not picked another message to reply to during
        // the send.
        if (_replyToId == replyId)
        {
            ClearQuote();
        }
        return null;
    }

    /// <summary>Сообщение под пальцем: ищем его вверх по родителям элемента.</summary>
    private static ChatMsg? MsgOf(Element? el)
    {
        for (Element? n = el; n is not null; n = n.Parent)
        {
            if (n.BindingContext is ChatMsg m)
            {
                return m;
            }
        }
        return null;
    }

    /// <summary>Текст для шапки меню — в одну строку, не длиннее 120 символов.</summary>
    private static string Preview(string? text)
    {
        var flat = (text ?? "").Replace('\n', ' ').Trim();
        // Example: a 200-character text becomes its first 120 characters plus "…", 121 in total.
        return flat.Length <= 120 ? flat : flat[..120] + "…";
    }

    /// <summary>
    /// Длинное нажатие по сообщению: меню с быстрыми реакциями и действиями
    /// «Ответить», «Копировать», для своего ещё «Изменить» и «Удалить», и
    /// «Выбрать», когда мой id проверен. В режиме выбора — переключает отметку.
    /// </summary>
    private async void OnBubbleLongPressed(object? sender, EventArgs e)
    {
        // Deleted messages get no menu and cannot be picked.
        if (MsgOf(sender as Element) is not { IsDeleted: false } msg)
        {
            return;
        }
        if (_selecting)
        {
            TogglePick(msg);
            return;
        }
        var aReply = L.T("chat.act.reply");
        var aCopy = L.T("chat.act.copy");
        var aEdit = L.T("chat.act.edit");
        var aDel = L.T("common.delete");
        var aSelOne = Dm("Выбрать");
        var actions = new List<string> { aReply, aCopy };
        if (msg.IsMine)
        {
            actions.Add(aEdit);
            actions.Add(aDel);
        }
        // Selection needs a checked own id, since cached rows may have been split into mine and
        // theirs by an unchecked id.
        if (_meChecked)
        {
            actions.Add(aSelOne);
        }
        var mine = msg.Reactions?.Where(r => r.Mine).Select(r => r.Emoji).ToHashSet() ?? new HashSet<string>();
        var pick = await Menu.ShowAsync(Preview(msg.Text), QuickEmojis, mine, actions, aDel);
        if (pick is null)
        {
            return;
        }
        // The menu waits for the user; the current row from the feed is used so an edit or
        // reaction that arrived meanwhile is not lost.
        var live = _feed.Find(msg.Id) ?? msg;
        if (pick.Emoji is { } emoji)
        {
            await ToggleReaction(live.Id, emoji);
            return;
        }
        if (pick.Action == aReply)
        {
            StartReply(live);
        }
        else if (pick.Action == aCopy)
        {
            await Clipboard.SetTextAsync(live.Text);
        }
        else if (pick.Action == aEdit)
        {
            StartEdit(live);
        }
        else if (pick.Action == aDel)
        {
            await DeleteMessage(live);
        }
        else if (pick.Action == aSelOne)
        {
            StartSelect(live);
        }
    }

    /// <summary>Короткий тап по пузырю — только в режиме выбора: переключить отметку.</summary>
    private void OnBubbleTapped(object? sender, EventArgs e)
    {
        if (!_selecting || MsgOf(sender as Element) is not { IsDeleted: false } m)
        {
            return;
        }
        TogglePick(m);
    }

    // ---- Режим выбора сообщений ----

    /// <summary>
    /// Вход в режим: сообщение под пальцем становится первым выбранным. Поле ввода
    /// и плашки уступают полосе выбора.
    /// </summary>
    private void StartSelect(ChatMsg? first)
    {
        if (_gone)
        {
            return;
        }
        _selecting = true;
        // Only edit text is dropped; a draft of a new message stays in the hidden entry.
        if (_editingId is not null)
        {
            MessageEntry.Text = string.Empty;
        }
        ClearQuote();
        ClearEdit();
        ComposerRow.IsVisible = false;
        SelectBar.IsVisible = true;
        if (first is not null)
        {
            TogglePick(first);
        }
        UpdatePicked();
        AppLog.Info("CHAT", "личка: режим выбора сообщений");
    }

    /// <summary>
    /// Выход из режима: снимаем отметки и возвращаем поле ввода.
    /// </summary>
    private void EndSelect()
    {
        if (!_selecting)
        {
            return;
        }
        _selecting = false;
        foreach (var id in _picked)
        {
            if (_feed.Find(id) is { } m)
            {
                m.IsSelected = false;
            }
        }
        _picked.Clear();
        SelectBar.IsVisible = false;
        ComposerRow.IsVisible = true;
    }

    private void TogglePick(ChatMsg msg)
    {
        // The row the feed currently holds is marked, so the check mark lands on the bubble shown
        // even if the passed object is stale.
        var live = _feed.Find(msg.Id) ?? msg;
        if (live.IsDeleted)
        {
            return;
        }
        live.IsSelected = !live.IsSelected;
        if (live.IsSelected)
        {
            _picked.Add(live.Id);
        }
        else
        {
            _picked.Remove(live.Id);
        }
        UpdatePicked();
    }

    private void UpdatePicked()
    {
        // Picked ids whose rows were removed or deleted are pruned first, so the count and the
        // delete button never include them.
        _picked.RemoveWhere(id => _feed.Find(id) is null or { IsDeleted: true });
        SelectCount.Text = DmHideRules.Picked(_picked.Count, L.Book);
        SelectDeleteButton.IsEnabled = _picked.Count > 0;
    }

    /// <summary>
    /// Заново расставляет отметки строкам ленты по списку выбранных.
    /// </summary>
    private void RestorePicked()
    {
        // Outside selection mode nothing is marked, and rows keep their current state.
        if (!_selecting)
        {
            return;
        }
        foreach (var m in _feed.Items)
        {
            m.IsSelected = _picked.Contains(m.Id);
        }
        UpdatePicked();
    }

    private void OnSelectCancelClicked(object? sender, EventArgs e) => EndSelect();
}
