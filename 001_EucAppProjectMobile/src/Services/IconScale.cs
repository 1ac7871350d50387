/*
 * Multiplies the coordinates in a space-separated SVG path string by a factor k, leaving arc
 * rotation and flag values as written. It throws FormatException on unknown commands, non-numeric
 * tokens, and numbers that come before any command or after Z. Join scales several paths and joins
 * them with spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EucAppProject.Mobile.Services;

public static class IconScale
{
    private static (int n, int[] skip) Spec(char c) => char.ToUpperInvariant(c) switch
    {
        'L' or 'M' or 'T' => (2, Array.Empty<int>()),
        'H' or 'V' => (1, Array.Empty<int>()),
        'C' => (6, Array.Empty<int>()),
        'Q' or 'S' => (4, Array.Empty<int>()),
        'A' => (7, new[] { 2, 3, 4 }),
        'Z' => (0, Array.Empty<int>()),
        _ => (-1, Array.Empty<int>()),
    };

    public static string Scale(string d, double k)
    {
        if (string.IsNullOrWhiteSpace(d) || Math.Abs(k - 1.0) < 1e-9)
            return d;
        var toks = d.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder(d.Length + 16);
        char cmd = ' ';
        int pos = 0;
        foreach (var t in toks)
        {
            if (t.Length == 1 && char.IsLetter(t[0]))
            {
                cmd = t[0];
                pos = 0;
                if (Spec(cmd).n < 0)
                    throw new FormatException($"значок: неизвестная команда {t}");
                Append(sb, t);
                continue;
            }
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                throw new FormatException($"значок: не число «{t}»");
            var (n, skip) = Spec(cmd);
            if (n <= 0)
                throw new FormatException("значок: число без команды");
            // pos counts the numbers since the last command letter, so repeated argument groups
            // cycle. With k = 2, A 3 3 0 1 0 15 12 becomes A 6 6 0 1 0 30 24, because positions 2
            // to 4 are skipped.
            int p = pos % n;
            bool dim = Array.IndexOf(skip, p) < 0;
            Append(sb, dim ? Num(v * k) : t);
            pos++;
        }
        return sb.ToString();
    }

    public static string Join(IEnumerable<string> paths, double k)
        => string.Join(" ", paths.Select(p => Scale(p, k)));

    private static void Append(StringBuilder sb, string s)
    {
        if (sb.Length > 0)
            sb.Append(' ');
        sb.Append(s);
    }

    private static string Num(double v)
    {
        string f = Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        // Rounding a small negative value, such as -0.0004, can format as "-0", so it is written
        // as "0".
        return f == "-0" ? "0" : f;
    }
}
