// STAND-IN backend (see Program.cs): staff pages, the journal, the wheels catalogue and drag runs.
using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR;

namespace EucAppProject.Backend;

public static partial class Api
{
    sealed record BroadcastBody(string Title, string Body, bool PostToJournal, bool PostToTelegram, string? Version);

    static AdminUserDto AUser(User u) => new(u.Id, u.Nick, u.Name, u.Email, u.EmailVerified, u.Role, u.Status, u.Created, u.Seen,
        PresenceRule.ActivityFresh(u.ActAt, DateTime.UtcNow) ? u.Activity : null, u.Version, u.Cats, u.Platform);

    static WheelModelDto MDto(WheelModelDetailDto m) => new(m.Id, m.ManufacturerId, m.ManufacturerName, m.Name, m.ReleaseDate, m.ReleaseYear,
        m.PhotoUrl ?? m.Photos.FirstOrDefault(p => p.IsPrimary)?.Url ?? "", m.Summary ?? "", m.IsPublished);

    static (Manufacturer? Maker, int Index) Model(Db db, Guid id)
    {
        foreach (var mk in db.Makers) if (mk.Models.FindIndex(m => m.Id == id) is var i and >= 0) return (mk, i);
        return (null, -1);
    }

    static IResult EditModel(HttpContext c, Guid id, Func<WheelModelDetailDto, WheelModelDetailDto> edit)
    {
        if (!c.Staff()) return No();
        var (mk, i) = Model(c.D(), id);
        if (mk == null) return Results.NotFound();
        return Results.Ok(mk.Models[i] = edit(mk.Models[i]));
    }

    static string? RegionOf(Db db, User u) => u.Home is { } h && db.Geo.TryGetValue(h, out var g) ? g.Path : null;

    static void MapAdmin(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        api.MapGet("admin/users", (string? query, HttpContext c) => c.Staff()
            ? Results.Ok(c.D().Users.Values.Where(u => string.IsNullOrEmpty(query) || (u.Nick + " " + u.Name + " " + u.Email).Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(u => u.Seen).Select(AUser).ToList()) : No());
        api.MapPost("admin/users", (AdminCreateUserRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            // The e-mail is optional (the app's form says so): without it the display name is the login.
            var nick = (string.IsNullOrWhiteSpace(r.Email) ? r.DisplayName : r.Email)?.Trim() ?? "";
            if (nick.Length == 0 || (r.Password ?? "").Length < 6) return Text("Нужны имя или почта и пароль от 6 знаков", 400);
            if (db.ByNick(nick) != null || db.Users.Values.Any(u => string.Equals(u.Email, nick, StringComparison.OrdinalIgnoreCase))) return Text("Такой пилот уже есть", 409);
            var u = db.NewUser(nick, r.Password, r.DisplayName?.Trim() ?? "");
            (u.Email, u.EmailVerified, u.Role, u.Status) = (r.Email?.Trim() ?? "", r.Email is { Length: > 0 }, r.Role ?? "user", r.Status ?? "active");
            return Results.Ok(AUser(u));
        });
        api.MapPut("admin/users/{id:guid}", (Guid id, AdminUpdateUserRequest r, HttpContext c) =>
        {
            if (!c.Staff()) return No();
            if (!c.D().Users.TryGetValue(id, out var u)) return Results.NotFound();
            if (r.NewPassword is { Length: > 0 and < 6 }) return Text("Пароль — от 6 знаков", 400);
            u.Name = r.DisplayName?.Trim() ?? u.Name; u.Email = r.Email?.Trim() ?? u.Email; u.Role = r.Role ?? u.Role; u.Status = r.Status ?? u.Status;
            if (r.NewPassword is { Length: > 0 } p) u.Pass = Hash(p);
            if (r.Categories != null) u.Cats = UserCategories.Clean(r.Categories);
            return Results.Ok(AUser(u));
        });
        api.MapGet("admin/moderation/messages", (string? filter, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            // "violation" lists what staff hid, "manual" what the stand-in's model (Chat.cs, Link) left
            // for review, "all" both.
            var q = db.Msgs.Where(m => filter == "all" ? m.Mod is "violation" or "manual_review" : m.Mod == (filter == "manual" ? "manual_review" : "violation"));
            return Results.Ok(q.Reverse().Select(m => new AdminModMessageDto(m.Id, m.Community, db.Nick(m.User), m.Text, m.At, m.Mod, "", null, null, null, null)).ToList());
        });
        foreach (var (verb, status) in new[] { ("restore", "ok"), ("remove", "violation") })
            api.MapPost($"admin/moderation/messages/{{id:long}}/{verb}", async (long id, HttpContext c) =>
            {
                var db = c.D();
                if (!c.Staff()) return No();
                if (db.Msgs.FirstOrDefault(m => m.Id == id) is not { } m) return Results.NotFound();
                m.Mod = status;
                if (status == "violation") db.Log(JournalTextRule.KindModHidden, c.Me(), TextPreview.Of(m.Text), 0, db.Nick(m.User));
                await db.Hub.Clients.Group("c:" + m.Community).SendAsync("GroupModStatus", m.Community, m.Id, status);
                return Results.Ok();
            });
        api.MapGet("admin/looks", (HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            return Results.Ok(db.Looks.Where(l => l.Status == "pending" && db.Users.ContainsKey(l.User)).Select(l =>
            {
                var (u, k) = (db.Users[l.User], l.Clan is { } id ? db.Clans.GetValueOrDefault(id) : null);
                var near = NearColors(db, u);
                return new AdminLookDto(l.Id, l.User, u.Nick, LookKind(l), l.Color, l.Pixels, l.At, k?.Color ?? u.Color, near,
                    l.Color.Length > 0 ? ColorPalette.Check(l.Color, near, k?.Color ?? u.Color) : IconPixels.Check(l.Pixels), k?.Id, k?.Tag);
            }).ToList());
        });
        foreach (var approve in new[] { true, false })
            api.MapPost(approve ? "admin/looks/{id:long}/approve" : "admin/looks/{id:long}/reject", (long id, AdminLookDecision? r, HttpContext c) =>
            {
                var db = c.D();
                if (!c.Staff()) return No();
                if (db.Looks.FirstOrDefault(l => l.Id == id && l.Status == "pending") is not { } l) return Text("Заявка не найдена", 404);
                return DecideLook(db, l, approve, r?.Reason ?? "") == "ok" ? Results.Ok() : Text("Заявка не найдена", 404);
            });
        api.MapPost("admin/broadcast", async (BroadcastBody r, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            if (string.IsNullOrWhiteSpace(r.Title) || string.IsNullOrWhiteSpace(r.Body)) return Text("Нужны заголовок и текст", 400);
            db.Broadcasts.Add((DateTime.UtcNow, r.Title.Trim(), r.Body.Trim()));
            // A news line carries its title where JournalTextRule reads it (the nick field).
            if (r.PostToJournal) db.Journal.Add(new JournalEntry(DateTime.UtcNow, JournalTextRule.KindNews, r.Title.Trim(), "", 0, r.Body.Trim()));
            await db.Hub.Clients.All.SendAsync("BroadcastNotice", r.Title.Trim(), r.Body.Trim());
            // The stand-in has no push gateway and no Telegram bot: the notice goes over the hub only.
            return Results.Ok(new { PushSent = 0, JournalSaved = r.PostToJournal, TelegramSent = false, TelegramNote = r.PostToTelegram ? "Telegram не подключён" : "" });
        });
        api.MapGet("admin/broadcast/history", (HttpContext c) => c.Staff()
            ? Results.Ok(new { TelegramChatId = (string?)null, Items = c.D().Broadcasts.AsEnumerable().Reverse().Select(b => new { CreatedAt = b.At, b.Title, b.Body, TgPostedAt = (DateTime?)null }).ToList() }) : No());
        api.MapGet("admin/capture/tracks", (string nickname, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            if (db.ByNick(nickname) is not { } u) return Text("Нет такого пилота", 404);
            return Results.Ok(db.Tracks.Values.Where(t => t.Owner == u.Id).OrderByDescending(t => t.Started)
                .Select(t => new AdminTrackDto(t.Id, t.State, t.Pts.Count, t.LengthM, t.Started, t.Updated, t.Closed, t.CreditedAt, t.Credited, t.Loops, t.Device)).ToList());
        });
        api.MapPost("admin/capture/replay", (CaptureReplayRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            if (db.ByNick(r.Nickname) is not { } u) return Text("Нет такого пилота", 404);
            var t = r.TrackId is { } id ? db.Tracks.GetValueOrDefault(id) : db.Tracks.Values.LastOrDefault(x => x.Owner == u.Id);
            if (t == null || t.Owner != u.Id) return Text("Трек не найден", 404);
            var pts = t.Pts.Where(p => p.Seq >= (r.FromSeq ?? 0)).Select(p => new CapturePointDto(p.Lat, p.Lon, p.Ts, p.WheelM, p.WheelTag)).ToList();
            var (ok, no) = Loop(db, u, new CaptureLoopRequest(pts, r.Mode, TrackId: t.Id, RingFound: r.RingFound), true);
            if (ok != null) Credit(t, ok);
            return ok != null ? Results.Ok(new CaptureReplayResponse(t.Id, pts.Count, ok)) : Results.Json(no, statusCode: 422);
        });

        pub.MapGet("journal", (int? hours, int? limit, string? cats, HttpContext c) =>
        {
            var (db, me) = (c.D(), c.Me());
            var h = Math.Clamp(hours ?? 24, 1, 24 * 31);
            var from = DateTime.UtcNow.AddHours(-h);
            var want = cats?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(x => (me != null || !JournalCategories.NeedsSignIn(x)) && (c.Staff() || !JournalCategories.SupervisorOnly(x))).ToHashSet();
            var all = db.Journal.Where(j => j.At >= from).ToList();
            var shown = all.Where(j => JournalCategories.Of(j.Kind) is { } cat && (want == null ? !JournalCategories.NeedsSignIn(cat) : want.Contains(cat)));
            int Count(string kind) => all.Count(j => j.Kind == kind);
            var live = db.Live.Values.Count(l => DateTime.UtcNow - l.At < TimeSpan.FromSeconds(LiveTtlS));
            return new JournalResponse(shown.Reverse().Take(Math.Clamp(limit ?? 150, 1, 1000)).ToList(),
                new JournalSummary(h, all.Count(j => j.Kind.StartsWith("msg_")), Count(JournalTextRule.KindCommunity), Count(JournalTextRule.KindCapture),
                    all.Where(j => j.Kind == JournalTextRule.KindCapture).Sum(j => j.Num), Count(JournalTextRule.KindHuntCaught) + Count(JournalTextRule.KindHuntEscaped),
                    Count(JournalTextRule.KindNewbie), Count(JournalTextRule.KindLiveStart)),
                new JournalOnAir(live, db.Hunts.Where(x => !x.Over).Select(x => x.Fox).Distinct().Count()));
        });

        // ---- wheels catalogue (staff edits) ----
        pub.MapGet("wheels/manufacturers", (HttpContext c) => c.D().Makers.Select(m => m.Dto with { ModelCount = m.Models.Count(x => x.IsPublished || c.Staff()) }).OrderBy(m => m.SortOrder).ThenBy(m => m.Name).ToList());
        api.MapPost("wheels/manufacturers", (ManufacturerCreateRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            if (string.IsNullOrWhiteSpace(r.Name)) return Text("Нужно название", 400);
            if (db.Makers.Any(m => string.Equals(m.Dto.Name, r.Name.Trim(), StringComparison.OrdinalIgnoreCase))) return Text("Такой производитель уже есть", 409);
            var mk = new Manufacturer { Dto = new ManufacturerDto(Guid.NewGuid(), r.Name.Trim(), r.Name.Trim().ToLowerInvariant().Replace(' ', '-'), r.Country ?? "", r.SiteUrl ?? "", "", db.Makers.Count, 0) };
            db.Makers.Add(mk);
            return Results.Created($"/api/wheels/manufacturers/{mk.Dto.Id}", mk.Dto);
        });
        pub.MapGet("wheels/manufacturers/{id:guid}/models", (Guid id, HttpContext c) => c.D().Makers.FirstOrDefault(m => m.Dto.Id == id) is { } mk
            ? Results.Ok(mk.Models.Where(m => m.IsPublished || c.Staff()).Select(MDto).OrderBy(m => m.Name).ToList()) : Results.NotFound());
        api.MapPost("wheels/manufacturers/{id:guid}/models", (Guid id, WheelModelCreateRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            if (db.Makers.FirstOrDefault(m => m.Dto.Id == id) is not { } mk) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(r.Name)) return Text("Нужно название", 400);
            if (mk.Models.Any(m => string.Equals(m.Name, r.Name.Trim(), StringComparison.OrdinalIgnoreCase))) return Text("Такая модель уже есть", 409);
            var m = new WheelModelDetailDto(Guid.NewGuid(), id, mk.Dto.Name, r.Name.Trim(), null, r.ReleaseYear, null, null, true, [], []);
            mk.Models.Add(m);
            db.Log(JournalTextRule.KindWheelModel, c.Me(), mk.Dto.Name + " " + m.Name);
            return Results.Created($"/api/wheels/models/{m.Id}", m);
        });
        pub.MapGet("wheels/models/{id:guid}", (Guid id, HttpContext c) => Model(c.D(), id) is ({ } mk, var i) ? Results.Ok(mk.Models[i]) : Results.NotFound());
        api.MapPut("wheels/models/{id:guid}", (Guid id, WheelModelEditRequest r, HttpContext c) => EditModel(c, id, m =>
            m with { Name = string.IsNullOrWhiteSpace(r.Name) ? m.Name : r.Name.Trim(), ReleaseYear = r.ReleaseYear, Summary = r.Summary, PhotoUrl = r.PhotoUrl, IsPublished = r.IsPublished }));
        api.MapPut("wheels/models/{id:guid}/photos", (Guid id, WheelPhotosSaveRequest r, HttpContext c) => EditModel(c, id, m =>
            m with { Photos = (r.Photos ?? []).Select((p, i) => new WheelPhotoDto(p.Url, p.Caption ?? "", i, p.IsPrimary)).ToList() }));
        api.MapPut("wheels/models/{id:guid}/specs", (Guid id, WheelSpecsSaveRequest r, HttpContext c) => EditModel(c, id, m =>
            m with { Specs = (r.Specs ?? []).Select(s => new WheelSpecDto(s.SpecKey, s.Label, s.Value, s.Unit ?? "", s.SortOrder)).OrderBy(s => s.SortOrder).ToList() }));
        api.MapDelete("wheels/models/{id:guid}", (Guid id, HttpContext c) =>
        {
            if (!c.Staff()) return No();
            var (mk, i) = Model(c.D(), id);
            if (mk == null) return Results.NotFound();
            mk.Models.RemoveAt(i);
            return Results.Ok();
        });

        // ---- drag ----
        string PhoneStatus(Db db, string? phone) => DragPhoneStatus.Norm(db.PhoneStatus.GetValueOrDefault(phone ?? "") ?? "");
        api.MapGet("drag/config", (string? phone, HttpContext c) => new DragConfigDto(DragThresholds.Default, c.D().DragOnlyAllowed, PhoneStatus(c.D(), phone), true, true, true, true));
        api.MapPost("drag/phone-tests", (PhoneTestUploadDto r, HttpContext c) =>
        {
            var db = c.D();
            if (r.Summary == null) return Text("Нет сводки проверки", 400);
            var s = DragRules.Sanitize(r.Summary);
            var (verdict, why) = DragRules.PhoneVerdictOf(s, DragThresholds.Default);
            var t = new PhoneTestSavedDto(db.Next(), (int)verdict, why, PhoneStatus(db, s.PhoneModel), DateTime.UtcNow, s);
            db.PhoneTests.Add((c.Me().Id, t));
            return Results.Ok(t);
        });
        api.MapGet("drag/phone-tests/latest", (string phone, HttpContext c) =>
            c.D().PhoneTests.LastOrDefault(x => x.User == c.Me().Id && x.T.Summary?.PhoneModel == phone) is { T: { } t } ? Results.Ok(t with { PhoneStatus = PhoneStatus(c.D(), phone) }) : Results.NotFound());
        api.MapPost("drag/runs", (DragRunUploadDto r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (r.Metrics == null) return Text("Нет замера", 400);
            var m = DragRules.Sanitize(r.Metrics);
            var phone = db.PhoneTests.LastOrDefault(x => x.User == u.Id && x.T.Summary?.PhoneModel == r.PhoneModel).T;
            var issues = DragRules.Issues(m, DragThresholds.Default, phone == null ? null : (PhoneVerdict)phone.Verdict, PhoneStatus(db, r.PhoneModel), db.DragOnlyAllowed);
            var counted = issues.Count == 0;
            var best = db.DragRuns.Where(x => x.User == u.Id && x.R.Counted && x.R.Discipline == m.Discipline).Select(x => (double?)x.R.TimeSec).Min();
            var pb = counted && (best == null || m.TimeSec < best);
            var run = new DragRunDto(db.Next(), m.Discipline, m.Finished, m.TimeSec, counted, issues, m.ChargePct, r.PhoneModel ?? "", r.WheelBrand ?? "", r.WheelModel ?? "",
                m.SlopePct, m.MaxKmh, m.DistanceM, m.WheelSpreadPct, DateTime.UtcNow, pb, m.TimeSource, r.DragyModel);
            db.DragRuns.Add((u.Id, run, RegionOf(db, u)));
            if (pb) db.Log(best == null ? JournalTextRule.KindDragFirst : JournalTextRule.KindDragPb, u, m.Discipline, m.TimeSec);
            var rows = Board(db, m.Discipline, "", _ => true, u);
            var place = rows.FindIndex(x => x.UserId == u.Id);
            return Results.Ok(new DragRunSavedDto(run.Id, counted, issues, pb, best, place < 0 ? [] : [new DragPlaceDto("all", place + 1, rows.Count)]));
        });
        api.MapGet("drag/runs/mine", (HttpContext c) => c.D().DragRuns.Where(x => x.User == c.Me().Id).Select(x => x.R).Reverse().ToList());
        pub.MapGet("drag/board", (string disc, string? mode, string? key, HttpContext c) =>
        {
            var db = c.D();
            var k = key ?? "";
            var runs = db.DragRuns.Where(x => x.R.Counted && x.R.Discipline == disc).ToList();
            List<DragBoardCrumb> path = [new("", "Все")];
            List<DragBoardChild> kids;
            Func<(Guid User, DragRunDto R, string? Region), bool> keep;
            if (mode == "region")
            {
                // Keys are region paths: countries, then their cities.
                if (k.Length > 0) path.AddRange(k.Split(" / ").Select((_, i) => new DragBoardCrumb(string.Join(" / ", k.Split(" / ").Take(i + 1)), k.Split(" / ")[i])));
                keep = x => k.Length == 0 || x.Region == k || x.Region?.StartsWith(k + " / ") == true;
                kids = runs.Where(keep).Where(x => x.Region?.Length > k.Length).GroupBy(x => (k.Length == 0 ? x.Region : x.Region[(k.Length + 3)..]).Split(" / ")[0])
                    .Select(g => new DragBoardChild(k.Length == 0 ? g.Key : k + " / " + g.Key, g.Key, g.Select(x => x.User).Distinct().Count())).ToList();
            }
            else
            {
                // Keys are a wheel brand, then "brand|model".
                var brand = k.Split('|')[0];
                if (k.Length > 0) path.Add(new(brand, brand));
                if (k.Contains('|')) path.Add(new(k, k.Split('|')[1]));
                keep = x => k.Length == 0 || x.R.WheelBrand == brand && (!k.Contains('|') || x.R.WheelModel == k.Split('|')[1]);
                kids = k.Contains('|') ? [] : runs.Where(keep).GroupBy(x => k.Length == 0 ? x.R.WheelBrand : x.R.WheelModel)
                    .Select(g => new DragBoardChild(k.Length == 0 ? g.Key : brand + "|" + g.Key, g.Key, g.Select(x => x.User).Distinct().Count())).ToList();
            }
            return new DragBoardDto(disc, mode ?? "model", path, kids, Board(db, disc, k, keep, c.Me()), mode == "region" && k.Length == 0 ? runs.Where(x => x.Region == null).Select(x => x.User).Distinct().Count() : 0);
        });
        api.MapGet("admin/drag/phones", (HttpContext c) =>
        {
            var db = c.D();
            if (!c.Staff()) return No();
            var phones = db.PhoneTests.Select(t => t.T.Summary?.PhoneModel ?? "").Concat(db.PhoneStatus.Keys).Where(p => p.Length > 0).Distinct().Select(p =>
            {
                var tests = db.PhoneTests.Where(t => t.T.Summary?.PhoneModel == p).ToList();
                var s = tests.LastOrDefault().T?.Summary;
                return new AdminDragPhoneDto(p, PhoneStatus(db, p), tests.Count, db.DragRuns.Count(x => x.R.PhoneModel == p), s?.GpsHz ?? 0, s?.GpsAccM ?? 0, s?.GpsDupShare ?? 0,
                    s?.WheelSpreadPct ?? 0, s?.HasAccel ?? false, s?.HasBaro ?? false, tests.LastOrDefault().T?.Verdict ?? (int)PhoneVerdict.Unfit);
            }).ToList();
            return Results.Ok(new AdminDragPhonesDto(db.DragOnlyAllowed, phones));
        });
        api.MapPut("admin/drag/phones", (AdminDragPhoneUpdate r, HttpContext c) => c.Staff() ? Ok(() => c.D().PhoneStatus[r.PhoneModel] = DragPhoneStatus.Norm(r.Status)) : No());
        api.MapPut("admin/drag/mode", (AdminDragModeUpdate r, HttpContext c) => c.Staff() ? Ok(() => c.D().DragOnlyAllowed = r.OnlyAllowed) : No());
    }

    /// <summary>Best counted run per rider, fastest first.</summary>
    static List<DragBoardRow> Board(Db db, string disc, string key, Func<(Guid User, DragRunDto R, string? Region), bool> keep, User? me) =>
        db.DragRuns.Where(x => x.R.Counted && x.R.Discipline == disc).Where(keep).GroupBy(x => x.User).Select(g => g.MinBy(x => x.R.TimeSec))
            .OrderBy(x => x.R.TimeSec).Select((x, i) => new DragBoardRow(i + 1, x.User, db.Nick(x.User), x.User == me?.Id, x.R.TimeSec, x.R.WheelBrand, x.R.WheelModel,
                x.R.PhoneModel, x.R.ChargePct, x.Region, x.R.CreatedAt, x.R.TimeSource, x.R.DragyModel)).ToList();
}
