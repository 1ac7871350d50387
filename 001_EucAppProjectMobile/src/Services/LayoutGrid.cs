/*
 * Places rectangular widgets on a grid whose width is the layout's Columns and whose height is the
 * fixed WidgetSizes.Rows. Fits checks bounds and collisions against the layout's Items, and
 * FindFree scans for the first spot Fits accepts. The editing methods build on both and change a
 * placement only when its new spot fits.
 */
namespace EucAppProject.Mobile.Services;

public static class LayoutGrid
{
    /// <summary>
    /// Rectangles are half-open, so touching edges do not overlap: a at Col 0 with W 3 and b at Col
    /// 3 fail 3 &lt; 0 + 3.
    /// </summary>
    public static bool Overlap(WidgetPlacement a, WidgetPlacement b)
        => a.Col < b.Col + b.W && b.Col < a.Col + a.W
        && a.Row < b.Row + b.H && b.Row < a.Row + a.H;

    public static bool Fits(WidgetLayout l, WidgetPlacement p, WidgetPlacement? ignore = null)
    {
        if (p.Col < 0 || p.Row < 0) return false;

        if (p.Col + p.W > l.Columns) return false;
        if (p.Row + p.H > WidgetSizes.Rows) return false;

        foreach (var other in l.Items)
        {
            // Skipping p by reference lets a placement already in Items be tested without
            // colliding with itself.
            if (ReferenceEquals(other, ignore) || ReferenceEquals(other, p)) continue;
            if (Overlap(p, other)) return false;
        }
        return true;
    }

    /// <summary>První volné místo pro obdélník <c>w × h</c>, po řádcích shora.
    /// <c>(-1, -1)</c>, když se nikam nevejde.</summary>
    public static (int Col, int Row) FindFree(WidgetLayout l, int w, int h, WidgetPlacement? ignore = null)
    {
        var probe = new WidgetPlacement { W = w, H = h };
        // The scan runs row by row from the top-left; a w wider than Columns or an h taller than
        // Rows skips the loops entirely.
        for (var row = 0; row + h <= WidgetSizes.Rows; row++)
        for (var col = 0; col + w <= l.Columns; col++)
        {
            probe.Col = col;
            probe.Row = row;
            if (Fits(l, probe, ignore)) return (col, row);
        }
        return (-1, -1);
    }

    public static (int Col, int Row) Snap(double x, double y, double cellW, double cellH, int w, int columns)
    {
        if (cellW <= 0 || cellH <= 0) return (0, 0);
        // Rounds to the nearest cell and clamps the column so a widget of width w stays inside;
        // the row is only kept non-negative, so the caller still needs Fits. Example: x 130 with
        // cellW 30 gives 4.33, so column 4.
        var col = (int)Math.Round(x / cellW);
        var row = (int)Math.Round(y / cellH);
        var c = Math.Clamp(col, 0, Math.Max(0, columns - w));
        if (row < 0) row = 0;
        return (c, row);
    }

    public static bool TryMove(WidgetLayout l, WidgetPlacement p, int col, int row)
    {
        // The check runs on a copy, so a rejected move leaves p untouched.
        var moved = p.Copy();
        moved.Col = col;
        moved.Row = row;
        if (!Fits(l, moved, ignore: p)) return false;
        p.Col = col;
        p.Row = row;
        return true;
    }

    public static bool Add(WidgetLayout l, WheelWidgetKind kind, int w, int h)
    {
        // Only one placement per kind is allowed; a duplicate or a full grid returns false.
        if (l.Items.Any(i => i.Kind == kind)) return false;
        (w, h) = WidgetSizes.Clamp(w, h);

        var (col, row) = FindFree(l, w, h);
        if (col < 0) return false;

        l.Items.Add(new WidgetPlacement { Kind = kind, W = w, H = h, Col = col, Row = row });
        return true;
    }

    public static void Remove(WidgetLayout l, WheelWidgetKind kind)
        => l.Items.RemoveAll(i => i.Kind == kind);

    public static void Resize(WidgetLayout l, WidgetPlacement p, int w, int h)
    {
        var before = p.Copy();
        (w, h) = WidgetSizes.Clamp(w, h);
        p.W = w;
        p.H = h;
        if (Fits(l, p, ignore: p)) return;

        var (col, row) = FindFree(l, w, h, ignore: p);
        if (col >= 0)
        {
            p.Col = col;
            p.Row = row;
            if (Fits(l, p, ignore: p)) return;
        } 

        p.W = before.W;
        p.H = before.H;
        p.Col = before.Col;
        p.Row = before.Row;
    }

    public static WidgetLayout Refit(WidgetLayout src, string geometry, int columns)
    {
        var result = new WidgetLayout
        {
            Name = src.Name,
            Geometry = geometry,
            Columns = Math.Max(1, columns),
        };

        // Reading order gives top-left items first pick of space. Items too wide for the new
        // column count shrink to a quarter of it (at least 1) and one row, so 4 columns gives 1×1.
        // Items with no free spot are dropped.
        var ordered = src.Items.OrderBy(i => i.Row).ThenBy(i => i.Col).ToList();
        foreach (var item in ordered)
        {
            var w = item.W;
            var h = item.H;
            if (w > result.Columns)
            {
                w = Math.Max(1, result.Columns / 4);
                h = 1;
            }
            var (col, row) = FindFree(result, w, h);
            if (col >= 0)
                result.Items.Add(new WidgetPlacement { Kind = item.Kind, W = w, H = h, Col = col, Row = row });
        }
        return result;
    }

    public static int RowsUsed(WidgetLayout l)
        => l.Items.Count == 0 ? 0 : l.Items.Max(i => i.Row + i.H);
}
