/*
 * Shows the current user's drag runs. Each time the page appears it first renders whatever state
 * it already has, then loads the runs from the API, stores either the list or an error message,
 * and renders again. Render throws away and rebuilds the whole body from three fields: `_runs`,
 * `_error` and `_filter`. Tapping a filter chip only changes `_filter` and re-renders, with no new
 * request. Runs are grouped by local calendar day, and Row turns each one into a tappable card
 * that opens its result page.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Все заезды текущего пользователя, сгруппированные по дням, с фильтром
/// «все / засчитанные / тренировочные».
/// </summary>
public sealed class DragMyRunsPage : ContentPage
{
    private readonly ApiClient _api;
    private readonly DragStore _store;
    /// <summary>
    /// The single container that Render clears and refills on every pass; the constructor wraps it
    /// in a ScrollView placed under the back header.
    /// </summary>
    private readonly VerticalStackLayout _body = new()
    {
        Spacing = 10,
        Padding = new Thickness(16, 6, 16, 24),
    };

    /// <summary>
    /// Null means no successful load yet, and an empty list means the load succeeded with no runs.
    /// A later failed load leaves an earlier list in place, so `_error` is shown only while this is
    /// null.
    /// </summary>
    private List<DragRunDto>? _runs;
    private string? _error;
    private string _filter = "all";   // all / ok / train

    public DragMyRunsPage(ApiClient api, DragStore store)
    {
        _api = api;
        _store = store;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var layout = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        layout.Add(Ui.BackHeader(this, L.T("drag.my.title")), 0, 0);
        layout.Add(new ScrollView { Content = _body }, 0, 1);
        Content = layout;
    }

    /// <summary>
    /// The first Render shows the loading text, or the previous list when the page reappears.
    /// Exceptions are logged by type name only and turned into a localized message.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Render();
        try
        {
            var r = await _api.GetMyDragRunsAsync();
            // A successful result with a null value is treated as an empty list. A failure uses
            // the offline text when there is no network, otherwise the server's error.
            if (r.Ok) { _runs = r.Value ?? []; _error = null; }
            else _error = r.NoNetwork ? L.T("drag.net_off") : r.Error;
        }
        catch (Exception ex) { AppLog.Warn("DRAG", "мои заезды: " + ex.GetType().Name); _error = L.T("drag.my.load_failed"); }
        Render();
    }

    private void Render()
    {
        _body.Clear();
        _body.Add(DragUi.Text(L.T("drag.my.sub"), 13, Ui.Muted));

        // The count of runs the local store still holds for this owner appears even before the
        // server list loads.
        var pending = _store.Pending(_api.DragOwner).Count;
        if (pending > 0)
            _body.Add(DragUi.Text(L.F("drag.my.pending", pending), 13, DragUi.AmberText));

        // Nothing below this point has data until a load has succeeded, so only the status line is
        // shown.
        if (_runs is null)
        {
            _body.Add(DragUi.Text(_error ?? L.T("common.loading"), 14,
                _error is null ? Ui.Muted : DragUi.AmberText));
            return;
        }

        // Training runs are counted as total minus counted: with 5 runs of which 3 are counted,
        // the chips read 5, 3 and 2.
        var ok = _runs.Count(r => r.Counted);

        var chips = new HorizontalStackLayout { Spacing = 8 };
        foreach (var (key, label) in new[]
                 {
                     ("all", L.F("drag.my.chip_all", _runs.Count)),
                     ("ok", L.F("drag.my.chip_ok", ok)),
                     ("train", L.F("drag.my.chip_train", _runs.Count - ok)),
                 })
        {
            var selected = _filter == key;
            var chip = new Border
            {
                StrokeShape = Ui.Round(19), StrokeThickness = selected ? 0 : 1, Stroke = new SolidColorBrush(Ui.Edge),
                HeightRequest = 38, Padding = new Thickness(14, 0), BackgroundColor = selected ? Ui.Accent : Ui.Surface,
                Content = new Label
                {
                    Text = label, FontSize = 14, FontAttributes = FontAttributes.Bold,
                    TextColor = selected ? Ui.AccentDeep : Ui.Soft, VerticalOptions = LayoutOptions.Center,
                },
            };
            var k = key;
            // The tap handler only swaps the filter and rebuilds from the list already loaded.
            Ui.Tap(chip, async () => { _filter = k; Render(); await Task.CompletedTask; }, "фильтр заездов");
            SemanticProperties.SetDescription(chip, selected ? L.F("drag.selected", label) : label);
            chips.Add(chip);
        }
        _body.Add(chips);

        // This check comes after the chips, so an empty account still shows the three chips with
        // zero counts.
        if (_runs.Count == 0)
        {
            _body.Add(DragUi.Text(L.T("drag.my.empty"), 14, Ui.Muted));
            return;
        }

        // "all" keeps every run and "ok" keeps counted runs; any other filter value keeps the runs
        // that are not counted.
        var filtered = _runs.Where(r => _filter == "all" || (_filter == "ok" ? r.Counted : !r.Counted)).ToList();
        var today = DateTime.Now;
        // Grouping is by the local date of CreatedAt. GroupBy keeps the order in which each day
        // first appears, so days follow the order the server returned.
        foreach (var day in filtered.GroupBy(r => r.CreatedAt.ToLocalTime().Date))
        {
            _body.Add(new Label
            {
                Text = DragViews.DayTitle(day.Key, today), FontSize = 13,
                TextColor = Ui.Muted, Margin = new Thickness(2, 6, 2, 0),
            });
            foreach (var r in day)
                _body.Add(Row(r));
        }
    }

    // Big time · status · run details.
    private View Row(DragRunDto r)
    {
        // Three columns: a fixed 80-unit column for discipline and time, a flexible column for
        // badges and details, and an auto-sized column for the chevron.
        var grid = new Grid
        {
            ColumnSpacing = 12, Padding = new Thickness(12, 8), MinimumHeightRequest = 62,
            ColumnDefinitions = { new(new GridLength(80)), new(GridLength.Star), new(GridLength.Auto) },
        };

        var time = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        time.Add(new Label { Text = DragViews.DisciplineShort(r.Discipline), FontSize = 12, TextColor = Ui.Muted });
        // Unfinished runs show a dash instead of a time.
        time.Add(new Label
        {
            Text = r.Finished ? DragNum.Time(r.TimeSec) : "—", FontFamily = "monospace", FontSize = 19,
            FontAttributes = FontAttributes.Bold, TextColor = r.Counted ? Ui.Ink : Ui.Soft,
        });
        grid.Add(time, 0, 0);

        var meta = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        var badges = new HorizontalStackLayout { Spacing = 6 };
        badges.Add(DragUi.Pill(r.Counted ? L.T("drag.counted") : L.T("drag.training"),
            r.Counted ? DragUi.GreenChip : Ui.WarnTint, r.Counted ? Ui.OkText : DragUi.AmberText));
        if (r.PersonalBest)
            badges.Add(DragUi.Pill(L.T("drag.personal_best"), Colors.Transparent, Ui.OkText));
        meta.Add(badges);
        meta.Add(new Label
        {
            Text = DragViews.RunSub(r), FontSize = 12,
            TextColor = r.Counted ? Ui.Muted : Ui.AmberText,
            MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation,
        });
        grid.Add(meta, 1, 0);

        grid.Add(new LineIcon("chevron", Ui.Chevron, 16, 1.8) { VerticalOptions = LayoutOptions.Center }, 2, 0);

        // Training runs get the deeper surface colour so they stand apart from counted ones.
        var card = Ui.Card(grid, r.Counted ? Ui.Surface : Ui.SurfaceDeep, Ui.Edge);
        Ui.Tap(card, () => Nav.Push(Navigation, new DragResultPage(_api, r)), "заезд из списка");
        // The screen-reader text uses one of four keys chosen by Finished and Counted, and adds
        // the time only for finished runs.
        SemanticProperties.SetDescription(card, r.Finished
            ? L.F(r.Counted ? "drag.my.desc_fin_ok" : "drag.my.desc_fin_tr", DragViews.DisciplineShort(r.Discipline), DragNum.Time(r.TimeSec))
            : L.F(r.Counted ? "drag.my.desc_ok" : "drag.my.desc_tr", DragViews.DisciplineShort(r.Discipline)));
        return card;
    }
}
