/*
 * Lets a player buy a territory colour, or a clan leader buy the clan's colour when a clan id is
 * passed, from a fixed palette or as a custom hex. OnAppearing runs LoadAsync, which fetches the
 * colour state and the wallet. For a clan, LoadAsync rebuilds the state from the clan's own data
 * and from the wallet price table. Show then draws the current colour, the rule text, the palette
 * grid and the request line. The hex entry and the three sliders mirror each other through
 * OnHexTyped and OnSliders. BuyAsync and CancelAsync share one busy flag, call the player or clan
 * API depending on the clan id, then drop the wallet and reload.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Магазин цвета территории. Игрок красит свою землю, глава клана — землю клана.
/// </summary>
public sealed class ColorShopPage : ContentPage
{
    readonly ApiClient _api;
    /// <summary>Клан — если магазин открыт оттуда (глава).</summary>
    readonly Guid? _clan;
    readonly string? _clanTag;

    /// <summary>
    /// Null until a load succeeds; while null, OnHexTyped keeps the send button disabled and
    /// BuyAsync does nothing.
    /// </summary>
    LookColorDto? _state;
    /// <summary>
    /// Cached between loads; BuyAsync fetches it again if it is null.
    /// </summary>
    WalletDto? _wallet;
    /// <summary>
    /// Set for the whole of a buy or cancel request, so a second tap cannot start another one, and
    /// it keeps the send button disabled.
    /// </summary>
    bool _busy;

    readonly Label _status;
    readonly BoxView _currentSwatch;
    readonly Label _currentText;
    readonly Label _rule;
    readonly VerticalStackLayout _palette, _content;
    readonly Entry _hex;
    readonly BoxView _customSwatch;
    readonly Slider _h, _l, _c;     // тон, яркость, насыщенность — считаем вместе
    readonly Label _check;
    readonly Button _send;
    readonly Label _pending;
    readonly Button _cancel;
    /// <summary>
    /// Raised while one side of the hex/slider pair writes the other, so the change handlers it
    /// fires do not write back and loop.
    /// </summary>
    bool _syncing;

    public static string Title0 => L.T("color.title");
    /// <summary>
    /// Uses a fixed palette count of 160; a null or non-positive changeDays drops the cooldown
    /// sentence, because a lifted comparison with null is false.
    /// </summary>
    public static string Hint(double? nearKm, int? changeDays) => L.F("color.hint",
        L.N("color.palette.n", 160),
        NearText(nearKm), 3,
        changeDays > 0 ? L.N("color.change_days.n", changeDays!.Value) + ". " : "");
    /// <summary>
    /// Gives an empty string for a null, zero or negative radius, so the hint just leaves that part
    /// out.
    /// </summary>
    static string NearText(double? nearKm) =>
        nearKm is > 0 ? L.F("color.near", UnitText.Km((double)nearKm, L.Unit(((double)nearKm).ToString("0", L.NumCulture), "unit.km"))) : "";

    public static string ClanTitle => L.T("color.clan_title");
    public static string ClanHint(double? nearKm, int? changeDays) => L.F("color.clan_hint",
        L.N("color.palette.n", 160),
        NearText(nearKm),
        changeDays > 0 ? L.N("color.clan_change_days.n", changeDays!.Value) + ". " : "");

    /// <summary>
    /// Personal shop: no clan id and no tag.
    /// </summary>
    public ColorShopPage(ApiClient api) : this(api, null, null) { }
    public ColorShopPage(ApiClient api, Guid? clanId, string? clanTag)
    {
        _api = api; _clan = clanId; _clanTag = clanTag;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _status = new Label { TextColor = Ui.Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap };
        _currentSwatch = new BoxView { WidthRequest = 44, HeightRequest = 44, CornerRadius = 10, Color = Ui.Edge };
        _currentText = new Label { TextColor = Ui.Body, FontSize = 15, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center };
        _rule = new Label { TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        _palette = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(12, 10) };
        _content = new VerticalStackLayout { Spacing = 14, IsVisible = false };

        // Seven characters fits a leading '#' plus six hex digits, the format shown in the
        // placeholder.
        _hex = new Entry { Placeholder = "#FF7A1A", MaxLength = 7, TextColor = Ui.Body, PlaceholderColor = Ui.Muted, FontSize = 16, Keyboard = Keyboard.Plain, WidthRequest = 120 };
        _customSwatch = new BoxView { WidthRequest = 44, HeightRequest = 44, CornerRadius = 10, Color = Ui.Edge };
        // Hue runs over 0–360 degrees; lightness and chroma have narrower ranges, and OnHexTyped
        // clamps converted values into them.
        _h = new Slider { Minimum = 0, Maximum = 360, Value = 30, MinimumTrackColor = Ui.Accent };
        _l = new Slider { Minimum = 0.50, Maximum = 0.90, Value = 0.72, MinimumTrackColor = Ui.Accent };
        _c = new Slider { Minimum = 0.05, Maximum = 0.30, Value = 0.18, MinimumTrackColor = Ui.Accent };
        _check = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        _send = new Button
        {
            Text = L.T("color.send"), BackgroundColor = Ui.Accent, TextColor = Ui.AccentDeep,
            FontAttributes = FontAttributes.Bold, CornerRadius = 22, MinimumHeightRequest = 46, IsEnabled = false,
        };
        _pending = new Label { TextColor = Ui.Body, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        _cancel = new Button { Text = L.T("icon_shop.cancel_btn"), BackgroundColor = Ui.Surface, BorderColor = Ui.Edge, BorderWidth = 1, TextColor = Ui.Soft, CornerRadius = 22, MinimumHeightRequest = 44, IsVisible = false };
        // Each handler catches everything and logs only the exception type, since an exception
        // thrown from an async lambda event handler would otherwise go unhandled.
        _send.Clicked += async (_, _) => { try { await BuyAsync(_hex.Text, custom: true); } catch (Exception ex) { AppLog.Warn("LOOKS", $"цвет: свой: {ex.GetType().Name}"); } };
        _cancel.Clicked += async (_, _) => { try { await CancelAsync(); } catch (Exception ex) { AppLog.Warn("LOOKS", $"цвет: отмена: {ex.GetType().Name}"); } };
        _hex.TextChanged += (_, _) => OnHexTyped();
        // Every slider feeds the same handler, because the hex is always computed from all three
        // values together.
        foreach (var s in new[] { _h, _l, _c }) s.ValueChanged += (_, _) => OnSliders();
        SemanticProperties.SetDescription(_h, L.T("color.hue"));
        SemanticProperties.SetDescription(_l, L.T("color.lightness"));
        SemanticProperties.SetDescription(_c, L.T("color.chroma"));

        var cur = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 12) };
        cur.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        cur.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        cur.Add(_currentSwatch, 0, 0);
        cur.Add(_currentText, 1, 0);
        _content.Add(Ui.Card(new VerticalStackLayout { Children = { cur,
            new ContentView { Padding = new Thickness(14, 0, 14, 12), Content = _rule } } }));

        _content.Add(Ui.GroupTitle(L.T("color.palette")));
        _content.Add(Ui.Card(_palette));
        _content.Add(Ui.GroupTitle(L.T("color.custom")));
        var custom = new Grid { ColumnSpacing = 12 };
        custom.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        custom.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        custom.Add(_customSwatch, 0, 0);
        custom.Add(_hex, 1, 0);
        _content.Add(Ui.Card(new VerticalStackLayout { Spacing = 6, Padding = new Thickness(14, 12),
            Children = { custom,
                Caption(L.T("color.hue")), _h,
                Caption(L.T("color.lightness")), _l,
                Caption(L.T("color.chroma")), _c,
                _check, _send, _pending, _cancel } }));

        var root = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 24), Children = { _status, _content } };
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        // Chosen once at construction, since the clan id never changes for this page.
        var title = _clan is null ? Title0 : ClanTitle;
        layout.Add(Ui.BackHeader(this, title,
            PresetHint.Button(this, title, () => _clan is not null ? ClanHint(_state?.NearKm, _state?.ChangeDays) : Hint(_state?.NearKm, _state?.ChangeDays))), 0, 0);
        layout.Add(new ScrollView { Content = root }, 0, 1);
        Content = layout;
        // Fills the hex entry from the default slider values so the custom swatch shows a colour
        // at once; send stays off because no state is loaded yet.
        OnSliders();
    }

    static Label Caption(string t) => new() { Text = t, TextColor = Ui.Muted, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Async void override: any failure in LoadAsync is caught and logged here, since nothing else
    /// observes it.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try { await LoadAsync(); } catch (Exception ex) { AppLog.Warn("LOOKS", $"цвет: экран: {ex.GetType().Name}"); }
    }

    async Task LoadAsync()
    {
        // The loading text shows only on the first load; later reloads keep the old screen and
        // just clear the status.
        _status.Text = _state is null ? L.T("common.loading") : "";
        var st = await _api.GetLookColorAsync();
        // The wallet is fetched even if the state request failed, and it supplies the clan prices
        // below.
        _wallet = await _api.GetWalletAsync();
        // On failure, content visibility is left as it was, so a reload failure keeps the previous
        // screen under the error text.
        if (st is null) { _status.Text = WalletRules.FailText(L.Book); return; }
        if (_clan is { } cid)
        {
            // Клановый магазин — только для главы; состояние собираем из данных клана.
            var clan = await _api.GetClanAsync(cid);
            // A missing clan and a non-leader each get their own message, and the shop is hidden
            // in both cases.
            if (clan is null || !clan.IAmLeader)
            {
                _status.Text = clan is null ? ClanRules.FailText(L.Book) : ClanRules.Text("not_leader", L.Book);
                _content.IsVisible = false;
                return;
            }
            // Only looks of kind "color" count. The pending request is the first with status
            // "pending", and the last decided one is the first with any other status, in the order
            // the server returns them.
            var my = (clan.Looks ?? new()).Where(x => x.Kind == "color").ToList();
            // Enabled, cooldown days, radius and pay-later come from the player's own state. The
            // colour, land flag, neighbours and last change come from the clan. Prices come from
            // the wallet table, and are 0 if a key is missing.
            st = new LookColorDto(st.Enabled, clan.Clan.Color,
                // Земля есть — если у клана есть хоть какая-то площадь.
                clan.Clan.AreaM2 > 0, clan.NearColors ?? new(),
                ColorPalette.NextChange(clan.LastColorAt, st.ChangeDays),
                my.FirstOrDefault(x => x.Status == "pending"),
                my.FirstOrDefault(x => x.Status != "pending"),
                Price("clan_color"), Price("clan_color_custom"), st.ChangeDays, st.NearKm,
                _clanTag, st.PayLater);
        }
        // Stored even when disabled, so the hint button still has radius and cooldown to show.
        _state = st;
        if (!st.Enabled)
        {
            _status.Text = WalletRules.OffText(L.Book);
            _content.IsVisible = false;
            return;
        }
        _status.Text = "";
        _content.IsVisible = true;
        Show(st);
    }

    void Show(LookColorDto st)
    {
        // A value that does not normalize counts as no colour: neutral swatch and the "none" text.
        var current = PlayerColors.Normalize(st.Current);
        _currentSwatch.Color = current is null ? Ui.Edge : Microsoft.Maui.Graphics.Color.FromArgb(current);
        _currentText.Text = _clan is not null
            ? (current is null ? L.F("color.cur.clan_none", _clanTag!) : L.F("color.cur.clan", _clanTag!, current))
            : (current is null ? L.T("color.cur.none") : L.F("color.cur.mine", current));
        var now = DateTime.UtcNow;
        // The wait text is added only while the next allowed change is still in the future.
        var change = st.NextChange is { } n && n > now
            ? " " + ColorPalette.WaitText(n, now, L.Book) : "";

        // The clan-membership prefix appears only in the personal shop. Then comes no land, the
        // count of nearby colours, or none within the radius. The price sentence always closes the
        // text.
        _rule.Text = (_clan is null && st.ClanTag is { } tag ? L.F("color.rule.in_clan", tag) + " " : "")
            + (!st.HasLand
                ? L.T(_clan is null ? "color.rule.no_land.me" : "color.rule.no_land.clan")
                : st.Near.Count > 0
                    ? L.F(_clan is null ? "color.rule.some.me" : "color.rule.some.clan", st.Near.Count)
                    : L.F(_clan is null ? "color.rule.none.me" : "color.rule.none.clan",
                        UnitText.Km(st.NearKm, L.Unit(st.NearKm.ToString("0", L.NumCulture), "unit.km"))))
            + " " + L.F("color.rule.price",
                L.N("wallet.coins.n", st.PricePalette), L.N("wallet.coins.n", st.PriceCustom), change);

        // Цвета, близкие к соседским, — «занято»; свой нынешний обведён.
        var busy = ColorPalette.Busy(st.Near);
        _palette.Clear();
        // Each tone gets a caption and a wrapping row of 32 cells; cell i of tone t has palette
        // index t*32+i, e.g. tone 2, cell 5 is index 69.
        for (var t = 0; t < ColorPalette.Tones.Count; t++)
        {
            _palette.Add(new Label { Text = ColorPalette.ToneName(t, L.Book), TextColor = Ui.Muted, FontSize = 12 });
            var row = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
            for (var i = 0; i < 32; i++)
            {
                var idx = t * 32 + i;
                // "Mine" is plain string equality between the normalized current colour and the
                // palette entry.
                row.Add(Swatch(idx, busy.Contains(idx), current == ColorPalette.At(idx)));
            }
            _palette.Add(row);
        }

        // Строка о заявке: ожидающая или последняя решённая (дата — локальная).
        var pending = st.Pending is not null;
        _pending.IsVisible = pending || st.LastDecided is not null;
        // A pending request takes priority over the last decided one. Pending shows day, month and
        // time, a decided one only day and month, using the decision time or, if that is missing,
        // the creation time.
        _pending.Text = pending ? L.F("color.pending", st.Pending!.Color, st.Pending.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm")) + LooksTexts.PendingMoney(st.Pending!)
            : st.LastDecided is { } d
                ? d.Status == "approved" ? L.F("color.approved", d.Color, (d.DecidedAt ?? d.CreatedAt).ToLocalTime().ToString("dd.MM"))
                : d.Status == "rejected" ? L.F("color.rejected", d.Color, (d.DecidedAt ?? d.CreatedAt).ToLocalTime().ToString("dd.MM"), LooksTexts.RejectedTail(d))
                : L.F("color.not_passed", d.Color, (d.DecidedAt ?? d.CreatedAt).ToLocalTime().ToString("dd.MM"))
            : "";
        // Only a pending request can be cancelled.
        _cancel.IsVisible = pending;
        // Rechecks the custom colour against the freshly loaded neighbours, price and pending
        // request.
        OnHexTyped();
    }

    /// <summary>
    /// Builds one tappable cell: busy colours are dimmed and crossed out, the current colour gets a
    /// 3-unit outline.
    /// </summary>
    View Swatch(int idx, bool busy, bool mine)
    {
        var hex = ColorPalette.At(idx);
        var grid = new Grid { WidthRequest = 34, HeightRequest = 34, Margin = new Thickness(0, 0, 6, 6) };
        grid.Add(new Border
        {
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(hex),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Stroke = mine ? Ui.Ink : Colors.Transparent, StrokeThickness = mine ? 3 : 0,
            Opacity = busy ? 0.22 : 1,
        });
        // The cross ignores input so taps still reach the cell's gesture recognizer.
        if (busy) grid.Add(new Label { Text = "×", TextColor = Ui.Soft, FontSize = 16, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, InputTransparent = true });
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            try
            {
                // A busy colour only explains why and never buys.
                if (busy) { await DisplayAlertAsync(Title0, ColorPalette.StatusText("busy", L.Book), L.T("common.got_it")); return; }
                if (mine) return; // уже твой — повторная покупка ничего не даст
                await BuyAsync(hex, custom: false);
            }
            catch (Exception ex) { AppLog.Warn("LOOKS", $"цвет: клетка: {ex.GetType().Name}"); }
        };
        grid.GestureRecognizers.Add(tap);
        // The spoken description uses a 1-based cell number within its tone, e.g. index 69 reads
        // as cell 6.
        SemanticProperties.SetDescription(grid, L.F(busy ? "color.cell.busy" : mine ? "color.cell.mine" : "color.cell",
            ColorPalette.ToneOf(idx, L.Book), idx % 32 + 1));
        return grid;
    }

    /// <summary>
    /// The hex is written under the flag, so the OnHexTyped run fired by the text change skips the
    /// slider update. The explicit call afterwards runs with the flag cleared. It snaps the sliders
    /// to what the rounded hex converts back to, and their change events return early because the
    /// flag is set again.
    /// </summary>
    void OnSliders()
    {
        if (_syncing) return;
        _syncing = true;
        try { _hex.Text = ColorPalette.FromOklch(_l.Value, _c.Value, _h.Value); } finally { _syncing = false; }
        OnHexTyped();
    }

    /// <summary>
    /// Updates the custom swatch, pushes a valid hex back into the sliders, then checks the colour
    /// against the loaded state to set the check text and the send button.
    /// </summary>
    void OnHexTyped()
    {
        var norm = PlayerColors.Normalize(_hex.Text);
        _customSwatch.Color = norm is null ? Ui.Edge : Microsoft.Maui.Graphics.Color.FromArgb(norm);
        if (norm is not null && !_syncing)
        {
            // Обратно в ползунки; яркость и насыщенность держим в их пределах.
            _syncing = true;
            try
            {
                var (l, c, hh) = ColorPalette.ToOklch(norm);
                _l.Value = Math.Clamp(l, _l.Minimum, _l.Maximum);
                _c.Value = Math.Clamp(c, _c.Minimum, _c.Maximum);
                _h.Value = hh;
            }
            finally { _syncing = false; }
        }
        // With no state there is nothing to check against, so sending stays off.
        if (_state is null) { _send.IsEnabled = false; return; }
        var status = ColorPalette.Check(norm, _state.Near, _state.Current);
        _check.Text = ColorPalette.CheckText(status, L.Book);
        _check.TextColor = status == "ok" ? Ui.OkText : Ui.Muted;
        _send.Text = L.F("color.send_price", L.N("wallet.coins.n", _state.PriceCustom));
        // Sending needs an "ok" check, no pending request and no request in flight.
        _send.IsEnabled = status == "ok" && _state.Pending is null && !_busy;
    }

    /// <summary>
    /// Checks run in order: not busy, state loaded, hex valid, wallet available and enabled,
    /// cooldown over. Only then does it ask for payment confirmation.
    /// </summary>
    async Task BuyAsync(string hexIn, bool custom)
    {
        if (_busy || _state is null) return;
        var hex = PlayerColors.Normalize(hexIn);
        if (hex is null) return;
        // The wallet may have been dropped after a previous purchase, or a fetch may have failed.
        _wallet ??= await _api.GetWalletAsync();
        if (_wallet is null) { await DisplayAlertAsync(Title0, WalletRules.FailText(L.Book), L.T("common.got_it")); return; }
        if (!_wallet.Enabled) { await DisplayAlertAsync(Title0, WalletRules.OffText(L.Book), L.T("common.got_it")); return; }
        if (_state.NextChange is { } next && next > DateTime.UtcNow)
        {
            await DisplayAlertAsync(Title0, ColorPalette.WaitText(next, DateTime.UtcNow, L.Book), L.T("common.got_it"));
            return;
        }
        int price = custom ? _state.PriceCustom : _state.PricePalette;
        var what = _clan is null ? L.F(custom ? "color.what.custom" : "color.what.pal", hex)
            : L.F(custom ? "color.what.custom_clan" : "color.what.pal_clan", _clanTag!, hex);
        // Paying later is offered only for custom colours, and only when the state allows it.
        var pay = await WalletPay.ConfirmAsync(this, _wallet, what, price, custom && (_state?.PayLater ?? false));
        // Busy is checked again because another tap may have started a request while the dialog
        // was open.
        if (!pay.Go || _busy) return;

        _busy = true;
        try
        {
            (string Status, string Text)? r;
            if (_clan is { } cid)
            {
                var a = await _api.ClanColorAsync(cid, hex, custom, pay.StoneList, price, pay.Exact);
                // A null reply becomes a null result, reported below as a connection failure.
                r = a is null ? null : (a.Status, a.Text);
            }
            else
            {
                var a = await _api.BuyColorAsync(hex, custom, pay.StoneList, price, pay.Exact);
                r = a is null ? null : (a.Status, a.Text);
            }
            AppLog.Info("LOOKS", $"цвет{( _clan is null ? "" : " клана")}: {(custom ? "свой" : "палитра")} — {r?.Status ?? "нет связи"}");
            await DisplayAlertAsync(Title0,
                r is { } rr ? (rr.Text.Length > 0 ? rr.Text : ColorPalette.StatusText(rr.Status, L.Book)) : WalletRules.FailText(L.Book),
                L.T("common.got_it"));
            // Drops the wallet so balances are refetched, and reloads to show the new request or
            // colour.
            _wallet = null; await LoadAsync();
        }
        finally { _busy = false; }
    }

    async Task CancelAsync()
    {
        if (_busy) return;
        // Asks for confirmation first, mentioning what happens to the money of the pending
        // request.
        if (!await DisplayAlertAsync(Title0, L.F("color.cancel_q", LooksTexts.CancelMoney(_state?.Pending)), L.T("icon_shop.cancel_btn"), L.T("icon_shop.keep"))) return;
        _busy = true;
        try
        {
            string? text, status;
            if (_clan is { } cid)
            {
                var a = await _api.CancelClanColorAsync(cid);
                text = a?.Text; status = a?.Status;
            }
            else
            {
                var a = await _api.CancelColorAsync();
                text = a?.Text; status = a?.Status;
            }
            AppLog.Info("LOOKS", $"цвет{(_clan is null ? "" : " клана")}: отмена заявки — {status ?? "нет связи"}");
            // A null reply shows the generic failure text.
            await DisplayAlertAsync(Title0, text ?? WalletRules.FailText(L.Book), L.T("common.got_it"));
            _wallet = null; await LoadAsync();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Returns 0 when there is no wallet or the key is missing, e.g. no "clan_color" entry gives a
    /// price of 0.
    /// </summary>
    int Price(string k) => _wallet?.Prices.TryGetValue(k, out var v) == true ? v : 0;
}
