/*
 * Records a wheel session as numbered text parts in one directory. Start writes a header with the
 * device, identity lines and service tree. The writers then append semicolon-separated rows to an
 * in-memory buffer, each stamped with milliseconds since Start. All live state sits behind one
 * lock. The buffer reaches disk through FlushLocked: on Start, Mark and Stop, on an explicit
 * Flush, or once frames push it past 32 KB. Repeated write failures close the part and raise
 * Failed. Listing, zip export and deletion work on the files in the directory, not on the open
 * part.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

// Запись обмена с колесом в текстовый лог частями (.snf): кадры (F), GPS, метки, заметки,
// сигнал, датчики телефона, ШИМ у предела и выжимка декодирования.
public sealed class WheelSniffLog
{
    public const string Ext = ".snf";
    public const string FormatVersion = "2";
    /// <summary>Журнал подключений — вне DeleteAll; попадает в zip-экспорт.</summary>
    public const string ConnectJournalName = "connect-journal.txt";
    readonly string _dir;
    readonly object _gate = new object();
    /// <summary>
    /// Holds rows not yet on disk; it is cleared only after a successful append, so rows survive a
    /// transient write failure and are retried on the next flush.
    /// </summary>
    readonly StringBuilder _buf = new StringBuilder();
    /// <summary>
    /// Doubles as the recording flag: null means no part is open, and every writer returns early.
    /// </summary>
    string? _file;
    DateTime _startUtc;
    /// <summary>
    /// Frame and payload-byte counters cover only F rows since the last Start; Start resets both.
    /// </summary>
    int _frames;
    long _bytes;
    int _part;

    public bool IsRecording
    {
        get { lock (_gate) return _file != null; }
    }
    /// <summary>Последняя ошибка записи.</summary>
    public string LastError
    {
        get { lock (_gate) return _lastError; }
    }
    string _lastError = "";
    string _startAddr = "";

    public int Frames
    {
        get { lock (_gate) return _frames; }
    }
    public long PayloadBytes
    {
        get { lock (_gate) return _bytes; }
    }
    public int Part
    {
        get { lock (_gate) return _part; }
    }
    public string? CurrentFile
    {
        get { lock (_gate) return _file; }
    }
    public string Dir => _dir;
    public string StartedAddress
    {
        // Returns empty once the part is closed, even though _startAddr still holds the last
        // address.
        get { lock (_gate) return _file == null ? "" : _startAddr; }
    }

    // Стоп-детектор записи: после WriteFailLimit провалов подряд запись останавливается
    // и наружу уходит Failed — иначе запись молча висит.
    /// <summary>Подряд провалов записи до остановки.</summary>
    public const int WriteFailLimit = 5;
    public event Action<string>? Failed;
    /// <summary>
    /// Counts consecutive failed flushes; any successful append resets it to zero.
    /// </summary>
    int _writeFails;

    /// <summary>Момент последнего кадра (по NowUtc); default, если запись не идёт.</summary>
    public DateTime LastFrameUtc
    { get { lock (_gate) return _file != null ? _lastFrameUtc : default(DateTime); } }
    DateTime _lastFrameUtc;
    /// <summary>
    /// Used only for LastFrameUtc; row timestamps come from DateTime.UtcNow, so replacing this
    /// clock does not shift t_ms.
    /// </summary>
    public Func<DateTime> NowUtc { get; set; } = () => DateTime.UtcNow;

    public const string PwmNearHeader = "P=ШИМ у предела";

    public WheelSniffLog(string dir)
    {
        _dir = dir;
        // A failure here is ignored; later appends then fail and feed the write-failure counter.
        try { Directory.CreateDirectory(_dir); } catch { }
    }

    public string? Start(string? deviceName, string? deviceAddr, string? gattTree, string appVersion,
        IReadOnlyList<string>? identity = null)
    {
        lock (_gate)
        {
            // A second Start while recording returns the open file and leaves its counters
            // untouched.
            if (_file != null) return _file;
            // Continues after the highest -pNN already in the directory, e.g. parts ending -p03
            // and -p07 give part 8.
            _part = NextPartNumber();
            _startUtc = DateTime.UtcNow;
            _frames = 0;
            _bytes = 0;
            _startAddr = deviceAddr ?? "";
            // Seeded with the start time, so LastFrameUtc measures from Start until the first
            // frame arrives.
            _lastFrameUtc = NowUtc();
            var name = $"wheel-{_startUtc:yyyyMMdd-HHmmss}-p{_part:00}{Ext}";
            _file = Path.Combine(_dir, name);
            _buf.Clear();
            _buf.Append("#EUC-SNIFF ").Append(FormatVersion).Append('\n');
            _buf.Append("#format ").Append(FormatVersion).Append('\n');
            _buf.Append("#app ").Append(Sanitize(appVersion)).Append('\n');
            _buf.Append("#part ").Append(_part).Append('\n');
            _buf.Append("#started ").Append(_startUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")).Append('\n');
            // Sanitize keeps each header value on one line and turns ';' into ',' so it cannot add
            // columns.
            _buf.Append("#device name=").Append(Sanitize(deviceName)).Append(" addr=").Append(Sanitize(deviceAddr)).Append('\n');
            if (identity != null)
                foreach (var line in identity)
                    if (!string.IsNullOrEmpty(line)) _buf.Append(Sanitize(line)).Append('\n');
            _buf.Append("#gatt\n");
            // CR is stripped and blank lines are dropped, so each non-empty tree line becomes one
            // "#  " line.
            foreach (var gl in (gattTree ?? "").Replace("\r", "").Split('\n'))
                if (gl.Length > 0) _buf.Append("#  ").Append(Sanitize(gl)).Append('\n');
            _buf.Append("#end-gatt\n");
            _buf.Append("#columns t_ms;kind;...   F=кадр(uuid;hex) G=gps(lat;lon;kmh;acc) E=метка N=заметка R=сигнал(дБм) I=датчики телефона за секунду(n;wob_mg;rot_mrad;rotj_mrad) P=ШИМ у предела(pwm)\n");
            // The header is flushed at once, so the file appears on disk at Start even if no frame
            // ever arrives.
            FlushLocked();
            return _file;
        }
    }

    public void Frame(string charUuid, byte[] data)
    {
        // Null or empty payloads are dropped before the lock, so they neither count as frames nor
        // refresh LastFrameUtc.
        if (data == null || data.Length == 0) return;
        lock (_gate)
        {
            if (_file == null) return;
            _frames++;
            _bytes += data.Length;
            _lastFrameUtc = NowUtc();
            _buf.Append(Elapsed()).Append(";F;").Append(Sanitize(charUuid)).Append(';').Append(Hex(data)).Append('\n');
            // Only frames trigger a size-based flush; GPS, signal, note, sensor and decode rows
            // wait for the next flush of any kind.
            if (_buf.Length > 32 * 1024) FlushLocked();
        }
    }

    public void Gps(double lat, double lon, double? speedKmh, double? accuracyM)
    {
        lock (_gate)
        {
            if (_file == null) return;
            // Invariant culture always gives a dot decimal, which never clashes with ';'. A null
            // speed or accuracy leaves an empty field, e.g. "12;G;1.500000;2.250000;;4.0".
            _buf.Append(Elapsed()).Append(";G;").Append(lat.ToString("F6", CultureInfo.InvariantCulture)).Append(';')
                .Append(lon.ToString("F6", CultureInfo.InvariantCulture)).Append(';')
                .Append(speedKmh?.ToString("F1", CultureInfo.InvariantCulture) ?? "").Append(';')
                .Append(accuracyM?.ToString("F1", CultureInfo.InvariantCulture) ?? "").Append('\n');
        }
    }

    public void Mark(string label)
    {
        lock (_gate)
        {
            if (_file == null) return;
            _buf.Append(Elapsed()).Append(";E;").Append(Sanitize(label)).Append('\n');
            // Marks are flushed immediately, unlike the other row kinds.
            FlushLocked();
        }
    }

    public void Rssi(int dbm)
    {
        lock (_gate)
        {
            if (_file == null) return;
            _buf.Append(Elapsed()).Append(";R;").Append(dbm).Append('\n');
        }
    }

    public void Note(string text)
    {
        lock (_gate)
        {
            if (_file == null) return;
            _buf.Append(Elapsed()).Append(";N;").Append(Sanitize(text)).Append('\n');
        }
    }

    /// <summary>Датчики телефона за секунду — строка «I».
    /// t = текущее время части − возраст сэмпла (не меньше нуля).</summary>
    public void Imu(ImuSecond s)
    {
        lock (_gate)
        {
            if (_file == null) return;
            // Rows are back-dated by the sample's age, with both the age and the result clamped at
            // zero. At 10000 ms elapsed, an age of 1500 gives 8500 and an age of 12000 gives 0.
            var t = Math.Max(0, ElapsedMs() - Math.Max(0, s.AgeMs));
            _buf.Append(t).Append(";I;").Append(s.N).Append(';').Append(s.WobMg).Append(';')
                .Append(s.RotMrad).Append(';').Append(s.RotJMrad).Append('\n');
        }
    }

    /// <summary>Точный момент пересечения ШИМ предела.</summary>
    public void PwmNear(double pwm)
    {
        lock (_gate)
        {
            if (_file == null || double.IsNaN(pwm)) return;
            _buf.Append(Elapsed()).Append(";P;")
                .Append((int)Math.Round(Math.Min(100, Math.Abs(pwm))))
                .Append('\n');
        }
    }

    /// <summary>Запись «D»: выжимка из живого декодирования — строка без префикса «D;».</summary>
    public void Decoded(string csv)
    {
        lock (_gate)
        {
            // Decoded rows refresh LastFrameUtc just as frames do; csv is appended without
            // Sanitize, so any newline or ';' in it goes into the file as is.
            if (_file == null || string.IsNullOrEmpty(csv)) return;
            _lastFrameUtc = NowUtc();
            _buf.Append(Elapsed()).Append(";D;").Append(csv).Append('\n');
        }
    }

    /// <summary>Завершить часть: финальный FlushLocked (всё на диске), сброс _file под локом.
    /// Повторный вызов ничего не делает: _file уже null.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_file == null) return;
            // This closing note records the part's frame count before the final flush.
            _buf.Append(Elapsed()).Append(";N;конец части, кадров ").Append(_frames).Append('\n');
            FlushLocked();
            _file = null;
        }
    }

    /// <summary>Принудительно сбросить буфер на диск (без закрытия).</summary>
    public void Flush() { lock (_gate) FlushLocked(); }

    public string[] Files()
    {
        try
        {
            // Only .snf parts are listed, so the journal and zips are excluded. The name pattern
            // makes ordinal order follow start time.
            var arr = Directory.GetFiles(_dir, "*.snf");
            Array.Sort(arr, StringComparer.Ordinal);
            return arr;
        }
        catch { return Array.Empty<string>(); }
    }

    public long TotalBytes()
    {
        long b = 0;
        foreach (var f in Files()) { try { b += new FileInfo(f).Length; } catch { } }
        return b;
    }

    /// <summary>Собрать zip-экспорт (FileStream(CreateNew) + ZipArchive; нечего упаковать — null).</summary>
    public string? ExportZip(DateTime? sinceUtc = null)
    {
        var files = Files();
        if (sinceUtc is { } since)
            files = files.Where(f => {
                // A five-second margin keeps parts whose last write fell just before sinceUtc.
                try { return File.GetLastWriteTimeUtc(f) >= since.AddSeconds(-5); }
                catch { return false; }
            }).ToArray();
        var journal = Path.Combine(_dir, ConnectJournalName);
        bool hasJournal = false;
        try { hasJournal = File.Exists(journal); } catch { }
        bool hasCrash = false;
        try { hasCrash = File.Exists(Path.Combine(_dir, CrashCatcher.FileName)); } catch { }
        // Returns null when there are no parts, no journal and no crash file to pack.
        if (files.Length == 0 && !hasJournal && !hasCrash) return null;
        // Any failure creating the folder, stream or archive returns null instead of a path.
        try
        {
            var outDir = Path.Combine(_dir, "zip");
            Directory.CreateDirectory(outDir);
            var name = $"euc-sniff-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
            var path = Path.Combine(outDir, name);
            // Removing an archive from the same second first lets CreateNew succeed instead of
            // throwing.
            if (File.Exists(path)) File.Delete(path);
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var za = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // A part that cannot be read is skipped, so one bad file does not abort the
                // archive.
                foreach (var f in files) { try { za.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal); } catch { } }
                if (hasJournal) try { za.CreateEntryFromFile(journal, ConnectJournalName, CompressionLevel.Optimal); } catch { }
                try
                {
                    var crash = Path.Combine(_dir, CrashCatcher.FileName);
                    if (File.Exists(crash)) za.CreateEntryFromFile(crash, CrashCatcher.FileName, CompressionLevel.Optimal);
                }
                catch { }
            }
            return path;
        }
        catch { return null; }
    }

    public int DeleteAll()
    {
        int n = 0;
        // Recording is closed under the lock without a final flush, so unsaved rows are discarded
        // and later writers return early instead of recreating a deleted file.
        lock (_gate) { _file = null; _buf.Clear(); }
        foreach (var f in Files()) { try { File.Delete(f); n++; } catch { } }
        try
        {
            var z = Path.Combine(_dir, "zip");
            if (Directory.Exists(z)) foreach (var f in Directory.GetFiles(z, "*.zip")) { try { File.Delete(f); } catch { } }
        }
        catch { }
        // The count covers deleted parts only, not zip archives.
        return n;
    }

    /// <summary>
    /// Produces two uppercase hex digits per byte with no separators, e.g. {0x0A, 0xFF} gives
    /// "0AFF"; null or empty gives "".
    /// </summary>
    public static string Hex(byte[]? d)
    {
        if (d == null || d.Length == 0) return "";
        var sb = new StringBuilder(d.Length * 2);
        foreach (var b in d) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    public static byte[]? ParseHex(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new StringBuilder();
        // Every "0x" is removed case-insensitively, and spaces, '-', ':' and ',' are skipped. Any
        // other non-hex character rejects the input. "0x0A, ff" gives {0x0A, 0xFF}, while "ABC"
        // fails the even-length check.
        foreach (var ch in s.Replace("0x", "", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.IsHexDigit(ch)) { sb.Append(ch); continue; }
            if (ch == ' ' || ch == '-' || ch == ':' || ch == ',') continue;
            return null;
        }
        if (sb.Length == 0 || sb.Length % 2 != 0) return null;
        var r = new byte[sb.Length / 2];
        for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(sb.ToString(i * 2, 2), 16);
        return r;
    }

    /// <summary>
    /// Row time is whole milliseconds since Start, read from the system clock.
    /// </summary>
    long ElapsedMs() => (long)(DateTime.UtcNow - _startUtc).TotalMilliseconds;
    string Elapsed() => ElapsedMs().ToString();

    /// <summary>Номер части: следующий за максимальным -pNN в каталоге.</summary>
    int NextPartNumber()
    {
        int max = 0;
        foreach (var f in Files())
        {
            var stem = Path.GetFileNameWithoutExtension(f);
            var i = stem.LastIndexOf("-p", StringComparison.Ordinal);
            // Names with no numeric tail after the last "-p" are ignored; with no parts at all,
            // numbering starts at 1.
            if (i >= 0 && int.TryParse(stem.Substring(i + 2), out var n) && n > max) max = n;
        }
        return max + 1;
    }

    void FlushLocked()
    {
        // Does nothing when no part is open or nothing is buffered.
        if (_file == null || _buf.Length == 0) return;
        // AppendAllText opens and closes the file on each flush, so no handle stays open between
        // flushes. UTF-8 without BOM keeps the first line starting with '#'.
        try { File.AppendAllText(_file, _buf.ToString(), Utf8NoBom); _buf.Clear(); _writeFails = 0; }
        catch (Exception ex)
        {
            _writeFails++;
            // Below the limit the buffer is kept, so the next flush retries every row. On the
            // fifth straight failure the buffer is dropped and the part is closed.
            if (_writeFails < WriteFailLimit) return;
            _lastError = "лог не пишется: " + ex.GetType().Name + " — запись остановлена";
            _buf.Clear();
            _file = null;
            // The handler runs while the lock is held, and its exceptions are swallowed so the
            // logger's state stays consistent.
            var handler = Failed;
            if (handler != null) { try { handler(_lastError); } catch { } }
        }
    }

    /// <summary>
    /// Replaces CR and LF with spaces and ';' with ',' so one value cannot break a row or add a
    /// column; null gives "".
    /// </summary>
    static string Sanitize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch == '\n' || ch == '\r') sb.Append(' ');
            else if (ch == ';') sb.Append(',');
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
}

/// <summary>
/// Известное колесо из памяти.
/// </summary>
public sealed class KnownWheel
{
    /// <summary>
    /// The JSON names are the persisted keys, so changing them stops data already stored under them
    /// from loading.
    /// </summary>
    [JsonPropertyName("addr")] public string Address { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>Свой ник владельца.</summary>
    [JsonPropertyName("nick")] public string Nick { get; set; } = "";
    /// <summary>Ник если задан, иначе имя, иначе адрес.</summary>
    [JsonIgnore] public string Title
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Nick)) return Nick;
            // A whitespace-only nick or name counts as missing; the fallback is Address even when
            // that is empty.
            return string.IsNullOrWhiteSpace(Name) ? Address : Name;
        }
    }
    [JsonPropertyName("count")] public int Connects { get; set; }
    /// <summary>Может ли приложение подключаться к нему само.</summary>
    [JsonPropertyName("auto")] public bool Auto { get; set; } = true;
    [JsonPropertyName("seen")] public string LastSeenUtc { get; set; } = "";
}
