using System;
using System.Collections.Generic;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Действие по кнопке карточки захвата.</summary>
public enum CaptureCardAction
{
    None, Start, Close, Pause, Resume, Stop,
}

/// <summary>Вид карточки — отдельно от текста, чтобы состояние было тестируемым.</summary>
public enum CaptureCardKind
{
    Idle, Running, Paused,
}

/// <summary>Описание карточки записи: заголовок, подстрока и до двух кнопок с действиями.</summary>
public sealed record CaptureCard(
    CaptureCardKind Kind,
    string Title,
    string Sub,
    string First,
    CaptureCardAction FirstAction,
    string? Second,
    CaptureCardAction SecondAction);

/// <summary>View-model карточки: чистая функция состояния сборщика, без MAUI; строки берутся
/// по ключам локализации.</summary>
public static class CaptureCardView
{
    public static CaptureCard Card(bool running, bool paused,
        double pieceKm, double? toStartM, double? landM2, bool signedIn = true)
    {
        // Outside a recording the Idle card always offers Start; the hint picks between area, the
        // no-land text and the null-land hint.
        if (!running)
        {
            // Без входа вместо строки про землю показывается просьба войти.
            string hint = signedIn
                ? (landM2 is double land && land > 0
                    ? L.F("capcard.my_land", CaptureFormat.Area(land))
                    : landM2 is null ? L.T("capcard.no_land_hint") : L.T("capcard.no_land"))
                : NeedLogin;
            return new CaptureCard(CaptureCardKind.Idle, L.T("journal.cat.capture"), hint,
                L.T("capcard.btn_start"), CaptureCardAction.Start, null, CaptureCardAction.None);
        }
        string contour = Contour(pieceKm);
        if (paused)
            return new CaptureCard(CaptureCardKind.Paused, L.T("capcard.paused"),
                contour + L.T("capcard.not_closed"),
                L.T("capcard.btn_resume"), CaptureCardAction.Resume,
                L.T("capcard.btn_stop"), CaptureCardAction.Stop);
        // A negative distance hides the to-start part; otherwise it is rounded to 10 m, e.g. 1234
        // m shows as 1.23 km.
        string sub = toStartM is double d && d >= 0
            ? contour + L.F("capcard.to_start", SettingsSummary.Distance(Math.Round(d / 10) * 10 / 1000.0))
            : contour;
        return new CaptureCard(CaptureCardKind.Running, L.T("capcard.running"), sub,
            L.T("capcard.btn_close"), CaptureCardAction.Close,
            L.T("capcard.btn_pause"), CaptureCardAction.Pause);
    }

    /// <summary>Строка с просьбой войти.</summary>
    public static string NeedLogin => L.T("capcard.need_login");

    /// <summary>«Контур: N»; при длине меньше 0.01 км или NaN — «новый».</summary>
    public static string Contour(double km)
        => km < 0.01 || double.IsNaN(km) ? L.T("capcard.contour_new")
            : L.F("capcard.contour", SettingsSummary.Distance(Math.Round(km, km < 1 ? 2 : 1)));

    /// <summary>Километраж текущего куска в километрах: от старта до конца контура, разрывы не считаются.</summary>
    public static double PieceKm(CaptureContour.View v)
    {
        int n = v.Points.Count;
        int s = v.StartIndex;
        // A start at or after the last point leaves no segment to measure, so the result is 0.
        if (s < 0 || s >= n - 1) return 0;
        var breaks = new HashSet<int>(v.Breaks);
        double m = 0;
        for (int k = s + 1; k < n; k++)
        {
            // A break index k skips the segment from point k-1 to k, so jumps across gaps add no
            // distance.
            if (breaks.Contains(k)) continue;
            var a = v.Points[k - 1]; var b = v.Points[k];
            m += CaptureRejectGuard.DistanceM(a.Lat, a.Lon, b.Lat, b.Lon);
        }
        return m / 1000.0;
    }

    /// <summary>Метры от стартовой точки до последней; null, если старта нет.</summary>
    public static double? ToStartM(CaptureContour.View v)
    {
        int n = v.Points.Count;
        int s = v.StartIndex;
        // A start index that is the last point still yields 0 m; only indexes outside the list
        // give null.
        if (s < 0 || s >= n) return null;
        var a = v.Points[s]; var b = v.Points[n - 1];
        return CaptureRejectGuard.DistanceM(a.Lat, a.Lon, b.Lat, b.Lon);
    }
}
