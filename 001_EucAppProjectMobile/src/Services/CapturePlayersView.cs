using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Чистые функции экрана списка игроков: оформление строк,
/// цвет территории, масштаб карты под фигуру. Без состояния и сети — потому
/// тестируемы.</summary>
public static class CapturePlayersView
{
    // палитра территорий для игроков без явного цвета
    private static readonly string[] Palette =
        ["#E4572E", "#7F77DD", "#2E86AB", "#F2A623", "#8AC926", "#D81159", "#4FB0C6", "#B064E8"];

    public static string Title => L.T("capplv.title");
    public static string Intro => L.T("capplv.intro");
    public static string Empty => L.T("capplv.empty");
    public static string Failed => L.T("capplv.failed");

    public static string Retry => L.T("capplv.retry");

    /// <summary>Строка списка: «N. Ник» (N — место в рейтинге; без места —
    /// только ник).</summary>
    public static string RowTitle(CapturePlayerDto p) =>
        (p.Rank > 0 ? p.Rank + ". " : "") +
        (string.IsNullOrWhiteSpace(p.Nick) ? L.T("capplv.rider") : p.Nick.Trim());

    /// <summary>Подзаголовок: площадь, число кусков; для клана —
    /// число участников; у своей строки — пометка.</summary>
    public static string RowSub(CapturePlayerDto p, bool mine)
    {
        // An explicit PieceCount from the server takes priority. The length of the Pieces list is
        // used only when that count is zero or less.
        int pieces = p.PieceCount > 0 ? p.PieceCount : (p.Pieces?.Count ?? 0);
        string s = CaptureFormat.AreaShort(p.AreaM2);
        if (pieces > 1) s += L.N("capplv.pieces.n", pieces);
        if (p.ClanId != null) s += L.N("capplv.clan.n", p.Members);
        if (mine) s += p.ClanId != null ? L.T("capplv.your_clan") : L.T("capplv.you");
        return s;
    }

    /// <summary>Зум карты приложения, при котором фигура площадью S (м²) заметна, но
    /// целиком в кадре: линейный размер фигуры r = √S; на зуме z метр ≈
    /// 156543.03·cos(lat)/2^z px; подбираем z так, чтобы r занимал ~120 px, и
    /// обрезаем по [11..16].</summary>
    public static double ZoomFor(double areaM2, double lat)
    {
        // NaN or a non-positive area gets a fixed zoom of 15.
        if (double.IsNaN(areaM2) || areaM2 <= 0)
            return 15;
        double r = Math.Sqrt(areaM2);
        // This sets the ground metres per pixel so that a side of r fits in about 120 px. For
        // example, S = 1e6 m² gives r = 1000 m and 8.33 m/px. At the equator that gives z =
        // log2(156543/8.33) ≈ 14.2.
        double metersPerPx120 = r / 120.0;
        // Latitude is clamped to ±85 and cos has a floor of 0.05, and m/px has a floor of 0.1, so
        // that neither log nor division can blow up near the poles or for tiny areas.
        double cosLat = Math.Cos(Math.Clamp(lat, -85, 85) * Math.PI / 180.0);
        double z = Math.Log(156543.03 * Math.Max(0.05, cosLat) / Math.Max(0.1, metersPerPx120), 2);
        return Math.Round(Math.Clamp(z, 11.0, 16.0), 1);
    }

    /// <summary>Куда центрировать карту при выборе строки: точка первого
    /// куска с годными координатами + зум под его площадь. null, если
    /// такого куска нет.</summary>
    public static (double lat, double lon, double zoom)? Focus(CapturePlayerDto p)
    {
        CapturePieceDto? piece = p.Pieces?.FirstOrDefault(
            x => !double.IsNaN(x.Lat) && !double.IsNaN(x.Lon)
                 && Math.Abs(x.Lat) <= 90 && Math.Abs(x.Lon) <= 180);
        if (piece == null)
            return null;
        return (piece.Lat, piece.Lon, ZoomFor(piece.AreaM2, piece.Lat));
    }

    /// <summary>Цвет территории: явный цвет из API (#RRGGBB) → иначе детерминированный
    /// по хешу UserId: тот же игрок всегда получает тот же цвет палитры.</summary>
    public static string ColorOf(CapturePlayerDto p)
    {
        string? use = p.Color;
        // Only the exact form #RRGGBB is accepted. #RGB, names and missing # fall through to the
        // palette.
        if (use is not null && use.Length == 7 && use[0] == '#' && use.Skip(1).All(Uri.IsHexDigit))
            return use;
        // This is a 31-multiplier string hash over the text of UserId, so the same id always maps
        // to the same palette slot.
        int h = 0;
        string id = p.UserId.ToString();
        foreach (char c in id)
            h = (h << 5) - h + c; // 32-бит переполнение намеренно
        if (h < 0)
            h = h == int.MinValue ? 0 : -h; // abs без переполнения
        return Palette[h % Palette.Length];
    }
}
