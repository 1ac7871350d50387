/*
 * Keeps capture points and one state row in a SQLite file so they outlast the process. The
 * connection opens lazily on first use and creates both tables. Each row's Sent flag drives
 * uploading: UnsentAsync reads the queue in Seq order, MarkSentAsync marks points as sent, and
 * MarkUnsentFromAsync puts points back in the queue. The state row always has Id 1.
 */
namespace EucAppProject.Mobile.Services;

using SQLite;

/// <summary>
/// След захвата на телефоне (SQLite capture.db: <see cref="CapPointRow"/> и одна строка
/// <see cref="CapStateRow"/>): точки ждут отправки на сервер и переживают смерть процесса.
/// </summary>
public sealed class CaptureTrackStore
{
    private static string DefaultPath =>
        Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "capture.db");

    private readonly string? _path;
    private SQLiteAsyncConnection? _db;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public CaptureTrackStore(string? path = null) { _path = path; }

    private async Task<SQLiteAsyncConnection> DbAsync()
    {
        // Double-checked lazy init: a fast path without the lock, then a second check after
        // WaitAsync, so concurrent first callers open only one connection.
        if (_db != null) return _db;
        await _initLock.WaitAsync();
        try
        {
            if (_db != null) return _db;
            var conn = new SQLiteAsyncConnection(_path ?? DefaultPath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);
            await conn.CreateTableAsync<CapPointRow>();
            await conn.CreateTableAsync<CapStateRow>();
            _db = conn;
            return conn;
        }
        finally { _initLock.Release(); }
    }

    /// <summary>Состояние следа; пустая строка — следа нет.</summary>
    public async Task<CapStateRow> GetStateAsync()
    {
        var db = await DbAsync();
        // A missing row comes back as a fresh row with Id 1, so callers never get null.
        return await db.FindAsync<CapStateRow>(1) ?? new CapStateRow { Id = 1 };
    }

    public async Task SaveStateAsync(CapStateRow state)
    {
        // Forcing Id 1 keeps a single state row, and InsertOrReplace overwrites it.
        state.Id = 1;
        await (await DbAsync()).InsertOrReplaceAsync(state);
    }

    /// <summary>
    /// A row whose key already exists replaces the stored one instead of failing.
    /// </summary>
    public async Task AddAsync(CapPointRow row) => await (await DbAsync()).InsertOrReplaceAsync(row);

    public async Task<List<CapPointRow>> AllAsync()
        => await (await DbAsync()).Table<CapPointRow>().OrderBy(p => p.Seq).ToListAsync();

    /// <summary>
    /// Oldest unsent points come first, at most max of them.
    /// </summary>
    public async Task<List<CapPointRow>> UnsentAsync(int max)
        => await (await DbAsync()).Table<CapPointRow>().Where(p => !p.Sent).OrderBy(p => p.Seq).Take(max).ToListAsync();

    public async Task<int> CountUnsentAsync()
        => await (await DbAsync()).Table<CapPointRow>().Where(p => !p.Sent).CountAsync();

    /// <summary>
    /// Each seq gets its own UPDATE, and passing sent false puts those points back in the queue.
    /// </summary>
    public async Task MarkSentAsync(IEnumerable<int> seqs, bool sent = true)
    {
        var db = await DbAsync();
        foreach (var s in seqs)
            await db.ExecuteAsync("UPDATE cap_points SET Sent = ? WHERE Seq = ?", sent, s);
    }

    /// <summary>Точки с номера fromSeq снова ждут отправки.</summary>
    public async Task MarkUnsentFromAsync(int fromSeq)
        => await (await DbAsync()).ExecuteAsync("UPDATE cap_points SET Sent = 0 WHERE Seq >= ?", fromSeq);

    public async Task DeleteAsync(IEnumerable<int> seqs)
    {
        var db = await DbAsync();
        // Deletes go one by one, by primary key.
        foreach (var s in seqs) await db.DeleteAsync<CapPointRow>(s);
    }

    /// <summary>Точки, ставшие началом разрыва после среза.</summary>
    public async Task MarkGapAsync(IEnumerable<int> seqs)
    {
        var db = await DbAsync();
        foreach (var s in seqs)
            await db.ExecuteAsync("UPDATE cap_points SET Gap = 1 WHERE Seq = ?", s);
    }

    /// <summary>Забыть след целиком (новый трек или выход из аккаунта).</summary>
    public async Task ClearAsync()
    {
        var db = await DbAsync();
        // After this, GetStateAsync returns a fresh row with Id 1.
        await db.DeleteAllAsync<CapPointRow>();
        await db.DeleteAllAsync<CapStateRow>();
    }
}
