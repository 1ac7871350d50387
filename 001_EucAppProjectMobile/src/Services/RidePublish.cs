using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Правила следования за райдером: направление и расстояние до цели, фразы для экрана
/// и озвучки, bbox запроса /riders.
/// </summary>
public static class RiderFollowRule
{
    // ---- пороги --------------------------------------------------------------
    /// <summary>ближе — «дошёл».</summary>
    public const double ArriveM = 30.0;
    /// <summary>±5° — «прямо».</summary>
    public const double StraightDeg = 5.0;
    /// <summary>пропал: пропущенные фиксы подряд и секунды без обновления.</summary>
    public const int GoneMisses = 2;
    /// <summary>
    /// Both GoneMisses and GoneSec together define when the target counts as gone.
    /// </summary>
    public const int GoneSec = 5;
    /// <summary>верх «недавно уехал».</summary>
    public const int GoneEndSec = 120;
    /// <summary>нет своего свежего фикса дольше — сценарий молчит.</summary>
    public const int MyFixFreshSec = 10;
    /// <summary>nowUtc − seenUtc ≤ — «райдер жив».</summary>
    public const int TargetFreshSec = 45;
    /// <summary>свежесть цели устарела.</summary>
    public const int TargetLateSec = 35;
    /// <summary>полуширина box цели: ± 0.03°.</summary>
    public const double BoxDeg = 0.03;
    /// <summary>рост box с давностью nowUtc − seenUtc: +0.01°/мин до потолка BoxMaxDeg.</summary>
    public const double BoxGrowDegPerMin = 0.01;
    public const double BoxMaxDeg = 1.0;
    /// <summary>R = 6371000 м (сфера, стандартная формула).</summary>
    const double R = 6371000.0;
    /// <summary>Нижняя позиция точки ME (доля высоты) при известном отклонении.</summary>
    public const double MeYBottom = 0.85;

    /// <summary>Название сценария.</summary>
    public const string PhraseLog = "«Цель …» (направление и расстояние до райдера)";

    // ---- геодезия -------------------------------------------------------------
    /// <summary>Расстояние на сфере R=6371000 м: a = sin²(Δφ/2) +
    /// cos φ1·cos φ2·sin²(Δλ/2), d = 2·R·asin(min(1, √a)).</summary>
    public static double DistanceM(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double f1 = lat1 * Math.PI / 180.0, f2 = lat2 * Math.PI / 180.0;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(f1) * Math.Cos(f2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // The min(1, ...) guards asin against rounding pushing a slightly above 1 near antipodal
        // points.
        return 2 * R * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    /// <summary>Азимут A→B на сфере: atan2(sin Δλ·cos φ2, cos φ1·sin φ2 − sin φ1·cos φ2·cos Δλ),
    /// 0–360.</summary>
    public static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        double f1 = lat1 * Math.PI / 180.0, f2 = lat2 * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double y = Math.Sin(dLon) * Math.Cos(f2);
        double x = Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dLon);
        // atan2 returns −180 to 180, and Norm360 maps it to 0–360, with 0 meaning north and
        // clockwise positive.
        return Norm360(Math.Atan2(y, x) * 180.0 / Math.PI);
    }

    public static double Norm360(double a)
    {
        // C# % keeps the dividend's sign, for example −30 % 360 = −30, so negatives are shifted by
        // 360.
        a %= 360.0;
        return a < 0 ? a + 360.0 : a;
    }

    /// <summary>Отклонение bearingToTarget − heading ∈ (−180, 180]; + = цель справа.</summary>
    public static double Deviation(double headingDeg, double bearingToTargetDeg)
    {
        double d = Norm360(bearingToTargetDeg - headingDeg);
        // Result lies in (−180, 180]: a deviation of exactly 180 stays +180, so a target straight
        // behind counts as on the right.
        return d > 180 ? d - 360 : d;
    }

    /// <summary>±5° → 0 (прямо), иначе знак.</summary>
    public static int Side(double dev) => Math.Abs(dev) <= StraightDeg ? 0 : dev < 0 ? -1 : +1;

    /// <summary>Вертикальная доля точки ME: MeYBottom при известном отклонении, иначе центр.</summary>
    public static double MeYFraction(double? dev) => dev is not null ? MeYBottom : 0.5;

    // ---- округление: метры кратны 10 (<1000), км — 0.1 (<10), целые дальше;
    // половина от нуля (не банковское) ---------------------------------------
    static double Rnd(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>Строка «280 м», «1,3 км», «15 км»: метры кратно 10 до 1000, затем км
    /// с точностью 0.1 до 10, дальше целые км.</summary>
    public static string DistanceShort(double m)
    {
        // Rounding is checked before choosing the unit: 995 m rounds to 1000 and shows as "1,0
        // km", not "1000 m".
        double mRnd = Rnd(m / 10.0) * 10.0;
        if (mRnd < 1000)
            return ((int)mRnd).ToString(CultureInfo.InvariantCulture) + L.T("rfollow.unit.m");
        double kmTenth = Rnd(m / 100.0) / 10.0;
        if (kmTenth < 10)
            return kmTenth.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + L.T("rfollow.unit.km");
        return ((int)Rnd(m / 1000.0)).ToString(CultureInfo.InvariantCulture) + L.T("rfollow.unit.km");
    }

    /// <summary>«N° налево/направо/прямо» для экрана; ±5° — «прямо».</summary>
    public static string DeviationShort(double? dev)
    {
        if (dev is not double d)
            return L.T("rfollow.dev.unknown");
        int deg = (int)Math.Round(Math.Abs(d));
        return Side(d) switch
        {
            -1 => L.F("rfollow.dev.left", deg),
            0 => L.T("rfollow.dev.straight"),
            _ => L.F("rfollow.dev.right", deg),
        };
    }

    /// <summary>Расстояние для озвучки: целые км от 10 км, иначе метры
    /// (кратно 100 от 1000 м, кратно 10 от 100 м, точно ниже).</summary>
    public static string DistanceSpoken(double m)
    {
        // округление до формата: число идёт в плюрализацию (1 км / 2 км / 5 км)
        if (Rnd(m / 100.0) * 100.0 >= 10000)
        {
            int km = (int)Rnd(m / 1000.0);
            return L.N("voice.rfollow.km.n", km);
        }
        // Examples: 1249 m becomes 1200, 456 m becomes 460, and 87.5 m becomes 88, rounded away
        // from zero.
        int mi = m >= 1000 ? (int)(Rnd(m / 100.0) * 100.0) : m >= 100 ? (int)(Rnd(m / 10.0) * 10.0) : (int)Rnd(m);
        return L.N("voice.rfollow.m.n", mi);
    }

    /// <summary>Фраза озвучки направление+расстояние: прямо / налево-направо N градусов,
    /// затем расстояние до цели. Нет курса → «нет курса» и расстояние.</summary>
    public static string Phrase(double? dev, double distM)
    {
        string tail = L.F("voice.rfollow.dist_in", DistanceSpoken(distM));
        if (dev is not double d)
            return L.F("voice.rfollow.dir_unknown", tail);
        int deg = (int)Math.Round(Math.Abs(d));
        return Side(d) switch
        {
            -1 => L.F("voice.rfollow.dir_left", L.N("voice.rfollow.deg.n", deg), tail),
            0 => L.F("voice.rfollow.dir_straight", tail),
            _ => L.F("voice.rfollow.dir_right", L.N("voice.rfollow.deg.n", deg), tail),
        };
    }

    public static string ArrivedPhrase => L.T("voice.rfollow.arrived");
    public static string GonePhrase => L.T("voice.rfollow.gone");
    public static string LostPhrase => L.T("voice.rfollow.lost");

    public static string BackPhrase => L.T("voice.rfollow.back");
    public static string StopPhrase => L.T("voice.rfollow.stop");
    public static string StartPhrase => L.T("voice.rfollow.start");
    public static string ArtStartPhrase => L.T("voice.rfollow.art_start");
    public static string ArtGonePhrase => L.T("voice.rfollow.art_gone");

    /// <summary>Bbox для /riders?box=: ± BoxDeg по широте, по долготе расширен делением
    /// на cos широты (не меньше 0.2, не больше 5°), с clamp по границам.
    /// С давностью цели: + BoxGrowDegPerMin/мин до потолка BoxMaxDeg.</summary>
    public static (double minLon, double minLat, double maxLon, double maxLat) Box(
        double lat, double lon, double sinceSeenSec = 0)
    {
        // Example: a target last seen 6 minutes ago gives a half-width of 0.03 + 0.06 = 0.09°,
        // capped at 1°.
        double half = Math.Min(BoxMaxDeg, BoxDeg + BoxGrowDegPerMin * Math.Max(0, sinceSeenSec) / 60.0);
        // The cosine floor of 0.2, reached near the poles, together with the 5° cap keeps the
        // longitude span finite.
        double dLon = Math.Min(5.0, half / Math.Max(0.2, Math.Cos(lat * Math.PI / 180.0)));
        return (Math.Max(-180, lon - dLon), Math.Max(-90, lat - half),
            Math.Min(180, lon + dLon), Math.Min(90, lat + half));
    }
}

/// <summary>Курс по сырым GPS-точкам: азимут от точки окна, отстоящей не ближе
/// max(15 м, 2 × accuracy), до текущей.</summary>
public sealed class FollowHeading
{
    public const double BaseM = 15.0;       // минимальная база курса
    public const int WindowSec = 20;        // окно точек, с
    public const double MaxAccM = 40.0;     // точка хуже — позиция обновляется, курс нет
    public const double PosAccM = 150.0;    // точка хуже — фикс отбрасывается
    public const double StandKmh = 5.0;     // стоянка/шаг: курс не обновляется
    const int MaxPts = 40;

    readonly List<(DateTime t, double lat, double lon)> _pts = new();

    public double? Heading { get; private set; }
    public DateTime? LastFixUtc { get; private set; }
    public double Lat { get; private set; }
    public double Lon { get; private set; }
    public double? AccM { get; private set; }

    /// <summary>Фикс. false = координаты NaN или точность хуже PosAccM — ничего не тронуто.</summary>
    public bool Add(DateTime t, double lat, double lon, double? accM, double? speedKmh = null)
    {
        if (double.IsNaN(lat) || double.IsNaN(lon)) return false;
        // A fix that is too coarse leaves even LastFixUtc untouched, so freshness checks see it as
        // missing.
        if (accM is > PosAccM) return false; // точку не кладём, LastFixUtc не освежаем
        Lat = lat; Lon = lon; LastFixUtc = t; AccM = accM;
        // A mid-accuracy fix moves the position but is not added to the window, so it never
        // becomes a course base.
        if (accM is > MaxAccM) return true; // позиция обновлена, курс как был
        // стоянка/шаг — курс не трогаем; без скорости — как обычно
        if (speedKmh is double v && v >= 0 && v < FollowHeading.StandKmh) return true;
        // With no accuracy given, the base is 15 m; for example, 12 m accuracy gives a base of
        // max(15, 24) = 24 m.
        double minDist = Math.Max(BaseM, 2 * accM ?? 0);
        _pts.Add((t, lat, lon));
        while (_pts.Count > MaxPts) _pts.RemoveAt(0);
        // The count cap is applied before the age trim; both bound the window, which holds at most
        // 40 points and at most 20 s.
        _pts.RemoveAll(p => (t - p.t).TotalSeconds > WindowSec);
        // курс = азимут от самой свежей точки не ближе minDist до текущей
        for (int i = _pts.Count - 2; i >= 0; i--)
        {
            var (ta, la, lo) = _pts[i];
            // If no point in the window is far enough away, the previous Heading is kept.
            if (RiderFollowRule.DistanceM(la, lo, lat, lon) < minDist) continue;
            Heading = RiderFollowRule.BearingDeg(la, lo, lat, lon);
            break;
        }
        return true;
    }
}

/// <summary>Gate голоса курса: раз в 30 с всегда; между 7 и 30 с — только при появлении/
/// пропаже курса, повороте на TurnDeg или смене стороны; раньше 7 с — молчание.</summary>
public sealed class FollowVoiceGate
{
    public const int PeriodSec = 30;
    public const int MinGapSec = 7;
    public const double TurnDeg = 10.0;

    DateTime? _lastUtc;
    double? _lastDev;

    public bool ShouldSpeak(DateTime nowUtc, double? dev)
    {
        // Until Spoken is called, every call returns true.
        if (_lastUtc is not DateTime last) return true; // первая — сразу
        double dt = (nowUtc - last).TotalSeconds;
        if (dt >= PeriodSec) return true;
        if (dt < MinGapSec) return false;
        if (dev.HasValue != _lastDev.HasValue) return true; // появился/пропал курс
        // Both values are null here, so there is nothing to compare.
        if ((dev, _lastDev) is not (double d, double p)) return false;
        if (Math.Abs(RiderFollowRule.Deviation(p, d)) >= FollowVoiceGate.TurnDeg) return true;
        int ps = RiderFollowRule.Side(p), ds = RiderFollowRule.Side(d);
        // Crossing from or to "straight" does not count as a side change.
        return ps != 0 && ds != 0 && ps != ds; // смена стороны лево↔право
    }

    /// <summary>
    /// The caller must report actual speech here; ShouldSpeak itself does not advance the gate.
    /// </summary>
    public void Spoken(DateTime nowUtc, double? dev)
    {
        _lastUtc = nowUtc;
        _lastDev = dev;
    }
}
