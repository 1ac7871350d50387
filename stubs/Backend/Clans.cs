// STAND-IN backend (see Program.cs): clans by ClanRules, paid from the leader's wallet.
using EucAppProject.Shared;

namespace EucAppProject.Backend;

public static partial class Api
{
    static double LandOf(Db db, Guid user) => db.Pieces.Where(p => p.Owner == user).Sum(p => p.M2);
    static List<Clan> ActiveClans(Db db) => db.Clans.Values.Where(k => !k.Dissolved).OrderByDescending(k => k.Members.Keys.Sum(m => LandOf(db, m))).ToList();

    static ClanBriefDto Brief(Db db, Clan k) => new(k.Id, k.Name, k.Tag, k.Color, k.Emblem, k.EmblemPixels, k.Leader, db.Nick(k.Leader), k.Members.Count,
        k.Members.Keys.Sum(m => LandOf(db, m)), ActiveClans(db).IndexOf(k) + 1, k.Dissolved, k.Created);
    static ClanRequestDto ReqDto(Db db, ClanReq r) => new(r.Id, r.Clan, db.Clans[r.Clan].Tag, db.Clans[r.Clan].Name, r.User, db.Nick(r.User), r.Kind, r.At);
    static double PointsOf(Db db, Clan k) => k.Members.Keys.Sum(m => CapturePointsRules.HoldPoints(LandOf(db, m)) + (db.Users.GetValueOrDefault(m) is { } u ? CapturePointsRules.NewPoints(u.NewM2) : 0));
    static int StonesOf(Db db, Clan k) => db.Stones.Count(s => k.Members.ContainsKey(s.Owner) && s.SpentAt == null);

    static ClanActionResponse Act(Db db, User u, string st, Guid? clan = null, string? text = null) => new(st, text ?? ClanRules.Text(st), Total(db, u), clan);

    static void Join(Db db, User u, Clan k)
    {
        if (u.Clan is { } old && db.Clans.TryGetValue(old, out var o)) o.Members.Remove(u.Id);
        u.Clan = k.Id;
        k.Members[u.Id] = DateTime.UtcNow;
        db.ClanReqs.RemoveAll(r => r.User == u.Id);
        if (k.Community is { } cid && db.Communities.TryGetValue(cid, out var com)) com.Members.Add(u.Id);
        db.Log(JournalTextRule.KindClanJoined, u, k.Tag);
    }

    static void Leave(Db db, Clan k, Guid user)
    {
        k.Members.Remove(user);
        if (db.Users.TryGetValue(user, out var u) && u.Clan == k.Id) u.Clan = null;
    }

    /// <summary>The clan-leader checks every leader action shares.</summary>
    static string? LeaderCheck(Db db, User u, Guid id, out Clan k)
    {
        k = db.Clans.GetValueOrDefault(id)!;
        return k == null ? ClanRules.StNoClan : k.Dissolved ? ClanRules.StDissolved : k.Leader != u.Id ? ClanRules.StNotLeader : null;
    }

    static string? NameCheck(Db db, string name, string tag, Clan? self) =>
        !ClanRules.NameOk(name) ? ClanRules.StBadName : !ClanRules.TagOk(tag) ? ClanRules.StBadTag
        : db.Clans.Values.Any(k => k != self && !k.Dissolved && string.Equals(k.Name, ClanRules.NormName(name), StringComparison.OrdinalIgnoreCase)) ? ClanRules.StNameTaken
        : db.Clans.Values.Any(k => k != self && !k.Dissolved && k.Tag == ClanRules.NormTag(tag)) ? ClanRules.StTagTaken : null;

    static void MapClans(RouteGroupBuilder api)
    {
        api.MapGet("clans/me", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var k = u.Clan is { } id ? db.Clans.GetValueOrDefault(id) : null;
            var reqs = k != null && k.Leader == u.Id ? db.ClanReqs.Where(r => r.Clan == k.Id) : db.ClanReqs.Where(r => r.User == u.Id);
            var prices = Ws.Prices.Where(p => p.Key.StartsWith("clan_")).ToDictionary(p => p.Key, p => p.Value);
            return new ClanMeDto(true, k == null ? null : Brief(db, k), k?.Leader == u.Id, reqs.Select(r => ReqDto(db, r)).ToList(), LandOf(db, u.Id), LandOf(db, u.Id), prices, k?.Community, ClanRules.RenameDays);
        });
        api.MapGet("clans", (string? q, HttpContext c) =>
            ActiveClans(c.D()).Where(k => string.IsNullOrEmpty(q) || k.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || k.Tag.Contains(q, StringComparison.OrdinalIgnoreCase)).Select(k => Brief(c.D(), k)).ToList());
        api.MapGet("clans/top", (HttpContext c) => ActiveClans(c.D()).Select(k => new ClanTopDto(Brief(c.D(), k), PointsOf(c.D(), k), StonesOf(c.D(), k))).OrderByDescending(t => t.Points).ToList());
        api.MapGet("clans/{id:guid}", (Guid id, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Clans.TryGetValue(id, out var k)) return Results.NotFound();
            var lead = k.Leader == u.Id;
            var members = k.Members.Select(m => new ClanMemberDto(m.Key, db.Nick(m.Key), db.Users.GetValueOrDefault(m.Key)?.Wheel ?? "", m.Value, m.Key == k.Leader, LandOf(db, m.Key),
                CapturePointsRules.HoldPoints(LandOf(db, m.Key)))).OrderByDescending(m => m.Leader).ThenByDescending(m => m.PiecesM2).ToList();
            var near = db.Pieces.Where(p => !k.Members.ContainsKey(p.Owner) && db.Pieces.Any(m => k.Members.ContainsKey(m.Owner) && Km(m.Lat, m.Lon, p.Lat, p.Lon) <= Ws.ColorNearKm))
                .Select(p => db.Users.GetValueOrDefault(p.Owner)?.Color).OfType<string>().Distinct().ToList();
            return Results.Ok(new ClanDto(Brief(db, k), members, k.Members.ContainsKey(u.Id), lead, lead ? db.ClanReqs.Where(r => r.Clan == id).Select(r => ReqDto(db, r)).ToList() : [],
                PointsOf(db, k), StonesOf(db, k), k.Renamed, k.Community, db.Looks.Where(l => l.Clan == id).Select(LookDto).ToList(), k.ColorAt, near));
        });
        api.MapPost("clans", (ClanCreateRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (u.Clan != null) return Act(db, u, ClanRules.StInClan);
            if (NameCheck(db, r.Name, r.Tag, null) is { } bad) return Act(db, u, bad);
            var k = new Clan { Name = ClanRules.NormName(r.Name), Tag = ClanRules.NormTag(r.Tag), Leader = u.Id, Color = PlayerColors.Pick(db.Clans.Values.Select(x => x.Color)) };
            if (Pay(db, u, ClanRules.PCreate + ":" + k.Name, r.Price, r.Stones, r.Exact) is var st && st != "ok") return Act(db, u, st);
            db.Clans[k.Id] = k;
            k.Community = db.NewCommunity(ClanRules.Display(k.Tag, k.Name), "clan", null, null, u).Id;
            Join(db, u, k);
            db.Log(JournalTextRule.KindClanCreated, u, k.Tag);
            return Act(db, u, ClanRules.StOk, k.Id);
        });
        api.MapPost("clans/{id:guid}/request", (Guid id, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Clans.TryGetValue(id, out var k)) return Act(db, u, ClanRules.StNoClan);
            if (k.Dissolved) return Act(db, u, ClanRules.StDissolved);
            if (k.Members.ContainsKey(u.Id)) return Act(db, u, ClanRules.StAlreadyIn);
            if (db.Clans.Values.Any(o => !o.Dissolved && o.Leader == u.Id && o.Members.Count > 1)) return Act(db, u, ClanRules.StOtherLeader);
            // An invitation from this clan turns the request into joining.
            if (db.ClanReqs.FirstOrDefault(x => x.Clan == id && x.User == u.Id && x.Kind == "invite") != null) { Join(db, u, k); return Act(db, u, ClanRules.StOk, id, ClanRules.JoinedText(k.Tag, k.Name, null)); }
            if (db.ClanReqs.Any(x => x.Clan == id && x.User == u.Id)) return Act(db, u, ClanRules.StPendingExists);
            if (db.ClanReqs.Count(x => x.User == u.Id && x.Kind == "request") >= ClanRules.MaxPendingRequests) return Act(db, u, ClanRules.StTooMany);
            db.ClanReqs.Add(new ClanReq { Id = db.Next(), Clan = id, User = u.Id });
            return Act(db, u, ClanRules.StOk, id, ClanRules.RequestSentText(k.Tag, k.Name, null));
        });
        api.MapPost("clans/{id:guid}/invite", (Guid id, ClanUserRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
            if (!db.Users.ContainsKey(r.UserId)) return Act(db, u, ClanRules.StNoUser);
            if (r.UserId == u.Id) return Act(db, u, ClanRules.StSelf);
            if (k.Members.ContainsKey(r.UserId)) return Act(db, u, ClanRules.StAlreadyMember);
            if (db.ClanReqs.Any(x => x.Clan == id && x.User == r.UserId)) return Act(db, u, ClanRules.StPendingExists);
            db.ClanReqs.Add(new ClanReq { Id = db.Next(), Clan = id, User = r.UserId, Kind = "invite" });
            return Act(db, u, ClanRules.StInvited, id);
        });
        foreach (var verb in new[] { "accept", "decline", "cancel" })
            api.MapPost($"clans/requests/{{rid:long}}/{verb}", (long rid, HttpContext c) =>
            {
                var (db, u) = (c.D(), c.Me());
                var r = db.ClanReqs.FirstOrDefault(x => x.Id == rid);
                var k = r == null ? null : db.Clans.GetValueOrDefault(r.Clan);
                // Requests are answered by the leader and cancelled by the asker; invitations the other way round.
                bool asker = r != null && (r.Kind == "request" ? r.User == u.Id : k?.Leader == u.Id);
                if (r == null || k == null || (verb == "cancel" ? !asker : asker || (r.Kind == "request" ? k.Leader != u.Id : r.User != u.Id))) return Act(db, u, ClanRules.StNoRequest);
                db.ClanReqs.Remove(r);
                if (verb == "accept" && db.Users.TryGetValue(r.User, out var who)) Join(db, who, k);
                return Act(db, u, ClanRules.StOk, k.Id);
            });
        api.MapPost("clans/leave", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (u.Clan is not { } id || !db.Clans.TryGetValue(id, out var k)) return Act(db, u, ClanRules.StNoClan);
            if (k.Leader == u.Id && k.Members.Count > 1) return Act(db, u, ClanRules.StLeaderStays);
            Leave(db, k, u.Id);
            if (k.Members.Count == 0) k.Dissolved = true;
            db.Log(JournalTextRule.KindClanLeft, u, k.Tag);
            return Act(db, u, ClanRules.StOk, id);
        });
        api.MapPost("clans/{id:guid}/kick", (Guid id, ClanUserRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
            if (r.UserId == u.Id) return Act(db, u, ClanRules.StSelf);
            if (!k.Members.ContainsKey(r.UserId)) return Act(db, u, ClanRules.StNotMember);
            Leave(db, k, r.UserId);
            db.Log(JournalTextRule.KindClanKicked, u, k.Tag, 0, db.Nick(r.UserId));
            return Act(db, u, ClanRules.StOk, id);
        });
        api.MapPost("clans/{id:guid}/leader", (Guid id, ClanUserRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
            if (r.UserId == u.Id) return Act(db, u, ClanRules.StSelf);
            if (!k.Members.ContainsKey(r.UserId)) return Act(db, u, ClanRules.StNotMember);
            k.Leader = r.UserId;
            db.Log(JournalTextRule.KindClanLeader, db.Users[r.UserId], k.Tag);
            return Act(db, u, ClanRules.StOk, id);
        });
        api.MapPost("clans/{id:guid}/rename", (Guid id, ClanRenameRequest r, HttpContext c) => Rename(c, id, r, false));
        api.MapPost("admin/clans/{id:guid}/rename", (Guid id, ClanRenameRequest r, HttpContext c) => c.Staff() ? Results.Ok(Rename(c, id, r, true)) : No());
        foreach (var custom in new[] { false, true })
            api.MapPost(custom ? "clans/{id:guid}/color/custom" : "clans/{id:guid}/color", (Guid id, LookColorRequest r, HttpContext c) =>
            {
                var (db, u) = (c.D(), c.Me());
                if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
                if (!ColorPalette.CanChange(k.ColorAt, Ws.ColorChangeDays, DateTime.UtcNow)) return Act(db, u, ColorPalette.StWait, id, ColorPalette.StatusText(ColorPalette.StWait));
                if (!custom && !ColorPalette.Contains(r.Hex)) return Act(db, u, ColorPalette.StNotPalette, id, ColorPalette.StatusText(ColorPalette.StNotPalette));
                var ck = ColorPalette.Check(r.Hex, db.Clans.Values.Where(o => o != k && !o.Dissolved).Select(o => o.Color), k.Color);
                if (ck != ColorPalette.CkOk) return Act(db, u, custom ? ColorPalette.StBad : ColorPalette.StBusy, id, ColorPalette.CheckText(ck));
                var hex = PlayerColors.Normalize(r.Hex);
                if (custom) return Ask(db, u, ClanRules.PColorCustom, id, hex, "", new(r.Price, r.Stones, r.Exact)) is var s1 && s1 == "ok" ? Act(db, u, s1, id, ClanRules.ColorSent)
                    : Act(db, u, s1, id, s1 == ColorPalette.StPending ? ClanRules.ColorPending : null);
                if (Pay(db, u, ClanRules.PColor, r.Price, r.Stones, r.Exact) is var st && st != "ok") return Act(db, u, st, id);
                (k.Color, k.ColorAt) = (hex, DateTime.UtcNow);
                db.Log(JournalTextRule.KindClanColor, u, k.Tag);
                return Act(db, u, st, id, ClanRules.ColorDone);
            });
        api.MapPost("clans/{id:guid}/color/custom/cancel", (Guid id, HttpContext c) => CancelLook(c, ClanRules.PColorCustom, id));
        api.MapPost("clans/{id:guid}/emblem", (Guid id, LookIconRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
            if (string.IsNullOrEmpty(r.Icon)) { (k.Emblem, k.EmblemPixels) = (null, ""); return Act(db, u, ClanRules.StOk, id, ClanRules.EmblemNone); }
            if (!IconCatalog.IsCatalogKey(r.Icon)) return Act(db, u, IconCatalog.StUnknown, id, IconCatalog.StatusText(IconCatalog.StUnknown));
            if (k.Emblem == r.Icon) return Act(db, u, ClanRules.StSameName, id, ClanRules.EmblemSame);
            if (Pay(db, u, ClanRules.PEmblem, r.Price, r.Stones, r.Exact) is var st && st != "ok") return Act(db, u, st, id);
            (k.Emblem, k.EmblemPixels) = (r.Icon, "");
            db.Log(JournalTextRule.KindClanEmblem, u, k.Tag);
            return Act(db, u, st, id, ClanRules.EmblemDone);
        });
        api.MapPost("clans/{id:guid}/emblem/custom", (Guid id, LookPixelsRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
            if (IconPixels.Check(r.Pixels ?? "") is var ck && ck != IconPixels.CkOk) return Act(db, u, ColorPalette.StBad, id, IconPixels.CheckText(ck));
            var st = Ask(db, u, ClanRules.PEmblemCustom, id, "", r.Pixels, new(r.Price, r.Stones, r.Exact));
            return Act(db, u, st, id, st == "ok" ? ClanRules.EmblemSent : st == ColorPalette.StPending ? ClanRules.EmblemPending : null);
        });
        api.MapPost("clans/{id:guid}/emblem/custom/cancel", (Guid id, HttpContext c) => CancelLook(c, ClanRules.PEmblemCustom, id));
        api.MapPost("clans/{id:guid}/dissolve", (Guid id, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (LeaderCheck(db, u, id, out var k) is { } bad) return Act(db, u, bad);
            foreach (var m in k.Members.Keys.ToList()) Leave(db, k, m);
            k.Dissolved = true;
            db.ClanReqs.RemoveAll(r => r.Clan == id);
            db.Log(JournalTextRule.KindClanDissolved, u, k.Tag);
            return Act(db, u, ClanRules.StOk, id);
        });
    }

    static ClanActionResponse Rename(HttpContext c, Guid id, ClanRenameRequest r, bool staff)
    {
        var (db, u) = (c.D(), c.Me());
        var bad = staff ? (db.Clans.TryGetValue(id, out var k) ? null : ClanRules.StNoClan) : LeaderCheck(db, u, id, out k);
        if (bad != null) return Act(db, u, bad);
        if (ClanRules.NormName(r.Name) == k.Name && ClanRules.NormTag(r.Tag) == k.Tag) return Act(db, u, ClanRules.StSameName, id);
        if (!staff && !ClanRules.CanRename(k.Renamed, DateTime.UtcNow)) return Act(db, u, ClanRules.StWaitRename, id);
        if (NameCheck(db, r.Name, r.Tag, k) is { } no) return Act(db, u, no, id);
        if (!staff && Pay(db, u, ClanRules.PRename + ":" + ClanRules.NormName(r.Name), r.Price, r.Stones, r.Exact) is var st && st != "ok") return Act(db, u, st, id);
        (k.Name, k.Tag) = (ClanRules.NormName(r.Name), ClanRules.NormTag(r.Tag));
        if (k.Community is { } cid && db.Communities.TryGetValue(cid, out var com)) com.Title = ClanRules.Display(k.Tag, k.Name);
        if (!staff) k.Renamed = DateTime.UtcNow;
        db.Log(JournalTextRule.KindClanRenamed, u, k.Tag);
        return Act(db, u, ClanRules.StOk, id, ClanRules.Renamed(k.Tag, k.Name));
    }
}
