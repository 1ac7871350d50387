using System.Text;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Строка журнала подключения, когда колесо шлёт кадры, но ни один протокол их не узнал:
/// сколько кадров и первые из них в hex — чтобы по журналу можно было разобрать новое колесо.
/// </summary>
public static class UnknownDataRule
{
    /// <summary>Сколько байт кадра пишется в журнал.</summary>
    public const int MaxBytes = 40;

    /// <summary>Кадр в hex, не длиннее MaxBytes байт, с длиной при обрезке.</summary>
    public static string Hex(byte[] data)
    {
        if (data == null || data.Length == 0) return "";
        int n = Math.Min(data.Length, MaxBytes);
        return Convert.ToHexString(data, 0, n) + (data.Length > n ? $"…({data.Length})" : "");
    }

    /// <summary>Первые n байт: печатные ASCII как есть, остальные — «.HH».</summary>
    public static string HexMaskAscii(byte[] p, int n)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < Math.Min(n, p.Length); i++)
        {
            byte b = p[i];
            if (b >= 0x20 && b < 0x7F && b != (byte)'.') sb.Append((char)b);
            else sb.Append('.').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>Строка журнала или null, если кадров не было (это пишется отдельно).</summary>
    public static string? Line(long frames, IReadOnlyList<string> firstHex, string why)
    {
        if (frames <= 0) return null;
        var s = $"данные колеса не опознаны ({why}): кадров {frames}";
        if (firstHex.Count > 0) s += "; первые: " + string.Join(" | ", firstHex);
        return s;
    }
}
