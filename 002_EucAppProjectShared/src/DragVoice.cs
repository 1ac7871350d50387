/*
 * Builds the phrases spoken during calibration and runs. Some come from language keys through
 * ILangText, and others are fixed Russian strings. DragTimeSource normalises run-time source names
 * to three values. DragAccFit finds the phone's direction of travel. It takes the principal axis
 * of horizontal acceleration, then accepts that axis only if GPS speed is matched by a
 * least-squares fit of its integral plus a linear time term. That fit must clearly beat a straight
 * line in time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EucAppProject.Shared;

/// <summary>
/// Реплики голоса при калибровке и заезде.
/// </summary>
public static class DragVoiceText
{
    /// <summary>Допуск ±0.5 км/ч к границам диапазона калибровки.</summary>
    public const double EdgeKmh = 0.5;

    public const string CanStart = "Можно стартовать";

    public const string BaroSilent = "Барометр молчит — уклон не измерить, заезд будет тренировкой";
    public const string BaroSlow = "Барометр слишком редкий — уклон не измерить, заезд будет тренировкой";

    public const string Stop = "Останавливайтесь";
    public const string Calc = "Стойте, идёт расчёт";

    /// <summary>
    /// A null language falls back to the Russian book.
    /// </summary>
    private static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;

    /// <summary>Подсказка во время калибровки диапазона скоростей.</summary>
    public static string CalibStatus(bool wheelLive, bool gpsOk,
                                     double kmh, int fromKmh, int toKmh,
                                     bool steady, ILangText? tx = null)
    {
        if (!wheelLive) return Tx(tx).T("voice.drag.calib.no_wheel");
        if (!gpsOk) return Tx(tx).T("voice.drag.calib.wait_gps");
        // A non-positive lower bound means no band is set, so the hint is empty;
        // DragVoiceTicker.Update treats an empty status as silence.
        if (fromKmh <= 0) return "";
        // For band 20–25: 19.4 asks for faster, 19.6 counts as inside, and 25.6 asks for slower.
        if (kmh < fromKmh - EdgeKmh)
            return Tx(tx).F("voice.drag.calib.faster", fromKmh, toKmh);
        if (kmh > toKmh + EdgeKmh)
            return Tx(tx).F("voice.drag.calib.slower", fromKmh, toKmh);
        if (!steady)
            return Tx(tx).F("voice.drag.calib.hold_steady", fromKmh, toKmh);
        return Tx(tx).F("voice.drag.calib.steady_band", fromKmh, toKmh);
    }

    /// <summary>Диапазон зачтён; если есть следующий — назвать его.</summary>
    public static string BandDone(int fromKmh, int toKmh, int nextFrom,
                                  ILangText? tx = null) =>
        Tx(tx).F("voice.drag.band_done", fromKmh, toKmh) +
        (nextFrom > 0 ? Tx(tx).F("voice.drag.band_next", nextFrom, nextFrom + DragCalibRules.BandKmh) : "");

    public static string CalibSaved(int topKmh) =>
        "Готово. Калибровка до " + topKmh + " сохранена";

    /// <summary>Почему барометр не годится: молчит или слишком редкий.</summary>
    public static string BaroWhy(bool slow) => slow ? BaroSlow : BaroSilent;

    public static string BaroWait(ILangText? tx = null) => Tx(tx).T("voice.drag.baro_wait");

    public static string NotAllowed(string why, ILangText? tx = null) =>
        Tx(tx).F("voice.drag.not_allowed", why);

    /// <summary>Слабый GPS: точность в метрах, округлённая.</summary>
    public static string GpsWeak(double accM, ILangText? tx = null) =>
        Tx(tx).N("voice.drag.gps_weak.n", (long)Math.Round(accM));

    /// <summary>
    /// Итог заезда: не доехали до цели, время в зачёт или тренировка с причиной.
    /// </summary>
    public static string Result(DragDiscipline d, double timeSec, bool finished,
                                bool counted, string? why)
    {
        // When unfinished, timeSec and counted are ignored, and only a non-blank reason is
        // appended.
        if (!finished)
            return d.Short + ": до цели не доехали" +
                   (string.IsNullOrWhiteSpace(why) ? "" : ", " + why);
        // ru-RU formatting gives a comma separator: 4.567 becomes "4,57 секунды".
        string time = timeSec.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU")) + " секунды";
        return d.Short + ": " + time +
               (counted ? ", в зачёт"
                        : ", тренировка" + (string.IsNullOrWhiteSpace(why) ? "" : ": " + why));
    }
}

/// <summary>Источник времени заезда: GPS телефона, колесо или Dragy.</summary>
public static class DragTimeSource
{
    public const string Gps = "gps";
    public const string Wheel = "wheel";
    public const string Dragy = "dragy";

    /// <summary>
    /// Matching is exact and case-sensitive.
    /// </summary>
    public static bool IsKnown(string s) => s == Gps || s == Wheel || s == Dragy;

    /// <summary>
    /// Any unrecognised value, including null or a different case, falls back to Gps.
    /// </summary>
    public static string Norm(string s) => s switch
    {
        Wheel => Wheel,
        Dragy => Dragy,
        _ => Gps,
    };

    /// <summary>
    /// Labels go through Norm, so an unknown source is labelled as phone GPS.
    /// </summary>
    public static string Label(string s) => Norm(s) switch
    {
        Wheel => "колесо",
        Dragy => "Dragy",
        _ => "GPS телефона",
    };
}

/// <summary>
/// Направление разгона по ускорениям телефона: главная ось горизонтального
/// ускорения, знак и масштаб — из подгонки скорости GPS интегралом ускорения
/// вдоль этой оси. Подгонка должна быть заметно лучше прямой по времени.
/// </summary>
public static class DragAccFit
{
    /// <summary>
    /// The fit must have an RMS error of at most 0.5 and at most 60% of the straight line's RMS
    /// error.
    /// </summary>
    public const double MaxFitRms = 0.5;
    public const double MaxFitShare = 0.6;

    /// <summary>(UX, UY, масштаб); нули, если подгонка не удалась.</summary>
    public static (double UX, double UY, double PerTurn) Direction(
        IReadOnlyList<(double T, double V)> pts, IReadOnlyList<DragAcc> acc,
        double ta, double tb)
    {
        var p = pts.Where(x => x.T >= ta && x.T <= tb).ToList();
        // At least 5 speed points in [ta, tb] and 20 acceleration samples are needed.
        if (p.Count < 5 || acc.Count < 20) return (0, 0, 0);
        int a0 = LowerBound(acc, p[0].T), a1 = LowerBound(acc, p[p.Count - 1].T);
        // At least 20 samples must lie between the first and last point times, and the
        // acceleration record must cover both ends within 0.05 s.
        if (a0 >= acc.Count || a1 - a0 < 20
            || acc[0].T > p[0].T + 0.05 || acc[acc.Count - 1].T < p[p.Count - 1].T - 0.05)
            return (0, 0, 0);

        // Направление — первая главная компонента горизонтального ускорения.
        double mx = 0, my = 0;
        int nd = 0;
        for (int i = a0; i < a1; i++) { mx += acc[i].E; my += acc[i].N; nd++; }
        mx /= nd;
        my /= nd;
        double sxx = 0, syy = 0, sxy = 0;
        for (int i = a0; i < a1; i++)
        {
            double dx = acc[i].E - mx, dy = acc[i].N - my;
            sxx += dx * dx;
            syy += dy * dy;
            sxy += dx * dy;
        }
        if (sxx + syy < 1e-9) return (0, 0, 0);
        // Angle of the covariance's major axis. For example, sxy = 0 with sxx > syy gives phi = 0,
        // the east axis. Its sign is unresolved until the fit below.
        double phi = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
        double ux = Math.Cos(phi), uy = Math.Sin(phi);

        // Скорость ≈ c0 + c1·интеграл ускорения вдоль оси + c2·t.
        double[,] m = new double[3, 4];
        // Accumulates the normal equations: m[i,j] sums r_i·r_j and column 3 sums r_i·v, for the
        // coefficients of 1, the integral and dt.
        foreach (var (t, v) in p)
        {
            double b = Integral(acc, p[0].T, t, ux, uy), dt = t - p[0].T;
            double[] r = [1, b, dt];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++) m[i, j] += r[i] * r[j];
                m[i, 3] += r[i] * v;
            }
        }
        var c = Solve(m, 3);
        if (c == null) return (0, 0, 0);
        double b1 = Math.Abs(c[1]);
        // The integrated acceleration must match GPS speed within a factor of two in either
        // direction.
        if (double.IsNaN(b1) || b1 < 0.5 || b1 > 2) return (0, 0, 0);

        // Для сравнения — прямая по времени.
        double[,] q = new double[2, 3];
        foreach (var (t, v) in p)
        {
            double dt = t - p[0].T;
            double[] r = [1, dt];
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++) q[i, j] += r[i] * r[j];
                q[i, 2] += r[i] * v;
            }
        }
        var l = Solve(q, 2);
        if (l == null) return (0, 0, 0);
        double e2 = 0, e1 = 0;
        foreach (var (t, v) in p)
        {
            double dt = t - p[0].T;
            double e2t = v - (c[0] + c[1] * Integral(acc, p[0].T, t, ux, uy) + c[2] * dt);
            double e1t = v - (l[0] + l[1] * dt);
            e2 += e2t * e2t;
            e1 += e1t * e1t;
        }
        e2 = Math.Sqrt(e2 / p.Count);
        e1 = Math.Sqrt(e1 / p.Count);
        // With a line RMS of 1.0 the fit needs at most 0.5; with a line RMS of 0.6 it needs at
        // most 0.36.
        if (e2 > MaxFitRms || e2 > MaxFitShare * e1) return (0, 0, 0);

        // Flips the axis when c1 is negative, so acceleration along the result increases speed.
        return c[1] >= 0 ? (ux, uy, b1) : (-ux, -uy, b1);
    }

    /// <summary>
    /// Returns the first index with T ≥ t, or Count if none; the list must be sorted by T.
    /// </summary>
    private static int LowerBound(IReadOnlyList<DragAcc> a, double t)
    {
        int lo = 0, hi = a.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (a[mid].T < t) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private static double Integral(IReadOnlyList<DragAcc> a, double t0, double t1,
                                   double ux, double uy)
    {
        // Linearly interpolates the projected acceleration, holding the end values outside the
        // record.
        double At(double t)
        {
            int i = LowerBound(a, t);
            if (i <= 0) return V(0);
            if (i >= a.Count) return V(a.Count - 1);
            double k = (t - a[i - 1].T) / (a[i].T - a[i - 1].T);
            return V(i - 1) + (V(i) - V(i - 1)) * k;
        }
        double V(int i) => a[i].E * ux + a[i].N * uy;
        if (t1 <= t0) return 0;
        // Trapezoid sum over samples strictly after t0 and before t1, with interpolated values at
        // both ends.
        double s = 0, prevT = t0, prevV = At(t0);
        int i0 = LowerBound(a, t0);
        while (i0 < a.Count && a[i0].T < t1)
        {
            if (a[i0].T > t0)
            {
                s += 0.5 * (prevV + V(i0)) * (a[i0].T - prevT);
                prevT = a[i0].T;
                prevV = V(i0);
            }
            i0++;
        }
        s += 0.5 * (prevV + At(t1)) * (t1 - prevT);
        return s;
    }

    /// <summary>Решает систему n×(n+1) методом Гаусса с выбором главного
    /// элемента; null, если матрица вырождена.</summary>
    private static double[]? Solve(double[,] m, int n)
    {
        // Gauss–Jordan elimination clears column k from every other row, leaving a diagonal system
        // that is solved by division; m is changed in place.
        for (int k = 0; k < n; k++)
        {
            int best = k;
            for (int i = k + 1; i < n; i++)
                if (Math.Abs(m[i, k]) > Math.Abs(m[best, k])) best = i;
            // A best pivot below 1e-12 treats the matrix as singular.
            if (Math.Abs(m[best, k]) < 1e-12) return null;
            if (best != k)
                for (int j = 0; j <= n; j++) (m[k, j], m[best, j]) = (m[best, j], m[k, j]);
            for (int i = 0; i < n; i++)
            {
                if (i == k) continue;
                double f = m[i, k] / m[k, k];
                for (int j = k; j <= n; j++) m[i, j] -= f * m[k, j];
            }
        }
        var x = new double[n];
        for (int i = 0; i < n; i++) x[i] = m[i, n] / m[i, i];
        return x;
    }
}
