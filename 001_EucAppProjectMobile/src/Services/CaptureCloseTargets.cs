using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Кнопка «Замкнуть»: обо что можно замкнуть петлю в пределах <see cref="CaptureCloseRule.MaxGapM"/>
/// от последней точки — старт сессии, свой след, своя земля (конец вылазки), край своей земли;
/// и почему не обо что.
/// </summary>
public static class CaptureCloseTargets
{
    /// <summary>Порог площади петли: настройка оператора, но не меньше порога ворот.</summary>
    public static double Floor(double minAreaM2) => Math.Max(CaptureLoopGate.MinAreaM2, minAreaM2);

    /// <summary>Как цель звучит во фразе «замыкаю о …».</summary>
    public static string About(CloseTargetKind kind) => L.T("capclose.about." + kind.ToString().ToLowerInvariant());

    /// <summary>Подпись цели на карте.</summary>
    public static string What(CloseTargetKind kind) => L.T("capclose.what." + kind.ToString().ToLowerInvariant());

    /// <summary>Последняя точка следа (не раньше паузы) на своей земле; −1 — такой нет.</summary>
    public static int OwnLandFrom(CaptureContour c, IReadOnlyList<CapturePointDto> pts, CaptureTerritory terr)
    {
        if (terr.IsEmpty) return -1;
        for (int i = pts.Count - 1; i >= Math.Max(0, c.PauseFloor); i--)
            if (terr.Contains(pts[i].Lat, pts[i].Lon)) return i;
        return -1;
    }

    /// <summary>Цели по удалённости; пустой список — замыкать не обо что.</summary>
    public static List<CloseTarget> Find(CaptureContour c, CaptureTerritory terr, double minAreaM2, int minPointsBack)
    {
        var r = new List<CloseTarget>();
        var pts = c.Points;
        if (pts.Count < 4) return r;
        var last = pts[^1];
        var floorM2 = Floor(minAreaM2);
        int floor = Math.Max(0, c.PauseFloor);
        double D(CapturePointDto p) => CaptureTrackRules.HaversineM(p.Lat, p.Lon, last.Lat, last.Lon);
        double Area(int from) => CaptureLoopGate.AreaM2(pts.Skip(from).ToList());

        // Старт сессии — петля от него, если он не за паузой.
        int s = c.StartIndex;
        if (s >= floor && pts.Count - s >= 4 && D(pts[s]) <= CaptureCloseRule.MaxGapM && Area(s) >= floorM2)
            r.Add(new CloseTarget(CloseTargetKind.Start, s, pts[s].Lat, pts[s].Lon, D(pts[s]), Area(s)));

        // Свой след: ближайшая к концу точка, от которой петля не меньше порога.
        int upTo = pts.Count - 1 - Math.Max(1, minPointsBack);
        int best = -1; double bestD = double.MaxValue;
        for (int i = floor; i <= upTo; i++)
        {
            if (i == s) continue;
            var d = D(pts[i]);
            if (d > CaptureCloseRule.MaxGapM || d >= bestD) continue;
            if (Area(i) < floorM2) continue;
            best = i; bestD = d;
        }
        if (best >= 0)
            r.Add(new CloseTarget(CloseTargetKind.Trace, best, pts[best].Lat, pts[best].Lon, bestD, Area(best)));

        if (!terr.IsEmpty)
        {
            // Своя земля: вылазка от метки выезда (или последней точки на земле) до возврата.
            int from = c.HasLeaveMark ? c.LeaveIndex : OwnLandFrom(c, pts, terr);
            if (from >= 0 && from < pts.Count - 3 && terr.DistanceToEdgeM(last.Lat, last.Lon) <= CaptureCloseRule.MaxGapM)
                r.Add(new CloseTarget(CloseTargetKind.OwnLand, from, pts[from].Lat, pts[from].Lon, 0, Area(from)));
            // Край своей земли: ближайшая точка края — петля достраивается до неё.
            var edge = terr.NearestEdgePoints(last.Lat, last.Lon, CaptureCloseRule.MaxGapM, 0, 1);
            if (edge.Count > 0)
                r.Add(new CloseTarget(CloseTargetKind.Land, -1, edge[0].Lat, edge[0].Lon, edge[0].Dist, 0));
        }
        return r.OrderBy(t => t.DistM).ToList();
    }

    /// <summary>
    /// Почему не обо что: старта нет; старт за паузой или за дырой на ходу; вся петля за дырой
    /// (земля за дырой); после дыры мало следа; старт дальше 500 м; иначе — прочее.
    /// </summary>
    public static CloseRefuse WhyNothing(CaptureContour c, CaptureTerritory terr)
    {
        var v = c.Snapshot();
        var pts = v.Points;
        int s = v.StartIndex;
        if (pts.Count == 0 || s < 0) return new CloseRefuse(CloseRefuseKind.NoStart);
        var last = pts[^1];
        var startGap = CaptureTrackRules.HaversineM(pts[s].Lat, pts[s].Lon, last.Lat, last.Lon);
        // Последний разрыв после старта — за ним старт недоступен.
        int hole = v.Breaks.Where(b => b > s).DefaultIfEmpty(-1).Max();
        if (hole > 0)
        {
            var a = pts[hole - 1]; var b = pts[hole];
            var jump = CaptureTrackRules.HaversineM(a.Lat, a.Lon, b.Lat, b.Lon);
            var info = c.HoleAt(c.SeqAt(hole));
            if (pts.Count - hole < 4) return new CloseRefuse(CloseRefuseKind.AfterHole, startGap, a.Ts, b.Ts, jump);
            if (info is { Kind: CaptureHoleKind.Pause })
                return new CloseRefuse(CloseRefuseKind.BehindPause, startGap, a.Ts, b.Ts, jump);
            var loopM = c.LoopLengthM(hole);
            if (!terr.IsEmpty && terr.DistanceToEdgeM(last.Lat, last.Lon) <= CaptureCloseRule.MaxGapM)
                return new CloseRefuse(CloseRefuseKind.LandBehindHole, startGap, a.Ts, b.Ts, jump, loopM);
            return new CloseRefuse(CloseRefuseKind.BehindHole, startGap, a.Ts, b.Ts, jump,
                CaptureTrackRules.HoleBreaks(jump) ? loopM : double.NaN);
        }
        if (startGap > CaptureCloseRule.MaxGapM) return new CloseRefuse(CloseRefuseKind.StartFar, startGap);
        return new CloseRefuse(CloseRefuseKind.Other, startGap);
    }
}
