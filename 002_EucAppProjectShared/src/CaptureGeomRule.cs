using System.Text.RegularExpressions;

namespace EucAppProject.Shared;

/// <summary>Сбой расчёта геометрии петли: код и фиксированный текст отказа, округление
/// координат запроса и скрытие чисел в тексте исключения.</summary>
public static class CaptureGeomRule
{
    public const string Code = "loop_geometry";
    public const string Text = "Петлю не удалось посчитать: сбой расчёта геометрии на сервере";
    /// <summary>
    /// Digits sets the rounding for request coordinates; 6 decimal places is roughly 0.1 m.
    /// </summary>
    public const int Digits = 6, RingEncTimeoutSec = 10;

    /// <summary>
    /// Only an internal-error SQLSTATE whose message names a TopologyException counts as a geometry
    /// failure. Other errors are left to other handling.
    /// </summary>
    public static bool IsTopology(string? sqlState, string? message)
        => sqlState == "XX000" && message?.Contains("TopologyException", StringComparison.Ordinal) == true;

    /// <summary>
    /// Coordinates are rounded to Digits places through record copies, so the caller's request and
    /// points are never modified. Points must not be null.
    /// </summary>
    public static CaptureLoopRequest Rounded(CaptureLoopRequest req)
        => req with { Points = req.Points.Select(p => p with
          { Lat = Math.Round(p.Lat, Digits), Lon = Math.Round(p.Lon, Digits) }).ToList() };

    /// <summary>Заменяет координаты и дробные числа в тексте исключения заглушками.</summary>
    public static string Scrub(string? message)
        => message is null ? ""
            : Regex.Replace(Regex.Replace(message, @" at -?\d+(\.\d+)? -?\d+(\.\d+)?", " at <точка>"),
                            @"-?\d+\.\d{3,}", "<число>");
}
