using System.Net;
using System.Text;
using System.Text.Json;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Part S jobs (account, profile, chats, DMs, communities, clans, wallet, people, admin)
/// through the app's own ApiClient and rules, against the FakeApi HTTP stand-in.</summary>
// Every ApiClient keeps its token in the app's one token store: the classes that sign in share a collection and run one at a time.
[Collection("token")]
public class SocialTests
{
    static T Body<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web)!;
    static string TempFile() => Path.Combine(Path.GetTempPath(), "s_" + Guid.NewGuid().ToString("N"), "profile.json");
    static string Jwt(Guid sub) => "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"sub\":\"{sub}\"}}"))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";

    // Job 1: signing in keeps the token and the profile (in its JSON file), and knows whose session it is.
    [Fact]
    public async Task SignInKeepsTokenAndProfile()
    {
        var me = Guid.NewGuid();
        var token = Jwt(me);
        var fake = new FakeApi().Json("POST auth/login", new AuthResponse(token))
            .Json("GET me", new MeResponse2(me, "ann", false, null, "Минск", "V11", null, DisplayName: "Аня", Role: "user"));
        var api = fake.Client(null);
        var file = TempFile();
        api.Profile = new ProfileCache(file);

        var (ok, err) = await api.LoginExAsync("ann", "secret1");
        await api.GetMe2Async();

        Assert.True(ok, err);
        Assert.Equal(token, await api.GetTokenAsync());
        Assert.Equal(me.ToString(), api.LoggedInOwner);
        Assert.Equal(token, fake.Last("GET me").Auth);
        var again = new ProfileCache(file).Current;
        Assert.Equal(("Аня", "Минск", "V11", "А"), (again.ShownName, again.Region, again.Wheel, again.Initial));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedWithAReason()
    {
        var api = new FakeApi().Code("POST auth/login", HttpStatusCode.Unauthorized).Client(null);
        var (ok, err) = await api.LoginExAsync("ann", "bad");
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(err));
    }

    // Job 2: a blank wheel is sent as an explicit "clear", and the server's answer becomes the cached profile.
    [Fact]
    public async Task ProfileAutoSaveClearsBlankFieldsAndCachesTheReply()
    {
        var me = Guid.NewGuid();
        var fake = new FakeApi().Json("PUT me", new MeResponse(me, "ann", false, null, null, null));
        var api = fake.Client();
        api.Profile = new ProfileCache(TempFile());
        api.Profile.SaveDetails("Минск", "V11");

        Assert.False(ProfileAutoSave.Differs(new ProfileFields(null, "V11"), new ProfileFields(null, " V11 ")));
        var sent = ProfileAutoSave.Request(new ProfileFields(null, "  "));
        var back = await api.UpdateProfileAsync(sent);

        var body = Body<UpdateProfileRequest>(fake.Last("PUT me").Body);
        Assert.True(body.ClearWheel && body.ClearHomeNode && body.WheelModel is null);
        Assert.Equal(me, back!.Id);
        Assert.Null(api.Profile.Current.Wheel);
    }

    // Job 3: logging out unregisters push while the token still works, then forgets token and profile.
    [Fact]
    public async Task LogoutUnregistersPushThenForgetsTheSession()
    {
        var fake = new FakeApi().Code("POST devices/register", HttpStatusCode.OK).Code("POST devices/unregister", HttpStatusCode.OK);
        var api = fake.Client("tok-3");
        api.Profile = new ProfileCache(TempFile());
        api.Profile.Save("ann", "user", null, "Аня");
        var push = new PushService(api);
        api.BeforeLogoutAsync = push.StopAsync;

        Assert.True(await push.OnNewTokenAsync("device-1"));
        await api.LogoutAsync();

        var un = fake.Last("POST devices/unregister");
        Assert.Equal(("device-1", "tok-3"), (Body<RegisterDeviceRequest>(un.Body).Token, un.Auth));
        Assert.Null(await api.GetTokenAsync());
        Assert.True(api.Profile.Current.IsEmpty);
    }

    // Job 14: a taken manufacturer name is reported as a duplicate, not as a failure.
    [Fact]
    public async Task ManufacturerDuplicateIsAConflict()
    {
        var api = new FakeApi().Code("POST wheels/manufacturers", HttpStatusCode.Conflict).Client();
        var (created, conflict) = await api.CreateManufacturerAsync("Begode");
        Assert.Null(created);
        Assert.True(conflict);
    }

    // Job 30: the wheel-ride board asks for metric, period and take, and a region only when given.
    [Fact]
    public async Task RideBoardQueryCarriesRegionOnlyWhenGiven()
    {
        var fake = new FakeApi().Json("GET rides/wheel-stats/board", new { });
        var api = fake.Client();
        await api.GetWheelRideBoardAsync("distance", "week");
        await api.GetWheelRideBoardAsync("distance", "week", "by-minsk");
        var q = fake.Calls.Where(c => c.Key == "GET rides/wheel-stats/board").Select(c => c.Query).ToList();
        Assert.Equal("?metric=distance&period=week&take=100", q[0]);
        Assert.EndsWith("&region=by-minsk", q[1]);
    }

    // Job 31: paying spends small change first, then the weakest stones; a hand-picked set is never topped up.
    [Theory]
    [InlineData(10, null, true, true, "2", 700, 0, 0)]          // 7 change + 3-coin stone
    [InlineData(20, null, true, false, "1,2", 700, 0, 500)]     // 15 coins in all: short by 5
    [InlineData(6, "1", false, true, "1", 100, 0, 0)]           // picked 5-coin stone + 1 change
    [InlineData(12, "2", false, false, "2", 700, 0, 200)]       // picked 3 + 7 change: short, no top-up
    [InlineData(2, "1", false, true, "1", 0, 300, 0)]           // picked 5 for a 2-coin price: 3 back
    public void WalletPlanSpendsChangeThenWeakestStones(int coins, string? picked, bool topUp, bool ok,
        string stones, long small, long change, long shortBy)
    {
        var held = new List<WalletRules.Stone> { new(1, 4, 5, DateTime.UtcNow), new(2, 2, 3, DateTime.UtcNow) };
        var chosen = picked?.Split(',').Select(long.Parse).ToList();
        var p = WalletRules.Plan(1500, held, WalletRules.CentsOfCoins(coins), chosen, topUp);
        Assert.Equal((ok, stones, small, change, shortBy),
            (p.Ok, string.Join(",", p.Stones.Select(s => s.Id).OrderBy(i => i)), p.SmallCents, p.ChangeCents, p.ShortCents));
    }

    [Fact]
    public async Task WalletLoadsAndOnlyHeldStonesArePayable()
    {
        var now = DateTime.UtcNow;
        var w = new WalletDto(true, 950, 150,
            [new(1, 3, 5, now, true), new(2, 1, 3, now, false, GoneAt: now, Item: "color")], [], [],
            12.5, 50m, 8, new() { ["color"] = 100 }, true, true);
        var api = new FakeApi().Json("GET wallet", w).Client();
        var got = await api.GetWalletAsync();
        Assert.Equal(new[] { 1L }, WalletPay.Held(got).Select(s => s.Id));
        Assert.Equal("9.50", WalletRules.Amount(got.TotalCents));
        Assert.Equal(new[] { (3, 1) }, WalletRules.HeldStrip(got.Stones));
    }

    [Fact] // a wallet whose stones were all given away holds none: the gift row reads the empty line
    public void GiftRowOfAWalletWithEveryStoneGivenAwayReadsEmpty()
    {
        var now = DateTime.UtcNow;
        WalletStoneDto[] given = [new(1, 3, 5, now, false, Peer: "Ира", GoneAt: now), new(2, 1, 3, now, false, Peer: "Ира", GoneAt: now)];
        Assert.Equal(LangBook.Ru.T("giftr.row.empty"), GiftRules.RowSub(given, LangBook.Ru));
    }

    // Job 32: buying a land colour sends the colour with the stones to spend; unknown statuses read as a failure.
    [Fact]
    public async Task ColourPurchaseSendsStonesAndPrice()
    {
        var fake = new FakeApi().Json("POST looks/color/custom", new WalletPayResponse("ok", "", 400));
        var r = await fake.Client().BuyColorAsync("#22AA88", true, [7], 300, true);
        var sent = Body<LookColorRequest>(fake.Last("POST looks/color/custom").Body);
        Assert.Equal(("ok", "#22AA88", 7L, 300, true), (r.Status, sent.Hex, sent.Stones.Single(), sent.Price, sent.Exact));
        Assert.Equal(WalletRules.FailText(LangBook.Ru), ColorPalette.StatusText("weird_code", LangBook.Ru));
    }

    // Job 33: creating a clan posts name, tag, stones and the price the player saw.
    [Fact]
    public async Task ClanCreatePostsThePaymentAndReadsTheAnswer()
    {
        var id = Guid.NewGuid();
        var fake = new FakeApi().Json("POST clans", new ClanActionResponse("ok", "", 100, id));
        var r = await fake.Client().CreateClanAsync("Волки", "ВЛК", [1, 2], 500, false);
        var sent = Body<ClanCreateRequest>(fake.Last("POST clans").Body);
        Assert.Equal((id, "ВЛК", 2, 500), (r!.ClanId, sent.Tag, sent.Stones.Count, sent.Price));
    }

    // Job 34: a region's community is created under the region's name.
    [Fact]
    public async Task CommunityIsCreatedForTheNode()
    {
        var node = Guid.NewGuid();
        var fake = new FakeApi().Json("POST communities", new CommunityDto(Guid.NewGuid(), node, "Минск", null, true));
        var c = await fake.Client().CreateCommunityAsync(node, "Минск");
        Assert.Equal(new CreateCommunityRequest(node, "Минск"), Body<CreateCommunityRequest>(fake.Last("POST communities").Body));
        Assert.Equal("Минск", c!.Title);
    }

    // Job 35: a message posted to a topic comes back in that topic's feed; reading marks the newest id.
    [Fact]
    public async Task CommunityMessageComesBackInTheFeed()
    {
        var com = Guid.NewGuid(); var topic = Guid.NewGuid(); var me = Guid.NewGuid();
        var feed = new List<MessageDto>();
        var fake = new FakeApi()
            .On($"POST communities/{com}/messages", b =>
            {
                var req = Body<SendMessageRequest>(b);
                feed.Add(new MessageDto(feed.Count + 1, req.TopicId, me, "ann", req.Text, DateTime.UtcNow, ReplyToId: req.ReplyToId));
                return new(HttpStatusCode.OK) { Content = System.Net.Http.Json.JsonContent.Create(feed[^1]) };
            })
            .On($"GET communities/{com}/messages", _ => new(HttpStatusCode.OK) { Content = System.Net.Http.Json.JsonContent.Create(feed) })
            .Code($"POST communities/{com}/read", HttpStatusCode.OK);
        var api = fake.Client();
        await api.SendMessageAsync(com, "привет", topic, null);
        var got = await api.GetMessagesAsync(com, topic, null, 41);
        Assert.True(await api.MarkReadAsync(com, got!.Last().Id));
        var row = EucAppProject.Mobile.Pages.ChatMsg.From(got.Single(), me);
        Assert.Equal(("привет", true, topic), (row.Text, row.IsMine, row.TopicId));
        Assert.Equal(1, Body<MarkReadRequest>(fake.Last($"POST communities/{com}/read").Body).LastReadMessageId);
    }

    // Job 36: handing a community over sends the "owner" role to that member.
    [Fact]
    public async Task OwnershipTransferSendsOwnerRole()
    {
        var com = Guid.NewGuid(); var user = Guid.NewGuid();
        var fake = new FakeApi().Json($"GET communities/{com}/roles", new[] { new RoleMemberDto(user, "bob", "moderator") })
            .Code($"POST communities/{com}/transfer-owner", HttpStatusCode.OK);
        var api = fake.Client();
        var roles = await api.GetRolesAsync(com);
        Assert.True(await api.TransferOwnerAsync(com, roles!.Single().UserId));
        Assert.Equal(new SetRoleRequest(user, "owner"), Body<SetRoleRequest>(fake.Last($"POST communities/{com}/transfer-owner").Body));
    }

    // Job 37: a DM sent comes back in the conversation; a conversation the server no longer has is "gone".
    [Fact]
    public async Task DmSentComesBackInTheConversation()
    {
        var other = Guid.NewGuid(); var conv = Guid.NewGuid(); var me = Guid.NewGuid();
        var msgs = new List<DmMessageDto>();
        var fake = new FakeApi()
            .Json("POST dm/start", new DmConversationDto(conv, other, "bob", null, null, null, 0))
            .On($"POST dm/{conv}/messages", b =>
            {
                msgs.Add(new DmMessageDto(msgs.Count + 1, conv, me, "ann", Body<SendDmRequest>(b).Text, DateTime.UtcNow));
                return new(HttpStatusCode.OK) { Content = System.Net.Http.Json.JsonContent.Create(msgs[^1]) };
            })
            .On($"GET dm/{conv}/messages", _ => new(HttpStatusCode.OK) { Content = System.Net.Http.Json.JsonContent.Create(msgs) });
        var api = fake.Client();
        var c = await api.StartDmAsync(other);
        await api.SendDmAsync(c.ConversationId, "как дела?");
        var (page, gone) = await api.GetDmPageAsync(c.ConversationId, 41, null);
        Assert.False(gone);
        Assert.Equal("как дела?", page!.Single().Text);
        Assert.Equal("?take=41", fake.Last($"GET dm/{conv}/messages").Query);

        fake.Code($"GET dm/{conv}/messages", HttpStatusCode.NotFound, "\"Беседа не найдена\"");
        Assert.True((await api.GetDmPageAsync(conv, 41, 5)).NotFound);
    }

    // Job 38: people search says why it failed; only transient failures are retried.
    [Theory]
    [InlineData(HttpStatusCode.OK, PeopleLoad.Ok, false)]       // the page retries only after a failure
    [InlineData(HttpStatusCode.Forbidden, PeopleLoad.NoAuth, false)]
    [InlineData(HttpStatusCode.InternalServerError, PeopleLoad.ServerError, true)]
    public async Task PeopleSearchReportsWhyAndRetriesOnlyTransientFailures(HttpStatusCode code, PeopleLoad want, bool retry)
    {
        var api = new FakeApi().On("GET users/search", _ => new(code) { Content = System.Net.Http.Json.JsonContent.Create(new List<UserSearchItemDto>()) }).Client();
        var (_, status, _) = await api.SearchUsersDetailedAsync("ann");
        Assert.Equal((want, retry), (status, status != PeopleLoad.Ok && PeopleLoadRule.ShouldRetry(status)));
    }

    // Job 40: the support chat is found (or made) on the server.
    [Fact]
    public async Task SupportCommunityIsOpened()
    {
        var id = Guid.NewGuid();
        var api = new FakeApi().Json("POST support/community", new CommunityDto(id, null, "Техподдержка", null, false)).Client();
        Assert.Equal(id, (await api.EnsureSupportCommunityAsync()).Id);
    }

    // Job 41: the fall-alert card is green only when a real alert would reach someone.
    [Theory]
    [InlineData(false, true, false, 3, FallTone.Off)]
    [InlineData(true, true, true, 3, FallTone.Warn)]
    [InlineData(true, false, false, 3, FallTone.Warn)]
    [InlineData(true, true, false, 0, FallTone.Warn)]
    [InlineData(true, true, false, 2, FallTone.On)]
    public void FallCardToneFollowsReach(bool on, bool detector, bool test, int ready, FallTone tone)
    {
        Assert.Equal(tone, FallView.Main(on, detector, test, ready).Tone);
        Assert.Equal(on && ready == 0, FallView.Nobody(on, detector, test, ready, false) != null);
    }

    // Job 46: creating a user that exists returns the server's reason.
    [Fact]
    public async Task AdminCreateUserShowsServerReason()
    {
        var api = new FakeApi().Code("POST admin/users", HttpStatusCode.Conflict, "Почта занята").Client();
        var (user, err) = await api.AdminCreateUserAsync(new AdminCreateUserRequest("Bob", "b@x.example", "secret1"));
        Assert.Null(user);
        Assert.Contains("Почта занята", err);
    }

    // Job 47: restoring a hidden message returns no error text on success.
    [Fact]
    public async Task ModerationRestoreSucceedsSilently()
    {
        var fake = new FakeApi().Json("GET admin/moderation/messages", Array.Empty<object>()).Code("POST admin/moderation/messages/9/restore", HttpStatusCode.OK);
        var api = fake.Client();
        Assert.Empty((await api.AdminModListAsync("review"))!);
        Assert.Equal("?filter=review", fake.Last("GET admin/moderation/messages").Query);
        Assert.Null(await api.AdminModRestoreAsync(9));
    }

    // Jobs 48-49: map tracks and points are approved or rejected by id.
    [Fact]
    public async Task MapModerationApprovesAndRejects()
    {
        var t = Guid.NewGuid(); var p = Guid.NewGuid();
        var fake = new FakeApi().Code($"POST map/tracks/{t}/reject", HttpStatusCode.OK).Code($"POST map/points/{p}/approve", HttpStatusCode.OK);
        var api = fake.Client();
        Assert.True(await api.RejectMapTrackAsync(t, "дубль"));
        Assert.Equal("дубль", Body<MapTrackRejectRequest>(fake.Last($"POST map/tracks/{t}/reject").Body).Reason);
        Assert.True(await api.ApproveMapPointAsync(p));
        Assert.False(await api.ApproveMapTrackAsync(t));
    }

    // Job 50: a rejected look carries the reason; a short server refusal is shown as is.
    [Fact]
    public async Task LookRejectionCarriesReason()
    {
        var fake = new FakeApi().Code("POST admin/looks/5/reject", HttpStatusCode.BadRequest, "уже решено");
        var (ok, err) = await fake.Client().ModerateLookAsync(false, 5, "похож на соседа");
        Assert.Equal((false, "уже решено"), (ok, err));
        Assert.Equal("похож на соседа", Body<AdminLookDecision>(fake.Last("POST admin/looks/5/reject").Body).Reason);
    }

    // Job 51: supervisor push preferences are read and saved.
    [Fact]
    public async Task PushPrefsRoundTrip()
    {
        var fake = new FakeApi().Json("GET me/push-prefs", new SupervisorPushPrefs(true, false, true)).Code("PUT me/push-prefs", HttpStatusCode.OK);
        var api = fake.Client();
        var prefs = await api.GetPushPrefsAsync();
        Assert.Null(await api.SavePushPrefsAsync(prefs with { Requests = true }));
        Assert.True(Body<SupervisorPushPrefs>(fake.Last("PUT me/push-prefs").Body).Requests);
    }

    // Job 52: a broadcast carries the app version; the history lists what went to Telegram.
    [Fact]
    public async Task BroadcastSendsVersionAndReadsHistory()
    {
        var at = DateTime.UtcNow;
        var fake = new FakeApi().Json("POST admin/broadcast", new AdminBroadcastResult(3, true, false, ""))
            .Json("GET admin/broadcast/history", new BroadcastHistory("@riders", [new(at, "Вышло", "Текст", at)]));
        var api = fake.Client();
        var r = await api.SendBroadcastAsync(new AdminBroadcastRequest("Вышло", "Текст", true, false, EucAppProject.Shared.AppInfo.ProjectVersion));
        var h = await api.GetBroadcastHistoryAsync();
        Assert.Equal(3, r.PushSent);
        Assert.Equal(EucAppProject.Shared.AppInfo.ProjectVersion, Body<AdminBroadcastRequest>(fake.Last("POST admin/broadcast").Body).Version);
        Assert.NotNull(h.Items.Single().TgPostedAt);
    }

    // App log upload rules: a batch never spans the boundary of the previous account's journal.
    [Fact]
    public void LogBatchStopsAtThePreviousAccountsBoundary()
    {
        var text = Encoding.UTF8.GetBytes("a1\na2\nb1\n");
        byte[] Read(string f, long from, int n) => text.Skip((int)from).Take(n).ToArray();
        var mark = AppLogOrphan.Closed(AppLogOrphan.Opened(null, "u1"), new UploadCursor("2026-12-13.ndjson", 6), "u2");
        var limit = AppLogOrphan.Limit(mark, null);
        var first = AppLogUploadPlan.Next(["/x/2026-12-13.ndjson"], null, _ => text.Length, Read, "2026-12-14.ndjson", limit)!;
        var second = AppLogUploadPlan.Next(["/x/2026-12-13.ndjson"], new UploadCursor(first.File, first.To), _ => text.Length, Read, "2026-12-14.ndjson",
            AppLogOrphan.Limit(mark, new UploadCursor(first.File, first.To)))!;
        Assert.Equal(("a1\na2\n", true), (first.Text, first.Orphan));
        Assert.Equal(("b1\n", false, true), (second.Text, second.Orphan, second.FileDone));
    }
}
