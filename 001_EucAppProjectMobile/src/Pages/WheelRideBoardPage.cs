using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Таблица поездок на колесе: пробег, энергия или время в движении за неделю, месяц, год или всё
/// время, по региону (крошки и дочерние регионы). Строки приходят с сервера (rides/wheel-stats/board),
/// своё участие включается и выключается здесь же (rides/wheel-stats/visibility).
/// </summary>
public sealed class WheelRideBoardPage : ContentPage
{
    /// <summary>
    /// _metric and _period index these arrays, their title arrays and the chip rows by the same
    /// number, so each pair must keep one order.
    /// </summary>
    private static readonly string[] Metrics = { WheelRideStatsRule.MetricDistance, WheelRideStatsRule.MetricEnergy, WheelRideStatsRule.MetricTime };
    private static readonly string[] Periods = { WheelRideStatsRule.PeriodWeek, WheelRideStatsRule.PeriodMonth, WheelRideStatsRule.PeriodYear, WheelRideStatsRule.PeriodAll };
    /// <summary>
    /// These are built anew on every read, so each render looks the titles up again through L.
    /// </summary>
    private static string[] MetricTitles => new[] { L.T("wrboard.metric.distance"), L.T("wrboard.metric.energy"), L.T("wrboard.metric.time") };
    private static string[] PeriodTitles => new[] { L.T("wrboard.period.week"), L.T("wrboard.period.month"), L.T("wrboard.period.year"), L.T("wrboard.period.all") };

    private readonly ApiClient _api;
    private readonly VerticalStackLayout _body = new() { Spacing = 10, Padding = new Thickness(16, 4, 16, 24) };
    /// <summary>
    /// Both start at 0, so the first load asks for the first metric and the first period.
    /// </summary>
    private int _metric, _period;
    /// <summary>
    /// Null asks for the top region level. Picking crumb 0 sets it back to null instead of sending
    /// that crumb's key.
    /// </summary>
    private string? _region;
    /// <summary>
    /// Each load takes the next number. Only the load holding the latest number may write _data or
    /// _error.
    /// </summary>
    private int _req;
    private WheelRideBoardResponse? _data;
    private string? _error;
    private bool _loading;

    public WheelRideBoardPage(ApiClient api)
    {
        _api = api;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(Ui.BackHeader(this, L.T("wrboard.title")), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    /// <summary>
    /// Reloads every time the page is shown, including on return from a profile opened from a row.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        AppLog.Mark("NAV", "поездки: открыта таблица");
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A reply for an older choice of metric, period or region is dropped.
        var my = ++_req;
        _loading = true;
        _error = null;
        Render();
        try
        {
            var r = await _api.GetWheelRideBoardAsync(Metrics[_metric], Periods[_period], _region);
            if (my != _req) return;
            if (r.Ok) { _data = r.Value; _error = null; }
            else
            {
                _data = null;
                // No network is checked first. After it, only a 5xx status gets the generic
                // unavailable text, and other refusals show the server's own error.
                _error = r.NoNetwork ? L.T("drag.net_off") : r.Status >= 500 ? L.T("skill.board.unavailable") : r.Error;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("WHEEL", $"таблица поездок: {ex.GetType().Name}");
            _error = L.T("drag.board.load_failed");
        }
        _loading = false;
        Render();
    }

    private async Task SetPublicAsync(bool on)
    {
        var r = await _api.SetWheelRideStatsPublicAsync(on);
        // A failed change does not reload, so Render shows only the chips and the error, without
        // the switch. The next successful load redraws the switch from MyPublic.
        if (!r.Ok) { _error = r.NoNetwork ? L.T("drag.net_off") : r.Error; Render(); return; }
        // Reloads so that MyPublic and the rows reflect the new visibility.
        await LoadAsync();
    }

    /// <summary>
    /// Any metric not matched here is shown as distance.
    /// </summary>
    private string Value(WheelRideBoardRow row) => Metrics[_metric] switch
    {
        WheelRideStatsRule.MetricEnergy => WheelRideStatsRule.FormatWh(row.Wh, L.Book),
        WheelRideStatsRule.MetricTime => WheelRideStatsRule.FormatDuration(row.MovingS, L.Book),
        _ => WheelRideStatsRule.FormatDist(row.DistM, L.Book),
    };

    private void Render()
    {
        // The whole body is rebuilt on every call. The controls keep no state of their own, and
        // everything comes from the fields.
        _body.Children.Clear();
        _body.Children.Add(SkillUi.Chips(MetricTitles, _metric, i => { _metric = i; _ = LoadAsync(); }));
        _body.Children.Add(SkillUi.Chips(PeriodTitles, _period, i => { _period = i; _ = LoadAsync(); }));
        // While loading or on error only the two chip rows remain, so metric and period can still
        // be changed.
        if (_loading) { _body.Children.Add(SkillUi.Text(L.T("common.loading"), 14, Ui.Muted, false)); return; }
        if (_error is not null) { _body.Children.Add(SkillUi.Text(_error, 14, Ui.Amber, false)); return; }
        var d = _data;
        if (d is null) return;

        // Region: the crumbs lead up, the children lead down.
        if (d.Crumbs.Count > 0)
        {
            var crumbs = d.Crumbs.Select(c => c.Name).ToArray();
            // The last crumb is the current region, so it shows as selected.
            _body.Children.Add(SkillUi.Chips(crumbs, crumbs.Length - 1, i =>
            {
                _region = i == 0 ? null : d.Crumbs[i].Key;
                _ = LoadAsync();
            }));
        }
        if (d.Children.Count > 0)
        {
            var kids = d.Children.Select(c => $"{c.Name} · {c.Count}").ToArray();
            // -1 leaves every child chip unselected.
            _body.Children.Add(SkillUi.Chips(kids, -1, i => { _region = d.Children[i].Key; _ = LoadAsync(); }));
        }

        // A null MyPublic hides the visibility switch entirely.
        if (d.MyPublic is bool pub)
        {
            var sw = new Switch { IsToggled = pub, VerticalOptions = LayoutOptions.Center };
            // Subscribed after IsToggled is set, so building the switch sends no request. Only a
            // change by the user does.
            sw.Toggled += async (_, e) => await SetPublicAsync(e.Value);
            var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(SkillUi.Text(L.T("wrboard.public"), 14, Ui.Body, false), 0, 0);
            row.Add(sw, 1, 0);
            _body.Children.Add(Ui.Card(row, pad: new Thickness(0)));
        }

        if (d.Rows.Count == 0) _body.Children.Add(SkillUi.Text(L.T("skill.board.none"), 14, Ui.Body, false));
        // Rows are expected in rank order. For example, ranks 1, 2, 3 then 10 put one "…" between
        // 3 and 10. Equal ranks add none, and prev > 0 keeps the mark off before the first row.
        int prev = 0;
        foreach (var row in d.Rows)
        {
            if (row.Rank > prev + 1 && prev > 0)
                _body.Children.Add(new Label { Text = "…", TextColor = Ui.Muted, FontSize = 16, HorizontalTextAlignment = TextAlignment.Center });
            prev = row.Rank;
            _body.Children.Add(RowCard(row));
        }
        // My own row when it is outside the shown rows.
        if (d.Me is { } me && !d.Rows.Any(r => r.IsMe))
        {
            _body.Children.Add(new Label { Text = "…", TextColor = Ui.Muted, FontSize = 16, HorizontalTextAlignment = TextAlignment.Center });
            _body.Children.Add(RowCard(me));
        }
        if (d.TotalRanked > 0)
            _body.Children.Add(SkillUi.Text(L.N("wrboard.total.n", d.TotalRanked), 12, Ui.Muted, false));
    }

    /// <summary>
    /// The own row is highlighted and not tappable. Other rows open that user's public profile.
    /// </summary>
    private View RowCard(WheelRideBoardRow row)
    {
        var line = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            Padding = new Thickness(12, 10)
        };
        line.Add(new Label
        {
            Text = row.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture),
            TextColor = row.IsMe ? Ui.AccentText : Ui.Muted, FontSize = 16, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        }, 0, 0);
        var who = new VerticalStackLayout { Spacing = 2 };
        who.Children.Add(new Label
        {
            Text = row.IsMe ? L.T("skill.board.you") : row.Nick, TextColor = Ui.Ink, FontSize = 15,
            FontAttributes = row.IsMe ? FontAttributes.Bold : FontAttributes.None,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        });
        who.Children.Add(new Label
        {
            Text = L.N("wrboard.rides.n", row.Rides) + (row.Wheel.Length > 0 ? " · " + row.Wheel : ""),
            TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        });
        line.Add(who, 1, 0);
        line.Add(new Label
        {
            Text = Value(row), TextColor = row.IsMe ? Ui.Accent : Ui.Ink, FontSize = 17, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        }, 2, 0);
        var card = Ui.Card(line, row.IsMe ? Ui.SurfaceActive : null, row.IsMe ? Ui.Accent : null, 14, new Thickness(0));
        if (!row.IsMe)
            Ui.Tap(card, () => Nav.Push(Navigation, new PublicProfilePage(_api, row.UserId), true), "строка таблицы поездок");
        // One string holds rank, name and value, so a screen reader reads the card as a single
        // line.
        SemanticProperties.SetDescription(card, $"{row.Rank}. {(row.IsMe ? L.T("skill.board.you") : row.Nick)}: {Value(row)}");
        return card;
    }
}
