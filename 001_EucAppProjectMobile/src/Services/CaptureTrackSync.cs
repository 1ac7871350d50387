using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// След захвата между телефоном и сервером: номер каждой точки (seq) выдаётся здесь, точка сразу
/// ложится в <see cref="CaptureTrackStore"/> и уходит пачками в capture/track/points; зачёт
/// петли срезает точки и там, и там; после остановки сервер прибирает след (capture/track/tidy).
/// </summary>
public sealed class CaptureTrackSync
{
    /// <summary>Пачка уходит, когда набралось столько точек…</summary>
    public const int FlushCount = 10;
    /// <summary>…или прошло столько секунд с прошлой отправки.</summary>
    public const double FlushSec = 30;

    /// <summary>Сервер подтверждает дыры следа колесом (из ответа на последнюю пачку).</summary>
    public static bool ServerHoleProof { get; private set; }
    /// <summary>Захват остановлен, а след на сервере ещё не прибран.</summary>
    public static bool TidyPending { get; set; }
    /// <summary>Сервер прибрал след после остановки; аргумент — сколько точек убрано.</summary>
    public static event Action<int>? TrailTidied;

    private readonly ApiClient _api;
    private readonly CaptureTrackStore _store;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private Task _writes = Task.CompletedTask;
    private readonly object _writeLock = new();
    private int _nextSeq = 1;
    private int _unsent;
    private bool _hold;
    private DateTime _lastFlushUtc = DateTime.UtcNow;
    private CapStateRow _state = new() { Id = 1 };

    public CaptureTrackSync(ApiClient api, CaptureTrackStore? store = null)
    {
        _api = api;
        _store = store ?? new CaptureTrackStore();
    }

    public Guid? TrackId => Guid.TryParse(_state.TrackId, out var g) ? g : null;

    public long CapturedM2 => _state.CapturedM2;

    /// <summary>Пора отправлять пачку (и не держим отправку ради зачёта).</summary>
    public bool FlushDue => !_hold && Volatile.Read(ref _unsent) > 0
        && (Volatile.Read(ref _unsent) >= FlushCount || (DateTime.UtcNow - _lastFlushUtc).TotalSeconds >= FlushSec);

    /// <summary>Пока идёт зачёт, точки сами не уходят.</summary>
    public void Hold(bool on) => _hold = on;

    /// <summary>
    /// Поднять след: с сервера, дополнив неотправленными точками телефона; следа на сервере нет —
    /// с телефона. Закрытый след не поднимается — начинается новый.
    /// </summary>
    public async Task<List<CaptureContour.Node>> BeginAsync(bool resume)
    {
        _state = await _store.GetStateAsync();
        var local = await _store.AllAsync();
        var nodes = new List<CaptureContour.Node>();
        var (track, _) = await _api.GetCaptureTrackAsync(points: true);
        if (track is not null && track.State != CaptureTrackRules.StateClosed)
        {
            _state.TrackId = track.Id.ToString();
            foreach (var z in track.Pts)
                nodes.Add(new CaptureContour.Node(z.Lat, z.Lon, z.Ts.ToUniversalTime(), z.Seq, z.Gap,
                    z.WheelM ?? double.NaN, z.WheelTag ?? 0, z.Hole ?? 0));
            int have = nodes.Count > 0 ? nodes.Max(n => n.Seq) : 0;
            foreach (var r in local.Where(r => !r.Sent && r.Seq > have)) nodes.Add(NodeOf(r));
        }
        else if (track is null && _state.State is CaptureTrackRules.StateActive or CaptureTrackRules.StatePaused)
        {
            // Сервер не ответил или следа там ещё нет (точки не ушли) — след с телефона.
            nodes.AddRange(local.Select(NodeOf));
        }
        else
        {
            // След закрыт или его нет нигде — начинается новый.
            await _store.ClearAsync();
            _state = new CapStateRow { Id = 1, StartedTicks = DateTime.UtcNow.Ticks };
            local.Clear();
        }
        nodes.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        _nextSeq = Math.Max(_state.NextSeq, (nodes.Count > 0 ? nodes[^1].Seq : 0) + 1);
        _unsent = local.Count(r => !r.Sent);
        _state.NextSeq = _nextSeq;
        await _store.SaveStateAsync(_state);
        return nodes;
    }

    static CaptureContour.Node NodeOf(CapPointRow r)
        => new(r.Lat, r.Lon, new DateTime(r.TsTicks, DateTimeKind.Utc), r.Seq, r.Gap,
            r.WheelTag == 0 ? double.NaN : r.WheelM, r.WheelTag, r.Hole);

    /// <summary>Новая точка: номер выдаётся сразу, запись на телефон — по порядку в фоне.</summary>
    public int Add(double lat, double lon, DateTime ts, bool gap, double wheelM, int wheelTag, int hole)
    {
        var seq = _nextSeq++;
        var row = new CapPointRow
        {
            Seq = seq, Lat = lat, Lon = lon, TsTicks = ts.Ticks, Gap = gap,
            WheelM = double.IsNaN(wheelM) ? 0 : wheelM, WheelTag = double.IsNaN(wheelM) ? 0 : wheelTag, Hole = hole,
        };
        _state.NextSeq = _nextSeq;
        Interlocked.Increment(ref _unsent);
        lock (_writeLock)
            _writes = _writes.ContinueWith(async _ =>
            {
                await _store.AddAsync(row);
                await _store.SaveStateAsync(_state);
            }).Unwrap();
        return seq;
    }

    private Task WritesDone() { lock (_writeLock) return _writes; }

    /// <summary>Отправить неотправленные точки пачками; отправка держится на время зачёта.</summary>
    public Task FlushAsync(string? device = null) => _hold ? Task.CompletedTask : SendAsync(device);

    /// <summary>Перед зачётом сервер должен видеть все точки: отправка не дольше seconds.</summary>
    public async Task FlushForCreditAsync(int seconds)
    {
        var send = SendAsync(null, wait: true);
        await Task.WhenAny(send, Task.Delay(TimeSpan.FromSeconds(seconds)));
    }

    private async Task SendAsync(string? device, bool wait = false)
    {
        // Фоновая отправка не ждёт идущую; перед зачётом — дожидается её.
        if (wait) await _sendGate.WaitAsync();
        else if (!await _sendGate.WaitAsync(0)) return;
        try
        {
            try { await WritesDone(); } catch { }
            while (true)
            {
                var rows = await _store.UnsentAsync(CaptureTrackRules.MaxBatch);
                _lastFlushUtc = DateTime.UtcNow;
                if (rows.Count == 0) { Volatile.Write(ref _unsent, 0); return; }
                var pts = rows.Select(r => new CaptureTrackPointDto(r.Seq, r.Lat, r.Lon,
                    new DateTime(r.TsTicks, DateTimeKind.Utc), r.Gap,
                    r.WheelTag == 0 ? null : r.WheelM, r.WheelTag == 0 ? null : r.WheelTag,
                    r.Hole == CaptureHoleKind.None ? null : r.Hole)).ToList();
                var resp = await _api.AppendCaptureTrackAsync(new CaptureTrackAppendRequest(pts, TrackId, device));
                if (resp is null) return;   // нет связи — точки ждут на телефоне
                ServerHoleProof = resp.HoleProof;
                _state.TrackId = resp.TrackId.ToString();
                _state.State = resp.State;
                await _store.MarkSentAsync(rows.Select(r => r.Seq));
                await _store.SaveStateAsync(_state);
                Interlocked.Add(ref _unsent, -rows.Count);
                if (rows.Count < CaptureTrackRules.MaxBatch) return;
            }
        }
        finally { _sendGate.Release(); }
    }

    public async Task SetStateAsync(string state)
    {
        _state.State = state;
        try { await _store.SaveStateAsync(_state); } catch { }
        await _api.SetCaptureTrackStateAsync(state);
    }

    /// <summary>Зачёт не дошёл до сервера: точки с fromSeq отправить снова.</summary>
    public async Task MarkUnsentFromAsync(int fromSeq)
    {
        await WritesDone();
        await _store.MarkUnsentFromAsync(fromSeq);
        Volatile.Write(ref _unsent, await _store.CountUnsentAsync());
    }

    /// <summary>Зачёт: точки, ставшие землёй, убраны; за ними — разрывы; площадь прибавлена.</summary>
    public async Task ApplyCreditAsync(IEnumerable<int> trimmed, IEnumerable<int> gapSeqs, double gainedM2, int? creditFrom)
    {
        await WritesDone();
        await _store.DeleteAsync(trimmed);
        await _store.MarkGapAsync(gapSeqs);
        _state.CapturedM2 += (long)Math.Round(gainedM2);
        await _store.SaveStateAsync(_state);
        Volatile.Write(ref _unsent, await _store.CountUnsentAsync());
    }

    /// <summary>Захват остановлен — след на сервере ждёт уборки.</summary>
    public static void NoteStopped() => TidyPending = true;

    /// <summary>
    /// После завершения захвата, в фоне: дождаться конца зачёта (не дольше 10 с), дослать точки,
    /// попросить сервер прибрать след и поставить его на паузу; убранное — снять и с телефона.
    /// </summary>
    public static void TidyAfterStop(CaptureTrackSync sync, Func<bool> busy)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                for (int i = 0; i < 100 && busy(); i++) await Task.Delay(100);
                await sync.SendAsync(null);
                var upTo = Math.Max(0, sync._nextSeq - 1);
                var (resp, status) = await sync._api.TidyTrackAsync(upTo, pause: true);
                if (resp is null)
                {
                    // 404: следа на сервере нет — убирать нечего.
                    if (status == 404) TidyPending = false;
                    await sync.SetStateAsync(CaptureTrackRules.StatePaused);
                    return;
                }
                await sync._store.DeleteAsync(resp.RemovedSeqs ?? Array.Empty<int>());
                await sync._store.MarkGapAsync(resp.GapSeqs ?? Array.Empty<int>());
                sync._state.State = CaptureTrackRules.StatePaused;
                await sync._store.SaveStateAsync(sync._state);
                TidyPending = false;
                TrailTidied?.Invoke(resp.RemovedSeqs?.Length ?? 0);
            }
            catch { }
        });
    }
}
