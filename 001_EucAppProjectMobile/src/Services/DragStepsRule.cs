/*
 * Builds the drag readiness checklist from one DragStepsInput snapshot and sums it up as "can
 * ride" and "will count". Build adds rows in a fixed order (sign-in, wheel, phone, calibration,
 * Dragy, GPS, server). Each row is numbered by its position and gets a state, a text and a target
 * action. CalibValid is reused for the calibration row. AdminOf turns the admin phone status and
 * admit mode into the DragAdminModel kind of value that the phone row checks. TileLine reduces a
 * finished DragSteps to the single line shown under the drag tile.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Состояние строки списка готовности.</summary>
public enum DragStepState
{
    /// Готово.
    Ok,
    /// Нужно сделать.
    Todo,
    /// Идёт, ждём.
    Wait,
    /// Можно ехать, но с оговоркой.
    Warn,
    /// Драг закрыт, пока это не решено.
    Blocked,
}

/// <summary>Куда ведёт строка списка.</summary>
public enum DragStepAction
{
    None,
    SignIn,
    Wheel,
    PhoneTest,
    Calib,
    Dragy,
    Gps,
}

/// <summary>Решение админа по модели телефона и режим допуска.</summary>
public enum DragAdminModel
{
    /// Не решено, допуск открыт всем.
    Open,
    /// Модель разрешена.
    Allowed,
    /// Допуск только разрешённым, а эта не разрешена.
    NotAllowed,
    /// Модель закрыта.
    Banned,
}

/// <summary>GPS телефона сейчас.</summary>
public enum DragGpsNow
{
    Searching,
    Ok,
    Weak,
    Off,
}

/// <summary>Связь с сервером драга.</summary>
public enum DragServerNow
{
    Unknown,
    Ok,
    Offline,
}

/// <summary>Список готовности к драгу и итог: поедет ли и засчитается ли.</summary>
public sealed record DragSteps(IReadOnlyList<DragStep> Items, bool CanRide, bool CanCount);

/// <summary>Решает список готовности к драгу из собранных фактов.</summary>
public static class DragStepsRule
{
    /// <summary>
    /// Ban is checked before Ok. Any other or unknown status falls to the admit mode: onlyAllowed
    /// true gives NotAllowed, while false or null gives Open.
    /// </summary>
    public static DragAdminModel AdminOf(string? phoneStatus, bool? onlyAllowed) => DragPhoneStatus.Norm(phoneStatus) switch
    {
        DragPhoneStatus.Ban => DragAdminModel.Banned,
        DragPhoneStatus.Ok => DragAdminModel.Allowed,
        _ => onlyAllowed == true ? DragAdminModel.NotAllowed : DragAdminModel.Open,
    };

    /// <summary>Калибровка есть, не пустая и не старше порога.</summary>
    public static bool CalibValid(DragCalibration? cal, DragThresholds th, DateTime nowUtc)
        => cal?.Bands is { Count: > 0 } && cal.TopKmh > 0 && cal.AgeDays(nowUtc) <= th.MaxCalibAgeDays;

    public static DragSteps Build(DragStepsInput i)
    {
        var list = new List<DragStep>();
        // The row number is list.Count + 1 at the moment of adding, so skipped rows leave no gaps;
        // when signed in, the wheel row is number 1. The last flag marks a row as actionable only
        // if it has a target and is not already Ok.
        void Add(string key, DragStepState st, string text, DragStepAction act, string extra = "")
            => list.Add(new DragStep(list.Count + 1, key, L.T("dragstep." + key), st, text, extra, act,
                                     act != DragStepAction.None && st != DragStepState.Ok));

        // The sign-in row appears only when signed out, and then it blocks riding.
        if (!i.SignedIn) Add("signin", DragStepState.Blocked, L.T("dragstep.signin.todo"), DragStepAction.SignIn);

        // The battery extra falls back to the no-battery text when the wheel reports none or the
        // percentage is null.
        if (i.WheelLive)
            Add("wheel", DragStepState.Ok, i.WheelTitle, DragStepAction.None,
                i.BatteryMissing || i.BatteryPct is null ? L.T("dragstep.wheel.no_battery") : L.F("dragstep.wheel.battery", i.BatteryPct));
        else Add("wheel", i.WheelConnecting ? DragStepState.Wait : DragStepState.Todo,
                 L.T(i.WheelConnecting ? "dragstep.wheel.connecting" : "dragstep.wheel.todo"), DragStepAction.Wheel);

        // Banned blocks in every case, but NotAllowed blocks only while Dragy is not usable.
        var phoneAdmin = i.Admin == DragAdminModel.Banned || (i.Admin == DragAdminModel.NotAllowed && !i.DragyUsable);
        // The first matching branch wins. The order is platform, accelerometer, admin decision,
        // Dragy, test running, no verdict yet, unfit, then a warning for training-only or a
        // missing barometer. The final Ok row carries the test date as dd.MM.
        if (!i.Android) Add("phone", DragStepState.Blocked, L.T("dragstep.sum.android"), DragStepAction.None);
        else if (!i.HasAccel) Add("phone", DragStepState.Blocked, L.T("dragstep.phone.no_accel"), DragStepAction.None);
        else if (phoneAdmin)
            Add("phone", DragStepState.Blocked, L.T(i.Admin == DragAdminModel.Banned ? "dragstep.phone.banned" : "dragstep.phone.not_allowed"), DragStepAction.None);
        else if (i.DragyUsable) Add("phone", DragStepState.Ok, L.T("dragstep.phone.dragy"), DragStepAction.None);
        else if (i.SearchingTest) Add("phone", DragStepState.Wait, L.T("dragstep.phone.searching"), DragStepAction.None);
        else if (i.Verdict is null) Add("phone", DragStepState.Todo, L.T("dragstep.phone.todo"), DragStepAction.PhoneTest);
        else if (i.Verdict == PhoneVerdict.Unfit)
            Add("phone", DragStepState.Blocked, string.IsNullOrEmpty(i.UnfitWhy) ? L.T("dragstep.phone.unfit") : i.UnfitWhy, DragStepAction.PhoneTest);
        else if (i.Verdict == PhoneVerdict.TrainingOnly || !i.HasBaro || i.TestSaysNoBaro)
            Add("phone", DragStepState.Warn, L.T(i.TestSaysNoBaro ? "dragstep.phone.retest" : "dragstep.phone.training"),
                i.TestSaysNoBaro ? DragStepAction.PhoneTest : DragStepAction.None);
        else Add("phone", DragStepState.Ok, L.T("dragstep.phone.records"), DragStepAction.None,
                 i.PhoneTestAtUtc is { } at ? at.ToLocalTime().ToString("dd.MM") : "");

        if (i.DragyUsable) Add("calib", DragStepState.Ok, L.T("dragstep.calib.dragy"), DragStepAction.None);
        else if (CalibValid(i.Calib, i.Th, i.NowUtc)) Add("calib", DragStepState.Ok, L.F("dragstep.calib.ok", i.Calib.TopKmh), DragStepAction.Calib);
        else if (i.CollectTargetKmh > 0 && i.Progress is { Count: > 0 } pr)
            Add("calib", DragStepState.Wait, L.F("dragstep.calib.collecting", pr.Count(p => p.Done), pr.Count), DragStepAction.Calib);
        else Add("calib", DragStepState.Todo, string.IsNullOrEmpty(i.NotCollectingWhy)
                 ? L.T(i.LastCalib != null ? "dragstep.calib.old" : "dragstep.calib.todo") : i.NotCollectingWhy, DragStepAction.Calib);

        if (i.DragyServer)
            Add("dragy", i.DragyUsable ? DragStepState.Ok : i.DragyKnown ? DragStepState.Wait : DragStepState.Todo,
                i.DragyUsable ? i.DragyLabel : i.DragyKnown ? i.DragyState : L.T("dragstep.dragy.todo"), DragStepAction.Dragy);

        // No GPS row is added while Dragy is usable. Searching falls to Wait through the default
        // arm, and its text key is built from the lowercased enum name, e.g.
        // dragstep.gps.searching.
        if (!i.DragyUsable)
            Add("gps", i.Gps switch { DragGpsNow.Ok => DragStepState.Ok, DragGpsNow.Weak => DragStepState.Warn, DragGpsNow.Off => DragStepState.Blocked, _ => DragStepState.Wait },
                i.Gps == DragGpsNow.Ok || i.Gps == DragGpsNow.Weak ? L.F("dragstep.gps.now", DragText.Num(i.GpsAccM, 0), DragText.Hz(i.GpsHz)) : L.T("dragstep.gps." + i.Gps.ToString().ToLowerInvariant()),
                i.Gps == DragGpsNow.Off ? DragStepAction.Gps : DragStepAction.None);

        // A server row exists only when offline, and only as a warning; Unknown adds nothing.
        if (i.Server == DragServerNow.Offline)
            Add("server", DragStepState.Warn, string.IsNullOrEmpty(i.ServerWords) ? L.T("dragstep.server.offline") : i.ServerWords, DragStepAction.None);

        var canRide = list.All(s => s.State != DragStepState.Blocked) && i.WheelLive;
        // Засчитается то же, что пропускает допуск к заезду (DragAdmit), и только без запретов.
        var canCount = canRide && DragAdmit.Check(DragDisciplines.S30, i.Verdict, i.DragyUsable, i.WheelLive, i.Calib, i.Th, i.NowUtc)
            is { Ok: true, Training: false };
        return new DragSteps(list, canRide, canCount);
    }

    /// <summary>Строка под плиткой драга: готово (по Dragy или до скорости калибровки) или первый шаг,
    /// который ещё нужен.</summary>
    public static string TileLine(DragSteps steps, bool dragyUsable, int topKmh)
    {
        // When the result will count, the tile shows the ready text: the Dragy text, or the
        // calibration top speed.
        if (steps.CanCount)
            return dragyUsable ? L.T("dragstep.tile.dragy") : L.F("dragstep.tile.ready", topKmh);
        var next = steps.Items.FirstOrDefault(s => s.State is DragStepState.Blocked or DragStepState.Todo)
                   ?? steps.Items.FirstOrDefault(s => s.State != DragStepState.Ok);
        // If every row is Ok yet the result will not count, the training line is shown.
        return next is null ? L.T("dragstep.tile.training") : next.Title + ": " + next.Text;
    }
}
