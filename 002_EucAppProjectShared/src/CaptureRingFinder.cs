using System;
using System.Collections.Generic;

namespace EucAppProject.Shared;

public readonly record struct CaptureTrailRing(double AreaM2, int Cells, double CellM, double Lat, double Lon, int From, int To);

public static class CaptureRingFinder
{
    public const double DefaultCellM = 10;
    public const double MinRingM2 = 1000;
    public const int MaxCells = 4_000_000;

    private const byte Free = 0, Line = 1, Outside = 2, Inside = 3;

    /// <summary>
    /// Every enclosed region outline formed by the lines, biggest first.
    /// A spur off the loop stays exterior, so it never adds a ring.
    /// </summary>
    public static List<CaptureRing> Find(IReadOnlyList<IReadOnlyList<CapturePointDto>>? lines,
        double cellM = DefaultCellM, double minAreaM2 = MinRingM2)
    {
        var rings = new List<CaptureRing>();
        if (lines == null || lines.Count == 0) return rings;

        // local metric projection around the line cloud's own mean latitude
        double latSum = 0;
        int n = 0;
        foreach (var line in lines)
        {
            if (line == null) continue;
            for (int i = 0; i < line.Count; i++) { latSum += line[i].Lat; n++; }
        }
        // With fewer than three points nothing can close a region.
        if (n < 3) return rings;
        double refLat = latSum / n;
        double kx = CaptureLoopGate.MetersPerDegLon(refLat);
        double ky = CaptureLoopGate.MetersPerDegLat(refLat);

        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        foreach (var line in lines)
        {
            if (line == null) continue;
            for (int i = 0; i < line.Count; i++)
            {
                double x = line[i].Lon * kx, y = line[i].Lat * ky;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        if (cellM <= 0 || double.IsNaN(cellM)) cellM = DefaultCellM;
        double pad, w, h;
        while (true)
        {
            // Two empty cells of padding on every side keep the border ring Free, so the outside
            // flood can reach around every line.
            pad = cellM * 2;
            w = (int)((maxX - minX + 2 * pad) / cellM) + 1;
            h = (int)((maxY - minY + 2 * pad) / cellM) + 1;
            // The cell size doubles until w * h fits MaxCells; w and h are doubles here so the
            // product cannot overflow. For example, a 40 km by 40 km box at 10 m cells is about
            // 4,000 by 4,000 = 16,000,000 cells, so it doubles to 20 m and 2,000 by 2,000 =
            // 4,000,000 cells.
            if (w * h <= MaxCells || cellM > 1_000_000) break;
            cellM *= 2; // a huge straggly line never builds an oversized grid
        }
        // Fewer than three cells across leaves no room for an interior surrounded by line.
        if (w < 3 || h < 3) return rings;

        var grid = new byte[(int)w * (int)h];

        foreach (var line in lines)
        {
            if (line == null || line.Count == 0) continue;
            int pcx = Cx(line[0].Lon), pcy = Cy(line[0].Lat);
            grid[pcy * (int)w + pcx] = Line;
            for (int i = 1; i < line.Count; i++)
            {
                int cx = Cx(line[i].Lon), cy = Cy(line[i].Lat);
                DrawLine(grid, (int)w, (int)h, pcx, pcy, cx, cy);
                pcx = cx; pcy = cy;
            }
        }

        var queue = new Queue<int>();
        // Every Free border cell seeds the outside flood; border cells already drawn as Line are
        // skipped by Push.
        for (int cx = 0; cx < (int)w; cx++) { Push(cx, 0); Push(cx, (int)h - 1); }
        for (int cy = 0; cy < (int)h; cy++) { Push(0, cy); Push((int)w - 1, cy); }
        Flood(grid, queue, (int)w, (int)h, Outside);

        double cellArea = cellM * cellM;
        for (int i = 0; i < grid.Length; i++)
        {
            // Any cell still Free after the outside flood is enclosed; each one not yet taken
            // starts a new region, and Flood marks the rest of that region Inside.
            if (grid[i] != Free) continue;
            grid[i] = Inside;
            queue.Enqueue(i);
            int size = Flood(grid, queue, (int)w, (int)h, Inside);
            double area = size * cellArea;
            if (area < minAreaM2) continue;
            // The reported position is the centre of the region's first cell in scan order, which
            // is on its edge, not a centroid.
            double rlon = ((minX - pad) + (i % (int)w + 0.5) * cellM) / kx;
            double rlat = ((minY - pad) + (i / (int)w + 0.5) * cellM) / ky;
            rings.Add(new CaptureRing(area, size, cellM, rlat, rlon));
        }

        rings.Sort((a, b) => b.AreaM2.CompareTo(a.AreaM2));
        return rings;

        int Cx(double lon)
        {
            int c = (int)((lon * kx - minX + pad) / cellM);
            // Clamping to the grid is only a guard; with the padding, every point already falls
            // inside.
            return c < 0 ? 0 : (c >= (int)w ? (int)w - 1 : c);
        }
        int Cy(double lat)
        {
            int c = (int)((lat * ky - minY + pad) / cellM);
            return c < 0 ? 0 : (c >= (int)h ? (int)h - 1 : c);
        }
        void Push(int x, int y)
        {
            int i = y * (int)w + x;
            if (grid[i] != Free) return;
            grid[i] = Outside;
            queue.Enqueue(i);
        }
    }

    /// <summary>
    /// Rings the live trail closes on ground outside the loops that were already there.
    /// The old loops are drawn first; a pocket they already enclosed is skipped, while their lines stay
    /// as walls the trail may close against. breaks are trail indices to cut at (recording pauses and GPS jumps):
    /// such a point only marks its own cell, never a line from the point before. links are the trail index and
    /// position of lock points whose line back to the trail is drawn too. From and To are the first and last
    /// trail segment bordering each ring.
    /// </summary>
    public static List<CaptureTrailRing> FindNew(IReadOnlyList<CapturePointDto>? trail,
        IReadOnlyList<IReadOnlyList<CapturePointDto>>? others, double cellM = DefaultCellM,
        double minAreaM2 = MinRingM2, IReadOnlyCollection<int>? breaks = null,
        IReadOnlyList<(int From, double Lat, double Lon)>? links = null)
    {
        var skip = breaks == null ? null : new HashSet<int>(breaks);
        var rings = new List<CaptureTrailRing>();
        if (trail == null || trail.Count < 2) return rings;

        double latSum = 0; int n = 0;
        // The mean latitude spans the trail and the old loops together so both share one
        // projection.
        for (int i = 0; i < trail.Count; i++) { latSum += trail[i].Lat; n++; }
        if (others != null) foreach (var line in others)
            {
                if (line == null) continue;
                for (int i = 0; i < line.Count; i++) { latSum += line[i].Lat; n++; }
            }
        double refLat = latSum / n, kx = CaptureLoopGate.MetersPerDegLon(refLat), ky = CaptureLoopGate.MetersPerDegLat(refLat);

        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        void Box(IReadOnlyList<CapturePointDto> line)
        {
            for (int i = 0; i < line.Count; i++)
            {
                double x = line[i].Lon * kx, y = line[i].Lat * ky;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        Box(trail);
        if (others != null) foreach (var line in others) if (line != null) Box(line);

        if (cellM <= 0 || double.IsNaN(cellM)) cellM = DefaultCellM;
        // The cell size doubles until the grid fits MaxCells, checked in long so a wide box cannot
        // overflow int before the test; past 1,000,000 m it stops doubling whatever the size.
        while (true) { var p = cellM * 2; if ((long)((int)((maxX - minX + 2 * p) / cellM) + 1) * ((int)((maxY - minY + 2 * p) / cellM) + 1) <= MaxCells || cellM > 1_000_000) break; cellM *= 2; }
        // FindNew counts its padding in cells, two per side, matching the cellM * 2 margin used
        // when sizing.
        const int pad = 2;
        int w = (int)((maxX - minX + 2 * pad * cellM) / cellM) + 1, h = (int)((maxY - minY + 2 * pad * cellM) / cellM) + 1;
        if (w < 3 || h < 3) return rings;

        // old loops on their own first, to tell ground they enclose from ground outside them
        var grid = new byte[w * h];
        var queue = new Queue<int>();
        if (others != null) foreach (var line in others)
            {
                if (line == null || line.Count == 0) continue;
                int pcx = Cx(line[0].Lon), pcy = Cy(line[0].Lat);
                grid[pcy * w + pcx] = Line;
                for (int i = 1; i < line.Count; i++)
                {
                    int cx = Cx(line[i].Lon), cy = Cy(line[i].Lat);
                    DrawLine(grid, w, h, pcx, pcy, cx, cy);
                    pcx = cx; pcy = cy;
                }
            }
        FloodOutside();
        var outsideOld = new bool[grid.Length]; // cells outside the old loops
        // After the first flood only the old loops' Line cells are kept; Outside is reset to Free
        // so the second flood, with the trail drawn in, starts over.
        for (int i = 0; i < grid.Length; i++) { outsideOld[i] = grid[i] == Outside; if (grid[i] != Line) grid[i] = Free; }

        // the live trail, remembered per cell
        var trailCell = new List<int>();
        var trailSeg = new List<int>(); // the trail segment that walked on each cell
        {
            int pcx = Cx(trail[0].Lon), pcy = Cy(trail[0].Lat);
            grid[pcy * w + pcx] = Line; trailCell.Add(pcy * w + pcx); trailSeg.Add(0);
            for (int i = 1; i < trail.Count; i++)
            {
                int cx = Cx(trail[i].Lon), cy = Cy(trail[i].Lat);
                // A break index draws its own cell only, with no line from the point before it.
                if (skip != null && skip.Contains(i))
                {   // a jump, not ground: its own cell only, so holes cannot run across
                    grid[cy * w + cx] = Line;
                    trailCell.Add(cy * w + cx); trailSeg.Add(i);
                }
                else DrawLineRec(grid, w, h, pcx, pcy, cx, cy, trailCell, trailSeg, i - 1);
                pcx = cx; pcy = cy;
            }
            // a jump is no path, but the point it rejoined from was captured on the road
            if (links != null) foreach (var (from, lat, lon) in links)
                {
                    if (from < 0 || from >= trail.Count) continue;
                    // The segment index is clamped so a link from the last point still names a
                    // real segment (Count - 2), and never goes below 0.
                    int seg = Math.Min(from, trail.Count - 2);
                    // The link line is credited to the segment starting at from, so a ring closed
                    // through it reports that stretch.
                    DrawLineRec(grid, w, h, Cx(trail[from].Lon), Cy(trail[from].Lat), Cx(lon), Cy(lat), trailCell, trailSeg, Math.Max(0, seg));
                }
        }

        FloodOutside();
        double cellArea = cellM * cellM;
        // blob keeps the cell list because the region's border with the trail is needed below, not
        // just its size.
        var blob = new List<int>();
        for (int i = 0; i < grid.Length; i++)
        {
            if (grid[i] != Free) continue;
            blob.Clear();
            grid[i] = Inside;
            queue.Enqueue(i);
            while (queue.Count > 0)
            {
                int c = queue.Dequeue(); blob.Add(c);
                int x = c % w, y = c / w;
                if (x > 0 && grid[c - 1] == Free) { grid[c - 1] = Inside; queue.Enqueue(c - 1); }
                if (x < w - 1 && grid[c + 1] == Free) { grid[c + 1] = Inside; queue.Enqueue(c + 1); }
                if (y > 0 && grid[c - w] == Free) { grid[c - w] = Inside; queue.Enqueue(c - w); }
                if (y < h - 1 && grid[c + w] == Free) { grid[c + w] = Inside; queue.Enqueue(c + w); }
            }
            double area = blob.Count * cellArea;
            // The test reads outsideOld at the blob's first cell only; a pocket the old loops
            // enclosed was Free in the first flood too, so it has no Outside cells.
            if (area < minAreaM2 || !outsideOld[i]) continue; // sliver, or ground the old loops already enclosed
            // Value 4 is a temporary mark used only during the border scan below, and is set back
            // to Inside right after, so later blobs never see it.
            foreach (var c in blob) grid[c] = 4; // marked, to find the trail cells bordering it

            // trail cells bordering it, and the first and last segment that walked them
            int exitSeg = int.MaxValue, resumeSeg = -1;
            for (int si = 0; si < trailCell.Count; si++)
            {
                int c = trailCell[si], x = c % w, y = c / w;
                // A trail cell borders the blob when one of its four neighbours is marked;
                // diagonal contact does not count, matching the 4-way flood.
                if ((x > 0 && grid[c - 1] == 4) || (x < w - 1 && grid[c + 1] == 4) || (y > 0 && grid[c - w] == 4) || (y < h - 1 && grid[c + w] == 4))
                {
                    if (trailSeg[si] < exitSeg) exitSeg = trailSeg[si];
                    // resumeSeg is one segment past the last bordering one, capped at the last
                    // trail index; it stays -1 only when no trail cell touches the blob.
                    if (trailSeg[si] + 1 > resumeSeg) resumeSeg = Math.Min(trailSeg[si] + 1, trail.Count - 1);
                }
            }
            foreach (var c in blob) grid[c] = Inside;

            // No trail cell borders it, so only the old lines close it and it is not reported.
            if (resumeSeg < 0) continue; // bounded by the old loops alone
            // The position is the centre of the middle cell of the blob in flood order, one cell
            // that lies within the region.
            var mid = blob[blob.Count / 2];
            double blon = (minX - pad * cellM + (mid % w + 0.5) * cellM) / kx;
            double blat = (minY - pad * cellM + (mid / w + 0.5) * cellM) / ky;
            rings.Add(new CaptureTrailRing(area, blob.Count, cellM, blat, blon, exitSeg, resumeSeg));
        }

        rings.Sort((a, b) => b.AreaM2.CompareTo(a.AreaM2));
        return rings;

        int Cx(double lon) { int c = (int)((lon * kx - minX + pad * cellM) / cellM); return c < 0 ? 0 : (c >= w ? w - 1 : c); }
        int Cy(double lat) { int c = (int)((lat * ky - minY + pad * cellM) / cellM); return c < 0 ? 0 : (c >= h ? h - 1 : c); }
        void FloodOutside()
        {
            for (int x = 0; x < w; x++) { Push(grid, queue, w, x, 0); Push(grid, queue, w, x, h - 1); }
            for (int y = 0; y < h; y++) { Push(grid, queue, w, 0, y); Push(grid, queue, w, w - 1, y); }
            Flood(grid, queue, w, h, Outside);
        }
    }

    /// <summary>DrawLine that also records, per cell it writes onto, where on the trail it was walked.</summary>
    private static void DrawLineRec(byte[] grid, int w, int h, int x0, int y0, int x1, int y1, List<int> cells, List<int> segs, int seg)
    {
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            if (x0 >= 0 && x0 < w && y0 >= 0 && y0 < h)
            {
                grid[y0 * w + x0] = Line;
                cells.Add(y0 * w + x0); segs.Add(seg);
            }
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>Biggest enclosed outline, or null when nothing here was closed.</summary>
    public static CaptureRing? Biggest(IReadOnlyList<IReadOnlyList<CapturePointDto>>? lines,
        double cellM = DefaultCellM, double minAreaM2 = MinRingM2)
    {
        var all = Find(lines, cellM, minAreaM2);
        // Find already sorts biggest first.
        return all.Count > 0 ? all[0] : null;
    }

    private static void Push(byte[] grid, Queue<int> q, int w, int x, int y)
    {
        int i = y * w + x;
        if (grid[i] != Free) return;
        grid[i] = Outside;
        q.Enqueue(i);
    }

    /// <summary>
    /// Flood counts every cell it dequeues, seeds included, and marks only Free neighbours with a
    /// 4-way step. Lines one cell thick therefore hold even when they run diagonally.
    /// </summary>
    private static int Flood(byte[] grid, Queue<int> q, int w, int h, byte mark)
    {
        int size = 0;
        while (q.Count > 0)
        {
            int i = q.Dequeue();
            size++;
            int x = i % w, y = i / w;
            if (x > 0 && grid[i - 1] == Free)
            {
                grid[i - 1] = mark;
                q.Enqueue(i - 1);
            }
            if (x < w - 1 && grid[i + 1] == Free)
            {
                grid[i + 1] = mark;
                q.Enqueue(i + 1);
            }
            if (y > 0 && grid[i - w] == Free)
            {
                grid[i - w] = mark;
                q.Enqueue(i - w);
            }
            if (y < h - 1 && grid[i + w] == Free)
            {
                grid[i + w] = mark;
                q.Enqueue(i + w);
            }
        }
        return size;
    }

    private static void DrawLine(byte[] grid, int w, int h, int x0, int y0, int x1, int y1)
    {
        // bresenham
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            // Cells outside the grid are skipped, not clamped, so an off-grid endpoint draws no
            // line along the edge.
            if (x0 >= 0 && x0 < w && y0 >= 0 && y0 < h) grid[y0 * w + x0] = Line;
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }
}
