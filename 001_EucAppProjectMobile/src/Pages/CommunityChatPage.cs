using System.Collections.ObjectModel;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Страница чата сообщества: подгрузка истории, кнопка ↓ с бейджем, поиск по
/// истории, ответ, редактирование. Разделы сообщества — кнопки в верхней полоске.
/// </summary>
public partial class CommunityChatPage : ContentPage
{
    /// <summary>Сообщество, чат которого сейчас открыт.</summary>
    public static Guid? CurrentCommunityId { get; private set; }

    private static string HomeChatItem => L.T("community.chat.home_item");

    private readonly ApiClient _api;
    private CommunityDto _community;
    private RealtimeService? _rt;
    private bool _rtSubscribed;
    private readonly ChatFeed _feed;
    private bool _opened;
    private bool _meChecked;
    private bool _shown;
    private bool _openLoadStarted;
    private bool _topicsFailed;
    /// <summary>Был ли список разделов получен хоть раз (из кэша или с сервера).
    /// Пока нет — отправка сообщений отклоняется.</summary>
    private bool _topicsKnown;
    private bool _refreshBusy;
    private bool _refreshAgain;
    private bool _inGroup;
    private List<TopicDto> _topics = new();
    /// <summary>Кнопки разделов по id темы — для подсветки.</summary>
    private readonly Dictionary<Guid?, Button> _topicButtons = new();
    private readonly ObservableCollection<MessageSearchResult> _searchResults = new();
    /// <summary>Очередь загрузок чата: фоновая и открытие не пишут
    /// одновременно.</summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private Guid? _currentTopicId;
    private bool _isFavorite;
    private string? _favoriteKind;
    private long? _replyToId;
    private long? _editingId;
    private readonly Guid? _startTopicId;
    private bool _startApplied;
    private bool _sending;
    private Guid? _myUserId;

    public CommunityChatPage(ApiClient api, CommunityDto community, Guid? topicId = null)
    {
        InitializeComponent();
        // Фоновое фото — только в тёмной теме; в светлой остаётся цвет фона экрана.
        ChatBgImage.IsVisible = !Controls.UiTheme.P.IsLight;
        // Иконка ответа — акцентным цветом.
        MessagesView.DescendantAdded += (_, ev) =>
        {
            if (ev.Element is LineIcon icon && icon.IconName == "reply")
                icon.SetColor(Ui.AccentText);
        };
        _api = api;
        _community = community;
        _startTopicId = topicId;
        TitleLabel.Text = community.Title;
        SubLabel.Text = ChatSub(community);
        HeadIcons.Add(new IconButton("search", Ui.Soft, L.T("community.chat.search_btn"),
            () => { OnSearchToggleClicked(this, EventArgs.Empty); return Task.CompletedTask; }, 44, 24, LangBook.Ru.T("community.chat.search_btn")));
        HeadIcons.Add(new IconButton("more", Ui.Soft, L.T("community.chat.menu_btn"),
            () => { OnMenuClicked(this, EventArgs.Empty); return Task.CompletedTask; }, 44, 24, LangBook.Ru.T("community.chat.menu_btn")));
        _feed = new ChatFeed(MessagesView, Key(),
            OlderAsync,
            id => _api.MarkReadAsync(_community.Id, id));
        _feed.BottomChanged += UpdateDownButton;
        _feed.Refresh = RefreshAsync;
        SearchResultsView.ItemsSource = _searchResults;
        ListEmptyHint.Attach(MessagesView, EmptyLabel);
        ListEmptyHint.Attach(SearchResultsView, SearchEmptyLabel);
        DownButton.Content = new LineIcon("down", Ui.Soft, 22, 1.8);
        SemanticProperties.SetDescription(DownButton, L.T("chat.to_new"));
    }

    /// <summary>Раздел, с которого открываем: переданный при открытии, если он
    /// есть в списке, иначе первый из списка.</summary>
    private Guid? StartTopic(List<TopicDto> topics)
    {
        // The requested section is used only if it is present in the list; the flag stops it from
        // overriding the user's later choice on refresh.
        if (_startTopicId is { } wanted && topics.Any(x => x.Id == wanted))
        {
            _startApplied = true;
            return wanted;
        }
        // With an empty list the current topic is null.
        return topics.Count > 0 ? topics[0].Id : null;
    }

    /// <summary>Ключ кэша текущего раздела.</summary>
    private string Key() => ChatCache.CommunityKey(_community.Id, _currentTopicId);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _shown = true;
        CurrentCommunityId = _community.Id;
        _feed.StartWatch();
        SafetyWave.Active = !FallAlertSettings.DetectorEnabled;
        // The card request starts now and is awaited only after the feed load, so both run at the
        // same time.
        var card = RefreshCommunityCard();
        if (!_opened || _topicsFailed)
        {
            _opened = true;
            _topicsFailed = false;
            // Runs again after a failed topic fetch, since the flag was reset just above.
            await OpenAsync();
        }
        else
        {
            // Повторный заход: лента уже собрана — догоняем пропущенное HTTP-ом,
            // подгруженная история не стирается.
            await WaitJoinAsync(SetupRealtime());
            // Marks that the first server load has begun; RefreshAsync does nothing before this.
            _openLoadStarted = true;
            await LoadFromServerAsync(false);
        }
        await card;
        await RefreshFavoriteState();
    }

    private async Task OpenAsync()
    {
        _myUserId ??= ChatCache.Owner();
        // Кэш разделов читаем в фоне.
        var cachedTopics = await Task.Run(() => ChatCache.Load<TopicDto>(ChatCache.TopicsKey(_community.Id)));
        var topicKnown = cachedTopics is not null;
        if (cachedTopics is not null)
        {
            _topicsKnown = true;
            _topics = cachedTopics;
            BuildTopicsBar();
            _currentTopicId = StartTopic(_topics);
            HighlightActiveTopic();
            await ShowCachedFeed();
        }
        // The page may have been left while the cache was read; resetting _opened makes the next
        // OnAppearing run the full open again.
        if (!_shown)
        {
            _opened = false;
            return;
        }
        SetBusy(_feed.Items.Count == 0);
        var rt = SetupRealtime();

        // Свежий список разделов с сервера.
        var topics = await _api.GetTopicsAsync(_community.Id);
        // A failed fetch with a cached list falls through: the cached topics stay in use and the
        // realtime join and server load still run.
        if (topics is null && !topicKnown)
        {
            // Список не получен и кэша нет: общий чат не открываем,
            // следующий заход попробует снова.
            _topicsFailed = true;
            SetBusy(false);
            _feed.ShowWhatWeHave();
            await rt;
            await DisplayAlert(L.T("community.one"), L.T("community.chat.topics_failed"), L.T("common.ok"));
            return;
        }
        if (topics is not null)
        {
            _topicsKnown = true;
            ChatCache.SaveList(ChatCache.TopicsKey(_community.Id), topics);
            // The list and order of (Id, Title) pairs is compared, so a renamed or reordered topic
            // also rebuilds the bar; an empty cached list against a non-empty server list counts
            // as changed.
            var shapeChanged = !_topics.Select(t => (t.Id, t.Title))
                .SequenceEqual(topics.Select(t => (t.Id, t.Title)));
            _topics = topics;
            // Панель перестраиваем, только если состав разделов изменился.
            if (shapeChanged) BuildTopicsBar();
            // Переданный при открытии раздел выигрывает, пока не применён;
            // иначе остаёмся в текущем, если он ещё есть, или берём первый.
            var pick = !_startApplied && _startTopicId is { } want && _topics.Any(t => t.Id == want)
                ? StartTopic(_topics)
                : _currentTopicId is { } cur && _topics.Any(t => t.Id == cur)
                    ? cur
                    : StartTopic(_topics);
            // A pick that equals the current topic still reloads when the topic list came only
            // from the server on this open, because no cached feed was shown yet for any topic.
            if (pick != _currentTopicId || !topicKnown)
            {
                _currentTopicId = pick;
                _feed.Reset(Key(), reload: true);
                await ShowCachedFeed();
                SetBusy(_feed.Items.Count == 0);
            }
            HighlightActiveTopic();
        }
        await WaitJoinAsync(rt);
        _openLoadStarted = true;
        await LoadFromServerAsync(true);
    }

    /// <summary>
    /// Дать каналу войти в группу, но ждать не больше 3 с; дальше догоняем в фоне.
    /// </summary>
    private async Task WaitJoinAsync(Task rt)
    {
        // When the join finishes first its task is returned as done; otherwise waiting stops after
        // 3 s and the catch-up runs unawaited, so the page does not block on a slow join.
        if (await Task.WhenAny(rt, Task.Delay(3_000)) == rt) return;
        CatchUpAfterJoinAsync(rt);
    }

    /// <summary>
    /// Вход в группу затянулся: дождаться его и, если страница ещё открыта и
    /// группа есть, освежить ленту.
    /// </summary>
    private async Task CatchUpAfterJoinAsync(Task rt)
    {
        // Any join failure is swallowed here; _inGroup decides below whether a refresh is worth
        // doing.
        try { await rt; } catch { }
        if (!_shown || !_inGroup) return;
        AppLog.Info("CHAT", "сообщество: вход в чат дольше 3 с — освежаю ленту");
        await RefreshAsync();
    }

    /// <summary>
    /// Полное обновление ленты: переподключение сигнала и подгрузка с сервера.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!_openLoadStarted || !_shown) return;
        // A refresh asked for during another one is not dropped: the flag makes the running loop
        // go around once more instead of starting a second load.
        if (_refreshBusy) { _refreshAgain = true; return; }
        _refreshBusy = true;
        try
        {
            do
            {
                _refreshAgain = false;
                // Без группы сначала даём сигналу подключиться, не дольше 3 с.
                if (!_inGroup)
                    await Task.WhenAny(SetupRealtime(), Task.Delay(3_000));
                await LoadFromServerAsync(false);
            }
            while (_refreshAgain && _shown);
        }
        finally { _refreshBusy = false; }
    }

    /// <summary>
    /// Показать локальный кэш этого раздела.
    /// </summary>
    private async Task ShowCachedFeed()
    {
        // With no known owner the cache is not read and the feed stays as it is.
        if (_myUserId is null) return;
        // Reset changes the generation, so comparing it after the await tells whether the topic
        // switched while the cache was being read.
        var gen = _feed.Generation;
        var cached = await ChatFeed.ReadCacheAsync(Key(), _myUserId, community: true);
        // Смена раздела за это время — не затирать чужой лентой.
        if (gen == _feed.Generation) _feed.ShowCached(cached);
    }

    /// <summary>
    /// Подгрузка с сервера — по очереди, через <c>_loadGate</c>.
    /// </summary>
    private async Task LoadFromServerAsync(bool opening)
    {
        // Opening, topic switches and background refreshes all pass through this gate one at a
        // time, so two loads never write the feed together.
        await _loadGate.WaitAsync();
        // Until the feed is ready, even a background load is treated as an opening load.
        try { await LoadFromServerCoreAsync(opening || !_feed.Ready); }
        finally { _loadGate.Release(); }
    }

    private async Task<List<ChatMsg>?> OlderAsync(long beforeId)
    {
        // Asks for up to 41 messages older than beforeId in the current section.
        var dtos = await _api.GetMessagesAsync(_community.Id, _currentTopicId, beforeId, 41);
        // null means the request failed; it is passed on as null, not as an empty list.
        return dtos is null ? null : dtos.Select(m => ChatMsg.From(m, _myUserId)).ToList();
    }

    /// <summary>Кнопка ↓ и её бейдж — по состоянию ленты.</summary>
    private void UpdateDownButton()
    {
        var show = _feed.ShowDown;
        DownButton.IsVisible = show;
        var badge = _feed.Badge;
        DownBadgeText.Text = badge;
        // The badge shows only together with the button and only when there is text in it.
        DownBadge.IsVisible = show && badge.Length > 0;
    }

    private void OnDownTapped(object? sender, TappedEventArgs e) => _feed.ScrollToLast(animated: true);

    /// <summary>Свежая карточка сообщества — заголовок и подзаголовок.</summary>
    private async Task RefreshCommunityCard()
    {
        var fresh = await _api.GetCommunityAsync(_community.Id);
        // On failure the card passed in at construction stays on screen.
        if (fresh is null) return;
        _community = fresh;
        TitleLabel.Text = fresh.Title;
        SubLabel.Text = ChatSub(fresh);
    }

    private static string ChatSub(CommunityDto c) =>
        c.Scope switch
        {
            "wheel" => L.T("community.chat.sub_wheel"),
            "support" => L.T("community.chat.sub_support"),
            _ => L.T("community.chat.sub_common"),
        };

    /// <summary>Кнопки разделов — в верхней полоске, по одной на раздел.</summary>
    private void BuildTopicsBar()
    {
        TopicsBar.Children.Clear();
        _topicButtons.Clear();
        foreach (var t in _topics)
        {
            var b = new Button
            {
                Text = t.Title,
                FontSize = 13,
                Padding = new Thickness(14, 6),
                CornerRadius = 16,
                BackgroundColor = ColorRes("Surface"),
                TextColor = ColorRes("TextBody"),
            };
            var topicId = t.Id;
            // The id is copied into a local so each button switches to its own section.
            b.Clicked += async (_, _) => await SwitchTopic(topicId);
            _topicButtons[topicId] = b;
            TopicsBar.Children.Add(b);
        }
    }

    private async Task SwitchTopic(Guid? topicId)
    {
        // Tapping the already active section does nothing, so its feed is not reset.
        if (_currentTopicId == topicId) return;
        _currentTopicId = topicId;
        HighlightActiveTopic();
        // У каждого раздела своя лента: сначала кэш, затем сервер.
        ClearQuote();
        ClearEdit();
        _feed.Reset(Key(), reload: true);
        await ShowCachedFeed();
        SetBusy(_feed.Items.Count == 0);
        await LoadFromServerAsync(true);
    }

    /// <summary>Активный раздел — активная кнопка; остальные сереют.</summary>
    private void HighlightActiveTopic()
    {
        foreach (var (id, b) in _topicButtons)
        {
            var active = id == _currentTopicId;
            b.BackgroundColor = active ? ColorRes("Accent") : ColorRes("Surface");
            b.TextColor = active ? ColorRes("BgPrimary") : ColorRes("TextBody");
        }
    }

    /// <summary>Очистить ленту и перезагрузить с хвоста этого раздела.</summary>
    private async Task ReloadFeed()
    {
        _feed.Reset(Key(), reload: true);
        await ShowCachedFeed();
        SetBusy(_feed.Items.Count == 0);
        await LoadFromServerAsync(true);
    }

    /// <summary>Спиннер и пустая подпись — по загрузке.</summary>
    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
        EmptyLabel.Opacity = busy ? 0 : 1;
    }

    // ---------------------------------------------------------------- отправка

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        var text = MessageEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;
        if (_sending) return;               // защита от двойного клика
        _sending = true;
        // The edit target is captured before the await; the text goes back to the entry only if
        // the user has not started or dropped another edit meanwhile.
        var editId = _editingId;            // снимком: если сняли посреди — не правим
        MessageEntry.Text = string.Empty;
        bool done = false;
        (string title, string message)? fail = null;
        try
        {
            fail = await SendCoreAsync(text, editId);
            done = true;
        }
        finally
        {
            // An exception (done stays false) and a reported failure both restore the typed text.
            if (!done || fail is not null)      // упали посреди отправки — не теряем
            {
                if (_editingId == editId)
                    MessageEntry.Text = ChatFeedRules.EntryAfterFail(text, MessageEntry.Text);
            }
            _sending = false;
        }
        // The alert is shown after _sending is cleared, so the send button works again while the
        // dialog is open.
        if (fail is { } f) await DisplayAlert(f.title, f.message, L.T("common.ok"));
    }

    public static string NoTopicsText => L.T("community.chat.no_topics");

    /// <returns>Ошибка для показа — <c>null</c>, если всё ушло.</returns>
    private async Task<(string title, string message)?> SendCoreAsync(string text, long? editId)
    {
        if (editId is not null)                     // правка
        {
            var edited = await _api.EditMessageAsync(_community.Id, editId.Value, text);
            if (edited is null)
                return (L.T("chat.edit.title"), L.T("chat.edit.failed"));
            var old = _feed.Find(edited.Id);
            if (old is not null) _feed.Replace(old.With(isEdited: true, text: edited.Text));
            // Edit mode is cleared only if it still refers to the same message; a new edit started
            // during the request stays.
            if (_editingId == editId) ClearEdit();
            return null;
        }

        // Пока список разделов неизвестен, не отправляем — иначе сообщение
        // ушло бы не в тот раздел.
        if (!_topicsKnown)
            return (L.T("chat.send.title"), NoTopicsText);

        // The reply target is captured so that a quote chosen during the request is not cleared by
        // this send.
        var replyId = _replyToId;
        var dto = await _api.SendMessageAsync(_community.Id, text, _currentTopicId, replyId);
        if (dto is null)
            return (L.T("chat.send.title"), L.T("community.chat.send_failed"));
        _feed.Append(ChatMsg.From(dto, _myUserId));
        // Cleared only when the quote is still the one that was sent.
        if (_replyToId == replyId) ClearQuote();
        return null;
    }

    /// <summary>Сообщение, к которому относится элемент ленты: ищем вверх по
    /// родителям первый BindingContext-сообщение.</summary>
    private static ChatMsg? MsgOf(Element el)
    {
        for (var cur = el; cur is not null; cur = cur.Parent)
        {
            if (cur.BindingContext is ChatMsg m)
                return m;
        }
        return null;
    }

    /// <summary>Короткий однострочный текст сообщения для цитаты.</summary>
    private static string PreviewOf(ChatMsg m)
    {
        // Hidden messages are quoted by the shared placeholder, never by their text.
        if (m.IsHidden) return ChatView.HiddenText;
        var text = (m.Text ?? "").Replace('\n', ' ').Trim();
        // Text over 120 characters is cut to the first 120 plus an ellipsis, e.g. 200 characters
        // become 121.
        return text.Length > 120 ? text.Substring(0, 120) + "…" : text;
    }
}
