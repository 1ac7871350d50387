// STAND-IN backend (see Program.cs): accounts, profile, people, devices, app logs, support.
using EucAppProject.Shared;

namespace EucAppProject.Backend;

public static partial class Api
{
    static MeResponse2 MeDto(this Db db, User u) => new(u.Id, u.Nick, u.IsAnon, u.Home, u.Home is { } h && db.Geo.TryGetValue(h, out var g) ? g.Path : null,
        u.Wheel, u.Avatar, u.Email, u.EmailVerified, u.Name, u.Gender, u.Role, u.Cats, u.Photos);

    static User NewUser(this Db db, string nick, string pass, string name)
    {
        var u = new User { Nick = nick, Pass = Hash(pass), Name = name, Role = db.Users.Count == 0 ? "supervisor" : "user", Color = PlayerColors.Pick(db.Users.Values.Select(x => x.Color)) };
        db.Users[u.Id] = u;
        db.Log(JournalTextRule.KindNewbie, u, "");
        return u;
    }

    static string SaveFile(this Db db, IFormFile f)
    {
        using var ms = new MemoryStream();
        f.CopyTo(ms);
        var id = Guid.NewGuid();
        db.Files[id] = (ms.ToArray(), f.ContentType ?? "application/octet-stream");
        return "files/" + id; // relative to /api/, as the app resolves it
    }

    static ProfilePhotosResponse PhotosOf(User u) => new(u.Avatar, u.Photos);

    static void MapAuth(RouteGroupBuilder pub, RouteGroupBuilder api)
    {
        pub.MapPost("auth/register", (AuthRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (string.IsNullOrWhiteSpace(r.Nickname) || string.IsNullOrEmpty(r.Password)) return Text("Нужны ник и пароль", 400);
            if (db.ByNick(r.Nickname) != null) return Text("Ник занят", 409);
            return Results.Ok(new AuthResponse(db.NewToken(db.NewUser(r.Nickname.Trim(), r.Password, r.Nickname.Trim()))));
        });
        pub.MapPost("auth/login", (AuthRequest r, HttpContext c) =>
        {
            var db = c.D();
            // The e-mail works as a login too.
            var u = db.ByNick(r.Nickname) ?? db.Users.Values.FirstOrDefault(x => x.Email.Length > 0 && string.Equals(x.Email, r.Nickname?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (u == null || u.Pass != Hash(r.Password ?? "")) return Results.Unauthorized();
            if (u.Status == "blocked") return Text("Аккаунт заблокирован", 403);
            return Results.Ok(new AuthResponse(db.NewToken(u)));
        });
        pub.MapPost("auth/register-email", (RegisterEmailRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (string.IsNullOrWhiteSpace(r.Email) || !r.Email.Contains('@') || (r.Password ?? "").Length < 6) return Text("Нужны почта и пароль от 6 знаков", 400);
            if (db.Users.Values.Any(x => string.Equals(x.Email, r.Email.Trim(), StringComparison.OrdinalIgnoreCase))) return Text("Эта почта уже зарегистрирована", 409);
            var u = db.NewUser(r.Email.Trim().Split('@')[0] + db.Rnd.Next(100, 999), r.Password, r.DisplayName ?? "");
            u.Email = r.Email.Trim(); u.Gender = r.Gender ?? "";
            SendCode(u);
            return Results.Ok(new RegisterEmailResponse(u.Id, u.Email, true));
        });
        pub.MapPost("auth/resend-code", (ResendCodeRequest r, HttpContext c) =>
            c.D().Users.TryGetValue(r.UserId, out var u) && !u.EmailVerified ? Ok(() => SendCode(u)) : Text("Аккаунт не найден", 404));
        pub.MapPost("auth/verify-email", (VerifyEmailRequest r, HttpContext c) =>
        {
            var db = c.D();
            if (!db.Users.TryGetValue(r.UserId, out var u) || u.Code == null || u.Code != r.Code?.Trim()) return Text("Неверный код", 400);
            u.EmailVerified = true; u.Code = null;
            return Results.Ok(new AuthResponse(db.NewToken(u)));
        });
        pub.MapPost("auth/forgot-password", (ForgotPasswordRequest r, HttpContext c) =>
        {
            if (c.D().Users.Values.FirstOrDefault(x => string.Equals(x.Email, r.Email?.Trim(), StringComparison.OrdinalIgnoreCase)) is { } u) SendCode(u);
            return Results.Ok();
        });
        pub.MapPost("auth/reset-password", (ResetPasswordRequest r, HttpContext c) =>
        {
            var db = c.D();
            var u = db.Users.Values.FirstOrDefault(x => string.Equals(x.Email, r.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (u == null || u.Code == null || u.Code != r.Code?.Trim()) return Text("Неверный код", 400);
            if ((r.NewPassword ?? "").Length < 6) return Text("Пароль — от 6 знаков", 400);
            u.Pass = Hash(r.NewPassword); u.Code = null; u.EmailVerified = true;
            return Results.Ok(new AuthResponse(db.NewToken(u)));
        });
        pub.MapGet("auth/providers", () => new SocialProvidersResponse(["google"]));
        // The stand-in "provider": confirms at once and hands the token back. The account of the provider (named by
        // the host's browser) stays with its rider; a new one gets a fresh account with an automatic name.
        pub.MapGet("auth/{provider}/start", (string provider, string account, HttpContext c) =>
        {
            var db = c.D();
            if (!db.Socials.TryGetValue((provider, account), out var id) || !db.Users.TryGetValue(id, out var u))
            {
                var n = db.Rnd.Next(100000, 999999);
                u = db.NewUser("rider" + n, Convert.ToBase64String(Guid.NewGuid().ToByteArray()), "Райдер " + n);
                u.IsAnon = true;
                db.Socials[(provider, account)] = u.Id;
            }
            return Results.Redirect("eucapp://auth?token=" + Uri.EscapeDataString(db.NewToken(u)));
        });
        api.MapPost("auth/set-credentials", (SetCredentialsRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if ((r.Nickname ?? "").Trim().Length is < 2 or > 32 || (r.Password ?? "").Length < 6) return Text("Ник 2–32 знака, пароль от 6", 400);
            if (db.ByNick(r.Nickname) is { } other && other != u) return Text("Ник занят", 409);
            // The rider's "new rider" journal line names the nickname chosen here, not the account's first stand-in name.
            var i = u.IsAnon ? db.Journal.FindIndex(j => j.Kind == JournalTextRule.KindNewbie && j.Nick == u.Nick) : -1;
            if (i >= 0) db.Journal[i] = db.Journal[i] with { Nick = r.Nickname.Trim() };
            u.Nick = r.Nickname.Trim(); u.Pass = Hash(r.Password); u.Name = r.DisplayName?.Trim() ?? u.Name; u.IsAnon = false;
            return Results.Ok(new SetCredentialsResponse(null, u.Nick, true));
        });
        api.MapPost("auth/reset-password-social", (ResetPasswordSocialRequest r, HttpContext c) =>
        {
            if ((r.NewPassword ?? "").Length < 6) return Text("Пароль — от 6 знаков", 400);
            c.Me().Pass = Hash(r.NewPassword);
            return Results.Ok(new AuthResponse(c.D().NewToken(c.Me())));
        });
        api.MapPost("auth/set-name", (SetNameRequest r, HttpContext c) => SetName(c.Me(), r.Name) ?? Results.Ok(new AuthResponse(c.D().NewToken(c.Me()))));
        api.MapPost("auth/change-password", (ChangePasswordRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (u.Pass != Hash(r.OldPassword ?? "")) return Text("Старый пароль не подходит", 400);
            if ((r.NewPassword ?? "").Length < 6) return Text("Пароль — от 6 знаков", 400);
            u.Pass = Hash(r.NewPassword);
            foreach (var t in db.Tokens.Where(t => t.Value == u.Id).Select(t => t.Key).ToList()) db.Tokens.Remove(t);
            return Results.Ok(new AuthResponse(db.NewToken(u)));
        });

        api.MapGet("me", (HttpContext c) => c.D().MeDto(c.Me()));
        api.MapPut("me", (UpdateProfileRequest r, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (r.HomeNodeId is { } h) { if (!db.Geo.ContainsKey(h)) return Text("Нет такого места", 400); u.Home = h; }
            else if (r.ClearHomeNode) u.Home = null;
            if (r.WheelModel != null) u.Wheel = r.WheelModel.Trim();
            else if (r.ClearWheel) u.Wheel = null;
            return r.DisplayName != null && SetName(u, r.DisplayName) is { } bad ? bad : Results.Ok(db.MeDto(u));
        });
        api.MapGet("me/push-prefs", (HttpContext c) => c.Me().Push with { CanChange = c.Me().Role == "supervisor" });
        api.MapPut("me/push-prefs", (SupervisorPushPrefs p, HttpContext c) =>
            c.Me().Role != "supervisor" ? Text("Только для администраторов", 403) : Ok(() => c.Me().Push = p with { CanChange = true }));

        api.MapPost("profile/activity", (ActivityReport r, HttpContext c) =>
        {
            var u = c.Me();
            u.Activity = PresenceRule.Compose(r.Broadcast, r.Record, r.Capture, r.Wheel);
            (u.ActAt, u.Lang, u.Version, u.Platform) = (DateTime.UtcNow, r.Lang, c.Request.Headers[PresenceRule.VersionHeader].ToString(), c.Request.Headers[PresenceRule.PlatformHeader].ToString());
            return Results.Ok();
        });
        api.MapGet("profile/online-count", (HttpContext c) => new { Count = c.D().Users.Values.Count(u => u.Online) });
        api.MapGet("profile/{id:guid}", (Guid id, HttpContext c) => c.D() is var db && db.Users.TryGetValue(id, out var u)
            ? Results.Ok(new PublicProfileDto(u.Id, u.Nick, u.Avatar, u.Wheel, db.MeDto(u).HomeRegionPath ?? "", u.Created, u.Photos)) : Results.NotFound());
        // The avatar is the main photo of the list: it replaces the main photo, or is added as main when there is none.
        api.MapPost("profile/avatar", (IFormFile file, HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            var url = u.Avatar = db.SaveFile(file);
            var i = u.Photos.FindIndex(p => p.IsMain);
            if (i >= 0) u.Photos[i] = u.Photos[i] with { Url = url, ThumbUrl = url };
            else u.Photos.Insert(0, new UserPhotoDto(Guid.NewGuid(), url, url, true, 0));
            return db.MeDto(u);
        }).DisableAntiforgery();
        api.MapDelete("profile/avatar", (HttpContext c) => Ok(() => c.Me().Avatar = null));
        api.MapDelete("profile", (HttpContext c) =>
        {
            var (db, u) = (c.D(), c.Me());
            if (db.Clans.Values.Any(k => !k.Dissolved && k.Leader == u.Id && k.Members.Count > 1)) return Text("Сначала передайте лидерство в клане", 409);
            if (u.Clan is { } k0 && db.Clans.TryGetValue(k0, out var k)) k.Members.Remove(u.Id);
            db.Users.Remove(u.Id);
            foreach (var t in db.Tokens.Where(t => t.Value == u.Id).Select(t => t.Key).ToList()) db.Tokens.Remove(t);
            return Results.Ok();
        });
        api.MapPost("profile/photos", (IFormFile file, HttpContext c) =>
        {
            var u = c.Me();
            if (!UserPhotoRule.CanAdd(u.Photos.Count)) return Text($"Не больше {UserPhotoRule.MaxPhotos} фото", 400);
            var url = c.D().SaveFile(file);
            u.Photos.Add(new UserPhotoDto(Guid.NewGuid(), url, url, u.Photos.Count == 0, u.Photos.Count));
            if (u.Photos.Count == 1) u.Avatar = url;
            return Results.Ok(PhotosOf(u));
        }).DisableAntiforgery();
        api.MapPut("profile/photos/{id:guid}/main", (Guid id, HttpContext c) =>
        {
            var u = c.Me();
            if (u.Photos.All(p => p.Id != id)) return Results.NotFound();
            u.Photos = u.Photos.Select(p => p with { IsMain = p.Id == id }).ToList();
            u.Avatar = u.Photos.First(p => p.IsMain).Url;
            return Results.Ok(PhotosOf(u));
        });
        api.MapDelete("profile/photos/{id:guid}", (Guid id, HttpContext c) =>
        {
            var u = c.Me();
            if (u.Photos.RemoveAll(p => p.Id == id) == 0) return Results.NotFound();
            if (!u.Photos.Any(p => p.IsMain) && u.Photos.Count > 0) u.Photos[0] = u.Photos[0] with { IsMain = true };
            u.Avatar = u.Photos.FirstOrDefault(p => p.IsMain)?.Url;
            return Results.Ok(PhotosOf(u));
        });
        pub.MapGet("files/{id:guid}", (Guid id, HttpContext c) => c.D().Files.TryGetValue(id, out var f) ? Results.File(f.Data, f.Type) : Results.NotFound());

        api.MapGet("users/search", (string? q, string? sort, HttpContext c) =>
        {
            var s = (q ?? "").Trim();
            var list = c.D().Users.Values.Where(u => s.Length == 0 || u.Nick.Contains(s, StringComparison.OrdinalIgnoreCase) || u.Name.Contains(s, StringComparison.OrdinalIgnoreCase))
                .Select(u => new UserSearchItemDto(u.Id, u.Nick, u.Name.Length > 0 ? u.Name : null, u.Avatar, u.Wheel, u.Created, u.Seen, u.Online, u.Platform));
            return (sort == "date" ? list.OrderByDescending(u => u.CreatedAt) : sort == "seen" ? list.OrderByDescending(u => u.LastSeenAt) : list.OrderBy(u => u.Nickname, StringComparer.OrdinalIgnoreCase)).Take(100).ToList();
        });
        api.MapPost("devices/register", (RegisterDeviceRequest r, HttpContext c) => Ok(() => c.Me().Devices.Add(r.Token)));
        api.MapPost("devices/unregister", (RegisterDeviceRequest r, HttpContext c) => Ok(() => c.Me().Devices.Remove(r.Token)));
        pub.MapPost("applog/batch", (HttpContext c) => Ok(() => c.D().AppLogBatches++));
        pub.MapPost("applog/batch-gz", (HttpContext c) => Ok(() => c.D().AppLogBatches++));
        api.MapPost("support/wheel-help", (WheelHelpRequest r, HttpContext c) =>
        {
            var db = c.D();
            var id = db.Next();
            db.Help.Add((c.Me().Id, r, id));
            return new WheelHelpResponse(id, DateTime.UtcNow);
        });
    }

    static IResult Ok(Action a) { a(); return Results.Ok(); }

    static IResult? SetName(User u, string? name)
    {
        var n = (name ?? "").Trim();
        if (n.Length is < 2 or > 40) return Text("Имя — от 2 до 40 знаков", 400);
        u.Name = n;
        return null;
    }

    static void SendCode(User u)
    {
        u.Code = Random.Shared.Next(100000, 999999).ToString();
        Console.WriteLine($"[mail to {u.Email}] code {u.Code}");
    }
}
