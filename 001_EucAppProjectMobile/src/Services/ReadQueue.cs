/*
 * Tracks what has been read aloud. ReactionWindow holds the current card while it is spoken and
 * for 10 s afterwards. ReadFeed keeps today's spoken phrases, masked, both in memory and in a text
 * file whose first line is a header with the date and format tag. Every Add rewrites the whole
 * file, and a change of day clears the list.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Одна прочитанная карточка.</summary>
public sealed record ReadItem(string NodeId, string Package, string PostKey, string Phrase, string AppLabel, string? Chat, DateTime AtUtc);

/// <summary>Окно реагирования на прочитанное: 10 с после конца фразы.</summary>
public sealed class ReactionWindow
{
    public const int AfterSec = 10;
    private readonly object _gate = new();
    private ReadItem? _cur;
    private bool _reading;
    private DateTime _until;

    public ReadItem? Current { get { lock (_gate) return _cur; } }
    public void StartReading(ReadItem item) { lock (_gate) { _cur = item; _reading = true; } }
    /// <summary>
    /// Until this is called, _until may be stale, but _reading keeps the window open.
    /// </summary>
    public void DoneReading(DateTime now)   { lock (_gate) { _reading = false; _until = now.AddSeconds(AfterSec); } }
    public void Close()                     { lock (_gate) { _cur = null; _reading = false; } }
    /// <summary>
    /// Open while reading, or until the deadline inclusive; Close ends it at once.
    /// </summary>
    public bool IsOpen(DateTime now)        { lock (_gate) return _cur != null && (_reading || now <= _until); }
    public bool IsReading                   { get { lock (_gate) return _reading; } }
}

/// <summary>Лента сегодняшних зачитанных. В файл уходит ТОЛЬКО замаскированное:
/// уведомление полно идентификаторов (код подтверждения банка, ссылка на вход).</summary>
public sealed class ReadFeed
{
    public const string FileName = "notify_feed.txt";
    public const int MaxItems = 300;
    public const int MaskHead = 8;
    public const int MaskTail = 6;
    private const string Format = "v2";
    private readonly object _gate = new();
    private readonly string _path;
    private readonly List<string> _lines = new();
    private DateTime _day;

    public ReadFeed(string dir, DateTime nowLocal)
    {
        _path = Path.Combine(dir, FileName);
        _day = nowLocal.Date;
        try
        {
            if (File.Exists(_path))
            {
                var all = File.ReadAllLines(_path);
                // Lines are loaded only when the header matches today. A same-format file from
                // another day is left as is until the first Add overwrites it, and any other file
                // is deleted.
                if (all.Length > 0 && all[0] == Header(_day))
                    _lines.AddRange(all.Skip(1).Where(l => l.Length > 0).TakeLast(MaxItems));
                // Файл прошлого формата не грузим, а удаляем: новый пишется при первой записи.
                else if (all.Length == 0 || !all[0].EndsWith(" " + Format, StringComparison.Ordinal))
                    File.Delete(_path);
            }
        }
        catch { }
    }

    private static string Header(DateTime day) => "#" + day.ToString("yyyy-MM-dd") + " " + Format;

    public void Add(DateTime nowLocal, string phrase, string? tag = null)
    {
        string line = (tag is null ? "" : $"({tag}) ") + Mask(phrase);
        lock (_gate)
        {
            // A new day clears the in-memory lines, so the next write replaces yesterday's file.
            if (nowLocal.Date != _day) { _lines.Clear(); _day = nowLocal.Date; }
            // Beyond MaxItems, the oldest lines are dropped first.
            _lines.Add($"{nowLocal:HH:mm}  {line}");
            while (_lines.Count > MaxItems) _lines.RemoveAt(0);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, Header(_day) + "\n" + string.Join("\n", _lines) + "\n");
            }
            catch { /* лента вторична: ошибка записи не должна ронять воспроизведение */ }
        }
    }

    public static string Mask(string phrase)
    {
        var si = new System.Globalization.StringInfo((phrase ?? "").Trim());
        int n = si.LengthInTextElements;
        // Counts text elements, so surrogate pairs and combined characters are never split. For 30
        // elements, head is min(8, 10) = 8 and tail is min(6, 7) = 6. For 3 elements, only 1 head
        // element is kept and no tail.
        int head = Math.Min(MaskHead, n / 3);
        int tail = Math.Min(MaskTail, n / 4);
        string h = head > 0 ? si.SubstringByTextElements(0, head) : "";
        string t = tail > 0 ? si.SubstringByTextElements(n - tail, tail) : "";
        return $"{h}…{t} ({n})";
    }

    public IReadOnlyList<string> Today(DateTime nowLocal)
    {
        // Another day gives an empty list even before Add has rolled the day over.
        lock (_gate) return nowLocal.Date == _day ? _lines.ToList() : new List<string>();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _lines.Clear();
            try { File.Delete(_path); } catch { }
        }
    }
}
