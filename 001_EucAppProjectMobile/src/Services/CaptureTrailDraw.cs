namespace EucAppProject.Mobile.Services;

using EucAppProject.Shared;


/// <summary>
/// Plans the map lines for one capture frame: live loops, past loops, and links across no-signal
/// gaps, each under a stable id so a caller can update or remove it by id.
/// </summary>
public static class CaptureTrailDraw
{
    public const string CurrentIdBase = "cap-loop";
    public const string PastIdPrefix = "cap-past-";
    public const string BridgeIdPrefix = "cap-bridge-";   // gray straight, v2.1.4
    public const string WaveIdPrefix = "cap-wave-";        // wave, v2.1.4
    public const double WaveLenM = 120;                    // one wavelength, m
    public const int WaveMin = 3;
    public const int WaveMax = 40;
    public const int WavePointsPerWave = 12;               // points per wavelength
    public const double WaveAmpShare = 0.06;               // amplitude ≈ this share of the gap length
    public const double WaveAmpMinM = 8;
    public const double WaveAmpMaxM = 40;

    public static string BridgeId(int k) { return BridgeIdPrefix + k; }
    public static string WaveId(int k) { return WaveIdPrefix + k; }
    public static string CurrentId(int k) { return k == 0 ? CurrentIdBase : CurrentIdBase + "-" + k; }
    public static string PastId(int k) { return PastIdPrefix + k; }

    public const string PastColor = "#C8B99A";             // warm tan — past loops
    public const int SmoothIterations = 2;   // Chaikin passes on past lines
    public const double ThinM = 2;           // Ramer-Douglas-Peucker tolerance, m
    public const double ThinMaxM = 64;       // ceiling so a long ride still always fits
    public const int PastPointBudget = 40000; // total past-loop vertices

    public sealed record Line(string Id, IReadOnlyList<(double Lat, double Lon)> Points, bool Current);

    public sealed record Step(List<Line> Send,          // lines to (re)send this frame
                              List<string> Remove,      // ids to remove
                              string PastSig,           // signature of what the past lines currently show
                              int CurCount,             // live current loops to carry into the next frame as prevCur
                              int PastCount,            // rendered past lines to carry into the next frame as prevPast
                              int BridgeCount = 0,      // gray bridge lines live now (for prevBridges)
                              int WaveCount = 0);       // wave lines live now (for prevWaves)

    /// <summary>
    /// The prev* counts and prevPastSig come from the Step of the previous frame; ids at or above
    /// the new counts are removed, and past lines are only resent when the signature changes.
    /// </summary>
    public static Step Plan(CaptureContour.View v, string prevPastSig, int prevCur, int prevPast,
                            int prevBridges = 0, int prevWaves = 0)
    {
        var cur = new List<Line>();
        var bridges = new List<Line>();      // gray straight segments
        var waves = new List<Line>();        // wave paths
        var proved = new HashSet<int>(v.Proved ?? Array.Empty<int>());  // PROVED sample indices
        var pastRaw = new List<List<(double, double)>>();
        var silent = new HashSet<int>(v.Silent ?? Array.Empty<int>()); // 무신호 구간
        // sandwich state (2026-05-13)
        (int s, int e, bool cur)? prevPiece = null;
        // A gap link is made only when a current piece follows another current piece and starts at
        // a silent sample other than 0; it joins the previous piece's end to the new start.
        foreach (var (s, e, isCurrent) in CaptureContour.Pieces(v, CaptureContour.CrackMin))
        {
            // 샌드위치: 직전 조각이 현재 루프이고 새 현재 조각이 무신호 점에서 시작하면 그 공백을 잇는다.
            // 새 조각 시작점이 PROVED면 파형(wave), 아니면 500m 이하일 때만 회색 직선(bridge).
            if (prevPiece is { cur: true } pp && isCurrent && silent.Contains(s) && s > 0)
            {
                var a = (v.Points[pp.e].Lat, v.Points[pp.e].Lon);
                var b = (v.Points[s].Lat, v.Points[s].Lon);
                // A proved start always gets a wave, whatever the gap length; an unproved start
                // gets a straight link only when the gap is 500 m or less, and otherwise gets no
                // link.
                if (proved.Contains(s))                         // wave: 시작점이 PROVED
                    waves.Add(new Line(WaveId(waves.Count), Wave(a, b), true));
                else                                            // bridge: 500m 이하 공백
                    if (EucAppProject.Shared.CaptureTrackRules.HaversineM(a.Item1,a.Item2,b.Item1,b.Item2) <= EucAppProject.Shared.CaptureTrackRules.GapBreakM)
                    bridges.Add(new Line(BridgeId(bridges.Count), new List<(double,double)>{a, b}, true));
            }
            // Recorded before the length check, so a one-point piece still counts as the previous
            // piece for the next gap test.
            prevPiece = (s, e, isCurrent);
            // A single point cannot be drawn as a line, so it is skipped and never gets an id.
            if (e - s + 1 < 2) continue;
            var pts = new List<(double, double)>(e - s + 1);
            for (var k = s; k <= e; k++) pts.Add((v.Points[k].Lat, v.Points[k].Lon));
            if (isCurrent)
                cur.Add(new Line(CurrentId(cur.Count), pts, true));
            else
                pastRaw.Add(pts);
        }
        var sig = Signature(pastRaw);
        // the past lines are rebuilt from raw points (RDP + Chaikin), so they are only recomputed
        // when a past loop was added or removed, and only the current lines follow frame by frame
        var send = new List<Line>(cur);
        send.AddRange(bridges);  // bridges and waves are sent every frame too
        send.AddRange(waves);
        // On the first frame prevPastSig is empty and never matches, since Signature always
        // returns at least "0:" plus the hash.
        if (sig != prevPastSig)
            send.AddRange(PastLines(pastRaw));
        var remove = new List<string>();
        // Ids run from 0 without gaps, so when the count shrinks only the tail ids from the new
        // count up to the old count need removing.
        for (var k = cur.Count; k < prevCur; k++) remove.Add(CurrentId(k));
        for (var k = pastRaw.Count; k < prevPast; k++) remove.Add(PastId(k));
        for (var k = bridges.Count; k < prevBridges; k++) remove.Add(BridgeId(k));   // 줄어든 bridge 삭제
        for (var k = waves.Count; k < prevWaves; k++) remove.Add(WaveId(k));
        return new Step(send, remove, sig, cur.Count, pastRaw.Count, bridges.Count, waves.Count);
    }

    // sine wave between two points, across the direction of travel, zero at both ends
    public static List<(double Lat,double Lon)> Wave((double,double) a,(double,double) b)
    {
        // Flat-earth metres around the mean latitude; good enough for gaps of a few kilometres.
        var meanLat=(a.Item1+b.Item1)/2*Math.PI/180;
        double mx=111320*Math.Cos(meanLat), my=110540;
        double dx=(b.Item2-a.Item2)*mx, dy=(b.Item1-a.Item1)*my;
        double len=Math.Sqrt(dx*dx+dy*dy);
        // Under 1 m there is no room for a wave, and the perpendicular below would divide by a
        // near-zero length.
        if(len<1) return new(){a,b};
        // Example: a 1000 m gap gives n = 8 waves and an amplitude of 60 m, clamped to 40 m; the
        // cap below is 1000/16 = 62.5 m, so 40 m stays.
        int n=Math.Clamp((int)Math.Round(len/WaveLenM),WaveMin,WaveMax);
        double amp=Math.Clamp(len*WaveAmpShare,WaveAmpMinM,WaveAmpMaxM);
        // Keeps the amplitude no more than a quarter of one wavelength, so short gaps with many
        // waves don't turn into zigzags.
        amp=Math.Min(amp,len/(2d*n));
        double px=-dy/len,py=dx/len;                 // perpendicular unit
        int segs=n*WavePointsPerWave;                // fixed points per wavelength
        var pts=new List<(double,double)>(segs+1);
        for(int i=0;i<=segs;i++){
            double t=(double)i/segs;
            double os=amp*Math.Sin(2*Math.PI*n*t)*Math.Sin(Math.PI*t);  // zero at both ends
            double ex=dx*t+px*os, ey=dy*t+py*os;
            pts.Add((a.Item1+ey/my, a.Item2+ex/mx));
        }
        // Pins the exact input points so the wave meets both pieces with no rounding drift from
        // the metre round trip.
        pts[0]=a; pts[pts.Count-1]=b;
        return pts;
    }

    // default view: every loop is its own line — current loops, bridges, waves and all past loops
    public static List<Line> Lines(CaptureContour.View v)
    {
        // An empty signature and zero counts force every line to be sent and nothing to be
        // removed.
        return Plan(v, "", 0, 0, 0, 0).Send;
    }

    // one line per past loop: RDP-thinned, Chaikin-smoothed, ascending IDs
    public static List<Line> PastLines(IReadOnlyList<IReadOnlyList<(double, double)>> pieces)
    {
        var tol = ThinM;
        var thinned = pieces.Select(p => Thin(p, tol)).ToList();
        // Tolerance doubles 2, 4, 8, 16, 32, 64 m; at 64 m it stops, even if the budget is still
        // exceeded.
        while (thinned.Sum(p => p.Count) > PastPointBudget && tol < ThinMaxM)
        {
            tol *= 2;                                         // long ride: coarsen, keep everything drawn
            thinned = pieces.Select(p => Thin(p, tol)).ToList();
        }
        // Smoothing is chosen after thinning, so the vertex count after Chaikin stays near the
        // budget.
        var it = IterationsFor(thinned.Sum(p => p.Count));
        var result = new List<Line>(thinned.Count);
        for (var i = 0; i < thinned.Count; i++)
            result.Add(new Line(PastId(i), Smooth(thinned[i], it), false));
        return result;
    }

    // Chaikin smoothing about doubles the vertices every pass: two passes while 4x fits the budget,
    // one while 2x fits, none otherwise.
    public static int IterationsFor(int totalPoints)
    {
        // Example: 8000 points gives 32000, which fits 40000, so two passes; 15000 gives one pass;
        // 25000 gives none.
        if (totalPoints * 4 > PastPointBudget) return totalPoints * 2 <= PastPointBudget ? 1 : 0;
        return SmoothIterations;
    }

    // Ramer-Douglas-Peucker (iterative, local flat-earth metric). Endpoints are always kept.
    public static List<(double Lat, double Lon)> Thin(IReadOnlyList<(double Lat, double Lon)> pts, double tolM)
    {
        int n = pts.Count;
        // Returns a copy, so the caller can change the result without touching the input.
        if (n <= 2) return new List<(double, double)>(pts);
        // Scale comes from the first point's latitude only; over one loop the error is small.
        double latRad = pts[0].Lat * Math.PI / 180;
        double kx = 111320.0 * Math.Cos(latRad), ky = 110540.0;   // m per deg lon / lat

        bool[] keep = new bool[n];
        keep[0] = keep[n - 1] = true;
        var stack = new Stack<(int a, int b)>();
        stack.Push((0, n - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            // Adjacent indices leave no interior point to test.
            if (b - a < 2) continue;
            double ax = pts[a].Lon * kx, ay = pts[a].Lat * ky;
            double bx = pts[b].Lon * kx, by = pts[b].Lat * ky;
            double vx = bx - ax, vy = by - ay;
            double vv = vx * vx + vy * vy;
            double maxD = -1;
            int maxI = -1;
            for (int i = a + 1; i < b; i++)
            {
                double px = pts[i].Lon * kx - ax, py = pts[i].Lat * ky - ay;
                double d;
                // When both ends meet, as on a closed loop, the distance to that shared point is
                // used instead.
                if (vv <= 1e-12) d = px * px + py * py;           // degenerate segment (point may repeat)
                else
                {
                    double t = (px * vx + py * vy) / vv;
                    if (t < 0) t = 0; else if (t > 1) t = 1;
                    double qx = px - t * vx, qy = py - t * vy;    // perpendicular distance (squared, in m²)
                    d = qx * qx + qy * qy;
                }
                if (d > maxD) { maxD = d; maxI = i; }
            }
            // Both sides are compared squared, so the tolerance is squared to match the squared
            // metre distances.
            if (maxI >= 0 && maxD > tolM * tolM)
            {
                keep[maxI] = true;
                stack.Push((a, maxI));
                stack.Push((maxI, b));
            }
        }
        var outPts = new List<(double, double)>();
        for (int i = 0; i < n; i++) if (keep[i]) outPts.Add(pts[i]);
        return outPts;
    }

    // Chaikin corner cutting: 75/25 pull to each original point. The endpoints stay put, so the line
    // still reaches its real start/end. O(n) per pass, the vertex count about doubles.
    public static List<(double Lat, double Lon)> Smooth(IReadOnlyList<(double Lat, double Lon)> pts, int iterations)
    {
        var cur = new List<(double, double)>(pts);
        // Below 3 points there is no corner to cut, so a two-point line is returned unchanged.
        for (int it = 0; it < iterations && cur.Count >= 3; it++)
        {
            var next = new List<(double, double)>(cur.Count * 2) { cur[0] };
            for (int i = 0; i + 1 < cur.Count; i++)
            {
                var p = cur[i]; var q = cur[i + 1];
                next.Add((0.75 * p.Item1 + 0.25 * q.Item1, 0.75 * p.Item2 + 0.25 * q.Item2));
                next.Add((0.25 * p.Item1 + 0.75 * q.Item1, 0.25 * p.Item2 + 0.75 * q.Item2));
            }
            next.Add(cur[cur.Count - 1]);
            cur = next;
        }
        return cur;
    }

    // FNV-1a-style hash over the raw past vertices and piece counts
    public static string Signature(IReadOnlyList<IReadOnlyList<(double Lat, double Lon)>> pastRaw)
    {
        ulong h = 14695981039346656037UL;
        // The extra shift-xor after the multiply sets this apart from plain FNV-1a, so hashes
        // won't match a standard FNV-1a value.
        void Mix(ulong x) { h ^= x; h *= 1099511628211UL; h ^= h >> 29; }
        foreach (var p in pastRaw)
        {
            Mix((ulong)p.Count);
            foreach (var (lat, lon) in p) { Mix((ulong)BitConverter.DoubleToInt64Bits(lat)); Mix((ulong)BitConverter.DoubleToInt64Bits(lon)); }
        }
        // Putting the piece count first makes a change in the number of loops always change the
        // signature.
        return pastRaw.Count + ":" + h.ToString("x16");
    }
}
