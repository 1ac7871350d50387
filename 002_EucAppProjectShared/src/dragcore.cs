/*
 * Times a drag run from sensor samples and runs a phone sensor test. DragLive goes NotReady/Ready
 * → Running → Braking → Done, or Aborted. Every GPS or wheel sample, and every Tick, passes
 * through Step, which picks the handler for the current phase. GPS or calibrated wheel samples are
 * integrated into LiveDistanceM, and the phases use the latest stored GPS and wheel values with
 * their freshness windows. PhoneTestFlow records samples for a 20 s still phase and then a ride;
 * only its Tick moves it between phases.
 */
namespace EucAppProject.Shared;

/// <summary>Движок «Обгон»: ожидание готовности на месте, разгон до цели и
/// торможение до остановки.</summary>
public sealed class DragLive
{
    /// <summary>
    /// Waiting thresholds: the rider must stand still for ReadyStillSec, and moving at TriggerKmh
    /// or more from Ready starts the run. WheelStillKmh and GpsStillKmh are the "still" limits, and
    /// FreshSec is how old a sample may be before it is ignored.
    /// </summary>
    public const double ReadyStillSec = 1.5;
    public const double TriggerKmh = 3;
    public const double WheelStillKmh = 1;
    public const double GpsStillKmh = 1.5;
    public const double FreshSec = 1.5;

    /// <summary>
    /// Braking limits: stillness must last StopStillSec, braking without a detected stop ends after
    /// MaxBrakeSec, and a run that is still Running after MaxRunSec is aborted.
    /// </summary>
    public const double StopStillSec = 1.0;
    public const double BaroAfterStopSec = 1.5;
    public const double MaxBrakeSec = 45;
    public const double MaxRunSec = 120;

    /// <summary>Свежесть GPS при ожидании старта с калибровкой колеса.</summary>
    public const double FreshWaitCalibSec = 2.5;

    /// <summary>Свежесть GPS для живой скорости.</summary>
    public const double GpsLiveSec = 0.5;

    /// <summary>
    /// StallSec is how long Running may stay below 2 km/h before it aborts. KeepBeforeSec is how
    /// much history Trim keeps while waiting. CreepSec is how long Ready tolerates slow movement.
    /// </summary>
    public const double StallSec = 2.5;
    public const double KeepBeforeSec = 10;
    public const double CreepSec = 1;

    /// <summary>Барометр перед стартом: не меньше трёх точек в окне
    /// от 1.7 до 0.3 с назад.</summary>
    public const int BaroBeforeMin = 3;
    public const double BaroBeforeFromSec = 1.7;
    public const double BaroBeforeToSec = 0.3;

    /// <summary>Сколько ждать точек барометра, прежде чем идти без него.</summary>
    public const double BaroSilentSec = 5;

    /// <summary>Пробел в кадрах колеса, после которого дистанцию дописывает GPS.</summary>
    public const double WheelGapFillSec = 0.5;

    /// <summary>Интервал длиннее этого в дистанцию не добавляется.</summary>
    public const double MaxFillSec = 5;

    /// <summary>Досрочный финиш — не раньше этого после достижения цели.</summary>
    public const double FinishGraceSec = 1.2;

    /// <summary>Барометр не набрал точек за ожидание — прогон идёт без него.</summary>
    public bool BaroSilent { get; private set; }

    /// <summary>Точки барометра приходят, но слишком редко.</summary>
    public bool BaroSlow { get; private set; }

    /// <summary>Барометр есть и не отключён для этого прогона.</summary>
    public bool BaroUseful => Rec.HasBaroSensor && !_baroUseless;

    /// <summary>
    /// Set when the barometer gave too few points while waiting. It makes BaroUseful false, so
    /// braking then ends by time and does not wait for a stop.
    /// </summary>
    private bool _baroUseless;

    /// <summary>
    /// Latest GPS and wheel samples by timestamp, used by every freshness and speed check. A sample
    /// older than the stored one does not replace it.
    /// </summary>
    private DragGps? _gps;
    private DragWheel? _wheel;

    /// <summary>
    /// Sticky once FinishNow is called with force, so a later unforced call still counts as forced.
    /// </summary>
    private bool _finishForced;

    /// <summary>Сколько барометрических точек упало в окно перед данным моментом.</summary>
    public int BaroBeforeCount(double now)
    {
        int n = 0;
        // The window is inclusive at both ends. For now = 10 it counts points timed 8.3 to 9.7.
        foreach (DragBaro p in Rec.Baro)
            if (p.T >= now - BaroBeforeFromSec && p.T <= now - BaroBeforeToSec) n++;
        return n;
    }

    private double _baroWaitSince = double.NaN; // когда данных до точки не хватает
    public DragDiscipline Discipline { get; }
    public DragThresholds Thresholds { get; }

    /// <summary>Запись текущего обгона; вью может добавлять в неё своё.</summary>
    public DragRecording Rec { get; } = new();

    public DragPhase Phase { get; private set; } = DragPhase.NotReady;
    public DragWait Wait { get; private set; } = DragWait.NoWheel;
    public string AbortWhy { get; private set; } = "";

    /// <summary>Причина обрыва, названная независимо от языка (dragadm.*).
    /// Оставлен и AbortWhy.</summary>
    public string AbortCode { get; private set; } = "";

    /// <summary>
    /// A non-empty AbortCode becomes the localized key "dragadm." + code, with Russian as the
    /// default language. Cancel sets only AbortWhy, so a cancelled run returns that text as given.
    /// </summary>
    public string AbortWhyText(ILangText? tx = null) =>
        AbortCode.Length == 0 ? AbortWhy : (tx ?? LangBook.Ru).T("dragadm." + AbortCode);

    public double LiveKmh { get; private set; }

    /// <summary>Дистанция с момента триггера — чтобы рисовать полосу
    /// дистанции живьём.</summary>
    public double LiveDistanceM { get; private set; }

    public double LastGpsAccM => _gps?.AccM ?? double.NaN;
    public double LastWheelKmh => _wheel?.Kmh ?? double.NaN;

    /// <summary>Заряд колеса последним кадром; -1 — кадров колеса нет.</summary>
    public double LastCharge => _wheel?.ChargePct ?? -1;

    /// <summary>
    /// Time and speed in m/s of the last point put into LiveDistanceM. The trigger sets them, and
    /// each new sample adds a trapezoid from this point.
    /// </summary>
    private double _distT = double.NegativeInfinity, _distV;

    public DragCalibration? Calibration { get; }

    /// <summary>
    /// Start of the current unbroken stillness while waiting; NaN when it is not being timed.
    /// </summary>
    private double _stillSince = double.NaN;

    private double _stopSince = double.NaN;

    /// <summary>
    /// _stallSince times slow movement while Running, and _creepSince times slow movement that
    /// Ready tolerates.
    /// </summary>
    private double _stallSince = double.NaN;

    private double _creepSince = double.NaN;

    /// <summary>
    /// Raw wheel speed goes through the calibration when there is one. With no wheel frame this
    /// reads 0 km/h.
    /// </summary>
    private double TrueWheelKmh => Calibration is { } cal ? cal.TrueKmh(WheelKmh) : WheelKmh;

    public bool Active => Phase is DragPhase.Running or DragPhase.Braking;

    /// <summary>
    /// Running reports live time since the trigger. Braking and Done freeze at the time the target
    /// was hit. NotReady, Ready and Aborted report 0.
    /// </summary>
    public double Elapsed(double now) => Phase switch
    {
        DragPhase.Running => Math.Max(0, now - Rec.TriggerT),
        _ => Phase is DragPhase.Braking or DragPhase.Done ? Math.Max(0, Rec.FinishLiveT - Rec.TriggerT) : 0,
    };

    /// <summary>0..1 — насколько уже проехано, для панели до графика.</summary>
    public double Progress => Discipline.Kind == DragKind.Speed
        ? Math.Clamp(LiveKmh / Discipline.Target, 0, 1)
        : Math.Clamp(LiveDistanceM / Discipline.Target, 0, 1);

    /// <summary>Если задано — разгон обрывается, когда GPS молчит дольше этого.</summary>
    public double GpsLossAbortSec { get; set; } = double.NaN;
    public string GpsLossWhy { get; set; } = "";

    /// <summary><see cref="AbortCode"/> для обрыва по потере GPS.</summary>
    public string GpsLossCode { get; set; } = "";

    /// <summary>Пока не пусто, готовность не выставляется.</summary>
    public string Hold { get; set; } = "";

    public DragLive(DragDiscipline d, DragThresholds th, bool hasBaro,
                    DragCalibration? calibration = null)
    {
        Discipline = d;
        Thresholds = th;
        Rec.HasBaroSensor = hasBaro;
        Calibration = calibration;
    }

    /// <summary>
    /// NaN or infinite speeds still advance the state machine, but the sample is neither stored nor
    /// integrated.
    /// </summary>
    public DragSignal OnGps(DragGps g)
    {
        if (double.IsNaN(g.SpeedMs) || double.IsInfinity(g.SpeedMs)) return Step(g.T);

        // Without calibration, distance is integrated from GPS alone, and only while Running. The
        // sample must be newer than both the stored GPS sample and the trigger.
        if (Calibration == null && _gps is { } prev && g.T > Math.Max(prev.T, _distT) && Phase == DragPhase.Running)
        {
            // The first GPS sample after the trigger integrates from the trigger point. Example:
            // trigger at 10.0 s with _distV 1 m/s, then GPS at 10.4 s with 3 m/s, adds (1+3)/2·0.4
            // = 0.8 m. Later samples integrate from the previous GPS sample.
            bool fromTrigger = _distT > prev.T;
            LiveDistanceM += ((fromTrigger ? _distV : prev.SpeedMs) + g.SpeedMs) / 2
                             * (g.T - (fromTrigger ? _distT : prev.T));
        }
        else if (Calibration != null && Phase == DragPhase.Running && g.T > _distT
                 && (_wheel is not { } wl || g.T - wl.T > WheelGapFillSec))
        {
            // колесо молчит — дистанцию дописывает GPS
            if (g.T - _distT <= MaxFillSec)
                LiveDistanceM += (_distV + g.SpeedMs) / 2 * (g.T - _distT);
            // With calibration, GPS fills in only when the last wheel frame is more than
            // WheelGapFillSec older than this sample (wheel at 5.0 s, GPS at 5.7 s). The point
            // moves forward even when a gap over MaxFillSec was not added, so the skipped span is
            // lost rather than added later.
            _distT = g.T;
            _distV = g.SpeedMs;
        }

        // The sample has already been used for distance; the stored one is replaced only by a
        // newer timestamp.
        if (_gps is not { } last || g.T > last.T) _gps = g;
        Rec.Gps.Add(g);
        return Step(g.T);
    }

    /// <summary>
    /// With calibration, wheel frames drive the distance: km/h goes through the calibration, is
    /// divided by 3.6 into m/s, and is added by trapezoid from _distT. Gaps over MaxFillSec are
    /// skipped but still move _distT.
    /// </summary>
    public DragSignal OnWheel(DragWheel w)
    {
        if (Calibration is { } cal && Phase == DragPhase.Running && w.T > _distT)
        {
            double v = cal.TrueKmh(w.Kmh) / 3.6;
            if (w.T - _distT <= MaxFillSec)
                LiveDistanceM += (_distV + v) / 2 * (w.T - _distT);
            _distT = w.T;
            _distV = v;
        }

        // Unlike GPS, a wheel frame with the same timestamp replaces the stored one.
        if (_wheel is not { } last || w.T >= last.T) _wheel = w;
        Rec.Wheel.Add(w);
        return Step(w.T);
    }

    /// <param name="g">координаты телефона с его же скоростью (m/s).</param>
    public void OnPhoneGps(DragGps g)
    {
        // Phone GPS is only recorded. It never affects phase or distance, and is not taken once
        // the run has ended.
        if (Phase is not (DragPhase.Done or DragPhase.Aborted) && !double.IsNaN(g.SpeedMs))
            Rec.PhoneGps.Add(g);
    }

    public void OnAcc(DragAcc a)
    {
        if (Phase is DragPhase.Done or DragPhase.Aborted) return; // запись уже не кормим
        Rec.Acc.Add(a);
    }

    public void OnBaro(DragBaro b)
    {
        if (Phase is DragPhase.Done or DragPhase.Aborted) return;
        Rec.Baro.Add(b);
    }

    /// <summary>
    /// Moves timers forward when no samples arrive, such as the wait timers, the GPS-loss check and
    /// the braking timeouts.
    /// </summary>
    public DragSignal Tick(double now) => Step(now);

    /// <summary>Просили закончить торможение досрочно.</summary>
    public bool FinishWanted { get; private set; }

    /// <summary>Досрочный финиш из Braking; с барометром — только принудительно.</summary>
    public DragSignal FinishNow(double now, bool force = false)
    {
        // FinishWanted stays set even when this call returns None. StepBraking then finishes once
        // the grace period has passed, as long as the barometer is not useful or the finish is
        // forced.
        if (Phase != DragPhase.Braking) return DragSignal.None;
        FinishWanted = true;
        if (force) _finishForced = true;
        if (BaroUseful && !_finishForced) return DragSignal.None;
        if (now - Rec.FinishLiveT < FinishGraceSec) return DragSignal.None;
        Rec.EndedEarly = true;
        Phase = DragPhase.Done;
        return DragSignal.Done;
    }

    /// <summary>Ready→NotReady: сбросить ожидание и всё записанное до триггера.</summary>
    public void ResetWaiting()
    {
        // Only waiting phases can be reset; a started run keeps its recording.
        if (Phase != DragPhase.NotReady && Phase != DragPhase.Ready) return;
        Phase = DragPhase.NotReady;
        Wait = DragWait.NoWheel;
        Rec.ReadyT = double.NaN;
        _stillSince = _creepSince = _baroWaitSince = double.NaN;
        BaroSilent = BaroSlow = _baroUseless = false;
        _gps = null;
        _wheel = null;
        Rec.Gps.Clear(); Rec.Acc.Clear(); Rec.Baro.Clear(); Rec.Wheel.Clear(); Rec.PhoneGps.Clear();
    }

    /// <summary>Сняли с прогона: если он ещё не закончен, он обрывается с указанной причиной.</summary>
    public void Cancel(string why)
    {
        // Ended runs keep their outcome, so a late cancel does not overwrite it.
        if (Phase is DragPhase.Done or DragPhase.Aborted) return;
        Phase = DragPhase.Aborted;
        AbortWhy = why;
    }

    private bool GpsFresh(double now, double sec) => _gps is { } g && now - g.T <= sec;

    private bool WheelFresh(double now) => _wheel is { } w && now - w.T <= FreshSec;

    private double GpsKmh => (_gps?.SpeedMs ?? 0) * 3.6;

    private double WheelKmh => _wheel?.Kmh ?? 0;

    private DragSignal Step(double now) => Phase switch
    {
        DragPhase.NotReady or DragPhase.Ready => StepWaiting(now),
        DragPhase.Running => StepRunning(now),
        DragPhase.Braking => StepBraking(now),
        _ => DragSignal.None,
    };

    /// <summary>
    /// Handles NotReady and Ready. It trims history, applies Hold, checks for the trigger, works
    /// out the wait reason, and times stillness and barometer readiness before setting Ready.
    /// </summary>
    private DragSignal StepWaiting(double now)
    {
        // Keeps only KeepBeforeSec of samples before the trigger. Each list's first element is
        // checked as a shortcut, which assumes the list is in time order.
        Trim(now);

        // While held, the timers restart, so once the hold is lifted the rider must stand still
        // for the full ReadyStillSec again.
        if (Hold.Length > 0)
        {
            _stillSince = double.NaN;
            _creepSince = double.NaN;
            _baroWaitSince = double.NaN;
            Wait = DragWait.Held;
            if (Phase == DragPhase.Ready)
            {
                Phase = DragPhase.NotReady;
                Rec.ReadyT = double.NaN;
                return DragSignal.NotReady;
            }
            return DragSignal.None;
        }

        // Триггер — по готовности: колесо свежее и едет, или свежий GPS показывает скорость.
        if (Phase == DragPhase.Ready && WheelFresh(now) &&
            (WheelKmh >= TriggerKmh
             || GpsFresh(now, FreshSec) && GpsKmh >= TriggerKmh))
        {
            // The trigger needs a fresh wheel even when the GPS speed triggers it. It can fire
            // only from Ready, so the still and barometer checks have already passed.
            Phase = DragPhase.Running;
            Rec.TriggerT = now;
            LiveDistanceM = 0;
            _distT = now;
            // Speed at the start of integration: the calibrated wheel when a calibration exists,
            // otherwise GPS. Both are converted to m/s.
            _distV = Calibration is { } gcd0 && _wheel is { } wc0
                ? gcd0.TrueKmh(wc0.Kmh) / 3.6
                : GpsKmh / 3.6;
            LiveKmh = Math.Max(WheelKmh, GpsKmh);
            _stallSince = double.NaN;
            return DragSignal.Started;
        }

        // Reasons are checked in priority order. Example: a fresh wheel at 0.5 km/h, fresh GPS at
        // 2 km/h and good accuracy gives WheelMoving. GPS may be up to FreshWaitCalibSec old when
        // a calibration is present.
        DragWait w = !WheelFresh(now) ? DragWait.NoWheel
                   : !GpsFresh(now, Calibration == null ? FreshSec : FreshWaitCalibSec) ? DragWait.NoGps
                   : _gps!.Value.AccM > Thresholds.MaxStartAccM ? DragWait.GpsWeak
                   : WheelKmh >= WheelStillKmh || GpsKmh >= GpsStillKmh ? DragWait.WheelMoving
                   : DragWait.None;

        // Ползущее колесо в Ready снимает готовность не сразу, а через CreepSec.
        if (w == DragWait.WheelMoving && Phase == DragPhase.Ready)
        {
            // Example: creep starts at 20.0 s; at 20.9 s Ready holds, and at 21.1 s the code falls
            // through and drops to NotReady.
            if (double.IsNaN(_creepSince)) _creepSince = now;
            if (now - _creepSince <= CreepSec) return DragSignal.None;
        }
        else _creepSince = double.NaN;

        // Any wait reason throws away the barometer verdict too, so the next ready attempt judges
        // the barometer afresh.
        if (w != DragWait.None)
        {
            _stillSince = double.NaN;
            _baroWaitSince = double.NaN;
            BaroSilent = false;
            BaroSlow = false;
            _baroUseless = false;
            Wait = w;
            if (Phase == DragPhase.Ready)
            {
                Phase = DragPhase.NotReady;
                Rec.ReadyT = double.NaN;
                return DragSignal.NotReady;
            }
            return DragSignal.None;
        }

        // Stillness has to last ReadyStillSec without a break before the barometer is checked.
        if (double.IsNaN(_stillSince)) _stillSince = now;
        if (now - _stillSince < ReadyStillSec) { Wait = DragWait.Standing; return DragSignal.None; }
        // Barometer readiness needs BaroBeforeMin points in the window before now.
        if (Rec.HasBaroSensor && BaroBeforeCount(now) < BaroBeforeMin)
        {
            if (Phase != DragPhase.Ready)
            {
                // Ждать не бесконечно: после BaroSilentSec идём без барометра.
                if (double.IsNaN(_baroWaitSince)) _baroWaitSince = now;
                // The barometer wait is timed from its first shortage. The only things that reset
                // it are a Hold, a wait reason, a reset, or enough points arriving.
                if (now - _baroWaitSince < BaroSilentSec)
                {
                    BaroSilent = false;
                    BaroSlow = false;
                    Wait = DragWait.Baro;
                    return DragSignal.None;
                }
                BaroSilent = true;
                // BaroSlow marks that points did arrive in the last BaroSilentSec, just not enough
                // of them; with none at all only BaroSilent holds.
                BaroSlow = Rec.Baro.Any(b => b.T >= now - BaroSilentSec);
                _baroUseless = true;
            }
            else if (!_baroUseless && !Rec.Baro.Any(b => b.T >= now - BaroSilentSec))
            {
                // Ready уже горит, а барометр за BaroSilentSec не прислал ни одной точки.
                BaroSilent = true;
                BaroSlow = false;
                _baroUseless = true;
            }
        }
        else
        {
            // Enough points clear every barometer flag, including an earlier "useless" verdict.
            _baroWaitSince = double.NaN;
            BaroSilent = false;
            BaroSlow = false;
            _baroUseless = false;
        }

        Wait = DragWait.None;
        // Ready is signalled once, on entry. Later steps that stay Ready return None.
        if (Phase == DragPhase.NotReady) { Phase = DragPhase.Ready; Rec.ReadyT = now; return DragSignal.Ready; }
        return DragSignal.None;
    }

    /// <summary>
    /// Handles the Running phase. The checks run in this order: GPS loss, live speed, target hit,
    /// stall, time limit, so reaching the target on the same step wins over a stall or the time
    /// limit.
    /// </summary>
    private DragSignal StepRunning(double now)
    {
        // GPS молчит дольше GpsLossAbortSec — разгон обрывается.
        if (!double.IsNaN(GpsLossAbortSec) && (_gps is not { } gLoss || now - gLoss.T > GpsLossAbortSec))
        {
            // With GpsLossWhy empty, the built-in text and the code "gps_lost" are used. Otherwise
            // GpsLossCode is used, and if it is empty AbortWhyText falls back to GpsLossWhy.
            Phase = DragPhase.Aborted;
            AbortWhy = GpsLossWhy.Length > 0 ? GpsLossWhy : "точки пропали посреди разгона";
            AbortCode = GpsLossWhy.Length > 0 ? GpsLossCode : "gps_lost";
            return DragSignal.Aborted;
        }

        // The live GPS window is GpsLiveSec, tighter than FreshSec, because the shown speed should
        // be current.
        bool gpsFresh = GpsFresh(now, GpsLiveSec);
        bool gcd = Calibration != null && WheelFresh(now);
        // Order of preference: a fresh calibrated wheel, then fresh GPS, then the raw wheel even
        // if it is stale.
        LiveKmh = gcd ? TrueWheelKmh : gpsFresh ? GpsKmh : WheelKmh;

        // Цель по скорости: калиброванное колесо, иначе свежий GPS, иначе колесо.
        bool hit = Discipline.Kind == DragKind.Speed
            ? gcd ? TrueWheelKmh >= Discipline.Target
                : gpsFresh ? GpsKmh >= Discipline.Target : WheelFresh(now) && WheelKmh >= Discipline.Target
            : LiveDistanceM >= Discipline.Target;
        // FinishLiveT is the moment the target was hit; Elapsed and the braking timers measure
        // from it.
        if (hit) { Phase = DragPhase.Braking; Rec.FinishLiveT = now; _stopSince = double.NaN; return DragSignal.Finished; }

        // A stale source counts as 0 km/h, so two silent sources also count as a stall.
        if (Math.Max(WheelFresh(now) ? WheelKmh : 0, GpsFresh(now, FreshSec) ? GpsKmh : 0) < 2)
        {
            // The first slow step only starts the timer, so an abort needs a later step at least
            // StallSec afterwards.
            if (double.IsNaN(_stallSince)) _stallSince = now;
            else if (now - _stallSince >= StallSec)
            { Phase = DragPhase.Aborted; AbortWhy = "остановились до цели"; AbortCode = "stalled"; return DragSignal.Aborted; }
        }
        else _stallSince = double.NaN;

        if (now - Rec.TriggerT > MaxRunSec) { Phase = DragPhase.Aborted; AbortWhy = "до цели больше двух минут"; AbortCode = "over2min"; return DragSignal.Aborted; }
        return DragSignal.None;
    }

    /// <summary>Выбрасывает из записи всё старше KeepBeforeSec.</summary>
    private void Trim(double now)
    {
        double cut = now - KeepBeforeSec;
        if (Rec.Gps.Count > 0 && Rec.Gps[0].T < cut) Rec.Gps.RemoveAll(x => x.T < cut);
        if (Rec.Acc.Count > 0 && Rec.Acc[0].T < cut) Rec.Acc.RemoveAll(x => x.T < cut);
        if (Rec.Baro.Count > 0 && Rec.Baro[0].T < cut) Rec.Baro.RemoveAll(x => x.T < cut);
        if (Rec.Wheel.Count > 0 && Rec.Wheel[0].T < cut) Rec.Wheel.RemoveAll(x => x.T < cut);
        if (Rec.PhoneGps.Count > 0 && Rec.PhoneGps[0].T < cut) Rec.PhoneGps.RemoveAll(x => x.T < cut);
    }

    private DragSignal StepBraking(double now)
    {
        // Same preference for live speed as while Running.
        LiveKmh = Calibration != null && WheelFresh(now) ? TrueWheelKmh : GpsFresh(now, GpsLiveSec) ? GpsKmh : WheelKmh;

        // An early finish is honoured here once the grace has passed, including requests that
        // FinishNow turned away for being too early.
        if (FinishWanted && (!BaroUseful || _finishForced) && now - Rec.FinishLiveT >= FinishGraceSec)
        { Rec.EndedEarly = true; Phase = DragPhase.Done; return DragSignal.Done; }

        // Without a useful barometer, braking ends StopStillSec after the target was hit.
        if (!BaroUseful)
        {
            // Без барометра остановки не ждём.
            if (now - Rec.FinishLiveT >= StopStillSec) { Phase = DragPhase.Done; return DragSignal.Done; }
            return DragSignal.None;
        }

        // A stop counts only if no fresh source shows movement and at least one source is fresh.
        // It must last StopStillSec, and StopT is set to when the stillness began.
        if (double.IsNaN(Rec.StopT))
        {
            // Стоим, если ни свежее колесо, ни свежий GPS не показывают движения,
            // а хотя бы один из них свежий.
            bool stopped = (!WheelFresh(now) || WheelKmh < WheelStillKmh)
                           && (!GpsFresh(now, FreshSec) || GpsKmh < GpsStillKmh)
                           && (WheelFresh(now) || GpsFresh(now, FreshSec));
            if (stopped)
            {
                // The first still step only starts the timer.
                if (double.IsNaN(_stopSince)) _stopSince = now;
                else if (now - _stopSince >= StopStillSec) Rec.StopT = _stopSince;
            }
            else _stopSince = double.NaN;

            // Остановки так и не было — торможение не длится дольше MaxBrakeSec.
            if (double.IsNaN(Rec.StopT) && now - Rec.FinishLiveT > MaxBrakeSec) { Phase = DragPhase.Done; return DragSignal.Done; }
            return DragSignal.None;
        }

        // Done comes 2.5 s after the start of stillness. Example: still from 30.0 s, StopT is set
        // at 31.0 s as 30.0, and the run is Done at 32.5 s.
        if (now - Rec.StopT >= 2.5) { Phase = DragPhase.Done; return DragSignal.Done; }
        return DragSignal.None;
    }

    /// <summary>
    /// Fraction of the 2.5 s after the stop, only while braking with a useful barometer. One second
    /// after StopT gives 0.4; at any other time it is NaN.
    /// </summary>
    public double CalcProgress(double now)
        => Phase == DragPhase.Braking && BaroUseful && !double.IsNaN(Rec.StopT)
            ? Math.Clamp((now - Rec.StopT) / 2.5, 0, 1)
            : double.NaN;

    /// <summary>
    /// Turns a wait reason into localized text, Russian by default. The dragy flag swaps the GPS
    /// keys. GpsWeak formats accM through DragText.Num with 0 decimals. None and any other value
    /// map to the "go" key.
    /// </summary>
    public static string WaitText(DragWait w, double accM, bool dragy = false, ILangText? tx = null)
    {
        ILangText t = tx ?? LangBook.Ru;
        return w switch
        {
            DragWait.NoWheel => t.T("drag.run.wait.wheel"),
            DragWait.NoGps => dragy ? t.T("drag.run.wait.dragy") : t.T("drag.run.wait.gps"),
            DragWait.GpsWeak => t.F(dragy ? "drag.run.wait.dragy_weak" : "drag.run.wait.gps_weak", DragText.Num(accM, 0)),
            DragWait.WheelMoving => t.T("drag.run.wait.stand"),
            DragWait.Standing => t.T("drag.run.wait.steady"),
            DragWait.Baro => t.T("drag.run.wait.baro"),
            DragWait.Held => t.T("drag.run.wait.held"),
            _ => t.T("drag.run.wait.go"),
        };
    }
}

/// <summary>Запись теста телефона: датчики на стоянке и поездка.</summary>
public sealed class PhoneTestRecording
{
    /// <summary>
    /// Filled by PhoneTestFlow: what the phone reports having, plus the samples from the still and
    /// ride phases.
    /// </summary>
    public bool HasAccel;
    public bool HasRotation;
    public bool HasBaro;
    public double SensorLagShare;

    /// <summary>
    /// Still lists get samples only during the still phase, and ride lists only during the ride.
    /// </summary>
    public readonly List<DragGps> GpsStill = [];
    public readonly List<DragGps> GpsRide = [];
    public readonly List<double> AccTimes = [];
    public readonly List<double> AccMagStill = [];
    public readonly List<DragBaro> BaroStill = [];
    public readonly List<DragWheel> WheelRide = [];
}

/// <summary>Итог теста телефона.</summary>
/// <param name="Summary">Показания датчиков.</param>
/// <param name="Failed">При отказе — последнее проверяемое условие.</param>
/// <param name="FailedCode">Код отказа, независимый от языка.</param>
public sealed record PhoneTestOutcome(PhoneTestSummary Summary, string? Failed,
                                      string FailedCode = "")
{
    /// <summary>Текст отказа на нужном языке; без кода — Failed как есть.</summary>
    public string? FailedText(ILangText? tx = null)
        => Failed == null || FailedCode.Length == 0
            ? Failed
            : (tx ?? LangBook.Ru).T("ptest.fail." + FailedCode);
}

/// <summary>Процесс теста: стоянка 20 с → поездка до стоянки → датчики по показаниям.</summary>
public sealed class PhoneTestFlow
{
    /// <summary>
    /// The ride ends after the speed stays below RideStopKmh for RideStopSec, once a 15 km/h peak
    /// has been reached.
    /// </summary>
    public const double RideStopKmh = 3;
    public const double RideStopSec = 1;

    public PhoneTestPhase Phase { get; private set; } = PhoneTestPhase.Still;
    public PhoneTestRecording Rec { get; } = new();
    public double StartT { get; }
    public double RideStartT { get; private set; } = double.NaN;
    public double PeakKmh { get; private set; }
    public double NowKmh { get; private set; }
    /// <summary>
    /// These hold the last reported speeds with no age check, so a source that goes silent keeps
    /// its last value.
    /// </summary>
    private double _gpsKmh, _wheelKmh; // GPS обновляется раз в секунду, колесо — десятки раз: кормим тахометр
    private double _slowSince = double.NaN; // обоими, и ждать разгона — по большему из них

    public PhoneTestFlow(bool hasAccel, bool hasRotation, bool hasBaro, double now)
    {
        Rec.HasAccel = hasAccel;
        Rec.HasRotation = hasRotation;
        Rec.HasBaro = hasBaro;
        StartT = now;
    }

    /// <summary>
    /// Seconds left of the 20 s still phase, never below 0.
    /// </summary>
    public double StillLeft(double now) => Math.Max(0, 20 - (now - StartT));

    /// <summary>
    /// Samples go into a phase's lists only once Tick has switched to that phase. Samples after 20
    /// s but before that Tick still count as still data.
    /// </summary>
    public void OnGps(DragGps g)
    {
        if (Phase == PhoneTestPhase.Still) Rec.GpsStill.Add(g);
        else if (Phase == PhoneTestPhase.Ride)
        {
            Rec.GpsRide.Add(g);
            // A NaN speed is still recorded, but it does not change the tracked GPS speed.
            if (!double.IsNaN(g.SpeedMs)) _gpsKmh = g.SpeedMs * 3.6;
        }
    }

    public void OnAcc(double t, double magnitude)
    {
        if (Phase != PhoneTestPhase.Still) return;
        Rec.AccTimes.Add(t);
        Rec.AccMagStill.Add(magnitude);
    }

    public void OnBaro(DragBaro b) { if (Phase == PhoneTestPhase.Still) Rec.BaroStill.Add(b); }

    /// <summary>
    /// Wheel frames matter only during the ride.
    /// </summary>
    public void OnWheel(DragWheel w)
    {
        if (Phase != PhoneTestPhase.Ride) return;
        Rec.WheelRide.Add(w);
        _wheelKmh = w.Kmh;
    }

    /// <summary>Поездка кончается, когда после разгона до 15 км/ч скорость
    /// держится ниже RideStopKmh RideStopSec, или через 60 с.</summary>
    public PhoneTestPhase Tick(double now)
    {
        // The Tick that moves to Ride does no speed checks; they start on the next Tick.
        if (Phase == PhoneTestPhase.Still && now - StartT >= 20)
        {
            Phase = PhoneTestPhase.Ride;
            RideStartT = now;
        }
        else if (Phase == PhoneTestPhase.Ride)
        {
            // The higher of the two speeds is used, so either source alone can show movement.
            NowKmh = Math.Max(_gpsKmh, _wheelKmh);
            PeakKmh = Math.Max(PeakKmh, NowKmh);
            // Example: peak 18 km/h, below 3 km/h at 40.0 s, still below at 41.0 s gives Done.
            // Going back above 3 km/h restarts the timer.
            if (PeakKmh >= 15 && NowKmh < RideStopKmh)
            {
                if (double.IsNaN(_slowSince)) _slowSince = now;
                else if (now - _slowSince >= RideStopSec) Phase = PhoneTestPhase.Done;
            }
            else _slowSince = double.NaN;

            // A ride is capped at 60 s from RideStartT whether or not the peak was reached.
            if (now - RideStartT >= 60) Phase = PhoneTestPhase.Done;
        }
        return Phase;
    }
}
