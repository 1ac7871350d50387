/*
 * Builds the wallet screen once in the constructor and refills it each time the page appears.
 * OnAppearing calls LoadAsync, which checks for a token, fetches the wallet through ApiClient and,
 * only when the wallet is enabled, passes it to Show. Show rewrites every row's sub text and
 * rebuilds the held-stone strip, the collection and the journal from scratch. Wording and number
 * formats come from WalletRules, GiftRules and L, so this class mostly places their output.
 * Tapping a row pushes another page that is given the same ApiClient.
 */
using EucAppProject.Mobile.Controls;
using Microsoft.Maui.Layouts;
using static EucAppProject.Mobile.Controls.Ui;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>Wallet — the client's own balance, held stones, collection and journal.
/// It reads the server's rules through WalletRules.</summary>
public sealed class WalletPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Label _status, _total, _sub;
    private readonly VerticalStackLayout _content;
    private readonly Ui.Row _captureRow, _stonesRow;
    private readonly FlexLayout _held;
    private readonly Label _heldEmpty;
    private readonly Ui.Row _colorRow, _iconRow, _giftRow;
    private readonly VerticalStackLayout _collection, _history;
    /// <summary>
    /// Set for the whole of LoadAsync, so a call that starts while a fetch is still running returns
    /// at once instead of queuing a second request.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Last wallet the server returned. It is assigned before the Enabled check, so it is also set
    /// when the wallet is switched off, and a later failed fetch leaves the previous value in
    /// place.
    /// </summary>
    public WalletDto? Wallet { get; private set; }

    public WalletPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = PageBrush();

        _status = new Label { TextColor = Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap };
        _total = new Label { TextColor = AccentText, FontSize = 32, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
        _sub = new Label { TextColor = Muted, FontSize = 13, HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };
        _content = new VerticalStackLayout { Spacing = 14, IsVisible = false };

        // Each row shows "…" as its sub text until Show replaces it with real values.
        _captureRow = new Ui.Row("trophy", Color.FromArgb("#F5B82E"), L.T("wallet.row.capture"), "…",
            tap: () => Nav.Push(Navigation, new CapturePointsPage(_api)), logAs: "кошелёк: захват");
        _stonesRow = new Ui.Row("gem", Violet, L.T("wallet.row.stones"), "…",
            tap: () => Nav.Push(Navigation, new ArtifactsBoardPage(_api)), logAs: "кошелёк: камни");

        // Shares one card with _heldEmpty, and Show makes exactly one of the two visible.
        _held = new FlexLayout { Wrap = FlexWrap.Wrap, AlignItems = FlexAlignItems.Center, Padding = new Thickness(14, 10) };
        _heldEmpty = new Label { Text = L.T("wallet.held_empty"), TextColor = Muted, FontSize = 13, Margin = new Thickness(14, 10), LineBreakMode = LineBreakMode.WordWrap };

        _colorRow = new Ui.Row("flag", Accent, L.T("wallet.row.color"), "…",
            tap: OpenColorAsync, logAs: "кошелёк: цвет");
        _iconRow = new Ui.Row("user", Sky, L.T("wallet.row.icon"), "…",
            tap: OpenIconAsync, logAs: "кошелёк: значок");
        _giftRow = new Ui.Row("gem", Amber, L.T("wallet.row.gift"), "…",
            tap: OpenGiftAsync, logAs: "кошелёк: подарить");

        _collection = new VerticalStackLayout { Spacing = 0 };
        _history = new VerticalStackLayout { Spacing = 0 };

        _content.Add(Ui.Card(new VerticalStackLayout
        {
            Spacing = 2, Padding = new Thickness(16, 14),
            Children = { _total, _sub },
        }));
        _content.Add(Ui.Rows(_captureRow, _stonesRow));
        _content.Add(Ui.GroupTitle(L.T("wallet.group.held")));
        _content.Add(Ui.Card(new VerticalStackLayout { Spacing = 0, Children = { _held, _heldEmpty } }));
        _content.Add(Ui.GroupTitle(L.T("wallet.group.spend")));
        _content.Add(Ui.Rows(_colorRow, _iconRow, _giftRow));
        _content.Add(Ui.GroupTitle(L.T("wallet.group.collection")));
        _content.Add(Ui.Card(_collection));
        _content.Add(Ui.GroupTitle(L.T("wallet.group.history")));
        _content.Add(Ui.Card(_history));

        // Row 0 sizes to the header and row 1 takes the remaining height, so only the body
        // scrolls.
        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } },
        };
        grid.Add(Ui.BackHeader(this, WalletRules.Title(L.Book),
            PresetHint.Button(this, WalletRules.Title(L.Book), WalletRules.Hint(L.Book))), 0, 0);
        grid.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 14, Padding = new Thickness(16, 4, 16, 24),
                Children = { _status, _content },
            },
        }, 0, 1);
        Content = grid;
    }

    /// <summary>
    /// An async void override has no caller to receive an exception, so any failure from LoadAsync
    /// is caught here and only its type name is logged.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); }
        catch (Exception ex) { AppLog.Warn("WALLET", "экран: " + ex.GetType().Name); }
    }

    public async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // Without a token there is nothing to fetch, so the body is hidden and only the
            // sign-in text shows.
            if (_api.State?.HasToken != true) { _status.Text = WalletRules.SignIn(L.Book); _content.IsVisible = false; return; }
            // The loading text appears only before the first successful fetch, so later refreshes
            // keep the old numbers on screen while the request runs.
            if (Wallet is null) _status.Text = L.T("common.loading");

            var wallet = await _api.GetWalletAsync();
            // On a failed fetch, _content visibility is left unchanged, so content from an earlier
            // load stays visible under the failure text.
            if (wallet is null) { _status.Text = WalletRules.FailText(L.Book); AppLog.Info("WALLET", "кошелёк: не загрузился"); return; }
            Wallet = wallet;

            if (!wallet.Enabled) { _status.Text = WalletRules.OffText(L.Book); _content.IsVisible = false; AppLog.Info("WALLET", "кошелёк: выключен"); return; }

            // Clears any earlier loading, failure or sign-in text before the content becomes
            // visible.
            _status.Text = "";
            Show(wallet);
            _content.IsVisible = true;
            AppLog.Info("WALLET", "кошелёк: загружен");
        }
        finally { _loading = false; }
    }

    private void Show(WalletDto w)
    {
        // Falls back to 0 when the server sends no price for a key. For example, with no
        // "icon_custom" entry the icon row shows L.N("wallet.coins.n", 0) for the custom price.
        string price(string key) { var n = w.Prices.TryGetValue(key, out var p) ? p : 0; return L.N("wallet.coins.n", n); }

        _total.Text = WalletRules.CoinsText(w.TotalCents, L.Book);
        _sub.Text = WalletRules.BalanceSub(w.SmallCents, w.Stones, L.Book);
        SemanticProperties.SetDescription(_total, L.F("wallet.total_desc", _total.Text));

        _captureRow.SetSub(WalletRules.CaptureLine(w.CapturePoints, w.CaptureRate, L.Book));
        _stonesRow.SetSub(WalletRules.StonesLine(w.StonePoints, L.Book));

        // Show runs on every appearance, so the containers are emptied first to keep items from
        // piling up.
        _held.Clear();
        foreach (var (level, count) in WalletRules.HeldStrip(w.Stones)) _held.Add(Gem(level, count));
        // Visibility depends on the raw w.Stones count, not on how many items HeldStrip produced.
        _held.IsVisible = w.Stones.Count > 0;
        _heldEmpty.IsVisible = w.Stones.Count == 0;

        // When the shop is off, both shop rows show the "shop_off" problem text instead of prices.
        _colorRow.SetSub(w.Shop ? L.F("wallet.row.color_sub", price("color"), price("color_custom"))
                                : WalletRules.ProblemText("shop_off", L.Book));
        _iconRow.SetSub(w.Shop ? L.F("wallet.row.icon_sub", price("icon"), price("icon_custom"))
                               : WalletRules.ProblemText("shop_off", L.Book));
        _giftRow.SetSub(w.Gifts ? GiftRules.RowSub(w.Stones, L.Book) : GiftRules.OffLine(L.Book));

        _collection.Clear();
        if (w.Collection.Count == 0)
            _collection.Add(new Label { Text = L.T("wallet.collection_empty"), TextColor = Muted, FontSize = 13, Margin = new Thickness(14, 10) });
        // The counter places a hairline before every item except the first, so three stones render
        // as stone, line, stone, line, stone. It is reset before the journal loop.
        int i = 0;
        foreach (var stone in w.Collection)
        {
            if (i++ > 0) _collection.Add(Line());
            _collection.Add(StoneLine(stone));
        }

        _history.Clear();
        if (w.History.Count == 0)
            _history.Add(new Label { Text = L.T("wallet.history_empty"), TextColor = Muted, FontSize = 13, Margin = new Thickness(14, 10) });
        i = 0;
        foreach (var entry in w.History)
        {
            if (i++ > 0) _history.Add(Line());
            _history.Add(EntryLine(entry));
        }
    }

    /// <summary>
    /// The 14-unit left margin matches the row padding, so separators start where the text does.
    /// </summary>
    private static BoxView Line() => new() { HeightRequest = 1, Color = Hairline, Margin = new Thickness(14, 0, 0, 0) };

    private static View Gem(int level, int count)
    {
        var row = new HorizontalStackLayout { Spacing = 2, Margin = new Thickness(0, 0, 10, 2) };
        // The level is formatted as two digits, so level 3 loads "gem03.png". Unlike StoneLine, no
        // clamping is applied here.
        row.Children.Add(new Image { Source = "gem" + level.ToString("00") + ".png", WidthRequest = 28, HeightRequest = 28 });
        row.Children.Add(new Label { Text = "×" + count, TextColor = Muted, FontSize = 13, VerticalOptions = LayoutOptions.Center });
        return row;
    }

    private static View StoneLine(WalletStoneDto s)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The level is clamped to 1–10 so an image name always exists, e.g. level 12 gives
        // "gem10.png" and level 0 gives "gem01.png". Stones that are no longer held are drawn at
        // 45% opacity with muted text.
        grid.Add(new Image
        {
            Source = "gem" + Math.Clamp(s.Level, 1, 10).ToString("00") + ".png", WidthRequest = 28, HeightRequest = 28,
            Opacity = s.Held ? 1 : 0.45, VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        var text = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        text.Children.Add(new Label { Text = WalletRules.StoneTitle(s.Level, s.Points, L.Book), TextColor = s.Held ? Body : Muted, FontSize = 14 });
        // WalletRules receives a converter to local time so the times it formats match the device
        // clock.
        text.Children.Add(new Label { Text = WalletRules.StoneFate(s, t => t.ToLocalTime(), L.Book), TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap });
        grid.Add(text, 1, 0);
        return grid;
    }

    private static View EntryLine(WalletEntryDto e)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var text = new VerticalStackLayout { Spacing = 0 };
        text.Children.Add(new Label
        {
            Text = WalletRules.EntryText(e.Kind, e.Level, e.Src, e.Item, e.Peer, e.Note, L.Book),
            TextColor = Body, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap,
        });
        // Shows day, month and time with no year, e.g. "05.03 14:07" in local time.
        text.Children.Add(new Label { Text = e.At.ToLocalTime().ToString("dd.MM HH:mm"), TextColor = Muted, FontSize = 12 });
        grid.Add(text, 0, 0);
        // Only positive amounts use the accent colour, while zero and negative amounts use Soft.
        grid.Add(new Label
        {
            Text = WalletRules.Signed(e.Cents, L.Book),
            TextColor = e.Cents > 0 ? AccentText : Soft,
            FontSize = 15, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
        }, 1, 0);
        return grid;
    }

    /// <summary>
    /// Each shop page gets the same ApiClient, so it works with the same session.
    /// </summary>
    private Task OpenColorAsync() => Nav.Push(Navigation, new ColorShopPage(_api));
    private Task OpenIconAsync() => Nav.Push(Navigation, new IconShopPage(_api));
    private Task OpenGiftAsync() => Nav.Push(Navigation, new GiftStonePage(_api));
}
