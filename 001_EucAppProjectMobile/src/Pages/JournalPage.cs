/*
 * Loads the journal on every appearance. The server is asked only for categories the user has not
 * turned off and may see, judged by sign-in and supervisor status. The page then shows a summary
 * line, an on-air line when riders are live, and entries grouped by local day. Each entry is a
 * tappable card; TapAsync sends it to the drag board, the map or a hint, depending on the entry's
 * category, position and whether it is still pending.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Бортжурнал: лента событий за сутки по дням, строки — через JournalTextRule,
/// нажатие на запись ведёт туда, куда говорит JournalTapRule.
/// </summary>
public sealed class JournalPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly VerticalStackLayout _body = new() { Spacing = 8, Padding = new Thickness(16, 6, 16, 24) };

    public JournalPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var layout = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        layout.Add(Ui.BackHeader(this, L.T("ride.journal")), 0, 0);
        layout.Add(new ScrollView { Content = _body }, 0, 1);
        Content = layout;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The list is rebuilt from scratch each time, with a loading note until the reply arrives;
        // a null reply leaves only an error note.
        _body.Clear();
        _body.Add(Ui.Note(L.T("journal.loading")));
        var signedIn = _api.State?.HasToken == true;
        var r = await _api.JournalAsync(cats: JournalCategories.Format(
            JournalCategories.Wanted(JournalPrefs.Off(), signedIn, _api.IsSupervisor)));
        _body.Clear();
        if (r is null) { _body.Add(Ui.Note(L.T("common.error"))); return; }
        var s = r.Summary;
        _body.Add(Ui.Note(JournalTextRule.Summary(s.Messages, s.Communities, s.Captures, s.CapturedM2, s.Hunts,
            s.Newbies, s.Broadcasts, s.LiveMinutes, L.Book)));
        if (r.OnAir is { } air && air.Riders > 0) _body.Add(Ui.Note(JournalTextRule.OnAir(air.Riders, air.Foxes, L.Book)));
        var now = DateTime.Now;
        // Entries are grouped by their local calendar date, with groups in the order their first
        // entry appears in the server's list; day titles are computed against the current local
        // time.
        foreach (var day in r.Entries.GroupBy(e => e.At.ToLocalTime().Date))
        {
            _body.Add(Ui.GroupTitle(JournalTextRule.DayTitle(day.Key, now, L.Book)));
            foreach (var e in day) _body.Add(Row(e, signedIn));
        }
    }

    // Время · строка события; ещё скрытая запись — со счётчиком минут.
    private View Row(JournalEntry e, bool signedIn)
    {
        // A minute count for entries still hidden, null otherwise; it adds a mark to the line and,
        // in TapAsync, turns the tap into a hint.
        var pending = JournalTapRule.PendingMinutes(e.Kind, e.At, DateTime.UtcNow);
        var text = JournalTextRule.TimeOf(e.At.ToLocalTime()) + "  "
            + JournalTextRule.Line(e.Kind, e.Nick, e.Nick2, e.Num, e.Text, e.Preview, L.Book)
            + (pending is int mn ? " " + JournalTapRule.PendingMark(mn) : "");
        var card = Ui.Card(new Label { Text = text, FontSize = 14, TextColor = Ui.Ink }, pad: new Thickness(12, 8));
        Ui.Tap(card, () => TapAsync(e, signedIn), "запись бортжурнала");
        return card;
    }

    // Драг — к таблице дисциплины, запись с местом — на карту (находка — со слоем камней),
    // остальное и ещё скрытое — подсказка.
    private Task TapAsync(JournalEntry e, bool signedIn)
    {
        // Recomputed at tap time, so an entry that stopped being pending after the list was drawn
        // opens normally.
        var pending = JournalTapRule.PendingMinutes(e.Kind, e.At, DateTime.UtcNow);
        var cat = JournalCategories.Of(e.Kind);
        if (pending is null && cat == JournalCategories.Drag)
            return Nav.Push(Navigation, new DragBoardPage(_api, JournalTapRule.DragDiscipline(e.Text)));
        // Located entries open the map: finds from the Artifacts category with the stones layer at
        // ArtZoom, captures at a zoom derived from their number, and anything else at PointZoom.
        if (pending is null && e.Lat is double lat && e.Lon is double lon)
            return cat == JournalCategories.Artifacts
                ? Nav.OpenMapAt(Navigation, lat, lon, JournalTapRule.ArtZoom, stones: true)
                : Nav.OpenMapAt(Navigation, lat, lon,
                    e.Kind == JournalTextRule.KindCapture ? JournalTextRule.MapZoomFor(e.Num) : JournalTapRule.PointZoom);
        // What remains, pending entries or those without a position, shows a hint chosen by kind,
        // pending minutes and sign-in.
        return DisplayAlert(L.T("ride.journal"), JournalTapRule.Hint(e.Kind, pending, signedIn), L.T("common.ok"));
    }
}
