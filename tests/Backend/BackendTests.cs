using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using EucAppProject.Backend;
using EucAppProject.Shared;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>The backend stand-in (stubs/Backend) run in-process on a free 127.0.0.1 port.</summary>
public class BackendTests
{
    static async Task<(HttpClient Http, string Root, IAsyncDisposable App)> Start()
    {
        var app = await Api.StartAsync();
        var root = app.Urls.First();
        return (new HttpClient { BaseAddress = new Uri(root + "/api/") }, root, app);
    }

    static async Task<HttpClient> SignUp(HttpClient http, string nick)
    {
        (await http.PostAsJsonAsync("auth/register", new AuthRequest(nick, "secret1"))).EnsureSuccessStatusCode();
        var auth = await (await http.PostAsJsonAsync("auth/login", new AuthRequest(nick, "secret1"))).Content.ReadFromJsonAsync<AuthResponse>();
        var c = new HttpClient { BaseAddress = http.BaseAddress };
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth!.Token);
        return c;
    }

    [Fact]
    public async Task RegisteredUserPostsInCommunityAndTheMessageComesBack()
    {
        var (http, _, app) = await Start();
        await using var _a = app;
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("auth/login", new AuthRequest("ann", "x"))).StatusCode);
        var ann = await SignUp(http, "ann");
        var city = (await http.GetFromJsonAsync<List<GeoNodeDto>>("geo/search?q=" + Uri.EscapeDataString("Минск")))!.Single();
        var com = await (await ann.PostAsJsonAsync("communities", new CreateCommunityRequest(city.Id, "Минск"))).Content.ReadFromJsonAsync<CommunityDto>();
        var sent = await (await ann.PostAsJsonAsync($"communities/{com!.Id}/messages", new SendMessageRequest("привет", null))).Content.ReadFromJsonAsync<MessageDto>();
        var list = await http.GetFromJsonAsync<List<MessageDto>>($"communities/{com.Id}/messages?limit=41");
        Assert.Equal(("ann", "привет"), (list!.Single().Nickname, list.Single().Text));
        Assert.Equal(sent!.Id, list.Single().Id);
    }

    [Fact]
    public async Task DirectMessageIsReadByTheOtherUser()
    {
        var (http, _, app) = await Start();
        await using var _a = app;
        var (ann, bob) = (await SignUp(http, "ann"), await SignUp(http, "bob"));
        var bobId = (await bob.GetFromJsonAsync<MeResponse2>("me"))!.Id;
        var dm = await (await ann.PostAsJsonAsync("dm/start", new StartDmRequest(bobId))).Content.ReadFromJsonAsync<DmConversationDto>();
        var m = await (await ann.PostAsJsonAsync($"dm/{dm!.ConversationId}/messages", new SendDmRequest("как дела?"))).Content.ReadFromJsonAsync<DmMessageDto>();
        Assert.Equal(1, await bob.GetFromJsonAsync<int>("dm/unread-total"));
        Assert.Equal("как дела?", (await bob.GetFromJsonAsync<List<DmMessageDto>>($"dm/{dm.ConversationId}/messages?take=50"))!.Single().Text);
        (await bob.PostAsJsonAsync($"dm/{dm.ConversationId}/read", new DmMarkReadRequest(m!.Id))).EnsureSuccessStatusCode();
        Assert.Equal(0, await bob.GetFromJsonAsync<int>("dm/unread-total"));
        Assert.Equal(m.Id, (await ann.GetFromJsonAsync<DmStateDto>($"dm/{dm.ConversationId}/state"))!.OtherLastReadId);
    }

    [Fact]
    public async Task HubSendsGroupMessageToTheCommunityWhenAMessageIsPosted()
    {
        var (http, root, app) = await Start();
        await using var _a = app;
        var ann = await SignUp(http, "ann");
        var k = await (await ann.PostAsync("support/community", null)).Content.ReadFromJsonAsync<CommunityDto>();
        var got = new TaskCompletionSource<(Guid, MessageDto)>();
        await using var hub = new HubConnectionBuilder().WithUrl(root + "/api/hubs/chat").Build();
        hub.On<Guid, MessageDto>("GroupMessage", (c, m) => got.TrySetResult((c, m)));
        await hub.StartAsync();
        await hub.InvokeAsync("JoinCommunity", k!.Id);
        await ann.PostAsJsonAsync($"communities/{k.Id}/messages", new SendMessageRequest("помогите", null));
        var (cid, msg) = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((k.Id, "помогите"), (cid, msg.Text));
    }
}
