// STAND-IN backend (see Program.cs): wallet and stones, looks (color, icons) and clans, by the shared rules.
using EucAppProject.Shared;

namespace EucAppProject.Backend;

public static partial class Api
{
    static WalletSettings Ws => WalletSettings.Default;

    static List<Stone> Held(Db db, User u) => db.Stones.Where(s => s.Owner == u.Id && s.SpentAt == null).ToList();
    static long Total(Db db, User u) => u.SmallCents + Held(db, u).Sum(s => s.Points * 100L);

    /// <summary>Capture points turn into small coins at the wallet's rate (points per coin).</summary>
    static void Earn(Db db, User u, double m2)
    {
        long Cents() => Ws.CaptureRate > 0 ? (long)(u.CapPts / (double)Ws.CaptureRate * 100) : 0;
        var before = Cents();
        u.CapPts += CapturePointsRules.NewPoints(m2);
        if (Cents() > before) { u.SmallCents += Cents() - before; u.History.Add(new WalletEntryDto("capture", Cents() - before, DateTime.UtcNow)); }
    }

    /// <summary>Pays a price-list item with small coins and stones by WalletRules.Plan; "ok" or a problem code.</summary>
    static string Pay(Db db, User u, string item, int? seen, List<long>? stones, bool exact, bool dry = false)
    {
        if (!Ws.Enabled) return "off";
        var price = Ws.Price(WalletRules.ItemKey(item));
        if (seen is { } p && p != price) return "price_changed";
        var held = Held(db, u);
        if (stones != null && stones.Any(id => held.All(s => s.Id != id))) return "bad_stones";
        var plan = WalletRules.Plan(Total(db, u), held.Select(s => new WalletRules.Stone(s.Id, s.Level, s.Points, s.Found)).ToList(), WalletRules.CentsOfCoins(price), stones, !exact);
        if (!plan.Ok) return "short";
        if (dry) return "ok";
        foreach (var s in plan.Stones) { var st = held.First(x => x.Id == s.Id); (st.SpentAt, st.SpentOn) = (DateTime.UtcNow, item); }
        u.SmallCents += plan.ChangeCents - plan.SmallCents;
        u.History.Add(new WalletEntryDto("buy", -plan.PriceCents, DateTime.UtcNow, Item: item));
        db.Log(JournalTextRule.KindCoinBuy, u, item, price);
        return "ok";
    }

    static WalletPayResponse PayDto(Db db, User u, string st, string? text = null) => new(st, text ?? WalletRules.ProblemText(st), Total(db, u));

    static WalletStoneDto StoneDto(Db db, Stone s, User me) => s.Owner == me.Id
        ? new(s.Id, s.Level, s.Points, s.Found, s.SpentAt == null, s.From != null, s.From is { } f ? db.Nick(f) : null, s.SpentAt, s.SpentOn)
        : new(s.Id, s.Level, s.Points, s.Found, false, false, db.Nick(s.Owner), s.GiftAt);

    static List<string> NearColors(Db db, User u)
    {
        var mine = db.Pieces.Where(p => p.Owner == u.Id).ToList();
        return db.Pieces.Where(p => p.Owner != u.Id && mine.Any(m => Km(m.Lat, m.Lon, p.Lat, p.Lon) <= Ws.ColorNearKm))
            .Select(p => db.Users.GetValueOrDefault(p.Owner)?.Color).OfType<string>().Distinct().ToList();
    }

    /// <summary>A look is kept under its price kind; the app reads "color" for a colour and anything else as an icon.</summary>
    static string LookKind(Look l) => l.Kind.Contains("color") ? "color" : "icon";
    static LookRequestDto LookDto(Look l) => new(l.Id, LookKind(l), l.Color, l.Pixels, l.Status, l.Reason, l.At, l.Decided, l.Charged, l.Price);
    static Look? Pending(Db db, User u, string kind, Guid? clan = null) => db.Looks.LastOrDefault(l => l.Status == "pending" && l.Kind == kind && (clan == null ? l.User == u.Id && l.Clan == null : l.Clan == clan));

    /// <summary>A custom look waits for staff; the coins go only when it is approved.</summary>
    static string Ask(Db db, User u, string kind, Guid? clan, string color, string pixels, LookRequestBody r)
    {
        if (Pending(db, u, kind, clan) != null) return ColorPalette.StPending;
        if (db.Looks.Count(l => l.User == u.Id && DateTime.UtcNow - l.At < TimeSpan.FromDays(1)) >= ColorPalette.RequestsPerDay) return ColorPalette.StLimit;
        if (Pay(db, u, kind, r.Price, r.Stones, r.Exact, dry: true) is var st && st != "ok") return st;
        db.Looks.Add(new Look { Id = db.Next(), User = u.Id, Clan = clan, Kind = kind, Color = color, Pixels = pixels, Price = Ws.Price(kind), Stones = r.Stones, Exact = r.Exact });
        return "ok";
    }
    sealed record LookRequestBody(int? Price, List<long>? Stones, bool Exact);

    static void MapStore(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        api.MapGet("wallet", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var mine = db.Stones.Where(s => s.Owner == u.Id || s.From == u.Id).Select(s => StoneDto(db, s, u)).OrderByDescending(s => s.FoundAt).ToList();
            return new WalletDto(Ws.Enabled, Total(db, u), u.SmallCents, mine, db.Stones.Where(s => s.Finder == u.Id).Select(s => StoneDto(db, s, u)).ToList(),
                u.History.AsEnumerable().Reverse().Take(100).ToList(), u.CapPts, Ws.CaptureRate, Held(db, u).Sum(s => s.Points),
                new Dictionary<string, int>(Ws.Prices), Ws.Shop, Ws.Gifts, Ws.GiftMinAgeDays, Ws.GiftPerDay);
        });
        api.MapPost("wallet/gift", (WalletGiftRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var s = db.Stones.FirstOrDefault(s => s.Id == r.StoneId);
            var peer = db.Users.GetValueOrDefault(r.To);
            var st = GiftRules.Judge(u.Id, r.To, new GiftRules.Facts(u.Created, peer?.Created, db.Stones.Any(x => x.Finder == u.Id), peer != null && db.Stones.Any(x => x.Finder == peer.Id),
                db.Stones.Count(x => x.From == u.Id && x.GiftAt > DateTime.UtcNow.AddDays(-1)), s != null, s?.Owner == u.Id, s?.SpentAt != null, s?.From != null), Ws, DateTime.UtcNow);
            if (st != GiftRules.StOk) return PayDto(db, u, st, GiftRules.Text(st, Ws));
            (s.Owner, s.From, s.GiftAt) = (peer.Id, u.Id, DateTime.UtcNow);
            u.History.Add(new WalletEntryDto("gift_out", -s.Points * 100L, DateTime.UtcNow, s.Level, Peer: peer.Nick));
            peer.History.Add(new WalletEntryDto("gift_in", s.Points * 100L, DateTime.UtcNow, s.Level, Peer: u.Nick));
            db.Log(JournalTextRule.KindCoinGift, u, ArtifactRules.LevelName(s.Level), s.Points, peer.Nick);
            return PayDto(db, u, st, GiftRules.Text(st, Ws));
        });

        api.MapGet("looks/color", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            return new LookColorDto(Ws.Shop, u.Color, db.Pieces.Any(p => p.Owner == u.Id), NearColors(db, u), ColorPalette.NextChange(u.ColorAt, Ws.ColorChangeDays),
                Pending(db, u, "color_custom") is { } p ? LookDto(p) : null, db.Looks.LastOrDefault(l => l.User == u.Id && l.Clan == null && l.Kind.StartsWith("color") && l.Status != "pending") is { } d ? LookDto(d) : null,
                Ws.Price("color"), Ws.Price("color_custom"), Ws.ColorChangeDays, Ws.ColorNearKm, db.ClanTag(u), true);
        });
        foreach (var custom in new[] { false, true })
            api.MapPost(custom ? "looks/color/custom" : "looks/color", (LookColorRequest r, HttpContext c) =>
            {
                var (db, u) = (c.D(), c.Me());
                if (!Ws.Shop) return PayDto(db, u, "shop_off");
                if (!ColorPalette.CanChange(u.ColorAt, Ws.ColorChangeDays, DateTime.UtcNow)) return PayDto(db, u, ColorPalette.StWait, ColorPalette.StatusText(ColorPalette.StWait));
                if (!custom && !ColorPalette.Contains(r.Hex)) return PayDto(db, u, ColorPalette.StNotPalette, ColorPalette.StatusText(ColorPalette.StNotPalette));
                var ck = ColorPalette.Check(r.Hex, NearColors(db, u), u.Color);
                if (ck != ColorPalette.CkOk) return PayDto(db, u, custom ? ColorPalette.StBad : ColorPalette.StBusy, ColorPalette.CheckText(ck));
                var hex = PlayerColors.Normalize(r.Hex);
                var st = custom ? Ask(db, u, "color_custom", null, hex, "", new(r.Price, r.Stones, r.Exact)) : Pay(db, u, "color", r.Price, r.Stones, r.Exact);
                if (st == "ok" && !custom) (u.Color, u.ColorAt) = (hex, DateTime.UtcNow);
                return PayDto(db, u, st, st == ColorPalette.StPending || st == ColorPalette.StLimit ? ColorPalette.StatusText(st) : null);
            });
        api.MapPost("looks/color/custom/cancel", (HttpContext c) => CancelLook(c, "color_custom", null));
        api.MapGet("looks/icons", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            return new LookIconsDto(Ws.Shop, u.Icon, u.Icons, u.OwnPixels, Pending(db, u, "icon_custom") is { } p ? LookDto(p) : null,
                db.Looks.LastOrDefault(l => l.User == u.Id && l.Kind == "icon_custom" && l.Status != "pending") is { } d ? LookDto(d) : null, Ws.Price("icon"), Ws.Price("icon_custom"), true);
        });
        api.MapPost("looks/icon/buy", (LookIconRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!Ws.Shop) return PayDto(db, u, "shop_off");
            if (!IconCatalog.IsCatalogKey(r.Icon)) return PayDto(db, u, IconCatalog.StUnknown, IconCatalog.StatusText(IconCatalog.StUnknown));
            if (u.Icons.Contains(r.Icon)) return PayDto(db, u, IconCatalog.StOwned, IconCatalog.StatusText(IconCatalog.StOwned));
            var st = Pay(db, u, "icon:" + r.Icon, r.Price, r.Stones, r.Exact);
            if (st == "ok") { u.Icons.Add(r.Icon); u.Icon = r.Icon; }
            return PayDto(db, u, st);
        });
        api.MapPost("looks/icon/use", (LookIconRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!string.IsNullOrEmpty(r.Icon) && !u.Icons.Contains(r.Icon)) return PayDto(db, u, IconCatalog.StNotOwned, IconCatalog.StatusText(IconCatalog.StNotOwned));
            u.Icon = string.IsNullOrEmpty(r.Icon) ? null : r.Icon;
            return PayDto(db, u, "ok");
        });
        api.MapPost("looks/icon/custom", (LookPixelsRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (!Ws.Shop) return PayDto(db, u, "shop_off");
            if (IconPixels.Check(r.Pixels ?? "") is var ck && ck != IconPixels.CkOk) return PayDto(db, u, ColorPalette.StBad, IconPixels.CheckText(ck));
            var st = Ask(db, u, "icon_custom", null, "", r.Pixels, new(r.Price, r.Stones, r.Exact));
            return PayDto(db, u, st, st == ColorPalette.StPending || st == ColorPalette.StLimit ? ColorPalette.StatusText(st) : null);
        });
        api.MapPost("looks/icon/custom/cancel", (HttpContext c) => CancelLook(c, "icon_custom", null));
        api.MapGet("looks/icon/{id:guid}", (Guid id, string key, HttpContext c) =>
            c.D().Users.TryGetValue(id, out var u) && u.OwnPixels.TryGetValue(key, out var px) ? Results.Text(px) : Results.NotFound());

        MapClans(api);
    }

    static IResult CancelLook(HttpContext c, string kind, Guid? clan)
    {
        var (db, u) = (c.D(), c.Me());
        if (Pending(db, u, kind, clan) is not { } l) return Results.Ok(PayDto(db, u, "not_found", ClanRules.NothingPending));
        (l.Status, l.Decided) = ("cancelled", DateTime.UtcNow);
        return Results.Ok(new ClanActionResponse("ok", ClanRules.LookCancelled, Total(db, u), clan));
    }

    /// <summary>Staff decision on a custom look: approval charges the asker and applies it.</summary>
    static string DecideLook(Db db, Look l, bool approve, string reason)
    {
        var u = db.Users.GetValueOrDefault(l.User);
        if (u == null) return "not_found";
        if (approve && Pay(db, u, l.Kind, null, l.Stones, l.Exact) is var st && st != "ok") { approve = false; reason = WalletRules.ProblemText(st); }
        (l.Status, l.Reason, l.Decided, l.Charged) = (approve ? "approved" : "rejected", reason ?? "", DateTime.UtcNow, approve);
        if (!approve) return "ok";
        var clan = l.Clan is { } k ? db.Clans.GetValueOrDefault(k) : null;
        var key = IconCatalog.OwnPrefix + l.Id;
        switch (l.Kind)
        {
            case "color_custom": (u.Color, u.ColorAt) = (l.Color, DateTime.UtcNow); break;
            case "icon_custom": u.OwnPixels[key] = l.Pixels; u.Icons.Add(key); u.Icon = key; break;
            case ClanRules.PColorCustom when clan != null: (clan.Color, clan.ColorAt) = (l.Color, DateTime.UtcNow); break;
            case ClanRules.PEmblemCustom when clan != null: (clan.Emblem, clan.EmblemPixels) = (key, l.Pixels); break;
        }
        return "ok";
    }
}
