/*
 * Shows the user's map-track submissions as one card per item and lets the user view, remove,
 * withdraw or edit them. Each time the page appears, ReloadAsync fetches the list through
 * ApiClient and builds the cards with MakeCard. The tap, edit and remove handlers on each card
 * call back into the page. A text edit resubmits the fetched points with the new title and
 * description and the current id. A geometry edit copies the points into fresh RidePointDto
 * records and opens TrackEditPage with a MapTrackEditTarget, then reloads and shows any error the
 * target recorded.
 */
using Microsoft.Maui.Controls;
using Microsoft.Extensions.DependencyInjection;

using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Controls;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// "Мои публикации" — submissions, coloured by moderation state: green =
/// approved (live on the map), amber = pending, red = rejected. Each card:
/// date (+ a marker that it's an edit of an earlier publication), status,
/// title, distance/markers, the moderator's reason for a rejection, and a
/// remove button.
/// Approved publications can be edited: title and description, or the
/// geometry in the Track Editor (TrackEditPage).
/// Colours come from resources.
/// </summary>
public partial class MyMapTracksPage : ContentPage
{
    /// <summary>
    /// Used for every server call on this page, and also passed to the edit target and the map
    /// view.
    /// </summary>
    private readonly ApiClient _api;

    public MyMapTracksPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // The first two crumbs navigate home and to the tracks section; the last one has a null
        // action, so it only labels the current page.
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.tracks"), () => Nav.GoToSection(Navigation)),
            (L.T("my_tracks.crumb.mine"), null));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the list is rebuilt after returning from any pushed page;
        // any exception from the load is dropped.
        try { await ReloadAsync(); } catch { }
    }

    /// <summary>
    /// Looks up a Color by resource key and falls back to Ui.Muted when there is no current
    /// application, the key is missing or the value is not a Color.
    /// </summary>
    private static Color Res(string key)
        => Application.Current?.Resources.TryGetValue(key, out var c) == true && c is Color col
           ? col : Ui.Muted;

    private async Task ReloadAsync()
    {
        StatusLabel.IsVisible = true;
        StatusLabel.Text = L.T("my_tracks.loading");
        // Old cards are removed before the request, so only the loading text shows while it runs.
        ItemsHost.Clear();

        var list = await _api.GetMyMapTracksAsync();
        // A null result means the request failed and gets its own message; an empty list gets the
        // "empty" text instead.
        if (list is null) { StatusLabel.Text = L.T("my_tracks.list_failed"); return; }
        if (list.Count == 0) { StatusLabel.Text = L.T("my_tracks.empty"); return; }
        StatusLabel.IsVisible = false;
        foreach (var it in list) ItemsHost.Add(MakeCard(it));
    }

    /// <summary>Edit an approved publication: title+description change, or the
    /// geometry (loads its points, opens the track editor).</summary>
    private async Task EditPublishedAsync(MapTrackDto it)
    {
        // The action sheet returns the text of the chosen button, so the result is compared with
        // the same localized strings; cancel or dismissal matches neither branch and does nothing.
        var what = await DisplayActionSheet(L.F("my_tracks.edit.what_q", it.Title), L.T("common.cancel"), null, L.T("my_tracks.edit.what_text"), L.T("my_tracks.edit.what_geom"));
        if (what == L.T("my_tracks.edit.what_text")) await EditTitleAsync(it);
        else if (what == L.T("my_tracks.edit.what_geom")) await EditGeometryAsync(it);
    }

    private async Task EditTitleAsync(MapTrackDto it)
    {
        var title = await DisplayPromptAsync(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.name_label"), accept: L.T("common.next"), cancel: L.T("common.cancel"), maxLength: 80, initialValue: it.Title);
        // A null result from the prompt means the user cancelled.
        if (title is null) return;
        title = title.Trim();
        // The title must be at least two characters after trimming: "  a " becomes "a" and is
        // rejected.
        if (title.Length < 2) { await DisplayAlert(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.name_short"), L.T("common.ok")); return; }
        var descr = await DisplayPromptAsync(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.descr_label"), accept: L.T("common.send"), cancel: L.T("common.cancel"), maxLength: 400, initialValue: it.Description);
        if (descr is null) return;
        // Both values are compared trimmed, so adding only spaces counts as unchanged and nothing
        // is sent.
        if (title == it.Title.Trim() && (descr ?? "").Trim() == (it.Description ?? "").Trim())
        { await DisplayAlert(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.unchanged"), L.T("common.ok")); return; }

        StatusLabel.IsVisible = true;
        StatusLabel.Text = L.T("my_tracks.loading_points");
        // The submit request carries the full point list, so the points are fetched again; fewer
        // than two is treated the same as a failed fetch.
        var pts = await _api.GetMapTrackPointsAsync(it.Id);
        StatusLabel.IsVisible = false;
        if (pts is null || pts.Count < 2) { await DisplayAlert(L.T("my_tracks.edit.title"), L.T("my_tracks.points_failed"), L.T("common.ok")); return; }

        // Sends the unchanged points with the new text and the current id as the last argument; a
        // blank description is sent as null.
        var (resp, err) = await _api.SubmitMapTrackExAsync(new MapTrackSubmitRequest(
            title, string.IsNullOrWhiteSpace(descr) ? null : descr.Trim(), pts, null, it.Id));
        // A null response means failure; the server's error text is shown when present, otherwise
        // a generic message.
        if (resp is null) { await DisplayAlert(L.T("my_tracks.edit.title"), err ?? L.T("my_tracks.edit.failed"), L.T("common.ok")); return; }
        await DisplayAlert(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.sent"), L.T("common.got_it"));
        await ReloadAsync();
    }

    private async Task EditGeometryAsync(MapTrackDto it)
    {
        var title = await DisplayPromptAsync(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.name_with_edit"), accept: L.T("my_tracks.edit.to_editor"), cancel: L.T("common.cancel"), maxLength: 80, initialValue: it.Title);
        if (title is null) return;
        title = title.Trim();
        if (title.Length < 2) { await DisplayAlert(L.T("my_tracks.edit.title"), L.T("my_tracks.edit.name_short"), L.T("common.ok")); return; }

        StatusLabel.IsVisible = true;
        StatusLabel.Text = L.T("my_tracks.loading_points");
        var pts = await _api.GetMapTrackPointsAsync(it.Id);
        StatusLabel.IsVisible = false;
        if (pts is null || pts.Count < 2) { await DisplayAlert(L.T("my_tracks.edit.title"), L.T("my_tracks.points_failed"), L.T("common.ok")); return; }

        // Every copied point gets the same UTC timestamp and its list index as its number, so
        // three points become 0, 1 and 2. Lat, Lon, gap reason and marker are kept and the other
        // fields are null.
        var now = DateTime.UtcNow;
        var edited = new List<RidePointDto>(pts.Count);
        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            edited.Add(new RidePointDto(i, p.Lat, p.Lon, null, null, now, p.GapReason, p.Marker, null));
        }

        // Fallback base URL, replaced by RemoteConfig's ApiBaseUrl when that value is non-blank;
        // any failure in the lookup keeps the fallback.
        var url = "https://tracks.example/api";
        try
        {
            var stored = IPlatformApplication.Current?.Services.GetService<RemoteConfig>()?.Current.ApiBaseUrl;
            if (!string.IsNullOrWhiteSpace(stored)) url = stored!;
        }
        catch { }
        // The target holds the id, the new title and the existing description; TrackEditPage
        // receives it together with the copied points.
        var target = new MapTrackEditTarget(_api, it.Id, title, it.Description);
        await Nav.Push(Navigation, new TrackEditPage(title, edited, target, url), true);
        // After the push call returns, the list is reloaded and any error the target recorded is
        // shown.
        await ReloadAsync();
        var lastError = target.LastError;
        if (lastError is not null)
            await DisplayAlert(L.T("my_tracks.edit.title"), lastError, L.T("common.ok"));
    }

    private View MakeCard(MapTrackDto it)
    {
        var date = new Label { FontSize = 12, TextColor = Res("TextMuted") };
        // Shown in local time as day.month.year hours:minutes; items with a ReplacesId also get
        // the edit tag.
        var d = it.CreatedAt.ToLocalTime();
        date.Text = d.ToString("dd.MM.yyyy HH:mm")
                    + (it.ReplacesId is null ? "" : L.T("my_tracks.tag.edit_pub"));

        var status = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.End };
        // Any status other than "approved" or "rejected" is shown as pending.
        switch (it.Status)
        {
            case "approved":
                status.Text = L.T("my_tracks.status.approved");
                status.TextColor = Res("Accent");
                break;
            case "rejected":
                status.Text = L.T("my_tracks.status.rejected_m");
                status.TextColor = Res("Danger");
                break;
            default:
                status.Text = L.T("my_tracks.status.pending");
                status.TextColor = Res("GoldBright");
                break;
        }

        var title = new Label { Text = it.Title, TextColor = Res("TextBody"), FontSize = 16, FontAttributes = FontAttributes.Bold };
        var meta = new Label { FontSize = 12, TextColor = Res("TextFaint"),
                               Text = L.F("my_tracks.meta", it.DistanceKm.ToString("0.0", L.NumCulture), it.PointCount, it.MarkerCount) };
        // The reason label is visible only for rejected items that have a non-blank reason.
        var reason = new Label { Text = L.F("my_tracks.reason", it.RejectReason ?? ""), TextColor = Res("Danger"), FontSize = 13,
                                 IsVisible = it.Status == "rejected" && !string.IsNullOrWhiteSpace(it.RejectReason) };

        // Only the label depends on status; the click handler always makes the same delete call.
        var removeBtn = new Button
        {
            Text = it.Status == "approved" ? L.T("my_tracks.act.remove_from_map")
                 : it.Status == "rejected" ? L.T("my_tracks.act.remove_from_list")
                 : L.T("my_tracks.act.withdraw"),
            BackgroundColor = Res("SurfaceRaised"), TextColor = Res("Danger"), CornerRadius = 12, HeightRequest = 40,
        };

        // The date fills the remaining width and the status takes only the width it needs, at the
        // right.
        var topRow = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto),
        } };
        topRow.Add(date, column: 0, row: 0);
        topRow.Add(status, column: 1, row: 0);

        var inner = new VerticalStackLayout { Spacing = 8 };
        inner.Add(topRow);
        inner.Add(title);
        inner.Add(meta);
        inner.Add(reason);
        // Only approved items get an edit button, placed beside the remove button in two equal
        // columns.
        if (it.Status == "approved")
        {
            var editBtn = new Button
            {
                Text = L.T("my_tracks.act.edit"),
                BackgroundColor = Res("SurfaceRaised"), TextColor = Res("Accent"),
                CornerRadius = 12, HeightRequest = 40,
            };
            editBtn.Clicked += async (_, _) => await EditPublishedAsync(it);
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
            };
            row.Add(editBtn, 0, 0);
            row.Add(removeBtn, 1, 0);
            inner.Add(row);
        }
        else
        {
            inner.Add(removeBtn);
        }

        var card = new Border
        {
            Content = inner,
            Margin = new Thickness(0, 4),
        };
        // Cards take their look from the "Card" style resource when present.
        if (Application.Current?.Resources.TryGetValue("Card", out var cardStyle) == true
            && cardStyle is Style cs) card.Style = cs;

        // Tap the card body → view the submission map; the remove button has
        // its own clicked handler.
        var tap = new TapGestureRecognizer();
        // The subtitle shows the distance with one decimal, formatted in L.NumCulture, and the
        // marker count.
        tap.Tapped += async (_, _) => await Nav.OpenMapTrackView(Navigation, _api, it.Id, it.Title,
            L.F("my_tracks.subtitle", it.DistanceKm.ToString("0.0", L.NumCulture), it.MarkerCount), it.Description);
        card.GestureRecognizers.Add(tap);

        removeBtn.Clicked += async (_, _) =>
        {
            // Approved items ask about removal from the map; pending and rejected items share the
            // withdraw question.
            var msg = it.Status == "approved" ? L.F("my_tracks.remove_map_q", it.Title)
                    : L.F("my_tracks.withdraw_q", it.Title);
            if (!await DisplayAlert(L.T("tab.tracks.publications"), msg, L.T("my_tracks.act.remove"), L.T("common.cancel"))) return;
            // The button stays disabled while the delete runs so it cannot be pressed twice, and
            // is enabled again if the delete fails.
            removeBtn.IsEnabled = false;
            if (!await _api.DeleteMapTrackAsync(it.Id))
            {
                removeBtn.IsEnabled = true;
                await DisplayAlert(L.T("tab.tracks.publications"), L.T("my_tracks.failed"), L.T("common.ok"));
                return;
            }
            // The card is removed locally without a reload; when it was the last one, the short
            // empty message is shown.
            ItemsHost.Remove(card);
            if (ItemsHost.Count == 0) { StatusLabel.IsVisible = true; StatusLabel.Text = L.T("my_tracks.empty_short"); }
        };

        return card;
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        try
        {
            // A navigation failure is logged with only the exception type name.
            await Nav.Back(Navigation, this);
        }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }
}
