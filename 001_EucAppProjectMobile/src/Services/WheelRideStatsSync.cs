/*
 * Keeps the server's per-account copy of wheel ride stats in step with the local ride logs. Attach
 * feeds session and login events into a debounced Bump, which schedules SyncNowAsync. SyncNowAsync
 * lets one run in at a time and repeats a run, up to three rounds, when new requests arrive during
 * it. Each round loads the closed log files, stitches and filters the rides, and Plan compares
 * their fingerprints with the per-owner memory in WheelRideStatsCache to decide what to upload and
 * what to remove. Batches of 100 are recorded in that memory only after the server accepts them
 * and the logged-in owner is still the same, so anything unrecorded is planned again on the next
 * run.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Кэш того, что уже лежит у сервера: ключ поездки → отпечаток присланного.
/// Ничего лишний раз не слать, а изменившуюся поездку (добили, когда уже сохранена) —
/// прислать заново. Своя история по каждому аккаунту.
/// </summary>
public sealed class WheelRideStatsCache
{
    /// <summary>
    /// Compact JSON is used both to read and to write the cache file.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };
    private readonly string _file;
    /// <summary>
    /// Get and Update both lock on this, so loading, reading, changing and writing the cache never
    /// overlap.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Outer key is the owner; the inner map goes from ride uid to the fingerprint the server last
    /// accepted for that ride.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _data = new(StringComparer.Ordinal);
    private bool _loaded;

    /// <summary>Почему файл не записался.</summary>
    public string? SaveProblem { get; private set; }

    public WheelRideStatsCache(string dataDir)
    {
        // A null dataDir yields just the bare file name, resolved against the current directory.
        _file = Path.Combine(dataDir ?? "", "wheel-ride-stats.json");
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before reading, so a missing or unreadable file is tried only once; the
        // cache then starts empty and the next Update overwrites the file.
        _loaded = true;
        try
        {
            if (File.Exists(_file))
                _data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_file), Opts)
                    ?? new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        }
        catch { _data = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal); }
        // файл мог прийти с null внутри
        foreach (var owner in _data.Keys.ToList())
        {
            // Null owner maps become empty maps and null fingerprints are dropped, so later
            // lookups never see null; a dropped entry only makes that ride look unsent, and it
            // gets uploaded again.
            if (_data[owner] == null) _data[owner] = new Dictionary<string, string>(StringComparer.Ordinal);
            else foreach (var key in _data[owner].Keys.ToList())
                if (_data[owner][key] == null) _data[owner].Remove(key);
        }
    }

    /// <summary>
    /// Returns a copy, so Plan can iterate it while Update changes the live map. An unknown or null
    /// owner gives an empty map, which plans every ride for sending.
    /// </summary>
    public Dictionary<string, string> Get(string owner)
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _data.TryGetValue(owner ?? "", out var m)
                ? new Dictionary<string, string>(m, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The change is applied to the live map first and the whole cache is then rewritten. If the
    /// write fails, the change stays in memory and SaveProblem holds the exception type; the next
    /// successful write clears it.
    /// </summary>
    public void Update(string owner, Action<Dictionary<string, string>> change)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var key = owner ?? "";
            if (!_data.TryGetValue(key, out var map))
                _data[key] = map = new Dictionary<string, string>(StringComparer.Ordinal);
            change(map);
            try
            {
                // Writing to a .tmp file, flushing it to disk and then moving it over the real
                // file means a crash during the write leaves the previous file whole instead of
                // truncated JSON.
                var tmp = _file + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(_data, Opts);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                File.Move(tmp, _file, overwrite: true);
                SaveProblem = null;
            }
            catch (Exception e)
            {
                // чтобы было видно в логе
                SaveProblem = "файл поездок не записан: " + e.GetType().Name;
            }
        }
    }
}

/// <summary>План обмена: что прислать и что удалить, без сети.</summary>
public sealed class WheelRideStatsPlan
{
    /// <summary>
    /// Both lists are filled only by Plan and read by SyncCoreAsync, uploads first and removals
    /// after.
    /// </summary>
    public List<WheelRideStatUpload> ToSend = new();
    public List<string> ToRemove = new();
}

/// <summary>
/// Обмен поездками своего колеса с сервером: прислать то, чего там нет (или оно
/// изменилось), и удалить то, которого больше нет.
/// </summary>
public static class WheelRideStatsSync
{
    /// <summary>Размер пачки.</summary>
    public const int BatchSize = 100;
    /// <summary>Наименьший промежуток между запусками обмена.</summary>
    private const int DebounceMs = 20_000;

    private static WheelSession? _s;
    private static Func<ApiClient?>? _api;
    private static WheelRideStatsCache? _cache;
    /// <summary>
    /// Only one SyncNowAsync can run at a time, whether it was called directly or started by Bump.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Remembers which client already has the LoggedIn handler, so repeated Hook calls don't
    /// subscribe twice; a new client instance gets its own handler.
    /// </summary>
    private static ApiClient? _hooked;
    /// <summary>
    /// Time of the last scheduling in Environment.TickCount64 milliseconds. _pending is 1 while a
    /// delayed run is scheduled or running, _again is 1 when a request came in that a run may have
    /// missed, and _changes counts runs that changed something.
    /// </summary>
    private static long _lastTicks;
    private static int _pending;
    private static int _again;
    private static int _changes;

    /// <summary>Сколько раз обмен что-то изменил на сервере за сеанс.</summary>
    public static int Changes => Volatile.Read(ref _changes);

    /// <summary>Подключить к живой сессии.</summary>
    public static void Attach(WheelSession s, Func<ApiClient?> api, string dataDir)
    {
        _s = s;
        _api = api;
        _cache = new WheelRideStatsCache(dataDir);
        // Every change to the rides schedules an exchange 3 s after the debounce window ends.
        s.RidesChanged += () => Bump(3_000);
        _ = Task.Run(async () =>
        {
            // клиент появляется не сразу — к событию входа подключаемся позже
            await Task.Delay(5_000);
            Hook();
        });
    }

    private static void Hook()
    {
        try
        {
            var a = _api?.Invoke();
            // Nothing happens while there is no client yet or when this client is already hooked.
            if (a == null || ReferenceEquals(a, _hooked)) return;
            _hooked = a;
            a.LoggedIn += () => Bump(2_000);
        }
        catch (Exception e) { AppLog.Warn("RIDES", "подключение к событию входа: " + e.GetType().Name); }
    }


    /// <summary>Дебаунс: частые запросы сливаются в один обмен.</summary>
    private static void Bump(int delayMs)
    {
        // _again is set before _pending is checked, so a request that arrives while a run is
        // pending or in progress is not lost: the finally block sees the flag and schedules again.
        Interlocked.Exchange(ref _again, 1);
        // Only the caller that flips _pending from 0 schedules a run; the others just leave _again
        // set.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        var now = Environment.TickCount64;
        var since = Interlocked.Read(ref _lastTicks);
        // Example: delayMs 3000 and the last scheduling 5000 ms ago gives wait = 3000 + (20000 −
        // 5000) = 18000 ms; if it was more than 20 s ago, the wait is just 3000.
        var wait = delayMs + (int)Math.Max(0, DebounceMs - (now - since));
        Interlocked.Exchange(ref _lastTicks, now);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(wait);
                await SyncNowAsync();
            }
            catch (Exception e) { AppLog.Warn("RIDES", "обмен с сервером: " + e.GetType().Name); }
            finally
            {
                Interlocked.Exchange(ref _pending, 0);
                // CompareExchange clears the flag as it reads it, so exactly one follow-up Bump is
                // scheduled. SyncNowAsync also clears _again each round, so this only fires for
                // requests made after its last check.
                if (Interlocked.CompareExchange(ref _again, 0, 1) == 1) Bump(delayMs);
            }
        });
    }

    /// <summary>
    /// Returns how many entries were sent or removed across all rounds, or 0 when not attached;
    /// errors are logged and the total so far is returned.
    /// </summary>
    public static async Task<int> SyncNowAsync()
    {
        if (_cache == null) return 0;
        await Gate.WaitAsync();
        var total = 0;
        try
        {
            Hook();
            // пока шёл обмен, могли попросить ещё раз — повторяем
            for (var round = 0; round < 3; round++)
            {
                // Clearing before the round and checking after shows whether a Bump came in during
                // it. The loop stops after three rounds with 3 s pauses, so a steady stream of
                // changes cannot hold the gate forever.
                Interlocked.Exchange(ref _again, 0);
                total += await SyncCoreAsync();
                if (Interlocked.Exchange(ref _again, 0) == 0) break;
                await Task.Delay(3_000);
            }
        }
        catch (Exception e) { AppLog.Warn("RIDES", "обмен с сервером: " + e.GetType().Name); }
        finally { Gate.Release(); }
        return total;
    }

    private static async Task<int> SyncCoreAsync()
    {
        var s = _s;
        var api = _api?.Invoke();
        var cache = _cache;
        if (s == null || api == null || cache == null) return 0;
        // память отправленного ведём по владельцу; без него обмена нет
        var owner = api.DragOwner;
        // The sent memory is kept per owner, so without an owner there is nothing to compare
        // against and no exchange happens.
        if (string.IsNullOrEmpty(owner)) return 0;
        // Reading and stitching the log files runs on the thread pool.
        var rides = await Task.Run(() => Load(s));
        var plan = Plan(rides, cache.Get(owner));

        // Пачка принята — отпечатки в память.
        // Аккаунт сменился посреди обмена — список считанных принадлежит прежнему:
        // эту пачку и дальше не отсылаем.
        bool Same() => string.Equals(api.DragOwner, owner, StringComparison.Ordinal);

        var changed = 0;
        var ownerLeft = false;
        foreach (var chunk in plan.ToSend.Chunk(BatchSize))
        {
            if (!Same()) { ownerLeft = true; break; }
            var r = await api.UploadWheelRideStatsAsync(new WheelRideStatsBatchRequest(chunk.ToList(), null));
            // On a failed batch the run stops at once. Batches already accepted stay recorded, and
            // the rest reappear in the next plan because their fingerprints were never stored.
            if (!r.Ok || r.Value is not { } body) { Fail(r.NoNetwork, r.Status); return changed; }
            if (!Same()) { ownerLeft = true; break; }
            // Fingerprints are stored only after the server accepts the batch, so the next Plan
            // skips exactly these rides unless they change.
            cache.Update(owner, m => { foreach (var u in chunk) m[u.RideUid] = Fingerprint(u); });
            changed += chunk.Length;
            AppLog.Info("RIDES", "пачка поездок отправлена: " + chunk.Length + ", принято " + body.Accepted + ", отбраковано " + body.Rejected);
        }
        if (!ownerLeft)
        {
            // Removals go out only after every upload succeeded under the same owner.
            foreach (var chunk in plan.ToRemove.Chunk(BatchSize))
            {
                if (!Same()) { ownerLeft = true; break; }
                var r = await api.UploadWheelRideStatsAsync(new WheelRideStatsBatchRequest(null, chunk.ToList()));
                if (!r.Ok || r.Value is not { } body) { Fail(r.NoNetwork, r.Status); return changed; }
                if (!Same()) { ownerLeft = true; break; }
                cache.Update(owner, m => { foreach (var uid in chunk) m.Remove(uid); });
                changed += chunk.Length;
                AppLog.Info("RIDES", "удаление поездок отправлено: " + chunk.Length + ", удалено " + body.Removed);
            }
        }
        if (ownerLeft) AppLog.Info("RIDES", "аккаунт сменился во время обмена: обмен остановлен, память отправленного не изменена");
        // Counts runs that changed something, not rides.
        if (changed > 0) Interlocked.Increment(ref _changes);
        if (cache.SaveProblem is { } sp) AppLog.Warn("RIDES", sp);
        if (plan.ToSend.Count == 0 && plan.ToRemove.Count == 0 && changed == 0)
            AppLog.Info("RIDES", "на сервере то же: поездок " + rides.Count);
        return changed;
    }

    private static void Fail(bool noNetwork, int code)
    {
        // нет связи или отказал вход — до следующей попытки; прочие отказы сервера — предупреждением
        if (!noNetwork && code != 401) AppLog.Warn("RIDES", "пачка поездок не принята сервером: код " + code);
        else AppLog.Info("RIDES", noNetwork ? "пачка поездок не ушла: нет связи" : "пачка поездок не ушла: код " + code);
    }

    // ---------------- построение поездок ----------------

    /// <summary>Поездки всех файлов, склеенные в цепочки. Текущий файл не берём:
    /// его пришлют, когда он закроется.</summary>
    public static List<WheelRideStatUpload> Load(WheelSession s)
    {
        var current = s.Log.CurrentFile;
        // The file still being written is left out, so a ride is not uploaded half-finished.
        var summaries = RideLibrary.LoadReady(s.Log.Files().Where(f => !string.Equals(f, current, StringComparison.Ordinal)).ToArray());
        return Build(summaries, DateTimeOffset.UtcNow);
    }

    /// <summary>Цепочки склеены и после склейки отбракованы тем же правилом,
    /// что при приёме на сервере.</summary>
    public static List<WheelRideStatUpload> Build(IEnumerable<RideSummary> sums, DateTimeOffset nowUtc) =>
        RideStitch.Chains(sums)
            .Select(RideStitch.Merge)
            .Select(ToUpload)
            .Where(u => WheelRideStatsRule.CheckRide(u, nowUtc) == null)
            .ToList();

    /// <summary>
    /// Идентификатор поездки: первые 16 байт SHA-256 от файла и момента начала, в hex.
    /// </summary>
    public static string RideUid(RideSummary sum)
    {
        // The uid depends only on the file name and the start ticks, so a ride that grows keeps
        // its uid and only its fingerprint changes, which Plan turns into a resend. Non-ASCII
        // characters in the file name become '?' before hashing.
        var bytes = SHA256.HashData(Encoding.ASCII.GetBytes(sum.File + "|" + sum.StartedUtc.Ticks));
        // 16 bytes give 32 lowercase hex characters.
        return Convert.ToHexString(bytes, 0, 16).ToLowerInvariant();
    }

    public static WheelRideStatUpload ToUpload(RideSummary sum)
    {
        // Values are rounded and then clamped to the int range, e.g. 1234.6 m becomes 1235.
        var distM = Clamp(Math.Round((double)sum.DistanceM));
        // напряжение неизвестно — энергию не присылаем
        var wh = sum.VoltsUnknown || sum.Wh <= 0 ? 0 : Clamp(Math.Round(sum.Wh));
        var movingS = Clamp(sum.MovingSec);
        // A zero or negative odometer reading is sent as null rather than as 0.
        var odoStart = sum.StartOdoM > 0 ? (int?)Clamp(Math.Round((double)sum.StartOdoM)) : null;
        var odoEnd = sum.EndOdoM > 0 ? (int?)Clamp(Math.Round((double)sum.EndOdoM)) : null;
        return new WheelRideStatUpload(
            RideUid(sum),
            new DateTimeOffset(DateTime.SpecifyKind(sum.StartedUtc, DateTimeKind.Utc)),
            distM, wh, movingS, odoStart, odoEnd,
            WheelRideStatsRule.CleanWheel(sum.Wheel));
    }

    /// <summary>
    /// Values outside the int range become int.MinValue or int.MaxValue instead of wrapping.
    /// </summary>
    private static int Clamp(double v) => (int)Math.Clamp(v, int.MinValue, int.MaxValue);

    /// <summary>Все поля по порядку, через двоеточие — без JSON: порядок
    /// сериализации свойств не должен менять итог.</summary>
    public static string Fingerprint(WheelRideStatUpload u) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{u.StartedAt.ToUnixTimeSeconds()}:{u.DistM}:{u.Wh}:{u.MovingS}:{u.OdoStartM}:{u.OdoEndM}:{u.Wheel}");

    // ---------------- память отправленного ----------------

    public static WheelRideStatsPlan Plan(IReadOnlyList<WheelRideStatUpload> rides, IReadOnlyDictionary<string, string> sent)
    {
        var plan = new WheelRideStatsPlan();
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var u in rides)
        {
            // Null rides are skipped, and only the first ride with a given uid counts.
            if (u == null) continue;
            if (!present.Add(u.RideUid)) continue;
            // A ride is sent when it is new or its fingerprint differs from the stored one.
            if (!sent.TryGetValue(u.RideUid, out var have) || !string.Equals(have, Fingerprint(u), StringComparison.Ordinal))
                plan.ToSend.Add(u);
        }
        // Example: rides A (same fingerprint) and B (new), with stored {A, C}, give ToSend [B] and
        // ToRemove [C].
        foreach (var key in sent.Keys)
            if (!present.Contains(key)) plan.ToRemove.Add(key);
        return plan;
    }
}
