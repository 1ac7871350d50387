/*
 * Lets a clan pick a catalog icon as its emblem and pay for it. The constructor lays out one
 * tappable cell per catalog icon and marks the current emblem, whose tap is ignored. Any other tap
 * runs BuyAsync, which first asks before replacing an own emblem, then loads the wallet and has
 * WalletPay confirm the price. It then sends the purchase and returns to the previous page when
 * the server answers "ok". The _busy flag stops overlapping taps from sending a second purchase.
 */
using EucAppProject.Mobile.Controls;
using Microsoft.Maui.Layouts;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

public sealed class ClanEmblemPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Guid _clan;
    private readonly string _tag;
    private readonly int _price;
    private readonly bool _ownNow;
    private bool _busy;

    public static string Title0 => L.T("clan.emblem.title");

    public ClanEmblemPage(ApiClient api, Guid clan, string tag, string current, int price)
    {
        _api = api; _clan = clan; _tag = tag; _price = price;
        // Evaluated once at construction from the emblem shown on open; BuyAsync uses it to decide
        // whether to warn that the own emblem will be lost.
        _ownNow = ClanRules.IsOwnEmblem(current);
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var grid = new FlexLayout { Wrap = FlexWrap.Wrap, Padding = 10 };
        foreach (var c in IconCatalog.All)
        {
            var key = IconCatalog.Key(c);
            var cell = new VerticalStackLayout
            {
                WidthRequest = 84, Spacing = 4, Margin = 4,
                Padding = new Thickness(4, 8),
            };
            cell.Add(new LookIconView(key, null, 44) { HorizontalOptions = LayoutOptions.Center });
            cell.Add(new Label
            {
                Text = key == current
                    ? L.F("clan.emblem.now", IconCatalog.TitleOf(c, L.Book)) : IconCatalog.TitleOf(c, L.Book),
                TextColor = key == current ? Ui.AccentText : Ui.Body,
                FontSize = 11, HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
            });
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                // Tapping the current emblem does nothing; failures are logged by exception type
                // only, so the page stays open.
                try { if (key != current) await BuyAsync(c); }
                catch (Exception ex) { AppLog.Warn("CLAN", "эмблема: " + ex.GetType().Name); }
            };
            cell.GestureRecognizers.Add(tap);
            SemanticProperties.SetDescription(cell, IconCatalog.TitleOf(c, L.Book));
            grid.Add(cell);
        }

        var body = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 4, 16, 24) };
        body.Add(new Label { Text = L.F("clan.emblem.note", L.N("wallet.coins.n", _price)),
            TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap });
        body.Children.Add(Ui.Card(grid));

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, Title0, PresetHint.Button(this, Title0, L.T("clan.emblem.hint"))), 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
    }

    private async Task BuyAsync(CatalogIcon c)
    {
        if (_busy) return;
        // The second button returns false, which keeps the own emblem and ends the purchase before
        // any wallet call.
        if (_ownNow && !await DisplayAlertAsync(Title0,
            ClanRules.OwnEmblemLost(L.Book), L.T("common.next"), L.T("clan.emblem.keep_own"))) return;
        var wallet = await _api.GetWalletAsync();
        if (wallet == null)
        {
            await DisplayAlertAsync(Title0, WalletRules.FailText(L.Book), L.T("common.got_it"));
            return;
        }
        var ok = await WalletPay.ConfirmAsync(this, wallet,
            L.F("clan.emblem.what", _tag, IconCatalog.TitleOf(c, L.Book)), _price);
        // Checked again because the dialogs above are awaited: two quick taps can both pass the
        // first check, and only the one reaching this line first proceeds.
        if (!ok.Go || _busy) return;
        _busy = true;
        try
        {
            var r = await _api.ClanEmblemAsync(_clan, IconCatalog.Key(c), ok.StoneList, _price, ok.Exact);
            AppLog.Info("CLAN", "эмблема: каталог — " + (r?.Status ?? "нет связи"));
            await DisplayAlertAsync(Title0, r?.Text ?? ClanRules.FailText(L.Book), L.T("common.got_it"));
            // Any other status, or no reply at all, leaves the page open so another icon can be
            // chosen.
            if (r?.Status == "ok") await Nav.Back(Navigation, this);
        }
        finally { _busy = false; }
    }
}
