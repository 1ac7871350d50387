namespace EucAppProject.Shared;

// Одни правила для взятия петли: телефон и сервер судят её одинаково.
public static class CaptureLoopGate
{
    // Минимальная площадь захвата; ниже — мелочь, которая только раздувает доску.
    public const double MinAreaM2 = 300.0;
    // После зачёта — минута раздумий: повторное замыкание той же цепочки не запись.
    public const double QuietSec = 60.0;
    // Повторный крупный замысел после короткой паузы не режем.
    public const double QuietAreaM2 = 5000.0;

    public static LoopGate Judge(double areaM2, double secSinceLastLoop,
        double userMinAreaM2 = 0)
    {
        // NaN fails every comparison, so it is caught here before the threshold check could let it
        // pass as not-too-small.
        if (double.IsNaN(areaM2) || areaM2 <= 0) return LoopGate.TooSmall;
        // Порог дня своего не понижает: базовые 300 м² или порог дня, если он крупнее.
        double min = Math.Max(MinAreaM2, userMinAreaM2);
        // The day threshold can only raise the floor: with userMinAreaM2 = 200 the bar stays 300
        // m², with 800 it becomes 800 m².
        if (areaM2 < min) return LoopGate.TooSmall;
        // A negative gap means no earlier loop, so the quiet window applies only to a known,
        // recent loop; loops of 5000 m² or more pass even then.
        if (secSinceLastLoop >= 0 && secSinceLastLoop < QuietSec
            && areaM2 < QuietAreaM2) return LoopGate.TooSoon;
        return LoopGate.Send;
    }

    // Причина по-человечески, для счётчика в пути.
    public static string Why(LoopGate g, double areaM2, double userMinAreaM2 = 0)
    {
        return g switch
        {
            LoopGate.TooSmall => $"петля {areaM2:F0} м² — меньше порога {Math.Max(MinAreaM2, userMinAreaM2):F0} м², копим дальше",
            LoopGate.TooSoon => $"петля {areaM2:F0} м² сразу после зачёта — жду {QuietSec:F0} с, копим дальше",
            _ => "",
        };
    }

    // Площадь в метрах от средней широты.
    public static double AreaM2(System.Collections.Generic.IReadOnlyList<CapturePointDto> pts)
    {
        if (pts is null || pts.Count < 3) return 0;
        // Projection is taken at the mean latitude of the points, so metres per degree are fixed
        // for the whole ring; fine for a walk, distorting over large spans.
        double refLat = 0;
        foreach (var p in pts) refLat += p.Lat;
        refLat /= pts.Count;
        double mLat = MetersPerDegLat(refLat), mLon = MetersPerDegLon(refLat);
        double s2 = 0;
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % n];
            // Shoelace term in metres; the ring is closed by wrapping the last point to the first,
            // so the input need not repeat its start.
            s2 += a.Lon * mLon * (b.Lat * mLat) - b.Lon * mLon * (a.Lat * mLat);
        }
        // Sign depends on winding direction, so the absolute value makes clockwise and
        // counter-clockwise rings equal.
        return Math.Abs(s2) / 2;
    }

    public static double MetersPerDegLat(double latDeg)
    {
        double x = latDeg * Math.PI / 180.0;
        // At 0° this gives about 110574 m per degree, at 90° about 111694 m.
        return 111132.92 - 559.82 * Math.Cos(2 * x) + 1.175 * Math.Cos(4 * x)
            - 0.0023 * Math.Cos(6 * x);
    }

    public static double MetersPerDegLon(double latDeg)
    {
        double x = latDeg * Math.PI / 180.0;
        // Falls with cos of latitude: about 111320 m at the equator, near 0 at the poles.
        return 111412.84 * Math.Cos(x) - 93.5 * Math.Cos(3 * x)
            + 0.118 * Math.Cos(5 * x);
    }
}
