/*
 * Builds the "My points" screen from three sources: points kept on the phone, the user's own
 * points on the server, and the user's submissions to the shared map. Each time the page appears,
 * ReloadAsync clears the item host and rebuilds all three sections in that order. Every card's
 * buttons run a confirm-then-act flow and finish by calling ReloadAsync again, so the list is
 * always rebuilt from scratch and never patched in place. The helper builders share application
 * resources for colours and the card style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

// ────────────────────────────────────────────────────────────────────
// «Мои точки». ТОЛЬКО свои, без чужих — приватный раздел.
// Три секции: локальные «синие» (в телефоне), облачные мои (свои точки
// на сервере) — обе можно опубликовать или удалить; мои опубликованные
// (pending/approved/rejected): у ожидающих — отозвать, у одобренных —
// править или убрать с карты, у отклонённых — убрать из списка.
// ────────────────────────────────────────────────────────────────────
public partial class MyMapPointsPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Null when no LocalPointStore is registered; in that case the local section is always empty
    /// and deleting a local point does nothing.
    /// </summary>
    private readonly LocalPointStore? _store;

    public MyMapPointsPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        _store = IPlatformApplication.Current?.Services.GetService<LocalPointStore>();
        // крошки = путь: Домой › Маршруты › Мои точки
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.tracks"), () => Nav.GoToSection(Navigation)),
            (L.T("tab.tracks.my_points"), null));
    }

    /// <summary>
    /// This is async void, so an exception would otherwise go unobserved; the catch keeps the page
    /// open if loading throws.
    /// </summary>
    protected async override void OnAppearing()
    {
        base.OnAppearing();
        try { await ReloadAsync(); } catch { /* страница живёт, даже если сервер упал */ }
    }

    // ── вспомогательные сборщики разметки (в коде, как в Leaderboard) ──

    private static Color Res(string key)
        => Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var r) == true
           && r is Color c ? c : Ui.Muted;

    /// <summary>
    /// Section title with a larger top margin than EmptyHint, which visually separates the three
    /// blocks.
    /// </summary>
    private View SectionHeader(string text) => new Label
    {
        Text = text, TextColor = Res("TextFaint"), FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 14, 0, 2),
    };

    /// <summary>
    /// The three sections are awaited one after another, and each always gets a header even when it
    /// has zero items. If an exception escapes here, the status label stays visible and only the
    /// sections built so far remain on the page.
    /// </summary>
    private async Task ReloadAsync()
    {
        StatusLabel.IsVisible = true;
        StatusLabel.Text = L.T("my_points.loading");
        // The whole list is rebuilt on every appearance and after every action; without this
        // clear, cards would be duplicated.
        ItemsHost.Clear();

        // ── 1) локальные (синие, в телефоне) ──
        var locals = new List<LocalUserPoint>();
        // A failing read of the local store is treated the same as an empty list, so the section
        // shows the "empty" hint rather than an error.
        if (_store is not null) { try { locals = await _store.GetAllAsync(); } catch { } }
        ItemsHost.Add(SectionHeader(L.N("my_points.section.local.n", locals.Count)));
        if (locals.Count == 0)
            ItemsHost.Add(EmptyHint(L.T("my_points.empty_local")));
        foreach (var lp in locals)
            ItemsHost.Add(MakeLocalCard(lp));

        // ── 2) облачные мои (сервер) — отдельный блок, даже если 0 ──
        var mine = await _api.GetMyPointsAsync();
        // A null result means the request failed. The header then shows 0, and the hint below
        // tells apart "failed" (null) from "empty" (count 0).
        ItemsHost.Add(SectionHeader(L.N("my_points.section.cloud.n", mine?.Count ?? 0)));
        if (mine is null)
            ItemsHost.Add(EmptyHint(L.T("my_points.list_failed")));
        else if (mine.Count == 0)
            ItemsHost.Add(EmptyHint(L.T("my_points.empty")));
        else foreach (var up in mine)
            ItemsHost.Add(MakeOnlineCard(up));

        // ── 3) мои опубликованные (pending/approved/rejected), даже если 0 ──
        var pub = await _api.GetMyMapPointsAsync();
        // Same null-versus-empty handling as the cloud section.
        ItemsHost.Add(SectionHeader(L.N("my_points.section.shared.n", pub?.Count ?? 0)));
        if (pub is null)
            ItemsHost.Add(EmptyHint(L.T("my_points.list_failed")));
        else if (pub.Count == 0)
            ItemsHost.Add(EmptyHint(L.T("my_points.empty")));
        else foreach (var mp in pub)
            ItemsHost.Add(MakePublishedCard(mp));

        StatusLabel.IsVisible = false;
    }

    private View EmptyHint(string text) => new Label
    {
        Text = text, TextColor = Res("TextMuted"), FontSize = 13,
        Margin = new Thickness(0, 2, 0, 6),
    };

    /// <summary>
    /// Returns the stack rather than a finished card so that callers can append their own buttons
    /// before wrapping it in Card. The kind label is red only for the "danger" kind; every other
    /// kind uses the accent colour.
    /// </summary>
    private VerticalStackLayout CardBody(string kind, string title, string descr, string meta)
    {
        var s = new VerticalStackLayout { Spacing = 6 };
        // NameOf may return null, which is replaced by an empty label text.
        s.Add(new Label { Text = PointKinds.NameOf(kind, L.Book) ?? "", TextColor = kind == "danger" ? Res("Danger") : Res("Accent"), FontSize = 12, FontAttributes = FontAttributes.Bold });
        s.Add(new Label { Text = title, TextColor = Res("TextBody"), FontSize = 16, FontAttributes = FontAttributes.Bold });
        // A blank description adds no row at all, so no empty gap is left in the card.
        if (!string.IsNullOrWhiteSpace(descr)) s.Add(new Label { Text = descr, TextColor = Res("TextBody"), FontSize = 13 });
        s.Add(new Label { Text = meta, TextColor = Res("TextFaint"), FontSize = 12 });
        return s;
    }

    /// <summary>
    /// The "Card" style is applied only when that resource exists and really is a Style; otherwise
    /// the border keeps its default look.
    /// </summary>
    private Border Card(VerticalStackLayout stack)
    {
        var b = new Border { Content = stack, Margin = new Thickness(0, 4) };
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("Card", out var card) == true && card is Style st)
            b.Style = st;
        return b;
    }

    /// <summary>
    /// Two equal star columns, so both buttons get half of the width each, with 8 units between
    /// them.
    /// </summary>
    private Grid TwoButtons(Button left, Button right)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnSpacing = 8;
        g.Add(left, 0, 0);
        g.Add(right, 1, 0);
        return g;
    }

    private Button SmallBtn(string text, string colorKey) => new()
    {
        Text = text,
        BackgroundColor = Res("SurfaceRaised"), TextColor = Res(colorKey),
        CornerRadius = 12, HeightRequest = 40,
    };

    // общее: подтвердить → отправить на модерацию → перезагрузить
    private async Task PublishAsync(string kind, string title, string descr, double lat, double lon, Guid? sourceId)
    {
        // Shared by local and cloud cards. The user confirms first, then the point is sent as a
        // submission; a null response shows a failure alert and leaves the page as it was.
        var ok = await DisplayAlert(L.T("my_points.publish.title"), L.F("my_points.publish.ask", title), L.T("my_points.publish.ok"), L.T("common.cancel"));
        if (!ok) return;
        // sourceId is null for phone-only points and the server point's id for cloud points.
        var sentIt = await _api.SubmitMapPointAsync(new MapPointSubmitRequest(kind, title, descr, lat, lon, sourceId));
        if (sentIt is null)
        {
            await DisplayAlert(L.T("my_points.publish.title"), L.T("my_points.publish.failed"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("common.done"), L.T("my_points.publish.sent"), L.T("common.ok"));
        // Reload only after success, so that the shared section shows the new submission.
        await ReloadAsync();
    }

    // ── карточки ──

    /// <summary>Своя находка в САМОМ телефоне (синяя, оффлайн).</summary>
    private View MakeLocalCard(LocalUserPoint lp)
    {
        // The creation time is stored in UTC and shown in local time, followed by the "local" tag
        // text.
        var body = CardBody(lp.Kind, lp.Title, lp.Description,
            lp.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + L.T("my_points.tag.local"));
        var pubBtn = SmallBtn(L.T("my_points.publish.title"), "Accent");
        var delBtn = SmallBtn(L.T("common.delete"), "Danger");
        body.Add(TwoButtons(pubBtn, delBtn));

        var card = Card(body);
        // Publishing a local point does not remove it from the phone store; it stays in the local
        // section afterwards.
        pubBtn.Clicked += async (_, __) => await PublishAsync(lp.Kind, lp.Title, lp.Description, lp.Lat, lp.Lon, null);
        delBtn.Clicked += async (_, __) =>
        {
            var ok = await DisplayAlert(L.T("common.delete"), L.F("my_points.delete_local_q", lp.Title), L.T("common.delete"), L.T("common.cancel"));
            // Without a store there is nothing to delete, so the handler ends without reloading.
            if (!ok || _store is null) return;
            // A delete error is swallowed. The reload that follows shows whether the point is
            // still there.
            try { await _store.DeleteAsync(lp.Id); } catch { }
            await ReloadAsync();
        };
        return card;
    }

    /// <summary>Своя точка на сервере — до публикации, видна только вам.
    /// ДЕЙСТВИЯ: «Опубликовать» (→ на модерацию) и «Удалить».</summary>
    private View MakeOnlineCard(UserPointDto up)
    {
        var body = CardBody(up.Kind, up.Title, up.Description,
            up.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + L.T("my_points.tag.cloud"));
        var pubBtn = SmallBtn(L.T("my_points.publish.title"), "Accent");
        var delBtn = SmallBtn(L.T("common.delete"), "Danger");
        body.Add(TwoButtons(pubBtn, delBtn));

        var card = Card(body);
        // Passes the server point's own id, unlike the local card, which passes null.
        pubBtn.Clicked += async (_, __) => await PublishAsync(up.Kind, up.Title, up.Description, up.Lat, up.Lon, up.Id);
        delBtn.Clicked += async (_, __) =>
        {
            var ok = await DisplayAlert(L.T("common.delete"), L.F("my_points.delete_cloud_q", up.Title), L.T("common.delete"), L.T("common.cancel"));
            if (!ok) return;
            var gone = await _api.DeleteUserPointAsync(up.Id);
            // On failure the alert is shown and the list is not reloaded.
            if (!gone)
            {
                await DisplayAlert(L.T("common.delete"), L.T("my_points.failed"), L.T("common.ok"));
                return;
            }
            await ReloadAsync();
        };
        return card;
    }

    // Редактировать ОПУБЛИКОВАННУЮ точку → новая версия на модерацию.
    // Вид — ActionSheet, название и описание — диалогами ввода.
    private async Task EditPublishedAsync(MapPointDto mp)
    {
        // names is kept parallel to PointKinds.All, so the index of the chosen name gives the kind
        // code.
        var names = new string[PointKinds.All.Length];
        for (int i = 0; i < PointKinds.All.Length; i++)
            names[i] = PointKinds.NameOf(PointKinds.All[i], L.Book);
        var kindName = await DisplayActionSheet(
            L.F("my_points.edit.kind_q", PointKinds.NameOf(mp.Kind, L.Book)), L.T("common.cancel"), null, names);
        // The sheet returns null or the cancel text when dismissed; either one aborts the edit.
        if (string.IsNullOrWhiteSpace(kindName) || kindName == L.T("common.cancel")) return;
        // Falls back to the current kind if no name matches. If two kinds share a display name,
        // the first match wins.
        var kind = mp.Kind;
        for (int i = 0; i < names.Length; i++)
            if (names[i] == kindName) { kind = PointKinds.All[i]; break; }

        var title = await DisplayPromptAsync(L.T("my_points.edit.title"),
            L.T("my_points.edit.name_label"), L.T("common.next"), L.T("common.cancel"), initialValue: mp.Title, maxLength: 80);
        // A null prompt result means the user cancelled.
        if (title is null) return;
        title = title.Trim();
        // The name is trimmed before checking, so "  a " becomes "a" (length 1) and is rejected.
        if (title.Length < 2) { await DisplayAlert(L.T("my_points.edit.title"), L.T("my_points.edit.name_short"), L.T("common.ok")); return; }

        var descr = await DisplayPromptAsync(L.T("my_points.edit.title"),
            L.T("my_points.edit.descr_label"), L.T("common.send"), L.T("common.cancel"), initialValue: mp.Description, maxLength: 400);
        if (descr is null) return;
        // Only trimmed values are compared, and a null description counts as "". For example,
        // changing "Pit" to "Pit " with the same kind and description counts as unchanged and
        // sends nothing.
        if (kind == mp.Kind && title == mp.Title.Trim()
            && (descr ?? "").Trim() == (mp.Description ?? "").Trim())
        {
            await DisplayAlert(L.T("my_points.edit.title"), L.T("my_points.edit.unchanged"), L.T("common.ok")); return;
        }
        // ReplacesId ties the edit to the approved point, and a blank description is sent as null.
        // The server's error text is shown when given; otherwise a generic failure message
        // appears.
        var (resp, err) = await _api.SubmitMapPointExAsync(new MapPointSubmitRequest(
            kind, title, string.IsNullOrWhiteSpace(descr) ? null : descr.Trim(),
            mp.Lat, mp.Lon, ReplacesId: mp.Id));
        if (resp is null)
        {
            await DisplayAlert(L.T("my_points.edit.title"), err ?? L.T("my_points.edit.failed"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("my_points.edit.title"), L.T("my_points.edit.sent"), L.T("common.got_it"));
        await ReloadAsync();
    }

    /// <summary>Опубликованная точка: бейдж модерации + кнопка удаления.
    /// approved — «Убрать с карты» и «Править»; rejected — убрать из списка;
    /// pending — отозвать.</summary>
    private View MakePublishedCard(MapPointDto mp)
    {
        // Any status other than "approved" or "rejected", including null, is shown as pending.
        var (statusRaw, statusColor) = mp.Status switch
        {
            "approved" => (L.T("my_points.status.approved"), Res("Accent")),
            "rejected" => (L.T("my_points.status.rejected_f"), Res("Danger")),
            _ => (L.T("my_points.status.pending"), Res("GoldBright")),
        };

        // Edits are marked by a non-null ReplacesId, which appends the edit tag to the date.
        var meta = mp.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                   + (mp.ReplacesId is null ? "" : L.T("my_points.tag.edit")); // правка помечается тегом
        var body = CardBody(mp.Kind, mp.Title, mp.Description, meta);
        body.Add(new Label { Text = statusRaw, TextColor = statusColor, FontSize = 13, FontAttributes = FontAttributes.Bold });
        // The reason line appears only for rejected points whose reason is not blank.
        if (mp.Status == "rejected" && !string.IsNullOrWhiteSpace(mp.RejectReason))
            body.Add(new Label { Text = L.F("my_points.reason", mp.RejectReason), TextColor = Res("Danger"), FontSize = 13 });

        var actionText = mp.Status == "approved" ? L.T("my_points.act.remove_from_map")
                       : mp.Status == "rejected" ? L.T("my_points.act.remove_from_list")
                       : L.T("my_points.act.withdraw");
        var actionBtn = SmallBtn(actionText, "Danger");
        // Approved points get Edit and the action side by side. Pending and rejected points get
        // only the full-width action button.
        if (mp.Status == "approved")
        {
            // только одобренная точка редактируется: pending/rejected — только удалить
            var editBtn = SmallBtn(L.T("my_points.act.edit"), "Accent");
            editBtn.Clicked += async (_, __) => await EditPublishedAsync(mp);
            body.Add(TwoButtons(editBtn, actionBtn));
        }
        else body.Add(actionBtn);

        var card = Card(body);
        actionBtn.Clicked += async (_, __) =>
        {
            // Only approved points ask about removal from the map; pending and rejected points
            // both use the withdraw question.
            var msg = mp.Status == "approved" ? L.F("my_points.remove_map_q", mp.Title)
                                              : L.F("my_points.withdraw_q", mp.Title);
            var ok = await DisplayAlert(L.T("tab.tracks.my_points"), msg, L.T("my_points.act.remove"), L.T("common.cancel"));
            if (!ok) return;
            // The same delete call serves all three statuses; on failure the list is not reloaded.
            var gone = await _api.DeleteMapPointAsync(mp.Id);
            if (!gone)
            {
                await DisplayAlert(L.T("tab.tracks.my_points"), L.T("my_points.failed"), L.T("common.ok"));
                return;
            }
            await ReloadAsync();
        };
        return card;
    }
    /// <summary>
    /// Navigation errors are logged by exception type name only and are not shown to the user.
    /// </summary>
    private async void OnBackClicked(object sender, EventArgs e)
    {
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", $"«назад»: {ex.GetType().Name}"); }
    }
}
