namespace EucAppProject.Shared;

/// <summary>
/// Допуск к заезду: можно ли ехать и засчитается ли. Отказ — телефон не годится или не проверен
/// (без Dragy), колесо не на связи. Без годной калибровки время берётся по GPS телефона и заезд
/// идёт тренировкой (ByGps); телефон «только тренировки» тоже даёт тренировку.
/// </summary>
public static class DragAdmit
{
    public static DragAdmitResult Check(DragDiscipline d, PhoneVerdict? phone, bool dragy, bool wheelLive,
        DragCalibration cal, DragThresholds th, DateTime nowUtc)
    {
        if (!wheelLive)
            return new(false, "колесо не на связи", "", false, Code: DragIssueCodes.WheelLost);
        // Время с Dragy: вердикт телефона не проверяется, калибровка не нужна.
        if (dragy)
            return new(true, "", "", false);
        if (phone is null)
            return new(false, "телефон ещё не проверен", "", false, Code: DragIssueCodes.PhoneUnchecked);
        if (phone == PhoneVerdict.Unfit)
            return new(false, "телефон не годится для драга", "", false, Code: DragIssueCodes.PhoneUnfit);
        var training = phone == PhoneVerdict.TrainingOnly;
        if (DragCalibUse.Usable(cal, d, th, nowUtc))
            return new(true, "", training ? "телефон только для тренировок" : "", training,
                Code: training ? DragIssueCodes.PhoneTraining : "");

        // Калибровки нет, она устарела или не покрывает цель — заезд по GPS, тренировкой.
        var (warn, code, args) = cal?.Bands is not { Count: > 0 }
            ? ("колесо не откалибровано", DragIssueCodes.CalibNone, Array.Empty<string>())
            : cal.AgeDays(nowUtc) > th.MaxCalibAgeDays
                ? ("калибровка старше " + DragText.Num(th.MaxCalibAgeDays, 0) + " дней", DragIssueCodes.CalibOld,
                   new[] { DragText.Num(th.MaxCalibAgeDays, 0) })
                : ("калибровка до " + cal.TopKmh + " км/ч", DragIssueCodes.CalibRange, new[] { cal.TopKmh.ToString() });
        return new(true, "", warn, true, ByGps: true, Code: code, Args: args);
    }
}
