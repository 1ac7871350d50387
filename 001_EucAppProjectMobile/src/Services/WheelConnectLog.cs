using System.Globalization;
using System.IO;
using System.Text;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// журнал попыток связи с колесом на телефоне: строки с временем UTC
/// хранятся в файле, страница показывает последние из них.
/// </summary>
public sealed class WheelConnectLog
{
    /// <summary>сколько строк держит файл.</summary>
    public const int MaxLines = 2000;

    /// <summary>сколько последних строк показывать на странице: экран, не файл.</summary>
    public const int TailLines = 30;

    /// <summary>
    /// One lock guards the list, the loaded flag and the file write, so lines noted from different
    /// threads keep the same order in memory and on disk.
    /// </summary>
    readonly object _gate = new();
    readonly List<string> _lines = new();
    bool _loaded;
    readonly string _file;

    public WheelConnectLog(string file)
    {
        _file = file;
        // папка должна существовать до первой записи, иначе журнал тихо не пишется.
        try
        {
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        catch { }
    }

    /// <summary>путь файла: страница показывает где живёт, чтобы не путать.</summary>
    public string File => _file;

    /// <summary>строка журнала: время UTC и текст в одну строку.</summary>
    public static string Format(DateTime utc, string text) =>
        utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        + "  " + (text ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();

    /// <summary>одна попытка или ответ железа: строка журнала.</summary>
    public void Note(string text) => Note(DateTime.UtcNow, text);

    public void Note(DateTime utc, string text)
    {
        // Blank text is dropped before it reaches AppLog or the file.
        if (string.IsNullOrWhiteSpace(text)) return;
        AppLog.Info("BLE", text);
        var line = Format(utc, text);
        lock (_gate)
        {
            EnsureLoaded();
            _lines.Add(line);
            // Trimming waits until 200 extra lines pile up, then cuts back to MaxLines, so the
            // list is not shifted on every note. For example, at 2201 lines the oldest 201 go and
            // 2000 remain.
            if (_lines.Count > MaxLines + 200) _lines.RemoveRange(0, _lines.Count - MaxLines);
            // The whole list is rewritten on each note. A failed write is ignored and the lines
            // stay in memory, so the next successful write includes them.
            SaveLocked();
        }
    }

    /// <summary>черта-разделитель между попытками.</summary>
    public void NoteAttempt(DateTime utc, string what) => Note(utc, "──────── " + what);

    public IReadOnlyList<string> Tail(int n)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // An n larger than the count returns every line. A zero or negative n returns an empty
            // list.
            return n <= 0 || _lines.Count == 0
                ? Array.Empty<string>()
                : _lines.Skip(Math.Max(0, _lines.Count - n)).ToList();
        }
    }

    /// <summary>последние n строк одним текстом.</summary>
    public string TailText(int n) => string.Join("\n", Tail(n));

    public string Text()
    {
        lock (_gate)
        {
            EnsureLoaded();
            return string.Join("\n", _lines);
        }
    }

    public int Count
    {
        get { lock (_gate) { EnsureLoaded(); return _lines.Count; } }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _lines.Clear();
            // Setting the flag here stops a later EnsureLoaded from reading back a file whose
            // delete failed.
            _loaded = true;
            try { if (System.IO.File.Exists(_file)) System.IO.File.Delete(_file); } catch { }
        }
    }

    /// <summary>
    /// The caller must hold _gate. The file is read at most once, and the flag is set first so a
    /// failed read is not retried.
    /// </summary>
    void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!System.IO.File.Exists(_file)) return;
            foreach (var l in System.IO.File.ReadAllLines(_file, Encoding.UTF8))
                if (l.Length > 0) _lines.Add(l);
            // A file longer than MaxLines is cut to its newest lines on load. A read error leaves
            // the log empty instead of half loaded.
            if (_lines.Count > MaxLines) _lines.RemoveRange(0, _lines.Count - MaxLines);
        }
        catch { _lines.Clear(); }
    }

    void SaveLocked()
    {
        try { System.IO.File.WriteAllLines(_file, _lines, Encoding.UTF8); } catch { }
    }
}
