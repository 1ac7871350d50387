using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Локальное хранилище треков. Точки пишутся в SQLite (таблица LocalPoint),
/// список поездок — в таблицу LocalRide. Отметка Sent показывает, какие точки
/// уже отправлены на сервер.
/// </summary>
public sealed class LocalTrackStore
{
    // 24.07: схема получила независимый LocalId на строку LocalRide.
    //  - v1 (2.1.0): ServerRideId был single PRIMARY KEY; LocalPoint.RideId
    //    хранил серверный Guid.
    //  - v2 (2.1.2): LocalId PRIMARY KEY + уникальный индекс по ServerRideId;
    //    точки лежат под LocalId. Эта строка трека может еще не иметь серверной
    //    привязки, а затем получает ее после upload.
    private static string DbPath =>
        Path.Combine(FileSystem.AppDataDirectory, "tracks.db");

    private SQLiteAsyncConnection? _db;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly SemaphoreSlim _rideGate = new(1, 1);
    private bool _ready;

    private const int SchemaVersion = 3;   // v2-базы без unique и мигрированные v1 становятся v3
    private const int SchemaVersionV2 = 2; // промежуточная: LocalId есть, unique по ServerRideId ещё нет

    private async Task<SQLiteAsyncConnection> GetDbAsync()
    {
        // This is a fast path without the lock; the second check after WaitAsync keeps two
        // concurrent first callers from running the migrations twice.
        if (_ready && _db != null) return _db;
        await _initLock.WaitAsync();
        try
        {
            if (_ready && _db != null) return _db;
            // The connection and migrations are set up only once per store instance. If a
            // migration throws, _ready stays false and the next call retries the whole sequence.
            var conn = new SQLiteAsyncConnection(DbPath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);
            // Order matters here. The v1 tables must be rebuilt before CreateTableAsync runs, and
            // the unique index goes last, after the columns it uses exist.
            await MigrateToV2Async(conn);
            await conn.CreateTableAsync<LocalRide>();
            await conn.CreateTableAsync<LocalPoint>();
            await EnsureUniqueServerIdAsync(conn);
            _db = conn;
            _ready = true;
            return conn;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// v1 -> v2: пересборка LocalRide (ServerRideId из PK в обычную колонку) и
    /// LocalPoint (RideId теперь LocalId). Каждая старая строка получает новый
    /// LocalId, её точки переносятся под него как есть.
    /// Выполняется только при user_version &lt; 2; если таблицы нет или
    /// ServerRideId уже не PK, база просто помечается как v2.
    /// </summary>
    private static async Task MigrateToV2Async(SQLiteAsyncConnection conn)
    {
        var currentVersion = await GetUserVersionAsync(conn);
        if (currentVersion >= SchemaVersionV2) return;

        if (!await TableExistsAsync(conn, "LocalRide")) { await SetUserVersionAsync(conn, SchemaVersionV2); return; }
        if (!await ColumnIsPkAsync(conn, "LocalRide", "ServerRideId"))
        {
            await SetUserVersionAsync(conn, SchemaVersionV2);
            return;
        }

        await conn.RunInTransactionAsync(tran =>
        {
            tran.Execute("DROP TABLE IF EXISTS LocalRide_v2");
            tran.Execute("DROP TABLE IF EXISTS LocalPoint_v2");
            tran.Execute(@"CREATE TABLE LocalRide_v2 (
                LocalId      TEXT PRIMARY KEY NOT NULL,
                ServerRideId TEXT,
                Title        TEXT NOT NULL DEFAULT '',
                StartedUtc   BIGINT NOT NULL
            )");
            tran.Execute(@"CREATE TABLE LocalPoint_v2 (
                Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                RideId    TEXT NOT NULL,
                Seq       INTEGER NOT NULL,
                Lat       REAL NOT NULL,
                Lon       REAL NOT NULL,
                TsUtc     BIGINT NOT NULL,
                SpeedKmh  REAL,
                AccuracyM REAL,
                Sent      INTEGER NOT NULL DEFAULT 0
            )");

            // Rows are read through OldRideRow, whose ServerId and Title are nullable, so a v1 row
            // with a null key is still carried over; its null becomes an empty string below.
            var oldRides = tran.Query<OldRideRow>(
                "SELECT ServerRideId AS ServerId, Title, StartedUtc FROM LocalRide");
            foreach (var r in oldRides)
            {
                var localId = Guid.NewGuid().ToString();
                var serverId = r.ServerId ?? "";
                tran.Execute(
                    "INSERT INTO LocalRide_v2 (LocalId, ServerRideId, Title, StartedUtc) VALUES (?,?,?,?)",
                    localId,
                    string.IsNullOrEmpty(serverId) ? null : serverId,
                    r.Title ?? "",
                    r.StartedUtc);
                // Points are matched by the old server key, so they must be copied before
                // LocalPoint is dropped; a v1 row whose key was null or empty picks up only points
                // stored with an empty RideId.
                tran.Execute(
                    @"INSERT INTO LocalPoint_v2 (RideId, Seq, Lat, Lon, TsUtc, SpeedKmh, AccuracyM, Sent)
                      SELECT ?, Seq, Lat, Lon, TsUtc, SpeedKmh, AccuracyM, Sent
                      FROM LocalPoint WHERE RideId = ?",
                    localId, serverId);
            }
            tran.Execute("DROP TABLE LocalPoint");
            tran.Execute("DROP TABLE LocalRide");
            tran.Execute("ALTER TABLE LocalRide_v2 RENAME TO LocalRide");
            tran.Execute("ALTER TABLE LocalPoint_v2 RENAME TO LocalPoint");
            tran.Execute("CREATE INDEX IF NOT EXISTS idx_localpoint_rideid ON LocalPoint(RideId)");
            tran.Execute("CREATE INDEX IF NOT EXISTS idx_localride_serverid ON LocalRide(ServerRideId)");
        });

        // This sets version 3 rather than 2, so the duplicate-collapsing pass in
        // EnsureUniqueServerIdAsync is skipped for a freshly migrated database; only the unique
        // index creation still runs.
        await SetUserVersionAsync(conn, SchemaVersion);
    }

    /// <summary>
    /// Привести LocalRide к схеме v3: строки с одинаковым ServerRideId
    /// схлопываются в строку с минимальным StartedUtc (точки остальных переносятся
    /// на неё), затем ставится уникальный индекс по ServerRideId.
    /// Если уникальный индекс не встанет, базу не считаем v3 — следующий прогон
    /// схлопнет дубли заново.
    /// </summary>
    private static async Task EnsureUniqueServerIdAsync(SQLiteAsyncConnection conn)
    {
        var ver = await GetUserVersionAsync(conn);
        if (ver < SchemaVersion)
        {
            var dupIds = await conn.QueryAsync<LocalIdRow>(
                @"SELECT ServerRideId AS Value
                  FROM LocalRide
                  WHERE ServerRideId IS NOT NULL AND ServerRideId <> ''
                  GROUP BY ServerRideId
                  HAVING COUNT(*) > 1");
            foreach (var sr in dupIds)
            {
                // Ordering by StartedUtc, then LocalId, makes the kept row the earliest one, and
                // the choice is the same on every run. For example, rows started at 10:00 and
                // 09:00 keep the 09:00 row.
                var ids = await conn.QueryAsync<LocalIdRow>(
                    @"SELECT LocalId AS Value FROM LocalRide
                      WHERE ServerRideId = ? ORDER BY StartedUtc, LocalId", sr.Value);
                if (ids.Count < 2) continue;
                var keep = ids[0].Value;
                // Each duplicate group is moved in its own transaction, so a crash midway leaves
                // some groups merged and others not. The version stays below 3, so the next start
                // repeats the pass for what remains.
                await conn.RunInTransactionAsync(tran =>
                {
                    for (var i = 1; i < ids.Count; i++)
                    {
                        tran.Execute("UPDATE LocalPoint SET RideId = ? WHERE RideId = ?",
                            keep, ids[i].Value);
                        tran.Execute("DELETE FROM LocalRide WHERE LocalId = ?", ids[i].Value);
                    }
                });
            }
        }
        try
        {
            // SQLite treats NULL values as distinct in a unique index, so any number of rows
            // without a server link can still coexist.
            await conn.ExecuteAsync(
                "CREATE UNIQUE INDEX IF NOT EXISTS ux_localride_serverid ON LocalRide(ServerRideId)");
        }
        catch (Exception)
        {
            return; // остались дубли — станет v3 при следующем старте
        }
        // The version is raised only after the index exists, so a database whose index failed is
        // treated as not yet v3 and is collapsed again on the next open.
        if (ver < SchemaVersion) await SetUserVersionAsync(conn, SchemaVersion);
    }

    private static async Task<int> GetUserVersionAsync(SQLiteAsyncConnection conn)
    {
        var rows = await conn.QueryAsync<IntRow>("PRAGMA user_version");
        return rows.Count > 0 ? rows[0].Value : 0;
    }

    private static async Task SetUserVersionAsync(SQLiteAsyncConnection conn, int v) =>
        await conn.ExecuteAsync($"PRAGMA user_version = {v}");

    private static async Task<bool> TableExistsAsync(SQLiteAsyncConnection conn, string name)
    {
        var rows = await conn.QueryAsync<IntRow>(
            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type='table' AND name=?", name);
        return rows.Count > 0 && rows[0].Value > 0;
    }

    private static async Task<bool> ColumnIsPkAsync(SQLiteAsyncConnection conn, string table, string column)
    {
        var rows = await conn.QueryAsync<TableInfoRow>($"PRAGMA table_info({table})");
        foreach (var r in rows)
            if (string.Equals(r.name, column, StringComparison.OrdinalIgnoreCase)) return r.pk > 0;
        return false;
    }

    private async Task<string?> ResolveLocalIdByServerAsync(
        SQLiteAsyncConnection db, string serverId)
    {
        var rows = await db.QueryAsync<LocalIdRow>(
            "SELECT LocalId AS Value FROM LocalRide WHERE ServerRideId = ? LIMIT 1", serverId);
        return rows.Count > 0 ? rows[0].Value : null;
    }

    /// <summary>
    /// Вернуть LocalId строки LocalRide по ServerRideId, а если её нет — создать.
    /// Гонка двух пишущих потоков разрешается _rideGate и unique-индексом
    /// ux_localride_serverid: если вставка упала, ищем строку, созданную другим потоком.
    /// </summary>
    private async Task<string> ResolveOrCreateAsync(SQLiteAsyncConnection db,
        string serverId, string title, DateTime startedUtc)
    {
        // This lookup runs outside the gate so the common case, where the row already exists,
        // takes no lock. The check is repeated inside the gate.
        var localId = await ResolveLocalIdByServerAsync(db, serverId);
        if (localId != null) return localId;
        await _rideGate.WaitAsync();
        try
        {
            localId = await ResolveLocalIdByServerAsync(db, serverId);
            if (localId != null) return localId;
            var newLocalId = Guid.NewGuid().ToString();
            await db.InsertAsync(new LocalRide
            {
                LocalId = newLocalId,
                ServerRideId = serverId,
                Title = title ?? "",
                StartedUtc = startedUtc
            });
            return newLocalId;
        }
        catch (Exception)
        {
            localId = await ResolveLocalIdByServerAsync(db, serverId);
            if (localId != null) return localId;
            throw;
        }
        finally
        {
            _rideGate.Release();
        }
    }

    /// <summary>
    /// Гарантированное создание строки LocalRide для серверной поездки.
    /// </summary>
    public async Task EnsureRideAsync(Guid serverRideId, string title, DateTime startedUtc)
    {
        var db = await GetDbAsync();
        await ResolveOrCreateAsync(db, serverRideId.ToString(), title, startedUtc);
    }

    /// <summary>Сохранить одну точку.</summary>
    public async Task AddPointAsync(Guid serverRideId, int seq, double lat, double lon, DateTime tsUtc,
        float? speedKmh, float? accuracyM)
    {
        var db = await GetDbAsync();
        // The placeholder title is empty and the start time is "now"; these apply only when no row
        // exists yet, so an earlier EnsureRideAsync keeps its values.
        var localId = await ResolveOrCreateAsync(db, serverRideId.ToString(), "", DateTime.UtcNow);
        await db.InsertAsync(new LocalPoint
        {
            RideId = localId,
            Seq = seq, Lat = lat, Lon = lon, TsUtc = tsUtc,
            SpeedKmh = speedKmh, AccuracyM = accuracyM,
            Sent = false
        });
    }

    /// <summary>Сохранить пакет точек одним запросом (быстрее чем по одной).</summary>
    public async Task AddPointsAsync(Guid serverRideId, IEnumerable<LocalPoint> points)
    {
        var db = await GetDbAsync();
        var localId = await ResolveOrCreateAsync(db, serverRideId.ToString(), "", DateTime.UtcNow);
        var list = new List<LocalPoint>();
        foreach (var p in points)
        {
            p.RideId = localId;
            // SQLite-net treats 0 as "not set" for an AutoIncrement key, so reused objects get
            // fresh Ids instead of colliding.
            p.Id = 0; // чтобы Id выдал AUTOINCREMENT
            list.Add(p);
        }
        if (list.Count > 0)
            await db.InsertAllAsync(list);
    }

    /// <summary>
    /// Полная замена точек серверной поездки. Seq перенумеровываются с 0,
    /// все точки помечаются как неотправленные.
    /// DELETE + INSERT выполняются внутри одной транзакции; если INSERT упал,
    /// ROLLBACK вернёт старые точки.
    /// </summary>
    public async Task<int> ReplacePointsAsync(Guid serverRideId, IReadOnlyList<LocalPoint> points)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        // If no ride row exists, the server id string is used as the RideId directly. This matches
        // points stored under the server Guid before migration and keeps reads from failing.
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        var written = 0;
        // The delete and the inserts share one transaction, so readers never see the ride with
        // zero points, and a failure keeps the old set.
        await db.RunInTransactionAsync(tran =>
        {
            tran.Execute("DELETE FROM LocalPoint WHERE RideId = ?", localId);
            var seq = 0;
            foreach (var p in points)
            {
                // Seq restarts at 0 in list order, so input Seq values are ignored. For example,
                // points with Seq 5, 9 and 12 are stored as 0, 1 and 2.
                tran.Insert(new LocalPoint
                {
                    RideId = localId, Seq = seq, Lat = p.Lat, Lon = p.Lon,
                    TsUtc = p.TsUtc, SpeedKmh = p.SpeedKmh, AccuracyM = p.AccuracyM,
                    Marker = p.Marker,
                    Sent = false
                });
                seq++;
            }
            written = seq;
        });
        return written;
    }

    /// <summary>Максимальный seq уже сохранённых точек поездки (null - если точек нет).</summary>
    public async Task<int?> LastSeqAsync(Guid serverRideId)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        var last = await db.Table<LocalPoint>()
            .Where(p => p.RideId == localId)
            .OrderByDescending(p => p.Seq)
            .FirstOrDefaultAsync();
        return last?.Seq;
    }

    public async Task<int> CountPointsAsync(Guid serverRideId)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        return await db.Table<LocalPoint>().Where(p => p.RideId == localId).CountAsync();
    }

    /// <summary>Все локальные треки для экрана списка (newest first).</summary>
    public async Task<List<LocalRide>> GetRidesAsync()
    {
        var db = await GetDbAsync();
        return await db.Table<LocalRide>().OrderByDescending(r => r.StartedUtc).ToListAsync();
    }

    /// <summary>Число точек и отправленных точек для всех поездок разом.</summary>
    public async Task<Dictionary<string, (int Total, int Sent)>> GetAllPointCountsAsync()
    {
        var db = await GetDbAsync();
        var rows = await db.QueryAsync<CountRow>(
            @"SELECT RideId AS RideId,
                     COUNT(*) AS Total,
                     SUM(CASE WHEN Sent = 1 THEN 1 ELSE 0 END) AS Sent
              FROM LocalPoint
              GROUP BY RideId");
        var dict = new Dictionary<string, (int Total, int Sent)>(rows.Count);
        foreach (var r in rows) dict[r.RideId] = (r.Total, r.Sent);
        return dict;
    }

    /// <summary>
    /// Счётчики по конкретному набору LocalId. Пустой набор возвращает пустой словарь.
    /// </summary>
    public async Task<Dictionary<string, (int Total, int Sent)>> GetPointCountsAsync(IReadOnlyCollection<string> rideIds)
    {
        var map = new Dictionary<string, (int Total, int Sent)>(rideIds.Count);
        // The empty case returns early, because "IN ()" is not valid SQL.
        if (rideIds.Count == 0) return map;
        var db = await GetDbAsync();
        // There is one "?" per id. A very large set can go past SQLite's limit on bound
        // parameters.
        var placeholders = string.Join(",", rideIds.Select(_ => "?"));
        var rows = await db.QueryAsync<CountRow>(
            $@"SELECT RideId AS RideId,
                      COUNT(*) AS Total,
                      SUM(CASE WHEN Sent = 1 THEN 1 ELSE 0 END) AS Sent
               FROM LocalPoint
               WHERE RideId IN ({placeholders})
               GROUP BY RideId",
            rideIds.Cast<object>().ToArray());
        foreach (var r in rows) map[r.RideId] = (r.Total, r.Sent);
        return map;
    }

    /// <summary>Пометить точки как отправленные на сервер.</summary>
    public async Task MarkSentAsync(Guid serverRideId, IReadOnlyCollection<int> seqs)
    {
        if (seqs.Count == 0) return;
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        // The seqs are inlined as text rather than bound. This relies on them being ints, so the
        // list can contain only digits and minus signs.
        var placeholders = string.Join(",", seqs); // только целые числа
        await db.ExecuteAsync(
            $"UPDATE LocalPoint SET Sent = 1 WHERE RideId = ? AND Seq IN ({placeholders})", localId);
    }

    /// <summary>ServerRideId у всех поездок, где есть хоть одна неотправленная точка.</summary>
    public async Task<List<string>> GetRideIdsWithUnsentAsync()
    {
        var db = await GetDbAsync();
        var rows = await db.QueryAsync<RideIdRow>(
            @"SELECT DISTINCT r.ServerRideId AS Value
              FROM LocalPoint p
              JOIN LocalRide r ON r.LocalId = p.RideId
              WHERE p.Sent = 0 AND r.ServerRideId IS NOT NULL AND r.ServerRideId <> ''");
        return rows.Select(r => r.Value).ToList();
    }

    /// <summary>Неотправленные точки поездки (для досылки на сервер, до limit штук).</summary>
    public async Task<List<LocalPoint>> GetUnsentPointsAsync(Guid serverRideId, int limit = 500)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        // Rows come back in Seq order, so the first limit unsent points are always the
        // lowest-numbered ones.
        return await db.Table<LocalPoint>()
            .Where(p => p.RideId == localId && !p.Sent)
            .OrderBy(p => p.Seq)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>Сколько неотправленных точек у поездки.</summary>
    public async Task<int> CountUnsentAsync(Guid serverRideId)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        return await db.Table<LocalPoint>().Where(p => p.RideId == localId && !p.Sent).CountAsync();
    }

    /// <summary>Все точки трека.</summary>
    public async Task<List<LocalPoint>> GetAllPointsAsync(Guid serverRideId)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        return await db.Table<LocalPoint>()
            .Where(p => p.RideId == localId)
            .OrderBy(p => p.Seq)
            .ToListAsync();
    }

    /// <summary>Сколько точек поездки уже отправлено на сервер.</summary>
    public async Task<int> GetSentCountAsync(Guid serverRideId)
    {
        var db = await GetDbAsync();
        var id = serverRideId.ToString();
        var localId = await ResolveLocalIdByServerAsync(db, id) ?? id;
        return await db.Table<LocalPoint>().Where(p => p.RideId == localId && p.Sent).CountAsync();
    }

    // ===== Действия сразу по LocalId. =====

    /// <summary>Создать строку LocalRide без серверной привязки, если её ещё нет.</summary>
    public async Task EnsureLocalRideByLocalIdAsync(Guid localId, string title, DateTime startedUtc)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        // FindAsync looks up by the primary key, which is LocalId, so this is an existence check,
        // not a search by server id.
        var existing = await db.FindAsync<LocalRide>(key);
        if (existing != null) return;
        await db.InsertAsync(new LocalRide { LocalId = key, ServerRideId = null, Title = title ?? "", StartedUtc = startedUtc });
    }

    /// <summary>Добавить батч точек к поездке по LocalId; строка LocalRide создаётся,
    /// если её нет. Точки помечаются как отправленные.</summary>
    public async Task AddPointsByLocalIdAsync(Guid localId, IEnumerable<LocalPoint> points)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        if (await db.FindAsync<LocalRide>(key) == null)
        {
            await db.InsertAsync(new LocalRide
            {
                LocalId = key, ServerRideId = null, Title = "", StartedUtc = DateTime.UtcNow
            });
        }
        var list = new List<LocalPoint>();
        foreach (var p in points)
        {
            p.RideId = key;
            p.Id = 0; // Id выдаст AUTOINCREMENT
            // These points are stored as already sent so the upload loop, which starts from
            // GetRideIdsWithUnsentAsync and the server id, never picks them up.
            p.Sent = true; // локальная поездка: на сервер не слать
            list.Add(p);
        }
        // Passing true makes InsertAllAsync wrap the batch in its own transaction, so either all
        // points are saved or none are.
        if (list.Count > 0) await db.InsertAllAsync(list, true);
    }

    /// <summary>Число точек поездки по LocalId.</summary>
    public async Task<int> CountPointsByLocalIdAsync(Guid localId)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        return await db.Table<LocalPoint>().Where(p => p.RideId == key).CountAsync();
    }

    /// <summary>Все точки поездки по LocalId.</summary>
    public async Task<List<LocalPoint>> GetAllPointsByLocalIdAsync(Guid localId)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        return await db.Table<LocalPoint>().Where(p => p.RideId == key)
            .OrderBy(p => p.Seq).ToListAsync();
    }

    /// <summary>Вставить маркер объекта по LocalId. Все последующие seq сдвигаются.</summary>
    public async Task InsertMarkerPointByLocalIdAsync(Guid localId, int afterSeq, double lat, double lon,
        string? marker, DateTime tsUtc)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        await db.RunInTransactionAsync(tran =>
        {
            // Later points are shifted up first, then the new point takes afterSeq + 1, so Seq
            // stays unique within the ride. For example, inserting after seq 3 turns 4 and 5 into
            // 5 and 6, and the marker becomes 4.
            tran.Execute("UPDATE LocalPoint SET Seq = Seq + 1 WHERE RideId = ? AND Seq > ?", key, afterSeq);
            tran.Insert(new LocalPoint { RideId = key, Seq = afterSeq + 1, Lat = lat, Lon = lon, TsUtc = tsUtc, Marker = marker, Sent = true });
        });
    }

    /// <summary>Обновить маркер существующей точки.</summary>
    public async Task<int> UpdateMarkerByLocalIdAsync(Guid localId, int seq, string? marker)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        return await db.ExecuteAsync("UPDATE LocalPoint SET Marker = ? WHERE RideId = ? AND Seq = ?", marker, key, seq);
    }

    /// <summary>Полная замена точек поездки по LocalId.</summary>
    public async Task<int> ReplacePointsByLocalIdAsync(Guid localId, IReadOnlyList<LocalPoint> points)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        // Если у строки есть серверная привязка, точки помечаются Sent=false —
        // upload-цикл отправит их заново.
        var ride = await db.FindAsync<LocalRide>(key);
        // The link is read before the transaction; a link cleared at the same time can still mark
        // the new points as unsent.
        var hasServer = ride != null && !string.IsNullOrEmpty(ride.ServerRideId);
        var written = 0;
        await db.RunInTransactionAsync(tran =>
        {
            tran.Execute("DELETE FROM LocalPoint WHERE RideId = ?", key);
            int seq = 0;
            foreach (var p in points)
            {
                tran.Insert(new LocalPoint
                {
                    RideId = key, Seq = seq, Lat = p.Lat, Lon = p.Lon, TsUtc = p.TsUtc,
                    SpeedKmh = p.SpeedKmh, AccuracyM = p.AccuracyM, Marker = p.Marker,
                    Sent = !hasServer
                });
                seq++;
            }
            written = seq;
        });
        return written;
    }

    /// <summary>Удалить поездку целиком по LocalId.</summary>
    public async Task DeleteRideByLocalIdAsync(Guid localId)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        await db.RunInTransactionAsync(tran =>
        {
            // Points are deleted first, in the same transaction, so no points are left under a
            // LocalId with no ride row.
            tran.Execute("DELETE FROM LocalPoint WHERE RideId = ?", key);
            tran.Execute("DELETE FROM LocalRide WHERE LocalId = ?", key);
        });
    }

    /// <summary>
    /// LocalId строки, привязанной к серверной поездке, или null.
    /// </summary>
    public async Task<Guid?> FindLocalIdByServerAsync(Guid serverRideId)
    {
        var db = await GetDbAsync();
        var localId = await ResolveLocalIdByServerAsync(db, serverRideId.ToString());
        // A null or unparseable stored LocalId becomes null instead of throwing.
        return Guid.TryParse(localId, out var g) ? g : null;
    }

    /// <summary>
    /// Очистить серверную привязку строки. Локальные точки остаются.
    /// Возвращает число затронутых строк (0/1).
    /// </summary>
    public async Task<int> ClearServerLinkAsync(Guid localId)
    {
        var db = await GetDbAsync();
        return await db.ExecuteAsync(
            "UPDATE LocalRide SET ServerRideId = NULL WHERE LocalId = ?", localId.ToString());
    }

    public async Task RenameByLocalIdAsync(Guid localId, string title)
    {
        var db = await GetDbAsync();
        var key = localId.ToString();
        await db.ExecuteAsync("UPDATE LocalRide SET Title = ? WHERE LocalId = ?", title ?? "", key);
    }

    /// <summary>Склеить две поездки по LocalId: точки обеих уходят в одну новую поездку.</summary>
    public async Task<Guid> MergeTracksAsync(Guid firstLocalId, Guid secondLocalId, string title)
    {
        // Points are read before the new ride is created, so merging a ride with itself duplicates
        // its points rather than failing. The source rides are left in place.
        var first = await GetAllPointsByLocalIdAsync(firstLocalId);
        var second = await GetAllPointsByLocalIdAsync(secondLocalId);
        var db = await GetDbAsync();
        var rideA = await db.FindAsync<LocalRide>(firstLocalId.ToString());
        var rideB = await db.FindAsync<LocalRide>(secondLocalId.ToString());
        var startUtc = DateTime.UtcNow;
        // The merged ride starts at the earlier of the two start times. If both rows are missing,
        // it falls back to the current time.
        if (rideA != null && rideB != null) startUtc = rideA.StartedUtc <= rideB.StartedUtc ? rideA.StartedUtc : rideB.StartedUtc;
        else if (rideA != null) startUtc = rideA.StartedUtc;
        else if (rideB != null) startUtc = rideB.StartedUtc;

        var newId = Guid.NewGuid();
        await EnsureLocalRideByLocalIdAsync(newId, title, startUtc);
        var key = newId.ToString();
        var combined = new List<LocalPoint>(first.Count + second.Count);
        int seq = 0;
        // The first ride's points come before the second's, whatever their timestamps. Seq runs
        // continuously, for example 0..99 and then 100..149.
        foreach (var set in new[] { first, second })
            foreach (var p in set)
                combined.Add(new LocalPoint
                {
                    RideId = key, Seq = seq++, Lat = p.Lat, Lon = p.Lon, TsUtc = p.TsUtc,
                    SpeedKmh = p.SpeedKmh, AccuracyM = p.AccuracyM, Sent = false, Marker = p.Marker
                });
        await AddPointsByLocalIdAsync(newId, combined);
        return newId;
    }

    /// <summary>Сохранить поездку с сервера как локальную копию (новый LocalId, Sent=true).</summary>
    /// <param name="linked">true — строка получает ServerRideId; false — отдельный снимок
    ///  без серверной привязки (ServerRideId = null).</param>
    public async Task<Guid> CreateLocalFromServerAsync(Guid serverRideId, string title, DateTime startedUtc,
        IReadOnlyList<LocalPoint> points, bool linked = true)
    {
        var db = await GetDbAsync();
        var localId = Guid.NewGuid();
        var key = localId.ToString();
        await db.RunInTransactionAsync(tran =>
        {
            // A linked copy whose server id is already held by another row breaks the unique
            // index. The whole transaction then rolls back and nothing is written.
            tran.Insert(new LocalRide { LocalId = key, ServerRideId = linked ? serverRideId.ToString() : null, Title = title ?? "", StartedUtc = startedUtc });
            int seq = 0;
            foreach (var p in points)
            {
                tran.Insert(new LocalPoint
                {
                    RideId = key, Seq = seq, Lat = p.Lat, Lon = p.Lon, TsUtc = p.TsUtc,
                    SpeedKmh = p.SpeedKmh, AccuracyM = p.AccuracyM, Marker = p.Marker,
                    GapReason = p.GapReason, Confidence = p.Confidence,
                    Sent = true  // трек с сервера — слать его не нужно
                });
                seq++;
            }
        });
        return localId;
    }
}

/// <summary>
/// Строка локального списка поездок. LocalId — PRIMARY KEY с 2.1.2;
/// ServerRideId — серверная привязка, может отсутствовать.
/// </summary>
public sealed class LocalRide
    {
/// <summary>
/// This is the key that LocalPoint.RideId points to, and it stays fixed even if the ServerRideId
/// link is added or cleared.
/// </summary>
[PrimaryKey]
    public string LocalId { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime StartedUtc { get; set; }

    /// <summary>
    /// CreateTableAsync adds only this plain index. The uniqueness comes from
    /// ux_localride_serverid, created separately.
    /// </summary>
    [Indexed]
    public string? ServerRideId { get; set; }
    }

/// <summary>Одна точка локального буфера.</summary>
public sealed class LocalPoint
    {
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    /// <summary>
    /// After migration this holds LocalRide.LocalId. Only the server-id fallback paths may still
    /// match a raw server Guid.
    /// </summary>
    [Indexed]
    public string RideId { get; set; } = "";
    /// <summary>
    /// Seq orders the points within one ride. Replace and merge keep it starting at 0 and
    /// continuous, and marker insertion shifts it.
    /// </summary>
    public int Seq { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public DateTime TsUtc { get; set; }
    public float? SpeedKmh { get; set; }
    public float? AccuracyM { get; set; }
    public bool Sent { get; set; }

    public short? GapReason { get; set; }
    public short? Confidence { get; set; }
    public string? Marker { get; set; }
    }

public sealed class RideIdRow { public string Value { get; set; } = ""; }
/// <summary>Строка с одним строковым значением (LocalId или ServerRideId).</summary>
public sealed class LocalIdRow { public string Value { get; set; } = ""; }
public sealed class CountRow { public string RideId { get; set; } = ""; public int Total { get; set; } public int Sent { get; set; } }

// ==== Строки для миграции схемы ====
/// <summary>Одно целочисленное значение (PRAGMA user_version, COUNT(*)).</summary>
internal sealed class IntRow { public int Value { get; set; } }

/// <summary>Строка v1-таблицы LocalRide (ServerRideId = PK) для миграции.</summary>
internal sealed class OldRideRow
{
    public string? ServerId { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// This is read as long, because the v1 column is BIGINT holding the stored DateTime value.
    /// </summary>
    public long StartedUtc { get; set; }
}

/// <summary>PRAGMA table_info(table) — только name и pk нужны для проверки PK.</summary>
internal sealed class TableInfoRow
{
    public int cid { get; set; }
    public string name { get; set; } = "";
    public string type { get; set; } = "";
    public int @notnull { get; set; }
    public int pk { get; set; } // 0 не PK; 1..N позиция в составном PK
}
