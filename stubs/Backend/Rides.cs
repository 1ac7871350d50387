// STAND-IN backend (see Program.cs): cloud rides and their points, published logs, wheel ride stats, skill.
using EucAppProject.Shared;

namespace EucAppProject.Backend;

public static partial class Api
{
    const int RideLimit = 1000, LogLimit = 50;

    static float DistKm(IReadOnlyList<RidePointDto> p)
    {
        double km = 0;
        for (int i = 1; i < p.Count; i++) km += Km(p[i - 1].Lat, p[i - 1].Lon, p[i].Lat, p[i].Lon);
        return (float)km;
    }

    static RideSummaryDto RSum(Ride r) => new(r.Id, r.Title, r.Finished, r.Started, r.Points.Count, DistKm(r.Points), r.Points.LastOrDefault()?.Ts, r.Share != null);

    static RideDetailDto RDetail(Ride r)
    {
        var km = DistKm(r.Points);
        var s = r.Points.Count > 1 ? (int)(r.Points[^1].Ts - r.Points[0].Ts).TotalSeconds : 0;
        return new(r.Id, r.Title, r.Finished, r.Started, r.Points.Count, km, s, s > 0 ? (float)(km / s * 3600) : null, r.Points.Max(p => p.Speed));
    }

    static Ride? MyRide(this HttpContext c, Guid id) => c.D().Rides.TryGetValue(id, out var r) && (r.Owner == c.Me().Id || c.Me().Role == "supervisor") ? r : null;
    static string Root(this HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static void MapRides(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        api.MapPost("rides", (CreateRideRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var n = db.Rides.Values.Count(x => x.Owner == u.Id);
            if (n >= RideLimit) return Results.Json(new RideLimitInfo("rides", n, RideLimit), statusCode: 409);
            var ride = new Ride { Owner = u.Id, Title = string.IsNullOrWhiteSpace(r.Title) ? $"Поездка {DateTime.UtcNow:dd.MM.yyyy HH:mm}" : r.Title.Trim() };
            db.Rides[ride.Id] = ride;
            return Results.Ok(new CreateRideResponse(ride.Id, ride.Started));
        });
        api.MapGet("rides", (HttpContext c) => c.D().Rides.Values.Where(r => r.Owner == c.Me().Id).OrderByDescending(r => r.Started).Select(RSum).ToList());
        api.MapGet("rides/{id:guid}", (Guid id, HttpContext c) => c.MyRide(id) is { } r ? Results.Ok(RDetail(r)) : Results.NotFound());
        api.MapPatch("rides/{id:guid}", (Guid id, RenameRideRequest r, HttpContext c) =>
            c.MyRide(id) is not { } ride ? Results.NotFound() : string.IsNullOrWhiteSpace(r.Title) ? Text("Пустое название", 400) : Ok(() => ride.Title = r.Title.Trim()));
        api.MapDelete("rides/{id:guid}", (Guid id, HttpContext c) => c.MyRide(id) is { } r ? Ok(() => c.D().Rides.Remove(r.Id)) : Results.NotFound());
        api.MapPost("rides/{id:guid}/finish", (Guid id, HttpContext c) => c.MyRide(id) is { } r ? Ok(() => r.Finished = true) : Results.NotFound());
        api.MapPost("rides/{id:guid}/points", (Guid id, AppendPointsRequest r, HttpContext c) =>
        {
            if (c.MyRide(id) is not { } ride) return Results.NotFound();
            var have = ride.Points.Select(p => p.Seq).ToHashSet();
            var add = (r.Points ?? []).Where(p => have.Add(p.Seq)).ToList();
            ride.Points.AddRange(add);
            ride.Points.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            return Results.Ok(new AppendPointsResponse(add.Count, ride.Points.LastOrDefault()?.Seq ?? -1));
        });
        api.MapGet("rides/{id:guid}/points", (Guid id, int? afterSeq, HttpContext c) =>
            c.MyRide(id) is { } r ? Results.Ok(r.Points.Where(p => p.Seq > (afterSeq ?? -1)).ToList()) : Results.NotFound());
        api.MapDelete("rides/{id:guid}/points", (Guid id, int fromSeq, HttpContext c) =>
            c.MyRide(id) is { } r ? Results.Ok(new TrimResponse(r.Points.RemoveAll(p => p.Seq >= fromSeq))) : Results.NotFound());
        api.MapPut("rides/{id:guid}/points", (Guid id, ReplacePointsRequest r, HttpContext c) =>
        {
            if (c.MyRide(id) is not { } ride) return Results.NotFound();
            ride.Points = (r.Points ?? []).Select((p, i) => p with { Seq = i }).ToList();
            return Results.Ok(new ReplacePointsResponse(ride.Points.Count));
        });
        api.MapPost("rides/{id:guid}/points/{seq:int}/marker", (Guid id, int seq, SetPointMarkerRequest r, HttpContext c) =>
        {
            if (c.MyRide(id) is not { } ride) return Results.NotFound();
            var i = ride.Points.FindIndex(p => p.Seq == seq);
            if (i < 0) return Results.NotFound();
            ride.Points[i] = ride.Points[i] with { Marker = string.IsNullOrWhiteSpace(r.Marker) ? null : r.Marker };
            return Results.Ok();
        });
        api.MapPost("rides/{id:guid}/points/insert-marker", (Guid id, InsertMarkerPointRequest r, HttpContext c) =>
        {
            if (c.MyRide(id) is not { } ride) return Results.NotFound();
            // The new point takes AfterSeq+1; the later points move one seq up.
            ride.Points = ride.Points.Select(p => p.Seq > r.AfterSeq ? p with { Seq = p.Seq + 1 } : p).ToList();
            ride.Points.Add(new RidePointDto(r.AfterSeq + 1, r.Lat, r.Lon, null, null, r.Ts, null, r.Marker));
            ride.Points.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            return Results.Ok();
        });
        api.MapPost("rides/{id:guid}/share", (Guid id, HttpContext c) =>
        {
            if (c.MyRide(id) is not { } r) return Results.NotFound();
            var created = r.Share == null;
            r.Share ??= Guid.NewGuid().ToString("N")[..12];
            return Results.Ok(new ShareLinkResponse(r.Share, c.Root() + "/api/t/" + r.Share, created));
        });
        api.MapDelete("rides/{id:guid}/share", (Guid id, HttpContext c) => c.MyRide(id) is { } r ? Ok(() => r.Share = null) : Results.NotFound());

        api.MapPost("ridelogs", (PublishRideLogRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var n = db.RideLogs.Values.Count(l => l.Owner == u.Id);
            if (n >= LogLimit) return Results.Json(new RideLimitInfo("ridelogs", n, LogLimit), statusCode: 409);
            if (r.DataGz is not { Length: > 0 }) return Text("Пустой лог", 400);
            var t = Guid.NewGuid().ToString("N")[..12];
            db.RideLogs[t] = (u.Id, r, DateTime.UtcNow);
            return Results.Ok(new PublishRideLogResponse(t, c.Root() + "/api/p/" + t, db.RideLogs[t].At));
        });
        api.MapGet("ridelogs", (HttpContext c) => c.D().RideLogs.Where(l => l.Value.Owner == c.Me().Id).OrderByDescending(l => l.Value.At)
            .Select(l => new PublishedRideLogDto(l.Key, l.Value.Req.Title, l.Value.At, c.Root() + "/api/p/" + l.Key, l.Value.Req.DataGz.Length)).ToList());
        api.MapDelete("ridelogs/{token}", (string token, HttpContext c) =>
            c.D().RideLogs.TryGetValue(token, out var l) && l.Owner == c.Me().Id ? Ok(() => c.D().RideLogs.Remove(token)) : Results.NotFound());

        api.MapPost("rides/wheel-stats", (WheelRideStatsBatchRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if ((r.Rides?.Count ?? 0) > WheelRideStatsRule.MaxBatchRides || (r.Remove?.Count ?? 0) > WheelRideStatsRule.MaxBatchRemove) return Text("Слишком большая пачка", 400);
            int ok = 0, bad = 0;
            foreach (var x in r.Rides ?? [])
            {
                if (WheelRideStatsRule.CheckRide(x, DateTimeOffset.UtcNow) != null) { bad++; continue; }
                db.WheelStats.RemoveAll(s => s.User == u.Id && s.R.RideUid == x.RideUid);
                db.WheelStats.Add((u.Id, x with { Wheel = WheelRideStatsRule.CleanWheel(x.Wheel) }));
                ok++;
            }
            var removed = db.WheelStats.RemoveAll(s => s.User == u.Id && (r.Remove ?? []).Contains(s.R.RideUid));
            return Results.Ok(new WheelRideStatsBatchResponse(ok, bad, removed));
        });
        pub.MapGet("rides/wheel-stats/board", (string? metric, string? period, string? region, int? take, HttpContext c) =>
        {
            var (db, me) = (c.D(), c.Me());
            var (m, p) = (WheelRideStatsRule.NormalizeMetric(metric), WheelRideStatsRule.NormalizePeriod(period));
            var from = p switch { WheelRideStatsRule.PeriodWeek => DateTimeOffset.UtcNow.AddDays(-7), WheelRideStatsRule.PeriodMonth => DateTimeOffset.UtcNow.AddMonths(-1), WheelRideStatsRule.PeriodYear => DateTimeOffset.UtcNow.AddYears(-1), _ => DateTimeOffset.MinValue };
            var rows = db.WheelStats.Where(s => s.R.StartedAt >= from && db.Users.TryGetValue(s.User, out var u) && (u.StatsPublic || s.User == me?.Id)).GroupBy(s => s.User)
                .Select(g => (U: g.Key, D: (long)g.Sum(s => s.R.DistM), W: (long)g.Sum(s => s.R.Wh), T: (long)g.Sum(s => s.R.MovingS), N: g.Count(), Wheel: g.OrderBy(s => s.R.StartedAt).Last().R.Wheel ?? ""))
                .OrderByDescending(x => m == WheelRideStatsRule.MetricEnergy ? x.W : m == WheelRideStatsRule.MetricTime ? x.T : x.D)
                .Select((x, i) => new WheelRideBoardRow(i + 1, x.U, db.Users[x.U] is var u && u.Name.Length > 0 ? u.Name : u.Nick, x.D, x.W, x.T, x.N, x.Wheel, x.U == me?.Id)).ToList();
            return new WheelRideBoardResponse(m, p, region ?? "", [], [], rows.Take(Math.Clamp(take ?? 100, 1, 500)).ToList(), rows.FirstOrDefault(r => r.IsMe), rows.Count, me?.StatsPublic);
        });
        api.MapPut("rides/wheel-stats/visibility", (WheelRideStatsPrefsRequest r, HttpContext c) => new WheelRideStatsPrefsResponse(c.Me().StatsPublic = r.Public));

        api.MapPost("skill/me", (SkillUpload up, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (SkillRules.Check(up) is { } why) return Text(why, 400);
            var last = db.Journal.LastOrDefault(j => j.Kind == JournalTextRule.KindSkillUp && j.Nick == u.Nick);
            var plan = SkillRules.JournalPlan(up, last?.At, last == null ? null : (int)last.Num, u.Created, DateTime.UtcNow);
            if (plan != null) db.Journal.Add(new JournalEntry(DateTime.UtcNow, JournalTextRule.KindSkillUp, u.Nick, "", up.Points, plan));
            (u.Skill, u.SkillAt) = (up, DateTime.UtcNow);
            return Results.Ok(new SkillUploadResult { InBoard = true, Journal = plan != null, JournalAtUtc = plan != null ? DateTime.UtcNow : last?.At, JournalPoints = plan != null ? up.Points : (int?)last?.Num });
        });
        api.MapDelete("skill/me", (HttpContext c) => Ok(() => c.Me().Skill = null));
        pub.MapGet("skill/board", (string? scope, HttpContext c) =>
        {
            var (db, me) = (c.D(), c.Me());
            var s = SkillRules.ScopeOk(scope) ? scope : SkillRules.ScopeRussia;
            // The region board holds the riders of my home country, the district board those of my home city.
            string? Area(User u) => u.Home is { } h && db.Geo.TryGetValue(h, out var g) ? (s == SkillRules.ScopeRegion ? g.Path.Split(" / ")[0] : g.Path) : null;
            var home = me == null ? null : Area(me);
            var riders = db.Users.Values.Where(u => u.Skill != null && DateTime.UtcNow - u.SkillAt < TimeSpan.FromDays(SkillRules.BoardFreshDays)
                && (s == SkillRules.ScopeRussia || home != null && Area(u) == home)).OrderByDescending(u => u.Skill.Points).ToList();
            var rows = riders.Select((u, i) => new SkillBoardRow { Place = i + 1, Points = u.Skill.Points, Level = SkillRules.Level(u.Skill.Points), Me = u == me, UserId = u.Id, Wheel = SkillRules.CleanWheel(u.Skill.Wheel), Name = u.Name.Length > 0 ? u.Name : u.Nick }).ToList();
            var mine = rows.FirstOrDefault(r => r.Me);
            return new SkillBoard { Scope = s, Place = s == SkillRules.ScopeRussia ? null : home, Total = rows.Count, Rows = rows.Take(SkillRules.BoardLimit).ToList(), MyPlace = mine?.Place, MyPoints = mine?.Points,
                NoHome = s != SkillRules.ScopeRussia && home == null, Whole = rows.Count <= SkillRules.BoardLimit, Hidden = s == SkillRules.ScopeDistrict && !SkillRules.DistrictVisible(rows.Count) };
        });
    }
}
