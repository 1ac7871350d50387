using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// «Наборы полётов на ходу» (wheelpreset-ride.md) — проигрыватель четырёх кнопок. Касание M1..M4 подключает набор как ход:
/// едем — встанет на остановке, стоим — записывается сразу; всё прогоняется через <see cref="WheelParamPreset.PlanApply"/> и
/// запись хоста и читается обратно. Логика чистая от MAUI: модель колеса, журнал, снимок ехали ли
/// и любой способ сказать колесу встать на паузу вкалываются снаружи (<see cref="IPresetRideHost"/>), модульные проверки крутят
/// ход на подделках. Меняет ПАРАМЕТРЫ колеса, на движение не влияет — поэтому общий замок «во время езды не пишем» сюда не идёт.
/// </summary>
public sealed class PresetRide
{
    /// <summary>До этой скорости записываем (верх полоски — на ходу в жёлтой зоне ≤ 6 км/ч, у меня ниже).</summary>
    public const double MaxKmh = 3.0;

    /// <summary>Сколько держится строка результата и штриховка.</summary>
    public const int ResultSec = 8;
    /// <summary>Сколько держится записка «нельзя» — заметнее результата, но не копится: касание заменяет.</summary>
    public const int NoteSec = 5;

    // 1 c при 1,5-секундном тике ловило вираж или остановку у светофора — запрос лишь проверку (12.07).
    /// <summary>Сколько тиков подряд ехал ноль, прежде чем ждавшая запись пошла.</summary>
    public const int StopTicks = 2;

    // Потолок ожидания: после него молча всё равно не пишем — 12.07 запрос висел из-за одного отказа и тоста не было.
    /// <summary>Сколько ждать остановки без связи, прежде чем отменить ожиданную запись.</summary>
    public const int PendingNoLinkSec = 120;
    /// <summary>Сколько раз подряд подцеплять запись, накопившуюся во время доношения.</summary>
    public const int MaxRepends = 3;

    private readonly WheelParamPresetStore _store;
    private readonly WheelPresetSlots _slots;
    private readonly IPresetRideHost _host;

    private readonly object _gate = new();

    // ── всё ниже — под _gate ────────────────────────────────────────────────

    /// <summary>Номер, ждущий остановки; 0 — никого. <c>_pendingWheel</c> — под каким колесом нажато: переехал — забываем, писать в чужое нельзя.</summary>
    private int _pendingN;
    private string _pendingWheel = "";
    private string _pendingId = "";
    private int _stillTicks;
    /// <summary>Когда ждущая запись осталась без связи с колесом: дольше <see cref="PendingNoLinkSec"/> — отменяем, не копим.</summary>
    private DateTime _pendingNoLinkSince;
    /// <summary>Подряд подцеплённых остановок после доношения (во время записи пришла новая запись).</summary>
    private int _repends;

    private int _applyingN;
    private int _step, _total;
    private string _applyingName = "";
    private Result? _result;

    private int _noteN;
    private string _noteText = "";
    private PresetToastTone _noteTone;
    private DateTime _noteUntil;

    public event Action? Changed;

    public PresetRide(WheelParamPresetStore store, WheelPresetSlots slots, IPresetRideHost host)
    {
        _store = store; _slots = slots; _host = host;
    }

    /// <summary>Идёт ли сейчас запись набора.</summary>
    public bool Applying
    {
        get { lock (_gate) return _applyingN != 0; }
    }

    /// <summary>Номер кнопки, ждущей остановки; 0 — никого.</summary>
    public int PendingN
    {
        get { lock (_gate) return _pendingN; }
    }

    // ════════════════════════════════ под чем набор на кнопке ════════════════════════════════

    /// <summary>Этого колеса и существующий набор под кнопкой; иначе null (пустой, не дотянули до min, чужое колесо).</summary>
    public WheelParamPreset? PresetOn(int n)
    {
        // Buttons are numbered 1..4. Any other number yields no preset.
        if (n is < 1 or > WheelPresetSlots.Count) return null;
        var wheel = _host.ButtonsWheel;                           // под какими кнопки — их выбирали под этим колесом
        if (string.IsNullOrEmpty(wheel)) return null;
        var id = _slots.Get(wheel)[n - 1];
        var p = id == null ? null : _store.FindById(id);
        // The preset must exist and belong to the buttons' wheel. An empty slot or a deleted id
        // gives null.
        return p is { } p2 && p2.ForWheel(wheel) ? p2 : null;
    }

    /// <summary>
    /// Какой набор подключён сейчас — только когда КАЖДОЕ переносимое значение набора равно тому, что показывает колесо
    /// (и именно тот набор подключал, если их два совпадают). Колесо переподключили, константы ушли в ОЗУ вечернее — подсветку
    /// снимаем, пока не подключат снова.
    /// </summary>
    public string? ActiveId()
    {
        var wheel = _host.LiveWheel;
        if (wheel == null || _host.Adapter is not { } wa) return null;
        // The remembered active id picks the right preset when two presets hold equal values.
        var active = _slots.Active(wheel);                        // запомненный набор — среди омонимов верный, а не первый по счёту
        var p = active == null ? null : _store.FindById(active);
        if (p == null || !p.ForWheel(wheel) || !p.ForAdapter(wa) || p.Values.Count == 0) return null;
        foreach (var kv in p.Values)
        {
            var wp = wa.Params.FirstOrDefault(x => x.Id == kv.Key);
            // Values that cannot be compared do not affect the match: unknown params, params whose
            // echo differs, params excluded from presets, and values outside Min..Max.
            if (wp == null || wp.EchoDiffers || WheelParamPreset.NotForPreset(wp) || kv.Value < wp.Min || kv.Value > wp.Max) continue;
            // A failed read counts as unknown rather than a mismatch, so only a value the wheel
            // actually reports can remove the highlight.
            int? now; try { now = wa.Read(wp); } catch { now = null; }
            if (now is { } v && v != kv.Value) return null;       // колесо сказало не то, что в наборе, — вне набора
        }
        return active;
    }

    /// <summary>На этой кнопке подключённый и нет ли в нём того, что колесо прислало их колодок (и записью не подтвердило).</summary>
    private bool ActiveWarn(string wheel, string id) => _slots.ActiveUnconfirmed(wheel, id).Length > 0;

    // ════════════════════════════════════ вид четырёх кнопок ════════════════════════════════════

    public PresetBtnView[] View(DateTime nowUtc)
    {
        var views = new PresetBtnView[WheelPresetSlots.Count];
        var wheel = _host.ButtonsWheel;
        // Buttons show live states only when the wheel they were chosen under is the connected
        // wheel and an adapter exists. Otherwise every filled button reads Offline or Pending.
        bool live = wheel != null && PresetWheelKey.Same(wheel, _host.LiveWheel) && _host.Adapter != null;
        var active = live ? ActiveId() : null;
        lock (_gate)
        {
            for (var n = 1; n <= WheelPresetSlots.Count; n++)
            {
                var p = PresetOn(n);
                if (p == null) { views[n - 1] = new PresetBtnView(n, PresetBtnKind.Empty, "", false, 0); continue; }

                // Priority when live is Writing, then Pending, then Active, then Stored.
                var kind = !live ? (_pendingN == n ? PresetBtnKind.Pending : PresetBtnKind.Offline)
                    : _applyingN == n ? PresetBtnKind.Writing
                    : _pendingN == n ? PresetBtnKind.Pending
                    : p.Id == active ? PresetBtnKind.Active : PresetBtnKind.Stored;

                // штриховка — запоминаем, что колесо прислало из своих колодок; у наборca их нет (сбор схлопывает PRESET)
                var warn = kind == PresetBtnKind.Active
                    ? ActiveWarn(wheel!, p.Id)
                    : _result is { } r && r.N == n && PresetWheelKey.Same(r.Wheel, wheel) && r.Warn;

                // Progress is a fraction of plan steps, for example 3 of 6 gives 0.5. It stays 0
                // until the plan size is known.
                var prog = kind == PresetBtnKind.Writing && _total > 0 ? (double)_step / _total : 0;
                // The warning hatch is hidden while writing.
                views[n - 1] = new PresetBtnView(n, kind, p.Name, warn && kind != PresetBtnKind.Writing, prog);
            }
        }
        return views;
    }

    /// <summary>Строка статуса под гонкой: само ходовое подключено не показывается (двойное сообщение), остальное — пока не устареет.</summary>
    public string? Toast(DateTime nowUtc, out PresetToastTone tone)
    {
        lock (_gate)
        {
            tone = PresetToastTone.Green;
            // Toast priority is the running write, then the waiting tap, then an unexpired note,
            // then a result younger than ResultSec.
            if (_applyingN != 0)
                return L.F("wpreset.toast.writing", PresetRideText.Head(_applyingN, PresetRideText.Short(_applyingName)), _step, _total);
            if (_pendingN > 0)
            {
                tone = PresetToastTone.Amber;
                return L.F("wpreset.toast.pending", PresetRideText.Head(_pendingN, PresetRideText.Short(NameOfLocked(_pendingN))));
            }
            if (_noteN > 0 && nowUtc < _noteUntil)
            {
                tone = _noteTone;
                return _noteText;
            }
            if (_result is { } r && (nowUtc - r.AtUtc).TotalSeconds < ResultSec) return ResultText(r, out tone);
            return null;
        }
    }

    private string NameOfLocked(int n) => PresetOn(n)?.Name ?? "";

    private static string ResultText(Result r, out PresetToastTone tone)
    {
        var head = PresetRideText.Head(r.N, PresetRideText.Short(r.Name));
        // A result with a reason and nothing written is shown as "not written" and does not list
        // its parts.
        if (r.Why != null && r.Written == 0)
        {
            tone = PresetToastTone.Amber;
            return L.F("wpreset.res.notwritten", head, PresetRideText.ShortWhy(r.Why));
        }
        if (!r.Warn) { tone = PresetToastTone.Green; return L.F("wpreset.onwheel", head); }
        tone = PresetToastTone.Amber;
        var parts = new List<string>();
        if (r.Failed.Length > 0)
            parts.Add(L.F("wpreset.res.failed", string.Join(", ", r.Failed.Select(Lower)))
                      + (r.Why != null ? L.F("wpreset.res.why", Lower(PresetRideText.ShortWhy(r.Why).TrimEnd('.'))) : ""));
        if (r.Skipped.Length > 0)
            parts.Add(L.F("wpreset.res.skipped", string.Join(", ", r.Skipped.Select(Lower))));
        if (r.Unconfirmed.Length > 0)
            parts.Add(L.F("wpreset.res.unconfirmed", string.Join(", ", r.Unconfirmed.Select(Lower))));
        return head + ": " + string.Join("; ", parts);
    }

    /// <summary>
    /// Only the first character is lowered, using Russian casing rules. An empty string is returned
    /// unchanged.
    /// </summary>
    private static string Lower(string s) => s.Length == 0 ? s : char.ToLower(s[0], CultureInfo.GetCultureInfo("ru-RU")) + s[1..];

    // ════════════════════════════════════ касание кнопки ════════════════════════════════════

    /// <summary>Касание M_n. <see cref="PresetTap.OpenSheet"/> — кнопка пустая: открой меню наборов. Прочее решает журнал/писк в MAUI.</summary>
    public PresetTap Tap(int n, DateTime nowUtc)
    {
        var p = PresetOn(n);
        if (p == null) return PresetTap.OpenSheet;
        var wheel = _host.ButtonsWheel;
        bool live = wheel != null && PresetWheelKey.Same(wheel, _host.LiveWheel) && _host.Adapter != null;

        lock (_gate)
        {
            // Taps during a write are ignored rather than queued.
            if (_applyingN != 0) return PresetTap.None;                      // идёт запись — не вклиниваемся
            // Tapping the button that is already waiting cancels it. A different button replaces
            // the waiting one and then carries on.
            if (_pendingN == n) { ClearPendingLocked(); NoteLocked(n, L.F("wpreset.tap.cancelled", PresetRideText.Head(n, PresetRideText.Short(p.Name))), PresetToastTone.Gray, nowUtc); _host.Log($"режим {n}: ждал остановки — отменён касанием"); Fire(); return PresetTap.None; }
            if (_pendingN != 0) { _host.Log($"режим {_pendingN}: ждал остановки — отменён касанием режима {n}"); ClearPendingLocked(); }
            _repends = 0;                                                    // пользовательское касание — не доехавшие остановки
        }

        if (!live)
        {
            Note(n, L.F("wpreset.nowheel", PresetRideText.Head(n, p.Name)), PresetToastTone.Blue, nowUtc);
            return PresetTap.None;
        }

        var active = ActiveId();
        // A tap on the already active preset writes nothing and only reports its state, including
        // any values left unconfirmed.
        if (p.Id == active)                                       // и на кнопке и в ОЗУ — ничего не делаем
        {
            var un = _slots.ActiveUnconfirmed(wheel!, p.Id);
            Note(n, un.Length > 0
                ? L.F("wpreset.tap.unconfirmed", PresetRideText.Head(n, p.Name), string.Join(", ", un.Select(Lower)))
                : L.F("wpreset.onwheel", PresetRideText.Head(n, p.Name)),
                un.Length > 0 ? PresetToastTone.Amber : PresetToastTone.Green, nowUtc);
            return PresetTap.None;
        }

        // Speed is compared as an absolute value, so reversing counts as moving.
        if (Math.Abs(_host.SpeedKmh) > MaxKmh)                   // едем — встанет на остановке
        {
            lock (_gate) { _pendingN = n; _pendingId = p.Id; _pendingWheel = PresetWheelKey.Of(wheel!); _stillTicks = 0; _noteN = 0; }
            _host.Log($"{PresetRideText.LogHead(n)}: едем {Math.Abs(_host.SpeedKmh).ToString("0", CultureInfo.InvariantCulture)} км/ч — встанет на остановке");
            Fire();
            return PresetTap.None;
        }

        // TryApply returns false only if another write took the slot between the checks above and
        // this call.
        if (!TryApply(n, p)) Note(n, L.T("wpreset.tap.busy"), PresetToastTone.Gray, nowUtc);
        return PresetTap.None;
    }

    private void ClearPendingLocked()
    {
        _pendingN = 0; _pendingId = _pendingWheel = ""; _stillTicks = 0; _pendingNoLinkSince = default;
    }

    /// <summary>Отмена из-за обстоятельств (свежий журнал той же минуты: скрутили головой, открыли карту) — «не даём колесу подтвердить»: писк и запись не нужны — всё это сделано ручкой.</summary>
    public void CancelPending(string why)
    {
        int n;
        lock (_gate) { n = _pendingN; if (n == 0) return; ClearPendingLocked(); }
        _host.Log($"режим {n}: ждал остановки — {why}, не записываю");
        Fire();
    }

    // ════════════════════════════════════ опрос скорости (раз в 1,5 c) ════════════════════════════════════

    public void Tick(DateTime nowUtc)
    {
        int n;
        string? id, wheel;
        // Pending state is copied under the lock, and the slower store and host lookups run
        // outside it.
        lock (_gate) { n = _pendingN; id = _pendingId; wheel = _pendingWheel; }
        if (n == 0) return;

        var p = PresetOn(n);
        // A waiting tap is dropped if the button now holds a different preset id or the buttons
        // belong to another wheel, so nothing is written into a set the rider did not pick.
        if (p == null || p.Id != id || !PresetWheelKey.Same(wheel, _host.ButtonsWheel))
        {
            lock (_gate) { if (_pendingN == n) ClearPendingLocked(); NoteLocked(n, L.F("wpreset.tick.wheel_changed", n), PresetToastTone.Gray, nowUtc); }
            _host.Log($"режим {n}: ждал остановки, но колесо или набор сменились — не записываю");
            Fire();
            return;
        }

        if (!PresetWheelKey.Same(wheel, _host.LiveWheel) || _host.Adapter == null)   // колесо ушло на время ожидания — связи нет, записывать нет куда
        {
            bool giveup;
            lock (_gate)
            {
                // Time spent without a link does not count as standing still, so after
                // reconnecting the stop count starts again from zero.
                _stillTicks = 0;                                  // стоит не на колесе — на связь двойка остановок не считается
                // The no-link clock starts only on the first tick without a link and keeps that
                // start time. Any tick with a link resets it to default. With PendingNoLinkSec =
                // 120, the wait is dropped after more than 2 minutes in a row without the wheel.
                _pendingNoLinkSince = _pendingNoLinkSince == default ? nowUtc : _pendingNoLinkSince;
                giveup = _pendingN == n && (nowUtc - _pendingNoLinkSince).TotalSeconds > PendingNoLinkSec;
                if (giveup) { ClearPendingLocked(); NoteLocked(n, L.F("wpreset.tick.nolink", n, PendingNoLinkSec / 60), PresetToastTone.Gray, nowUtc); }
            }
            if (giveup) { _host.Log($"режим {n}: ждал остановки — связи не было дольше {PendingNoLinkSec / 60} мин, отменён"); Fire(); }
            return;
        }

        if (Math.Abs(_host.SpeedKmh) > MaxKmh)
        {
            lock (_gate) { _stillTicks = 0; _pendingNoLinkSince = default; }
            // Moving restarts the stop count. A link is present here, so the no-link clock is also
            // cleared.
            return;       // поехал с места — счёт впустую, ждём дальше
        }

        string? liveWheel;
        IWheelAdapter? adapter;
        lock (_gate)
        {
            _pendingNoLinkSince = default;                        // связь есть — часы потери связи останавливаем
            // Both checks run again here because the state may have changed after the snapshot at
            // the top of Tick. Writing needs StopTicks consecutive still ticks: with a 1.5 s tick
            // and StopTicks = 2, that is about 3 s at or under MaxKmh.
            if (_pendingN != n || ++_stillTicks < StopTicks) return;
            if (_applyingN != 0) return;                          // во время записи колёса не трогаем — запись и встанет
            ClearPendingLocked();
            // The busy marker is set inside the same lock that cleared the pending tap, so a Tap
            // or TryApply arriving after the lock is released sees Applying and backs off instead
            // of starting a second write.
            _applyingN = n; _step = 0; _total = 0;                // занимаем крышку ДО Fire — иначе касание влезет
            _applyingName = p.Name; _noteN = 0;
            liveWheel = _host.LiveWheel; adapter = _host.Adapter;
        }
        _ = RunApplyAsync(n, p, liveWheel, adapter);
    }

    // ════════════════════════════════════ запись ════════════════════════════════════

    private void Note(int n, string text, PresetToastTone tone, DateTime nowUtc)
    {
        lock (_gate) NoteLocked(n, text, tone, nowUtc);
        Fire();
    }

    private void NoteLocked(int n, string text, PresetToastTone tone, DateTime nowUtc)
    {
        _noteN = n; _noteText = text; _noteTone = tone; _noteUntil = nowUtc.AddSeconds(NoteSec);
    }

    private void Fire()
    {
        // A listener that throws does not break the model's state changes.
        try { Changed?.Invoke(); } catch { /* слушатель из MAUI может упасть — модель это не валит */ }
    }

    /// <summary>Записать набор прямо сейчас (то же, что внутри тика, но без проверки скорости). true — запись пошла.</summary>
    public bool TryApply(int n, WheelParamPreset p)
    {
        var wheel = _host.LiveWheel;
        var wa = _host.Adapter;
        lock (_gate)
        {
            if (_applyingN != 0) return false;
            // A call without a real button (n <= 0) is stored as -1, so Applying still reads true.
            // Because n is not positive, RunApplyAsync never re-arms a waiting tap for it.
            _applyingN = n > 0 ? n : -1; _step = 0; _total = 0; _applyingName = p.Name; _noteN = 0;
        }
        _ = RunApplyAsync(n, p, wheel, wa);
        return true;
    }

    /// <summary>Записать набор и дождаться конца. false — занято (пишется другой набор).</summary>
    public async Task<bool> ApplyAsync(int n, WheelParamPreset p)
    {
        var wheel = _host.LiveWheel;
        var wa = _host.Adapter;
        lock (_gate)
        {
            if (_applyingN != 0) return false;
            // A tap waiting on another button is dropped, so it cannot start right after this
            // write finishes.
            if (_pendingN != 0 && _pendingN != n) ClearPendingLocked();      // ждущее нажатие другой кнопки отменяем — иначе оно вклинится в конце этой записи
            _applyingN = n > 0 ? n : -1; _step = 0; _total = 0; _applyingName = p.Name; _noteN = 0;
        }
        await RunApplyAsync(n, p, wheel, wa);
        return true;
    }

    private async Task RunApplyAsync(int n, WheelParamPreset p, string? w, IWheelAdapter? a)
    {
        Fire();                                                   // первый шаг показать сразу
        bool moved = false;
        Result result;
        // A crash inside the run still produces a result, so the busy marker is always cleared
        // below.
        try { (result, moved) = await ApplyCoreAsync(n, p, w, a); }
        catch (Exception e) { result = new Result(n, PresetWheelKey.Of(w), p.Name, 0, 0, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), L.F("wpreset.apply.crash", e.GetType().Name), DateTime.UtcNow); }

        lock (_gate)
        {
            _applyingN = 0; _step = _total = 0; _result = result;
            // жала записи пока шла — время подумать ещё стоило бы достаточно: подцепляем остановку заново, но не бесконечно
            if (moved && n > 0 && _pendingN == 0 && _repends < MaxRepends)
            {
                _pendingN = n; _pendingId = p.Id; _pendingWheel = PresetWheelKey.Of(w); _stillTicks = 0; _repends++;
            }
        }
        Fire();
    }

    private async Task<(Result, bool moved)> ApplyCoreAsync(int n, WheelParamPreset p, string? w, IWheelAdapter? a)
    {
        var none = Array.Empty<string>();
        string wk = PresetWheelKey.Of(w);
        // Without a live wheel or an adapter, a result is still returned with a reason.
        if (w == null || a == null)
            return (Ret(L.T("wpreset.why.nowheel")), false);
        // не с этим колесом — не пишем: касание сделано с экрана конфигуратора, набор его модели и его двух кнопок
        if (!p.ForWheel(w) || !p.ForAdapter(a)) return (Ret(L.T("wpreset.why.other_wheel")), false);

        if (!_host.CanWrite(out var blocker))
        {
            // The second value reports whether the rider was moving when writing was refused.
            // RunApplyAsync uses it to decide whether to wait for a stop again.
            return (Ret(blocker), Math.Abs(_host.SpeedKmh) > MaxKmh);
        }

        if (p.Values.Count == 0)
            return (Ret(p.PedalsMissing
                ? L.F("wpreset.why.no_settings_left", WheelParamPreset.PedalsDroppedShort)
                : L.T("wpreset.why.empty")), false);
        var plan = p.PlanApply(a);
        var outside = p.Values.Count(kv => { var wp = a.Params.FirstOrDefault(x => x.Id == kv.Key); return wp == null || WheelParamPreset.NotForPreset(wp) || kv.Value < wp.Min || kv.Value > wp.Max; });

        lock (_gate) { _total = plan.Count; _step = 0; }
        Fire();

        if (plan.Count == 0)                                      // всё совпало — ничего писать не надо
        {
            // With an empty plan, values outside the wheel's range mean the preset was not
            // applied. It is reported as unfit and is not marked active.
            if (outside > 0) return (Ret(L.F("wpreset.why.unfit", outside)), false);   // набор не трогали; свои значения — в колесе как есть
            // всё сходится с колесом: подключаем набор, пусть всё горит зелёным (контроль пришёл ровно тем, что лежит в наборе)
            var clean = NoEchoTitles(p, a);                        // свои значения всего набора (не только этого модуля), но не PRESET
            _slots.SetActive(w, p.Id, clean);
            _host.Log($"{PresetRideText.LogHead(n)}: в колесе уже всё как в наборе");
            return (new Result(n, wk, p.Name, 0, 0, clean, none, none, null, DateTime.UtcNow), false);
        }

        int confirmed = 0;
        var unconf = new List<string>();                           // записано, колесо не показывает своё
        var failed = new List<string>();
        var skipped = new List<string>();
        string? stopWhy = null;                                   // отказ связи/нельзя — остальные тем же и будут
        bool gate = false;                                        // встали — всё, что от рывка, можно

        foreach (var (wp, _, target) in plan)
        {
            // The live wheel is checked before every entry, so a wheel swapped mid-run never
            // receives the rest of the plan.
            if (!PresetWheelKey.Same(_host.LiveWheel, w)) { stopWhy = L.T("wpreset.why.wheel_switched"); break; }   // заменили — писать в чужое колесо нельзя
            string? block = null;
            // If Blocked throws, the entry is treated as not blocked and the write is attempted.
            try { block = a.Blocked(wp); } catch { block = null; }
            if (block != null) { skipped.Add(wp.Title); Tick1(); continue; }

            WheelWriteResult wr;
            try { wr = await _host.WriteAsync(wp, target); }
            catch (Exception e) { wr = new WheelWriteResult(WheelWriteStatus.SendFailed, target, null, e.GetType().Name); }

            switch (wr.Status)
            {
                case WheelWriteStatus.Ok:
                case WheelWriteStatus.Unchanged: confirmed++; break;
                case WheelWriteStatus.NoEcho:
                case WheelWriteStatus.Sent: unconf.Add(wp.Title); break;       // ушло в колесо — не подтвердилось (колесо так и не отчиталось или отчиталось не тем)
                case WheelWriteStatus.NotAllowed:
                    failed.Add(wp.Title);
                    // A refusal ends the whole run only if the host now says no writes are
                    // allowed. That reason would apply to every remaining entry as well. gate
                    // records whether the cause was movement.
                    if (!_host.CanWrite(out var reason)) { stopWhy = reason; gate = Math.Abs(_host.SpeedKmh) > MaxKmh; }   // колесо сочло момент неподходящим — причина в строке
                    break;
                default: failed.Add(wp.Title); break;
            }
            Tick1();
            if (stopWhy != null) break;
        }

        int counted = confirmed + unconf.Count + failed.Count + skipped.Count;
        // When the loop breaks early (wheel switched, or the wheel refused and CanWrite went
        // false), the plan entries it never reached are still counted as failed. Every plan entry
        // ends up in exactly one of confirmed, unconf, failed or skipped. Example: a plan of 5
        // with a stop after 2 entries adds the remaining 3 to failed.
        foreach (var (wp, _, _) in plan.Skip(counted)) failed.Add(wp.Title);   // цикл ушёл раньше — в счётчик не дошли, но записано не было
        if (outside > 0) skipped.Add(L.F("wpreset.why.unfit_count", outside));

        // ушли в колесо — значит подключён, чего бы оно там ни показало; вернулись на место (в пределах наборса) — в ход больше не подключён (wheelswitch.md)
        int written = confirmed + unconf.Count;
        // Values this wheel never echoes back are always listed as unconfirmed, even when the
        // write itself reported success, unless they already failed or were skipped.
        foreach (var t in NoEchoTitles(p, a))
            if (!unconf.Contains(t) && !failed.Contains(t) && !skipped.Contains(t)) unconf.Add(t);   // все свои; per-param подтвердил — уже в confirmed
        // The preset is marked active only if nothing failed. After a partial failure, the active
        // mark is cleared if anything was written or if this preset was already marked active,
        // because the wheel may now hold a mix.
        if (failed.Count == 0)
            _slots.SetActive(w, p.Id, unconf.Concat(skipped).ToArray());   // skipped — «колесо не принимает сейчас», не «колесо этого не умеет»
        else if (written > 0 || _slots.Active(w) == p.Id)
            _slots.SetActive(w, null, null);

        _host.Log($"{PresetRideText.LogHead(n)}: подтверждено {confirmed} из {plan.Count}"
            + (unconf.Count > 0 ? "; без подтверждения (колесо не умеет): " + string.Join(", ", unconf) : "")
            + (skipped.Count > 0 ? "; этому колесу сейчас нельзя: " + string.Join(", ", skipped) : "")
            + (failed.Count > 0 ? "; не записано: " + string.Join(", ", failed) : "")
            + (stopWhy != null ? $" ({stopWhy})" : "")
            + (gate ? " — дождусь остановки" : ""));
        return (new Result(n, wk, p.Name, plan.Count, confirmed,
            unconf.ToArray(), failed.ToArray(), skipped.ToArray(),
            // причина — только когда что-то не записалось
            failed.Count > 0 ? (stopWhy ?? (written == 0 ? L.T("wpreset.why.rejected") : null)) : null,
            DateTime.UtcNow, written), gate);

        Result Ret(string why) { _host.Log($"{PresetRideText.LogHead(n)} не записан: {why}"); return new Result(n, wk, p.Name, 0, 0, none, none, none, why, DateTime.UtcNow, 0); }

        void Tick1() { lock (_gate) _step++; Fire(); }
    }

    /// <summary>Свои значения набора, которые есть в ОЗУ этого колеса (кроме PRESET — его верному набору не нужно): их колесо не шлёт после записи.</summary>
    public static string[] NoEchoTitles(WheelParamPreset p, IWheelAdapter a) =>
        a.Params.Where(x => !x.HasEcho && !WheelParamPreset.NotForPreset(x) && p.Values.ContainsKey(x.Id)).Select(x => x.Title).ToArray();

    private sealed record Result(int N, string? Wheel, string Name, int Total, int Confirmed,
        string[] Unconfirmed, string[] Failed, string[] Skipped, string? Why, DateTime AtUtc, int Written = 0)
    {
        /// <summary>Штриховка и строка: что-то не записалось, колесо не показывает своё или своё записать без колеса нельзя.</summary>
        public bool Warn => Unconfirmed.Length > 0 || Failed.Length > 0 || Skipped.Length > 0 || Why != null;
    }
}
