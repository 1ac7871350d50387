using System.IO;
using System.Text.Json;

namespace EucAppProject.Mobile.Services;


/// <summary>
/// Копия лент бесед и чатов на диске: сохранённая лента показывается сразу,
/// пока не пришёл свежий ответ сервера.
///
/// Лежит в каталоге <see cref="Root"/>; копии привязаны к пользователю (owner.txt),
/// при смене пользователя прежние копии удаляются.
/// </summary>
public static class ChatCache
{
    static readonly object Gate = new();
    /// <summary>Каталог копий лент; без него копии не читаются и не пишутся.</summary>
    public static string? Root { get; set; }

    /// <summary>Куда сообщать о пропущенных записях (каждое сообщение — один раз).</summary>
    public static Action<string>? Note { get; set; }
    static readonly HashSet<string> Noted = new();

    /// <summary>Поколение копий: растёт при смене пользователя и при сбросе всех копий.
    /// Запись, начатая в прежнем поколении, отменяется.</summary>
    static int _epoch;
    /// <summary>
    /// Epoch is read from background save tasks, so the read is volatile.
    /// </summary>
    public static int Epoch { get => Volatile.Read(ref _epoch); }

    public static string DmKey(Guid conversationId)
        => $"dm-{conversationId:N}";

    public static string CommunityKey(Guid communityId, Guid? topicId)
        => $"c-{communityId:N}-{topicId?.ToString("N") ?? "all"}";

    public static string TopicsKey(Guid communityId)
        => $"t-{communityId:N}";

    static string? FileOf(string key)
        => Root == null ? null : Path.Combine(Root, key + ".json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Зафиксировать, чьи это ленты. Если в owner.txt записан другой пользователь,
    /// все прежние ленты удаляются, а поколение копий растёт.</summary>
    public static void EnsureOwner(Guid? userId)
    {
        if (Root == null || userId == null) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Root);
                var file = Path.Combine(Root, "owner.txt");
                var want = userId.Value.ToString("N");
                // For the same user nothing is deleted and the epoch does not change.
                if (File.Exists(file) && File.ReadAllText(file).Trim() == want) return;
                // Другой пользователь — все прежние ленты считаются чужими и удаляются.
                // Новое поколение: запись, начатая до смены, в копию этого пользователя не попадёт.
                Interlocked.Increment(ref _epoch);
                foreach (var f in Directory.GetFiles(Root, "*.json"))
                {
                    try { File.Delete(f); } catch { }
                }
                // owner.txt is written last. If the step fails, the file keeps the previous owner,
                // or is absent, and later saves for the new owner are skipped.
                File.WriteAllText(file, want);
            }
            catch { }
        }
    }

    /// <summary>Чьи это ленты, или null, если владелец не записан или файл не читается.</summary>
    public static Guid? Owner()
    {
        if (Root == null) return null;
        lock (Gate)
        {
            try
            {
                var file = Path.Combine(Root, "owner.txt");
                return File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var g) ? g : null;
            }
            catch { return null; }
        }
    }

    /// <summary>Ленту с диска или null (на первом запуске и при любом сбое чтения).</summary>
    public static List<T>? Load<T>(string key)
    {
        var file = FileOf(key);
        if (file == null) return null;
        lock (Gate)
        {
            try
            {
                return File.Exists(file)
                    ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(file), Json)
                    : null;
            }
            catch { return null; }
        }
    }

    /// <summary>Записать хвост ленты (последние шестьдесят записей) атомарно
    /// (временный файл с переименованием).</summary>
    public static void Save<T>(string key, IEnumerable<T> items, Func<T, long> id, int? epoch = null, Guid? owner = null, long? seq = null)
        => SaveList(key, EucAppProject.Shared.ChatFeedRules.Tail(items, id, EucAppProject.Shared.ChatFeedRules.CacheSize), epoch, owner, seq);

    /// <summary>Как <see cref="Save{T}"/>, но список пишется как есть. Запись пропускается,
    /// если уже записан более новый номер, если поколение копий сменилось, если владелец
    /// копий не известен или это лента другого пользователя.</summary>
    public static void SaveList<T>(string key, List<T> tail, int? epoch = null, Guid? owner = null, long? seq = null)
    {
        var file = FileOf(key);
        if (file == null) return;
        lock (Gate)
        {
            try
            {
                // Более старая по номеру запись не затирает более новую.
                if (seq is long s)
                {
                    // Only a strictly greater recorded number blocks this write. The number is
                    // recorded before the epoch and owner checks, so even a write that is then
                    // skipped still blocks older ones.
                    if (Written.TryGetValue(key, out var w) && w > s) return;
                    Written[key] = s;
                }
                // Поколение сменилось (выход или вход) — запись отменяется.
                if (epoch is int e && e != _epoch)
                {
                    Skip("копия ленты: запись отменена — копия сброшена (выход или вход)");
                    return;
                }
                var ownerFile = Path.Combine(Root!, "owner.txt");
                if (!File.Exists(ownerFile))
                {
                    // Владелец копий не известен — не пишем.
                    Skip("копия ленты: запись пропущена — пользователь копии не известен");
                    return;
                }
                // With no owner given, only the existence of owner.txt is checked.
                if (owner is Guid o && File.ReadAllText(ownerFile).Trim() != o.ToString("N"))
                {
                    // Копии уже принадлежат другому пользователю.
                    Skip("копия ленты: запись пропущена — лента другого пользователя");
                    return;
                }
                // The data is written to a temporary file and then moved over the target, so Load
                // never reads a half-written list.
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(tail, Json));
                File.Move(tmp, file, overwrite: true);
            }
            catch { }
        }
    }

    static void Skip(string what)
    {
        // Each distinct message is reported once for the life of the process, however many writes
        // it skips.
        if (Note is null || !Noted.Add(what)) return;
        try { Note(what); } catch { }
    }

    /// <summary>Записать ленту в фоне. Копия списка, поколение и номер записи берутся
    /// в момент вызова, чтобы более старая запись не затёрла более новую.</summary>
    public static void SaveInBackground<T>(string key, IReadOnlyList<T> items, Func<T, long> id, Guid? owner = null)
    {
        // The copy is taken on the caller's thread, so later changes to the caller's list do not
        // reach the write.
        var copy = items.ToList();
        var epoch = Epoch;
        // Numbers are handed out in call order. Background tasks may finish in any order, and
        // Written then makes the older ones give way.
        var seq = NextSeq(key);
        _ = Task.Run(() => Save(key, copy, id, epoch, owner, seq));
    }

    /// <summary>Выкинуть из ленты на диске записи с <paramref name="id"/> не выше
    /// <paramref name="upto"/>. Возвращает, сколько удалено.</summary>
    public static int TrimUpTo<T>(string key, long upto, Func<T, long> id)
    {
        var list = Load<T>(key);
        if (list == null) return 0;
        var rest = list.Where(r => id(r) > upto).ToList();
        var removed = list.Count - rest.Count;
        if (removed > 0)
            SaveList(key, rest, epoch: Epoch, owner: Owner(), seq: NextSeq(key));
        return removed;
    }

    /// <summary>Удалить копию с диска. Номер записи сдвигается, чтобы запоздавшая
    /// запись не восстановила удалённую копию.</summary>
    public static void Delete(string key)
    {
        var file = FileOf(key);
        if (file == null) return;
        var seq = NextSeq(key);
        lock (Gate)
        {
            // The number is recorded even when no file exists, so any save queued before this
            // delete is skipped.
            Written[key] = seq;
            try { if (File.Exists(file)) File.Delete(file); }
            catch { }
        }
    }

    /// <summary>Удалить копии бесед, которых нет в <paramref name="conversations"/>.
    /// Проверяются файлы на диске. Возвращает, сколько удалено.</summary>
    public static int KeepOnlyDm(IEnumerable<Guid> conversations)
    {
        if (Root == null) return 0;
        // Matching is by file name, so only files named by DmKey count as live.
        var live = new HashSet<string>(conversations.Select(c => DmKey(c) + ".json"));
        var removed = 0;
        lock (Gate)
        {
            try
            {
                if (!Directory.Exists(Root)) return 0;
                foreach (var f in Directory.GetFiles(Root, "dm-*.json"))
                {
                    if (!live.Contains(Path.GetFileName(f)))
                    {
                        try { File.Delete(f); removed++; } catch { }
                    }
                }
            }
            catch { }
        }
        return removed;
    }

    /// <summary>Сбросить все копии лент (каталог целиком) и начать новое поколение.</summary>
    public static void ClearAll()
    {
        if (Root == null) return;
        lock (Gate)
        {
            // Deleting the whole folder also removes owner.txt, so every later save is skipped
            // until EnsureOwner runs again.
            Interlocked.Increment(ref _epoch);
            try
            {
                if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
            }
            catch { }
        }
    }

    /// <summary>Последний выданный номер записи по ключу.</summary>
    static readonly Dictionary<string, long> Queued = new();

    /// <summary>Номер последней записи или удаления по ключу: записи с меньшим номером пропускаются.</summary>
    static readonly Dictionary<string, long> Written = new();

    static long NextSeq(string key)
    {
        lock (Gate)
        {
            // Numbering starts at 1 for each key and lasts only for the life of the process.
            var next = (Queued.TryGetValue(key, out var q) ? q : 0) + 1;
            Queued[key] = next;
            return next;
        }
    }
}
