using EucAppProject.Shared;
using Microsoft.Maui.Networking;
using ChatMsg = EucAppProject.Mobile.Pages.ChatMsg;
using ChatCacheRow = EucAppProject.Mobile.Pages.ChatCacheRow;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Лента чата или беседы на экране: строки (ChatItems) в CollectionView, копия на диске
/// (ChatCache), подгрузка старых страниц, слияние с ответом сервера, «прочитано»,
/// кнопка ↓ с бейджем новых. Правила — ChatFeedRules.
/// </summary>
public sealed class ChatFeed
{
    private readonly CollectionView _view;
    private readonly Func<long, Task<List<ChatMsg>?>> _older;
    private readonly Func<long, Task<bool>> _markRead;
    private string _key;
    // Ids пришедшие вживую (хаб) после последнего ответа сервера.
    private readonly HashSet<long> _live = new();
    private bool _hasMore = true, _loadingOlder, _watching;
    private int _lastVisible = -1, _newWhileAway;
    private long _lastRead, _readSent, _readPending;
    private long? _unreadAnchor;

    public ChatFeed(CollectionView view, string key, Func<long, Task<List<ChatMsg>?>> older, Func<long, Task<bool>> markRead)
    {
        _view = view;
        _key = key;
        _older = older;
        _markRead = markRead;
        _view.ItemsSource = Items;
        _view.Scrolled += OnScrolled;
    }

    public ChatItems Items { get; } = new();

    /// <summary>Галки своих сообщений; null — галок нет (сообщество).</summary>
    public Func<ChatMsg, string>? TicksOf { get; init; }

    /// <summary>Чья лента: копия на диск пишется только под этим пользователем.</summary>
    public Guid? Owner { get; set; }

    /// <summary>Не писать копию на диск (беседа удалена).</summary>
    public bool NoSave { get; set; }

    /// <summary>Полное обновление страницы (зовётся, когда вернулась сеть).</summary>
    public Func<Task>? Refresh { get; set; }

    /// <summary>Растёт при каждом Reset: ответ, начатый до сброса, не применяется.</summary>
    public int Generation { get; private set; }

    /// <summary>Растёт, когда живые строки перестают быть надёжными (уход со страницы, обрыв хаба).</summary>
    public int StaleGen { get; private set; }

    /// <summary>Сервер хоть раз ответил для этой ленты.</summary>
    public bool Ready { get; private set; }

    public event Action? BottomChanged;

    public bool AtBottom => ChatFeedRules.AtBottom(_lastVisible, Items.Count);
    public bool ShowDown => !AtBottom;
    public string Badge => ChatFeedRules.NewBadge(_newWhileAway);
    public long LastId => Items.Count > 0 ? Items[^1].Id : 0;

    public ChatMsg? Find(long id) => Items.FirstOrDefault(m => m.Id == id);

    /// <summary>Копия ленты с диска (в фоне); null — копии нет.</summary>
    public static Task<List<ChatMsg>?> ReadCacheAsync(string key, Guid? me, bool community) =>
        Task.Run(() => ChatCache.Load<ChatCacheRow>(key)?.Select(r => ChatMsg.FromCache(r, me, community)).ToList());

    /// <summary>Новая лента (другой раздел, другой пользователь, беседа стёрта).</summary>
    public void Reset(string key, bool stale = true, bool reload = false, bool clearFile = false)
    {
        if (clearFile) ChatCache.Delete(_key);
        _key = key;
        Generation++;
        if (stale) StaleGen++;
        if (reload) Ready = false;
        Items.Clear();
        _live.Clear();
        _hasMore = true;
        _newWhileAway = 0;
        _lastRead = _readSent = _readPending = 0;
        _unreadAnchor = null;
        _lastVisible = -1;
        BottomChanged?.Invoke();
    }

    public void MarkStale() => StaleGen++;

    /// <summary>Показать копию с диска, пока сервер не ответил.</summary>
    public void ShowCached(List<ChatMsg>? rows)
    {
        if (rows is null || rows.Count == 0 || Ready) return;
        Sync(ChatFeedRules.Tail(rows, m => m.Id));
        ScrollToLast(false);
    }

    /// <summary>Сервер не ответил: остаётся то, что уже на экране (или копия).</summary>
    public void ShowWhatWeHave()
    {
        Relayout();
        BottomChanged?.Invoke();
    }

    /// <summary>
    /// Ответ сервера: слить с тем, что на экране; readWatermark — докуда прочитано (при открытии),
    /// force — прокрутить к первому непрочитанному или вниз; appliedGen — живые строки новее
    /// ответа остаются, если с начала загрузки лента не устаревала.
    /// </summary>
    public Task ApplyServerAsync(List<ChatMsg> server, long? readWatermark, bool force, int? appliedGen)
    {
        var merged = ChatFeedRules.Merge(Items.ToList(), server, m => m.Id, ChatFeedRules.FetchSize);
        if (appliedGen is { } g && g == StaleGen)
            ChatFeedRules.KeepLive(merged, Items.ToList(), server.Count > 0 ? server.Max(m => m.Id) : 0, _live, m => m.Id);
        _live.Clear();
        if (!Ready) _hasMore = ChatFeedRules.HasMoreAfter(server.Count);
        Ready = true;
        if (readWatermark is { } w)
        {
            _lastRead = _readSent = Math.Max(_lastRead, w);
            _unreadAnchor = ChatFeedRules.FirstUnread(merged.Select(m => m.Key).ToList(), w);
        }
        bool wasBottom = AtBottom;
        Sync(merged);
        if (force)
        {
            if (_unreadAnchor is { } u && Find(u) is { } first) _view.ScrollTo(first, position: ScrollToPosition.Start, animate: false);
            else ScrollToLast(false);
        }
        else if (wasBottom) ScrollToLast(false);
        SaveCache();
        if (AtBottom) ReadUpTo(LastId);
        BottomChanged?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Новая строка (своя отправленная или пришедшая вживую).</summary>
    public void Append(ChatMsg m)
    {
        if (Find(m.Id) is not null) return;
        bool wasBottom = AtBottom;
        Items.Insert(ChatFeedRules.InsertIndex(Items, m.Id, x => x.Id), m);
        _live.Add(m.Id);
        Relayout();
        if (wasBottom || m.IsMine) { ScrollToLast(true); ReadUpTo(m.Id); }
        else { _newWhileAway++; BottomChanged?.Invoke(); }
        SaveCache();
    }

    public void Replace(ChatMsg m)
    {
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Id == m.Id) { Items[i] = m; break; }
        Relayout();
        SaveCache();
    }

    public void Remove(long id)
    {
        if (Find(id) is not { } m) return;
        Items.Remove(m);
        Relayout();
        SaveCache();
    }

    /// <summary>Убрать строки не новее upto (очистка переписки); сколько убрано.</summary>
    public int DropUpTo(long upto)
    {
        var gone = Items.Where(m => m.Id <= upto).ToList();
        foreach (var m in gone) Items.Remove(m);
        if (!NoSave) ChatCache.TrimUpTo<ChatCacheRow>(_key, upto, r => r.Id);
        Relayout();
        BottomChanged?.Invoke();
        return gone.Count;
    }

    public void RefreshTicks()
    {
        foreach (var m in Items) m.Ticks = TicksOf?.Invoke(m) ?? "";
    }

    public void ScrollToLast(bool animated)
    {
        _newWhileAway = 0;
        if (Items.Count > 0)
        {
            _lastVisible = Items.Count - 1;
            try { _view.ScrollTo(Items[^1], position: ScrollToPosition.End, animate: animated); } catch { }
        }
        BottomChanged?.Invoke();
    }

    /// <summary>Прокрутить к сообщению, подгрузив старые страницы (не больше JumpMaxPages);
    /// false — не нашлось.</summary>
    public async Task<bool> JumpToAsync(long id)
    {
        int gen = Generation;
        for (int page = 0; Find(id) is null && page < ChatFeedRules.JumpMaxPages && _hasMore; page++)
        {
            if (!await LoadOlderAsync() || gen != Generation) return false;
        }
        if (Find(id) is not { } m) return false;
        try { _view.ScrollTo(m, position: ScrollToPosition.Center, animate: true); } catch { }
        m.Highlight = true;
        _ = Unhighlight(m);
        return true;
    }

    // Подсветка найденного гаснет сама (на том же потоке UI).
    private static async Task Unhighlight(ChatMsg m)
    {
        await Task.Delay(TimeSpan.FromSeconds(ChatFeedRules.HighlightSec));
        m.Highlight = false;
    }

    /// <summary>Следить за сетью: вернулась — полное обновление.</summary>
    public void StartWatch()
    {
        if (_watching) return;
        try { Connectivity.Current.ConnectivityChanged += OnConnectivity; _watching = true; } catch { }
    }

    public void StopWatch()
    {
        if (!_watching) return;
        try { Connectivity.Current.ConnectivityChanged -= OnConnectivity; } catch { }
        _watching = false;
    }

    /// <summary>Отправить отложенное «прочитано» сейчас.</summary>
    public void FlushRead()
    {
        if (_readPending > _readSent) SendRead(_readPending);
    }

    public void SaveCacheNow()
    {
        if (NoSave || Owner is null) return;
        ChatCache.Save(_key, Items.Select(m => m.ToCache()).ToList(), r => r.Id, ChatCache.Epoch, Owner);
    }

    private void SaveCache()
    {
        if (NoSave || Owner is null) return;
        ChatCache.SaveInBackground(_key, Items.Select(m => m.ToCache()).ToList(), r => r.Id, Owner);
    }

    private void OnConnectivity(object? sender, ConnectivityChangedEventArgs e)
    {
        if (e.NetworkAccess == NetworkAccess.Internet && Refresh is { } r)
            MainThread.BeginInvokeOnMainThread(async () => { try { await r(); } catch { } });
    }

    private async void OnScrolled(object? sender, ItemsViewScrolledEventArgs e)
    {
        bool was = AtBottom;
        _lastVisible = e.LastVisibleItemIndex;
        if (AtBottom)
        {
            _newWhileAway = 0;
            ReadUpTo(LastId);
        }
        if (was != AtBottom || AtBottom) BottomChanged?.Invoke();
        if (ChatFeedRules.NearTop(e.FirstVisibleItemIndex, _loadingOlder, _hasMore && Ready))
        {
            try { await LoadOlderAsync(); } catch { }
        }
    }

    /// <summary>Страница старше первой строки; false — не пришла или больше нет.</summary>
    private async Task<bool> LoadOlderAsync()
    {
        if (_loadingOlder || !_hasMore || Items.Count == 0) return false;
        _loadingOlder = true;
        int gen = Generation;
        try
        {
            var page = await _older(Items[0].Id);
            if (page is null || gen != Generation) return false;
            _hasMore = ChatFeedRules.HasMoreAfter(page.Count);
            long first = Items[0].Id;
            var add = page.Where(m => m.Id < first && Find(m.Id) is null).OrderBy(m => m.Id).ToList();
            Items.InsertRange(0, add);
            Relayout();
            return add.Count > 0;
        }
        finally { _loadingOlder = false; }
    }

    private void ReadUpTo(long id)
    {
        if (id <= _lastRead) return;
        _lastRead = id;
        _readPending = id;
        SendRead(id);
    }

    private async void SendRead(long id)
    {
        try
        {
            if (await _markRead(id)) _readSent = Math.Max(_readSent, id);
        }
        catch { }
    }

    /// <summary>Привести строки к target (оба по id) одним проходом.</summary>
    private void Sync(IReadOnlyList<ChatMsg> target)
    {
        ChatFeedRules.SyncSorted(Items, target, m => m.Id, ChatMsg.SameContent,
            (i, m) => Items.Insert(i, m), i => Items.RemoveAt(i), (i, m) => Items[i] = m);
        Relayout();
    }

    /// <summary>Дни, группы, метка «непрочитанные», галки.</summary>
    private void Relayout()
    {
        var layout = ChatFeedRules.Layout(Items.Select(m => m.Key).ToList(), _unreadAnchor, tx: L.Book);
        for (int i = 0; i < Items.Count; i++)
        {
            var m = Items[i];
            var l = layout[i];
            m.DayHeader = l.DayHeader;
            m.UnreadHeader = l.UnreadHeader;
            m.FirstInGroup = l.FirstInGroup;
            m.LastInGroup = l.LastInGroup;
            m.Ticks = TicksOf?.Invoke(m) ?? "";
        }
    }
}
