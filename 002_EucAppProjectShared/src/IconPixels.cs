/*
 * Stores a 24x24 icon as one string of "p1", a comma list of up to eight six-digit hex colors and
 * 576 cell characters, each a palette digit or '.' for transparent, joined by semicolons. Parse
 * turns that string into a palette and a cell array without checking the colors. Check, Decode and
 * Svg all start from Parse. Encode builds the string from a grid of color values, numbering colors
 * in order of first appearance. CheckText turns a Check code into localized text.
 */
namespace EucAppProject.Shared;

/// Иконка 24x24: сетка цветов, до 8 разных плюс прозрачность.
/// Формат p1;цвета через запятую;576 символов.
public static class IconPixels
{
    public const int Size = 24;
    public const int MaxColors = 8;
    public const int MinPainted = 24;
    public const string Prefix = "p1";

    public const string CkOk = "ok";
    public const string CkFormat = "format";
    public const string CkColors = "colors";
    public const string CkEmpty = "empty";

    /// Разбор без проверки. Не p1 или с другой длиной строки клеток возвращает null.
    public static (string[] Colors, int[] Cells)? Parse(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length > 2000) return null;
        var p = s.Split(';');
        // Exactly three parts are required, so any extra semicolon makes the input unparseable.
        if (p.Length != 3 || p[0] != Prefix || p[2].Length != Size * Size) return null;
        // Split on an empty string would yield one empty entry, so an empty color section is
        // mapped to an empty palette instead.
        var colors = p[1].Length == 0 ? [] : p[1].Split(',');
        var cells = new int[Size * Size];
        for (int i = 0; i < cells.Length; i++)
        {
            char ch = p[2][i];
            // Transparent cells become -1. Digits are accepted up to 7 even when the palette is
            // shorter, so callers must range-check indexes themselves.
            if (ch == '.') cells[i] = -1;
            else if (ch >= '0' && ch <= '7') cells[i] = ch - '0';
            else return null;
        }
        return (colors, cells);
    }

    /// Код проверки для страницы довыбора.
    public static string Check(string s)
    {
        var p = Parse(s);
        if (p is null) return CkFormat;
        var (colors, cells) = p.Value;
        // Checks run in a fixed order: format, then palette size and hex syntax, then cell
        // indexes, then painted count. The first failure decides the code.
        if (colors.Length == 0 || colors.Length > MaxColors) return CkColors;
        foreach (var c in colors)
            if (c.Length != 6 || !c.All(Uri.IsHexDigit)) return CkColors;
        // A cell pointing past the palette, such as '5' with three colors, counts as a colors
        // error and not a format error.
        if (cells.Any(x => x >= colors.Length)) return CkColors;
        // An icon with fewer than 24 painted cells is reported as empty, even if its format and
        // colors are valid.
        if (cells.Count(x => x >= 0) < MinPainted) return CkEmpty;
        return CkOk;
    }

    public static string CheckText(string code, ILangText? tx = null)
    {
        var t = tx ?? LangBook.Ru;
        return code switch
        {
            CkOk => t.T("iconcat.check.ok"),
            CkFormat => t.T("iconcat.check.format"),
            CkColors => t.F("iconcat.check.colors", MaxColors),
            CkEmpty => t.F("iconcat.check.empty", MinPainted),
            _ => t.T("iconcat.check.other"),
        };
    }

    /// Клетки (строки по 24, null прозрачная) в значение.
    /// Null если клеток не 576 или цветов больше 8.
    public static string? Encode(IReadOnlyList<string?> grid)
    {
        if (grid.Count != Size * Size) return null;
        var colors = new List<string>();
        var sb = new System.Text.StringBuilder(Size * Size);
        foreach (var c in grid)
        {
            var h = PlayerColors.Normalize(c);
            // Any value that Normalize rejects is written as a transparent cell.
            if (h is null) { sb.Append('.'); continue; }
            // The first character of the normalized value is dropped, and the rest becomes the
            // palette entry. Equal entries share one index.
            var six = h[1..];
            int ix = colors.IndexOf(six);
            if (ix < 0)
            {
                // A ninth distinct color makes the whole encode fail, not just that cell.
                if (colors.Count >= MaxColors) return null;
                colors.Add(six);
                ix = colors.Count - 1;
            }
            sb.Append((char)('0' + ix));
        }
        return Prefix + ";" + string.Join(",", colors) + ";" + sb;
    }

    /// Значение в клетки. На плохом входе все null.
    public static string?[] Decode(string s)
    {
        var g = new string?[Size * Size];
        var p = Parse(s);
        if (p is null) return g;
        var (colors, cells) = p.Value;
        for (int i = 0; i < cells.Length; i++)
            g[i] = cells[i] >= 0 && cells[i] < colors.Length ? "#" + colors[cells[i]].ToUpperInvariant() : null;
        return g;
    }

    /// Цвета редактора по палитре проекта.
    public static readonly IReadOnlyList<string> EditorColors =
    [
        "#F2F5F4", "#0E1116",
        "#9AA7B4", "#F87171", "#DC2626", "#F97316", "#FBBF24", "#A3E635",
        "#4ADE80", "#2DD4BF", "#7DD3FC", "#60A5FA", "#A78BFA", "#F472B6", "#C08457",
        "#FDE68A", "#14532D"
    ];

    /// Клеток на холсте.
    public const int Cells = Size * Size;

    /// Палитра редактора двумя рядами (во втором ряду в конце — резинка).
    public static readonly IReadOnlyList<string> PaintRow1 = EditorColors.Take(9).ToList();
    /// <summary>
    /// Of the 17 editor colors, the first row gets the first 9 and the second row gets the
    /// remaining 8.
    /// </summary>
    public static readonly IReadOnlyList<string> PaintRow2 = EditorColors.Skip(9).ToList();

    /// SVG полосами по строкам. Прозрачные клетки и неверные цвета пропускаются.
    public static string Svg(string s, int px = 24)
    {
        var p = Parse(s);
        var sb = new System.Text.StringBuilder(
            $"<svg width=\"{px}\" height=\"{px}\" viewBox=\"0 0 {Size} {Size}\" shape-rendering=\"crispEdges\" xmlns=\"http://www.w3.org/2000/svg\">");
        if (p is not null)
        {
            var (colors, cells) = p.Value;
            for (int r = 0; r < Size; r++)
            {
                int x = 0;
                while (x < Size)
                {
                    int v = cells[r * Size + x];
                    int run = 1;
                    while (x + run < Size && cells[r * Size + x + run] == v) run++;
                    string col;
                    if (v < 0 || v >= colors.Length) col = "";
                    else
                    {
                        col = colors[v];
                        // A palette entry that is not six hex digits is blanked, so that run draws
                        // nothing.
                        if (col.Length != 6 || !col.All(Uri.IsHexDigit)) col = "";
                    }
                    if (col.Length == 6)
                        sb.Append("<rect x=\"").Append(x).Append("\" y=\"").Append(r).Append("\" width=\"")
                          .Append(run).Append("\" height=\"1\" fill=\"#").Append(col).Append("\"/>");
                    // x advances past skipped runs too, so transparent and invalid cells leave
                    // gaps.
                    x += run;
                }
            }
        }
        // Unparseable input still produces a valid, empty svg element.
        return sb.Append("</svg>").ToString();
    }


}
