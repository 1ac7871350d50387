/*
 * Lists the phone's ride logs as tappable cards, newest first. When the page appears it starts one
 * background scan of the session's log files and passes the scan a stop check plus a progress
 * callback that reports partial summaries and how many files are left. Each callback stitches the
 * summaries into chains and stores the newest result in a slot guarded by a lock. A burst of
 * callbacks then becomes a single repaint on the main thread. Leaving the page raises the stop
 * flag, and tapping a card opens the ride with every file behind it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/* "Rides" sub-tab. Every log on the phone grouped into rides, newest first. Stitched logs show
   as one ride with how many parts; the log that is still being recorded is left out. */
public sealed class RidesPage : ContentPage
{
    private readonly WheelSession _s;
    private readonly VerticalStackLayout _list;
    private readonly Label _empty;
    private readonly Label _busyLine;
    /// <summary>
    /// Blocks overlapping scans. It is set on the UI thread and cleared in the worker's finally
    /// block, so an appearance that arrives mid-scan starts no new scan.
    /// </summary>
    private bool _building;
    /// <summary>
    /// Volatile because the page sets it on the UI thread while the scan's stop check reads it from
    /// the background task.
    /// </summary>
    private volatile bool _stopBackfill;
    private readonly object _uiGate = new();
    /// <summary>
    /// True from the moment a repaint is queued until that repaint takes its snapshot of _next.
    /// While it is true, newer results only overwrite _next.
    /// </summary>
    private bool _uiPending;
    /// <summary>
    /// Holds the most recent rows and the remaining-file count, handed from the scan side to the
    /// main-thread repaint.
    /// </summary>
    private (List<(RideSummary S, int Parts, IReadOnlyList<string> Files)> Rows, int LeftToScan) _next
        = (new List<(RideSummary, int, IReadOnlyList<string>)>(), 0);

    public RidesPage(WheelSession session)
    {
        _s = session;
        Title = L.T("wheel.tab.rides"); Background = C<Brush>("BrushPageBg");
        var path = new BreadcrumbBar();
        // The last crumb has no action because it stands for this page.
        path.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
                     (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
                     (L.T("wheel.tab.rides"), null));
        var back = new Button { Text = "‹ " + L.T("control.ui.back"), Style = C<Style>("HeaderTextButton") };
        back.Clicked += (_, __) => Navigation.PopAsync();

        _list = new VerticalStackLayout { Spacing = 8 };
        _empty = new Label { Text = L.T("ride.list.empty"), TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };

        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
        header.Add(back);
        var titleL = new Label { Text = L.T("wheel.tab.rides"), Style = C<Style>("HeaderTitle") };
        Grid.SetColumn(titleL, 1);
        header.Add(titleL);

        _busyLine = new Label { Text = "", TextColor = Ui.Muted, FontSize = 12, IsVisible = false };
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Add(_busyLine);
        stack.Add(_empty);
        stack.Add(_list);

        // The rows hold the breadcrumb, the header, and a scroll area that takes the remaining
        // height.
        var body = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            RowSpacing = 8,
            Padding = new Thickness(14, 10, 14, 12)
        };
        body.Add(path);
        Grid.SetRow(header, 1);
        body.Add(header);
        var scroll = new ScrollView { Content = stack };
        Grid.SetRow(scroll, 2);
        body.Add(scroll);
        Content = body;
    }

    /// <summary>
    /// Clearing the stop flag first lets a return to the page scan again after an earlier stop.
    /// </summary>
    protected override void OnAppearing() { base.OnAppearing(); _stopBackfill = false; Reload(); }
    protected override void OnDisappearing() { base.OnDisappearing(); _stopBackfill = true; }

    private void Reload()
    {
        if (_building) return;
        _building = true;
        _ = Task.Run(() =>
        {
            try
            {
                var files = _s.Log.Files();
                // While recording, the file with the latest write time counts as the live log and
                // is dropped. For example, five files become the four oldest, in oldest-first
                // order.
                if (_s.Log.IsRecording && files.Length > 0)
                    files = files.OrderBy(f => File.GetLastWriteTimeUtc(f)).Take(files.Length - 1).ToArray();
                // Exceptions from listing or scanning are swallowed, so a failed scan just leaves
                // the list as it was.
                RideLibrary.Scan(files, () => _stopBackfill, (sums, left) => Show(sums, left));
            }
            catch { }
            finally { _building = false; }
        });
    }

    /// <summary>Paints whatever has been decoded so far, newest-first, plus a
    /// "still reading this many logs" line while the rest of the history is being read.</summary>
    private void Show(List<RideSummary> sums, int left)
    {
        // Same-wheel stitcher. Each row carries the files behind it so a tap opens
        // the whole stitched ride, not just its first part.
        var rows = RideStitch.Chains(sums)
            .Select(c => (S: RideStitch.Merge(c), Parts: c.Count, Files: (IReadOnlyList<string>)c.Select(x => x.File).ToList()))
            .OrderByDescending(x => x.S.StartedUtc).ToList();
        // Coalesces updates. If three callbacks arrive before the main thread runs, only the first
        // queues a repaint, and that repaint paints the third result.
        lock (_uiGate) { _next = (rows, left); if (_uiPending) return; _uiPending = true; }
        MainThread.BeginInvokeOnMainThread(() =>
        {
            List<(RideSummary S, int Parts, IReadOnlyList<string> Files)> rows;
            int left;
            // Clearing the flag inside the same lock as the snapshot means a callback arriving
            // during painting queues one more repaint instead of being lost.
            lock (_uiGate) { (rows, left) = _next; _uiPending = false; }
            try
            {
                _busyLine.IsVisible = left > 0;
                _busyLine.Text = left > 0 ? L.F("garage.busy_logs", left) : "";
                _empty.IsVisible = rows.Count == 0;
                // Every repaint rebuilds all cards from the latest full row list.
                _list.Children.Clear();
                foreach (var (r, parts, files) in rows)
                    _list.Children.Add(RideCard(r, parts, files));
            }
            catch { }
        });
    }

    /// <summary>Efficiency in the user's units; the stored value is per km.</summary>
    private static string WhText(double whPerKm)
        => L.Units == UnitSystem.Imperial ? L.F("ride.list.wh_mi", (whPerKm * 1.609344).ToString("0.0", WhCulture))
                                          : L.F("ride.list.wh_km", whPerKm.ToString("0.0", WhCulture));
    /// <summary>
    /// Russian text formats efficiency with the invariant culture; every other language uses
    /// L.NumCulture.
    /// </summary>
    private static System.IFormatProvider WhCulture => L.Lang == "ru" ? System.Globalization.CultureInfo.InvariantCulture : L.NumCulture;

    /// <summary>Per-wheel totals: distance, ride count, top speed and efficiency.</summary>
    private View GarageCard(List<GarageEntry> garage)
    {
        // One wrapped line per garage entry sits under a bold title.
        var c = new VerticalStackLayout { Spacing = 4 };
        c.Add(new Label { Text = L.T("control.garage.title"), TextColor = Ui.AmberText, FontSize = 14, FontAttributes = FontAttributes.Bold });
        foreach (var g in garage)
        {
            // The efficiency suffix appears only when the value is positive. Under imperial units,
            // 20 Wh/km times 1.609344 shows as 32.2 per mile.
            var eff = g.WhPerKm > 0 ? " · " + WhText(g.WhPerKm) : "";
            c.Add(new Label
            {
                Text = L.F("ride.list.garage_line", g.Wheel, UnitText.Km(g.Km, L.Unit(g.Km.ToString("0.0", L.NumCulture), "unit.km")),
                    L.N("ride.list.for_rides.n", g.Rides), UnitsRule.ToUser(UnitKind.Speed, g.MaxKmh, L.Units).ToString("0", L.NumCulture)) + eff,
                TextColor = Ui.Body, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap
            });
        }
        return Card(c);
    }

    private View RideCard(RideSummary r, int parts, IReadOnlyList<string> files)
    {
        // A fixed 84-unit column holds the mini map, and the text fills the rest.
        var inner = new Grid { ColumnDefinitions = { new ColumnDefinition(84), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10 };
        var mini = new RideMiniMapView { WidthRequest = 84, HeightRequest = 64 };
        mini.Update(r.Lat, r.Lon);
        inner.Add(mini);
        var col = new VerticalStackLayout { Spacing = 2 };
        // An unset start time shows an empty date rather than a default date.
        var when = r.StartedUtc == default ? ""
            : r.StartedUtc.ToLocalTime().ToString(L.T("ride.list.date_fmt"), L.Culture);
        var title = new HorizontalStackLayout { Spacing = 6 };
        title.Add(new Label { Text = when, TextColor = Ui.Body, FontSize = 13, FontAttributes = FontAttributes.Bold });
        // A red dot marks rides with at least one alarm.
        if (r.AlarmCount > 0) title.Add(new Label { Text = "●", TextColor = Ui.Red, FontSize = 12, VerticalOptions = LayoutOptions.Center });
        col.Add(title);
        col.Add(new Label { Text = r.Line(), TextColor = Ui.AccentText, FontSize = 13 });
        var detail = r.Wheel;
        // The stitched-parts note is added only when the ride joins more than one log.
        if (parts > 1) detail += L.F("ride.list.stitched", parts);
        if (r.WhPerKm > 0) detail += " · " + WhText(r.WhPerKm);
        col.Add(new Label { Text = detail, TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation });
        Grid.SetColumn(col, 1);
        inner.Add(col);
        var card = (View)Card(inner);
        var tap = new TapGestureRecognizer();
        // Passing the whole file list lets the viewer open every stitched part.
        tap.Tapped += async (_, __) => await Nav.Push(Navigation, new RideViewPage(_s, r, files));
        card.GestureRecognizers.Add(tap);
        return card;
    }

    private static Border Card(View content) => new()
    {
        Content = content,
        Style = C<Style>("CardPremium"), Padding = new Thickness(12, 10)
    };

    /// <summary>
    /// Returns null when there is no current application, the key is missing or the resource has
    /// another type, so callers then set a null style or brush.
    /// </summary>
    private static T? C<T>(string key) where T : class
        => Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var o) == true ? o as T : null;
}
