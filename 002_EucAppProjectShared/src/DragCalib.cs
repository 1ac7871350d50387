using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>Применение калибровки к заездам и выбор разбора.</summary>
public static class DragCalibUse
{
    /// <summary>Запас вниз для верха шкалы калибровки, км/ч.</summary>
    public const double TopSlackKmh = 3;

    /// <summary>Скорость, которую калибровка должна покрыть для дисциплины.</summary>
    public static double NeedKmh(DragDiscipline d, double maxKmh) =>
        d.Kind != DragKind.Speed ? maxKmh : d.Target;

    /// <summary>Покрывает ли набор чтение этого потолка</summary>
    public static bool Covers(int topKmh, double needKmh) =>
        topKmh > 0 && needKmh <= topKmh + TopSlackKmh;

    /// <summary>Калибровка годна: есть шаги, не старше порога и покрывает
    /// цель дисциплины.</summary>
    public static bool Usable(DragCalibration c, DragDiscipline d, DragThresholds th, DateTime nowUtc)
    {
        if (c?.Bands is not { Count: > 0 }) return false;
        if (c.AgeDays(nowUtc) > th.MaxCalibAgeDays) return false;
        // Disciplines other than Speed skip the coverage check here; their need depends on the
        // run's top speed and is checked in Analyze.
        return d.Kind != DragKind.Speed || Covers(c.TopKmh, d.Target);
    }

    /// <summary>
    /// Какой разбор показывать. Разбор по колесу, если калибровка годна и
    /// заезд не из Dragy, иначе разбор по GPS. Разбор по колесу берется, если
    /// он финишировал и калибровка покрывает нужную скорость, если финишировал
    /// только он или если не финишировал никто, а поправка GPS у него есть.
    /// <paramref name="strict"/> Всегда брать разбор по колесу, когда он возможен.</summary>
    public static DragOutcome Analyze(DragDiscipline d, DragRecording rec,
        DragCalibration c, DragThresholds th, DateTime nowUtc, bool strict = false)
    {
        // Dragy runs and unusable calibrations always get the GPS analysis; the wheel analyzer is
        // never called for them.
        if (rec.FromDragy || !Usable(c, d, th, nowUtc))
            return DragAnalyzer.Analyze(d, rec);

        var a = DragWheelAnalyzer.Analyze(d, rec, c, nowUtc, th);
        if (strict) return a;
        // Coverage is checked against the run's own top speed when known, else the max speed, so a
        // short calibration can still serve a slow run.
        if (a.Metrics.Finished && Covers(c.TopKmh, NeedKmh(d,
            a.Metrics.RunTopKmh > 0 ? a.Metrics.RunTopKmh : a.Metrics.MaxKmh)))
            return a;
        var b = DragAnalyzer.Analyze(d, rec);
        // Wheel result wins over a GPS one only when the wheel run finished and the GPS run did
        // not; if both finished without coverage, GPS is shown.
        if (a.Metrics.Finished && !b.Metrics.Finished)
            return a;
        // With neither finished, the wheel result is kept only when it carries a nonzero GPS
        // correction; otherwise GPS is shown.
        if (!a.Metrics.Finished && !b.Metrics.Finished && a.Metrics.GpsCorrPct != 0)
            return a;
        return b;
    }
}

/// <summary>
/// Круг набора калибровки: ведет по шагам, показывает, насколько ровно сейчас
/// едем, заполняется при ровной езде и стекает, когда езда рвется.
/// </summary>
public sealed class DragCalibGauge
{
    /// <summary>За столько секунд круг заполняется при ровной езде.</summary>
    public const double RingSec = 3;
    /// <summary>Во столько раз быстрее он стекает, если езда рвется.</summary>
    public const double BackRate = 2;
    /// <summary>Окно оценки ровности, сек.</summary>
    public const double WindowSec = 3;
    /// <summary>Допуск границы шага, км/ч.</summary>
    public const double EdgeKmh = 0.5;
    /// <summary>Колесо не старше этого, иначе скорость неизвестна.</summary>
    public const double WheelFreshSec = 1;
    /// <summary>GPS не старше этого.</summary>
    public const double GpsFreshSec = 2.5;
    /// <summary>Пауза между проездами одного шага, сек.</summary>
    public const double PassGapSec = 11;

    readonly List<DragWheel> _w = [];
    readonly List<DragGps> _g = [];
    /// <summary>Когда за каждый диапазон последний раз были в нем.</summary>
    readonly Dictionary<int, double> _lastIn = [];
    double _lastT = double.NaN;

    /// <summary>Заполнение круга 0..1.</summary>
    public double Ring { get; private set; }
    /// <summary>Скорость по колесу с поправкой, NaN пока нет.</summary>
    public double SpeedKmh { get; private set; } = double.NaN;
    public DragGaugeState State { get; private set; } = DragGaugeState.NoData;
    /// <summary>Почему нельзя, по-русски.</summary>
    public string Why { get; private set; } = "";
    /// <summary>Код того же для приложения.</summary>
    public string WhyCode { get; private set; } = "";

    public int FromKmh { get; private set; }
    public int ToKmh => FromKmh + DragCalibRules.BandKmh;
    /// <summary>Сколько ждать следующего прохода, сек, 0 когда не ждем.</summary>
    public int WaitSec { get; private set; }

    public void OnWheel(DragWheel w)
    {
        if (double.IsNaN(w.Kmh) || double.IsNaN(w.T)) return;
        // Отсчеты старше последнего отбрасываются.
        if (_w.Count > 0 && w.T < _w[^1].T) return;
        _w.Add(w);
        // Trims 100 oldest samples past 400 so the list stays bounded; the 3 s window needs only
        // the recent tail.
        if (_w.Count > 400) _w.RemoveRange(0, 100);
    }
    public void OnGps(DragGps g)
    {
        if (double.IsNaN(g.T)) return;
        // Equal timestamps are dropped for GPS, while the wheel list above accepts them.
        if (_g.Count > 0 && g.T <= _g[^1].T) return;
        _g.Add(g);
        if (_g.Count > 60) _g.RemoveRange(0, 20);
    }

    /// <summary>Диапазон в работе сейчас: тот, где едет, иначе ближайший
    /// незакрытый.</summary>
    public static DragCalibProgress? PickBand(IReadOnlyList<DragCalibProgress> needed, double kmh)
    {
        var open = needed.Where(p => !p.Done).ToList();
        if (open.Count == 0) return null;
        if (double.IsNaN(kmh)) return open[0];
        // Band edges are widened by EdgeKmh both ways; with no band containing the speed, the
        // closest band edge wins, e.g. 47 km/h picks 50..60 (distance 3) over 30..40 (distance 7).
        return open.FirstOrDefault(p => kmh >= p.FromKmh - EdgeKmh && kmh < p.FromKmh + DragCalibRules.BandKmh + EdgeKmh)
            ?? open.OrderBy(p => Math.Min(Math.Abs(kmh - p.FromKmh), Math.Abs(kmh - p.FromKmh - DragCalibRules.BandKmh))).First();
    }

    /// <summary>Один тик круга, из кадра колеса, now от колеса.</summary>
    public void Update(double now, IReadOnlyList<DragCalibProgress> needed, double k)
    {
        // First tick gives dt 0; larger jumps are clamped to one second so a stall cannot fill or
        // drain the ring at once.
        var dt = double.IsNaN(_lastT) ? 0 : Math.Clamp(now - _lastT, 0, 1);
        _lastT = now;
        // A missing or nonpositive factor falls back to 1, leaving the raw wheel speed.
        var kk = double.IsNaN(k) || k <= 0 ? 1 : k;
        SpeedKmh = _w.Count > 0 && now - _w[^1].T <= WheelFreshSec
            ? _w[^1].Kmh * kk : double.NaN;

        var band = PickBand(needed, SpeedKmh);
        if (band == null)
        {
            // No open bands left means calibration is complete; the ring is shown full on the last
            // needed step.
            State = DragGaugeState.Done; Ring = 1; Why = ""; WhyCode = "";
            if (needed.Count > 0) FromKmh = needed[^1].FromKmh;
            return;
        }
        FromKmh = band.FromKmh;
        WaitSec = 0;

        if (double.IsNaN(SpeedKmh))
        {
            Back(dt); State = DragGaugeState.NoData; Why = "колесо молчит"; WhyCode = "wheel"; return;
        }

        // Запоминаем, когда скорость была в каждом шаге.
        foreach (var p in needed)
            if (SpeedKmh >= p.FromKmh - EdgeKmh && SpeedKmh < p.FromKmh + DragCalibRules.BandKmh + EdgeKmh)
                _lastIn[p.FromKmh] = now;

        // Uses the same widened edges as PickBand, so a speed chosen there is never treated as
        // outside here.
        if (SpeedKmh < FromKmh - EdgeKmh || SpeedKmh >= ToKmh + EdgeKmh)
        {
            Back(dt);
            // Шагу нужен еще проезд: выдерживаем паузу после прошлого.
            if (NeedsAnotherPass(band)
                && _lastIn.TryGetValue(band.FromKmh, out var lt) && now - lt < PassGapSec)
            { WaitSec = (int)Math.Ceiling(PassGapSec - (now - lt)); State = DragGaugeState.Settling; Why = "ждём"; WhyCode = "wait"; return; }
            State = DragGaugeState.Outside;
            Why = SpeedKmh < FromKmh ? "быстрее" : "медленнее";
            WhyCode = SpeedKmh < FromKmh ? "faster" : "slower";
            return;
        }

        var (ok, why, code) = SteadyNow(now);
        // Fills at 1/RingSec per second; Back drains at BackRate times that, so 3 s steady fills
        // and 1.5 s unsteady empties.
        if (ok) Ring = Math.Min(1, Ring + dt / RingSec);
        else Back(dt);
        Why = ok ? "" : why; WhyCode = ok ? "" : code;
        // Ready needs both a steady tick now and a full ring; a full ring alone stays Settling
        // when steadiness drops.
        State = ok && Ring >= 1 ? DragGaugeState.Steady : DragGaugeState.Settling;
    }

    void Back(double dt) => Ring = Math.Max(0, Ring - dt * BackRate / RingSec);

    /// <summary>Ровно ли сейчас, почему нет и код того же:
    /// колесо молчит, пропадает, медленно, скорость меняется, GPS устарел или неточен.</summary>
    public (bool Ok, string Why, string Code) SteadyNow(double now)
    {
        var t0 = now - WindowSec;
        // A 0.05 s allowance keeps a sample stamped just after now inside the window.
        var ws = _w.Where(w => w.T >= t0 && w.T <= now + 0.05).ToList();
        if (ws.Count < 4) return (false, "колесо молчит", "wheel");

        // The largest gap includes the lead before the first sample and the tail after the last,
        // so a silent wheel at either end also fails.
        var gap = ws[0].T - t0;
        for (var i = 1; i < ws.Count; i++) gap = Math.Max(gap, ws[i].T - ws[i - 1].T);
        gap = Math.Max(gap, now - ws[^1].T);
        if (gap > 0.8) return (false, "колесо пропадает", "gaps");

        var avg = ws.Average(w => w.Kmh);
        if (avg < DragCalibRules.MinSteadyKmh) return (false, "медленнее 8 км/ч", "slow");

        // Compares the averages of the two window halves to catch a slow drift that a spread check
        // could miss.
        var mid = t0 + WindowSec / 2;
        var a = ws.Where(w => w.T < mid).Select(w => w.Kmh).ToList();
        var b = ws.Where(w => w.T >= mid).Select(w => w.Kmh).ToList();
        if (a.Count < 2 || b.Count < 2) return (false, "колесо молчит", "wheel");
        if (Math.Abs(b.Average() - a.Average()) > DragCalibRules.TrendLimitKmh(avg))
            return (false, "скорость меняется", "speed");
        if (DragMath.Std(ws.Select(w => w.Kmh).ToList()) > DragCalibRules.NoiseLimitKmh(avg))
            return (false, "колесо дёргается", "jitter");

        if (_g.Count == 0 || now - _g[^1].T > GpsFreshSec) return (false, "ждём GPS", "gps");
        if (_g[^1].AccM > DragCalibRules.MaxGpsAccM) return (false, "GPS неточный", "gpsacc");
        // GPS samples reach 0.6 s before the window so a sparse fix still counts; speed is m/s,
        // times 3.6 for km/h.
        var gv = _g.Where(g => g.T >= t0 - 0.6)
            .Select(g => g.SpeedMs * 3.6).Where(x => !double.IsNaN(x)).ToList();
        if (gv.Count > 0 && gv.Max() - gv.Min() > DragCalibRules.MaxSteadyGpsKmh) return (false, "скорость меняется (GPS)", "gpsspeed");
        return (true, "", "");
    }

    /// <summary>Текст под селектом, одна строка.</summary>
    public string Hint(DragCalibProgress? band, ILangText? tx = null)
    {
        var a = Tx(tx);
        if (State == DragGaugeState.Done) return a.T("dcgauge.hint.done");
        if (State == DragGaugeState.NoData) return a.T("dcgauge.hint.wheel");
        // Wait is checked before state, since a waiting tick sets Settling yet should show the
        // countdown.
        if (WaitSec > 0) return a.F("dcgauge.hint.wait", WaitSec, FromKmh, ToKmh);
        if (State == DragGaugeState.Outside)
            return a.F(WhyCode == "faster" ? "dcgauge.hint.faster" : "dcgauge.hint.slower", FromKmh, ToKmh);
        if (NeedsAnotherPass(band)) return a.F("dcgauge.hint.pass", FromKmh, ToKmh);
        if (State == DragGaugeState.Settling)
            return Why.Length > 0 ? a.F("dcgauge.hint.steady", WhyText(tx)) : a.T("dcgauge.hint.steady.wait");
        return a.T("dcgauge.hint.ok");
    }

    /// <summary>Причина текстом по коду, без кода — Why.</summary>
    public string WhyText(ILangText? tx = null)
        => WhyCode.Length > 0 ? Tx(tx).T("dcgauge.why." + WhyCode) : Why;

    static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;

    /// <summary>Диапазону нужен еще один проезд: набран не весь.</summary>
    public static bool NeedsAnotherPass(DragCalibProgress? band) =>
        band is { Done: false, Seconds: >= DragCalibRules.MinBandSec, Segments: < DragCalibRules.MinBandSegments };
}

/// <summary>
/// Настройки замеров для приложения: пороги, ограничения и включенные правила.
/// </summary>
public sealed record DragConfigDto(
    DragThresholds Thresholds,
    bool OnlyAllowed,
    string PhoneStatus,
    bool WheelTime = false,
    bool Dragy = false,
    bool Rules213 = false,
    bool Rules214 = false);

/// <summary>Отправка сводки телефонного замера.</summary>
public sealed record PhoneTestUploadDto(PhoneTestSummary Summary, string AppVersion);

/// <summary>Ответ сервера на отправку замера.</summary>
public sealed record PhoneTestSavedDto(
    long Id, int Verdict, System.Collections.Generic.List<DragIssue> Why,
    string PhoneStatus, System.DateTime CreatedAt,
    PhoneTestSummary? Summary = null);
