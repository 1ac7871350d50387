// STAND-IN backend (see Program.cs): the territory-capture game, its track, boards and artifacts.
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Backend;

public static partial class Api
{
    static object Polygon(IEnumerable<CapturePointDto> ring)
    {
        var c = ring.Select(p => new[] { p.Lon, p.Lat }).ToList();
        if (c.Count > 0) c.Add(c[0]);
        return new { type = "Polygon", coordinates = new[] { c } };
    }

    static bool Inside(IReadOnlyList<CapturePointDto> ring, double lat, double lon)
    {
        bool @in = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            if ((ring[i].Lat > lat) != (ring[j].Lat > lat) && lon < (ring[j].Lon - ring[i].Lon) * (lat - ring[i].Lat) / (ring[j].Lat - ring[i].Lat) + ring[i].Lon) @in = !@in;
        return @in;
    }

    static string? ClanTag(this Db db, User u) => u.Clan is { } k && db.Clans.TryGetValue(k, out var c) && !c.Dissolved ? c.Tag : null;

    /// <summary>A credited loop counts on its capture track.</summary>
    static void Credit(CaptureTrack t, CaptureLoopResponse ok) { t.Loops++; t.Credited += ok.GainedM2 + ok.StolenM2; t.CreditedAt = DateTime.UtcNow; }

    /// <summary>Judges one loop by the shared rules; with save, the land inside changes hands.</summary>
    static (CaptureLoopResponse? Ok, CaptureRejectInfo? No) Loop(Db db, User u, CaptureLoopRequest r, bool save)
    {
        if (r.Points is not { Count: >= 3 } pts) return (null, new CaptureRejectInfo("too_few", "Слишком мало точек для петли"));
        if (CaptureCloseRule.ServerCheck(r) is { } far) return (null, far);
        var area = CaptureLoopGate.AreaM2(pts);
        var last = db.Pieces.Where(p => p.Owner == u.Id).Select(p => (DateTime?)p.At).Max();
        var gate = CaptureLoopGate.Judge(area, last is { } t ? (DateTime.UtcNow - t).TotalSeconds : -1, r.MinAreaM2 ?? 0);
        if (gate != LoopGate.Send) return (null, new CaptureRejectInfo(gate == LoopGate.TooSmall ? "too_small" : "too_soon", CaptureLoopGate.Why(gate, area, r.MinAreaM2 ?? 0)));
        var inside = db.Pieces.Where(p => Inside(pts, p.Lat, p.Lon)).ToList();
        double stolen = inside.Where(p => p.Owner != u.Id).Sum(p => p.M2), inner = inside.Where(p => p.Owner == u.Id).Sum(p => p.M2);
        var gained = Math.Max(0, area - stolen - inner);
        if (save)
        {
            db.Pieces.RemoveAll(inside.Contains);
            db.Pieces.Add(new Piece { Owner = u.Id, Ring = pts, M2 = area, Lat = pts.Average(p => p.Lat), Lon = pts.Average(p => p.Lon) });
            u.NewM2 += gained; u.TakenM2 += stolen;
            Earn(db, u, gained + stolen);
            db.Log(JournalTextRule.KindCapture, u, "", area);
        }
        var total = db.Pieces.Where(p => p.Owner == u.Id).Sum(p => p.M2) + (save ? 0 : gained + stolen);
        return (new CaptureLoopResponse(gained, stolen, total, JsonSerializer.Serialize(Polygon(pts)), InnerM2: inner), null);
    }

    static List<(User U, double M2)> Owners(Db db) => db.Pieces.GroupBy(p => p.Owner).Where(g => db.Users.ContainsKey(g.Key))
        .Select(g => (db.Users[g.Key], g.Sum(p => p.M2))).OrderByDescending(x => x.Item2).ToList();

    static CaptureTrack? OpenTrack(Db db, User u) => db.Tracks.Values.LastOrDefault(t => t.Owner == u.Id && t.State != CaptureTrackRules.StateClosed);

    static void Spawn(Db db)
    {
        // Stones appear at the slot hours around the riders seen lately, by the shared artifact rules.
        var now = DateTime.UtcNow;
        var slot = ArtifactRules.LastSlotUtc(now);
        if (slot <= db.LastSpawnSlot || !ArtifactRules.Due(slot, now)) return;
        db.LastSpawnSlot = slot;
        var riders = db.Live.Values.Where(l => now - l.At < TimeSpan.FromDays(ArtifactRules.ActiveDays)).ToList();
        var rnd = new Random(ArtifactRules.SeedOf(slot));
        for (int i = 0, n = ArtifactRules.CountForPeople(riders.Count, ArtifactRules.SmallKm); i < n; i++)
        {
            var at = riders[rnd.Next(riders.Count)].P;
            var (lat, lon) = ArtifactRules.Jitter(at.Lat, at.Lon, rnd.NextDouble(), rnd.NextDouble());
            var level = ArtifactRules.LevelOf(rnd.NextDouble());
            db.Artifacts.Add(new Artifact { Id = db.Next(), Level = level, Lat = lat, Lon = lon, At = slot, Expires = ArtifactRules.ExpiresAt(slot, level) });
            db.Journal.Add(new JournalEntry(now, JournalTextRule.KindArtSpawn, "", "", level, ArtifactRules.LevelName(level), lat, lon));
        }
    }

    static void MapGame(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        api.MapPost("capture/loop", (CaptureLoopRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var (ok, no) = Loop(db, u, CaptureGeomRule.Rounded(r), true);
            if (ok != null && r.TrackId is { } tid && db.Tracks.TryGetValue(tid, out var t) && t.Owner == u.Id) Credit(t, ok);
            return ok != null ? Results.Ok(ok) : Results.Json(no, statusCode: 422);
        });
        api.MapGet("capture/players", (HttpContext c) =>
        {
            var db = c.D();
            // A clan member's land is the clan's row (the clan's id, with its members); riders outside clans have their own.
            Guid Holder(User u) => db.ClanTag(u) != null && u.Clan is { } k ? k : u.Id;
            return db.Pieces.Where(p => db.Users.ContainsKey(p.Owner)).GroupBy(p => Holder(db.Users[p.Owner])).OrderByDescending(g => g.Sum(p => p.M2))
                .Select((g, i) => (Id: g.Key, M2: g.Sum(p => p.M2), Rank: i + 1, Pieces: g.Select(p => new CapturePieceDto(p.Lat, p.Lon, p.M2)).ToList()))
                .Select(x => db.Clans.TryGetValue(x.Id, out var k)
                    ? new CapturePlayerDto(k.Id, ClanRules.Display(k.Tag, k.Name), k.Color, x.M2, x.Rank, x.Pieces, x.Pieces.Count, k.Id, k.Tag, k.Members.Count)
                    : new CapturePlayerDto(x.Id, db.Nick(x.Id), db.Users[x.Id].Color, x.M2, x.Rank, x.Pieces, x.Pieces.Count)).ToList();
        });
        api.MapGet("capture/me", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var owners = Owners(db);
            var mine = db.Pieces.Where(p => p.Owner == u.Id).SelectMany(p => p.Ring).ToList();
            return new CaptureMeResponse(mine.Count == 0 ? 0 : db.Pieces.Where(p => p.Owner == u.Id).Sum(p => p.M2), owners.FindIndex(x => x.U == u) + 1, owners.Count, db.ClanTag(u),
                mine.Count == 0 ? null : mine.Min(p => p.Lat), mine.Count == 0 ? null : mine.Min(p => p.Lon), mine.Count == 0 ? null : mine.Max(p => p.Lat), mine.Count == 0 ? null : mine.Max(p => p.Lon));
        });
        Func<double, double, double, HttpContext, CaptureMineResponse> mine = (lat, lon, km, c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var near = db.Pieces.Where(p => p.Owner == u.Id && Km(lat, lon, p.Lat, p.Lon) <= km).ToList();
            var gc = new { type = "GeometryCollection", geometries = near.Select(p => Polygon(p.Ring)) };
            return new CaptureMineResponse(JsonSerializer.Serialize(gc), near.Sum(p => p.M2), db.ClanTag(u));
        };
        api.MapPost("capture/mine", (CaptureMineRequest r, HttpContext c) => mine(r.Lat, r.Lon, r.Km, c));
        api.MapGet("capture/mine", (double lat, double lon, double? km, HttpContext c) => mine(lat, lon, km ?? 5, c));
        pub.MapGet("capture/points", (string? table, string? region, HttpContext c) =>
        {
            var (db, me) = (c.D(), c.Me());
            var t = CapturePointsRules.Norm(table ?? "");
            var held = Owners(db).ToDictionary(x => x.U.Id, x => x.M2);
            var rows = db.Users.Values.Where(u => u.NewM2 + u.TakenM2 > 0 || held.ContainsKey(u.Id))
                .Select(u => (u, N: CapturePointsRules.NewPoints(u.NewM2), T: CapturePointsRules.TakenPoints(u.TakenM2, CapturePointsRules.MinFactor), H: CapturePointsRules.HoldPoints(held.GetValueOrDefault(u.Id))))
                .OrderByDescending(x => t == CapturePointsRules.TableNew ? x.N : t == CapturePointsRules.TableTaken ? x.T : t == CapturePointsRules.TableHold ? x.H : x.N + x.T + x.H)
                .Select((x, i) => new CapturePointsRow(i + 1, x.u.Nick, x.N + x.T + x.H, x.N, x.T, x.H, x.u == me, x.u.Id)).ToList();
            return new CapturePointsBoardDto(t, rows.Take(100).ToList(), rows.FirstOrDefault(r => r.Me), rows.Count, DateTime.UtcNow.Date, region);
        });
        api.MapPost("capture/track/points", (CaptureTrackAppendRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var t = r.TrackId is { } id && db.Tracks.TryGetValue(id, out var x) && x.Owner == u.Id ? x : OpenTrack(db, u);
            if (t == null) { t = new CaptureTrack { Owner = u.Id, Device = r.Device ?? "" }; db.Tracks[t.Id] = t; }
            if (!CaptureTrackRules.CanAppend(t.State) || t.Pts.Count >= CaptureTrackRules.MaxPointsPerTrack) return Text("Трек не принимает точки", 409);
            var tail = t.Pts.LastOrDefault();
            var acc = CaptureTrackRules.Accept(r.Points ?? [], tail?.Lat, tail?.Lon, tail?.Ts, tail?.Seq ?? 0);
            t.Pts.AddRange(acc.Points.Select(p => new CaptureTrackPointDto(p.Seq, p.Lat, p.Lon, p.TsUtc, p.Gap, p.WheelM, p.WheelTag, p.Hole == 0 ? null : p.Hole)));
            (t.LengthM, t.Updated) = (t.LengthM + acc.AddedLengthM, DateTime.UtcNow);
            return Results.Ok(new CaptureTrackAppendResponse(t.Id, t.State, t.Pts.Count, t.LengthM, (t.Pts.LastOrDefault()?.Seq ?? 0) + 1, acc.Skipped));
        });
        api.MapPost("capture/track/state", (CaptureTrackStateRequest r, HttpContext c) =>
        {
            var t = OpenTrack(c.D(), c.Me());
            if (t == null) return Text("track_none", 404);
            if (CaptureTrackRules.NextState(t.State, r.State) is not { } next) return Text("Нельзя из " + t.State, 409);
            (t.State, t.Updated) = (next, DateTime.UtcNow);
            if (next == CaptureTrackRules.StateClosed) t.Closed = DateTime.UtcNow;
            return Results.Ok();
        });
        api.MapPost("capture/track/tidy", (int upToSeq, bool? pause, HttpContext c) =>
        {
            var t = OpenTrack(c.D(), c.Me());
            if (t == null) return Text("track_none", 404);
            if (pause == true) { if (CaptureTrackRules.NextState(t.State, CaptureTrackRules.StatePaused) is not { } p) return Text("Нельзя из " + t.State, 409); t.State = p; }
            var gaps = t.Pts.Where(p => p.Gap && p.Seq <= upToSeq).Select(p => p.Seq).ToArray();
            return Results.Ok(new CaptureTrackTidyResponse([], gaps, t.Pts.Count, t.LengthM, CaptureTrackRules.TidyLandMarginM));
        });
        api.MapGet("capture/track", (bool? points, HttpContext c) => OpenTrack(c.D(), c.Me()) is { } t
            ? Results.Ok(new CaptureTrackDto(t.Id, t.State, t.Started, t.Updated, t.Pts.Count, t.LengthM, points == true ? t.Pts : [])) : Results.NoContent());

        pub.MapGet("artifacts", (HttpContext c) =>
        {
            var db = c.D();
            Spawn(db);
            return db.Artifacts.Where(a => a.Taker == null && a.Expires > DateTime.UtcNow).Select(a => new ArtifactDto(a.Id, a.Level, a.Lat, a.Lon, a.At, a.Expires)).ToList();
        });
        api.MapPost("artifacts/{id:long}/claim", (long id, ArtifactClaimRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var a = db.Artifacts.FirstOrDefault(a => a.Id == id);
            if (a == null) return new ArtifactClaimResponse(ArtifactRules.StNotFound, 0, 0);
            var lv = ArtifactRules.Of(a.Level);
            if (a.Taker != null) return new ArtifactClaimResponse(ArtifactRules.StTaken, a.Level, 0);
            if (a.Expires <= DateTime.UtcNow) return new ArtifactClaimResponse(ArtifactRules.StExpired, a.Level, 0);
            var st = ArtifactRules.StatusOf(ArtifactRules.Check(ArtifactRules.DistanceM(r.Lat, r.Lon, a.Lat, a.Lon), r.AccM, r.FixAgeS, r.WheelAgeS, r.WheelKmh));
            if (st != ArtifactRules.StOk) return new ArtifactClaimResponse(st, a.Level, 0);
            a.Taker = u.Id;
            db.Stones.Add(new Stone { Id = a.Id, Owner = u.Id, Finder = u.Id, Level = a.Level, Points = lv.Points });
            db.Log(JournalTextRule.KindArtFound, u, ArtifactRules.LevelName(a.Level), lv.Points);
            return new ArtifactClaimResponse(st, a.Level, lv.Points);
        });
        pub.MapGet("artifacts/leaders", (HttpContext c) =>
        {
            var db = c.D();
            return db.Artifacts.Where(a => a.Taker is { } t && db.Users.ContainsKey(t)).GroupBy(a => a.Taker!.Value)
                .Select(g => new ArtifactLeaderDto(g.Key, db.Nick(g.Key), g.Sum(a => ArtifactRules.Of(a.Level).Points), Enumerable.Range(1, ArtifactRules.MaxLevel).Select(l => g.Count(a => a.Level == l)).ToArray()))
                .OrderByDescending(x => x.Points).ToList();
        });
    }
}
