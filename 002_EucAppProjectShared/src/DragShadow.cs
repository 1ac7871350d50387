using System;

namespace EucAppProject.Shared;

/// <summary>Контрольные времена для записи с Dragy: копия записи с GPS телефона вместо GPS Dragy
/// прогоняется GPS-анализатором и, если калибровка годна, анализатором по колесу. Возвращает
/// (колесо, GPS) с точностью до миллисекунды; не Dragy или меньше двух точек GPS телефона — (null, null).</summary>
public static class DragShadow
{
    public static (double? Wheel, double? Gps) Times(DragDiscipline d, DragRecording rec,
        DragCalibration cal, DragThresholds th, DateTime nowUtc)
    {
        // With fewer than two phone GPS points there is nothing to analyse, so both times stay
        // null.
        if (!rec.FromDragy || rec.PhoneGps.Count < 2) return (null, null);
        // Builds a copy marked as not Dragy with phone GPS in place of Dragy GPS, leaving the
        // original record unchanged.
        var gps = new DragRecording
        {
            ReadyT = rec.ReadyT, TriggerT = rec.TriggerT, FinishLiveT = rec.FinishLiveT,
            StopT = rec.StopT, HasBaroSensor = rec.HasBaroSensor, EndedEarly = rec.EndedEarly, FromDragy = false
        };
        gps.Gps.AddRange(rec.PhoneGps);
        gps.Acc.AddRange(rec.Acc);
        gps.Baro.AddRange(rec.Baro);
        gps.Wheel.AddRange(rec.Wheel);

        double? t = null, wheel = null;
        try
        {
            // Each analyzer runs in its own try, so a failure in one still leaves the other's
            // time.
            var o = DragAnalyzer.Analyze(d, gps);
            // Only a finished run with a positive time counts; anything else stays null.
            if (o.Metrics.Finished && o.Metrics.TimeSec > 0) t = Math.Round(o.Metrics.TimeSec, 3);
        }
        catch { }
        try
        {
            if (DragCalibUse.Usable(cal, d, th, nowUtc))
            {
                var o = DragWheelAnalyzer.Analyze(d, gps, cal, nowUtc, th);
                if (o.Metrics.Finished && o.Metrics.TimeSec > 0) wheel = Math.Round(o.Metrics.TimeSec, 3);
            }
        }
        catch { }
        // The order is (wheel, GPS), matching the shadow tuple that Build consumes.
        return (wheel, t);
    }
}
