using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace EucAppProject.Shared;

/// <summary>
/// Packs one run into a gzip-compressed, Base64-encoded JSON payload; any exception or an oversize
/// result yields null rather than a partial string.
/// </summary>
public static class DragRaw
{
    /// <summary>
    /// Limit applies to the gzip bytes before Base64, so the returned string can be about a third
    /// longer.
    /// </summary>
    public const int MaxBytes = 400 * 1024;
    public const double BeforeSec = 3 /* лид-ин до t0 */;
    public const double AfterSec = 5 /* хвост после финиша */;
    public const double AccStepSec = 0.02 /* минимальный шаг ряда акселерометра в ссылке */;
    public const double AfterStopSec = 2.5 /* хвост после стопа */;
    public const double MaxAfterStartSec = 60 /* кап окна от t0 */;
    /// <summary>Версия формата JSON в ссылке. Меняется — меняется и парсер на другой стороне.</summary>
    public const int Version = 2;
    /// <summary>
    /// Along uses this span after t0 for the run window and before t0 for the background window.
    /// </summary>
    public const double AlongRunSec = 1.5;
    public const double AlongMinMs2 = 0.3;
    public const int AlongMinSamples = 10;

    /// <summary>Конец окна: финиш (без финиша — t0 + 30 с) + AfterSec; есть стоп — не раньше
    /// стопа + AfterStopSec; не дальше t0 + MaxAfterStartSec.</summary>
    public static double WindowEnd(double t0, double tF, double stopT)
    {
        // Example: t0 = 10, no finish, no stop gives 10 + 30 + 5 = 45; a stop at 50 gives 52.5;
        // the cap keeps it at 70 or below.
        var right = (double.IsNaN(tF) ? t0 + 30 : tF) + AfterSec;
        if (!double.IsNaN(stopT)) right = Math.Max(right, stopT + AfterStopSec);
        return Math.Min(right, t0 + MaxAfterStartSec);
    }

    public static string Build(DragRecording rec, DragOutcome o, DragCalibration cal,
        bool calUsed = true, (double? Wheel, double? Gps)? shadow = null)
    {
        try
        {
            // Falls back to the trigger time when the analyzer found no start; with neither, there
            // is nothing to anchor relative times to.
            var t0 = double.IsNaN(o.T0) ? (double.IsNaN(rec.TriggerT) ? double.NaN : rec.TriggerT) : o.T0;
            if (double.IsNaN(t0)) return null;
            var tF = double.IsNaN(o.TFinish) ? t0 + 30 : o.TFinish;
            // Окно: BeforeSec до t0 и до WindowEnd после; времена в JSON — относительно t0.
            var a = t0 - BeforeSec;
            var b = WindowEnd(t0, o.TFinish, rec.StopT);
            // All times in the JSON are seconds relative to t0, so t0 itself serialises as 0.
            string Rel(double t) => F(t - t0, 3);
            var sb = new StringBuilder(64 * 1024);
            sb.Append("{\"v\":").Append(Version).Append(",\"src\":\"").Append(o.Metrics.TimeSource)
              .Append("\",\"disc\":\"").Append(o.Metrics.Discipline).Append("\",\"time\":")
              .Append(F(o.Metrics.TimeSec, 3))
              .Append(",\"tF\":").Append(double.IsNaN(o.TFinish) ? "null" : Rel(o.TFinish))
              .Append(",\"trigger\":").Append(double.IsNaN(rec.TriggerT) ? "null" : Rel(rec.TriggerT))
              .Append(",\"stop\":").Append(double.IsNaN(rec.StopT) ? "null" : Rel(rec.StopT));
            if (rec.FromDragy)
                sb.Append(",\"dragy\":\"").Append(DragyProtocol.CleanModel(rec.DragyModel) is { Length: > 0 } m ? m : "Dragy").Append('"');
            // Тень второго анализатора (колесо / GPS) — только если передана.
            if (shadow is { } sh)
                sb.Append(",\"shadow\":{\"wheel\":").Append(sh.Wheel is { } sw ? F(sw, 3) : "null")
                  .Append(",\"gps\":").Append(sh.Gps is { } sg ? F(sg, 3) : "null").Append('}');

            // The age is computed against the current UTC clock, so two builds of the same run can
            // differ here.
            if (cal != null)
            {   // bands — [fromKmh,k,seconds,spread]; used — применилась ли калибровка к времени
                sb.Append(",\"calib\":{\"top\":").Append(cal.TopKmh).Append(",\"used\":")
                  .Append(calUsed ? "true" : "false")
                  .Append(",\"age\":").Append(F(cal.AgeDays(DateTime.UtcNow), 1))
                  .Append(",\"lag\":").Append(cal.LagKnown ? F(cal.LagSec, 2) : "null")
                  .Append(",\"bands\":[");
                for (var i = 0; i < cal.Bands.Count; i++)
                {
                    var bd = cal.Bands[i];
                    if (i > 0) sb.Append(',');
                    sb.Append('[').Append(bd.FromKmh).Append(',').Append(F(bd.K, 5)).Append(',')
                      .Append(bd.Seconds).Append(',').Append(F(bd.SpreadPct, 2)).Append(']');
                }
                sb.Append("]}");
            }

            sb.Append(",\"wheel\":[");
            var first = true;
            // Samples are filtered to the window and sorted here, because the emitted series must
            // be time-ordered whatever order the recording holds them in.
            foreach (var w in rec.Wheel.Where(w => w.T >= a && w.T <= b).OrderBy(w => w.T))
            {
                if (!first) sb.Append(','); first = false;
                sb.Append('[').Append(Rel(w.T)).Append(',').Append(F(w.Kmh, 2)).Append(']');
            }

            sb.Append("],\"gps\":[");
            first = true;
            foreach (var g in rec.Gps.Where(g => g.T >= a && g.T <= b).OrderBy(g => g.T))
            {
                if (!first) sb.Append(','); first = false;
                sb.Append('[').Append(Rel(g.T)).Append(',').Append(F(g.SpeedMs, 3)).Append(',').Append(F(g.AccM, 1)).Append(']');
            }
            // pgps: GPS телефона — только у записей с Dragy.
            if (rec.FromDragy)
            {
                // This closes the gps array; when pgps is skipped, the acc section below closes
                // gps instead.
                sb.Append("],\"pgps\":[");
                first = true;
                foreach (var g in rec.PhoneGps.Where(g => g.T >= a && g.T <= b).OrderBy(g => g.T))
                {
                    if (!first) sb.Append(','); first = false;
                    sb.Append('[').Append(Rel(g.T)).Append(',').Append(F(g.SpeedMs, 3)).Append(',').Append(F(g.AccM, 1)).Append(']');
                }
            }

            // Акселерометр: проекция на продольную ось (Along) с шагом не меньше AccStepSec;
            // ось не найдена — "acc":null. У записей с Dragy ряда нет.
            var f = rec.FromDragy
                ? new List<DragAcc>()
                : rec.Acc.Where(x => x.T >= a && x.T <= b).OrderBy(x => x.T).ToList();
            // A zero vector means no longitudinal axis; Dragy records always give an empty list
            // and land here.
            var (al, an) = Along(f, t0, tF);
            if (al == 0 && an == 0) sb.Append("],\"acc\":null}");
            else
            {
                sb.Append("],\"acc\":[");
                first = true;
                var lastAt = double.NegativeInfinity;
                foreach (var x in f)
                {
                    // Thinning keeps a sample only when it is at least AccStepSec after the last
                    // kept one, so 100 Hz input becomes at most about 50 Hz.
                    if (x.T - lastAt < AccStepSec) continue;
                    lastAt = x.T;
                    if (!first) sb.Append(','); first = false;
                    // Projects the horizontal (E, N) acceleration onto the unit run axis, giving
                    // the signed forward acceleration.
                    sb.Append('[').Append(Rel(x.T)).Append(',').Append(F(x.E * al + x.N * an, 3)).Append(']');
                }
                sb.Append("]}");
            }

            using var gz = new MemoryStream();
            // The stream must be disposed before reading gz so the gzip footer is flushed;
            // leaveOpen keeps the MemoryStream usable.
            using (var g = new GZipStream(gz, CompressionLevel.Optimal, true))
            {
                var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                g.Write(bytes, 0, bytes.Length);
            }
            return gz.Length > MaxBytes ? null : Convert.ToBase64String(gz.ToArray());
        }
        catch { return null; }
    }

    /// <summary>Единичный вектор продольной оси: разность средних (E, N) за t0..min(tF, t0 + AlongRunSec)
    /// и за фон t0 − AlongRunSec..t0 − 0.2. Нужно не меньше AlongMinSamples отсчётов в каждом окне и
    /// модуль разности не меньше AlongMinMs2; иначе — нулевой вектор.</summary>
    public static (double, double) Along(List<DragAcc> acc, double t0, double tF)
    {
        // The run window ends at the finish if it comes before t0 + AlongRunSec; without a finish
        // it is the full span.
        var end = double.IsNaN(tF) ? t0 + AlongRunSec : Math.Min(tF, t0 + AlongRunSec);
        var sig = acc.Where(x => x.T >= t0 && x.T <= end).ToList();
        // The background stops 0.2 s before t0, so the launch itself does not leak into it.
        var bg = acc.Where(x => x.T >= t0 - AlongRunSec && x.T <= t0 - 0.2).ToList();
        if (sig.Count < AlongMinSamples || bg.Count < AlongMinSamples) return (0, 0);
        var ex = sig.Average(x => x.E) - bg.Average(x => x.E);
        var en = sig.Average(x => x.N) - bg.Average(x => x.N);
        var mag = Math.Sqrt(ex * ex + en * en);
        // Written as a negated comparison so a NaN magnitude also returns the zero vector.
        return !(mag >= AlongMinMs2) ? (0, 0) : (ex / mag, en / mag);
    }

    // Культура с десятичной запятой дала бы "10,5" — такой JSON не парсится, поэтому InvariantCulture
    internal static string F(double x, int d) =>
        double.IsNaN(x) || double.IsInfinity(x) ? "null" : Math.Round(x, d).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
