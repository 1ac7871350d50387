/*
 * Keeps a Bluetooth link to a Dragy sensor alive while the drag page holds it, and turns the
 * sensor's bytes into a bounded queue of points. Incoming chunks pass through a DragyFeed under
 * one lock and land in a pending queue, which the page empties with Drain. Hold and Release count
 * page holders. The last Release, or going to background, starts a 30-second timer before
 * disconnecting. Auto-connect retries with growing delays and stops after three failures in a row,
 * until a manual connect or a fresh entry into the drag page.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EucAppProject.Shared;
using Microsoft.Maui.ApplicationModel;

// Связь с датчиком Dragy для страницы драга: удержание страницей, автоподключение,
// отложенное отключение, поиск и выбор датчика.
namespace EucAppProject.Mobile.Services;

public sealed class DragySession
{
    /// <summary>
    /// Cap on queued points. OnStream drops the oldest once the queue passes this, so a page that
    /// stops draining loses its earliest points, not its newest.
    /// </summary>
    public const int MaxPending = 1500;
    /// <summary>
    /// Delay in ms between the last release (or going to background) and the real disconnect, so
    /// reopening the drag page within 30 s keeps the link.
    /// </summary>
    public const int ReleaseAfterMs = 30000;
    public const int SearchMs = 8000;
    /// <summary>
    /// Auto-connect gives up after this many failed tries in a row.
    /// </summary>
    public const int MaxAutoTries = 3;

    private readonly IDragyLink _link;
    private readonly DragStore _store;
    private readonly WheelSession? _wheel;
    /// <summary>
    /// Count of Hold calls not yet matched by Release. It is read without the lock; the delayed
    /// callbacks switch to the main thread before checking it.
    /// </summary>
    private int _holds;
    /// <summary>
    /// Consecutive failure streak. Any decoded point and any manual connect reset it, Failed raises
    /// it, and ScheduleRetry uses it to set the retry delay.
    /// </summary>
    private volatile int _fails;
    /// <summary>
    /// True while ConnectCoreAsync runs, so a second attempt returns false instead of overlapping
    /// the first.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Set just before a disconnect the session makes itself, so OnLink does not count the drop as
    /// a failure. Every connect attempt clears it.
    /// </summary>
    private bool _manualOff;
    // Приложение ушло в фон: автоподключение не выполняется.
    private bool _background;
    // После трёх неудач подряд сами больше не подключаемся — до «Подключить снова»
    // или нового захода в драг.
    private bool _gaveUp;
    // Отложенное отключение после закрытия драга.
    private CancellationTokenSource? _release;
    /// <summary>
    /// Guards _feed, _tmp and _pending, which both link callbacks and page calls touch.
    /// </summary>
    private readonly object _gate = new();
    private readonly DragyFeed _feed = new();
    /// <summary>
    /// Scratch list that OnStream reuses to collect the points from one chunk.
    /// </summary>
    private readonly List<DragyPoint> _tmp = new();
    private readonly Queue<DragyPoint> _pending = new();

    public DragySession(IDragyLink link, DragStore store, WheelSession? wheel = null)
    {
        _link = link;
        _store = store;
        _wheel = wheel;
        _link.Stream += OnStream;
        _link.StatusBytes += b =>
        {
            lock (_gate)
            {
                // Status bytes take the same lock as stream data because both update _feed.
                _feed.OnStatus(b);
            }
        };
        _link.LinkChanged += OnLink;
        _link.Log += s => AppLog.Info("DRAGY", s);
    }

    public bool Supported => _link.Supported;
    public bool AdapterOn => _link.AdapterOn;
    public bool Known => _store.DragyAddress.Length > 0;
    public string Model => _store.DragyModel;
    public string Label => DragyProtocol.Label(Model);
    public bool Connected => _link.Connected;
    /// <summary>
    /// Covers both the session's own attempt and any work the link reports as busy.
    /// </summary>
    public bool Connecting => _connecting || _link.Busy;
    public bool GaveUp => _gaveUp;

    // Пока идёт заход, автоподключение не выполняется.
    public bool RunActive { get; set; }

    // ── surface: points out in fix order, feed picture for the page header

    private void OnStream(byte[] chunk, double recvT)
    {
        lock (_gate)
        {
            _tmp.Clear();
            // Points decoded from this chunk are appended to _tmp. Any point at all proves the
            // sensor is talking, so the failure streak is reset.
            _feed.Push(chunk, recvT, _tmp);
            if (_tmp.Count > 0)
            {
                _fails = 0;
            }
            foreach (var f in _tmp)
            {
                _pending.Enqueue(f);
                // Example: with 1500 points queued, the 1501st evicts the oldest and the count
                // stays at 1500.
                if (_pending.Count > MaxPending)
                {
                    _pending.Dequeue();
                }
            }
        }
    }

    public void Drain(List<DragyPoint> into)
    {
        lock (_gate)
        {
            // Moves every queued point into the caller's list in arrival order and empties the
            // queue. The caller's list is appended to, not cleared.
            while (_pending.Count > 0)
            {
                into.Add(_pending.Dequeue());
            }
        }
    }

    public void ClearPending()
    {
        lock (_gate)
        {
            _pending.Clear();
        }
    }

    public bool Usable(double now, double minHz)
    {
        // A dropped link makes the feed unusable however fresh its last point is, so the lock is
        // skipped in that case.
        if (!_link.Connected)
        {
            return false;
        }
        lock (_gate)
        {
            return _feed.Usable(now, minHz);
        }
    }

    // Что показать человеку о Dragy: подключён ли, как давно была точка, частота, батарея.
    public DragyView View(double now)
    {
        lock (_gate)
        {
            // With no fix yet LastFixT is NaN, so the age is reported as infinity rather than NaN.
            return new DragyView(Known, Connecting, _link.Connected,
                _feed.LastFix,
                double.IsNaN(_feed.LastFixT) ? double.PositiveInfinity : now - _feed.LastFixT,
                _feed.Hz(now), _feed.Battery, _feed.Clock.Settled,
                _link.AdapterOn, _gaveUp);
        }
    }

    // Итог связи для журнала: сколько кадров и точек пришло и куда они ушли.
    private string StatsLine()
    {
        lock (_gate)
        {
            return $"кадров {_feed.Assembler.Frames}, сумма не сошлась {_feed.Assembler.BadSum}, "
                   + $"мусора {_feed.Assembler.Skipped} байт, точек {_feed.Fixes} (годных {_feed.Good}), "
                   + $"отброшено по времени {_feed.Dropped}, эпоха часов {_feed.Clock.Epoch}, "
                   + $"перезапусков {_feed.Clock.Resets}, перестроек {_feed.Clock.Rebases}";
        }
    }

    // ── requests of drag page

    public void Hold()
    {
        _background = false;
        // Only a holder arriving with no other holder and no pending release counts as a fresh
        // entry. Reopening inside the release window keeps the give-up state and the streak.
        if (_holds == 0 && _release == null)
        {
            _gaveUp = false;     // новый заход в драг — повод попробовать сначала
            _fails = 0;          // и свежий счётчик
        }
        _holds++;
        CancelRelease();
        if (Known && !_link.Connected && !Connecting && !_background)
        {
            AutoConnectAsync("драг открыт");
        }
    }

    public void Release()
    {
        // Clamped at zero so an unmatched Release cannot drive the count negative. Only the last
        // holder's release schedules the disconnect.
        if (_holds > 0)
        {
            _holds--;
        }
        if (_holds > 0)
        {
            return;
        }
        ScheduleRelease("драг закрыт");
    }

    public void Foreground(bool on)
    {
        _background = !on;
        if (!on)
        {
            // Going to background schedules the disconnect even while the page still holds the
            // link. The timer callback then disconnects because _background is true.
            if (_link.Connected || Connecting)
            {
                ScheduleRelease("приложение в фоне");
            }
            return;
        }
        // Returning to foreground revives the link only if the page still holds it.
        if (_holds > 0)
        {
            CancelRelease();
            if (Known && !_link.Connected && !Connecting)
            {
                AutoConnectAsync("возврат в приложение");
            }
        }
    }

    private void CancelRelease()
    {
        try
        {
            // Any exception from Cancel is swallowed, and the field is cleared either way.
            _release?.Cancel();
        }
        catch
        {
            // best-effort
        }
        _release = null;
    }

    private void ScheduleRelease(string why)
    {
        // Replaces any earlier timer, so at most one release is ever pending.
        CancelRelease();
        var cts = new CancellationTokenSource();
        _release = cts;
        Task.Delay(ReleaseAfterMs, cts.Token).ContinueWith(
            t =>
            {
                if (t.IsCanceled)
                {
                    return;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A cancel or a newer schedule that arrives after the delay has finished still
                    // wins. Comparing against the captured source ignores stale timers.
                    if (cts.IsCancellationRequested || _release != cts)
                    {
                        return;
                    }
                    _release = null;
                    // Held again and in the foreground means the page came back, so the link is
                    // kept.
                    if (_holds > 0 && !_background)
                    {
                        return;
                    }
                    if (!_link.Connected && !Connecting)
                    {
                        return;                              // Dragy не подключён — нечего обрывать
                    }
                    AppLog.Info("DRAGY", $"{why} — Dragy отключён; {StatsLine()}");
                    _manualOff = true;                       // своё отключение — не обрыв связи
                    _link.Disconnect();
                });
            },
            TaskScheduler.Default);
    }

    // Подключение без действия человека: заход в драг, возврат в приложение, повтор.
    private Task<bool> AutoConnectAsync(string why)
    {
        // No auto-connect after give-up, during a run or in the background. False comes back
        // without counting a failure.
        if (_gaveUp || RunActive || _background)
        {
            return Task.FromResult(false);
        }
        // Колесо переподключается — к Dragy попробуем позже.
        if (_wheel is { LinkLost: true })
        {
            AppLog.Info("DRAGY", "колесо переподключается — к Dragy позже");
            ScheduleRetry();
            return Task.FromResult(false);
        }
        AppLog.Info("DRAGY", $"подключаюсь к Dragy: {why}");
        return ConnectCoreAsync(_store.DragyAddress, null);
    }

    // Явное действие человека: счётчик неудач начинается заново.
    public Task<bool> ConnectAsync()
    {
        // A user-triggered connect clears the give-up state and the streak, which also re-enables
        // automatic retries.
        _gaveUp = false;
        _fails = 0;
        return ConnectCoreAsync(_store.DragyAddress, null);
    }

    private async Task<bool> ConnectCoreAsync(string addr, DragyFound? remember)
    {
        // An empty address or an attempt already in flight ends at once with false.
        if (addr.Length == 0 || _connecting)
        {
            return false;
        }
        _connecting = true;
        // Cleared so that a drop after this connect counts as unexpected in OnLink.
        _manualOff = false;
        try
        {
            if (!await _link.EnsurePermissionsAsync())
            {
                AppLog.Info("DRAGY", "нет разрешения Bluetooth");
                return false;
            }
            lock (_gate)
            {
                // Feed and queue are emptied before connecting, so points and clock state from an
                // earlier connection never mix with the new one.
                _feed.Reset();
                _pending.Clear();
            }
            var ok = await _link.ConnectAsync(addr);
            if (ok)
            {
                _gaveUp = false;
                // Only UseAsync sets remember. The picked sensor is stored only after a successful
                // connect, so a failed pick leaves the saved sensor unchanged.
                if (remember is { } found)
                {
                    _store.RememberDragy(found.Address, DragyProtocol.ModelOf(found.Name));
                    AppLog.Info("DRAGY", $"выбран Dragy: {Label}");
                }
            }
            else if (remember == null)
            {
                // Only failures against the saved sensor count toward give-up; a failed pick from
                // search does not.
                Failed();
            }
            return ok;
        }
        catch (Exception ex)
        {
            AppLog.Warn("DRAGY", "подключение: " + ex.GetType().Name);
            if (remember == null)
            {
                Failed();
            }
            return false;
        }
        finally
        {
            _connecting = false;
        }
    }

    // Три неудачи подряд — сами больше не подключаемся, иначе повтор.
    private void Failed()
    {
        // Example: after two failures, a third makes _fails 3, which reaches MaxAutoTries, so no
        // retry is scheduled.
        _fails++;
        if (_fails >= MaxAutoTries)
        {
            _gaveUp = true;
            AppLog.Info("DRAGY", $"Dragy не отвечает {_fails} раза подряд — " +
                                 $"сам больше не подключаюсь (до «Подключить снова» или нового захода в драг)");
            return;
        }
        ScheduleRetry();
    }

    private void OnLink(bool up)
    {
        if (up)
        {
            AppLog.Info("DRAGY", $"на связи: {Label}");
            return;
        }
        var stats = StatsLine();     // до Reset: он обнуляет счётчики
        lock (_gate)
        {
            _feed.Reset();
        }
        AppLog.Info("DRAGY", "связь с Dragy закрыта" + (_manualOff ? "" : " (сама)") + $"; {stats}");
        // An unexpected drop while the page holds a known sensor counts as a failure, leading to a
        // retry or to give-up.
        if (!_manualOff)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_holds > 0 && Known)
                {
                    Failed();
                }
            });
        }
    }

    private void ScheduleRetry()
    {
        if (_holds <= 0 || !Known || _manualOff || _gaveUp || _background)
        {
            return;
        }
        // The delay grows with the streak: 3000 ms at 0 failures, 6000 at 1, and 12000 at 2 or
        // more.
        Task.Delay(3000 << Math.Min(_fails, 2)).ContinueWith(
            _ => MainThread.BeginInvokeOnMainThread(() =>
            {
                // Conditions are checked again when the delay ends, because the page, link or
                // store may have changed meanwhile. AutoConnectAsync then also rechecks give-up,
                // the run and background.
                if (_holds > 0 && Known && !_manualOff && !_link.Connected && !Connecting)
                {
                    _ = AutoConnectAsync("повтор");
                }
            }),
            TaskScheduler.Default);
    }

    // ── search (manual, from the drag page) ───────────────────

    public async Task<DragySearch> SearchAsync(CancellationToken ct)
    {
        // Bluetooth off and missing permission come back as status values with an empty list,
        // leaving the current link untouched.
        if (!_link.AdapterOn)
        {
            return new DragySearch(Array.Empty<DragyFound>(), DragySearch.BluetoothOff);
        }
        if (!await _link.EnsurePermissionsAsync())
        {
            return new DragySearch(Array.Empty<DragyFound>(), DragySearch.NoPermission);
        }
        _manualOff = true;                 // наше отключение не считается «связь сама отвалилась»
        _link.Disconnect();
        // The scan runs for SearchMs and can be stopped early through the token.
        return await _link.SearchAsync(SearchMs, ct);
    }

    public Task<bool> UseAsync(DragyFound d)
    {
        _gaveUp = false;
        _fails = 0;
        // Passing the found device routes the call to the remember path in ConnectCoreAsync.
        return ConnectCoreAsync(d.Address, d);
    }

    public void Forget()
    {
        // Marked as the session's own disconnect so OnLink does not count it; the stored sensor,
        // the feed and the queue are then wiped.
        _manualOff = true;
        _link.Disconnect();
        _store.ForgetDragy();
        lock (_gate)
        {
            _feed.Reset();
            _pending.Clear();
        }
        AppLog.Info("DRAGY", "Dragy забыт");
    }
}
