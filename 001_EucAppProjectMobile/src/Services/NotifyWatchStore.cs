/*
 * Keeps the messenger-notification watch state for one folder: five flags and a source →
 * conversation tree, saved as JSON, plus an in-memory voice journal and a size-capped diagnostic
 * text file. Open hands out one store per folder path. That store's NotifyTree shares its lock and
 * change callback, so tree edits from the screen and Accept calls from the listener touch the same
 * data. Accept classifies each notification and updates counters and the per-conversation message
 * mark under the lock. Flag changes and Clear save at once; Accept and tree edits reach disk only
 * with the next SaveNow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>Слежение за уведомлениями мессенджеров: переключатели, дерево источник → беседа,
/// журнал озвучки и диагностический файл. Одно хранилище на папку (<see cref="Open"/>):
/// Главная, настройки и озвучка видят одно и то же. Файл notify_watch.json в папке.</summary>
public sealed class NotifyWatchStore
{
    /// <summary>
    /// Registry of stores by exact folder string; different spellings of one path would give
    /// separate stores.
    /// </summary>
    private static readonly Dictionary<string, NotifyWatchStore> _open = new(StringComparer.Ordinal);
    /// <summary>
    /// The same lock object is handed to NotifyTree, so tree edits and Accept exclude each other.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Replaced wholesale by Load, which is why the tree reads sources through a getter instead of
    /// holding the list.
    /// </summary>
    private State _s = new();

    public string Dir { get; }
    public NotifyTree Tree { get; }
    public NotifyJournal Journal { get; } = new();
    public NotifyDiag Diag { get; }

    /// <summary>Переключатель или дерево изменились.</summary>
    public event Action? Changed;

    /// <summary>Принято уведомление и решено, что с ним делать.</summary>
    public event Action<NotifyItem, NotifyResult>? Accepted;

    private NotifyWatchStore(string dir)
    {
        Dir = dir;
        // A failed create is ignored here; later file writes catch and report their own failures.
        try { Directory.CreateDirectory(dir); } catch { }
        Diag = new NotifyDiag(Path.Combine(dir, "notify_diag.txt"));
        // The getter is evaluated on every call, so the tree sees the list that Load installs on
        // the next line.
        Tree = new NotifyTree(_gate, () => _s.Sources, Touch);
        Load();
    }

    /// <summary>Хранилище папки; повторный вызов с той же папкой — тот же объект.</summary>
    public static NotifyWatchStore Open(string dir)
    {
        lock (_open)
        {
            // Creation happens inside the registry lock, so two threads opening the same folder
            // cannot build two stores.
            if (!_open.TryGetValue(dir, out var s)) _open[dir] = s = new NotifyWatchStore(dir);
            return s;
        }
    }

    private string FilePath => Path.Combine(Dir, "notify_watch.json");

    public bool Enabled { get => _s.Enabled; set => SetFlag(() => _s.Enabled, v => _s.Enabled = v, value); }
    public bool VoiceEnabled { get => _s.VoiceEnabled; set => SetFlag(() => _s.VoiceEnabled, v => _s.VoiceEnabled = v, value); }
    public bool ConfirmByPress { get => _s.ConfirmByPress; set => SetFlag(() => _s.ConfirmByPress, v => _s.ConfirmByPress = v, value); }
    public bool DismissRead { get => _s.DismissRead; set => SetFlag(() => _s.DismissRead, v => _s.DismissRead = v, value); }
    public bool DiagEnabled { get => _s.DiagEnabled; set => SetFlag(() => _s.DiagEnabled, v => _s.DiagEnabled = v, value); }

    private void SetFlag(Func<bool> get, Action<bool> set, bool value)
    {
        // Setting a flag to its current value does nothing: no event, no save. Otherwise the event
        // and save run outside the lock, and SaveNow takes the lock itself.
        lock (_gate) { if (get() == value) return; set(value); }
        Touch();
        SaveNow();
    }

    /// <summary>
    /// A failing Changed subscriber is swallowed so it cannot break the caller's update.
    /// </summary>
    private void Touch() { try { Changed?.Invoke(); } catch { } }

    /// <summary>Принять уведомление: найти или завести источник и беседу, посчитать новое и решить
    /// его судьбу. Подписчики <see cref="Accepted"/> получают итог.</summary>
    public NotifyResult Accept(NotifyItem n)
    {
        NotifyResult r;
        lock (_gate)
        {
            // Filters run in order: watch off first, then service notifications. A notification
            // with neither text nor a message list is also skipped, and none of these touch the
            // tree.
            if (!_s.Enabled) r = new NotifyResult(NotifyFate.WatchOff, null, null, false, false);
            else if (n.Ongoing || n.ForegroundService || n.GroupSummary || (!n.HasText && n.Messages is not { Count: > 0 }))
                r = new NotifyResult(NotifyFate.Skipped, null, null, false, false);
            else r = AcceptLocked(n);
        }
        // The flag is read after the lock is released, so a toggle racing with Accept may decide
        // whether this one line is written.
        if (_s.DiagEnabled) Diag.Write(n.At, n.Package + " — " + r.Fate);
        Touch();
        // Handler errors are logged by type name only, and the result is still returned.
        try { Accepted?.Invoke(n, r); } catch (Exception ex) { AppLog.Warn("NOTIFY", "обработка уведомления: " + ex.GetType().Name); }
        return r;
    }

    private NotifyResult AcceptLocked(NotifyItem n)
    {
        var at = n.At;
        // Sources are matched by exact package name.
        var src = _s.Sources.FirstOrDefault(x => x.Package == n.Package);
        bool newSource = src == null;
        if (src == null)
        {
            // A missing app label falls back to the package name, so Label is never empty for a
            // non-empty package.
            src = new NotifySource { Package = n.Package, Label = string.IsNullOrEmpty(n.AppLabel) ? n.Package : n.AppLabel,
                Kind = KindOf(n.Package, n.Category), FirstSeenUtc = at };
            _s.Sources.Add(src);
        }
        src.Count++;
        src.LastSeenUtc = at;
        // MaxActive is a high-water mark of how many notifications the package had showing at
        // once.
        if (n.ActiveOfPackage > src.MaxActive) src.MaxActive = n.ActiveOfPackage;

        var key = NodeKey(n);
        var node = src.Nodes.FirstOrDefault(x => x.Key == key);
        bool newNode = node == null;
        if (node == null)
        {
            // Each conversation gets a random Id for the screen and tree edits, separate from the
            // Key used to match notifications. The name falls back from conversation title to
            // title to the source label.
            node = new NotifyNode { Id = Guid.NewGuid().ToString("N"), Key = key,
                Name = n.ConversationTitle ?? n.Title ?? src.Label, IsGroup = n.IsGroupConversation == true, FirstSeenUtc = at };
            src.Nodes.Add(node);
        }
        node.Count++;
        node.LastSeenUtc = at;

        // New messages are the other side's messages after the node's previous mark.
        long prev = node.LastMessageMs;
        // -1 means there was no message list, so the notification is not treated as having nothing
        // new.
        int fresh = -1;
        if (n.Messages is { Count: > 0 } msgs)
        {
            // Only the other side's messages newer than the mark count. For example, with a mark
            // of 1000 and messages Other@900, Other@1100 and Self@1200, fresh is 1 and the mark
            // moves to 1200.
            fresh = msgs.Count(m => m.Own == NotifyOwn.Other && m.TimeMs > prev);
            // Max keeps the mark from moving backward when an older batch arrives.
            node.LastMessageMs = Math.Max(prev, msgs.Max(m => m.TimeMs));
        }
        // Counters above were updated before this, so disabled sources and conversations still
        // show activity. A disabled source outranks a disabled conversation, which outranks
        // nothing new.
        var fate = !src.Enabled ? NotifyFate.SourceOff
            : !node.Enabled ? NotifyFate.NodeOff
            : fresh == 0 ? NotifyFate.NothingNew
            : NotifyFate.WouldSpeak;
        return new NotifyResult(fate, src, node, newSource, newNode, fresh, prev);
    }

    /// <summary>
    /// A shortcut id is preferred over the title. The prefixes keep the two kinds of key apart, and
    /// notifications without any title share the single key "t:".
    /// </summary>
    private static string NodeKey(NotifyItem n)
        => !string.IsNullOrEmpty(n.ShortcutId) ? "s:" + n.ShortcutId
            : "t:" + (n.ConversationTitle ?? n.Title ?? "");

    /// <summary>Вид источника по пакету: мессенджеры, SMS и почта; прочее — «другое».</summary>
    public static NotifySourceKind KindOf(string package, string? category)
    {
        // Checks run in order, so a package matching both messenger and SMS words is a messenger.
        var p = (package ?? "").ToLowerInvariant();
        if (p.Contains("telegram") || p.Contains("whatsapp") || p.Contains("viber") || p.Contains("signal")
            || p.Contains("vkontakte") || p.Contains("messenger") || category == "msg")
            return NotifySourceKind.Messenger;
        if (p.Contains("mms") || p.Contains("sms") || p.EndsWith(".messaging")) return NotifySourceKind.Sms;
        // && binds tighter than ||, so mail means "mail" in the name, or both "gm" and "google",
        // or the email category.
        if (p.Contains("mail") || p.Contains("gm") && p.Contains("google") || category == "email") return NotifySourceKind.Mail;
        return NotifySourceKind.Other;
    }

    /// <summary>Строка журнала озвучки; при диагностике — и в файл.</summary>
    public void NoteVoice(DateTime atUtc, string package, string? nodeId, string text, string? phrase = null)
    {
        // The journal line uses local time, while the diagnostic file stamps the UTC value it is
        // given.
        var line = atUtc.ToLocalTime().ToString("HH:mm:ss") + " " + (string.IsNullOrEmpty(package) ? "" : package + " ") + text;
        Journal.Add(line);
        if (_s.DiagEnabled) Diag.Write(atUtc, line + (phrase == null ? "" : " — «" + phrase + "»"));
        // The node id reaches AppLog only through MessageVoiceHub.Hash, inside a small JSON
        // object; text and phrase stay out of that extra field.
        AppLog.Info("NOTIFY", text, nodeId == null ? null : "{\"node\":\"" + MessageVoiceHub.Hash(nodeId) + "\"}");
        Touch();
    }

    /// <summary>Забыть дерево, журнал и диагностику; переключатели остаются.</summary>
    public void Clear()
    {
        // Only sources are dropped; the five flags in _s stay and are written back by SaveNow.
        lock (_gate) _s.Sources.Clear();
        Journal.Clear();
        Diag.Clear();
        SaveNow();
        Touch();
    }

    public void SaveNow()
    {
        string json;
        // Serialising under the lock gives a consistent snapshot; the file write happens after the
        // lock is released.
        lock (_gate) json = JsonSerializer.Serialize(_s);
        try { AtomicFile.Write(FilePath, json); }
        catch (Exception ex) { AppLog.Warn("NOTIFY", "слежение не сохранено: " + ex.GetType().Name); }
    }

    private void Load()
    {
        try
        {
            // A missing or unreadable file, or JSON that reads as null, leaves the default state
            // with all flags off.
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) is { } s)
                _s = s;
        }
        catch (Exception ex) { AppLog.Warn("NOTIFY", "слежение не прочитано: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Its property names are the JSON keys in notify_watch.json, so renaming one makes saved
    /// values unreadable under the new name.
    /// </summary>
    private sealed class State
    {
        public bool Enabled { get; set; }
        public bool VoiceEnabled { get; set; }
        public bool ConfirmByPress { get; set; }
        public bool DismissRead { get; set; }
        public bool DiagEnabled { get; set; }
        public List<NotifySource> Sources { get; set; } = new();
    }
}

/// <summary>Дерево источник → беседа: снимок для экрана и включение/выключение.</summary>
public sealed class NotifyTree
{
    private readonly object _gate;
    private readonly Func<List<NotifySource>> _sources;
    private readonly Action _changed;

    internal NotifyTree(object gate, Func<List<NotifySource>> sources, Action changed)
    { _gate = gate; _sources = sources; _changed = changed; }

    /// <summary>Копия дерева: экран читает её без блокировки.</summary>
    public IReadOnlyList<NotifySource> Snapshot()
    {
        // Copies every source and conversation, so the screen can read or hold the result without
        // the lock and without changing the store.
        lock (_gate)
            return _sources().Select(s => new NotifySource
            {
                Kind = s.Kind, Package = s.Package, Label = s.Label, FirstSeenUtc = s.FirstSeenUtc,
                LastSeenUtc = s.LastSeenUtc, Count = s.Count, MaxActive = s.MaxActive, Enabled = s.Enabled,
                Nodes = s.Nodes.Select(n => new NotifyNode
                {
                    Id = n.Id, Key = n.Key, Name = n.Name, IsGroup = n.IsGroup, FirstSeenUtc = n.FirstSeenUtc,
                    LastSeenUtc = n.LastSeenUtc, Count = n.Count, LastMessageMs = n.LastMessageMs, Enabled = n.Enabled,
                }).ToList(),
            }).ToList();
    }

    /// <summary>Включить или выключить источник; true — значение сменилось.</summary>
    public bool SetSourceEnabled(string package, bool on)
    {
        lock (_gate)
        {
            var s = _sources().FirstOrDefault(x => x.Package == package);
            // An unknown package or an unchanged value returns false and raises no change.
            if (s == null || s.Enabled == on) return false;
            s.Enabled = on;
        }
        _changed();
        return true;
    }

    /// <summary>Включить или выключить беседу; true — значение сменилось.</summary>
    public bool SetNodeEnabled(string package, string nodeId, bool on)
    {
        lock (_gate)
        {
            // Conversations are looked up by their generated Id, not by Key.
            var n = _sources().FirstOrDefault(x => x.Package == package)?.Nodes.FirstOrDefault(x => x.Id == nodeId);
            if (n == null || n.Enabled == on) return false;
            n.Enabled = on;
        }
        _changed();
        return true;
    }
}

/// <summary>Журнал озвучки в памяти: последние <see cref="Max"/> строк.</summary>
public sealed class NotifyJournal
{
    public const int Max = 300;
    private readonly List<string> _lines = new();

    public void Add(string line)
    {
        lock (_lines)
        {
            _lines.Add(line);
            // Drops the oldest lines; adding the 301st line removes the first.
            if (_lines.Count > Max) _lines.RemoveRange(0, _lines.Count - Max);
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate while new lines are added.
    /// </summary>
    public IReadOnlyList<string> Lines() { lock (_lines) return _lines.ToList(); }

    public void Clear() { lock (_lines) _lines.Clear(); }
}

/// <summary>Диагностический файл слежения (включается переключателем).</summary>
public sealed class NotifyDiag
{
    public const long MaxBytes = 1_048_576;
    private readonly object _gate = new();

    public NotifyDiag(string path) => Path = path;

    public string Path { get; }

    /// <summary>
    /// Reports 0 for a missing file or any error reading its length.
    /// </summary>
    public long Size { get { try { return File.Exists(Path) ? new FileInfo(Path).Length : 0; } catch { return 0; } } }

    public void Write(DateTime atUtc, string line)
    {
        lock (_gate)
        {
            try
            {
                // Past the cap the file starts over rather than growing without end.
                if (Size > MaxBytes) File.Delete(Path);
                // The UTC value is formatted as given and Z is appended as text; the time is not
                // converted.
                File.AppendAllText(Path, atUtc.ToString("yyyy-MM-dd HH:mm:ss") + "Z " + line + "\n");
            }
            catch { }
        }
    }

    /// <summary>
    /// Errors deleting the file are swallowed, as in Write.
    /// </summary>
    public void Clear() { lock (_gate) { try { if (File.Exists(Path)) File.Delete(Path); } catch { } } }
}
