/*
 * Three MAUI pages show the rider's skill scores: a list of recent rides, a breakdown of one ride,
 * and charts over a chosen period. The list and the charts both open the breakdown page for the
 * picked ride. They pass that ride's files from SkillView.Files, or null if it has none, and the
 * breakdown offers RideViewPage only when files exist. Each page hides the shell navigation bar
 * and uses a two-row grid with a back header above a scroll view. The charts page builds its
 * series on a background thread and uses a request counter to drop results that are out of date.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Оценки последних поездок (не больше 120): учтена ли поездка и почему.
/// Отсюда — в расчёт выбранной поездки.
/// </summary>
public sealed class SkillRidesPage : ContentPage
{
    /// <summary>
    /// The cap applies after rides without Skill data are filtered out, so up to 120 scored rides
    /// are listed.
    /// </summary>
    public const int MaxRows = 120;

    public SkillRidesPage(WheelSession s, SkillView v)
    {
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var col = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 4, 16, 24) };
        col.Add(SkillUi.Text(L.F("skill.rides.intro", SkillText.Rule), 13, Ui.Muted, false));

        // Membership here separates rides that are counted and also used in the current score from
        // rides that are only counted; lookups use SkillRide's own equality.
        var countedIds = new HashSet<SkillRide>(v.Now.Used);
        var rows = v.Now.All.Where(x => x.Ride.Skill != null).Take(MaxRows).ToList();
        if (rows.Count == 0)
            col.Add(SkillUi.Text(L.T("skill.rides.none"), 14, Ui.Body, false));

        foreach (var x in rows)
        {
            var g = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 10) };
            g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            // Input transparency lets taps on the text fall through to the card's tap handler.
            var info = new VerticalStackLayout { Spacing = 2, InputTransparent = true };
            info.Add(SkillUi.Text(GarageText.Date(x.Ride.StartedUtc) + " · " + x.Ride.Line(), 14, Ui.Ink, false));
            // There are three states: counted and in Used gives counted_used; counted but not in
            // Used gives counted; not counted shows the WhyNot reason.
            info.Add(SkillUi.Text(x.Counted
                ? (countedIds.Contains(x) ? L.T("skill.rides.counted_used") : L.T("skill.rides.counted"))
                : L.F("skill.rides.not_counted_why", x.WhyNot), 12,
                x.Counted ? Ui.OkText : Ui.Muted, false));
            g.Add(info, 0, 0);

            // The score is Total times ten, rounded to a whole number (Total 0.73 gives 7.3, shown
            // as 7; exact midpoints round to even). A null Total shows a dash.
            var score = new Label
            {
                Text = x.Total is double t ? Math.Round(t * 10).ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
                TextColor = x.Counted ? Ui.Ok : Ui.Muted, FontSize = 20, FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center, InputTransparent = true,
            };
            g.Add(score, 1, 0);

            var card = Ui.Card(g, pad: new Thickness(0));
            var picked = x;
            // A ride with no entry in Files passes null, and the breakdown page then shows no
            // button to open the ride.
            Ui.Tap(card, () => Nav.Push(Navigation, new SkillRidePage(s, picked,
                v.Files.TryGetValue(picked.Ride, out var files) ? files : null)), "навык: расчёт поездки");
            col.Add(card);
        }

        var grid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        grid.Add(Ui.BackHeader(this, L.T("skill.rides.title")), 0, 0);
        grid.Add(new ScrollView { Content = col }, 0, 1);
        Content = grid;
    }
}

/// <summary>
/// Почему поездка получила свою оценку: каждый из шести критериев с фактами
/// и качество данных датчика. Дальше — в просмотр самой поездки.
/// </summary>
public sealed class SkillRidePage : ContentPage
{
    public SkillRidePage(WheelSession s, SkillRide x, IReadOnlyList<string>? files)
    {
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var col = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 4, 16, 24) };

        // Skill data may be null: criterion cards then get an empty reason and the sensor-quality
        // line is skipped.
        var d = x.Ride.Skill;
        var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
        var title = new VerticalStackLayout { Spacing = 2 };
        title.Add(SkillUi.Text(L.F("skill.ride.title", GarageText.Date(x.Ride.StartedUtc)), 20, Ui.Ink, true));
        title.Add(SkillUi.Text(x.Ride.Line(), 13, Ui.Muted, false));
        head.Add(title, 0, 0);
        var score = new VerticalStackLayout { Spacing = 0 };
        score.Add(new Label
        {
            Text = x.Total is double tt ? Math.Round(tt * 10).ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
            TextColor = x.Counted ? Ui.Ok : Ui.Muted, FontSize = 30, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center,
        });
        score.Add(new Label
        {
            Text = x.Counted ? L.T("skill.rides.counted") : L.T("skill.rides.not_counted"),
            TextColor = x.Counted ? Ui.OkText : Ui.Muted, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center,
        });
        head.Add(score, 1, 0);
        col.Add(head);

        // Old-method rides show only the bare reason; other rides also cite the current counting
        // rule.
        if (!x.Counted)
            col.Add(SkillUi.Text(x.OldMethod ? L.F("skill.ride.why", x.WhyNot) : L.F("skill.ride.why_rule", x.WhyNot, SkillText.Rule), 13, Ui.Amber, false));

        // The condition is checked before each card, so an old-method ride gets no criterion cards
        // at all. A null entry in K means that criterion had no data, and its card explains what
        // was missing.
        for (int k = 0; k < 6 && !x.OldMethod; k++)
        {
            string reason = d != null
                ? (x.K[k] == null ? L.F("skill.ride.no_data", SkillText.Empty(k, d, x.WheelSafeKmh)) : SkillText.Facts(k, d, x.WheelSafeKmh))
                : "";
            col.Add(Ui.Card(SkillUi.Criterion(k, x.K[k], reason), pad: new Thickness(14, 12)));
        }

        if (d != null && !x.OldMethod)
        {
            // Показываем саму долю: «ок» без числа — не по делу.
            string imu = d.ImuSec == null ? L.T("skill.ride.imu_none")
                : L.F(d.ImuGood ? "skill.ride.imu_ok" : "skill.ride.imu_low", string.Format(L.NumCulture, "{0:0}", d.ImuPct));
            col.Add(SkillUi.Text(L.F("skill.ride.imu_tail", imu, SkillText.MethodLine), 12, Ui.Muted, false));
        }

        // The button appears only when the ride has at least one file.
        if (files != null && files.Count > 0)
        {
            var map = new Button
            {
                Text = L.T("skill.ride.show"), BackgroundColor = Ui.AccentDeep, TextColor = Ui.AccentText,
                FontAttributes = FontAttributes.Bold, CornerRadius = 14, HeightRequest = 50,
            };
            map.Clicked += async (_, _) =>
            {
                AppLog.Mark("NAV", "навык: открыть поездку", null);
                await Nav.Push(Navigation, new RideViewPage(s, x.Ride, files));
            };
            col.Add(map);
        }

        var grid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        grid.Add(Ui.BackHeader(this, L.T("skill.ride.head")), 0, 0);
        grid.Add(new ScrollView { Content = col }, 0, 1);
        Content = grid;
    }
}

/// <summary>Графики навыка: шесть критериев и общий балл по учтённым поездкам.</summary>
public sealed class SkillChartsPage : ContentPage
{
    private readonly WheelSession _s;
    private readonly SkillView _v;
    private readonly VerticalStackLayout _body = new() { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };
    /// <summary>
    /// The getter builds a new array on every access, so the labels are looked up again on each
    /// render.
    /// </summary>
    private static string[] Periods => new[] { L.T("skill.charts.p30"), L.T("skill.charts.p90"), L.T("skill.charts.p365") };
    /// <summary>
    /// Indexed in step with Periods: chip i selects a window of Days[i] days.
    /// </summary>
    private static readonly int[] Days = { 30, 92, 365 };
    /// <summary>
    /// The page starts on index 1, a 92-day window.
    /// </summary>
    private int _period = 1;
    /// <summary>
    /// Each Load increments this, and only the newest request may render its result.
    /// </summary>
    private int _req;
    /// <summary>
    /// Set while a ride page is being pushed from the chart, so further taps are ignored until the
    /// push ends.
    /// </summary>
    private bool _opening;

    public SkillChartsPage(WheelSession s, SkillView v)
    {
        _s = s; _v = v;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var grid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        grid.Add(Ui.BackHeader(this, L.T("skill.charts.title")), 0, 0);
        grid.Add(new ScrollView { Content = _body }, 0, 1);
        Content = grid;
        // The first Load shows the period chips and a calculating note, then the chart once the
        // series is ready.
        Load();
    }

    private void Load()
    {
        // Example: choosing the 30-day chip sets this to 2, then choosing 365 days sets it to 3.
        // If request 2 finishes last, its series is discarded.
        int my = ++_req;
        Render(null);
        Task.Run(() =>
        {
            try
            {
                // _period is read when the task runs, so a period change that has already happened
                // also changes this window.
                var to = DateTime.UtcNow; var from = to.AddDays(-Days[_period]);
                var series = SkillChart.Series(_v.Rides, from, to);
                // Rendering must happen on the main thread. The check against _req drops a series
                // whose request has been superseded.
                MainThread.BeginInvokeOnMainThread(() => { if (my != _req) return; Render(series); });
            }
            catch (Exception e) { AppLog.Warn("UI", "навык: графики не построены: " + e.GetType().Name); }
        });
    }

    private void Render(List<SkillPoint>? series)
    {
        // Each render rebuilds everything from scratch, including the chips, so the selected chip
        // always matches _period.
        _body.Children.Clear();
        // Tapping a chip stores the new index and starts a fresh load, which shows the calculating
        // note again first.
        _body.Children.Add(SkillUi.Chips(Periods, _period, i => { _period = i; Load(); }));
        if (series == null) { _body.Children.Add(SkillUi.Text(L.T("skill.page.calculating"), 14, Ui.Muted, false)); return; }

        var chart = new SkillChartView();
        chart.Set(series);
        chart.Picked += async i =>
        {
            // Indexes outside the series are ignored. The finally block clears the flag even if
            // the push fails, so later taps work again.
            if (i < 0 || i >= series.Count || _opening) return;
            // Гонка нажатий: без флага каждый тап поднимал свою страницу поездки.
            _opening = true;
            try
            {
                var x = series[i].Ride;
                await Nav.Push(Navigation, new SkillRidePage(_s, x,
                    _v.Files.TryGetValue(x.Ride, out var files) ? files : null));
            }
            catch (Exception e) { AppLog.Warn("UI", "навык: поездка с графика: " + e.GetType().Name); }
            finally { _opening = false; }
        };
        var box = new VerticalStackLayout { Spacing = 6 };
        box.Add(SkillUi.Text(L.T("skill.charts.axis"), 12, Ui.Muted, false));
        box.Add(chart);
        _body.Children.Add(Ui.Card(box, null, null, 18, new Thickness(14)));

        // The per-criterion card is built only when the window holds at least one ride.
        if (series.Count > 0)
        {
            var rows = new VerticalStackLayout { Spacing = 10 };
            rows.Add(SkillUi.Text(L.T("skill.charts.criteria"), 12, Ui.Muted, false));
            for (int k = 0; k < 6; k++)
            {
                int kk = k;
                var vals = series.Select(p => p.K[kk]).ToList();
                var grow = new Grid { ColumnSpacing = 10 };
                grow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                grow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                // The fixed third column keeps the "from → to" values aligned across all six rows.
                grow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(74)));
                // Короткое название: полное не помещается в строку.
                grow.Add(new Label { Text = EucAppProject.Shared.SkillRules.ShortName(k, L.Book), TextColor = Ui.Body, FontSize = 14, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation }, 0, 0);
                grow.Add(new SkillSparkView(vals, SkillUi.Ink(k)) { VerticalOptions = LayoutOptions.Center }, 1, 0);
                var ft = SkillChart.FromTo(vals);
                // FromTo returning null shows a dash; otherwise its two values are joined with an
                // arrow.
                var delta = ft is { } dt ? $"{dt.Item1} → {dt.Item2}" : "—";
                grow.Add(new Label { Text = delta, TextColor = SkillUi.Ink(k), FontSize = 14, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center }, 2, 0);
                // Screen readers get the full criterion name, while the visible label uses the
                // short one.
                SemanticProperties.SetDescription(grow, SkillRules.Name(k, L.Book) + ": " + delta);
                rows.Add(grow);
            }
            _body.Children.Add(Ui.Card(rows, null, null, 18, new Thickness(14)));
        }
        // The closing note is added on every render, including when the series is empty.
        _body.Children.Add(SkillUi.Text(L.T("skill.charts.note"), 12, Ui.Muted, false));
    }
}
