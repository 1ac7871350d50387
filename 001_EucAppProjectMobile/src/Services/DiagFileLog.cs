using System.Collections.Concurrent;
using System.Text;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// #349: per-module диагностический лог, действует ТОЛЬКО пока чекбокс модуля включён.
/// Записи ВСЕГДА идут в AppLog, а в file-лог модуля — только при открытой сессии
/// (тег route "NAV"/"NAVSVC"→nav, "LIVE"→live, теги записи → rec, прочие не пишутся).
/// Каждый модуль — своя сессия "{module}_{дата}_{время}.log" с маркер-шапкой и новыми записями внизу;
/// hot-path не трогает диск.
/// </summary>
public static class DiagFileLog
{
    /// <summary>
    /// One open session per module: Path is fixed when the session is created, and Queue buffers
    /// lines until the background writer appends them to that file.
    /// </summary>
    private sealed class Session
    {
        public required string Path;
        public readonly ConcurrentQueue<string> Queue = new();
    }

    // Сессии по модулям: nav, live, rec.
    private static readonly ConcurrentDictionary<string, Session> _sessions = new();
    /// <summary>
    /// Cached copy of _sessions.Count, so Write and Tee can bail out without touching the
    /// dictionary when no module is open.
    /// </summary>
    private static volatile int _activeCount;
    private static int _started;
    private const int KeepDays = 30;

    private static string? DiagDir()
    {
        try
        {
            var dir = Path.Combine(FileSystem.AppDataDirectory, "diag");
            Directory.CreateDirectory(dir);
            return dir;
        }
        catch { return null; }
    }

    /// <summary>#357 per-module диагностика: открыть сессию модуля (enabled=false — закрыть).
    /// #337: заголовок включает версию/билд, пишется ПОСЛЕ маркера открытия (связка лог↔версия).</summary>
    public static void Start(string module, bool enabled, string? header = "")
    {
        try
        {
            if (!enabled) { Stop(module, null); return; }
            var dir = DiagDir();
            if (dir == null) return;
            // The timestamp has minute resolution, so reopening a module within the same minute
            // gives the same name, and the new lines are appended to the existing file.
            var name = $"{module}_{DateTime.Now:yyyyMMdd_HHmm}.log";
            var s = new Session { Path = Path.Combine(dir, name) };
            // ЖЁСТКИЕ гарантированные первые строки (запись только в очередь — hot-path не блокируется),
            // пишутся СРАЗУ при включении чекбокса — без навигации/записи (#342).
            s.Queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] ===== сессия {module} открыта =====");
            s.Queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {EucAppProject.Shared.AppInfo.AppName} {EucAppProject.Shared.AppInfo.ProjectVersion} «{EucAppProject.Shared.AppInfo.BuildTag}»");
            if (!string.IsNullOrWhiteSpace(header)) s.Queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {header}");
            // Replacing an existing session drops the old one without flushing it; anything still
            // queued there is never written.
            _sessions[module] = s;
            _activeCount = _sessions.Count;
            EnsureWriter();
        }
        catch { }
    }

    public static void Stop(string module, string? reason)
    {
        try
        {
            // Even when the module has no session, the count is refreshed so _activeCount cannot
            // stay stale.
            if (!_sessions.TryRemove(module, out var s)) { _activeCount = _sessions.Count; return; }
            _activeCount = _sessions.Count;
            // #342: ЖЁСТКАЯ последняя строка — причина закрытия сессии.
            if (reason != null) s.Queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] ===== сессия закрыта: {reason} =====");
            // The flush runs on the calling thread because the session is already out of
            // _sessions, so the background writer will never see it again. A single flush takes at
            // most 5000 lines, and anything beyond that is lost.
            FlushSession(s); // сразу сбрасываем накопленное до выхода
        }
        catch { }
    }

    public static bool IsActive(string module) => _sessions.ContainsKey(module);

    /// <summary>Запись. Файловый лог — только при открытой сессии модуля; AppLog всегда.</summary>
    public static void Write(string module, string tag, string message, string? journal = null)
    {
        AppLog.Debug(module.ToUpperInvariant(), tag + ": " + (journal ?? message));
        // Reading _activeCount without a lock can briefly lag behind a Start or Stop on another
        // thread. At worst, a line near that moment goes only to AppLog.
        if (_activeCount == 0) return; // нет открытых сессий → только AppLog, без буферизации
        try
        {
            if (_sessions.TryGetValue(module, out var s))
                s.Queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {tag,-7} {message}");
        }
        catch { }
    }

    private static readonly HashSet<string> RecordTags = new(StringComparer.Ordinal)
    {
        "REC", "SVC", "GPS", "GAP", "FIX", "GPSRAW", "FILTER", "MARK", "BUF",
        "CATCHUP", "FLUSH", "WATCH", "PAUSE", "LISTENER", "DB"
    };

    /// <summary>Route по тегу в сессию модуля. WATCHDOG и WAKELOCK пишутся и в rec, и в live
    /// (в те из них, что открыты).</summary>
    public static void Tee(string tag, string message, string? journal = null)
    {
        // This check is repeated in Write, but making it here skips all the tag comparisons when
        // nothing is open.
        if (_activeCount == 0) return; // нет открытых сессий → route не запускается
        if (string.Equals(tag, "WATCHDOG", StringComparison.Ordinal) ||
            string.Equals(tag, "WAKELOCK", StringComparison.Ordinal))
        {
            Write("rec", tag, message, journal);
            Write("live", tag, message, journal);
            return;
        }
        // Tags are matched ordinally and case-sensitively. A tag that is not listed, such as "nav"
        // in lower case, is dropped from the session files.
        string? m = string.Equals(tag, "NAV", StringComparison.Ordinal) || string.Equals(tag, "NAVSVC", StringComparison.Ordinal) ? "nav"
            : string.Equals(tag, "LIVE", StringComparison.Ordinal) ? "live"
            : RecordTags.Contains(tag) ? "rec" : null;
        if (m != null) Write(m, tag, message, journal);
    }

    // ===== Cleanup старых логов =====

    public static void CleanupOldLogs()
    {
        _ = Task.Run(() =>
        {
            try
            {
                var dir = DiagDir();
                if (dir == null) return;
                var cutoff = DateTime.Now.AddDays(-KeepDays);
                foreach (var f in Directory.GetFiles(dir, "*.log"))
                {
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); }
                    catch { }
                }
            }
            catch { }
        });
    }

    // ===== List + Share / Delete =====

    public static string[] ListLogs()
    {
        try
        {
            var dir = DiagDir();
            if (dir == null) return Array.Empty<string>();
            var files = Directory.GetFiles(dir, "*.log");
            // Sorting newest-first only works because names are "{module}_yyyyMMdd_HHmm", and the
            // module prefix comes first. So files are grouped by module, and each group is sorted
            // by date descending.
            Array.Sort(files, (a, b) => string.CompareOrdinal(b, a)); // новее сверху (по имени, дата встроена)
            return files;
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Человекочитаемое описание: "Запись 13.05 14:23 · 340 КБ".</summary>
    public static string DescribeLog(string path)
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(path); // rec_20260513_1423
            var p = name.Split('_');
            var module = p.Length > 0 ? p[0] switch { "nav" => "Навигация", "rec" => "Запись", "live" => "Трансляция", _ => p[0] } : name;
            string when = "";
            // Only names shaped like "rec_20260513_1423" get a date part, which renders as " 13.05
            // 14:23". Any other name is shown with just the module part and the size.
            if (p.Length >= 3 && p[1].Length == 8 && p[2].Length == 4)
                when = $" {p[1].Substring(6, 2)}.{p[1].Substring(4, 2)} {p[2].Substring(0, 2)}:{p[2].Substring(2)}";
            string size = "";
            // Sizes use integer division, so 348000 bytes shows as "339 КБ" and anything under
            // 1024 bytes is shown in bytes.
            try { var len = new FileInfo(path).Length; size = len < 1024 ? $" · {len} Б" : $" · {len / 1024} КБ"; } catch { }
            return module + when + size;
        }
        catch { return Path.GetFileName(path); }
    }

    /// <summary>Вывести ОДНУ сессию в Share (#357 модульный экспорт: один файл, без склейки с другими).
    /// Вызывать с UI-потока.</summary>
    public static async Task<bool> ShareAsync(string path)
    {
        try
        {
            // An open session is flushed first so the shared file includes what is still queued.
            // Closed sessions are already on disk.
            foreach (var s in _sessions.Values)
                if (string.Equals(s.Path, path, StringComparison.Ordinal)) { FlushSession(s); break; }
            if (!File.Exists(path)) return false;
            await Share.Default.RequestAsync(new ShareFileRequest { Title = "EUC лог модуля", File = new ShareFile(path) });
            return true;
        }
        catch { return false; }
    }

    // ===== Фоновый писатель: вычитывает очереди сессий и дописывает в их файлы =====

    private static void EnsureWriter()
    {
        // The writer starts only once per process and is never stopped. Later Start calls just add
        // sessions for the same loop to drain.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return; // писатель уже запущен
        _ = Task.Run(WriterLoopAsync);
    }

    private static async Task WriterLoopAsync()
    {
        while (true)
        {
            try
            {
                await Task.Delay(1000);
                // An idle tick with no open sessions costs nothing beyond the delay.
                if (_activeCount == 0) continue;
                foreach (var s in _sessions.Values) FlushSession(s);
            }
            catch { await Task.Delay(1000); }
        }
    }

    private static void FlushSession(Session s)
    {
        try
        {
            if (s.Queue.IsEmpty) return;
            var sb = new StringBuilder();
            int count = 0;
            // Each pass writes at most 5000 lines per session, and the rest waits for the next
            // second.
            while (count < 5000 && s.Queue.TryDequeue(out var line)) { sb.Append(line).Append('\n'); count++; }
            if (sb.Length > 0) File.AppendAllText(s.Path, sb.ToString());
        }
        catch { }
    }
}
