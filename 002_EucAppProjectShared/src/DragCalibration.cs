using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>Полоса кривой: wheel↔GPS-ratio K для скоростей GPS-полосы. Спей/разброс — в %.</summary>
public sealed record DragCalibBand(int FromKmh, double K, int Pairs, int Seconds,
    int Segments, double SpreadPct, double SePct)
{
    public int ToKmh { get => FromKmh + DragCalibRules.BandKmh; }
}

/// <summary>Эмпирическая кривая колесной скорости (сохраняется на устройство). LagSec — задержка
/// wheel-скорости относительно GPS; вне допустимого диапазона — неизвестна.</summary>
public sealed record DragCalibration(string Wheel, string WheelTitle, string PhoneModel,
    DateTime AtUtc, int TopKmh, List<DragCalibBand> Bands, double LagSec = -1)
{
    /// <summary>
    /// Clamped at zero so a clock behind AtUtc never yields a negative age.
    /// </summary>
    public double AgeDays(DateTime nowUtc) => Math.Max(0, (nowUtc - AtUtc).TotalDays);

    /// <summary>
    /// The default LagSec of -1 lies outside the range, so a curve saved without a lag reads as
    /// unknown.
    /// </summary>
    public bool LagKnown => LagSec >= DragCalibRules.LagMinSec && LagSec <= DragCalibRules.LagMaxSec;

    /// <summary>Копия кривой с K всех полос, умноженным на f.</summary>
    public DragCalibration Scaled(double f) => this with { Bands = Bands.Select(b => b with { K = b.K * f }).ToList() };

    /// <summary>Правда по wheel-скорости: set = wheel × K(wheel), K кусочно-линейно по полосам
    /// (центр полосы в wheel-скорости (kmh+5)/K → её K). Без полос — 1.</summary>
    public double Factor(double wheelKmh)
    {
        if (Bands == null || Bands.Count == 0) return 1.0;
        // Each band becomes a point at the wheel speed of its GPS centre, mid / K. Example: band
        // 20–30 with K 1.05 sits at 25 / 1.05 ≈ 23.8 km/h wheel speed.
        var pts = Bands.OrderBy(b => b.FromKmh).Select(b => ((b.FromKmh + DragCalibRules.BandKmh / 2.0) / b.K, b.K)).ToList();
        // NaN and speeds below the first point use the first band's K flat; there is no
        // extrapolation at either end.
        if (double.IsNaN(wheelKmh) || wheelKmh <= pts[0].Item1) return pts[0].Item2;
        if (wheelKmh >= pts[^1].Item1) return pts[^1].Item2;
        for (int i = 1; i < pts.Count; i++)
        {
            if (wheelKmh <= pts[i].Item1)
            {
                var (x0, y0) = pts[i - 1];
                var (x1, y1) = pts[i];
                // If points are out of order in wheel speed, because K varies faster than the band
                // step, take the right-hand K instead of dividing by zero or a negative width.
                return x1 <= x0 ? y1 : y0 + ((y1 - y0) * (wheelKmh - x0) / (x1 - x0));
            }
        }
        // Reached only when the loop finds no point, which the end checks above leave for NaN-free
        // input only.
        return pts[^1].Item2;
    }

    /// <summary>Правдивая скорость по wheel-скорости с учётом калибровки; без полос — сырая как есть.</summary>
    public double TrueKmh(double wheelKmh) => wheelKmh * Factor(wheelKmh);

    /// <summary>Что вышло по полосам: один K — «колесо честное/заниженное/завышенное», разные — по диапазону
    /// min/max K.</summary>
    public string Summary(ILangText tx = null)
    {
        tx ??= LangBook.Ru;
        if (Bands.Count == 0) return tx.T("dcalib.sum.none");
        double kMin = Bands.Min(b => b.K), kMax = Bands.Max(b => b.K);
        static string Pct(double k) => DragText.Num(Math.Abs(k - 1) * 100, 1);
        // Bands within 0.5% of each other count as one K, reported by their median.
        if (kMax - kMin < 0.005)
        {
            double k = DragMath.Median(Bands.Select(b => b.K));
            // Written as a negated comparison so a NaN median goes to the under/over branch rather
            // than "exact".
            if (!(Math.Abs(k - 1) < 0.002)) return tx.F(k > 1 ? "dcalib.sum.under" : "dcalib.sum.over", Pct(k));
            return tx.T("dcalib.sum.exact");
        }
        // All bands at or above 1 mean the wheel reads low across the whole range.
        if (kMin >= 1) return tx.F("dcalib.sum.under_range", Pct(kMin), Pct(kMax));
        if (kMax <= 1) return tx.F("dcalib.sum.over_range", Pct(kMax), Pct(kMin));
        return tx.F("dcalib.sum.mixed", Pct(kMax), Pct(kMin));
    }
}

public static class DragCalibRules
{
    // Ширина полосы — 10 км/ч. Наполнение полосы требует не менее MinBandSec секунд
    // и MinBandSegments отдельных заездов.
    public const int BandKmh = 10;
    // Первая полоса стартует с 10 км/ч, а не с 0.
    public const int FirstBandKmh = 10;
    public const int MinBandSec = 15;
    public const int MinBandSegments = 2;
    public const double MaxBandSpreadPct = 5;   // спей ratio, %
    public const double MaxBandSpreadKmh = 1;   // разброс внутри полосы, км/ч: в ratio вносит 1/mid
    // Предел SE — в км/ч: решает «колесо честное или нет»; SD/спей — контроль стабильности заезда.
    public const double MaxBandSeKmh = 0.15;
    public const double MaxNeighbourPct = 3;    // макс. допуск разрыва ratio [%] между граничащими полосами
    public const double MinNeighbourPct = 1.5;  // мин. допуск разрыва ratio [%] между граничащими полосами
    public const double MaxGpsAccM = 5;
    public const double SteadySec = 1.5;
    public const double MaxTrendKmh = 0.5;      // мин. лимит дрейфа, км/ч
    public const double MaxTrendShare = 0.01;   // лимит дрейфа = max(0.5, 1% kmh)
    public const double MaxNoiseKmh = 0.6;      // мин. лимит шума остатков, км/ч
    public const double MaxNoiseShare = 0.015;  // лимит шума = max(0.6, 1.5% kmh)
    public const double MaxSteadyGpsKmh = 1.5;
    public const double PairSec = 0.5;
    public const double MinSteadyKmh = 8;
    // Допустимый диапазон задержки wheel относительно GPS и шаг её поиска.
    public const double LagMinSec = -0.3;
    public const double LagMaxSec = 1.5;
    public const double LagStepSec = 0.02;
    public const double RampKmhPerSec = 1.5;
    public const int LagMinObs = 12;
    public const int LagMaxObs = 400;
    public const int PairsPerBand = 300;
    public const double MaxWheelGapSec = 0.6;
    public const double SegmentGapSec = 10;
    public const double JudgeDelaySec = 3;
    public const int MaxAgeDays = 30;
    public const double MinK = 0.7;
    public const double MaxK = 1.3;

    /// <summary>Допуск разрыва ratio [%] между граничащими полосами: 3·SE разницы,
    /// ограниченный MinNeighbourPct..MaxNeighbourPct.</summary>
    public static double NeighbourLimitPct(DragCalibProgress a, DragCalibProgress b) =>
        Math.Clamp(3 * Math.Sqrt(a.SePct * a.SePct + b.SePct * b.SePct), MinNeighbourPct, MaxNeighbourPct);

    /// <summary>Цели кривой. Следующая цель доступна, если свежая кривая дошла до предыдущей.</summary>
    public static readonly IReadOnlyList<int> Targets = new[] { 30, 50, 70, 100 };
    public static IReadOnlyList<int> AllowedTargets(DragCalibration cur, DragThresholds th, DateTime nowUtc)
    {
        // A missing, empty or stale curve unlocks only the first target.
        bool known = cur != null && cur.Bands != null && cur.Bands.Count > 0 && cur.AgeDays(nowUtc) <= th.MaxCalibAgeDays;
        int top = known ? cur.TopKmh : 0;
        var list = new List<int> { Targets[0] };
        // Each later target needs the curve to have reached the one before it. Example: TopKmh 50
        // allows 30, 50 and 70.
        for (int i = 1; i < Targets.Count; i++) if (top >= Targets[i - 1]) list.Add(Targets[i]);
        return list;
    }

    /// <summary>Минимальная цель кривой, покрывающая дисциплину; для нестандартных — первая цель,
    /// если ни одна не покрывает — последняя.</summary>
    public static int NeedTargetFor(DragDiscipline d)
        => d.Kind != DragKind.Speed ? Targets[0] : (Targets.FirstOrDefault(t => t >= d.Target) is var v && v > 0 ? v : Targets[^1]);

    // Число полос до цели: (target − 10) / 10, минимум 1.
    public static int BandsFor(int targetKmh) => Math.Max(1, (int)Math.Ceiling((targetKmh - BandKmh) / SegmentGapSec));

    /// <summary>
    /// Uses SegmentGapSec (10) as the divisor, which matches BandKmh only by value; changing either
    /// constant shifts band numbering. Example: 37 km/h GPS gives floor((37 − 10) / 10) = 2; speeds
    /// below 10 km/h give negative bands.
    /// </summary>
    public static int BandOf(double gpsKmh) => (int)Math.Floor((gpsKmh - FirstBandKmh) / SegmentGapSec);
    /// <summary>Середина полосы.</summary>
    public static double MidKmh(int fromKmh) => fromKmh + BandKmh / 2.0;
    /// <summary>Предел разброса полосы: 5%, но не меньше 1 км/ч в пересчёте на середину полосы.</summary>
    public static double SpreadLimitPct(int fromKmh) => Math.Max(MaxBandSpreadPct, MaxBandSpreadKmh / MidKmh(fromKmh) * 100.0);
    /// <summary>Предел SE: 0.15 км/ч в пересчёте на середину полосы, %.</summary>
    public static double SeLimitPct(int fromKmh) => MaxBandSeKmh / MidKmh(fromKmh) * 100.0;
    /// <summary>Предел дрейфа участка: max(0.5 км/ч, 1% kmh).</summary>
    public static double TrendLimitKmh(double kmh) => Math.Max(MaxTrendKmh, MaxTrendShare * kmh);
    /// <summary>Предел шума остатков fit: max(0.6 км/ч, 1.5% kmh).</summary>
    public static double NoiseLimitKmh(double kmh) => Math.Max(MaxNoiseKmh, MaxNoiseShare * kmh);
}

/// <summary>Пара wheel/GPS: полоса, время, скорости GPS и колеса, номер отрезка.</summary>
public sealed record DragCalibPairState(int Band, DateTime Utc, double Gps, double Wheel, int Seg);
