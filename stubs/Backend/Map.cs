// STAND-IN backend (see Program.cs): map points and tracks with moderation, own points, live riders and hunts.
using EucAppProject.Shared;

namespace EucAppProject.Backend;

public static partial class Api
{
    const int LiveTtlS = 120, CatchM = 25, HuntMinutes = 30, HuntStartM = 1000;

    static bool Staff(this HttpContext c) => c.Me()?.Role == "supervisor";
    static IResult No() => Text("Нет прав", 403);

    static MapPointDto PDto(this Db db, MapItem m) => new(m.Id, m.Kind, m.Title, m.Description, m.Lat, m.Lon, m.Status, m.Reject, db.Nick(m.Author), m.At, m.Replaces);
    static MapTrackDto TDto(this Db db, MapItem m)
    {
        double km = 0;
        for (int i = 1; i < m.Track.Count; i++) km += Km(m.Track[i - 1].Lat, m.Track[i - 1].Lon, m.Track[i].Lat, m.Track[i].Lon);
        return new(m.Id, m.Title, m.Description, m.Status, m.Reject, db.Nick(m.Author), m.Track.Count, (float)km, m.Track.Count(p => !string.IsNullOrEmpty(p.Marker)), m.At, m.Replaces);
    }

    static IResult Decide(HttpContext c, Guid id, bool track, string? reject)
    {
        var db = c.D();
        if (!c.Staff()) return No();
        if (!db.MapItems.TryGetValue(id, out var m) || m.IsTrack != track) return Results.NotFound();
        if (m.Status != "pending") return Text("Уже решено", 409);
        (m.Status, m.Reject) = reject == null ? ("approved", null) : ("rejected", reject);
        // An approved replacement takes the place of the item it replaces.
        if (reject == null && m.Replaces is { } old) db.MapItems.Remove(old);
        db.Log(track ? JournalTextRule.KindModTrack : JournalTextRule.KindModPoint, c.Me(), m.Title, 0, db.Nick(m.Author));
        if (reject == null) db.Log(track ? JournalTextRule.KindMapTrack : JournalTextRule.KindMapPoint, db.Users[m.Author], m.Title);
        return Results.Ok();
    }

    static IResult Submit(HttpContext c, MapItem m)
    {
        var db = c.D();
        if (m.Replaces is { } r && (!db.MapItems.TryGetValue(r, out var old) || old.Author != m.Author && !c.Staff())) return Text("Заменяемое не найдено", 404);
        if (db.MapItems.Values.Any(x => x.Author == m.Author && x.Status == "pending" && x.IsTrack == m.IsTrack && x.Title == m.Title && x.Lat == m.Lat && x.Lon == m.Lon)) return Text("Такая заявка уже ждёт проверки", 409);
        db.MapItems[m.Id] = m;
        return Results.Ok(new { m.Id, m.Status });
    }

    static List<LivePositionDto> Nearby(HttpContext c, double minLon, double minLat, double maxLon, double maxLat, bool self)
    {
        var (db, me) = (c.D(), c.Me());
        return db.Live.Where(l => (self || l.Key != me.Id) && DateTime.UtcNow - l.Value.At < TimeSpan.FromSeconds(LiveTtlS)
                && l.Value.P.Lat >= minLat && l.Value.P.Lat <= maxLat && l.Value.P.Lon >= minLon && l.Value.P.Lon <= maxLon)
            .Select(l => new LivePositionDto(l.Key, l.Value.P.Lat, l.Value.P.Lon, l.Value.P.SpeedKmh, l.Value.P.Heading, l.Value.P.Role, l.Value.P.IsGhost,
                (int)(DateTime.UtcNow - l.Value.At).TotalSeconds, db.Users.GetValueOrDefault(l.Key)?.Icon)).ToList();
    }

    static void EndHunts(Db db)
    {
        foreach (var h in db.Hunts.Where(h => !h.Over && DateTime.UtcNow - h.At > TimeSpan.FromMinutes(HuntMinutes)))
        {
            h.Over = true;
            if (db.Users.TryGetValue(h.Fox, out var fox)) db.Log(JournalTextRule.KindHuntEscaped, fox, "ушёл от погони", 0, db.Nick(h.Hunter));
        }
    }

    static void MapMap(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        api.MapPost("map/points", (MapPointSubmitRequest r, HttpContext c) =>
            string.IsNullOrWhiteSpace(r.Kind) || !CaptureTrackRules.IsValidCoord(r.Lat, r.Lon) ? Text("Нужны вид и координаты точки", 400)
            : Submit(c, new MapItem { Author = c.Me().Id, Kind = r.Kind.Trim(), Title = r.Title?.Trim() ?? "", Description = r.Description?.Trim() ?? "", Lat = r.Lat, Lon = r.Lon, Replaces = r.ReplacesId }));
        api.MapGet("map/points/mine", (HttpContext c) => c.D().MapItems.Values.Where(m => !m.IsTrack && m.Author == c.Me().Id).OrderByDescending(m => m.At).Select(c.D().PDto).ToList());
        api.MapGet("map/points/moderation", (HttpContext c) => c.Staff() ? Results.Ok(c.D().MapItems.Values.Where(m => !m.IsTrack && m.Status == "pending").OrderBy(m => m.At).Select(c.D().PDto).ToList()) : No());
        api.MapPost("map/points/{id:guid}/approve", (Guid id, HttpContext c) => Decide(c, id, false, null));
        api.MapPost("map/points/{id:guid}/reject", (Guid id, MapPointRejectRequest r, HttpContext c) => Decide(c, id, false, r.Reason ?? ""));
        api.MapPost("map/tracks", (MapTrackSubmitRequest r, HttpContext c) =>
            (r.Points?.Count ?? 0) < 2 || string.IsNullOrWhiteSpace(r.Title) ? Text("Нужны название и хотя бы две точки", 400)
            : Submit(c, new MapItem { IsTrack = true, Author = c.Me().Id, Title = r.Title.Trim(), Description = r.Description?.Trim() ?? "", Lat = r.Points[0].Lat, Lon = r.Points[0].Lon, Track = r.Points, Replaces = r.ReplacesId }));
        api.MapGet("map/tracks/mine", (HttpContext c) => c.D().MapItems.Values.Where(m => m.IsTrack && m.Author == c.Me().Id).OrderByDescending(m => m.At).Select(c.D().TDto).ToList());
        api.MapGet("map/tracks/moderation", (HttpContext c) => c.Staff() ? Results.Ok(c.D().MapItems.Values.Where(m => m.IsTrack && m.Status == "pending").OrderBy(m => m.At).Select(c.D().TDto).ToList()) : No());
        pub.MapGet("map/tracks/{id:guid}/points", (Guid id, HttpContext c) =>
            c.D().MapItems.TryGetValue(id, out var m) && m.IsTrack && (m.Status == "approved" || m.Author == c.Me()?.Id || c.Staff()) ? Results.Ok(m.Track) : Results.NotFound());
        api.MapPost("map/tracks/{id:guid}/approve", (Guid id, HttpContext c) => Decide(c, id, true, null));
        api.MapPost("map/tracks/{id:guid}/reject", (Guid id, MapTrackRejectRequest r, HttpContext c) => Decide(c, id, true, r.Reason ?? ""));
        foreach (var kind in new[] { "points", "tracks" })
            api.MapDelete($"map/{kind}/{{id:guid}}", (Guid id, HttpContext c) =>
                c.D().MapItems.TryGetValue(id, out var m) && m.IsTrack == (kind == "tracks") && (m.Author == c.Me().Id || c.Staff()) ? Ok(() => c.D().MapItems.Remove(id)) : Results.NotFound());

        api.MapPost("points", (CreateUserPointRequest r, HttpContext c) =>
        {
            if (string.IsNullOrWhiteSpace(r.Kind) || !CaptureTrackRules.IsValidCoord(r.Lat, r.Lon)) return Text("Нужны вид и координаты точки", 400);
            var p = new UserPointDto(Guid.NewGuid(), r.Kind.Trim(), r.Title?.Trim(), r.Description?.Trim(), r.Lat, r.Lon, DateTime.UtcNow);
            (c.D().Points[p.Id], c.D().PointOwner[p.Id]) = (p, c.Me().Id);
            return Results.Ok(p);
        });
        api.MapGet("points/mine", (HttpContext c) => c.D().Points.Values.Where(p => c.D().PointOwner[p.Id] == c.Me().Id).OrderByDescending(p => p.CreatedAt).ToList());
        api.MapDelete("points/{id:guid}", (Guid id, HttpContext c) =>
            c.D().PointOwner.TryGetValue(id, out var o) && o == c.Me().Id ? Ok(() => { c.D().Points.Remove(id); c.D().PointOwner.Remove(id); }) : Results.NotFound());

        // ---- live riders ----
        api.MapPost("live/ping", (LivePingRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!CaptureTrackRules.IsValidCoord(r.Lat, r.Lon)) return Text("Плохие координаты", 400);
            db.Live[u.Id] = (r, DateTime.UtcNow);
            EndHunts(db);
            // A hunter who comes within reach of a live fox catches it.
            foreach (var h in db.Hunts.Where(h => !h.Over && h.Hunter == u.Id && db.Live.TryGetValue(h.Fox, out var f)
                && DateTime.UtcNow - f.At < TimeSpan.FromSeconds(LiveTtlS) && ArtifactRules.DistanceM(r.Lat, r.Lon, f.P.Lat, f.P.Lon) <= CatchM))
            {
                (h.Over, h.Caught) = (true, true);
                db.Log(JournalTextRule.KindHuntCaught, u, "поймал", 0, db.Nick(h.Fox));
            }
            return Results.Ok(new LivePingResponse("ok", LiveTtlS));
        });
        api.MapPost("live/nearby", (LiveNearbyRequest r, HttpContext c) => Nearby(c, r.MinLon, r.MinLat, r.MaxLon, r.MaxLat, r.IncludeSelf));
        api.MapGet("live/nearby", (string bbox, bool? includeSelf, HttpContext c) =>
        {
            var b = bbox.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return b.Length == 4 ? Results.Ok(Nearby(c, b[0], b[1], b[2], b[3], includeSelf == true)) : Text("bbox: minLon,minLat,maxLon,maxLat", 400);
        });
        api.MapPost("live/stop", (HttpContext c) =>
        {
            var db = c.D();
            if (db.Live.Remove(c.Me().Id)) db.Log(JournalTextRule.KindLiveEnd, c.Me(), "ушёл со связи");
            return Results.Ok();
        });
        api.MapPost("live/went-live", (int? role, HttpContext c) => Ok(() => c.D().Log(JournalTextRule.KindLiveStart, c.Me(), "вышел на связь", role ?? 0)));
        pub.MapGet("live/rider/{id:guid}", (Guid id, HttpContext c) =>
        {
            var db = c.D();
            if (!db.Users.TryGetValue(id, out var u)) return Results.NotFound();
            var l = db.Live.TryGetValue(id, out var x) ? x : default;
            return Results.Ok(new LiveRiderInfoDto(u.Id, u.Nick, u.Avatar, l.P?.Role ?? 0, l.P == null ? -1 : (int)(DateTime.UtcNow - l.At).TotalSeconds, l.P?.SpeedKmh));
        });
        api.MapPost("live/subscribe", (LiveSubscribeRequest r, HttpContext c) => c.D().Users.ContainsKey(r.TargetUserId) && r.TargetUserId != c.Me().Id ? Ok(() => c.Me().Subs.Add(r.TargetUserId)) : Results.NotFound());
        api.MapPost("live/unsubscribe", (LiveSubscribeRequest r, HttpContext c) => Ok(() => c.Me().Subs.Remove(r.TargetUserId)));
        api.MapGet("live/subscriptions", (HttpContext c) =>
        {
            var db = c.D();
            return c.Me().Subs.Where(db.Users.ContainsKey).Select(id => new LiveSubscriptionDto(id, db.Nick(id), db.Users[id].Avatar,
                db.Live.TryGetValue(id, out var l) && DateTime.UtcNow - l.At < TimeSpan.FromSeconds(LiveTtlS))).ToList();
        });
        api.MapPost("live/hunt/select", (HuntSelectRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            EndHunts(db);
            if (r.FoxUserId == u.Id) return Results.Ok(new HuntSelectResponse("self", null, null));
            if (!db.Live.TryGetValue(r.FoxUserId, out var fox) || DateTime.UtcNow - fox.At > TimeSpan.FromSeconds(LiveTtlS)) return Results.Ok(new HuntSelectResponse("fox_not_live", null, null));
            if (fox.P.Role != (int)LiveRole.Fox) return Results.Ok(new HuntSelectResponse("not_fox", null, null));
            double? dist = db.Live.TryGetValue(u.Id, out var me) ? ArtifactRules.DistanceM(me.P.Lat, me.P.Lon, fox.P.Lat, fox.P.Lon) : null;
            if (db.Hunts.FirstOrDefault(h => !h.Over && h.Hunter == u.Id && h.Fox == r.FoxUserId) is { } open) return Results.Ok(new HuntSelectResponse("already_active", open.Id, dist));
            // The hunt starts within HuntStartM of the fox (the app says so); a hunter off the air is too far.
            if (dist is not <= HuntStartM) return Results.Ok(new HuntSelectResponse("too_far", null, dist));
            var h = new Hunt { Hunter = u.Id, Fox = r.FoxUserId };
            db.Hunts.Add(h);
            return Results.Ok(new HuntSelectResponse("created", h.Id, dist));
        });
        api.MapPost("live/hunt/cancel", (HuntCancelRequest r, HttpContext c) =>
            c.D().Hunts.FirstOrDefault(h => h.Id == r.HuntId && (h.Hunter == c.Me().Id || h.Fox == c.Me().Id) && !h.Over) is { } h ? Ok(() => h.Over = true) : Results.NotFound());
        api.MapGet("live/hunt/mine", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            EndHunts(db);
            var open = db.Hunts.Where(h => !h.Over).ToList();
            ActiveHuntDto Dto(Hunt h, bool hunter) => new(h.Id, hunter ? "hunter" : "fox", hunter ? h.Fox : h.Hunter, db.Nick(hunter ? h.Fox : h.Hunter), h.At,
                open.Count(x => x.Fox == h.Fox), db.Live.TryGetValue(h.Hunter, out var a) && db.Live.TryGetValue(h.Fox, out var b) ? ArtifactRules.DistanceM(a.P.Lat, a.P.Lon, b.P.Lat, b.P.Lon) : null);
            return new MyHuntsResponse(open.Where(h => h.Hunter == u.Id).Select(h => Dto(h, true)).ToList(), open.Where(h => h.Fox == u.Id).Select(h => Dto(h, false)).ToList());
        });
        pub.MapGet("leaderboard/{kind}", (string kind, string? period, int? take, Guid? node, HttpContext c) =>
        {
            var (db, me) = (c.D(), c.Me());
            EndHunts(db);
            var from = period switch { "day" => DateTime.UtcNow.AddDays(-1), "week" => DateTime.UtcNow.AddDays(-7), "month" => DateTime.UtcNow.AddMonths(-1), "half" => DateTime.UtcNow.AddMonths(-6), "year" => DateTime.UtcNow.AddYears(-1), _ => DateTime.MinValue };
            var path = node is { } n && db.Geo.TryGetValue(n, out var g) && g.Level > 0 ? g.Path : null;
            bool fox = kind == "fox";
            // Foxes score for escapes, hunters for catches; the node keeps riders whose home lies under it.
            var rows = db.Hunts.Where(h => h.Over && h.At >= from).GroupBy(h => fox ? h.Fox : h.Hunter)
                .Where(x => db.Users.TryGetValue(x.Key, out var u) && (path == null || db.MeDto(u).HomeRegionPath?.StartsWith(path) == true))
                .Select(x => (Id: x.Key, Hunts: x.Count(), Caught: x.Count(h => h.Caught), Esc: x.Count(h => !h.Caught)))
                .OrderByDescending(x => fox ? x.Esc : x.Caught).ThenBy(x => x.Hunts)
                .Select((x, i) => new LeaderboardRow(i + 1, x.Id, db.Nick(x.Id), fox ? x.Esc : x.Caught, x.Hunts, x.Caught, fox ? x.Esc : null, x.Id == me?.Id)).ToList();
            var mine = rows.FirstOrDefault(r => r.IsMe);
            return new LeaderboardResponse(kind, period ?? "all", rows.Take(Math.Clamp(take ?? 50, 1, 200)).ToList(), mine, rows.Count);
        });
    }
}
