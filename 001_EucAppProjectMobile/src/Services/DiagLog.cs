using System.Collections.Concurrent;
using System.Text;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Диагностический лог ЗАПИСИ трека — параметры вынесены из кода в настройки.
/// Два выхода: (1) OnScreen — события на экран в рамке (DebugScreenBorder);
/// (2) файл <data>/logs/euc.log, вывод — «Отправить лог» (share).
/// Оба выхода работают только при включённой диагностике; AppLog и сессии DiagFileLog — всегда.
/// Записи копятся в ConcurrentQueue; фоновый процесс раз в секунду дописывает в файл.
/// Ротация: два файла по 2 МБ. IsEnabled сохранён для обратной совместимости (NavigationPage).
/// </summary>
public static class DiagLog
{
    private static volatile bool _enabled;
    /// <summary>
    /// The embedded NUL characters keep ordinary log text from colliding with the marker. The
    /// writer compares it by reference and also by value.
    /// </summary>
    private const string ClearMarker = "\0__CLEAR__\0";
    private static string? _logPath;
    private static string? _logPath1;
    private const long MaxBytes = 2097152L;
    private static readonly ConcurrentQueue<string> _queue = new();

    /// <summary>Вывод на экран — только при включённой диагностике.</summary>
    public static event Action<string>? OnScreen;

    /// <summary>Прочитать чекбокс диагностики из настроек. Вызывать до первой тренировки.</summary>
    public static void Init()
    {
        // If the settings cannot be read, diagnostics are off. The writer is started anyway so
        // that a later SetEnabled or Clear still gets processed.
        try { _enabled = RecordingSettings.MapDebugLog; } catch { _enabled = false; }
        EnsureWriter();
    }

    /// <summary>Включить/выключить диагностику (Map + Navigation чекбокс).</summary>
    public static void SetEnabled(bool on)
    {
        _enabled = on;
        if (on) { EnsureWriter(); Write("DIAG", "=== лог включён ==="); }
    }

    public static bool IsEnabled => _enabled;

    /// <summary>Записать событие. AppLog-зеркало и сессии модулей — всегда; файл и экран —
    /// только при включённой диагностике. journal — расшифровка, ТОЛЬКО в зеркало/сессии.
    /// По умолчанию в зеркало идёт message.</summary>
    public static void Write(string tag, string message, bool screen = false, string? journal = null)
    {
        // The AppLog mirror and the session tee run before the _enabled check, so they work even
        // with file diagnostics off.
        AppLog.Info(tag, journal ?? message); // зеркало в AppLog — копия message/journal
        DiagFileLog.Tee(tag, message, journal); // сессионные файлы открытых модулей
        if (!_enabled) return;
        try
        {
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] {tag,-7} {message}";
            _queue.Enqueue(line);
            if (screen)
            {
                // The handler is copied to a local so it cannot be unsubscribed between the null
                // check and the call. Exceptions from it never reach the caller.
                var h = OnScreen;
                if (h != null)
                {
                    var screenText = tag + ": " + message;
                    try { h(screenText); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>Запись об установке/восстановлении route-точки. Строки формирует JournalPlace.Lines;
    /// первая идёт как сообщение, вторая — как расшифровка для зеркала.</summary>
    public static void WritePlace(string tag, string before, double lat, double lon, string after,
        bool journalPlace, bool pair = false, bool screen = false)
    {
        var (screenText, journal) = JournalPlace.Lines(before, lat, lon, after, journalPlace, pair);
        Write(tag, screenText, screen: screen, journal: journal);
    }

    /// <summary>Стереть накопленный diag-лог: euc.log, euc.log.1 + уже набранная очередь записей.
    /// Маркер в очереди отбрасывает всё, что набрано до него; удаление выполняет фоновый писатель.</summary>
    public static void Clear()
    {
        try
        {
            // The clear goes through the queue rather than deleting files directly, so lines
            // queued after the clear survive and earlier ones are discarded in order.
            _queue.Enqueue(ClearMarker);
            EnsureWriter();
        }
        catch { }
    }

    /// <summary>Вывести лог в канал «Поделиться» (share sheet). Вызывать с UI-потока.</summary>
    public static async Task<bool> ExportAsync()
    {
        try
        {
            EnsurePaths();
            if (_logPath == null) return false;
            // The writer ticks once per second, so the 300 ms wait does not guarantee that the
            // latest lines are already in the file.
            await Task.Delay(300); // дать фоновому писателю дописать накопленное
            if (!File.Exists(_logPath)) return false;
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "EUC диагностический лог",
                File = new ShareFile(_logPath),
            });
            return true;
        }
        catch { return false; }
    }

    // ===== Файл =====

    private static void EnsurePaths()
    {
        if (_logPath != null) return;
        try
        {
            var dir = Path.Combine(FileSystem.AppDataDirectory, "logs");
            Directory.CreateDirectory(dir);
            _logPath = Path.Combine(dir, "euc.log");
            _logPath1 = Path.Combine(dir, "euc.log.1");
        }
        catch { _logPath = null; _logPath1 = null; }
    }

    // ===== Фоновый писатель: вычитывает очередь раз в секунду и дописывает в файл =====

    private static int _started;

    private static void EnsureWriter()
    {
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return; // писатель файла уже запущен
        _ = Task.Run(WriterLoopAsync); // ошибка прохода → повтор через секунду
    }

    private static async Task WriterLoopAsync()
    {
        while (true)
        {
            try
            {
                await Task.Delay(1000);
                var sb = new StringBuilder();
                bool clear = false;
                int count = 0;
                // The 5000 limit counts only log lines, not the marker. A clear that arrives
                // mid-batch discards what has been collected so far and then keeps reading.
                while (count < 5000 && _queue.TryDequeue(out var line))
                {
                    if (ReferenceEquals(line, ClearMarker) || line == ClearMarker)
                    { clear = true; sb.Clear(); } // очистка: старое не нужно — пишем с чистого листа
                    else { sb.Append(line).Append('\n'); count++; }
                }
                EnsurePaths();
                if (_logPath == null) continue;
                // The files are deleted before appending, so the lines after the marker start a
                // fresh euc.log.
                if (clear)
                {
                    try { if (File.Exists(_logPath)) File.Delete(_logPath); } catch { }
                    try { if (_logPath1 != null && File.Exists(_logPath1)) File.Delete(_logPath1); } catch { }
                }
                if (sb.Length == 0) continue;
                try
                {
                    // Rotation happens before the write, so euc.log can go past 2 MB by one batch.
                    // Together the two files hold roughly 4 MB, and the older euc.log.1 is
                    // overwritten.
                    if (File.Exists(_logPath) && new FileInfo(_logPath).Length >= MaxBytes && _logPath1 != null)
                    {
                        if (File.Exists(_logPath1)) File.Delete(_logPath1);
                        File.Move(_logPath, _logPath1);
                    }
                }
                catch { }
                try { File.AppendAllText(_logPath, sb.ToString()); } catch { }
            }
            catch
            {
                // Ошибка прохода — пауза и повтор цикла.
                try { await Task.Delay(1000); } catch { }
            }
        }
    }
}
