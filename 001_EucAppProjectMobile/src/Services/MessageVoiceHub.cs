/*
 * Turns accepted chat notifications into spoken phrases, one at a time. OnAccepted filters each
 * notification down to new messages from other people and queues them. Tick runs the dispatcher: a
 * watchdog, headset presses, the reaction window, the reply flow, and then starting the queue head
 * when nothing holds the voice. _playing, guarded by _gate, marks the single phrase the hub owns.
 * The voice callbacks OnDone, OnInterrupted and OnFailed clear it and settle the queue, the feed
 * and the shade entry. Repeats and test phrases use the fixed ids "repeat" and "test" instead of a
 * node id, so the queue is not touched for them.
 */
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Держит очередь озвучки сообщений в чатах в рабочем состоянии.
/// <see cref="Detach"/> снимает единственную подписку.
/// </summary>
public sealed class MessageVoiceHub
{
    private readonly NotifyWatchStore _store;
    private readonly IMessageVoice _voice;
    private readonly Func<SpeakState> _state;
    private readonly object _gate = new();
    /// <summary>
    /// Id of the phrase the hub is playing: a node id, "repeat" or "test". Null means the hub may
    /// start the next queued phrase.
    /// </summary>
    private string? _playing;
    private readonly INotifyActions _actions;

    /// <summary>Снимок фразы, которую сейчас читают.</summary>
    public string? PlayingId { get { lock (_gate) return _playing; } }

    /// <summary>Лента прочитанного — и дочитанное, и оборванное.</summary>
    public ReadFeed Feed { get; }

    /// <summary>
    /// Set when a dismiss press stops this node's phrase, so OnInterrupted dismisses it instead of
    /// keeping it for a later retry.
    /// </summary>
    private string? _dismissing;
    /// <summary>
    /// Last window state reported, so WindowChanged fires only when the state changes.
    /// </summary>
    private bool _windowWas;
    private readonly Dictionary<string, string> _lastBodyByKey = new();

    /// <summary>Окно реакции открылось или закрылось.</summary>
    public event Action<bool>? WindowChanged;

    /// <summary>Пользователь попросил ответить на узел.</summary>
    public Action<string>? ReplyRequested;

    public MessageVoiceHub(NotifyWatchStore store, IMessageVoice voice, Func<SpeakState> state,
        INotifyActions? actions = null)
    {
        _store = store;
        _voice = voice;
        _state = state;
        _actions = actions ?? new NotifyActionsNoop();
        Feed = new ReadFeed(store.Dir, DateTime.Now);
        // The store holds this handler until Detach runs, so the hub stays reachable through the
        // store until then.
        _store.Accepted += OnAccepted;
    }

    /// <summary>Снять подписку.</summary>
    public void Detach() => _store.Accepted -= OnAccepted;

    /// <summary>Очередь фраз на озвучку.</summary>
    public MessageSpeaker Queue { get; } = new();

    /// <summary>Окно реакции после прочтения или сообщения.</summary>
    public ReactionWindow Window { get; } = new();

    /// <summary>Сосчитанные нажатия гарнитуры.</summary>
    public PressCounter Presses { get; } = new();

    /// <summary>
    /// Post key per node id, locked on the dictionary itself. OnAccepted writes it before queueing,
    /// so TickCore can find it when it builds the ReadItem.
    /// </summary>
    private readonly Dictionary<string, string?> _keyByNode = new();
    /// <summary>
    /// Phrases started and not yet settled. Whichever callback removes an entry first is the one
    /// that updates the window, the feed and the shade.
    /// </summary>
    private readonly Dictionary<string, ReadItem> _pendingRead = new();
    private readonly object _tickGate = new();

    public string? KeyFor(string nodeId)
    {
        lock (_keyByNode) return _keyByNode.TryGetValue(nodeId, out var k) ? k : null;
    }

    /// <summary>
    /// Hold notes are written when the hold kind changes, or at most once a minute while it stays
    /// the same.
    /// </summary>
    private DateTime _lastHoldNote = DateTime.MinValue;
    private SpeakHold _lastHold = SpeakHold.Nothing;

    public ReplyFlow? Reply { get; set; }

    /// <summary>
    /// A refusal to reply that was asked for during a reading. It is spoken once the voice is free,
    /// or given up after RefuseAfterReadMaxSec.
    /// </summary>
    private bool _refuseAfterRead;
    private DateTime _refuseAfterReadUtc;
    public const int RefuseAfterReadMaxSec = 60;
    /// <summary>
    /// The watchdog frees a phrase after 90 s if the voice reports it is not playing, or after 600
    /// s in any case.
    /// </summary>
    public const int StallSec = 90;
    public const int MaxPhraseSec = 600;
    private DateTime _playingSince;
    private string? _playingSinceId;
    /// <summary>
    /// When the voice started playing something that is neither a hub phrase nor a reply. It is
    /// reset to default when that stops.
    /// </summary>
    private DateTime _voiceBusySince;

    public bool Busy(DateTime now)
    {
        bool voiceBusy; lock (_gate) voiceBusy = _playing != null;
        return voiceBusy || Queue.Count > 0 || Window.IsOpen(now) || Presses.Pending
            || _refuseAfterRead || (Reply?.Active ?? false);
    }

    private void OnAccepted(NotifyItem n, NotifyResult r)
    {
        // Only notifications judged speakable, with both a node and a source, go any further.
        if (r.Fate != NotifyFate.WouldSpeak || r.Node == null || r.Source == null) return;
        if (!_store.VoiceEnabled) return;
        var fresh = FreshFor(n, r, _lastBodyByKey);
        if (fresh.Count == 0) return; // всё прочитано или отсеяно
        DateTime at = n.At;
        if (!string.IsNullOrEmpty(n.PostKey)) lock (_keyByNode) _keyByNode[r.Node.Id] = n.PostKey;
        // The node id is logged only as its hash.
        AppLog.Info("NOTIFY", "принято новое", "{\"pkg\":" + JsonSerializer.Serialize(n.Package) + ",\"node\":\"" + Hash(r.Node.Id) + "\",\"new\":" + r.NewMessages + "}");
        bool groupChat = r.Node.IsGroup;
        // Group chats are named by the conversation title, others by the notification title.
        // Either falls back to the node name.
        string fromTitle = groupChat ? (n.ConversationTitle ?? r.Node.Name) : (n.Title ?? r.Node.Name);
        if (!Queue.Enqueue(r.Node.Id, n.Package, r.Source.Label, r.Source.Kind, fromTitle, groupChat, fresh, at))
            _store.NoteVoice(at, n.Package, r.Node.Id, "очередь полна — пропущено");
        else
            _store.NoteVoice(at, n.Package, r.Node.Id, $"в очереди: новых {fresh.Count}");
        // Ticking at once lets an idle voice start without waiting for the next timer step.
        Tick(at);
    }

    /// <summary>
    /// Новые чужие сообщения узла после прошлой отметки. Без списка сообщений — текст
    /// уведомления, если он не повторяет прошлый текст с тем же ключом.
    /// </summary>
    public static List<NotifyMsg> FreshFor(NotifyItem n, NotifyResult r, Dictionary<string, string>? lastBodyByKey)
    {
        var msgs = n.Messages;
        if (msgs != null && msgs.Count > 0)
            return msgs.Where(m => m.Own == NotifyOwn.Other && m.TimeMs > r.PrevMark).OrderBy(m => m.TimeMs).ToList();
        string body = n.BodyText ?? "";
        if (string.IsNullOrWhiteSpace(body) && string.IsNullOrWhiteSpace(n.Title)) return new List<NotifyMsg>();
        // Without a post key, one package and title pair shares a single remembered body.
        string key = n.PostKey ?? n.Package + "|" + n.Title;
        if (lastBodyByKey != null)
        {
            lock (lastBodyByKey)
            {
                // The same body as last time for this key counts as already spoken.
                if (lastBodyByKey.TryGetValue(key, out var last) && last == body) return new List<NotifyMsg>();
                lastBodyByKey[key] = body;
                // Past 500 keys the whole map is cleared, so a repeated body seen just after a
                // clear is spoken again.
                if (lastBodyByKey.Count > 500) lastBodyByKey.Clear();
            }
        }
        // n.At is converted by its DateTime kind into Unix milliseconds.
        return new List<NotifyMsg> { new NotifyMsg(new DateTimeOffset(n.At).ToUnixTimeMilliseconds(), n.Title, body, NotifyOwn.Other) };
    }

    private SpeakState SafeState()
    { try { return _state(); } catch { return new SpeakState(false, false); } }

    /// <summary>Бинд заговорит сам — замолчать, иначе две фразы вперемешку.</summary>
    public void AppVoiceStarting()
    {
        if (PlayingId != null) { try { _voice.Stop(); } catch { } }
    }

    /// <summary>Один шаг диспетчера; повторный вход во время шага пропускается.</summary>
    public void Tick(DateTime now)
    {
        // A call while a step is running on another thread returns at once instead of waiting.
        if (!Monitor.TryEnter(_tickGate)) return;
        try { TickCore(now); }
        finally { Monitor.Exit(_tickGate); }
    }

    private void TickCore(DateTime now)
    {
        string? pid = PlayingId;
        bool played = false; try { played = _voice.IsPlaying; } catch { }
        // The watchdog timer restarts whenever the playing id changes.
        if (pid == null) { _playingSince = default; _playingSinceId = null; }
        else if (_playingSince == default || _playingSinceId != pid) { _playingSince = now; _playingSinceId = pid; }
        else
        {
            double dt = (now - _playingSince).TotalSeconds;
            // Example: the same pid for 95 s while IsPlaying is false gives 95 > 90, so Unstick
            // runs.
            if ((!played && dt > StallSec) || dt > MaxPhraseSec) Unstick(pid, now, "сторож");
        }
        // The voice is playing audio the hub did not start, and it is not a reply.
        bool voiceBusy = pid == null && played && !(Reply?.Active ?? false);
        if (!voiceBusy) _voiceBusySince = default;
        else if (_voiceBusySince == default) _voiceBusySince = now;
        else if ((now - _voiceBusySince).TotalSeconds > MaxPhraseSec)
        { AppLog.Anomaly("VOICE", "busy", $"голос занят чужой фразой дольше {MaxPhraseSec} с — обрываю"); try { _voice.Stop(); } catch { } _voiceBusySince = default; }
        // Presses are resolved before the window state is read, so a close they cause is reported
        // in this same step.
        ResolvePresses(now);

        bool isOpen = Window.IsOpen(now);
        if (isOpen != _windowWas) { _windowWas = isOpen; try { WindowChanged?.Invoke(isOpen); } catch { } }
        // Expire hands back the entries it removed, and each one is recorded as not spoken.
        foreach (var expired in Queue.Expire(now))
            _store.NoteVoice(now, expired.Package, expired.Id, "устарело (ждало дольше 15 мин) — не озвучено");


        try { Reply?.Tick(now); } catch { }
        // While a reply is active, nothing below runs: no deferred refusal and no queue start.
        if (Reply?.Active == true) return; // своя фраза занимает голос целиком
        if (_refuseAfterRead)
        {
            if ((now - _refuseAfterReadUtc).TotalSeconds > RefuseAfterReadMaxSec)
            { _refuseAfterRead = false; _store.NoteVoice(now, "", null, "ответ: «ответить нельзя» не сказан голосом — ждал дольше минуты"); }
            else
            {
                bool busy; lock (_gate) busy = _playing != null;
                bool speaking = false; try { speaking = _voice.IsPlaying; } catch { }
                // The refusal waits for a silent voice and no hold, then takes this step instead
                // of the queue head.
                if (!busy && !speaking && MessageSpeaker.HoldFor(SafeState()) == SpeakHold.None)
                {
                    _refuseAfterRead = false;
                    try { Reply?.SayRefusal(); } catch { }
                    return;
                }
            }
        }
        // Neither a hub phrase nor foreign audio may be overlapped.
        lock (_gate) { if (_playing != null) return; }
        try { if (_voice.IsPlaying) return; } catch { }
        var head = Queue.Peek();
        if (head == null) return;

        var hold = MessageSpeaker.HoldFor(SafeState());
        if (hold != SpeakHold.None)
        {
            if (hold != _lastHold || (now - _lastHoldNote).TotalMinutes >= 1)
            {
                _store.NoteVoice(now, head.Package, head.Id, "ждёт: " + HoldText(hold));
                _lastHold = hold; _lastHoldNote = now;
            }
            // The head blocks the queue, so later chats never jump ahead of a held one.
            return; // голова не двигается, остальные ждут за ней
        }
        _lastHold = SpeakHold.None;
        var text = NotifySpeechText.Phrase(head.Kind, head.Package, head.AppLabel, head.ChatName, head.IsGroup, head.Messages);
        // A head with no phrase text is dropped without being spoken.
        if (text == null) { Queue.Done(head.Id); return; }

        // Checked again under the lock, because a callback or Test may have claimed the voice
        // since the first check.
        lock (_gate) { if (_playing != null) return; _playing = head.Id; }
        _playingSince = now; _playingSinceId = head.Id;
        string? key; lock (_keyByNode) _keyByNode.TryGetValue(head.Id, out key);
        var item = new ReadItem(head.Id, head.Package, key, text, head.AppLabel, head.ChatName, now);
        lock (_pendingRead) _pendingRead[head.Id] = item;
        Window.StartReading(item);
        _store.NoteVoice(now, head.Package, head.Id, head.Interrupted > 0 ? $"читаю снова (перебили {head.Interrupted} раз)" : "читаю", text);
        // A synchronous throw from Play goes through the same path as a reported failure.
        try { _voice.Play(head.Id, text, OnDone, OnInterrupted, OnFailed); }
        catch (Exception ex) { OnFailed(head.Id, ex.Message); }
    }

    private void OnDone(string id)
    {
        // The package is known only when the finished id is still the queue head. Otherwise the
        // note carries an empty package.
        var head = Queue.Peek();
        string pkg = head?.Id == id ? head.Package : "";
        Queue.Done(id);
        lock (_gate) if (_playing == id) _playing = null;
        _store.NoteVoice(DateTime.UtcNow, pkg, id, "прозвучало");
        ReadItem? item; lock (_pendingRead) _pendingRead.Remove(id, out item);
        // No pending entry means Unstick or another callback already settled this id, so the
        // window and the feed stay as they are.
        if (item == null) return;
        Window.DoneReading(DateTime.UtcNow);
        Feed.Add(DateTime.Now, item.Phrase);
        if (_store.DismissRead) DismissItem(item, "прочитано");
    }

    /// <summary>Убрать уведомление из шторки по его ключу.</summary>
    private void DismissItem(ReadItem item, string why)
    {
        if (string.IsNullOrEmpty(item.PostKey))
        { _store.NoteVoice(DateTime.UtcNow, item.Package, item.NodeId, "убрать из шторки нечего (нет ключа)"); return; }
        // An exception from Dismiss counts as a failed dismissal.
        bool ok = false; try { ok = _actions.Dismiss(item.PostKey); } catch { }
        _store.NoteVoice(DateTime.UtcNow, item.Package, item.NodeId, ok ? "убрано из шторки (" + why + ")" : "убрать из шторки не вышло (" + why + ")");
    }

    /// <summary>Фразу оборвали. Если из-за ответа — ждать ответа; в остальное время — озвучить дальше.</summary>
    private string? _replying;
    /// <summary>
    /// There are three cases. A stop made for a reply, and one made by a dismiss press, both finish
    /// the phrase. Any other interruption keeps the phrase queued for another reading.
    /// </summary>
    private void OnInterrupted(string id)
    {
        ReadItem? cut; lock (_pendingRead) _pendingRead.Remove(id, out cut);
        // For a reply the shade entry is removed only when DismissRead is on.
        if (_replying == id) { _replying = null; Queue.Done(id); lock (_gate) if (_playing == id) _playing = null; if (cut != null) { Feed.Add(DateTime.Now, cut.Phrase, "ответ"); if (_store.DismissRead) DismissItem(cut, "ответ"); } _store.NoteVoice(DateTime.UtcNow, cut?.Package ?? "", id, "оборвано ради ответа"); return; }
        // A dismiss press removes the shade entry whatever DismissRead says.
        if (_dismissing == id) { _dismissing = null; Queue.Done(id); lock (_gate) if (_playing == id) _playing = null; Window.Close(); if (cut != null) { Feed.Add(DateTime.Now, cut.Phrase, "сброшено"); DismissItem(cut, "сброшено кнопкой"); } _store.NoteVoice(DateTime.UtcNow, cut?.Package ?? "", id, "сброшено кнопкой"); return; }
        // The phrase stays queued, and TickCore later reports how many times it was interrupted.
        Queue.Interrupted(id);
        lock (_gate) if (_playing == id) _playing = null;
        Window.Close();
        _store.NoteVoice(DateTime.UtcNow, "", id, "перебито — дочитаю потом");
    }

    /// <summary>
    /// 32-bit FNV-1a with its standard offset basis and prime; unchecked lets the multiply wrap.
    /// The result is 8 lowercase hex digits.
    /// </summary>
    internal static string Hash(string s)
    { uint h = 2166136261; foreach (char c in s) { unchecked { h ^= c; h *= 16777619; } } return h.ToString("x8"); }

    // ---- Кнопка на гарнитуре ----

    public void HeadsetPress(DateTime now)
    {
        // Пока идёт ход ответа, нажатие принадлежит ему.
        if (Reply is { Active: true } r) { r.Press(now); return; }
        // Presses with no open window are ignored.
        if (!Window.IsOpen(now)) return;
        Presses.Press(now);
    }

    /// <summary>Повторить последнюю фразу окна реакции.</summary>
    public void RepeatLast()
    {
        var item = Window.Current;
        if (item == null || PlayingId != null) return;
        // The "repeat" id keeps TickCore from starting the queue during the repeat, and the queue
        // callbacks are not used.
        lock (_gate) _playing = "repeat";
        Window.StartReading(item);
        try { _voice.Play("repeat", item.Phrase, _ => { lock (_gate) _playing = null; Window.DoneReading(DateTime.UtcNow); },
            _ => { lock (_gate) _playing = null; Window.Close(); }, (_, _) => { lock (_gate) _playing = null; Window.Close(); }); }
        catch { lock (_gate) _playing = null; }
    }

    /// <summary>Сбросить узел, если окно реакции держит его фразу.</summary>
    public void DismissNode(string nodeId)
    {
        // Dismisses only when the window's current phrase belongs to nodeId, and leaves the queue
        // alone.
        var item = Window.Current;
        if (item != null && item.NodeId == nodeId)
        {
            Window.Close();
            DismissItem(item, "сброшено голосом");
        }
    }

    private void ResolvePresses(DateTime now)
    {
        // Zero means there is no finished press series to act on yet.
        int n = Presses.Resolve(now);
        if (n == 0) return;
        var a = PressCounter.ActionFor(n);
        var item = Window.Current;
        // A resolved series with no current window item is dropped without being logged.
        if (item == null) return;
        _store.NoteVoice(now, item.Package, item.NodeId, $"кнопка: {n} нажат. — " +
            (a == HeadsetAction.Reply ? "ответить" : a == HeadsetAction.Repeat ? "повторить" : a == HeadsetAction.Dismiss ? "сбросить" : "?"));
        switch (a)
        {
            case HeadsetAction.Repeat:
                if (PlayingId != null) break;
                lock (_gate) _playing = "repeat";
                Window.StartReading(item);
                try { _voice.Play("repeat", item.Phrase, _ => { lock (_gate) _playing = null; Window.DoneReading(DateTime.UtcNow); },
                    _ => { lock (_gate) _playing = null; Window.Close(); }, (_, _) => { lock (_gate) _playing = null; Window.Close(); }); }
                catch { lock (_gate) _playing = null; }
                break;
            case HeadsetAction.Dismiss:
                // When this node's own phrase is playing, the dismissal is left to OnInterrupted
                // after the stop.
                if (PlayingId == item.NodeId) { _dismissing = item.NodeId; try { _voice.Stop(); } catch { } }
                else
                {
                    if (PlayingId == "repeat") { try { _voice.Stop(); } catch { } }
                    Window.Close();
                    // With DismissRead on, the entry was already removed when OnDone handled the
                    // finished reading.
                    if (!_store.DismissRead) DismissItem(item, "сброшено кнопкой");
                }
                break;
            case HeadsetAction.Reply:
                // While anything is playing, the refusal is deferred to TickCore; otherwise it is
                // spoken now.
                if (Reply is var flow && flow != null && !flow.CanReplyTo(item.NodeId))
                { if (PlayingId != null) { flow.RefuseNote(); _refuseAfterRead = true; _refuseAfterReadUtc = now; } else { _refuseAfterRead = false; flow.Refuse(item.NodeId); } break; }
                try { ReplyRequested?.Invoke(item.NodeId); } catch { }
                // _replying makes OnInterrupted finish the phrase as replied instead of requeueing
                // it.
                if (PlayingId == item.NodeId) { _replying = item.NodeId; try { _voice.Stop(); } catch { } }
                else if (PlayingId == "repeat") { try { _voice.Stop(); } catch { } }
                // The chat name is passed as an empty string when it is missing.
                if (Reply is var rf && rf != null) rf.Start(item.NodeId, item.Chat ?? "");
                break;
        }
    }

    /// <summary>
    /// Stops the voice and frees pid only if it still holds the voice. If a callback already
    /// cleared it, only the timer is reset.
    /// </summary>
    private void Unstick(string pid, DateTime now, string who)
    {
        string nodeJson = "{\"node\":\"" + Hash(pid) + "\"}";
        bool byWatchdog = who == "сторож";
        // The watchdog logs a stall every time; other callers log only when the phrase really was
        // stuck.
        if (byWatchdog) AppLog.Anomaly("VOICE", "stall", "фраза не закончилась (исхода нет или дольше предела) — освобождаю очередь", nodeJson);
        try { _voice.Stop(); } catch { }
        bool stuck; lock (_gate) { stuck = _playing == pid; if (stuck) _playing = null; }
        _playingSince = default; _playingSinceId = null;
        if (!stuck) return;
        if (!byWatchdog) AppLog.Anomaly("VOICE", "lost", who + ": исход прежней фразы потерян — очередь освобождена", nodeJson);
        lock (_pendingRead) _pendingRead.Remove(pid);
        if (_replying == pid) _replying = null;
        if (_dismissing == pid) _dismissing = null;
        Window.Close();
        // Queue.Failed returns true when the conversation was dropped instead of kept for a retry.
        bool dropped = Queue.Failed(pid);
        _store.NoteVoice(now, "", pid, who + ": исход фразы потерян — очередь освобождена" + (dropped ? ", беседа выброшена" : ""));
    }
    private void OnFailed(string id, string why)
    {
        lock (_pendingRead) _pendingRead.Remove(id);
        Window.Close();
        // Whether to retry or drop is left to the queue, as it is in Unstick.
        bool dropped = Queue.Failed(id);
        lock (_gate) if (_playing == id) _playing = null;
        _store.NoteVoice(DateTime.UtcNow, "", id, "сбой голоса: " + why + (dropped ? " — выброшено" : " — попробую ещё"));
    }

    public static string TestPhrase => L.T("voice.notify.test");

    /// <summary>Пробная фраза: обрывает текущую и проговаривает проверочный текст.</summary>
    public void Test(DateTime now)
    {
        string? pid = PlayingId;
        // A test first frees whatever phrase holds the voice, including a queued chat.
        if (pid != null) Unstick(pid, now, "пробная фраза");
        // If the voice was claimed again after Unstick, the test is skipped.
        lock (_gate) { if (_playing != null) return; _playing = "test"; }
        _playingSince = now; _playingSinceId = "test";
        _store.NoteVoice(now, "", "test", "пробная фраза", TestPhrase);
        try
        {
            _voice.Play("test", TestPhrase,
                id => { lock (_gate) _playing = null; _store.NoteVoice(DateTime.UtcNow, "", id, "пробная — прозвучала"); },
                id => { lock (_gate) _playing = null; _store.NoteVoice(DateTime.UtcNow, "", id, "пробная — перебита"); },
                (id, why) => { lock (_gate) _playing = null; _store.NoteVoice(DateTime.UtcNow, "", id, "пробная — сбой: " + why); });
        }
        catch (Exception ex)
        {
            lock (_gate) _playing = null;
            _store.NoteVoice(now, "", "test", "пробная — сбой: " + ex.Message);
        }
    }

    /// <summary>
    /// Holds without a text here map to an empty string.
    /// </summary>
    public static string HoldText(SpeakHold h) => h switch
    {
        SpeakHold.InCall => "идёт звонок",
        SpeakHold.AppVoice => "говорит приложение",
        _ => "",
    };
}
