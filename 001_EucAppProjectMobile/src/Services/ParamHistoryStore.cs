using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// ParamHistoryStore — дневная история ~35 параметров SWStandard КОЛЕСА для графиков осциллограф-режима.
/// Формат EPH1: заголовок «EPH1» + u32 LE размер записи, далее записи [i64 unixMs][35*f32] = 148 Б.
/// Потерю хвоста записи допускаем. Жёсткий потолок 52428800 = 50*1024*1024 (ТЗ).</summary>
public sealed class ParamHistoryStore
{
    /// <summary>
    /// Files are named by the UTC day of the last pending sample, so one batch that spans midnight
    /// lands whole in the later day's file.
    /// </summary>
    public const string Magic = "EPH1";
    /// <summary>
    /// A reader skips any file whose magic or stored record size differs, so changing the sample
    /// layout makes older files unreadable rather than misparsed.
    /// </summary>
    public const int HeaderSize = 4 + 4; // "EPH1" + u32 LE размер записи
    public const string FilePrefix = "ph-";
    /// <summary>
    /// The ring answers live and recent ranges from memory; 1200 samples is also the cap on the
    /// unflushed queue.
    /// </summary>
    public const int CacheKeep = 1200;
    /// <summary>
    /// Samples reach disk in batches of five, so up to four can be lost if the app dies before
    /// Flush.
    /// </summary>
    public const int FlushEvery = 5;

    private readonly object _gate = new();
    private readonly string _dir;

    private string? _openFile;
    private FileStream? _fs;
    private long _fileLen;

    private readonly Queue<ParamSample> _cache = new();
    private readonly List<ParamSample> _pending = new();
    private readonly float[] _buf = new float[ParamSample.FieldCount];
    private byte[] _batch = new byte[FlushEvery * ParamSample.RecordSize];

    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly byte[] HeaderBytes =
        { (byte)'E', (byte)'P', (byte)'H', (byte)'1', (byte)ParamSample.RecordSize, 0, 0, 0 };

    public ParamHistoryStore(string dir)
    {
        _dir = dir ?? "";
        try { if (_dir.Length > 0) Directory.CreateDirectory(_dir); } catch { }
    }

    public string Dir => _dir;
    public string? LastError { get; private set; }

    public static string FileName(DateTime dayUtc) =>
        FilePrefix + dayUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".bin";

    /// <summary>Граф читает и прошлое, и live. MinValue — без нижней границы; время до эпохи даёт 0.</summary>
    public static long ToUnixMs(DateTime utc)
    {
        // MinValue stands for an open lower bound, so every stored timestamp compares as later.
        if (utc == DateTime.MinValue) return long.MinValue;
        long ms = (long)(new DateTime(utc.Ticks, DateTimeKind.Utc) - Epoch).TotalMilliseconds;
        // Times before the epoch clamp to 0, and Append drops any sample at 0 or below, so they
        // are never stored.
        return ms < 0 ? 0 : ms;
    }

    /// <summary>Дозаписать сэмплу: в кольцо осциллографа и в очередь дня. flush — FlushEvery штук.</summary>
    public void Append(in ParamSample s)
    {
        // Timestamps of zero or less are also what the reader skips, so they are never written.
        if (s.UnixMs <= 0) return;
        lock (_gate)
        {
            _cache.Enqueue(s);
            while (_cache.Count > CacheKeep) _cache.Dequeue();
            _pending.Add(s);
            // This drops the oldest unwritten sample only when writes keep failing, so the queue
            // stays bounded.
            if (_pending.Count > CacheKeep) _pending.RemoveAt(0); // страховка: день не растёт бесконечно
            if (_pending.Count >= FlushEvery) WritePendingLocked();
        }
    }

    /// <summary>Принудительно дописать буфер в файл (вызывать при закрытии осциллографа).</summary>
    public void Flush() { lock (_gate) WritePendingLocked(); }

    public int PendingCount { get { lock (_gate) return _pending.Count; } }
    public int CacheCount { get { lock (_gate) return _cache.Count; } }

    private void WritePendingLocked()
    {
        // An empty queue still flushes the open stream, so Flush after a close pushes buffered
        // bytes to disk.
        if (_pending.Count == 0) { try { _fs?.Flush(); } catch { } return; }
        string? file = null;
        long prevLen = 0;
        bool wroteBytes = false;
        try
        {
            long lastMs = _pending[^1].UnixMs;
            file = Path.Combine(_dir, FileName(Epoch.AddMilliseconds(lastMs)));
            if (!string.Equals(file, _openFile, StringComparison.Ordinal))
            {
                CloseLocked();
                Directory.CreateDirectory(_dir);
                _fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
                _openFile = file;
                _fileLen = _fs.Length;
                // prevLen is the length before this batch, the point to truncate back to if the
                // write fails.
                prevLen = _fileLen;
                if (_fileLen == 0)
                {
                    // A new or empty file gets its header first, so its records start at byte 8.
                    _fs.Write(HeaderBytes, 0, HeaderSize);
                    _fileLen = HeaderSize;
                    prevLen = _fileLen;
                }
            }
            else prevLen = _fileLen;

            // From here on a failure may have left a partial record, so the catch must trim the
            // file.
            wroteBytes = true;
            int n = SerializeLocked();
            _fs!.Write(_batch, 0, n); // Write ВСЕГДА целый > Flush(false): байты в ядре, хвост кадра не рвется
            _fs.Flush();
            // The length is tracked here rather than re-read from the stream, and it is the base
            // for the next truncation.
            _fileLen = prevLen + n;
            _pending.Clear();
        }
        catch (Exception ex)
        {
            LastError = ex.GetType().Name;
            CloseLocked();
            // запись могла встать на середине кадра: грызущий потом следил бы за рваным хвостом кадра
            if (wroteBytes && !TruncateLocked(file, prevLen)) _pending.Clear(); // не размножать дубли
        }
    }

    /// <summary>Сериализовать очередь: [i64 LE unixMs][140 Б полей, 4 Б на параметр со знаком] = 148 Б.</summary>
    private int SerializeLocked()
    {
        // Each record is 8 bytes of time plus 4 per field; the buffer grows to at least twice its
        // size to avoid regrowing every time.
        int need = _pending.Count * ParamSample.RecordSize;
        if (_batch.Length < need) _batch = new byte[Math.Max(need, _batch.Length * 2)];
        int o = 0;
        foreach (var s in _pending)
        {
            BitConverter.TryWriteBytes(_batch.AsSpan(o, 8), s.UnixMs);
            s.Fill(_buf);
            // BitConverter writes in machine byte order, and the reader uses the same order.
            for (int i = 0; i < _buf.Length; i++) BitConverter.TryWriteBytes(_batch.AsSpan(o + 8 + 4 * i, 4), _buf[i]);
            o += ParamSample.RecordSize;
        }
        return o;
    }

    /// <summary>Вернуть длину файла к границе записи. На ошибке false: вызов отдает LastError, файл не трогает.</summary>
    private bool TruncateLocked(string? file, long len)
    {
        try
        {
            if (!File.Exists(file)) return true; // закрытие от следующей записи уже срезало хвост до целого
            using var u = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.Read); // своя голова, не будит запись
            // Cutting back to prevLen leaves the file ending on a whole record, which the reader
            // needs.
            if (u.Length != len) u.SetLength(len);
            return true;
        }
        catch (Exception ex) { LastError = ex.GetType().Name; return false; }
    }

    private void CloseLocked()
    {
        try { _fs?.Dispose(); } catch { }
        _fs = null;
        _openFile = null;
    }

    /// <summary>Записи за [fromUtc..toUtc]. Пока запрошенное начало не старше кольца,
    /// всё берется из кольца; так же и «Live».
    /// ВАЖНО: сверять _cache.Peek(), а не LastOrDefault. Кольцо режет по 1200 голове.</summary>
    public List<ParamSample> ReadRange(DateTime fromUtc, DateTime toUtc)
    {
        long from = ToUnixMs(fromUtc), to = ToUnixMs(toUtc);
        lock (_gate)
        {
            var list = new List<ParamSample>();
            // The oldest ring entry (Peek) decides: if it is no later than from, the ring alone
            // covers the range and no disk read is needed.
            if (_cache.Count > 0 && _cache.Peek().UnixMs <= from)
            {
                foreach (var s in _cache) if (s.UnixMs >= from && s.UnixMs <= to) list.Add(s);
                return list;
            }
            // Days are taken from the Date part of the inputs, so they must be UTC to match the
            // file names.
            foreach (var d in DaysBetween(fromUtc, toUtc))
                ReadFileLocked(Path.Combine(_dir, FileName(d)), from, to, list);
            // Unflushed samples are added from memory; once the final sort runs they appear in
            // time order.
            foreach (var s in _pending) if (s.UnixMs >= from && s.UnixMs <= to) list.Add(s); // несброшенный буфер = память, не чужой незакрытый диск
            list.Sort((a, b) => a.UnixMs.CompareTo(b.UnixMs));
            return list;
        }
    }

    private static IEnumerable<DateTime> DaysBetween(DateTime fromUtc, DateTime toUtc)
    {
        var d = fromUtc.Date; var end = toUtc.Date;
        while (d <= end) { yield return d; d = d.AddDays(1); }
    }

    /// <summary>Читает EPH1: заголовок [4]магия + u32 размер записи; записи фиксированные, недочитанный хвост
    /// обрывает чтение. Не EPH1 или другой размер записи — файл пропускаем.</summary>
    private void ReadFileLocked(string file, long fromMs, long toMs, List<ParamSample> into)
    {
        try
        {
            if (!File.Exists(file)) return;
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var hdr = new byte[8];
            // A header shorter than 8 bytes or with the wrong magic means the file is skipped
            // without error.
            if (fs.Read(hdr, 0, 8) != 8 || hdr[0] != 'E' || hdr[1] != 'P' || hdr[2] != 'H' || hdr[3] != '1') return;
            if (BitConverter.ToUInt32(hdr, 4) != ParamSample.RecordSize) return;

            var rec = new byte[ParamSample.RecordSize];
            var f = new float[ParamSample.FieldCount];
            var body = new byte[ParamSample.RecordSize - 8];
            while (true)
            {
                int got = 0;
                while (got < rec.Length)
                {
                    int c = fs.Read(rec, got, rec.Length - got);
                    if (c <= 0) break;
                    got += c;
                }
                // A partial last record, such as one torn by a crash, ends reading, and the whole
                // records before it are kept.
                if (got < rec.Length) return;
                long tsMs = BitConverter.ToInt64(rec, 0);
                // Zeroed records are skipped and reading goes on to the next one.
                if (tsMs <= 0) continue;
                Buffer.BlockCopy(rec, 8, body, 0, body.Length);
                for (int i = 0; i < f.Length; i++) f[i] = BitConverter.ToSingle(body, 4 * i);
                if (tsMs < fromMs || tsMs > toMs) continue;
                into.Add(ParamSample.From(tsMs, f));
            }
        }
        catch (Exception ex) { LastError = ex.GetType().Name; }
    }

    /// <summary>Удалить старше maxDays, затем при суммарно > maxBytes резать по старшим датам.
    /// Потолок 50 МиБ = 50*1024*1024 = 52428800.</summary>
    public int Prune(DateTime nowUtc, int maxDays = 30, long maxBytes = 52428800L)
    {
        lock (_gate)
        {
            int removed = 0;
            try
            {
                var today = nowUtc.Date;
                // A negative maxDays counts as 0; with maxDays 30 on the 31st, files dated the 1st
                // or earlier are deleted.
                var cut = today.AddDays(-Math.Max(0, maxDays));

                var files = ListFilesLocked();
                foreach (var (path, day, _) in files)
                {
                    // Today's file is never removed by age, even when maxDays is 0.
                    if (day >= today || day >= cut) continue;
                    if (DeleteLocked(path)) removed++;
                }

                files = ListFilesLocked();
                long total = 0;
                foreach (var x in files) total += x.len;
                var byDay = new List<(string path, DateTime day, long len)>(files);
                // When over the size cap, the oldest days are deleted first until the total fits;
                // today's file is kept even if the cap is still exceeded.
                foreach (var (path, day, len) in byDay.OrderBy(f => f.day))
                {
                    if (total <= maxBytes) break;
                    if (day >= today) continue;
                    if (DeleteLocked(path)) { removed++; total -= len; }
                }
            }
            catch (Exception ex) { LastError = ex.GetType().Name; }
            return removed;
        }
    }

    public long TotalBytes()
    { lock (_gate) { long t = 0; foreach (var x in ListFilesLocked()) t += x.len; return t; } }

    public IReadOnlyList<(string path, DateTime day, long len)> Files()
    { lock (_gate) return ListFilesLocked(); }

    private List<(string path, DateTime day, long len)> ListFilesLocked()
    {
        var outp = new List<(string path, DateTime day, long len)>();
        try
        {
            if (!Directory.Exists(_dir)) return outp;
            foreach (var f in Directory.EnumerateFiles(_dir, FilePrefix + "*.bin"))
            {
                string name = Path.GetFileName(f);
                // Only names shaped "ph-" plus 8 digits plus ".bin" count, which is 15 characters.
                if (name.Length != FilePrefix.Length + 8 + 4) continue;
                if (!DateTime.TryParseExact(name.Substring(FilePrefix.Length, 8), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
                long len = 0;
                // An unreadable length counts as 0, so such a file never triggers size pruning.
                try { len = new FileInfo(f).Length; } catch { }
                outp.Add((f, d, len));
            }
        }
        catch (Exception ex) { LastError = ex.GetType().Name; }
        return outp;
    }

    private bool DeleteLocked(string path)
    {
        try
        {
            // The open stream is closed first so the delete is not blocked; the next write reopens
            // a new file.
            if (string.Equals(path, _openFile, StringComparison.Ordinal)) CloseLocked();
            File.Delete(path);
            return true;
        }
        catch (Exception ex) { LastError = ex.GetType().Name; return false; }
    }
}
