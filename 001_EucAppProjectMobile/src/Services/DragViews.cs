using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Чистые (без платформенного API) хелперы отображения телефона — заодно юнит-тестируемые:
/// строка статуса датчика, вердикты, подписи списков и доски.
/// Форматирование (время, м/с, мощность, зарядка) — из общего <see cref="DragText"/>.
/// </summary>
public static class DragViews
{
    /// <summary>Надпись над ключом режима с датчиком.</summary>
    public static string HintDragy => L.T("dragview.hint.dragy");

    /// <summary>Строка статуса связи с железкой: (текст, ready / блокер / null).
    /// Питает стадии, хинт и плитку — из одного места.</summary>
    public static (string Text, bool? Ready) DragyLine(DragyView v, double minHz)
    {
        // Checks run from the link outward: the first failing stage wins, so a later check never
        // shows while an earlier one fails. Ready is null for states that may clear on their own
        // and false for blockers.
        if (!v.Known) return (L.T("dragview.dragy.off"), null);
        if (!v.AdapterOn) return (L.T("dragview.dragy.bt.off"), false);
        if (v.Connecting && !v.Connected) return (L.T("dragview.dragy.connecting"), null);
        if (!v.Connected && v.GaveUp) return (L.T("dragview.dragy.gaveup"), false);
        if (!v.Connected) return (L.T("dragview.dragy.nolink"), false);
        // A fix older than 1.5 s counts as no points, even while the link is up.
        if (v.Last is not { } f || v.LastAgeSec > 1.5) return (L.T("dragview.dragy.nopoints"), null);
        // A negative battery value means the level is unknown and is left out of every line below.
        var bat = v.Battery >= 0 ? L.F("dragview.dragy.battery", v.Battery) : "";
        if (!f.Good) return (L.F("dragview.dragy.sats", f.NumSv, bat), null);
        if (v.Hz < minHz) return (L.F("dragview.dragy.rate", DragText.Num(v.Hz, 0), DragText.Num(minHz, 0), bat), false);
        if (!v.Settled) return (L.F("dragview.dragy.clock", bat), null);
        return (L.F("dragview.dragy.ok", DragText.Num(v.Hz, 0), f.NumSv, DragText.Num(f.HAccM, 1), bat), true);
    }

    /// <summary>Ступень связи с железкой:
    /// none / bt_off / connecting / no_link / gave_up / live.</summary>
    public static string DragyStage(DragyView v)
    {
        // Same order as the first five checks of DragyLine, so the stage and the line always agree
        // on the link.
        if (!v.Known) return "none";
        if (!v.AdapterOn) return "bt_off";
        if (v.Connecting && !v.Connected) return "connecting";
        if (!v.Connected) return v.GaveUp ? "gave_up" : "no_link";
        return "live";
    }

    /// <summary>Тот же разбор, что <see cref="DragyLine"/>, БЕЗ слов:
    /// bt_off / connecting / no_link / gave_up — ступени; no_points / sats / rate / clock / ok — живая связь.</summary>
    public static string DragyKind(DragyView v, double minHz)
    {
        // Must keep the exact order and thresholds of DragyLine; only the text is dropped, so the
        // kind and the line can never disagree.
        if (!v.Known) return "none";
        if (!v.AdapterOn) return "bt_off";
        if (v.Connecting && !v.Connected) return "connecting";
        if (!v.Connected) return v.GaveUp ? "gave_up" : "no_link";
        if (v.Last is not { } f || v.LastAgeSec > 1.5) return "no_points";
        if (!f.Good) return "sats";
        if (v.Hz < minHz) return "rate";
        if (!v.Settled) return "clock";
        return "ok";
    }
    /// <summary>Надпись на ключе очереди на сервере.</summary>
    public static string HintHub => L.T("dragview.hint.hub");

    /// <summary>Строка про выборки часов сервера: хватает ли их (нужно 12).</summary>
    public static string LagLine(int obs) => obs < 12
        ? L.F("dragview.lag.count", obs, 12, DragText.Num(1.5, 1))
        : L.T("dragview.lag.enough");

    /// <summary>Подсказка к заезду из порогов: срок калибровки, частота датчика, уклон.</summary>
    public static string HintDragFor(DragThresholds th)
        => L.F("dragview.hint.drag", DragText.Num(th.MaxCalibAgeDays, 0),
            DragText.Num(th.MinDragyHz, 0),
            DragText.Num(th.MaxSlopePct, th.MaxSlopePct % 1 == 0 ? 0 : 1),
            th.MaxSlopeMarginPct > 0
                ? L.F("dragview.hint.slope", DragText.Num(th.MaxSlopePct + th.MaxSlopeMarginPct,
                    (th.MaxSlopePct + th.MaxSlopeMarginPct) % 1 == 0 ? 0 : 1))
                : "");

    /// <summary>Подсказка к заезду с порогами по умолчанию.</summary>
    public static string HintDrag => HintDragFor(DragThresholds.Default);

    /// <summary>Надпись над доской.</summary>
    public static string HintBoard => L.T("dragview.hint.board");

    /// <summary>Вкладка «Тест»: хинт вкладки.</summary>
    public static string HintTest => L.T("dragview.hint.test");

    /// <summary>Вкладка «Калибровка»: хинт вкладки.</summary>
    public static string HintCalib => L.T("dragview.hint.calib");

    /// <summary>Вердикт теста телефона по его сводке; если сводка не разбирается —
    /// сохранённый код вердикта.</summary>
    public static PhoneVerdict VerdictOf(LocalPhoneTest t, DragThresholds th = null)
    {
        // Any failure while parsing the summary falls back to the stored verdict code, so a broken
        // summary never throws here.
        try
        {
            var (vv, _) = DragRules.PhoneVerdictOf(t.Summary, th ?? DragThresholds.Default);
            return vv;
        }
        catch (Exception)
        {
            return (PhoneVerdict)t.Verdict;
        }
    }

    /// <summary>Строка про тест телефона: устройство, вердикт и дата.</summary>
    public static (string Text, bool Ok) PhoneLine(LocalPhoneTest t, string phone)
    {
        // A missing test is never Ok.
        if (t is null) return (L.T("dragview.phone.none"), false);
        var vv = VerdictOf(t);
        var txt = phone + " · " + (vv == PhoneVerdict.Records ? L.T("dragview.phone.records")
            : vv == PhoneVerdict.TrainingOnly ? L.T("dragview.phone.training")
            : L.T("dragview.phone.unfit")) + " · " + t.AtUtc.ToLocalTime().ToString("dd.MM", CultureInfo.InvariantCulture);
        // Only Passed is Ok; Training still shows, but as not Ok.
        return (txt, vv == PhoneVerdict.Records);
    }

    /// <summary>Первая буква заглавной.</summary>
    public static string Cap(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Строка про GPS сейчас: точность, частота, приговор.
    /// Мёртвый источник (нет точности или точка старше 3 с) — «поиск».</summary>
    public static (string Text, bool? Ok) GpsNow(double accM, double hz, double ageSec, double maxStartAccM)
    {
        // NaN accuracy or a fix older than 3 s shows as searching, however good the last accuracy
        // was.
        if (double.IsNaN(accM) || ageSec > 3) return (L.T("dragview.gps.searching"), false);
        var now = L.F("dragview.gps.now", DragText.Num(accM, 0), DragText.Hz(hz));
        return accM <= maxStartAccM ? (L.F("dragview.gps.ok", now), true)
            : (L.F("dragview.gps.poor", now, DragText.Num(maxStartAccM, 0)), false);
    }

    /// <summary>Вердикт готовности текстом — из той же проверки допуска (DragAdmit),
    /// что и плитка: что засчитается с текущей калибровкой.</summary>
    public static (string Text, bool? Ok) ReadySummary(bool dragy, PhoneVerdict? pv,
        bool wheelLive, DragCalibration cal, DragThresholds th, DateTime nowUtc, bool gpsOk)
    {
        // S30 is the discipline checked for every readiness verdict, the same one used by
        // TileReady.
        var adm = DragAdmit.Check(DragDisciplines.S30, pv, dragy, wheelLive, cal, th, nowUtc);
        // Denial wins over every other state, including GPS.
        if (!adm.Ok) return (L.F("dragview.ready.denied", adm.Why), false);
        if (!gpsOk) return (L.T("dragview.ready.gps"), null);
        if (dragy) return (L.T("dragview.ready.dragy"), true);
        // Readiness based on GPS alone gets the admission warning and a null, not-final verdict.
        if (adm.ByGps) return (L.F("dragview.ready.training", adm.Warn), null);
        var top = cal.TopKmh;
        var t = DragDisciplines.Standard
            .Where(d => d.Kind == DragKind.Speed && DragCalibUse.Covers(top, d.Target))
            .ToList();
        // Uses the last covered discipline from the list, with "and" only when one exists. The
        // distance part always reports top speed plus 3, e.g. a top of 40 gives 43.
        var covered = (t.Count > 0 ? L.F("dragview.ready.speed", DragDisciplines.Short(t[^1], L.Book)) + L.T("dragview.ready.and") : "")
            + L.F("dragview.ready.dist", top + 3);
        // Training admission stays null rather than true, because the run will not be scored.
        return adm.Training
            ? (L.F("dragview.ready.training", covered), null)
            : (L.F("dragview.ready.scored", covered), true);
    }

    /// <summary>Плитка ключа: тот же шлюз допуска, что у ритуала, — телефон и ключ
    /// говорят про одно.</summary>
    public static bool TileReady(bool dragy, PhoneVerdict? pv, bool wheelLive, DragCalibration cal, DateTime nowUtc, DragThresholds th = null)
        => wheelLive && DragAdmit.Check(DragDisciplines.S30, pv, dragy, wheelLive, cal, th ?? DragThresholds.Default, nowUtc) is { Ok: true, Training: false };

    /// <summary>Тест телефона есть и его вердикт — не «не годится».</summary>
    public static bool CanDrag(LocalPhoneTest t)
        => t is not null && VerdictOf(t) != PhoneVerdict.Unfit;

    /// <summary>Вердикт с учётом режима: с известным датчиком тест телефона не нужен.</summary>
    public static bool CanDrag(LocalPhoneTest t, bool dragyKnown)
        => dragyKnown || CanDrag(t);

    /// <summary>Строка про калибровку: до какой скорости, сводка и дата;
    /// просроченная — с допустимым сроком.</summary>
    public static (string Text, bool Ok) CalibLine(DragCalibration c, DateTime nowUtc, DragThresholds th = null)
    {
        // No calibration is never Ok.
        if (c is null) return (L.T("dragview.calib.none"), false);
        var age = c.AgeDays(nowUtc);
        var maxAge = (th ?? DragThresholds.Default).MaxCalibAgeDays;
        var date = c.AtUtc.ToLocalTime().ToString("dd.MM", CultureInfo.InvariantCulture);
        // Stale means strictly older than the limit; an age equal to the limit still counts.
        if (age > maxAge) return (L.F("dragview.calib.stale", date, DragText.Num(maxAge, 0)), false);
        return (L.F("dragview.calib.upto",
            L.Unit(c.TopKmh.ToString(L.NumCulture), "unit.kmh"),
            c.Summary(L.Book), date), true);
    }

    /// <summary>Одна строка про прогресс автокалибровки по полосам 10 км/ч до цели
    /// (15 с на полосу) и метка «нужен ещё проход».</summary>
    public static string AutoCalibLine(IReadOnlyList<DragCalibProgress> progress, int targetKmh)
    {
        // Only the bands up to the target are shown; extra progress entries are ignored.
        var n = DragCalibRules.BandsFor(targetKmh);
        var shown = progress.Take(n).ToList();
        // Returns an empty string until some band has seconds, so the line stays hidden before the
        // first pass.
        if (shown.All(b => b.Seconds == 0)) return "";
        return L.F("dragview.autocalib.head", targetKmh)
            + string.Join(" · ", shown.Select(b =>
                b.FromKmh + "–" + (b.FromKmh + DragCalibRules.BandKmh)
                + (b.Done ? " ✓" : L.F("dragview.autocalib.sec", Math.Min(b.Seconds, DragCalibRules.MinBandSec), DragCalibRules.MinBandSec)
                    + (DragCalibGauge.NeedsAnotherPass(b) ? L.T("dragview.autocalib.pass") : ""))));
    }

    /// <summary>Текст источника времени.</summary>
    public static string TimeSourceText(string src, string dragyModel = null) => DragTimeSource.Norm(src) switch
    {
        "wheel" => L.T("dragview.src.wheel"),
        "dragy" => L.F("dragview.src.dragy", DragyProtocol.Label(dragyModel)),
        _ => L.T("dragview.src.gps"),
    };

    /// <summary>Короткая метка источника для списков.</summary>
    public static string SourceMark(string src, string dragyModel = null) => DragTimeSource.Norm(src) switch
    {
        "wheel" => L.T("dragview.mark.wheel"),
        "dragy" => DragyProtocol.Label(dragyModel),
        _ => "GPS",
    };

    /// <summary>Ожидаемая точность замера по частоте GPS.</summary>
    public static string ExpectedAccuracy(double gpsHz)
        => gpsHz >= 9.5 ? L.T("dragview.acc.03")
         : gpsHz >= 5 ? L.T("dragview.acc.06")
         : gpsHz >= 2 ? L.T("dragview.acc.15")
         : L.T("dragview.acc.30");

    /// <summary>Заголовок группы дня для списков «мои разгоны»: сегодня, вчера,
    /// дата; другой год — с годом.</summary>
    public static string DayTitle(DateTime localDay, DateTime today)
    {
        var d = localDay.Date;
        var dm = d.ToString("dd.MM", CultureInfo.InvariantCulture);
        // Compares dates only, so the time of day in either argument does not matter.
        if (d == today.Date) return L.F("dragview.day.today", dm);
        if (d == today.Date.AddDays(-1)) return L.F("dragview.day.yesterday", dm);
        // The year is added only when it differs from the year of today.
        return d.Year == today.Year ? dm : d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Строка подзаголовка для «мои разгоны»: время (или причина незачёта) ·
    /// источник времени · заряд.</summary>
    public static string RunSub(DragRunDto r)
    {
        // GPS is the default source and gets no mark; any other source leads with its mark.
        var srcLabel = DragTimeSource.Norm(r.TimeSource) == "gps" ? "" : SourceMark(r.TimeSource, r.DragyModel) + " · ";
        var chg = srcLabel + L.F("dragview.charge", DragText.Charge(r.ChargePct));
        // A counted run shows its local time. Otherwise the first issue is shown, or the training
        // label when there are none.
        if (r.Counted) return r.CreatedAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + " · " + chg;
        var issue = r.Issues.Count > 0 ? r.Issues[0].Text : L.T("dragview.run.training");
        return issue + " · " + chg;
    }

    /// <summary>Короткий ярлык дисциплины для таблицы рекордов.</summary>
    public static string DisciplineShort(string code)
    {
        var d = DragDisciplines.Find(code);
        // An unknown code is shown as it is; only rolling-start disciplines get the km/h unit.
        return d is null ? code
            : d.Kind != DragKind.Speed ? DragDisciplines.Short(d, L.Book) : L.Unit(DragDisciplines.Short(d, L.Book), "unit.kmh");
    }

    /// <summary>Строка мест: «область — место», по одному на область.</summary>
    public static string Places(IReadOnlyList<DragPlaceDto> places)
        => string.Join(" · ", places.Select(p => p.Scope + " — " + DragText.Place(p.Place, p.Total)));

    /// <summary>Вердикт замера: «не засчитан» с причиной, личный рекорд, первый, обычный.</summary>
    public static string Verdict(bool counted, IReadOnlyList<DragIssue> issues, bool personalBest, double? prevBest)
        => !counted
            ? issues.Count > 0 ? L.F("dragview.verdict.notcounted", issues[0].Text) : L.T("dragview.verdict.training")
            : personalBest && prevBest is { } p ? L.F("dragview.verdict.pb", DragText.Time(p))
            : personalBest ? L.T("dragview.verdict.first")
            : L.T("dragview.verdict.counted");

    /// <summary>Строка подзаголовка лучших: телефон · источник времени · аппарат · заряд;
    /// режим области — регион заменяет аппарат.</summary>
    public static string BoardSub(DragBoardRow r, bool regionMode)
    {
        // Region mode puts the region under the name and the wheel in the main line; BoardMain
        // swaps the same two.
        var left = regionMode ? r.Region ?? L.T("dragview.noregion") : WheelTitle(r.WheelBrand, r.WheelModel);
        return r.PhoneModel + " · " + SourceMark(r.TimeSource, r.DragyModel) + " · " + left + L.F("dragview.charge.mark", DragText.Charge(r.ChargePct));
    }

    /// <summary>Строка главной: имя · регион; в режиме области — имя · аппарат.</summary>
    public static string BoardMain(DragBoardRow r, bool regionMode)
    {
        // A missing region is shown as the no-region label, in both modes.
        var right = regionMode ? WheelTitle(r.WheelBrand, r.WheelModel) : r.Region ?? L.T("dragview.noregion");
        return r.Name + " · " + right;
    }

    /// <summary>Бренд + модель без двойки (бренд уже содержит марку).</summary>
    public static string WheelTitle(string brand, string model)
        => DragServerRules.WheelTitle(brand, model);

    /// <summary>Подпись замера в очереди по коду ответа сервера.</summary>
    public static string QueuedNote(int status) => status switch
    {
        401 => L.T("dragview.queue.401"),
        400 => L.T("dragview.queue.400"),
        404 => L.T("dragview.queue.404"),
        403 => L.T("dragview.queue.403"),
        429 => L.T("dragview.queue.429"),
        >= 500 => L.T("dragview.queue.500"),
        _ => L.T("dragview.queue.none"),
    };

    /// <summary>Строка-блок доски: бан телефона или ожидание допуска
    /// (кроме замеров с датчиком).</summary>
    public static string? TableBlock(string phoneStatus, bool? onlyAllowed, bool byDragy = false)
    {
        var ps = DragPhoneStatus.Norm(phoneStatus);
        // A ban blocks even runs timed by the sensor.
        if (ps == DragPhoneStatus.Ban) return L.T("dragview.block.ban");
        // Pending status applies only when the list is limited to allowed phones; a null flag is
        // treated as no limit.
        if (onlyAllowed == true && ps != DragPhoneStatus.Ok
            && !byDragy) return L.T("dragview.block.pending");
        return null;
    }

    /// <summary>Надпись «нужен владелец».</summary>
    public static string NeedOwner => L.T("dragview.need.owner");
}
