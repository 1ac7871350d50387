using EucAppProject.Mobile;
using EucAppProject.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// Записывает падения приложения в файл: полное исключение с вложенными и
    /// последние действия перед сбоем. Запись дублируется в журнал <see cref="AppLog"/>.
    /// </summary>
    public static class CrashCatcher
    {
        /// <summary>
        /// The file name is fixed under the directory given to Init. Path, Write and Delete all
        /// build the same full path.
        /// </summary>
        public const string FileName = "crash-report.txt";

        /// <summary>Крошек в памяти: сколько последних действий держим на случай, если упадёт.</summary>
        public const int Breadcrumbs = 24;

        /// <summary>Потолок файла: при превышении остаётся хвост с последними сбоями.</summary>
        public const int MaxBytes = 131072;
        /// <summary>
        /// Null until Init. Write then does nothing and Path returns null.
        /// </summary>
        static string _dir;

        /// <summary>Сколько кадров стека берём в отпечаток сбоя.</summary>
        public const int DigestFrames = 10;

        public static void Init(string dir, string appVersion)
        {
            // Under the lock, so Write never sees a directory without its version. A null version
            // becomes empty.
            lock (_gate) { _dir = dir; _version = appVersion ?? ""; }
        }

        /// <summary>Путь файла; null — до Init.</summary>
        public static string Path => _dir is null ? null : System.IO.Path.Combine(_dir, FileName);

        /// <summary>Запомнить действие; одна строка, без имён и адресов.</summary>
        public static void Note(string what)
        {
            if (string.IsNullOrWhiteSpace(what)) return;
            lock (_gate)
            {
                // Local time of day only. The queue is capped at Breadcrumbs (24) by dropping the
                // oldest entries.
                _trail.Enqueue($"{DateTime.Now:HH:mm:ss} {Sanitize(what)}");
                while (_trail.Count > Breadcrumbs) _trail.Dequeue();
            }
        }

        /// <summary>Крошки на этот момент — копией.</summary>
        public static IReadOnlyList<string> Trail()
        {
            // ToArray hands out a snapshot, so callers can enumerate it while Note keeps adding.
            lock (_gate) return _trail.ToArray();
        }

        /// <summary>Очистить.</summary>
        public static void ClearTrail()
        {
            lock (_gate) _trail.Clear();
        }

        /// <summary>Текст одного блока отчёта.</summary>
        public static string Format(Exception ex, string source, string version,
                                    DateTime whenLocal, IReadOnlyList<string> trail)
        {
            var sb = new StringBuilder();
            // Digest, Count, LastReport and Trim all search for this header prefix. Changing its
            // text breaks them.
            sb.Append("======== СБОЙ ").Append(whenLocal.ToString("yyyy-MM-dd HH:mm:ss")).Append(" ========\n");
            sb.Append("версия: ").Append(string.IsNullOrEmpty(version) ? "?" : version).Append('\n');
            sb.Append("источник: ").Append(string.IsNullOrEmpty(source) ? "?" : source).Append('\n');

            if (ex is null)
            {
                // Бывает: система сообщила о сбое без объекта исключения.
                sb.Append("исключение: (пусто — система не отдала объект)\n");
            }
            else
            {
                // Вся цепочка вложенных, не глубже пяти — и на случай зацикленной цепочки.
                int i = 0;
                // The cap of five levels also ends a chain that loops back on itself.
                for (var e = ex; e != null && i < 5; e = e.InnerException, i++)
                {
                    sb.Append(i == 0 ? "исключение: " : "  внутреннее: ")
                      .Append(e.GetType().FullName).Append(": ")
                      .Append(Sanitize(e.Message)).Append('\n');
                    // Stack lines are indented, and blank lines and CR characters are dropped, so
                    // the report keeps one line per frame.
                    if (e.StackTrace is { Length: > 0 } st)
                    {
                        foreach (var ln in st.Split('\n'))
                        {
                            var t = ln.TrimEnd('\r');
                            if (t.Length > 0) sb.Append("    ").Append(t).Append('\n');
                        }
                    }
                }
            }

            sb.Append("что делали перед этим:\n");
            if (trail is null || trail.Count == 0) sb.Append("    (крошек нет)\n");
            else foreach (var c in trail) sb.Append("    ").Append(c).Append('\n');
            sb.Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Записать падение в журнал и в файл. Только для необработанных сбоев.
        /// </summary>
        public static void Write(Exception ex, string source)
        {
            // Сначала — в журнал.
            try { AppLog.Error("APP", "ПАДЕНИЕ: " + source, ex); AppLog.Flush(); }
            catch { }

            // Copies are taken under the lock, then the file is written outside it, so Note is
            // never blocked on disk I/O.
            string dir, version;
            string[] trail;
            lock (_gate)
            {
                dir = _dir; version = _version;
                trail = _trail.ToArray();
            }
            if (dir is null) return;                       // Init ещё не вызван

            try
            {
                // Creates the directory in case it was removed after Init.
                Directory.CreateDirectory(dir);
                var fp = System.IO.Path.Combine(dir, FileName);
                var block = Format(ex, source, version, DateTime.Now, trail);
                // Дописывать, а не переписывать: два сбоя подряд должны остаться оба.
                File.AppendAllText(fp, block, new UTF8Encoding(false));
                // Trimmed after every append, so the file stays near MaxBytes (128 KiB).
                Trim(fp, MaxBytes);
            }
            catch { }                                      // не получилось писать — значит, папка недоступна
        }

        /// <summary>
        /// Урезать файл до хвоста, не разрывая блоков: последние сбои нужнее первых.
        /// </summary>
        public static void Trim(string path, int maxBytes)
        {
            try
            {
                var fi = new FileInfo(path);
                // A missing file, or one already within the limit, is left untouched.
                if (!fi.Exists || fi.Length <= maxBytes) return;
                var text = File.ReadAllText(path);
                // The cut is measured in characters while the limit is in bytes. Cyrillic text
                // takes two bytes per character in UTF-8, so the result is usually well below
                // maxBytes.
                int from = text.Length - maxBytes;
                if (from < 0) from = 0;
                // Хвост начинаем с первого целого блока; если его нет — режем как есть.
                var start = text.IndexOf("======== СБОЙ ", from, StringComparison.Ordinal);
                // Cutting at the next header keeps whole blocks. With no header after the cut, the
                // raw tail is kept.
                var keep = start >= 0 ? text.Substring(start) : text.Substring(from);
                File.WriteAllText(path, keep, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Есть ли отчёт, сколько в нём сбоев и когда записан последний.</summary>
        public static bool HasReport(out DateTime lastUtc, out int count)
        {
            lastUtc = default;
            count = 0;
            try
            {
                var fp = Path;
                if (fp is null || !File.Exists(fp)) return false;
                var text = File.ReadAllText(fp);
                count = Count(text);
                // A file with no crash blocks counts as no report.
                if (count == 0) return false;
                // The file's write time stands in for the last crash time, since each write
                // appends a block.
                lastUtc = File.GetLastWriteTimeUtc(fp);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Отпечаток последнего сбоя в JSON: время, версия, источник, типы исключений и
        /// первые кадры стека — чтобы отличать новый сбой от уже прочитанного.
        /// </summary>
        public static string Digest(string fileText)
        {
            if (string.IsNullOrEmpty(fileText)) return null;
            // Only the last block is read, matching LastReport.
            var first = fileText.LastIndexOf("======== СБОЙ ", StringComparison.Ordinal);
            if (first < 0) return null;

            var stamp = "";
            var version = "";
            var source = "";
            var errors = new List<string>();
            var frames = new List<string>();
            foreach (var raw in fileText.Substring(first).Split('\n'))
            {
                // Trimming removes the indentation of inner-exception and stack lines, so the
                // prefix checks below match them.
                var line = raw.TrimEnd('\r').Trim();
                if (line.StartsWith("======== СБОЙ ", StringComparison.Ordinal))
                {
                    // Начало следующего блока — дальше не читаем.
                    if (stamp.Length > 0) break;
                    stamp = line.Substring(14).Replace("========", "").Trim();
                }
                else if (line.StartsWith("версия: ", StringComparison.Ordinal)) version = line.Substring(8);
                else if (line.StartsWith("источник: ", StringComparison.Ordinal)) source = line.Substring(10);
                else if (line.StartsWith("исключение: ", StringComparison.Ordinal)
                      || line.StartsWith("внутреннее: ", StringComparison.Ordinal))
                {
                    // Из «исключение: тип: сообщение» берём только тип.
                    var body = line.Substring(line.IndexOf(": ", StringComparison.Ordinal) + 2);
                    // Keeps the type only, so two crashes differing only in message give the same
                    // digest.
                    var c2 = body.IndexOf(": ", StringComparison.Ordinal);
                    errors.Add(c2 >= 0 ? body.Substring(0, c2) : body);
                }
                else if (line.StartsWith("at ", StringComparison.Ordinal) && frames.Count < DigestFrames)
                    frames.Add(line.Length > 200 ? line.Substring(0, 200) : line);
                else if (line.StartsWith("что делали перед этим:", StringComparison.Ordinal)) break;
            }

            // Stack frame lines are capped at DigestFrames entries and 200 characters each, which
            // keeps the digest small.
            return JsonSerializer.Serialize(new { stamp, version, source, errors, frames }, AppLogEntry.Json);
        }

        /// <summary>Сколько блоков сбоев в тексте.</summary>
        public static int Count(string fileText)
        {
            if (string.IsNullOrEmpty(fileText)) return 0;
            int n = 0, at = 0;
            const string mark = "======== СБОЙ ";
            while ((at = fileText.IndexOf(mark, at, StringComparison.Ordinal)) >= 0)
            {
                n++;
                // Moves past the whole mark, so matches never overlap.
                at += mark.Length;
            }
            return n;
        }

        /// <summary>Только последний блок отчёта.</summary>
        public static string LastReport(string fileText)
        {
            if (string.IsNullOrEmpty(fileText)) return "";
            var at = fileText.LastIndexOf("======== СБОЙ ", StringComparison.Ordinal);
            // Text with no header is returned whole.
            return at < 0 ? fileText : fileText.Substring(at);
        }

        /// <summary>Удалить файл отчёта.</summary>
        public static void Delete()
        {
            try { var fp = Path; if (fp is not null && File.Exists(fp)) File.Delete(fp); }
            catch { }
        }

        static string Sanitize(string s)
        {
            var sb = new StringBuilder(s.Length);
            // Line breaks become spaces, so a message stays on one report line and cannot pass for
            // a header line.
            foreach (var ch in s) sb.Append(ch is '\r' or '\n' ? ' ' : ch);
            return sb.ToString();
        }

        private static readonly object _gate = new object();
        private static readonly Queue<string> _trail = new Queue<string>();
        private static string _version = "";
    }
}
