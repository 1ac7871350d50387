/*
 * Builds a fixed catalog of vector icons drawn on a 44-unit canvas, renders them as SVG, and
 * checks the string keys that refer to them. Shape helpers turn coordinates into SVG path strings,
 * formatting numbers with invariant culture and at most two decimals. Layer helpers pass those
 * paths through Norm and wrap them in IconPart records. The static All list and Default icon are
 * built from these when the type initializes, and Find, the key checks and Svg read them. Titles
 * and status texts come from a language object, or LangBook.Ru when none is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EucAppProject.Shared;

/// <summary>
/// D is normalized path data, and a null Fill or Stroke means that paint is absent. Svg reads Width
/// only when Stroke is set, so fill-only layers carry 0.
/// </summary>
public sealed record IconPart(string D, string? Fill, string? Stroke, double Width);

/// <summary>
/// Parts are emitted in list order, so later parts paint over earlier ones, as the dark eyes over
/// the fox's face do.
/// </summary>
public sealed record CatalogIcon(string Id, string Title, string Group, IReadOnlyList<IconPart> Parts);

// Встроенный каталог готовых иконок кастомного колеса. Ключ иконки: "cat:<id>".
// Координаты относительно 44-единичного холста, центр (22,22). "Default" - штатная иконка,
// в каталог не входит.
public static class IconCatalog
{
    /// <summary>
    /// Svg writes 44 literally in its viewBox and background circle rather than reading this
    /// constant.
    /// </summary>
    public const int Grid = 44;
    /// <summary>
    /// Used as the background circle fill in Svg and aliased as Dark below, so dark-filled parts
    /// read as holes against the backdrop.
    /// </summary>
    public const string Backdrop = "#0E1116";

    // Группы вкладок приложения.
    public const string GroupRide = "Транспорт";
    public const string GroupFun = "Весёлые";

    /// <summary>
    /// Dark equals Backdrop; the other entries are the palette the catalog layers draw from.
    /// </summary>
    private const string White = "#F2F5F4", Amber = "#FBBF24", Orange = "#F97316", Red = "#F87171",
        Pink = "#F472B6", Violet = "#A78BFA", Blue = "#60A5FA", Sky = "#7DD3FC",
        Green = "#4ADE80", Lime = "#A3E635", Dark = Backdrop;

    /// <summary>
    /// Key prepends this prefix, and IsCatalogKey strips it and requires the remainder to be an Id
    /// in All.
    /// </summary>
    public const string CatPrefix = "cat:";

    // Ключ собственной картинки: "own:" и хвост из 1..18 цифр.
    public const string OwnPrefix = "own:";

    /// <summary>
    /// Only Default's Title uses this text, while DefaultName returns the localized text instead.
    /// </summary>
    public const string DefaultTitle = "Колесо (по умолчанию)";

    // Состояния статуса; прочие значения описывает WalletRules.ProblemText.
    public const string StOwned = "owned";
    public const string StNotOwned = "not_owned";
    public const string StUnknown = "unknown";

    /// <summary>
    /// "0.##" rounds to two decimals and drops trailing zeros, so 14.0 gives "14" and 1.234 gives
    /// "1.23". The invariant culture keeps the decimal point a dot, which cannot be confused with
    /// the comma between x and y.
    /// </summary>
    static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    // ---------------- фигуры ----------------

    public static string Circle(double cx, double cy, double r) =>
        "M" + F(cx - r) + "," + F(cy) + " A" + F(r) + "," + F(r) + " 0 1 0 " + F(cx + r) + "," + F(cy) +
        " A" + F(r) + "," + F(r) + " 0 1 0 " + F(cx - r) + "," + F(cy) + " Z";

    /// <summary>
    /// Traces the corners clockwise from the top-left and closes the path, so Rect(19, 7, 6, 6)
    /// gives "M19,7 L25,7 L25,13 L19,13 Z".
    /// </summary>
    public static string Rect(double x, double y, double w, double h) =>
        "M" + F(x) + "," + F(y) + " L" + F(x + w) + "," + F(y) + " L" + F(x + w) + "," + F(y + h) + " L" + F(x) + "," + F(y + h) + " Z";

    // Многоугольник по парам координат.
    public static string Poly(params double[] xy)
    {
        // The first pair becomes the move command, so xy must hold at least two values or indexing
        // throws.
        var sb = new StringBuilder("M" + F(xy[0]) + "," + F(xy[1]));
        // The i + 1 check ignores a trailing unpaired value, and Poly(10, 13, 12, 5, 18, 12) gives
        // "M10,13 L12,5 L18,12 Z".
        for (var i = 2; i + 1 < xy.Length; i += 2) sb.Append(" L" + F(xy[i]) + "," + F(xy[i + 1]));
        return sb.Append(" Z").ToString();
    }

    /// <summary>
    /// Open two-point path with no Z, used in the catalog only as stroked layers.
    /// </summary>
    public static string Line(double x1, double y1, double x2, double y2) =>
        "M" + F(x1) + "," + F(y1) + " L" + F(x2) + "," + F(y2);

    // ---------------- слои ----------------

    static IconPart Fill(string d, string c) => new(Norm(d), c, null, 0);
    /// <summary>
    /// Leaves Fill null, so Svg writes fill="none" and only the outline is drawn.
    /// </summary>
    static IconPart Stroke(string d, string c, double w) => new(Norm(d), null, c, w);
    /// <summary>
    /// Fills and outlines the same path, as the onewheel hub does with a dark disc and a green
    /// ring.
    /// </summary>
    static IconPart Both(string d, string fill, string stroke, double w) => new(Norm(d), fill, stroke, w);

    // Путь приводится к виду: команды и числа через одиночный пробел, запятые заменены пробелами.
    public static string Norm(string d)
    {
        // The extra 16 is only an initial capacity, because the builder grows as letters gain
        // surrounding spaces.
        var sb = new StringBuilder(d.Length + 16);
        foreach (var ch in d)
        {
            // Any letter is padded with spaces, so a number written with an exponent such as 1e3
            // would be split apart. F and the literal paths here produce none. Minus signs and
            // dots stay attached to their numbers.
            if (char.IsLetter(ch)) sb.Append(' ').Append(ch).Append(' ');
            else if (ch == ',') sb.Append(' ');
            else sb.Append(ch);
        }
        // Splitting with RemoveEmptyEntries collapses runs of spaces and trims the ends. For
        // example, "M22,4 L26,6" becomes "M 22 4 L 26 6" and "A11,11 0 0 1 33,20" becomes "A 11 11
        // 0 0 1 33 20".
        return string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // Пятиконечная звезда: чередование внешнего и внутреннего радиуса.
    static string Star(double cx, double cy, double r1, double r2)
    {
        // Ten vertices, five outer and five inner, each taking an x and a y.
        var pts = new double[20];
        for (var i = 0; i < 10; i++)
        {
            // Starts at -π/2, which points straight up because SVG's y axis grows downward, and
            // steps 36°. Even i use the outer radius r1 and odd i the inner r2. For Star(22, 23,
            // 15, 6.5), i = 0 lands at (22, 8).
            var a = -Math.PI / 2 + i * Math.PI / 5;
            var rr = i % 2 == 0 ? r1 : r2;
            pts[2 * i] = cx + rr * Math.Cos(a);
            pts[2 * i + 1] = cy + rr * Math.Sin(a);
        }
        // Poly closes the outline back to the top point.
        return Poly(pts);
    }

    // Лучи от радиуса r1 до радиуса r2.
    static IReadOnlyList<IconPart> Rays(double cx, double cy, double r1, double r2, int n, string c, double w)
    {
        // Each ray becomes its own stroked part, so the caller concatenates them with other parts.
        var rays = new List<IconPart>();
        for (var k = 0; k < n; k++)
        {
            // Angles start at 0, pointing right, in n equal steps. For the sun, n = 8 gives 45°
            // apart, and k = 0 runs from (33, 22) to (38, 22). With n = 0 the loop never runs and
            // the list is empty.
            var a = k * 2 * Math.PI / n;
            rays.Add(Stroke(Line(cx + r1 * Math.Cos(a), cy + r1 * Math.Sin(a), cx + r2 * Math.Cos(a), cy + r2 * Math.Sin(a)), c, w));
        }
        return rays;
    }

    /// <summary>
    /// The params array becomes Parts as is.
    /// </summary>
    static CatalogIcon I(string id, string title, string group, params IconPart[] parts) => new(id, title, group, parts);
    /// <summary>
    /// ToList materializes lazy sequences such as the sun's Concat once, when the catalog is built.
    /// </summary>
    static CatalogIcon I(string id, string title, string group, IEnumerable<IconPart> parts) => new(id, title, group, parts.ToList());

    // ---------------- каталог ----------------

    public static readonly IReadOnlyList<CatalogIcon> All =
    [
        // ---------- Транспорт ----------
        I("euc_small", "Моноколесо малое",   GroupRide,
            Fill(Rect(19, 7, 6, 6), White),
            Stroke(Circle(22, 25, 8), White, 4), Fill(Circle(22, 25, 2.5), White)),
        I("euc_mid",   "Моноколесо среднее", GroupRide,
            Fill(Rect(18.5, 4.5, 7, 7), Sky),
            Stroke(Circle(22, 24, 10), Sky, 5), Fill(Circle(22, 24, 3), White)),
        I("euc_big",   "Моноколесо большое", GroupRide,
            Fill(Rect(18, 3, 8, 6), Amber),
            Stroke(Circle(22, 24, 11.5), Amber, 6), Fill(Circle(22, 24, 3.5), White)),
        I("euc_susp",  "Моноколесо с подвеской", GroupRide,
            Stroke("M22,4 L26,6 L18,8 L26,10 L18,12 L22,14", White, 2),
            Stroke(Circle(22, 26, 9.5), Violet, 5), Fill(Circle(22, 26, 3), White)),
        I("scooter",   "Самокат",            GroupRide,
            Stroke(Line(10, 30, 30, 30), White, 3),
            Stroke(Line(30, 30, 27, 10), White, 3),
            Stroke(Line(23, 10, 31, 10), White, 3),
            Fill(Circle(12, 32, 3.5), Sky), Fill(Circle(30, 32, 3.5), Sky)),
        I("onewheel",  "Onewheel",           GroupRide,
            Stroke(Line(7, 24, 37, 24), Green, 4),
            Both(Circle(22, 27, 6.5), Dark, Green, 3)),
        I("skate",     "Скейт",              GroupRide,
            Stroke("M7,21 Q9,27 14,27 L30,27 Q35,27 37,21", Orange, 3.5),
            Fill(Circle(15, 31, 2.8), White), Fill(Circle(29, 31, 2.8), White)),
        I("longboard", "Лонгборд",           GroupRide,
            Fill("M9,22 L35,22 Q39,25 35,28 L9,28 Q5,25 9,22 Z", Pink),
            Fill(Circle(13, 31.5, 2.6), White), Fill(Circle(31, 31.5, 2.6), White)),
        I("bike",      "Велосипед",          GroupRide,
            Stroke(Circle(12.5, 28, 6), White, 2.5), Stroke(Circle(31.5, 28, 6), White, 2.5),
            Stroke("M12.5,28 L18.5,17 L28.5,17 L31.5,28 M18.5,17 L22,28 L28.5,17", Amber, 2.5),
            Stroke(Line(16, 14, 21, 14), White, 2.5)),
        I("moto",      "Мотоцикл",           GroupRide,
            Stroke(Circle(12, 29, 6), White, 3), Stroke(Circle(32, 29, 6), White, 3),
            Fill(Poly(13, 25, 19, 15, 29, 15, 33, 22, 24, 25), Red),
            Stroke(Line(27, 15, 31, 9), White, 2.5)),

        // ---------- Весёлые ----------
        I("fox", "Лис", GroupFun,
            Fill(Poly(10, 13, 12, 5, 18, 12), Orange),
            Fill(Poly(34, 13, 32, 5, 26, 12), Orange),
            Fill(Poly(9, 12, 35, 12, 22, 35), Orange),
            Fill(Poly(16, 22, 28, 22, 22, 35), White),
            Fill(Circle(16.5, 18, 1.7), Dark), Fill(Circle(27.5, 18, 1.7), Dark), Fill(Circle(22, 32.5, 1.8), Dark)),
        I("helmet", "Шлем", GroupFun,
            Fill("M8,29 A14,14 0 0 1 36,29 Z", Sky),
            Both("M13,21 L27,21 Q29,21 29,23 L29,26 L13,26 Z", Dark, White, 1.5),
            Stroke(Line(8, 31, 36, 31), White, 2.5)),
        I("bolt", "Молния", GroupFun,
            Fill(Poly(25, 4, 11, 24, 20.5, 24, 17, 40, 33, 18, 23.5, 18, 28, 4), Amber)),
        I("ghost", "Призрак", GroupFun,
            Fill("M11,36 L11,20 A11,11 0 0 1 33,20 L33,36 L29,32 L25.5,36 L22,32 L18.5,36 L15,32 Z", White),
            Fill(Circle(18, 20, 2.3), Dark), Fill(Circle(26, 20, 2.3), Dark)),
        I("star", "Звезда", GroupFun,
            Fill(Star(22, 23, 15, 6.5), Amber)),
        I("crown", "Корона", GroupFun,
            Fill(Poly(8, 30, 8, 13, 15.5, 21, 22, 10, 28.5, 21, 36, 13, 36, 30), Amber),
            Fill(Rect(8, 31, 28, 4), Amber),
            Fill(Circle(22, 24, 2.2), Red), Fill(Circle(14, 26, 1.6), Sky), Fill(Circle(30, 26, 1.6), Sky)),
        I("flame", "Огонь", GroupFun,
            Fill("M22,5 C31,13 35,20 33,28 C31,35 26,38 22,38 C18,38 13,35 11,28 C9,21 13,17 17,13 C17,19 19,22 22,22 C20,16 19,10 22,5 Z", Orange),
            Fill("M22,24 C26,27 27,31 25,34 C24,36 20,36 19,34 C17,31 19,27 22,24 Z", Amber)),
        I("rocket", "Ракета", GroupFun,
            Fill("M22,4 C28,9 29.5,17 28.5,28 L15.5,28 C14.5,17 16,9 22,4 Z", White),
            Fill(Circle(22, 16, 3.2), Sky),
            Fill(Poly(15.5, 21, 10, 31, 15.5, 28.5), Red),
            Fill(Poly(28.5, 21, 34, 31, 28.5, 28.5), Red),
            Fill(Poly(18, 29, 26, 29, 22, 39), Amber)),
        I("heart", "Сердце", GroupFun,
            Fill("M22,37 C10,28 6,21 8.5,14.5 C11,8 18.5,8 22,14.5 C25.5,8 33,8 35.5,14.5 C38,21 34,28 22,37 Z", Red)),
        I("cat", "Кот", GroupFun,
            Fill(Poly(11, 20, 12, 7, 19, 14), White),
            Fill(Poly(33, 20, 32, 7, 25, 14), White),
            Fill(Circle(22, 24, 12), White),
            Fill(Circle(17.5, 22, 2), Lime), Fill(Circle(26.5, 22, 2), Lime),
            Fill(Poly(20, 27, 24, 27, 22, 29.5), Pink)),
        I("paw", "Лапа", GroupFun,
            Fill(Circle(12.5, 19, 3.4), White), Fill(Circle(18.5, 12.5, 3.4), White),
            Fill(Circle(25.5, 12.5, 3.4), White), Fill(Circle(31.5, 19, 3.4), White),
            Fill("M22,21 C28,21 32,27 30,32 C28,36 25,34 22,34 C19,34 16,36 14,32 C12,27 16,21 22,21 Z", White)),
        I("snow", "Снежинка", GroupFun,
            Stroke(Line(22, 6, 22, 38), Sky, 2.8),
            Stroke(Line(8.1, 14, 35.9, 30), Sky, 2.8),
            Stroke(Line(8.1, 30, 35.9, 14), Sky, 2.8),
            Stroke("M18,8 L22,12 L26,8 M18,36 L22,32 L26,36", White, 2),
            Fill(Circle(22, 22, 3), White)),
        I("sun", "Солнце", GroupFun,
            new[] { Fill(Circle(22, 22, 7.5), Amber) }.Concat(Rays(22, 22, 11, 16, 8, Amber, 2.6))),
        I("moon", "Месяц", GroupFun,
            Fill("M26,6 A16,16 0 1 0 38,27 A12.5,12.5 0 0 1 26,6 Z", "#FDE68A"),
            Fill(Circle(31, 12, 1.4), White), Fill(Circle(35, 19, 1), White)),
        I("gem", "Кристалл", GroupFun,
            Fill(Poly(11, 16, 16.5, 8, 27.5, 8, 33, 16, 22, 37), Violet),
            Stroke("M11,16 L33,16 M16.5,8 L19.5,16 L22,37 M27.5,8 L24.5,16 L22,37", White, 1.2)),
        I("mountain", "Гора", GroupFun,
            Fill(Poly(5, 34, 17, 12, 23.5, 23, 28.5, 16, 39, 34), Green),
            Fill(Poly(17, 12, 13.6, 18.3, 18, 17, 20.4, 18.2), White)),
        I("wave", "Волна", GroupFun,
            Stroke("M7,18 Q12,12 17,18 Q22,24 27,18 Q32,12 37,18", Sky, 3),
            Stroke("M7,27 Q12,21 17,27 Q22,33 27,27 Q32,21 37,27", Blue, 3)),
        I("leaf", "Лист", GroupFun,
            Fill("M9,35 C9,18 20,8 36,8 C36,25 26,35 9,35 Z", Green),
            Stroke(Line(9, 35, 29, 15), Dark, 1.6)),
        I("note", "Нота", GroupFun,
            Stroke(Line(27, 8, 27, 29), White, 3),
            Fill(Circle(22, 30, 5.5), White),
            Stroke("M27,8 Q35,11 33,19", White, 3)),
        I("cup", "Кубок", GroupFun,
            Fill("M13,8 L31,8 L30,19 C29,25 25.5,27 22,27 C18.5,27 15,25 14,19 Z", Amber),
            Fill(Rect(20, 27, 4, 5), Amber),
            Fill(Rect(15, 32, 14, 3.5), Amber),
            Stroke("M13,11 Q7,11 9,17 Q11,21 14.5,20 M31,11 Q37,11 35,17 Q33,21 29.5,20", Amber, 2.0)),
    ];

    // Штатная иконка, вне каталога.
    public static readonly CatalogIcon Default = I("default", DefaultTitle, GroupRide,
        Both(Rect(18, 1.5, 8, 10), "#2DD4BF", Dark, 2),
        Fill(Circle(22, 26, 16), Dark),
        Stroke(Circle(22, 26, 12), "#2DD4BF", 5.5),
        Fill(Circle(22, 26, 4.2), "#FFFFFF"),
        Both(Rect(6, 24, 32, 4.2), "#FFFFFF", Dark, 1.4));

    /// <summary>
    /// Linear, case-sensitive search of All by Id, and null returns null. "default" is not found
    /// because Default is kept outside All.
    /// </summary>
    public static CatalogIcon? Find(string? id) => id == null ? null : All.FirstOrDefault(x => x.Id == id);
    /// <summary>
    /// Gives "cat:fox" for the fox icon, a form IsCatalogKey accepts.
    /// </summary>
    public static string Key(CatalogIcon c) => CatPrefix + c.Id;
    /// <summary>
    /// The ordinal prefix check comes first. "cat:" alone or "cat:default" fail because Find
    /// returns null for "" and "default".
    /// </summary>
    public static bool IsCatalogKey(string? key) => key != null && key.StartsWith(CatPrefix, StringComparison.Ordinal) && Find(key[CatPrefix.Length..]) != null;
    /// <summary>
    /// Accepts "own:" followed by 1 to 18 ASCII digits, so "own:0" passes while "own:", "own:12a"
    /// and nineteen digits fail. Eighteen digits stay below long.MaxValue, which has nineteen.
    /// </summary>
    public static bool IsOwnKey(string? key) => key != null && key.StartsWith(OwnPrefix, StringComparison.Ordinal)
        && key.Length > OwnPrefix.Length && key.Length <= OwnPrefix.Length + 18
        && key[OwnPrefix.Length..].All(char.IsAsciiDigit);
    /// <summary>
    /// True for a key of either kind, so a key naming a catalog icon or an own image both pass.
    /// </summary>
    public static bool IsKey(string? key) => IsCatalogKey(key) || IsOwnKey(key);

    // Полный значок 44x44 в SVG-разметке с фоновым кругом.
    public static string Svg(CatalogIcon c, int px = 24)
    {
        var sb = new StringBuilder();
        // px sets the rendered size while the viewBox keeps the 44-unit coordinates, so the icon
        // scales to any px.
        sb.Append("<svg width=\"").Append(px).Append("\" height=\"").Append(px)
          .Append("\" viewBox=\"0 0 44 44\" xmlns=\"http://www.w3.org/2000/svg\">");
        // The radius-20 backdrop is drawn first so every part paints on top of it.
        sb.Append("<circle cx=\"22\" cy=\"22\" r=\"20\" fill=\"").Append(Backdrop).Append("\"/>");
        foreach (var pt in c.Parts)
        {
            // A null Fill is written as "none" so stroke-only layers stay unfilled.
            sb.Append("<path d=\"").Append(pt.D).Append("\" fill=\"").Append(pt.Fill ?? "none").Append('"');
            // Stroke attributes are added only for stroked parts, with the width formatted by F.
            // Round caps and joins soften line ends and corners.
            if (pt.Stroke != null) sb.Append(" stroke=\"").Append(pt.Stroke).Append("\" stroke-width=\"").Append(F(pt.Width))
                .Append("\" stroke-linecap=\"round\" stroke-linejoin=\"round\"");
            sb.Append("/>");
        }
        return sb.Append("</svg>").ToString();
    }

    /// <summary>
    /// Each of these three helpers falls back to LangBook.Ru when tx is null.
    /// </summary>
    public static string Hint(ILangText? tx = null) => (tx ?? LangBook.Ru).T("iconcat.hint");
    /// <summary>
    /// Looks up "iconcat." plus the Id, for example "iconcat.fox", and ignores c.Title.
    /// </summary>
    public static string TitleOf(CatalogIcon c, ILangText? tx = null) => (tx ?? LangBook.Ru).T("iconcat." + c.Id);
    public static string DefaultName(ILangText? tx = null) => (tx ?? LangBook.Ru).T("iconcat.default");

    public static string StatusText(string? st, ILangText? tx = null)
    {
        // Uses the same fallback as the helpers above.
        var lt = tx ?? LangBook.Ru;
        // A null st matches none of the constant arms, so it falls to the default arm along with
        // unrecognized values.
        return st switch
        {
            StOwned => lt.T("iconcat.status.owned"),
            StNotOwned => lt.T("iconcat.status.not_owned"),
            StUnknown => lt.T("iconcat.status.unknown"),
            _ => WalletRules.ProblemText(st, lt),
        };
    }
}
