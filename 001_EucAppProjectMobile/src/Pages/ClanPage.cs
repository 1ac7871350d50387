/*
 * Builds the clan screen. Each time the page appears it loads the player's clan state and, when
 * there is a clan to show, that clan, then rebuilds the whole content stack from those two
 * results. Every action (answering requests, joining, leaving, dissolving, inviting, renaming,
 * emblem changes, member management) confirms through alerts or action sheets, calls the API,
 * shows the server's text or a failure text, and reloads. Two shared flags prevent overlap:
 * _loading stops a second load from starting, and _busy makes taps ignored while a server call is
 * in flight. Rendering needs _me to be loaded first, and the clan view also needs _clan.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Clan screen. Without a clan the player sees pending requests and can find a clan or found one for coins.
/// Inside a clan: the clan card (colour, emblem, leader, land and score), its chat and land map, and the members.
/// The leader handles requests and invites, renames the clan and changes its colour and emblem, passes leadership,
/// kicks members or dissolves the clan; other members can leave. Joining another clan is warned about first.
/// </summary>
public sealed class ClanPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Clan requested by whoever opened the page, for example from a request row; when null the
    /// player's own clan is shown, if there is one.
    /// </summary>
    private Guid? _clanId;
    /// <summary>
    /// Latest clan state of the signed-in player: prices, requests, own land, current clan and
    /// leader flag. It is null until the first successful load, and most actions return early while
    /// it is null.
    /// </summary>
    private ClanMeDto? _me;
    /// <summary>
    /// Clan on display. Null selects the no-clan view, which happens when no id was passed and the
    /// player has no clan.
    /// </summary>
    private ClanDto? _clan;
    /// <summary>
    /// _loading keeps LoadAsync from running twice if the page reappears mid-load; _busy wraps
    /// server calls so repeated taps do nothing until the answer arrives.
    /// </summary>
    private bool _busy, _loading;
    /// <summary>
    /// Token of the newest invite search. Each keystroke cancels the previous token, so only the
    /// latest query may fill the result list.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Status line above the content, used for sign-in, loading, disabled and error messages; set
    /// to empty after a successful load.
    /// </summary>
    private readonly Label _status;
    /// <summary>
    /// Everything Render produces goes here; it is cleared and refilled on each render.
    /// </summary>
    private readonly VerticalStackLayout _content = new() { Spacing = 14 };

    public ClanPage(ApiClient api, Guid? clanId = null)
    {
        _api = api;
        _clanId = clanId;

        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _status = new Label
        {
            TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap
        };

        // Two rows: the back header with its hint button, and a scrolling body holding the status
        // line and the content.
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            Children =
            {
                Ui.BackHeader(this, ClanRules.Title(L.Book), PresetHint.Button(this, ClanRules.Title(L.Book), () => ClanRules.Hint(L.Book)))
                    .Row(0),
                new ScrollView
                {
                    Content = new VerticalStackLayout
                    {
                        Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
                        Children = { _status, _content }
                    }
                }.Row(1)
            }
        };
    }

    /// <summary>
    /// Lifecycle override, so it is async void. Any exception from the load is logged by type name
    /// only, so it does not leave the handler.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception e) { AppLog.Warn("CLAN", "экран: " + e.GetType().Name); }
    }

    /// <summary>
    /// Loads the player's state, then the clan to show, then renders. A failure after the first
    /// step keeps whatever was rendered before.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // Without a token no API call is made, and the content is cleared so no earlier clan
            // stays on screen.
            if (_api.State?.HasToken != true) { _status.Text = L.T("clan.signin"); _content.Clear(); return; }
            // The loading text appears only before the first successful load. Refreshes after an
            // action keep the old content visible until the new one is ready.
            if (_me == null) _status.Text = L.T("common.loading");
            var me = await _api.GetClanMeAsync();
            // The token is checked again after the call, so the message tells a lost sign-in apart
            // from a plain failure.
            if (me == null) { _status.Text = _api.State?.HasToken == true ? ClanRules.FailText(L.Book) : ClanRules.NeedLogin(L.Book); return; }
            _me = me;

            // Clans are switched off on the server side; nothing else is shown.
            if (!me.Enabled) { _status.Text = ClanRules.Text("clans_off", L.Book); _content.Clear(); return; }

            // Example: a page opened with a clan id shows that clan, a plain page shows
            // me.Clan?.Id, and a player with no clan and no id gets null, so _clan stays null and
            // the no-clan view is rendered.
            var show = _clanId ?? me.Clan?.Id;
            _clan = show is { } id ? await _api.GetClanAsync(id) : null;
            // Only a failed fetch of a clan that should be shown stops here; a null id is not an
            // error.
            if (show is not null && _clan is null) { _status.Text = L.T("clan.load_failed"); return; }

            _status.Text = "";
            Render();
            // Logs which of the four cases was rendered: no clan, own clan as leader, own clan, or
            // another clan.
            AppLog.Info("CLAN", _clan == null ? "клан: без клана" : _clan.IAmMember ? _clan.IAmLeader ? "клан: свой, лидер" : "клан: свой" : "клан: чужой");
        }
        finally { _loading = false; }
    }

    private static string Km2(double m2) => CaptureFormat.AreaShort(m2);
    private static Label Note(string t) => new()
    {
        Text = t, TextColor = Ui.Muted, FontSize = 13,
        Margin = new Thickness(14, 8), LineBreakMode = LineBreakMode.WordWrap
    };
    private static BoxView Line() => new()
    {
        HeightRequest = 1, Color = Ui.Hairline,
        Margin = new Thickness(14, 0, 0, 0)
    };

    /// <summary>Price of a clan action as sent with the clan state; 0 when unknown.</summary>
    private int Price(string key) => _me?.Prices.TryGetValue(key, out var p) == true ? p : 0;
    /// <summary>
    /// Formats the price through the plural-aware coin text.
    /// </summary>
    private string PriceText(string key) => L.N("wallet.coins.n", Price(key));

    /// <summary>"In review" when a request of this kind is still pending, otherwise empty.</summary>
    private static string ReviewWord(string kind, List<LookRequestDto> looks) =>
        looks.Any(x => x.Kind == kind && x.Status == "pending") ? L.T("clan.in_review") : "";

    /// <summary>
    /// Chooses between the two views; without _me there is nothing to base either view on.
    /// </summary>
    private void Render()
    {
        _content.Clear();
        if (_me == null) return;
        if (_clan == null) { RenderNoClan(); return; }
        RenderClan(_clan);
    }

    private void RenderNoClan()
    {
        var me = _me!;
        // Land counts only from 1 m² upward, so a fraction of a square metre reads as no land.
        _content.Add(Ui.Card(new Label
        {
            Text = me.MyLandM2 >= 1
                ? L.F("clan.no_clan.land", Km2(me.MyLandM2))
                : L.T("clan.no_clan.none"),
            TextColor = Ui.Body, FontSize = 14, Margin = new Thickness(14, 12), LineBreakMode = LineBreakMode.WordWrap
        }));

        // Requests the player sent or received, shown from the player's side (mine = true).
        if (me.Requests.Count > 0)
        {
            _content.Add(Ui.GroupTitle(L.T("clan.requests")));
            _content.Add(Ui.Card(RequestsList(me.Requests, true)));
        }

        // The create row shows the current create price; CreateAsync handles the tap.
        _content.Add(Ui.Rows(
            new Ui.Row("search", Ui.Accent, L.T("clan.find"), L.T("clan.find.sub"),
                () => Nav.Push(Navigation, new ClansListPage(_api)), null, "клан: найти"),
            new Ui.Row("plus", Ui.Amber, L.T("clan.create"), L.F("clan.create.sub", PriceText("clan_create")),
                CreateAsync, null, "клан: создать")));
    }

    /// <summary>
    /// Renders request rows. With mine set, each row names the clan; otherwise it names the player,
    /// which is the leader's view of its clan's requests.
    /// </summary>
    private View RequestsList(List<ClanRequestDto> list, bool mine)
    {
        var stack = new VerticalStackLayout { Spacing = 0 };
        var n = 0;
        foreach (var r in list)
        {
            // A hairline goes between rows only, never before the first one.
            if (n++ > 0) stack.Add(Line());
            var who = mine ? ClanRules.Display(r.ClanTag, r.ClanName) : r.UserName;
            // The wording depends on the side. For the player, an "invite" is addressed to them
            // and anything else is their own request. For the leader, a "request" comes from a
            // player and anything else is an invite the clan sent.
            var how = mine
                ? r.Kind == "invite" ? L.T("clan.req.mine.invite") : L.T("clan.req.mine.request")
                : r.Kind == "request" ? L.T("clan.req.his.request") : L.T("clan.req.his.invite");
            var req = r; var isInv = r.Kind == "invite";
            // The creation time is converted to local time and shown as day.month hours:minutes.
            stack.Add(new Ui.Row(isInv ? "message" : "people", Ui.Sky, who, how + " · " + r.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm"),
                () => AnswerAsync(req, mine), null, "клан: заявка"));
        }
        return stack;
    }

    /// <summary>
    /// The options depend on who may answer the request; every answer except opening and accepting
    /// an invite ends with the server's text and a reload.
    /// </summary>
    private async Task AnswerAsync(ClanRequestDto r, bool mine)
    {
        if (_busy) return;
        // True when this viewer is the receiving side: for the player an invite from a clan, for
        // the leader a request from a player. Otherwise the viewer is the sender and can only
        // withdraw.
        var invite = mine ? r.Kind == "invite" : r.Kind == "request";
        var oOpen = L.T("clan.act.open"); var oAcceptInv = L.T("clan.act.accept_invite"); var oAccept = L.T("clan.act.accept"); var oDecline = L.T("clan.act.decline"); var oCancel = L.T("common.cancel");
        var opts = new List<string>();
        // Only the player's side can open the clan's page from a request.
        if (mine) opts.Add(oOpen);
        if (invite) { opts.Add(mine ? oAcceptInv : oAccept); opts.Add(oDecline); }
        else opts.Add(mine ? L.T("clan.act.withdraw_request") : L.T("clan.act.withdraw_invite"));
        var act = await DisplayActionSheetAsync(mine ? ClanRules.Display(r.ClanTag, r.ClanName) : r.UserName,
            oCancel, null, opts.ToArray());
        if (act == null || act == oCancel) return;
        // Opens a fresh ClanPage for the request's clan rather than answering.
        if (act == oOpen) { await Nav.Push(Navigation, new ClanPage(_api, r.ClanId)); return; }
        // Accepting an invite goes through JoinAsync, so the switch and land warnings and its
        // confirms apply.
        if (act == oAcceptInv) { await JoinAsync(r.ClanId, r.ClanTag); return; }   // the guard + the choice
        _busy = true;
        ClanActionResponse? resp;
        try
        {
            // Any choice other than accept or decline falls through to withdrawing the request,
            // which is CancelClanRequestAsync.
            resp = act == oAccept ? await _api.AcceptClanRequestAsync(r.Id)
                : act == oDecline ? await _api.DeclineClanRequestAsync(r.Id)
                : await _api.CancelClanRequestAsync(r.Id);
            AppLog.Info("CLAN", "клан: заявка — " + (resp?.Status ?? "нет связи"));
        }
        finally { _busy = false; }
        // A null response shows the failure text; the reload afterwards brings the request list up
        // to date.
        await DisplayAlertAsync(ClanRules.Title(L.Book), resp?.Text ?? ClanRules.FailText(L.Book), L.T("common.got_it"));
        await LoadAsync();
    }

    private void RenderClan(ClanDto c)
    {
        // The clan brief is taken as present in any clan the server returns.
        var b = c.Clan!;
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 14, Padding = new Thickness(14, 12)
        };
        // Emblem tile. The clan colour is normalised first, and when normalising gives null the
        // neutral edge colour is used instead.
        head.Add(new Border
        {
            BackgroundColor = PlayerColors.Normalize(b.Color) is { } bc ? Color.FromArgb(bc) : Ui.Edge,
            StrokeThickness = 0,
            Padding = 6, WidthRequest = 60, HeightRequest = 60,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Content = new LookIconView(b.Emblem, b.EmblemPixels, 48)
        }.Row(0).Col(0));

        var info = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        info.Add(new Label
        {
            Text = ClanRules.Display(b.Tag, b.Name), TextColor = Ui.Ink,
            FontSize = 20, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation
        });
        // A dissolved clan shows a dissolved line in place of the leader and member count.
        info.Add(new Label
        {
            Text = b.Dissolved
                ? L.T("clan.dissolved")
                : L.F("clan.leader_line", b.LeaderName ?? L.T("clan.no_leader"), b.Members),
            TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation
        });
        // Example: 2,500,000 m² with rank 3 gives the land-with-rank text, and rank 0 drops the
        // rank. The score follows, with points formatted "0.##", so 12.5 shows as 12.5 and 3.0 as
        // 3.
        info.Add(new Label
        {
            Text = (b.AreaM2 >= 1
                       ? b.Rank > 0
                           ? L.F("clan.land.rank", Km2(b.AreaM2), b.Rank)
                           : L.F("clan.land", Km2(b.AreaM2))
                       : L.T("clan.land.none"))
                  + " · " + L.F("clan.score", c.Points.ToString("0.##", L.NumCulture), c.Stones),
            TextColor = Ui.Body, FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation
        });
        head.Add(info.Row(0).Col(1));
        _content.Add(Ui.Card(head));
        SemanticProperties.SetDescription(head, ClanRules.Display(b.Tag, b.Name));

        // A dissolved clan shows only its card, with no actions.
        if (b.Dissolved) return;

        var me = _me!;
        // True when the player is in a clan other than this one; used only in the join note.
        var otherClan = me.Clan is not null && me.Clan.Id != b.Id;   // joining from another clan switches, with warning

        // Chat and land map rows for members. The chat row appears only when the clan has a
        // community id.
        if (c.IAmMember)
        {
            var a = new List<Ui.Row>();
            // The clan's own chat — only when it owns a community
            if (c.CommunityId is { } comm)
                a.Add(new Ui.Row("chat", Ui.Accent, L.T("clan.chat"), L.T("clan.chat.sub"),
                    () => OpenChatAsync(comm, b), null, "клан: чат"));
            a.Add(new Ui.Row("flag", Ui.Accent, L.T("clan.land_map"), L.T("clan.land_map.sub"),
                () => OpenLandAsync(b), null, "клан: карта"));
            _content.Add(Ui.Rows(a.ToArray()));
        }

        // The leader sees incoming requests, the invite search and the appearance settings.
        if (c.IAmLeader)
        {
            if (c.Requests.Count > 0)
            {
                _content.Add(Ui.GroupTitle(L.T("clan.requests")));
                _content.Add(Ui.Card(RequestsList(c.Requests, false)));
            }
            _content.Add(Ui.GroupTitle(L.T("clan.invite_player")));
            _content.Add(Ui.Card(InviteBox(b)));
            _content.Add(Ui.GroupTitle(L.T("clan.group")));
            // Missing look requests are treated as none.
            var looks = c.Looks ?? [];
            // The rename subtitle mentions 7 days, but the rename gate itself is
            // ClanRules.CanRename inside RenameAsync.
            _content.Add(Ui.Rows(
                new Ui.Row("edit", Ui.Accent, L.T("clan.rename"),
                    L.F("clan.rename.sub", PriceText("clan_rename"), L.N("clan.days.n", 7)),
                    () => RenameAsync(b), null, "клан: название"),
                new Ui.Row("flag", Ui.Accent, L.T("clan.color"),
                    L.F("clan.color.sub", ReviewWord("color", looks), PriceText("clan_color"), PriceText("clan_color_custom")),
                    () => Nav.Push(Navigation, new ColorShopPage(_api, b.Id, b.Tag)), null, "клан: цвет"),
                new Ui.Row("shield", Ui.Accent, L.T("clan.emblem.title"),
                    L.F("clan.emblem.sub", ReviewWord("icon", looks), PriceText("clan_emblem"), PriceText("clan_emblem_custom")),
                    () => EmblemAsync(b, looks), null, "клан: эмблема")));
        }
        _content.Add(Ui.GroupTitle(L.T("clan.members")));
        var list = new VerticalStackLayout { Spacing = 0 };
        var i = 0;
        foreach (var m in c.Members)
        {
            if (i++ > 0) list.Add(Line());
            // The leader uses its own line format. Land below 1 m² shows a dash, and a non-blank
            // wheel model is appended trimmed.
            var detail = L.F(m.Leader ? "clan.member.leader" : "clan.member",
                               m.PiecesM2 >= 1 ? Km2(m.PiecesM2) : "—",
                               m.Points.ToString("0.##", L.NumCulture))
                          + (string.IsNullOrWhiteSpace(m.WheelModel) ? "" : " · " + m.WheelModel.Trim());
            list.Add(new Ui.Row("user", m.Leader ? Ui.Amber : Ui.Sky, ProfileName.Short(m.Name), detail,
                () => MemberAsync(c, m), null, "клан: участник"));
        }
        _content.Add(Ui.Card(list));

        // The member's own way out, the founder's wind-down.
        var actions = new List<Ui.Row>();
        // The leader gets no leave row, only dissolve; passing leadership is done from a member
        // row.
        if (c.IAmMember && !c.IAmLeader)
            actions.Add(new Ui.Row("close", Ui.Red, L.T("clan.leave"), L.T("clan.leave.sub"), () => LeaveAsync(b), null, "клан: выйти"));
        if (c.IAmLeader)
            actions.Add(new Ui.Row("close", Ui.Red, L.T("clan.dissolve"), L.T("clan.dissolve.sub"), () => DissolveAsync(b), null, "клан: распустить"));
        // Not a member: show a pending request, offer to join.
        if (!c.IAmMember)
        {
            // The player's own pending request or invite with this clan, if any, decides the join
            // note.
            var pending = me.Requests.FirstOrDefault(r => r.ClanId == b.Id);
            // Note priority: being invited, then a request already sent, then membership in
            // another clan, and otherwise the note about bringing one's own land.
            var note = pending?.Kind == "invite" ? L.T("clan.join.invited")
                     : pending?.Kind == "request" ? L.T("clan.join.sent")
                     : otherClan ? L.T("clan.join.other")
                     : L.T("clan.join.own_land");
            // The button reads as accepting an invite when one exists, but both labels lead to
            // JoinAsync.
            actions.Add(new Ui.Row("plus", Ui.Accent, pending?.Kind == "invite" ? L.T("clan.act.accept_invite") : L.T("clan.join"), note, () => JoinAsync(b.Id, b.Tag), null, "клан: вступить"));
        }
        // The supervisor row is shown to supervisors whether or not they belong to the clan.
        if (_api.IsSupervisor)
            actions.Add(new Ui.Row("shield", Ui.Soft, L.T("clan.supervisor"), L.T("clan.supervisor.sub"), () => AdminRenameAsync(b), null, "клан: супервизор"));
        if (actions.Count > 0) _content.Add(Ui.Rows(actions.ToArray()));
    }

    /// <summary>Opens the clan's own community chat.</summary>
    private async Task OpenChatAsync(Guid comm, ClanBriefDto b)
    {
        // Builds a minimal CommunityDto from the community id and the clan's display name, with
        // fixed values in the other fields, for the chat page.
        var c = new CommunityDto(comm, Guid.Empty, ClanRules.Display(b.Tag, b.Name), null, false, null, 0, "geo", null);
        await Nav.Push(Navigation, new CommunityChatPage(_api, c));
    }

    /// <summary>Opens the map centred on the clan's land, or tells that there is none.</summary>
    private async Task OpenLandAsync(ClanBriefDto b)
    {
        // Fetches the capture players and takes the entry whose UserId equals the clan id. Focus
        // gives a map position only when that entry has land to centre on.
        var players = await _api.GetCapturePlayersAsync();
        var mine = players?.FirstOrDefault(p => p.UserId == b.Id);
        if (mine is not null && CapturePlayersView.Focus(mine) is { } f)
        {
            await Nav.OpenMapAt(Navigation, f.lat, f.lon, f.zoom, false);
            return;
        }
        // A null list means the fetch failed; an empty match means the clan has no land.
        await DisplayAlertAsync(ClanRules.Title(L.Book),
            players == null ? ClanRules.FailText(L.Book) : L.T("clan.no_land_alert"), L.T("common.got_it"));
    }

    /// <summary>Joining: a leader of another clan can't switch; a member is warned about the switch first, then two
    /// confirms, then the request goes out and the answer is shown.</summary>
    private async Task JoinAsync(Guid clan, string tag)
    {
        if (_busy || _me == null) return;
        var me = _me;
        // The switch checks apply only when the player already belongs to a different clan.
        if (me.Clan is { } prev && prev.Id != clan)
        {
            // A leader of another clan is stopped here with an explanation and never reaches the
            // confirms.
            if (me.Leader)
            {
                await DisplayAlertAsync(ClanRules.Title(L.Book), ClanRules.Text("leader_stays", L.Book), L.T("common.got_it"));
                return;
            }
            // Tells SwitchWarning whether the target clan invited the player.
            var back = me.Requests.Any(r => r.ClanId == clan && r.Kind == "invite");
            if (!await DisplayAlertAsync(ClanRules.Title(L.Book),
                                   ClanRules.SwitchWarning(prev.Tag, tag, me.MyPiecesM2, back, L.Book),
                                   L.T("common.next"), L.T("common.cancel")))
                return;
        }
        // One confirm for the rule, one final one — so nobody joins by mistake.
        if (!await DisplayAlertAsync(L.F("clan.join_title", tag),
                               ClanRules.JoinWarning(me.MyLandM2, tag, L.Book), L.T("common.next"), L.T("common.cancel"))) return;
        // Second, final confirm with the same warning but its own confirm button.
        if (!await DisplayAlertAsync(L.T("clan.sure"),
                               ClanRules.JoinWarning(me.MyLandM2, tag, L.Book),
                               ClanRules.JoinConfirmButton(L.Book), L.T("common.cancel"))) return;
        // _busy covers the server call and the result alert only, not the confirms before it.
        _busy = true;
        try
        {
            var r = await _api.AskClanAsync(clan);
            AppLog.Info("CLAN", "клан: вступить — " + (r?.Status ?? "нет связи"));
            await DisplayAlertAsync(ClanRules.Title(L.Book), r?.Text ?? ClanRules.FailText(L.Book), L.T("common.got_it"));
        }
        finally { _busy = false; }
        // Reloads so a successful join shows the clan as one's own.
        await LoadAsync();
    }

    private async Task LeaveAsync(ClanBriefDto b)
    {
        // The leave warning uses the player's own piece area, which it states the player would
        // lose.
        if (_busy || _me == null) return;
        if (!await DisplayAlertAsync(L.T("clan.leave"),
                               ClanRules.LeaveWarning(b.Tag, _me.MyPiecesM2, L.Book), L.T("clan.leave_yes"), L.T("clan.leave_stay"))) return;
        await RunAsync(() => _api.LeaveClanAsync(), "выйти");
    }

    /// <summary>
    /// Dissolving needs two confirms: the rules warning, then one naming the clan.
    /// </summary>
    private async Task DissolveAsync(ClanBriefDto b)
    {
        if (_busy) return;
        if (!await DisplayAlertAsync(L.F("clan.dissolve_title", b.Tag),
                               ClanRules.DissolveWarning(L.Book), L.T("common.next"), L.T("common.cancel"))) return;
        if (!await DisplayAlertAsync(L.T("clan.dissolve_sure"),
                               L.F("clan.dissolve_msg", ClanRules.Display(b.Tag, b.Name)),
                               L.T("clan.dissolve_yes"), L.T("common.cancel"))) return;
        await RunAsync(() => _api.DissolveClanAsync(b.Id), "распустить");
    }

    /// <summary>
    /// Shared tail for single-call actions: call, log, show the server's text, reload. If the call
    /// throws, _busy is still cleared, but no alert or reload follows.
    /// </summary>
    private async Task RunAsync(Func<Task<ClanActionResponse?>> call, string what)
    {
        _busy = true;
        ClanActionResponse? r;
        try { r = await call(); }
        finally { _busy = false; }
        // A null response is logged as no connection and shown as the failure text.
        AppLog.Info("CLAN", "клан: " + what + " — " + (r?.Status ?? "нет связи"));
        await DisplayAlertAsync(ClanRules.Title(L.Book), r?.Text ?? ClanRules.FailText(L.Book), L.T("common.got_it"));
        await LoadAsync();
    }

    private async Task MemberAsync(ClanDto c, ClanMemberDto m)
    {
        if (_busy) return;
        var btns = new List<string> { L.T("clan.member.profile") };
        // Pass-leadership and kick are offered only to the leader, and never for the leader's own
        // row.
        var canAdmin = c.IAmLeader && !m.Leader;                 // the leader acts on the others only
        if (canAdmin) { btns.Add(L.T("clan.pass_leader")); btns.Add(L.T("clan.kick")); }
        // Cancel returns the cancel label, which matches none of the branches below, so nothing
        // happens.
        var act = await DisplayActionSheetAsync(ProfileName.Short(m.Name), L.T("common.cancel"), null, btns.ToArray());
        // Branches compare against freshly translated labels, which equal the ones shown in the
        // sheet.
        if (act == L.T("clan.member.profile"))
        {
            await Nav.Push(Navigation, new PublicProfilePage(_api, m.UserId));
            return;
        }
        if (act == L.T("clan.pass_leader"))
        {
            if (!await DisplayAlertAsync(L.T("clan.pass_leader"),
                                   L.F("clan.pass_leader.msg", ProfileName.Short(m.Name), c.Clan!.Tag),
                                   L.T("clan.pass_yes"), L.T("common.cancel"))) return;
            // c.Clan was already dereferenced with ! in the confirm above.
            await RunAsync(() => _api.PassLeaderAsync(c.Clan.Id, m.UserId), "лидерство");
        }
        else if (act == L.T("clan.kick"))
        {
            // The kick warning states the member's piece area.
            if (!await DisplayAlertAsync(L.T("clan.kick"),
                                   ClanRules.KickWarning(ProfileName.Short(m.Name), m.PiecesM2, L.Book),
                                   L.T("clan.kick"), L.T("common.cancel"))) return;
            await RunAsync(() => _api.KickFromClanAsync(c.Clan!.Id, m.UserId), "исключить");
        }
    }

    /// <summary>"Invite a player to the clan": search players by name and send the chosen one an invitation.</summary>
    private View InviteBox(ClanBriefDto b)
    {
        // Search box for the leader's invite section; results appear below it in people.
        var search = new Entry
        {
            Placeholder = L.T("clan.name_ph"),
            TextColor = Ui.Body, PlaceholderColor = Ui.Muted, FontSize = 15,
            ReturnType = ReturnType.Search
        };
        SemanticProperties.SetDescription(search, L.T("clan.invite_desc"));
        var people = new VerticalStackLayout { Spacing = 0 };
        // The handler is an async lambda, so all of its work sits inside try and any exception is
        // only logged.
        search.TextChanged += async (_, _) =>
        {
            try
            {
            _searchCts?.Cancel();
            // The new source is stored in the field for the next keystroke and kept in cts, so
            // this run can tell whether a later keystroke replaced it.
            var cts = _searchCts = new CancellationTokenSource();
            var q = (search.Text ?? "").Trim();
            people.Clear();
            // Queries shorter than 2 characters clear the list and search nothing.
            if (q.Length < 2) return;
            // 350 ms debounce. Typing again within it cancels the delay and this run ends.
            try { await Task.Delay(350, cts.Token); }
            catch (TaskCanceledException) { return; }
            var found = await _api.SearchUsersAsync(q, "name");
            // The search call has no token, so a result arriving after a newer keystroke is thrown
            // away here instead.
            if (cts.IsCancellationRequested) return;
            people.Clear();
            if (found == null) { people.Add(Note(ClanRules.FailText(L.Book))); return; }
            if (found.Count == 0) { people.Add(Note(L.T("clan.nobody"))); return; }
            // At most 20 players are listed.
            foreach (var u in found.Take(20))
            {
                // The display name falls back to the nickname.
                people.Add(new Ui.Row("user", Ui.Sky, ProfileName.Short(u.DisplayName ?? u.Nickname), PeopleListRules.SubLine(u),
                    () => InviteAsync(b, u), null, "клан: пригласить игрока"));
            }
            }
            catch (Exception e) { AppLog.Warn("CLAN", "клан: поиск: " + e.GetType().Name); }
        };
        return new VerticalStackLayout
        {
            Children = { new ContentView { Padding = new Thickness(14, 4), Content = search }, people }
        };
    }

    private async Task InviteAsync(ClanBriefDto b, UserSearchItemDto u)
    {
        if (_busy) return;
        var label = u.DisplayName ?? u.Nickname;
        var sub = PeopleListRules.SubLine(u);
        // The message uses the sub-line variant only when PeopleListRules.SubLine gives non-empty
        // text.
        if (!await DisplayAlertAsync(L.F("clan.invite_title", b.Tag),
                               sub.Length > 0
                                   ? L.F("clan.invite_msg.sub", label, sub)
                                   : L.F("clan.invite_msg", label),
                               L.T("clan.invite_yes"), L.T("common.cancel"))) return;
        await RunAsync(() => _api.InviteToClanAsync(b.Id, u.Id), "пригласить");
    }

    /// <summary>Asks for the clan name, then the tag; each is normalised and checked.</summary>
    private async Task<(string Name, string Tag)?> AskNameAsync(string title, string? name0, string? tag0)
    {
        // Asks for the name with a 32-character input limit and a 3–32 hint, prefilled for
        // renames. Cancelling either prompt returns null.
        var name = await DisplayPromptAsync(title, L.F("clan.ask_name", 3, 32), L.T("common.next"), L.T("common.cancel"), L.T("clan.ask_name.ph"), 32, Keyboard.Text, name0 ?? "");
        if (name == null) return null;
        // The name is normalised before the check, so the check and the server see the same text.
        name = ClanRules.NormName(name);
        if (!ClanRules.NameOk(name)) { await DisplayAlertAsync(title, ClanRules.Text("bad_name", L.Book), L.T("common.got_it")); return null; }
        // The tag prompt limits input to 4 characters and hints 3–4.
        var tag = await DisplayPromptAsync(title, L.F("clan.ask_tag", 3, 4), L.T("common.next"), L.T("common.cancel"), L.T("clan.ask_tag.ph"), 4, Keyboard.Text, tag0 ?? "");
        if (tag == null) return null;
        tag = ClanRules.NormTag(tag);
        if (!ClanRules.TagOk(tag)) { await DisplayAlertAsync(title, ClanRules.Text("bad_tag", L.Book), L.T("common.got_it")); return null; }
        return (name, tag);
    }

    /// <summary>
    /// Order: name and tag, wallet state, a land warning, payment choice, then the create call.
    /// </summary>
    private async Task CreateAsync()
    {
        if (_busy || _me == null) return;
        var nt = await AskNameAsync(L.T("clan.create"), null, null);
        if (nt is null) return;
        var w = await _api.GetWalletAsync();
        // A failed wallet fetch and a disabled wallet each stop with their own message.
        if (w == null) { await DisplayAlertAsync(ClanRules.Title(L.Book), WalletRules.FailText(L.Book), L.T("common.got_it")); return; }
        if (!w.Enabled) { await DisplayAlertAsync(ClanRules.Title(L.Book), WalletRules.OffText(L.Book), L.T("common.got_it")); return; }
        var me = _me;
        // Only a player with at least 1 m² of land gets the land warning before paying.
        if (me.MyLandM2 >= 1
            && !await DisplayAlertAsync(L.F("clan.clan_of", ClanRules.Display(nt.Value.Tag, nt.Value.Name)),
                                  ClanRules.JoinWarning(me.MyLandM2, nt.Value.Tag, L.Book), L.T("common.next"), L.T("common.cancel")))
            return;

        var price = Price("clan_create");
        var ch = await WalletPay.ConfirmAsync(this, w,
                                            L.F("clan.what.create", nt.Value.Tag),
                                            price, false);
        // _busy is checked again because another action may have started while the payment dialog
        // was open.
        if (!ch.Go || _busy) return;
        // Sends the chosen stones, the quoted price and the exact flag from the payment dialog.
        await RunAsync(() => _api.CreateClanAsync(nt.Value.Name, nt.Value.Tag, ch.StoneList, price, ch.Exact), "создать");
    }

    private async Task RenameAsync(ClanBriefDto b)
    {
        if (_busy) return;
        // The rename gate works from the clan's last rename time and the current UTC time.
        if (!ClanRules.CanRename(_clan?.RenamedAt, DateTime.UtcNow))
        { await DisplayAlertAsync(ClanRules.Title(L.Book), ClanRules.Text("wait_rename", L.Book), L.T("common.got_it")); return; }
        var nt = await AskNameAsync(L.T("clan.rename"), b.Name, b.Tag);
        if (nt is null) return;
        // Compares after normalisation, so a name that normalises to the current one is refused
        // before any payment.
        if (nt.Value.Name == b.Name && nt.Value.Tag == b.Tag)
        { await DisplayAlertAsync(ClanRules.Title(L.Book), ClanRules.Text("same_name", L.Book), L.T("common.got_it")); return; }
        var w = await _api.GetWalletAsync();
        if (w == null) { await DisplayAlertAsync(ClanRules.Title(L.Book), WalletRules.FailText(L.Book), L.T("common.got_it")); return; }
        var price = Price("clan_rename");
        var ch = await WalletPay.ConfirmAsync(this, w, L.F("clan.what.rename", nt.Value.Tag), price, false);
        if (!ch.Go || _busy) return;
        await RunAsync(() => _api.RenameClanAsync(b.Id, nt.Value.Name, nt.Value.Tag, ch.StoneList, price, ch.Exact), "название");
    }

    private async Task AdminRenameAsync(ClanBriefDto b)
    {
        // Supervisor rename: the same prompts, with no wallet or price involved.
        var nt = await AskNameAsync(L.T("clan.supervisor.title"), b.Name, b.Tag);
        if (nt is null) return;
        await RunAsync(() => _api.AdminRenameClanAsync(b.Id, nt.Value.Name, nt.Value.Tag), "название супервизором");
    }

    /// <summary>Emblem: pick one from the catalogue or draw one's own, both for coins; a pending own emblem can be
    /// withdrawn here, and the current emblem can be removed.</summary>
    private async Task EmblemAsync(ClanBriefDto b, List<LookRequestDto> looks)
    {
        if (_busy) return;
        // A drawn emblem still waiting for review; at most the first such request is used.
        var pending = looks.FirstOrDefault(x => x.Kind == "icon" && x.Status == "pending");
        var oCat = L.F("clan.emblem.catalog", PriceText("clan_emblem")); var oDraw = L.F("clan.emblem.draw", PriceText("clan_emblem_custom"));
        var oCancelOwn = L.T("clan.emblem.cancel_own"); var oRemove = L.T("clan.emblem.remove"); var oCancel = L.T("common.cancel");
        // The second option is drawing one's own emblem, or withdrawing it while one is pending.
        var opts = new List<string> { oCat, pending == null ? oDraw : oCancelOwn };
        // Removing is offered only when the clan has an emblem.
        if (b.Emblem != null) opts.Add(oRemove);
        // Sheet title: the pending text with its money note, else the result of the first finished
        // icon request (approved, or rejected with its reason tail), else the plain title.
        var msg = pending != null ? L.T("clan.emblem.pending") + LooksTexts.PendingMoney(pending)
            : looks.FirstOrDefault(x => x.Kind == "icon" && x.Status != "pending") is { } done
                ? done.Status == "approved" ? L.T("clan.emblem.approved") : L.T("clan.emblem.rejected") + LooksTexts.RejectedTail(done)
                : L.T("clan.emblem.title");
        var act = await DisplayActionSheetAsync(msg, oCancel, null, opts.ToArray());
        if (act == null || act == oCancel) return;
        if (act == oCat)
        {
            // The catalogue page gets the current emblem and the catalogue price.
            await Nav.Push(Navigation, new ClanEmblemPage(_api, b.Id, b.Tag, b.Emblem, Price("clan_emblem")));
            return;
        }
        if (act == oDraw)
        {
            await Nav.Push(Navigation, new IconEditorPage(_api, Price("clan_emblem_custom"), b.Id));
            return;
        }
        if (act == oCancelOwn)
        {
            // pending is non-null here because this option exists only while a drawn emblem is
            // pending.
            if (!await DisplayAlertAsync(L.T("clan.emblem.own"), L.F("clan.emblem.cancel_q", LooksTexts.CancelMoney(pending!)),
                                   L.T("icon_shop.cancel_btn"), L.T("icon_shop.keep"))) return;
            await RunAsync(() => _api.CancelClanEmblemAsync(b.Id), "эмблема: отмена");
            return;
        }
        if (act == oRemove)
        {
            // Removing an emblem of one's own needs a confirm because ClanRules.OwnEmblemLost
            // warns it is lost; a catalogue emblem is removed without asking.
            if (b.Emblem is { } ce && ClanRules.IsOwnEmblem(ce) && !await DisplayAlertAsync(L.T("clan.emblem.remove_title"), ClanRules.OwnEmblemLost(L.Book),
                                   L.T("clan.emblem.remove_yes"), L.T("icon_shop.keep"))) return;
            // Sending null as the emblem removes it.
            await RunAsync(() => _api.ClanEmblemAsync(b.Id, null), "эмблема: снять");
        }
    }
}
