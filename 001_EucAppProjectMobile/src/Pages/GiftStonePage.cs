/*
 * Lets the user give one of their wallet stones to another user. On appearing, the page loads the
 * wallet and hides the form when the wallet or gifts are switched off; otherwise it lists the
 * giftable stones as radio rows. Typing in the search field runs a delayed user search whose
 * results become selectable rows. Each selection rebuilds its list and calls Render, which writes
 * the summary and enables the give button. Giving asks for confirmation, sends the request, shows
 * the server's reply, clears the choices on an "ok" status and reloads the wallet.
 */
using System.Linq;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>Подарок камня: выбор камня и получателя, подтверждение и отправка.</summary>
public sealed class GiftStonePage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Last wallet that loaded successfully; it is null until then, and LoadAsync uses that to
    /// decide whether to show the loading text.
    /// </summary>
    private WalletDto? _wallet;
    /// <summary>
    /// Id of the selected stone; ShowStones resets it when that stone is no longer in the giftable
    /// list.
    /// </summary>
    private long? _stone;
    private UserSearchItemDto? _to;
    /// <summary>
    /// True while GiveAsync runs; it blocks a second gift and keeps the button disabled through the
    /// confirmation and the request.
    /// </summary>
    private bool _busy;

    private readonly Label _status;
    private readonly VerticalStackLayout _content;
    private readonly VerticalStackLayout _stones;
    private readonly Entry _search;
    private readonly VerticalStackLayout _people;
    private readonly Label _summary;
    private readonly Button _give;
    private readonly Label _rule;
    /// <summary>
    /// Belongs to the latest search only; each keystroke cancels the previous one, so stale queries
    /// never draw results.
    /// </summary>
    private System.Threading.CancellationTokenSource? _searchCts;
    /// <summary>
    /// Users currently drawn by ShowPeople, at most 20.
    /// </summary>
    private List<UserSearchItemDto> _found = new();

    public static string Title0 => L.T("gift.title");

    public GiftStonePage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _status = new Label { TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap };
        _content = new VerticalStackLayout { Spacing = 14, IsVisible = false };

        _stones = new VerticalStackLayout { Spacing = 0 };
        _search = new Entry
        {
            Placeholder = L.T("gift.search"),
            TextColor = Ui.Body,
            PlaceholderColor = Ui.Muted,
            FontSize = 15,
            ReturnType = ReturnType.Search,
        };
        _people = new VerticalStackLayout { Spacing = 0 };
        _summary = new Label { TextColor = Ui.Body, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
        _rule = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(4, 0) };
        _give = new Button
        {
            Text = L.T("gift.give"),
            BackgroundColor = Ui.Accent,
            TextColor = Ui.AccentDeep,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 22,
            MinimumHeightRequest = 46,
            IsEnabled = false,
        };
        // The handler is async void, so exceptions are caught here; GiveAsync already logs its
        // own.
        _give.Clicked += async (_, _) => { try { await GiveAsync(); } catch { } };

        // The returned task is not awaited; SearchAsync catches and logs its own exceptions.
        _search.TextChanged += (_, _) => SearchAsync();
        SemanticProperties.SetDescription(_search, L.T("gift.search_desc"));

        _content.Add(_rule);
        _content.Add(Ui.GroupTitle(L.T("gift.which_stone")));
        _content.Add(Ui.Card(_stones));
        _content.Add(Ui.GroupTitle(L.T("gift.to")));
        _content.Add(Ui.Card(new VerticalStackLayout
        {
            Children =
            {
                new ContentView { Padding = new Thickness(14, 4), Content = _search },
                _people,
            },
        }));
        _content.Add(_summary);
        _content.Add(_give);

        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children =
            {
                Ui.BackHeader(this, Title0, PresetHint.Button(this, Title0, EucAppProject.Shared.GiftRules.Hint(L.Book))).Row(0),
                new ScrollView
                {
                    Content = new VerticalStackLayout
                    {
                        Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
                        Children = { _status, _content },
                    },
                }.Row(1),
            },
        };
    }

    /// <summary>
    /// Runs every time the page appears, so the wallet is reloaded on each return; errors are only
    /// logged.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { AppLog.Warn("WALLET", "подарок: экран: " + ex.GetType().Name); }
    }

    private async Task LoadAsync()
    {
        // The loading text appears only before the first successful load; later reloads clear the
        // status instead.
        _status.Text = _wallet == null ? L.T("journal.loading") : "";
        var w = await _api.GetWalletAsync();
        // A null wallet means the request failed; the content's visibility is left as it was.
        if (w is null)
        {
            _status.Text = WalletRules.FailText(L.Book);
            return;
        }
        _wallet = w;
        if (!w.Enabled)
        {
            _status.Text = WalletRules.OffText(L.Book);
            _content.IsVisible = false;
            return;
        }
        if (!w.Gifts)
        {
            _status.Text = GiftRules.OffLine(L.Book);
            _content.IsVisible = false;
            return;
        }
        _status.Text = "";
        _content.IsVisible = true;
        _rule.Text = GiftRules.Rule(w.GiftMinAgeDays, w.GiftPerDay, L.Book);
        ShowStones();
    }

    private void ShowStones()
    {
        var w = _wallet;
        if (w is null) return;
        // If the selected stone has dropped out of the giftable list, for example after it was
        // given away, the selection is cleared.
        var mine = GiftRules.Giftable(w.Stones).ToList();
        if (_stone is { } sel && !mine.Any(s => s.Id == sel)) _stone = null;
        _stones.Clear();
        // With no giftable stones, an explanatory line takes the place of the rows, and the loop
        // below adds nothing.
        if (mine.Count == 0)
            _stones.Add(new Label
            {
                Text = GiftRules.RowSub(w.Stones, L.Book), TextColor = Ui.Muted, FontSize = 13,
                Margin = new Thickness(14, 10), LineBreakMode = LineBreakMode.WordWrap,
            });
        var i = 0;
        foreach (var s in mine)
        {
            // Separators go only between rows: three stones give two hairlines.
            if (i++ > 0) _stones.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline, Margin = new Thickness(14, 0, 0, 0) });
            _stones.Add(StoneRow(s));
        }
        // Render is called last because the selection may just have been cleared.
        Render();
    }

    private View StoneRow(WalletStoneDto s)
    {
        var radio = new Label
        {
            Text = _stone == s.Id ? "●" : "○",
            TextColor = Ui.Accent, FontSize = 18, VerticalOptions = LayoutOptions.Center,
        };
        // The icon name uses the level clamped to 1..10 as two digits: level 3 gives "gem03.png",
        // level 0 gives "gem01.png" and level 12 gives "gem10.png".
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10, Padding = new Thickness(14, 8),
            Children =
            {
                radio.Col(0),
                new Image
                {
                    Source = "gem" + Math.Clamp(s.Level, 1, 10).ToString("00") + ".png", WidthRequest = 28, HeightRequest = 28,
                    VerticalOptions = LayoutOptions.Center,
                }.Col(1),
                new Label
                {
                    Text = WalletRules.StoneTitle(s.Level, s.Points, L.Book),
                    TextColor = Ui.Body, FontSize = 15, VerticalOptions = LayoutOptions.Center,
                }.Col(2),
            },
        };
        var tap = new TapGestureRecognizer();
        // Tapping a row selects it and rebuilds the whole list, which moves the filled mark.
        tap.Tapped += (_, _) => { _stone = s.Id; ShowStones(); };
        row.GestureRecognizers.Add(tap);
        // The screen-reader text states the selection, because the radio glyph alone carries no
        // meaning when read aloud.
        SemanticProperties.SetDescription(row,
            _stone == s.Id ? L.F("gift.selected", WalletRules.StoneTitle(s.Level, s.Points, L.Book)) : WalletRules.StoneTitle(s.Level, s.Points, L.Book));
        return row;
    }

    private async Task SearchAsync()
    {
        try
        {
            _searchCts?.Cancel();
            var cts = _searchCts = new System.Threading.CancellationTokenSource();
            var q = (_search.Text ?? "").Trim();
            // A query of under two characters after trimming clears the results without calling
            // the server.
            if (q.Length < 2)
            {
                _found = new();
                ShowPeople();
                return;
            }
            // This is a 350 ms pause; if another keystroke cancels it, this call ends silently.
            try { await Task.Delay(350, cts.Token); }
            catch (TaskCanceledException) { return; }
            var list = await _api.SearchUsersAsync(q, "name");
            // The request itself takes no token, so results that arrive after a newer search has
            // started are dropped here.
            if (cts.IsCancellationRequested) return;
            _people.Clear();
            // On failure or an empty result, a note replaces the rows and _found is left
            // unchanged.
            if (list == null)
            {
                _people.Add(Note(WalletRules.FailText(L.Book)));
                return;
            }
            if (list.Count == 0)
            {
                _people.Add(Note(L.T("gift.nobody")));
                return;
            }
            _found = list.Take(20).ToList();
            ShowPeople();
        }
        catch (Exception ex) { AppLog.Warn("WALLET", "подарок: поиск: " + ex.GetType().Name); }
    }

    private void ShowPeople()
    {
        _people.Clear();
        foreach (var u in _found)
        {
            // Selection is compared by Id, so the mark stays on a chosen user who appears again in
            // new results.
            var sel = _to?.Id == u.Id;
            var mark = new Label { Text = sel ? "●" : "○", TextColor = Ui.Accent, FontSize = 18, VerticalOptions = LayoutOptions.Center };
            // The row action stores the user, redraws the marks and refreshes the summary.
            var row = new Ui.Row("user", Ui.Sky, ProfileName.Short(u.DisplayName ?? u.Nickname), PeopleListRules.SubLine(u), () =>
            {
                _to = u;
                ShowPeople();
                Render();
                return Task.CompletedTask;
            }, mark, "подарок: выбрать игрока");
            SemanticProperties.SetDescription(row,
                sel ? L.F("gift.selected", u.DisplayName ?? u.Nickname) : u.DisplayName ?? u.Nickname);
            _people.Add(row);
        }
    }

    private static Label Note(string t) => new()
    {
        Text = t, TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(14, 8),
        LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>
    /// Looks the id up in all wallet stones, not just the giftable ones; returns null when nothing
    /// is selected or the id is absent.
    /// </summary>
    private WalletStoneDto? Chosen() => _wallet?.Stones.FirstOrDefault(s => s.Id == _stone);

    private void Render()
    {
        var s = Chosen();
        // The display name falls back to the nickname.
        var to = _to == null ? "" : (_to.DisplayName ?? _to.Nickname);
        var toSub = _to is null ? "" : PeopleListRules.SubLine(_to);
        // The summary asks first for a stone, then for a recipient; with both chosen, it uses the
        // variant with the sub-line when SubLine is non-empty.
        _summary.Text = s is null ? L.T("gift.pick_stone")
            : _to is null ? L.T("gift.pick_to")
            : toSub.Length > 0
                ? L.F("gift.summary_sub", WalletRules.StoneTitle(s.Level, s.Points, L.Book), to, toSub)
                : L.F("gift.summary", WalletRules.StoneTitle(s.Level, s.Points, L.Book), to);
        _give.IsEnabled = s is not null && _to is not null && !_busy;
    }

    private async Task GiveAsync()
    {
        var s = Chosen();
        // Guards against a double tap or a missing choice, even though the button should already
        // be disabled.
        if (_busy || s is null || _to is null) return;
        _busy = true;
        // Rendering right after setting _busy disables the button before the confirmation dialog
        // opens.
        Render();
        try
        {
            var who = _to.DisplayName ?? _to.Nickname;
            var toSub2 = PeopleListRules.SubLine(_to);
            // For example, a user named "Ann" with the sub-line "Team" is shown as "Ann (Team)".
            if (toSub2.Length > 0) who = who + " (" + toSub2 + ")";
            // Choosing cancel returns here, and the finally block still clears _busy.
            if (!await DisplayAlertAsync(Title0, GiftRules.Confirm(ArtifactRules.LevelAcc(s.Level, L.Book), s.Points, who, L.Book),
                L.T("gift.give"), L.T("common.cancel"))) return;
            var r = await _api.GiftStoneAsync(s.Id, _to.Id);
            // A null response is logged as no connection.
            AppLog.Info("WALLET", "подарок: " + (r?.Status ?? "нет связи"));
            // The server's text is shown when it is non-empty; otherwise the generic failure text
            // is shown.
            await DisplayAlertAsync(Title0, r?.Text is { Length: > 0 } t ? t : WalletRules.FailText(L.Book), L.T("common.got_it"));
            // Only an "ok" status clears the choices, so after any other reply the same stone and
            // recipient stay selected.
            if (r?.Status == "ok")
            {
                _stone = null;
                _to = null;
                // Emptying the text fires TextChanged; the resulting short query clears the
                // results again.
                _search.Text = "";
                _found = new();
                ShowPeople();
            }
            // The wallet reloads after any confirmed attempt, and ShowStones then drops a stone
            // that is no longer giftable.
            await LoadAsync();
        }
        catch (Exception ex) { AppLog.Warn("WALLET", "подарок: " + ex.GetType().Name); }
        finally { _busy = false; Render(); }
    }
}
