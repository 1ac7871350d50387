/*
 * Lets the user tick stones from a wallet to cover a price and hands the chosen stone ids back to
 * the caller. PickAsync pushes the page modally and awaits a TaskCompletionSource. CloseAsync
 * completes it with the chosen ids on pay, or with null on cancel or the back button. Each
 * checkbox change updates the _chosen set and calls Render, which recalculates the payment plan
 * from the wallet, the price in cents and the selection. The pay button is enabled only when that
 * plan succeeds.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using System.Text.Json;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Authentication;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Выбор камней для оплаты: галочки камней кошелька (по возрастанию) и живой расчёт под ними.
/// Простая модалка: возвращает выбранные id камней или null при отмене.
/// </summary>
public sealed class StonePickPage : ContentPage
{
    /// <summary>
    /// This is completed at most once, by CloseAsync; its task is what the caller of PickAsync
    /// awaits.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyCollection<long>?> _done = new();
    /// <summary>
    /// Because this is a set, ticking the same stone again cannot add its id twice.
    /// </summary>
    private readonly HashSet<long> _chosen = new();
    private readonly Label _plan = new()
    {
        TextColor = Ui.Body,
        FontSize = 14,
        LineBreakMode = LineBreakMode.WordWrap
    };
    private readonly Button _pay;
    private readonly WalletDto _w;
    /// <summary>
    /// The price in cents, converted once from the coin price passed to PickAsync.
    /// </summary>
    private readonly long _price;
    /// <summary>
    /// Switches the button caption, the note and the plan text to the send-for-approval wording.
    /// </summary>
    private readonly bool _later;

    /// <summary>Модальное окно выбора камней для платной заявки.</summary>
    /// <param name="w">Кошелёк с камнями.</param>
    /// <param name="what">Что оплачиваем.</param>
    /// <param name="coins">Цена в монетах.</param>
    /// <param name="onApproval">Оплата при отправке на одобрение (кнопка «Отправить»).</param>
    public static async Task<IReadOnlyCollection<long>?> PickAsync(INavigation nav,
        WalletDto w, string what, int coins, bool onApproval = false)
    {
        var page = new StonePickPage(w, what, coins, onApproval);
        await nav.PushModalAsync(page);
        // Resumes as soon as CloseAsync sets the result, which happens before the modal is popped.
        return await page._done.Task;
    }
    private StonePickPage(WalletDto w, string what, int coins, bool onApproval)
    {
        _w = w;
        _later = onApproval;
        _price = WalletRules.CentsOfCoins(coins);
        Background = Ui.PageBrush();
        _pay = new Button
        {
            Text = onApproval ? WalletRules.SendButton(L.Book) : WalletPay.PayButton,
            BackgroundColor = Ui.Accent,
            TextColor = Ui.AccentDeep,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 24,
            MinimumHeightRequest = 48,
            IsEnabled = false
        };
        // The spread copies the set into a new collection, so the returned ids do not follow later
        // changes to _chosen.
        _pay.Clicked += async (_, _) =>
        {
            try { await CloseAsync([.. _chosen]); }
            catch (Exception e) { AppLog.Warn("WALLET", $"камни: оплатить: {e.GetType().Name}"); }
        };
        var cancel = new Button
        {
            Text = L.T("common.cancel"),
            BackgroundColor = Ui.Surface,
            BorderColor = Ui.Edge,
            BorderWidth = 1,
            TextColor = Ui.Soft,
            CornerRadius = 24,
            MinimumHeightRequest = 48
        };
        cancel.Clicked += async (_, _) =>
        {
            try { await CloseAsync(null); }
            catch (Exception e) { AppLog.Warn("WALLET", $"камни: отмена: {e.GetType().Name}"); }
        };
        // КАМНИ по возрастанию: чекбокс, рисунок ступени и подпись.
        var stones = new VerticalStackLayout { Spacing = 0 };
        int shown = 0;
        // Lists only the wallet's held stones, in the ascending order that WalletRules returns.
        foreach (var s in WalletRules.Ascending(WalletPay.Held(w)))
        {
            // The post-increment puts a hairline before every stone except the first.
            if (shown++ > 0)
                stones.Add(new BoxView
                {
                    HeightRequest = 1,
                    Color = Ui.Hairline,
                    Margin = new Thickness(14, 0, 0, 0)
                });
            var box = new CheckBox { Color = Ui.Accent, VerticalOptions = LayoutOptions.Center };
            // The handler keeps this stone's id, so each checkbox adds or removes only its own
            // stone.
            var id = s.Id;
            box.CheckedChanged += (_, e) =>
            {
                if (e.Value)
                    _chosen.Add(id);
                else
                    _chosen.Remove(id);
                // Every tick recalculates the plan and the state of the pay button.
                Render();
            };
            var row = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(10, 4),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            row.Add(box, 0, 0);
            // The level is clamped to 1–10 and zero-padded: level 3 loads gem03.png, level 14
            // loads gem10.png and level 0 loads gem01.png.
            row.Add(new Image
            {
                Source = "gem" + Math.Clamp(s.Level, 1, 10).ToString("00") + ".png",
                WidthRequest = 28, HeightRequest = 28,
                VerticalOptions = LayoutOptions.Center
            }, 1, 0);
            row.Add(new Label
            {
                Text = WalletRules.StoneTitle(s.Level, s.Points, L.Book),
                TextColor = Ui.Body,
                FontSize = 15,
                VerticalOptions = LayoutOptions.Center
            }, 2, 0);
            var g = new TapGestureRecognizer();
            // Tapping anywhere on the row flips the checkbox, which raises CheckedChanged, so row
            // taps and box taps share one path.
            g.Tapped += (_, _) => box.IsChecked = !box.IsChecked;
            row.GestureRecognizers.Add(g);
            SemanticProperties.SetDescription(row,
                WalletRules.StoneTitle(s.Level, s.Points, L.Book));
            stones.Add(row);
        }
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(16, 12, 16, 24),
                Children =
                {
                    new Label
                    {
                        Text = WalletPay.Head(what, coins),
                        TextColor = Ui.Ink,
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    new Label
                    {
                        Text = L.F("stone.pick.note",
                            WalletRules.CoinsText(w.SmallCents, L.Book))
                            + (onApproval ? " " + WalletRules.LaterNote(L.Book) : ""),
                        TextColor = Ui.Muted,
                        FontSize = 13,
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    Ui.Card(stones, null, null, 18),
                    _plan,
                    _pay,
                    cancel
                }
            }
        };
        // The first render shows the nothing-chosen text and leaves pay disabled.
        Render();
    }
    private void Render()
    {
        // With no stones chosen the plan is not computed at all.
        if (_chosen.Count == 0)
        {
            _plan.Text = L.T("stone.pick.none");
            _pay.IsEnabled = false;
            return;
        }
        // Plan receives the wallet total, the held stones, the price and a copy of the selection.
        // Its Ok flag alone decides whether pay is enabled.
        var p = WalletRules.Plan(
            _w.TotalCents, WalletPay.Held(_w), _price, [.. _chosen], false);
        _plan.Text = _later ? WalletRules.LaterText(p, L.Book) : WalletRules.PlanText(p, L.Book);
        _pay.IsEnabled = p.Ok;
    }
    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        // Returning true stops the default back navigation; CloseAsync pops the modal itself after
        // setting a null result.
        return true;
    }
    private async Task CloseAsync(IReadOnlyCollection<long>? result)
    {
        // A second close, such as pay followed by back before the pop finishes, returns here, so
        // the first result wins.
        if (_done.Task.IsCompleted)
            return;
        _done.TrySetResult(result);
        // Pop failures are ignored because the caller already holds its result.
        try { await Navigation.PopModalAsync(); }
        catch { }
    }
}
