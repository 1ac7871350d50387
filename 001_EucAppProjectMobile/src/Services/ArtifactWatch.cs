using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Наблюдатель камней. Раз в секунду берёт свежие фиксы позиции и состояние шлема, время от времени подгружает список камней, отмечает камень рядом и сам забирает его, когда это разрешает <see cref="ArtifactWatchRule"/>.</summary>
public sealed class ArtifactWatch
{
    /// <summary>Как часто подгружать список в фоне.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(60);

    private readonly ApiClient _api;
    private readonly ICaptureLocationSource _gps;
    private readonly WheelSession _wheel;
    private Timer? _timer;
    /// <summary>Текущая загрузка списка, или <c>null</c>. Одна задача на всех, прочие вызовы дожидаются её.</summary>
    private Task<bool>? _loadTask;
    private readonly object _lock = new();
    private List<ArtifactDto> _live = new(); private DateTime _loadedUtc = DateTime.MinValue; private bool _claiming, _ticking;
    private readonly ArtifactWatchRule _rule = new();

    /// <summary>id камня рядом, или 0.</summary>
    public long NearId { get; private set; }

    public event Action? Changed;
    /// <summary>Фраза, которую только что произнесли голосом.</summary>
    public event Action<string>? Said;
    /// <summary>Последняя позиция не старше 60 с. <c>null</c> — позиции нет.</summary>
    public (double Lat, double Lon)? Me { get { var f = FixNow(); return f is { AgeS: <= 60 } ? (f.Value.Lat, f.Value.Lon) : null; } }
    /// <summary>Наименьшая дистанция до точки по фиксам за минуту с точностью не хуже 50 м; без таких — по последней позиции. <c>null</c> — нет ни того, ни другого.</summary>
    public double? DistanceTo(double lat, double lon)
    {
        double b = double.MaxValue;
        // Fixes that are unreadable or worse than 50 m are ignored; a source error is swallowed
        // and falls back to the last position.
        try { foreach (var f in _gps.Recent(60000L)) if (f.AccM is <= 50) b = Math.Min(b, ArtifactRules.DistanceM(f.Lat, f.Lon, lat, lon)); } catch { }
        if (b < double.MaxValue) return b;
        var me = Me; return me == null ? null : ArtifactRules.DistanceM(me.Value.Lat, me.Value.Lon, lat, lon);
    }

    /// <summary>Только живые камни: не забранные и не истёкшие.</summary>
    public IReadOnlyList<ArtifactDto> Live { get { lock (_lock) return _live.Where(a => !_rule.Gone(a.Id) && a.ExpiresAt > DateTime.UtcNow).ToList(); } }
    /// <summary>
    /// 1 means mine, 2 means gone or expired, 0 means still claimable; an item being retried stays
    /// 0 even if it has left the list.
    /// </summary>
    public int StateOf(long id) { lock (_lock) return _rule.Mine(id) ? 1 : _rule.Gone(id) ? 2 : _rule.Retrying(id) ? 0 : _live.Any(a => a.Id == id && a.ExpiresAt > DateTime.UtcNow) ? 0 : 2; }

    public ArtifactWatch(ApiClient api, ICaptureLocationSource gps, WheelSession wheel) { _api = api; _gps = gps; _wheel = wheel; }

    public void Start()
    {
        if (_timer != null) return;
        // The first tick waits 5 s, then repeats every second; a second Start call does nothing.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));
    }

    /// <summary>Обновить список сейчас, не дожидаясь фонового интервала.</summary>
    public Task<bool> RefreshAsync() => LoadAsync(true);
    private Task<bool> LoadAsync(bool force)
    {
        // уже грузят — отдаём ту же задачу, новую не создаём
        lock (_lock)
        {
            // An unfinished load is shared, so overlapping callers never start a second request.
            if (_loadTask is { IsCompleted: false } t) return t;
            // Without force, a load within 60 s of the last success reports true without going to
            // the network.
            if (!force && DateTime.UtcNow - _loadedUtc < RefreshEvery) return Task.FromResult(true);
            return _loadTask = LoadCoreAsync();
        }
    }
    private async Task<bool> LoadCoreAsync()
    {
        // Yielding returns the task to LoadAsync before the request starts, so the lock is not
        // held across network work.
        await Task.Yield();      // уйти с вызывающего потока
        // A null list counts as a failure and leaves the old list and load time unchanged, so the
        // next eligible tick retries.
        try { var a = await _api.GetArtifactsAsync(); if (a == null) return false; lock (_lock) { _live = a; _loadedUtc = DateTime.UtcNow; } Changed?.Invoke(); return true; }
        catch (Exception e) { AppLog.Warn("ART", "список камней: " + e.GetType().Name); return false; }
    }

    /// <summary>Последний фикс позиции; <c>null</c> — нет или ошибка.</summary>
    private ArtifactWatchRule.Fix? FixNow()
    {
        // A missing accuracy becomes NaN; the age arrives in ms and is turned into seconds.
        try { return _gps.TryGetLatest(out var lat, out var lon, out var acc, out var at) ? new ArtifactWatchRule.Fix(lat, lon, acc ?? double.NaN, at / 1000.0) : null; } catch { return null; }
    }
    /// <summary>Фиксы за последние 10 с.</summary>
    private List<ArtifactWatchRule.Fix> FixesNow()
    {
        var r = new List<ArtifactWatchRule.Fix>();
        try { foreach (var f in _gps.Recent(10000L)) r.Add(new(f.Lat, f.Lon, f.AccM ?? double.NaN, f.AgeMs / 1000.0)); } catch { }
        // ничего за окно — берём последний единичный фикс
        if (r.Count == 0) { var m = FixNow(); if (m is { } x) r.Add(x); }
        return r;
    }
    /// <summary>Возраст живых данных шлема и модуль скорости; нет связи или данных — бесконечный возраст.</summary>
    private (double Age, double Kmh) WheelNow()
    {
        try
        {
            if (!_wheel.IsConnected || _wheel.LinkLost) return (double.PositiveInfinity, 0);
            var s = _wheel.State;
            if (!s.HasLive) return (double.PositiveInfinity, 0);
            double age = (DateTime.UtcNow - s.LiveUtc).TotalSeconds;
            // A negative age from clock skew is clamped to 0; the speed is used without its sign.
            return (age < 0 ? 0 : age, Math.Abs(s.SpeedKmh));
        }
        catch { return (double.PositiveInfinity, 0); }
    }

    /// <summary>Тик раз в секунду; пока прежний не закончился, новый пропускается.</summary>
    private void Tick()
    {
        // The 1 s timer can fire again while a tick is still running; the flag drops overlapping
        // ticks instead of stacking them.
        lock (_lock) { if (_ticking) return; _ticking = true; }
        try
        {
            var f = FixNow();
            var fixes = FixesNow();
            // The list is loaded only when a fresh position exists, so idle phones make no
            // background requests.
            if (f is { AgeS: <= 5 }) _ = LoadAsync(false);   // позиция свежая — подгрузить список, если пора
            var live = Live;
            var (age, kmh) = WheelNow();
            bool signed = _api.State?.HasToken ?? false;
            ArtifactWatchRule.Step s;
            // The rule is only called under the lock because ClaimAsync changes its state from
            // another thread.
            lock (_lock) { s = _rule.TickFixes(DateTime.UtcNow, fixes, age, kmh, signed, live); }
            if (s.NearId != NearId) { NearId = s.NearId; Changed?.Invoke(); }
            if (!string.IsNullOrEmpty(s.Log)) AppLog.Info("ART", s.Log);
            if (!string.IsNullOrEmpty(s.Say)) Say(s.Say);
            // The claim uses the fix the rule picked, falling back to the latest one; level 0 or
            // below is sent as 1; no claim is made without any fix.
            if (s.ClaimId != 0 && (s.Via ?? f) is { } k) _ = ClaimAsync(s.ClaimId, s.Level > 0 ? s.Level : 1, k, age, kmh);
        }
        catch (Exception e) { AppLog.Warn("ART", "тик: " + e.GetType().Name); }
        finally { lock (_lock) _ticking = false; }
    }

    // NaN и ±Infinity в запрос не передаются — вместо них 9999.
    private static double Finite(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 9999 : v;

    /// <summary>Забрать камень; одновременно идёт не больше одного запроса. Ответ разбирает <see cref="ArtifactWatchRule.OnResult"/>.</summary>
    private async Task ClaimAsync(long id, int level, ArtifactWatchRule.Fix f, double wAge, double wKmh)
    {
        // A claim already in flight makes this call return quietly; the tick simply asks again on
        // a later second.
        lock (_lock) { if (_claiming) return; _claiming = true; }
        // A null reply (no connection) is still handed to the rule, which decides what to say and
        // whether the item is gone.
        try { var r = await _api.ClaimArtifactAsync(id, new ArtifactClaimRequest(f.Lat, f.Lon, Finite(f.AccM), Finite(f.AgeS), Finite(wAge), Finite(wKmh))); AppLog.Info("ART", "забор: " + (r?.Status ?? "нет связи") + (r is { Level: > 0 } ? ", уровень " + r.Level : "")); string say; bool gone; lock (_lock) { say = _rule.OnResult(id, level, r); gone = _rule.Gone(id); } if (say.Length > 0) Say(say); if (gone) Changed?.Invoke(); }
        catch (Exception e) { AppLog.Warn("ART", "забор: " + e.GetType().Name); }
        finally { lock (_lock) _claiming = false; }
    }

    private void Say(string phrase)
    {
        // Speech and subscriber errors are swallowed separately, so a failure in one never blocks
        // the other.
        try { VoiceOut.Speak("ART", phrase, true, false); } catch { }
        try { Said?.Invoke(phrase); } catch { }
    }
}
