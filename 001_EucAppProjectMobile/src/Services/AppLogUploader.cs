using System.IO.Compression;

namespace EucAppProject.Mobile.Services;

/// <summary>Отправка журнала на сервер пачками целых строк. Файл курсора (upload.json):
/// последний отправленный файл и смещение. Отвергнутые пачки (400/413) пропускаются, при других
/// ошибках отправка повторится в следующий раз. Журнал прежнего аккаунта (orphan.json) уходит
/// пачками с меткой Orphan.<br/>
/// Параметры (отправитель, проверка входа и сети, идентификатор устройства) задаются в Start.</summary>
public static class AppLogUploader
{
    public const int PeriodSec = 600;
    static Timer? _timer;
    static int _busy; // Interlocked: один проход за раз
    static Func<string, string, bool, CancellationToken, Task<int>>? _post;
    static Func<string, string, bool, CancellationToken, Task<int>>? _postGz;
    static readonly AppLogSendRoute _route = new();
    static Func<bool>? _canSend;
    /// <summary>Идентификатор устройства для отправки; без провайдера — пустая строка.
    /// Вызывается перед каждой отправкой.</summary>
    public static Func<string>? DeviceIdProvider;
    public const int LogoutFlushSec = 8;
    /// <summary>
    /// This is the journal end position set by deleting the account. Any cursor before it jumps
    /// here so those lines are never sent.
    /// </summary>
    static UploadCursor? _skipTo;

    public static string DeviceId => DeviceIdProvider?.Invoke() ?? "";

    public static void Start(Func<string, string, bool, CancellationToken, Task<int>> post, Func<bool> canSend, Func<string> deviceId,
        Func<string, string, bool, CancellationToken, Task<int>>? postGz = null)
    {
        _post = post;
        _postGz = postGz;
        _canSend = canSend;
        DeviceIdProvider = deviceId;
        // ??= stops a repeated Start from creating a second timer, but the senders are still
        // replaced. The first pass runs after 30 s, then every PeriodSec.
        _timer ??= new Timer(async _ =>
        {
            try { if (canSend()) await RunOnceAsync(); }
            catch (Exception ex) { AppLog.Warn("UPLOAD", $"сбой отправки: {ex.Message}"); }
        }, null, 30_000, PeriodSec * 1000);
    }

    static string CursorPath => Path.Combine(AppLog.Dir, "upload.json");
    static string OrphanPath => Path.Combine(AppLog.Dir, "orphan.json");

    /// <summary>Чтение/запись метки выхода — вызовы из UI (вход/выход) и фона (RunOnceAsync):
    /// под gate'ом <see cref="_orphanGate"/>.</summary>
    static OrphanMark? ReadMark()
    {
        try { return AppLogOrphan.Load(File.Exists(OrphanPath) ? File.ReadAllText(OrphanPath) : null); }
        catch { return null; }
    }
    /// <summary>
    /// Passing null deletes orphan.json, which means there is no mark.
    /// </summary>
    static void WriteMark(OrphanMark? m)
    {
        if (m is null) { if (File.Exists(OrphanPath)) File.Delete(OrphanPath); }
        else File.WriteAllText(OrphanPath, AppLogOrphan.Save(m));
    }
    static readonly object _orphanGate = new();

    /// <summary>Позиция конца журнала (файл + смещение) после сброса буфера.</summary>
    static UploadCursor? JournalEnd()
    {
        // The buffer is flushed first, so the length seen on disk includes every line written so
        // far.
        AppLog.Flush();
        var f = AppLog.Files();
        if (f.Count == 0) return null;
        var last = f[^1];
        return new UploadCursor(Path.GetFileName(last), new FileInfo(last).Length);
    }

    /// <summary>Выход: открывает метку журнала прежнего аккаунта с его владельцем.</summary>
    public static void OnLoggedOut(string? owner)
    {
        try
        {
            lock (_orphanGate) WriteMark(AppLogOrphan.Opened(ReadMark(), owner));
            AppLog.Info("UPLOAD", "выход из аккаунта: неотправленный журнал уйдёт без владельца, если войдёт другой");
        }
        catch (Exception ex) { AppLog.Warn("UPLOAD", $"метка прежнего аккаунта не поставлена: {ex.GetType().Name}"); }
    }

    /// <summary>Вход: открытая метка закрывается. who — владелец входа (userId, OwnerOf) или null;
    /// вход сверяется с владельцем в файле метки.</summary>
    public static void OnLoggedIn(string? who)
    {
        try
        {
            lock (_orphanGate)
            {
                var m = ReadMark();
                if (m is not { Open: true }) return;
                bool same = who is not null && who == m.Owner;
                // JournalEnd is taken under the lock, so the boundary matches the moment of login.
                WriteMark(AppLogOrphan.Closed(m, JournalEnd(), who));
                AppLog.Info("UPLOAD", same ? "вход: тот же аккаунт — журнал уйдёт под ним" : "вход: журнал до этого места уйдёт без владельца");
            }
        }
        catch (Exception ex) { AppLog.Warn("UPLOAD", $"метка прежнего аккаунта не закрыта: {ex.GetType().Name}"); }
    }

    /// <summary>Перед выходом: дослать журнал под прежним входом, не дольше LogoutFlushSec секунд.</summary>
    public static async Task FlushBeforeLogoutAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(LogoutFlushSec));
            string res = "занято";
            // Retries happen only while another pass holds the busy flag. The loop runs at most 10
            // times, with 300 ms waits, inside the LogoutFlushSec window.
            for (int i = 0; i < 10 && res == "занято" && !cts.IsCancellationRequested; i++)
            {
                res = await RunOnceAsync(cts.Token);
                if (res == "занято") await Task.Delay(300);
            }
            AppLog.Info("UPLOAD", $"выход из аккаунта: журнал под прежним входом — {res}");
        }
        catch (Exception ex) { AppLog.Warn("UPLOAD", $"выход из аккаунта: журнал не дослан: {ex.GetType().Name}"); }
    }

    public static async Task SkipUnsentAsync()
    {
        try
        {
            AppLog.Flush();
            var f = AppLog.Files();
            if (f.Count == 0) return;
            var last = f[^1];
            var end = new UploadCursor(Path.GetFileName(last), new FileInfo(last).Length);
            // _skipTo is published before waiting for the busy flag, so a pass that is running
            // picks it up after its current batch.
            Volatile.Write(ref _skipTo, end); // идущий проход перенесёт курсор сам
            bool got = false;
            // The loop waits up to 100×100 ms. If the flag is never acquired, the running pass
            // moves the cursor itself.
            for (int i = 0; i < 100 && !(got = Interlocked.CompareExchange(ref _busy, 1, 0) == 0); i++)
                await Task.Delay(100);
            if (got)
            try { File.WriteAllText(CursorPath, AppLogUploadPlan.Save(end)); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
        catch (Exception ex) { AppLog.Warn("UPLOAD", $"не отправлять журнал после удаления аккаунта: {ex.GetType().Name}"); }
        AppLog.Info("UPLOAD", "аккаунт удалён — неотправленный журнал не отправляю");
    }

    /// <summary>Один проход отправки: до 20 пачек, курсор сохраняется после каждой принятой.
    /// Один экземпляр за раз: таймер, выход и удаление аккаунта не наслаиваются
    /// (запись upload.json из двух проходов — курсор прыгает).</summary>
    public static async Task<string> RunOnceAsync(CancellationToken ct = default)
    {
        if (_post is null) return "нет отправителя";
        if (Interlocked.Exchange(ref _busy, 1) == 1) return "занято";
        try
        {
        AppLog.Flush();
        var files = AppLog.Files();
        var cursor = AppLogUploadPlan.Load(File.Exists(CursorPath) ? File.ReadAllText(CursorPath) : null);
        var skip = Volatile.Read(ref _skipTo);
        // The cursor only moves forward to the skip point; a cursor that is already later is kept.
        if (skip is not null && Before(cursor, skip)) { cursor = skip; File.WriteAllText(CursorPath, AppLogUploadPlan.Save(cursor)); }
        string today = AppLog.DayFileName(DateTime.UtcNow);
        OrphanMark? m0;
        lock (_orphanGate)
        {
            m0 = ReadMark();
            if (m0 is { Open: true })
            {
                // An open mark is not closed without login and network, because closing it against
                // the journal end would mark the current user's lines as orphan.
                if (_canSend is not null && !_canSend()) return "нет входа или сети";
                m0 = AppLogOrphan.Closed(m0, JournalEnd()); WriteMark(m0);
                // The file list is re-read, because JournalEnd flushed and may have created
                // today's file.
                files = AppLog.Files();
            }
        }
        int sent = 0, sentOrphan = 0;
        for (int round = 0; round < 20; round++) // пачки по ≤1 МБ — лимит Cloudflare
        {
            UploadBatch? b; UploadCursor? lim;
            // The mark is re-read every round, since login or logout can change it mid-pass. A
            // reopened mark stops sending, and a spent mark is deleted.
            lock (_orphanGate) { if (round > 0) m0 = ReadMark(); if (m0 is { Open: true }) break; lim = AppLogOrphan.Limit(m0, cursor); if (m0 is not null && lim is null) { WriteMark(null); m0 = null; } }
            b = AppLogUploadPlan.Next(files, cursor, f => new FileInfo(f).Length, ReadAt, today, lim);
            if (b is null) break;
            int code = await SendAsync(b.Text, b.Orphan, ct);
            // This counts UTF-16 characters of the text, not bytes.
            if (b.Orphan && code is >= 200 and < 300) sentOrphan += b.Text.Length;
            // 400/413 — сервер отверг пачку: её пропускаем; прочие ошибки — повтор в следующий раз
            bool ok = code is >= 200 and < 300 || code == 400 || code == 413;
            if (ok)
            {
                // The cursor is saved after each accepted batch, so a crash re-sends at most one
                // batch.
                cursor = new UploadCursor(b.File, b.To);
                var skipNow = Volatile.Read(ref _skipTo);
                if (skipNow is not null && Before(cursor, skipNow))
                {
                    // удаление аккаунта записало свою позицию, пока пачка отправлялась — курсор переносим туда
                    File.WriteAllText(CursorPath, AppLogUploadPlan.Save(skipNow));
                    break;
                }
                File.WriteAllText(CursorPath, AppLogUploadPlan.Save(cursor));
                sent += b.Text.Length;
                if (code is 400 or 413) AppLog.Warn("UPLOAD", $"сервер отверг пачку ({code}) — пропущена");
            }
            else { AppLog.Debug("UPLOAD", $"не отправлено: код {code}, попробуем позже"); break; }
        }
        if (sent > 0) AppLog.Debug("UPLOAD", $"отправлено {sent} байт журнала{(sentOrphan > 0 ? $", из них без владельца {sentOrphan}" : "")}");
        return sent > 0 ? $"отправлено {sent} байт" : "нечего отправлять";
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    static bool Before(UploadCursor? a, UploadCursor b)
        => a is null || string.CompareOrdinal(a.File, b.File) < 0 || (a.File == b.File && a.Offset < b.Offset);

    /// <summary>Сжатая отправка, если задана; 404 на неё — сервер не принимает gzip: пачка уходит
    /// без сжатия, сжатие перепроверяется через <see cref="AppLogSendRoute.RecheckHours"/> ч.</summary>
    static async Task<int> SendAsync(string text, bool orphan, CancellationToken ct)
    {
        if (_postGz is not null && _route.UseGz(DateTime.UtcNow))
        {
            // The previous state is captured so the fallback message is logged only on the first
            // 404.
            bool before = _route.GzMissing;
            int code = await _postGz(DeviceId, text, orphan, ct);
            // If the answer is not a 404, the gzip code is final, including other errors, and no
            // uncompressed send follows.
            if (!_route.OnGzAnswer(code, DateTime.UtcNow)) return code;
            // сжатие не принято — шлём пачку без сжатия; сообщение только при первом 404
            if (!before) AppLog.Debug("UPLOAD", $"сервер не принимает сжатый журнал (404) — шлю без сжатия, проверю снова через {AppLogSendRoute.RecheckHours} ч");
        }
        return await _post!(DeviceId, text, orphan, ct);
    }

    /// <summary>Читает до count байт с offset; файл может дописываться (FileShare.ReadWrite),
    /// прочитанное короче — возвращается укороченный массив.</summary>
    static byte[] ReadAt(string file, long offset, int count)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        fs.Seek(offset, SeekOrigin.Begin);
        var buf = new byte[count];
        int read = 0;
        // The loop keeps reading until count bytes or end of file. A short read means the writer
        // has not written past that point yet.
        while (read < count) { int n = fs.Read(buf, read, count - read); if (n <= 0) break; read += n; }
        return read == count ? buf : buf[..read];
    }
}
