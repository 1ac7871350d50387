using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Pages;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// The one "pay N coins" grammar in the app (§rule.view_parity): an action sheet where the
/// first — always offered, FIRST button — answer is to spend AUTOMATICALLY, and the picker
/// exists only for the rider who wants to choose which stones go. A single button that
/// "just pays" is WRONG when there are stones to choose from — that was the shop's bug,
/// so every payment now goes through here.
/// </summary>
public static class WalletPay
{
    /// <summary>
    /// Go false means nothing is spent; Exact marks a hand-picked set that must not be topped up
    /// automatically.
    /// </summary>
    public sealed record Choice(bool Go, IReadOnlyCollection<long>? Stones, bool Exact = false)
    {
        /// <summary>
        /// A fresh mutable copy on every read, so a caller editing the list never changes the
        /// choice itself.
        /// </summary>
        public List<long>? StoneList => Stones is null ? null : [.. Stones];
    }

    /// <summary>The first action — it must mean "spend" (pay / send), never just "go",
    /// because with stones in hand "go" reads as approvable without spending.</summary>
    public static string PayButton => L.T("walletr.btn.pay");

    /// <summary>§rule.wallet_payment_override — the same pick-stones door for a
    /// REQUIREMENT (approval): "accept exactly this". Offered only when stones are held.</summary>
    public static string PickButton => L.T("walletr.btn.pick");

    /// <summary>Held stones — the rider's own wallet rows.</summary>
    public static List<WalletRules.Stone> Held(WalletDto w) =>
        [.. w.Stones.Where(s => s.Held).Select(s => new WalletRules.Stone(s.Id, s.Level, s.Points, s.FoundAt))];

    /// <summary>
    /// The em dash joins the action name and the localized coin count into the sheet's title line.
    /// </summary>
    public static string Head(string what, int coins) =>
        what + " — " + WalletRules.CoinsCount(coins, L.Book);

    /// <summary>
    /// One grammar for EVERY payment (§rule.view_parity — the shop bug was one page's
    /// hidden picker, so all of them now funnel here): an insufficient purse is a final
    /// alert, otherwise the isolated action sheet names what will leave automatically and
    /// offers the picker for the rider who wants to choose the stones.
    /// </summary>
    public static async Task<Choice> ConfirmAsync(Page page, WalletDto w, string what,
        int coins, bool onApproval = false)
    {
        // Dialogs go through the page's host rather than the page, so every payment shows its
        // sheet the same way.
        var host = PageDialogs.Host(page);
        var held = Held(w);
        // The plan is checked against the wallet's total cents before any sheet is shown, so a
        // short purse never reaches the buttons.
        var plan = WalletRules.Plan(w.TotalCents, held, WalletRules.CentsOfCoins(coins));
        if (!plan.Ok)
        {
            await host.DisplayAlertAsync(Head(what, coins), WalletRules.PlanText(plan, L.Book), L.T("common.got_it"));
            // A short purse ends at the alert: the rider gets no button that spends.
            return new Choice(false, null);
        }
        // §rule.wallet_payment_override: with stones in hand a requirement also offers the
        // picker — "accept it with THESE stones" — instead of silently using whatever the
        // automatic plan grabs. Without stones the sheet is unchanged (only payment-or-cancel
        // exists).
        var go = onApproval ? WalletRules.SendButton(L.Book) : PayButton;
        // The picker button is offered only when at least one stone is held; with none, the sheet
        // is pay-or-cancel.
        List<string>? buttons = held.Count > 0 ? [go, PickButton] : [go];
        // On approval the text tells the rider what will be taken later; for a payment it shows
        // the plan.
        var who = onApproval ? $"{WalletRules.LaterAuto(plan, L.Book)}\n{WalletRules.LaterNote(L.Book)}" : WalletRules.PlanText(plan, L.Book);
        // The title carries the head line, then the plan text after a newline.
        var choice = await host.DisplayActionSheetAsync($"{Head(what, coins)}\n{who}", L.T("common.cancel"), null, [.. buttons]);
        // Cancel, or a dismissed sheet, matches neither button and falls through to a declined
        // choice.
        if (choice == go)
        {
            // A requirement's automatic pick is the server's own default (no stones named);
            // an explicit payment names the planned stones — one rule, two doors
            return onApproval
                ? new Choice(true, null)
                : new Choice(true, [.. plan.Stones.Select(s => s.Id)]);
        }
        // Comparison is by label text, so the two buttons must keep distinct labels.
        if (choice == PickButton)
        {
            // The picker works on the full wallet, not only the held list computed above.
            var picked = await StonePickPage.PickAsync(page.Navigation, w, what, coins, onApproval);
            // null stones = rider cancelled the picker (the purse untouched); the pick is
            // EXACT — any shortfall is the picker's warning, never the automatic top-up
            return picked is null ? new Choice(false, null) : new Choice(true, picked, Exact: true);
        }
        // Any other answer, cancel included, spends nothing.
        return new Choice(false, null);
    }
}
