/*
 * Shows the health of one garage wheel, brakes or tire, by turning ride summaries into a card
 * through GarageHealth and rebuilding the whole page body from it. OnAppearing subscribes to
 * garage and ride events and starts Scan, which reads finished ride logs on a worker thread. Scan
 * passes batches back through _uiGate, so the main thread rebuilds with only the newest batch.
 * _stop, _scanning and _again keep the worker in step with page visibility and with ride changes
 * that arrive mid-scan. The mark buttons call MarkAsync, which writes a mark through the garage
 * and reports the result in _done.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using static EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Здоровье одного колеса — тормоза или покрышки: вердикт, история по поездкам, совет и отметки
/// "подкачал" / "понятно". Итоги поездок перечитываются из журналов на фоновом потоке, пока экран
/// открыт; экран перестраивается по каждой порции итогов.
/// </summary>
public sealed class HealthPage : ContentPage
{
    readonly WheelSession _s;
    readonly string _addr;
    readonly HealthKind _kind;
    /// <summary>
    /// Summaries that Build feeds to GarageHealth; they are replaced only on the main thread, with
    /// the latest batch from the worker.
    /// </summary>
    IReadOnlyList<RideSummary> _sums;
    readonly VerticalStackLayout _body;
    /// <summary>
    /// Status text shown under the verdict after a mark; _doneBad picks red for a failed save.
    /// </summary>
    string _done = "";
    bool _doneBad;
    /// <summary>
    /// Blocks a second mark while one is in progress; it is cleared on failure, cancel, a save
    /// problem, or a garage Changed event.
    /// </summary>
    bool _marking;
    /// <summary>
    /// Shared between the worker and the main thread, hence volatile: _stop cancels, _scanning
    /// means a pass is running, and _again asks for one more pass when it ends.
    /// </summary>
    volatile bool _scanning, _stop, _again;
    // Сколько журналов ещё не прочитано: пока чтение идёт, вердикт помечается как предварительный.
    int _busyLeft;
    string _busyText => _busyLeft > 0 ? L.F("garage.busy_logs", _busyLeft) : "";
    // Порции итогов с рабочего потока: на главный поток уходит только последняя,
    // пока прежняя перестройка ещё не выполнена.
    readonly object _uiGate = new();
    /// <summary>
    /// True while a rebuild is posted but has not run yet; later batches only overwrite _nextSums
    /// and _nextLeft.
    /// </summary>
    bool _uiPending;
    List<RideSummary> _nextSums = new();
    int _nextLeft;

    public HealthPage(WheelSession s, string address, HealthKind kind, IReadOnlyList<RideSummary> sums)
    {
        // A null list becomes empty, so Build can use _sums without checks.
        _s = s; _addr = address; _kind = kind; _sums = sums ?? System.Array.Empty<RideSummary>();
        Shell.SetNavBarIsVisible(this, false);
        Background = PageBrush();
        _body = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.Add(BackHeader(this, HealthText.Caption(kind)), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _stop = false;
        // Removing before adding keeps a single subscription when the page appears again.
        _s.Garage.Changed -= OnChanged; _s.Garage.Changed += OnChanged;
        _s.RidesChanged -= OnRides; _s.RidesChanged += OnRides;
        Build();
        // If a pass from an earlier visit is still running, _again makes its finally block start a
        // fresh pass.
        _again = true;
        if (!_scanning) Scan();
        AppLog.Mark("NAV", $"здоровье колеса: открыт экран — {HealthText.Name(_kind)}");
    }

    protected override void OnDisappearing()
    {
        // Set first, so a running pass stops at its next cancel check and posts no more rebuilds.
        _stop = true;
        _s.Garage.Changed -= OnChanged;
        _s.RidesChanged -= OnRides;
        base.OnDisappearing();
    }

    /// <summary>
    /// Marshalled because Build touches views; it also re-enables marking.
    /// </summary>
    void OnChanged() => MainThread.BeginInvokeOnMainThread(() => { _marking = false; Build(); });
    /// <summary>
    /// While a pass runs, only the flag is set, and the pass restarts itself from its finally
    /// block.
    /// </summary>
    void OnRides() { _again = true; if (!_scanning) MainThread.BeginInvokeOnMainThread(Scan); }

    /// Один проход по журналам за раз; если за время прохода поездки поменялись, проход повторяется.
    void Scan()
    {
        // Every call reaches here on the main thread, so the check and set of _scanning cannot
        // race another Scan.
        if (_scanning || _stop) return;
        _scanning = true; _again = false;
        // Имя нужно и в рабочем потоке — снимок.
        var name = _s.Garage.Find(_addr)?.Name ?? "";
        // The filter below matches summaries by address, ignoring case, or, for summaries with no
        // address, by the wheel name when that name is not empty.
        Task.Run(() =>
        {
            try
            {
                var cur = _s.Log.CurrentFile;
                // The current log file is left out, so the ride still being recorded is not read.
                RideLibrary.Scan(_s.Log.Files().Where(f => !string.Equals(f, cur, System.StringComparison.Ordinal)).ToArray(),
                    () => _stop,
                    (sums, left) =>
                    {
                        if (_stop) return;
                        // The batch is copied on the worker, so the main thread holds its own
                        // list, independent of the one passed in.
                        var snap = new List<RideSummary>(sums);
                        lock (_uiGate)
                        {
                            _nextSums = snap;
                            _nextLeft = left;
                            // Example: batches with 5, 3 and 1 logs left arrive before the main
                            // thread runs; only the first posts a rebuild, and that rebuild shows
                            // the sums with 1 left.
                            if (_uiPending) return;
                            _uiPending = true;
                        }
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            // Clearing _uiPending under the same lock lets the next batch post a
                            // new rebuild.
                            lock (_uiGate) { _sums = _nextSums; _busyLeft = _nextLeft; _uiPending = false; }
                            Build();
                        });
                    },
                    r => r != null && (string.Equals(r.Address, _addr, System.StringComparison.OrdinalIgnoreCase)
                        || (r.Address == null && name.Length > 0 && string.Equals(r.Wheel, name, System.StringComparison.OrdinalIgnoreCase))));
            }
            catch (System.Exception e) { AppLog.Warn("UI", $"здоровье колеса: итоги поездок не прочитаны: {e.GetType().Name}"); }
            finally
            {
                // Cleared before _again is checked, so the reposted Scan passes its guard; a ride
                // change after this point starts its own Scan from OnRides.
                _scanning = false;
                if (_again && !_stop) MainThread.BeginInvokeOnMainThread(Scan);
            }
        });
    }

    /// <summary>
    /// Rebuilds every view from scratch on each call; an exception is logged by type name and may
    /// leave the body half filled.
    /// </summary>
    void Build()
    {
        try
        {
        _body.Children.Clear();
        var wheel = _s.Garage.Find(_addr);
        // A wheel that is no longer in the garage shows only a notice.
        if (wheel == null) { _body.Children.Add(new Label { Text = L.T("garage.gone"), TextColor = Muted, FontSize = 14 }); return; }
        var known = _s.Store.Find(wheel.Address);
        var title = wheel.TitleOr(GarageText.KnownTitle(known?.Nick, known?.Title));
        // The verdict is recomputed against the current UTC time on every rebuild.
        var card = GarageHealth.Of(_kind, wheel, _sums, _s.Garage.All(), System.DateTime.UtcNow);

        _body.Children.Add(new Label { Text = title, TextColor = Muted, FontSize = 14 });

        // Bad is red, Warn amber, Ok the ok color, and any other level plain body text.
        var every = card.Level == HealthLevel.Bad ? Red : card.Level == HealthLevel.Warn ? Amber : card.Level == HealthLevel.Ok ? OkText : Body;
        var verdict = new VerticalStackLayout { Spacing = 4 };
        verdict.Add(new Label { Text = card.Title, TextColor = every, FontSize = 18, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation });
        verdict.Add(new Label { Text = card.Detail, TextColor = Body, FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation });
        if (_busyText.Length > 0) verdict.Add(new Label { Text = L.F("health.prelim", _busyText), TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation });
        // Only Bad and Warn get a tinted background; levels at or above Warn also get an edge in
        // the verdict color at 60% opacity.
        var tinted = card.Level == HealthLevel.Bad ? DangerTint : card.Level == HealthLevel.Warn ? WarnTint : null;
        var edged = card.Level >= HealthLevel.Warn ? every.WithAlpha(0.6f) : null;
        _body.Children.Add(Card(verdict, tinted, edged, 18, new Thickness(16)));

        // Set by MarkAsync and kept across rebuilds until the next mark.
        if (_done.Length > 0) _body.Children.Add(new Label { Text = _done, TextColor = _doneBad ? Red : OkText, FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation });

        // История под вердиктом: график по поездкам.
        var hist = new VerticalStackLayout { Spacing = 6 };
        hist.Add(new Label { Text = card.AxisTitle, TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation });
        var bars = new HealthChartView();
        bars.Set(card, GarageHealth.LeftLabel(card, GarageText.Date));
        hist.Add(bars);
        _body.Children.Add(Card(hist, null, null, 18, new Thickness(14)));

        _body.Children.Add(GroupTitle(L.T("health.why")));
        _body.Children.Add(new Label { Text = card.Why, TextColor = Body, FontSize = 14, LineBreakMode = LineBreakMode.TailTruncation });
        if (card.Level >= HealthLevel.Warn) _body.Children.Add(new Label { Text = card.Advice, TextColor = every, FontSize = 14, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation });

        if (!wheel.IsSold)
        {
            // На проданном колесе отметки не ставят.
            var level = card.Level;
            if (_kind == HealthKind.Tire)
            {
                var pump = new Button { Text = L.T("health.pumped_btn"), BackgroundColor = AccentDeep, TextColor = AccentText, FontAttributes = FontAttributes.Bold, CornerRadius = 14, HeightRequest = 50, Margin = new Thickness(0, 6, 0, 0) };
                // The level is the verdict captured when this page was built; below Warn,
                // MarkAsync asks for confirmation first.
                pump.Clicked += async (_, _) => await MarkAsync("pumped", level);
                _body.Children.Add(pump);
            }
            // The acknowledge button appears only at Warn or worse, and its mark kind comes from
            // GarageHealth.AckKind.
            if (card.Level >= HealthLevel.Warn)
            {
                var ok = new Button { Text = _kind == HealthKind.Tire ? L.T("health.not_flat") : L.T("health.ack"), BackgroundColor = Surface, BorderColor = Edge, BorderWidth = 1, TextColor = Body, CornerRadius = 14, HeightRequest = 50, Margin = new Thickness(0, _kind == HealthKind.Tire ? 0 : 6, 0, 0) };
                ok.Clicked += async (_, _) => await MarkAsync(GarageHealth.AckKind(_kind), level);
                _body.Children.Add(ok);
                _body.Children.Add(new Label { Text = L.T("health.button_note"), TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation });
            }
        }

        _body.Children.Add(new Label { Text = card.Need, TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation, Margin = new Thickness(0, 6, 0, 0) });

        // Голосовое предупреждение о покрышке — из общего TireRule.
        if (_kind == HealthKind.Tire)
            _body.Children.Add(new Label { Text = L.F("health.voice_note", TireRule.Voice(TireRule.VoiceTitle(wheel, GarageText.KnownTitle(known?.Nick, known?.Title)))), TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.TailTruncation });
        }
        catch (System.Exception e) { AppLog.Warn("UI", $"здоровье колеса: экран не построен: {e.GetType().Name}"); }
    }

    /// <summary>
    /// Writes one health mark for this wheel; _marking turns repeated taps into no-ops until the
    /// current mark settles.
    /// </summary>
    async Task MarkAsync(string kind, HealthLevel level)
    {
        if (_marking) return;
        _marking = true;
        try
        {
            // A mark made while the verdict was below Warn needs confirmation; cancelling releases
            // the guard without writing.
            if (level < HealthLevel.Warn && !await DisplayAlert(L.T("health.pumped_q"), L.T("health.pumped_msg"), L.T("health.pumped_yes"), L.T("common.cancel"))) { _marking = false; return; }
            _done = L.T("health.done_ok"); _doneBad = false;
            // The ok text is set before AddMark and cleared when AddMark returns false. On success
            // with no save problem, _marking stays set and the text appears on the next Build,
            // such as the one OnChanged runs, which also clears _marking.
            if (!_s.Garage.AddMark(_addr, kind, System.DateTime.UtcNow)) { _done = ""; _marking = false; }
            else
            {
                AppLog.Info("UI", $"гараж: {HealthText.Name(_kind)} — {(kind == "pumped" ? "подкачал" : kind == "notflat" ? "не прокол" : "понятно")}");
                // A non-null SaveProblem means the mark was not written to storage, so the page
                // shows the failure in red and rebuilds at once.
                if (_s.Garage.SaveProblem != null)
                {
                    _done = L.T("health.done_bad"); _doneBad = true;
                    AppLog.Warn("UI", "гараж: отметка здоровья не записана в память телефона");
                    _marking = false; Build();
                }
            }
        }
        catch (System.Exception e) { _marking = false; AppLog.Warn("UI", $"гараж: отметка здоровья: {e.GetType().Name}"); }
    }
}
