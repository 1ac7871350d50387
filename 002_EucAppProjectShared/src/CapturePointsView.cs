/*
 * Turns points-board data into display strings: every table name is first passed through
 * CapturePointsRules.Norm, so an unknown name falls into the total table, and every number is
 * shown through CapturePointsRules.Format. A null language falls back to LangBook.Ru via Tx.
 */
namespace EucAppProject.Shared;

// Одни и те же подписи доски очков для сервера и экрана.
public static class CapturePointsView
{
    static ILangText Tx(ILangText tx) => tx ?? LangBook.Ru;
    public static string Tab(string table, ILangText tx = null) => CapturePointsRules.Norm(table) switch
    {
        CapturePointsRules.TableNew => Tx(tx).T("cappts.tab.new"),
        CapturePointsRules.TableTaken => Tx(tx).T("cappts.tab.taken"),
        CapturePointsRules.TableHold => Tx(tx).T("cappts.tab.hold"),
        _ => Tx(tx).T("cappts.tab.total"),
    };

    // Пояснение под доской.
    public static string About(string table, ILangText tx = null) => CapturePointsRules.Norm(table) switch
    {
        CapturePointsRules.TableNew => Tx(tx).T("cappts.about.new"),
        CapturePointsRules.TableTaken => Tx(tx).T("cappts.about.taken"),
        CapturePointsRules.TableHold => Tx(tx).T("cappts.about.hold"),
        _ => Tx(tx).T("cappts.about.total"),
    };

    // Выбранный показатель строки.
    public static double Value(CapturePointsRow r, string table) => CapturePointsRules.Norm(table) switch
    {
        CapturePointsRules.TableNew => r.New,
        CapturePointsRules.TableTaken => r.Taken,
        CapturePointsRules.TableHold => r.Hold,
        _ => r.Total,
    };

    // "очко/очка/очков" по склонению; дробное число склоняется как 2.
    public static string Word(double points, ILangText tx = null)
    {
        string s = CapturePointsRules.Format(points);
        // The word agrees with the shown string, not the raw number: a comma means a fraction or
        // "< 0,01", which takes the form for 2; 12.7 shows as "12", so it takes the form for 12.
        if (s.Contains(','))
            return Tx(tx).N("cappts.point.n", 2);
        // Spaces are stripped before parsing; if parsing still fails, the form for 0 is used.
        long whole = long.TryParse(s.Replace(" ", ""), out var l) ? l : 0;
        return Tx(tx).N("cappts.point.n", whole);
    }

    // Число и слово.
    public static string Points(double points, ILangText tx = null) => CapturePointsRules.Format(points) + " " + Word(points, tx);

    // Подпись строки; в общей таблице — с разбивкой по трём метрикам.
    public static string RowSub(CapturePointsRow r, string table, ILangText tx = null)
    {
        var lang = Tx(tx);
        // In the total table this line holds Total with its word, and the template also gets New,
        // Taken and Hold as bare formatted numbers, without words.
        string sub = Points(CapturePointsView.Value(r, table), lang);
        return CapturePointsRules.Norm(table) switch
        {
            CapturePointsRules.TableTotal => lang.F("cappts.row.total", new object[]
                { sub, CapturePointsRules.Format(r.New), CapturePointsRules.Format(r.Taken), CapturePointsRules.Format(r.Hold) }),
            _ => sub,
        };
    }

    // Своё место.
    public static string MeLine(CapturePointsRow me, int players, string table, ILangText tx = null)
    {
        var lang = Tx(tx);
        // Template arguments go in the order place, player count, then points with their word.
        return lang.F("cappts.me_line", new object[] { me.Place, players, Points(CapturePointsView.Value(me, table), lang) });
    }

    // Путь региона без корня; без региона — «все».
    public static string RegionLine(CapturePointsBoardDto b, ILangText tx = null)
    {
        var c = b.Crumbs;
        // The first crumb is the root and is dropped, so zero or one crumb means no region is
        // chosen.
        if (c is null || c.Count <= 1) return Tx(tx).T("cappts.region_all");
        return string.Join(" · ", c.Skip(1).Select(x => x.Name));
    }

    // «Имя · число».
    public static string ChildLabel(DragBoardChild c) => c.Name + " · " + c.Count;

    // Сколько игроков без региона.
    public static string NoRegionNote(int n, ILangText tx = null) => n <= 0 ? "" : Tx(tx).F("cappts.no_region", new object[] { n });

    // Одна строка внизу: сколько игроков, сколько показано и по какой день учтено удержание.
    public static string Footer(CapturePointsBoardDto b, ILangText tx = null)
    {
        var lang = Tx(tx);
        string pl = lang.F("cappts.footer.players", new object[] { b.Players });
        // The shown-count fragment appears only when the board holds fewer rows than players.
        string shown = b.Rows.Count < b.Players ? lang.F("cappts.footer.shown", new object[] { b.Rows.Count }) : "";
        string hold = b.HoldThrough is DateTime t
            ? lang.F("cappts.footer.hold", new object[] { t.ToString("dd.MM", System.Globalization.CultureInfo.InvariantCulture) })
            : "";
        // Fragments are joined with no separator, so the templates must supply their own spacing;
        // the hold date is day.month in invariant culture.
        return pl + shown + hold;
    }
}
