// STAND-IN backend (see Program.cs): geo tree, communities and their chats, favorites, direct messages.
using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR;

namespace EucAppProject.Backend;

public static partial class Api
{
    static GeoNodeDto GeoDto(this Db db, Geo g)
    {
        var below = db.Geo.Values.Where(x => x == g || x.Path.StartsWith(g.Level == 0 ? "" : g.Path + " / ")).Select(x => x.Id).ToHashSet();
        var comms = db.Communities.Values.Count(k => k.Geo is { } n && below.Contains(n));
        return new(g.Id, g.Name, g.Type, g.Level, db.Geo.Values.Any(x => x.Parent == g.Id), g.Path,
            db.Communities.Values.Any(k => k.Geo == g.Id), comms, comms);
    }

    static string RoleIn(this Db db, Community k, User u) => k.Roles.GetValueOrDefault(u.Id) ?? "member";
    static bool CanModerate(this Db db, Community k, User u) => u.Role == "supervisor" || k.Roles.ContainsKey(u.Id);

    static int Unread(this Db db, Community k, User u) =>
        db.Msgs.Count(m => m.Community == k.Id && !m.Deleted && m.User != u.Id && m.Id > k.Reads.GetValueOrDefault(u.Id));

    static CommunityDto KDto(this Db db, Community k, User? u) => new(k.Id, k.Geo, k.Title, k.CreatedBy, u != null && db.CanModerate(k, u),
        u == null ? null : db.RoleIn(k, u), u == null ? 0 : db.Unread(k, u), k.Scope, k.Model);

    static Community NewCommunity(this Db db, string title, string scope, Guid? geo, Guid? model, User? by)
    {
        var k = new Community { Title = title, Scope = scope, Geo = geo, Model = model, CreatedBy = by?.Id };
        k.Topics.Add(new TopicDto(Guid.NewGuid(), "Общее", 0, true));
        if (by != null) { k.Roles[by.Id] = "owner"; k.Members.Add(by.Id); }
        db.Communities[k.Id] = k;
        return k;
    }

    static ReactionSummary[] Reacts(Msg m, Guid? viewer) =>
        m.Reactions.Where(r => r.Value.Count > 0).Select(r => new ReactionSummary(r.Key, r.Value.Count, viewer is { } v && r.Value.Contains(v))).ToArray();

    static MessageDto MDto(this Db db, Msg m, Guid? viewer)
    {
        var reply = m.ReplyTo is { } r ? db.Msgs.FirstOrDefault(x => x.Id == r) : null;
        return new(m.Id, m.Topic, m.User, db.Nick(m.User), m.Deleted ? "" : m.Text, m.At, m.Deleted, m.Edited, m.ReplyTo,
            reply == null ? null : TextPreview.Of(reply.Text), reply == null ? null : db.Nick(reply.User), m.FwdNick, m.Pinned, Reacts(m, viewer), m.Mod);
    }

    static DmMessageDto DDto(this Db db, Dm d, Msg m, Guid? viewer)
    {
        var reply = m.ReplyTo is { } r ? d.Msgs.FirstOrDefault(x => x.Id == r) : null;
        return new(m.Id, d.Id, m.User, db.Nick(m.User), m.Deleted ? "" : m.Text, m.At, m.Deleted, m.Edited, m.ReplyTo,
            reply == null ? null : TextPreview.Of(reply.Text), reply == null ? null : db.Nick(reply.User), Reacts(m, viewer));
    }

    static IEnumerable<Msg> Visible(Dm d, Guid u) => d.Msgs.Where(m => DmHideRules.Visible(m.Id, d.Cleared.GetValueOrDefault(u), d.HiddenOf(u)));

    static DmConversationDto ConvDto(this Db db, Dm d, User me)
    {
        var o = db.Users.GetValueOrDefault(d.Other(me.Id));
        var last = Visible(d, me.Id).LastOrDefault(m => !m.Deleted);
        return new(d.Id, d.Other(me.Id), o?.Nick, o?.Avatar, last?.Text, last?.At,
            Visible(d, me.Id).Count(m => !m.Deleted && m.User != me.Id && m.Id > d.Read.GetValueOrDefault(me.Id)),
            d.Msgs.LastOrDefault()?.Id ?? 0, d.Cleared.GetValueOrDefault(me.Id));
    }

    // Stands in for the server's moderation model, which checks every community message: here a message
    // with a link in it waits for staff review ("manual_review"), any other passes (no status, read as "ok").
    static readonly System.Text.RegularExpressions.Regex Link = new(@"https?://\S+|www\.\S+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    static void Toggle(Msg m, string emoji, Guid u)
    {
        var set = m.Reactions.TryGetValue(emoji, out var s) ? s : m.Reactions[emoji] = new();
        if (!set.Remove(u)) set.Add(u);
    }

    static void MapChat(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        pub.MapGet("geo/root", (HttpContext c) => c.D() is var db ? db.GeoDto(db.Geo.Values.First(g => g.Parent == null)) : null);
        pub.MapGet("geo/children/{id:guid}", (Guid id, HttpContext c) => c.D() is var db ? db.Geo.Values.Where(g => g.Parent == id).OrderBy(g => g.Name).Select(db.GeoDto).ToList() : null);
        pub.MapGet("geo/search", (string? q, Guid? under, HttpContext c) =>
        {
            var db = c.D();
            var top = under is { } u && db.Geo.TryGetValue(u, out var g) && g.Level > 0 ? g.Path + " / " : "";
            return db.Geo.Values.Where(x => x.Level > 0 && x.Name.Contains((q ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && x.Path.StartsWith(top))
                .OrderBy(x => x.Level).ThenBy(x => x.Name).Take(50).Select(db.GeoDto).ToList();
        });

        pub.MapGet("communities/by-node/{id:guid}", (Guid id, HttpContext c) =>
            c.D().Communities.Values.FirstOrDefault(k => k.Geo == id) is { } k ? Results.Ok(c.D().KDto(k, c.Me())) : Results.NotFound());
        api.MapPost("communities", (CreateCommunityRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (!db.Geo.ContainsKey(r.GeoNodeId)) return Results.NotFound();
            if (db.Communities.Values.Any(k => k.Geo == r.GeoNodeId)) return Text("Сообщество уже есть", 409);
            var title = string.IsNullOrWhiteSpace(r.Title) ? db.Geo[r.GeoNodeId].Name : r.Title.Trim();
            db.Log(JournalTextRule.KindCommunity, c.Me(), title);
            return Results.Ok(db.KDto(db.NewCommunity(title, "geo", r.GeoNodeId, null, c.Me()), c.Me()));
        });
        pub.MapPost("wheels/models/{id:guid}/community", (Guid id, HttpContext c) =>
        {
            var db = c.D();
            var m = db.Makers.SelectMany(x => x.Models).FirstOrDefault(x => x.Id == id);
            if (m == null) return Results.NotFound();
            var k = db.Communities.Values.FirstOrDefault(k => k.Model == id) ?? db.NewCommunity(m.ManufacturerName + " " + m.Name, "model", null, id, null);
            return Results.Ok(db.KDto(k, c.Me()));
        });
        api.MapPost("support/community", (HttpContext c) =>
        {
            var db = c.D();
            var k = db.Communities.Values.FirstOrDefault(k => k.Scope == "support") ?? db.NewCommunity("Техподдержка", "support", null, null, null);
            return db.KDto(k, c.Me());
        });
        pub.MapGet("communities/{id:guid}/topics", (Guid id, HttpContext c) => c.D().Communities.TryGetValue(id, out var k) ? Results.Ok(k.Topics) : Results.NotFound());
        api.MapGet("communities/mine", (HttpContext c) => c.D() is var db ? db.Communities.Values.Where(k => k.Members.Contains(c.Me().Id)).Select(k => db.KDto(k, c.Me())).ToList() : null);
        api.MapGet("communities/{id:guid}", (Guid id, HttpContext c) => c.D().Communities.TryGetValue(id, out var k) ? Results.Ok(c.D().KDto(k, c.Me())) : Results.NotFound());
        pub.MapGet("communities/{id:guid}/messages", (Guid id, int? limit, Guid? topicId, long? beforeId, long? afterId, HttpContext c) =>
        {
            var db = c.D();
            if (!db.Communities.ContainsKey(id)) return Results.NotFound();
            var q = db.Msgs.Where(m => m.Community == id && !m.Deleted && (topicId == null || m.Topic == topicId) && (beforeId == null || m.Id < beforeId) && (afterId == null || m.Id > afterId));
            var n = Math.Clamp(limit ?? 50, 1, 200);
            var page = afterId != null && beforeId == null ? q.Take(n) : q.TakeLast(n);
            return Results.Ok(page.Select(m => db.MDto(m, c.Me()?.Id)).ToList());
        });
        api.MapPost("communities/{id:guid}/messages", async (Guid id, SendMessageRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Communities.TryGetValue(id, out var k)) return Results.NotFound();
            var fwd = r.ForwardedFromId is { } f ? db.Msgs.FirstOrDefault(m => m.Id == f) : null;
            var text = (r.Text ?? "").Trim();
            if (text.Length == 0 && fwd == null) return Text("Пустое сообщение", 400);
            var m = new Msg { Id = db.Next(), Community = id, Topic = r.TopicId ?? k.Topics[0].Id, User = u.Id, Text = fwd != null && text.Length == 0 ? fwd.Text : text, ReplyTo = r.ReplyToId, FwdNick = fwd == null ? null : db.Nick(fwd.User) };
            if (Link.IsMatch(m.Text)) m.Mod = "manual_review";
            db.Msgs.Add(m);
            k.Members.Add(u.Id);
            k.Reads[u.Id] = m.Id;
            // A message line names the group in Text and quotes the message in Preview (JournalTextRule.MessageLine).
            db.Log(k.Scope == "model" ? JournalTextRule.KindMsgWheel : k.Scope == "support" ? JournalTextRule.KindMsgSupport : JournalTextRule.KindMsgGeo, u, k.Title, preview: TextPreview.Of(m.Text));
            await db.Hub.Clients.Group("c:" + id).SendAsync("GroupMessage", id, db.MDto(m, null));
            return Results.Ok(db.MDto(m, u.Id));
        });
        api.MapPut("communities/{id:guid}/messages/{mid:long}", async (Guid id, long mid, EditMessageRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var m = db.Msgs.FirstOrDefault(m => m.Id == mid && m.Community == id && !m.Deleted);
            if (m == null) return Results.NotFound();
            if (m.User != u.Id) return No();
            if (string.IsNullOrWhiteSpace(r.Text)) return Text("Пустое сообщение", 400);
            (m.Text, m.Edited) = (r.Text.Trim(), true);
            await db.Hub.Clients.Group("c:" + id).SendAsync("GroupEdited", id, db.MDto(m, null));
            return Results.Ok(db.MDto(m, u.Id));
        });
        api.MapDelete("communities/{id:guid}/messages/{mid:long}", async (Guid id, long mid, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var m = db.Msgs.FirstOrDefault(m => m.Id == mid && m.Community == id);
            if (m == null) return Results.NotFound();
            if (m.User != u.Id && !db.CanModerate(db.Communities[id], u)) return No();
            m.Deleted = true;
            await db.Hub.Clients.Group("c:" + id).SendAsync("GroupDeleted", id, mid);
            return Results.Ok();
        });
        api.MapPost("communities/{id:guid}/messages/{mid:long}/reactions", async (Guid id, long mid, ReactionRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var m = db.Msgs.FirstOrDefault(m => m.Id == mid && m.Community == id && !m.Deleted);
            if (m == null || string.IsNullOrWhiteSpace(r.Emoji)) return Results.NotFound();
            Toggle(m, r.Emoji, u.Id);
            await db.Hub.Clients.Group("c:" + id).SendAsync("GroupReaction", id, mid, Reacts(m, null));
            return Results.Ok(Reacts(m, u.Id).ToList());
        });
        api.MapPost("communities/{id:guid}/messages/{mid:long}/pin", async (Guid id, long mid, bool pin, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var m = db.Msgs.FirstOrDefault(m => m.Id == mid && m.Community == id && !m.Deleted);
            if (m == null) return Results.NotFound();
            if (!db.CanModerate(db.Communities[id], u)) return No();
            m.Pinned = pin;
            await db.Hub.Clients.Group("c:" + id).SendAsync("GroupEdited", id, db.MDto(m, null));
            return Results.Ok();
        });
        api.MapPost("communities/{id:guid}/read", (Guid id, MarkReadRequest r, HttpContext c) =>
        {
            if (!c.D().Communities.TryGetValue(id, out var k)) return Results.NotFound();
            k.Reads[c.Me().Id] = Math.Max(k.Reads.GetValueOrDefault(c.Me().Id), r.LastReadMessageId);
            return Results.Ok();
        });
        api.MapGet("communities/{id:guid}/unread", (Guid id, HttpContext c) => c.D().Communities.TryGetValue(id, out var k)
            ? Results.Ok(new UnreadResponse(c.D().Unread(k, c.Me()), k.Reads.GetValueOrDefault(c.Me().Id))) : Results.NotFound());
        api.MapGet("communities/{id:guid}/roles", (Guid id, HttpContext c) => c.D().Communities.TryGetValue(id, out var k)
            ? Results.Ok(k.Roles.Select(r => new RoleMemberDto(r.Key, c.D().Nick(r.Key), r.Value)).OrderBy(r => r.Role != "owner").ToList()) : Results.NotFound());
        api.MapPost("communities/{id:guid}/roles", (Guid id, SetRoleRequest r, HttpContext c) => SetRole(c, id, r.UserId, r.Role));
        api.MapPost("communities/{id:guid}/roles-by-nick", (Guid id, SetRoleByNickRequest r, HttpContext c) =>
            c.D().ByNick(r.Nickname) is { } t ? SetRole(c, id, t.Id, r.Role) : Text("Нет такого пилота", 404));
        api.MapPost("communities/{id:guid}/transfer-owner", (Guid id, SetRoleRequest r, HttpContext c) => SetRole(c, id, r.UserId, "owner"));
        api.MapGet("communities/search", (string q, int? limit, Guid? communityId, HttpContext c) =>
        {
            var db = c.D();
            return db.Msgs.Where(m => !m.Deleted && (communityId == null || m.Community == communityId) && m.Text.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(m => m.Id).Take(Math.Clamp(limit ?? 30, 1, 100))
                .Select(m => new MessageSearchResult(m.Id, m.Community, m.Topic, db.Communities[m.Community].Title, db.Nick(m.User), m.Text, m.At)).ToList();
        });
        api.MapGet("favorites", (HttpContext c) =>
        {
            var db = c.D();
            return db.Communities.Values.Where(k => k.Favs.ContainsKey(c.Me().Id)).Select(k => new FavoriteDto(k.Id, k.Title, k.Favs[c.Me().Id],
                k.Geo is { } g && db.Geo.TryGetValue(g, out var n) ? n.Path : "", db.Unread(k, c.Me()))).ToList();
        });
        api.MapPost("favorites", (AddFavoriteRequest r, HttpContext c) => c.D().Communities.TryGetValue(r.CommunityId, out var k) ? Ok(() => k.Favs[c.Me().Id] = r.Source) : Results.NotFound());
        api.MapDelete("favorites/{id:guid}", (Guid id, HttpContext c) => c.D().Communities.TryGetValue(id, out var k) ? Ok(() => k.Favs.Remove(c.Me().Id)) : Results.NotFound());

        // ---- direct messages ----
        api.MapGet("dm", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            return db.Dms.Values.Where(d => d.Has(u.Id) && DmHideRules.Listed(d.Removed.Contains(u.Id), d.Cleared.GetValueOrDefault(u.Id), Visible(d, u.Id).LastOrDefault()?.Id))
                .Select(d => db.ConvDto(d, u)).OrderByDescending(x => x.LastAt).ToList();
        });
        api.MapPost("dm/start", (StartDmRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (r.OtherUserId == u.Id) return Text("Нельзя писать себе", 400);
            if (!db.Users.ContainsKey(r.OtherUserId)) return Results.NotFound();
            var d = db.Dms.Values.FirstOrDefault(d => d.Has(u.Id) && d.Has(r.OtherUserId));
            if (d == null) { d = new Dm { A = u.Id, B = r.OtherUserId }; db.Dms[d.Id] = d; }
            d.Removed.Remove(u.Id);
            return Results.Ok(db.ConvDto(d, u));
        });
        api.MapGet("dm/unread-total", (HttpContext c) => c.D().Dms.Values.Where(d => d.Has(c.Me().Id)).Sum(d => c.D().ConvDto(d, c.Me()).UnreadCount));
        api.MapGet("dm/{id:guid}/messages", (Guid id, int? take, long? beforeId, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Dms.TryGetValue(id, out var d) || !d.Has(u.Id)) return Text("Беседа не найдена", 404);
            return Results.Ok(Visible(d, u.Id).Where(m => beforeId == null || m.Id < beforeId).TakeLast(Math.Clamp(take ?? 50, 1, 200)).Select(m => db.DDto(d, m, u.Id)).ToList());
        });
        api.MapPost("dm/{id:guid}/messages", async (Guid id, SendDmRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Dms.TryGetValue(id, out var d) || !d.Has(u.Id)) return Text("Беседа не найдена", 404);
            if (string.IsNullOrWhiteSpace(r.Text)) return Text("Пустое сообщение", 400);
            var m = new Msg { Id = db.Next(), User = u.Id, Text = r.Text.Trim(), ReplyTo = r.ReplyToId };
            d.Msgs.Add(m);
            d.Read[u.Id] = m.Id;
            d.Removed.Clear();
            await db.Hub.Clients.Group("d:" + id).SendAsync("DmMessage", id, db.DDto(d, m, null));
            return Results.Ok(db.DDto(d, m, u.Id));
        });
        api.MapPut("dm/{id:guid}/messages/{mid:long}", async (Guid id, long mid, EditDmRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var (d, m) = DmMsg(db, id, mid, u);
            if (m == null || m.Deleted) return Results.NotFound();
            if (m.User != u.Id) return No();
            if (string.IsNullOrWhiteSpace(r.Text)) return Text("Пустое сообщение", 400);
            (m.Text, m.Edited) = (r.Text.Trim(), true);
            await db.Hub.Clients.Group("d:" + id).SendAsync("DmEdited", id, db.DDto(d, m, null));
            return Results.Ok(db.DDto(d, m, u.Id));
        });
        api.MapDelete("dm/{id:guid}/messages/{mid:long}", async (Guid id, long mid, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var (d, m) = DmMsg(db, id, mid, u);
            if (m == null) return Results.NotFound();
            if (m.User != u.Id) return No();
            m.Deleted = true;
            await db.Hub.Clients.Group("d:" + id).SendAsync("DmDeleted", id, mid);
            return Results.Ok();
        });
        api.MapPost("dm/{id:guid}/clear", (Guid id, DmClearRequest r, HttpContext c) => Hide(c, id, r.UpTo, false));
        api.MapPost("dm/{id:guid}/remove", (Guid id, DmClearRequest r, HttpContext c) => Hide(c, id, r.UpTo, true));
        api.MapPost("dm/{id:guid}/messages/delete", async (Guid id, DmDeleteManyRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Dms.TryGetValue(id, out var d) || !d.Has(u.Id)) return Results.NotFound();
            if ((r.Ids?.Length ?? 0) > DmHideRules.MaxBatch) return Text(DmHideRules.TooMany, 400);
            var (mine, others) = DmHideRules.Split(r.Ids.Select(i => d.Msgs.FirstOrDefault(m => m.Id == i) is { } m ? (i, m.User == u.Id, m.Deleted) : (i, false, true)));
            foreach (var i in mine) { d.Msgs.First(m => m.Id == i).Deleted = true; await db.Hub.Clients.Group("d:" + id).SendAsync("DmDeleted", id, i); }
            d.HiddenOf(u.Id).UnionWith(others);
            return Results.Ok(new DmDeleteManyResult(mine.ToArray(), others.ToArray()));
        });
        api.MapPost("dm/{id:guid}/messages/{mid:long}/reactions", async (Guid id, long mid, ReactionRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var (d, m) = DmMsg(db, id, mid, u);
            if (m == null || m.Deleted || string.IsNullOrWhiteSpace(r.Emoji)) return Results.NotFound();
            Toggle(m, r.Emoji, u.Id);
            await db.Hub.Clients.Group("d:" + id).SendAsync("DmReaction", id, mid, Reacts(m, null));
            return Results.Ok(Reacts(m, u.Id).ToList());
        });
        api.MapGet("dm/{id:guid}/state", (Guid id, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Dms.TryGetValue(id, out var d) || !d.Has(u.Id)) return Results.NotFound();
            var o = db.Users.GetValueOrDefault(d.Other(u.Id));
            return Results.Ok(new DmStateDto(d.Read.GetValueOrDefault(u.Id), d.Read.GetValueOrDefault(d.Other(u.Id)), o?.Seen, o?.Online == true, d.Cleared.GetValueOrDefault(u.Id)));
        });
        api.MapPost("dm/{id:guid}/read", async (Guid id, DmMarkReadRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!db.Dms.TryGetValue(id, out var d) || !d.Has(u.Id)) return Results.NotFound();
            d.Read[u.Id] = Math.Max(d.Read.GetValueOrDefault(u.Id), r.LastReadMessageId);
            await db.Hub.Clients.Group("d:" + id).SendAsync("DmRead", id, u.Id, d.Read[u.Id]);
            return Results.Ok();
        });
    }

    static (Dm d, Msg? m) DmMsg(Db db, Guid id, long mid, User u) =>
        db.Dms.TryGetValue(id, out var d) && d.Has(u.Id) ? (d, d.Msgs.FirstOrDefault(m => m.Id == mid)) : (null!, null);

    static IResult Hide(HttpContext c, Guid id, long? upTo, bool remove)
    {
        var (db, u) = (c.D(), c.Me());
        if (!db.Dms.TryGetValue(id, out var d) || !d.Has(u.Id)) return Results.NotFound();
        var to = Math.Max(d.Cleared.GetValueOrDefault(u.Id), upTo ?? d.Msgs.LastOrDefault()?.Id ?? 0);
        d.Cleared[u.Id] = to;
        if (remove) d.Removed.Add(u.Id);
        return Results.Ok(new DmClearResult(to));
    }

    static IResult SetRole(HttpContext c, Guid id, Guid user, string? role)
    {
        var (db, u) = (c.D(), c.Me());
        if (!db.Communities.TryGetValue(id, out var k)) return Results.NotFound();
        if (k.Roles.GetValueOrDefault(u.Id) != "owner" && u.Role != "supervisor") return No();
        if (!db.Users.ContainsKey(user)) return Text("Нет такого пилота", 404);
        if (role == "owner")
        {
            foreach (var o in k.Roles.Where(r => r.Value == "owner").Select(r => r.Key).ToList()) k.Roles[o] = "moderator";
            k.Roles[user] = "owner";
        }
        else if (role == "moderator") { if (k.Roles.GetValueOrDefault(user) == "owner") return Text("Сначала передайте владение", 400); k.Roles[user] = "moderator"; }
        else if (k.Roles.GetValueOrDefault(user) != "owner") k.Roles.Remove(user);
        else return Text("Владельца не снять — передайте владение", 400);
        k.Members.Add(user);
        return Results.Ok();
    }
}
