// STAND-IN: a small in-memory replacement for the project's backend API, which is not in this
// repository. It serves the /api/ paths that the app's ApiClient and RealtimeService call, with
// the shared library's request/response types and rules; every state lives in memory and is gone
// when the process ends. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// Stand-in choices: the first account registered is the supervisor; the social sign-in start
// page confirms at once (the provider's account the host's browser names gets the same rider
// each time, a new one a fresh account; the token goes back to eucapp://auth);
// e-mail codes are written to the console instead of being mailed; the chat moderation model is a
// plain rule (a message with a link waits for staff review, see Chat.cs); there is no push gateway
// or Telegram bot (notices go over the hub).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR;

namespace EucAppProject.Backend;

public static partial class Api
{
    public static void Main(string[] args)
    {
        var app = Build(args);
        app.Start();
        Console.WriteLine("Backend stand-in listening on " + string.Join(", ", app.Urls));
        app.WaitForShutdown();
    }

    /// <summary>In-process start for tests: url like http://127.0.0.1:0 picks a free port.</summary>
    public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0")
    {
        var app = Build(["--urls", url]);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Build(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.Services.AddSignalR();
        b.Services.AddSingleton(new Db());
        var app = b.Build();
        var db = app.Services.GetRequiredService<Db>();
        db.Hub = app.Services.GetRequiredService<IHubContext<ChatHub>>();
        var gate = new SemaphoreSlim(1, 1);
        app.UseRouting();
        app.Use(async (ctx, next) =>
        {
            // Who is calling: Bearer header, or access_token for the hub's websocket.
            string? tok = ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : ctx.Request.Query["access_token"];
            var me = tok != null && db.Tokens.TryGetValue(tok, out var id) ? db.Users.GetValueOrDefault(id) : null;
            ctx.Items["me"] = me;
            if (me != null) me.Seen = DateTime.UtcNow;
            var ep = ctx.GetEndpoint();
            if (ep == null || ep.Metadata.GetMetadata<HubEp>() != null) { await next(); return; }
            if (me == null && ep.Metadata.GetMetadata<Open>() == null) { ctx.Response.StatusCode = 401; return; }
            // One request at a time works on the state (the hub's long connections stay outside).
            await gate.WaitAsync();
            try { await next(); } finally { gate.Release(); }
        });
        app.MapHub<ChatHub>("/api/hubs/chat").WithMetadata(new HubEp());
        var pub = app.MapGroup("/api").WithMetadata(new Open());
        var api = app.MapGroup("/api");
        MapAuth(pub, api); MapChat(pub, api); MapRides(pub, api); MapMap(pub, api); MapGame(pub, api); MapStore(pub, api); MapAdmin(pub, api);
        return app;
    }

    sealed class Open;
    sealed class HubEp;

    static User? Me(this HttpContext c) => c.Items["me"] as User;
    static Db D(this HttpContext c) => c.RequestServices.GetRequiredService<Db>();
    static IResult Text(string s, int code) => Results.Text(s, statusCode: code);
    static string NewToken(this Db db, User u)
    {
        // JWT-shaped so the app reads its owner from the "sub" claim; the state alone decides validity.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var t = B64("{\"alg\":\"none\"}"u8.ToArray()) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = u.Id.ToString() })) + "." + B64(RandomNumberGenerator.GetBytes(24));
        db.Tokens[t] = u.Id;
        return t;
    }
    static string Hash(string p) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("euc:" + p)));
    static double Km(double la1, double lo1, double la2, double lo2) => ArtifactRules.DistanceM(la1, lo1, la2, lo2) / 1000;
}

/// <summary>The chat hub: groups per community ("c:id") and per DM ("d:id").</summary>
public sealed class ChatHub(Db db) : Hub
{
    User? Me => Context.GetHttpContext()?.Items["me"] as User;
    public Task JoinCommunity(Guid id) => Groups.AddToGroupAsync(Context.ConnectionId, "c:" + id);
    public Task LeaveCommunity(Guid id) => Groups.RemoveFromGroupAsync(Context.ConnectionId, "c:" + id);
    public Task JoinDm(Guid id) => db.Dms.TryGetValue(id, out var d) && Me is { } u && d.Has(u.Id)
        ? Groups.AddToGroupAsync(Context.ConnectionId, "d:" + id) : Task.CompletedTask;
    public Task LeaveDm(Guid id) => Groups.RemoveFromGroupAsync(Context.ConnectionId, "d:" + id);
    public Task TypingDm(Guid id) => Me is { } u ? Clients.OthersInGroup("d:" + id).SendAsync("DmTyping", id, u.Id) : Task.CompletedTask;
}
