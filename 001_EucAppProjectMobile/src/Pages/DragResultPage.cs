/*
 * Shows the outcome of one drag run. The first constructor handles a run just finished on the
 * phone, and the second shows a past run from the server. For a fresh run, the upload is stored as
 * pending first. UploadAsync then sends unsent phone tests and the run, sets _saved, _queued or
 * _rejected with a note, and re-renders on the main thread. Render rebuilds the whole body each
 * time, taking the verdict from the past run, the server's answer or a local rule check. It speaks
 * the result once, adding a spoken correction if the server's verdict differs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Controls;
using System.Linq;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// The two modes are told apart by _past. In history mode _store, _wheel, _sensors, _dto, _cfg and
/// _outcome stay null, so every live-only step checks them first.
/// </summary>
public sealed class DragResultPage : global::Microsoft.Maui.Controls.ContentPage
{
    private readonly EucAppProject.Mobile.Services.ApiClient _api;
    private readonly EucAppProject.Mobile.Services.DragStore _store;
    private readonly EucAppProject.Mobile.Services.WheelSession _wheel;
    private readonly EucAppProject.Mobile.Services.IDragSensors _sensors;
    private readonly DragDiscipline _d;
    private readonly DragConfigDto? _cfg;
    private readonly DragOutcome? _outcome;
    private readonly DragRunUploadDto? _dto;
    private readonly DragRunDto? _past;
    private readonly VerticalStackLayout _body = new() { Spacing = 12, Padding = new Thickness(16, 6, 16, 24) };
    /// <summary>
    /// Set only when the server accepts the run; from then on Render takes counted, issues, best
    /// and places from it instead of the local check.
    /// </summary>
    private DragRunSavedDto? _saved;
    private string? _note;
    /// <summary>
    /// _queued means the run stays pending in the store for a later send; _rejected means the
    /// server refused it and the pending copy was dropped.
    /// </summary>
    private bool _queued;
    private bool _rejected;
    /// <summary>
    /// _spoken allows one full announcement. _spokenFinal records whether that announcement already
    /// used the server's verdict. _spokenCounted holds the counted value that was spoken, so a
    /// later verdict is voiced only if it changes it.
    /// </summary>
    private bool _spoken;
    /// <summary>
    /// Seconds after construction after which a preliminary result may be spoken without waiting
    /// any longer for the server.
    /// </summary>
    public const double VoiceWaitSec = 4;
    private bool _voiceDue;
    private bool _spokenFinal, _spokenCounted;
    /// <summary>
    /// Voice is given only while the page is shown. _left is never reset, so returning to the page
    /// never re-announces.
    /// </summary>
    private bool _shown, _left;
    private DateTime _when;
    private readonly string _owner = "";
    /// <summary>
    /// Ensures each Hold on the Dragy session is matched by exactly one Release.
    /// </summary>
    private bool _dragyHeld;

    public DragResultPage(EucAppProject.Mobile.Services.ApiClient api, WheelSession wheel, EucAppProject.Mobile.Services.IDragSensors sensors,
        DragStore store, DragDiscipline d, DragConfigDto? cfg, DragOutcome? outcome, DragRunUploadDto dto, string owner)
    { _api = api; _wheel = wheel; _sensors = sensors; _store = store; _d = d; _cfg = cfg;
        _outcome = outcome;
        _dto = dto;
        _owner = owner;
        Init(DragDisciplines.Title(d, L.Book), DateTime.Now);
        _note = L.T("drag.result.sending");
        // Recording the run as pending before sending keeps it in the store if the upload fails or
        // the app closes. It is removed only on acceptance or a final rejection.
        _store.AddPending(owner, dto);
        Render();
        // Not awaited; the outcome comes back through the fields and a main-thread Render.
        _ = UploadAsync();
        // Example: if the server answers within 1 s, that Render speaks the final verdict, and
        // this delayed Render is skipped because _spoken is already true. With no answer by 4 s,
        // it speaks a preliminary result.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(VoiceWaitSec)); } catch { }
            _voiceDue = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try { if (!_spoken) Render(); } catch { }
            });
        });
    }
    public DragResultPage(EucAppProject.Mobile.Services.ApiClient api, DragRunDto past)
    { _api = api; _past = past; _d = DragDisciplines.Find(past.Discipline) ?? DragDisciplines.S50;
        Init(DragDisciplines.Title(_d, L.Book), past.CreatedAt.ToLocalTime()); Render(); }
    private void Init(string title, DateTime when)
    {
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();
        var grid = new Grid { RowDefinitions =
            { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        grid.Add(Ui.BackHeader(this, title), 0, 0);
        grid.Add(new ScrollView { Content = _body }, 0, 1);
        Content = grid;
        // _when feeds the date line at the top of every Render.
        _when = when;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _shown = true;
        // Render speaks only while _shown is true, so the result may already be due before the
        // page appears. Rendering here lets it be spoken.
        if (_store != null && _past == null && !_spoken && !_left)
        {
            try { Render(); } catch { }
        }
        // Only live results hold the Dragy session; history pages leave it untouched.
        if (_store != null && !_dragyHeld)
        {
            var session = Nav.Dragy;
            if (session is not null)
            {
                _dragyHeld = true;
                session.Hold();
            }
        }
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _shown = false;
        _left = true;
        if (_dragyHeld)
        {
            _dragyHeld = false; Nav.Dragy?.Release();
        }
    }
    private async Task UploadAsync()
    {
        if (_dto == null || _store == null) return;
        try
        {
            // When the signed-in drag owner differs from whoever made the run, the run is not sent
            // under another account. It stays queued with the 401-style note.
            if (_api.DragOwner != _owner)
            {
                _queued = true; _note = DragViews.QueuedNote(401); AppLog.Info("DRAG", "заезд в очереди: вошёл другой человек или вход сброшен", null);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try { Render(); } catch { }
                });
                return;
            }
            // Phone tests go first. If any of them still needs a retry, the run waits as well
            // rather than being judged without them.
            var tests = await _api.UploadUnsentTestsAsync(_store, _owner);
            if (tests.Any(x => x.Result.Retry))
            {
                _queued = true; _note = L.T("drag.result.test_pending");
                AppLog.Info("DRAG", "заезд в очереди: проверка телефона не ушла", null);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try { Render(); } catch { }
                });
                return;
            }
            var res = await _api.SaveDragRunAsync(_dto);
            if (res.Ok && res.Value != null)
            {
                // Accepted: the pending entry goes and the sending note clears, so Render shows
                // the server verdict.
                _store.RemovePending(_dto.ClientRunId);
                _saved = res.Value;
                _note = null;
                AppLog.Info("DRAG", "заезд принят сервером, засчитан=" + res.Value.Counted, null);
                // Any other queued runs for this owner are flushed in the background, and their
                // errors are ignored.
                if (_store.Pending(_owner).Count > 0)
                {
                    _ = Task.Run(async () =>
                    { try { await _api.FlushDragAsync(_store); } catch { } });
                }
            }
            else if (res.Retry)
            {
                // Retryable failure keeps the pending entry. QueuedNote gets 0 when there was no
                // network, otherwise the HTTP status.
                _queued = true; _note = DragViews.QueuedNote(res.NoNetwork ? 0 : res.Status);
                AppLog.Info("DRAG", "заезд в очереди: " + (res.NoNetwork ? "нет связи" : "ответ " + res.Status), null);
            }
            else
            {
                // A non-retryable refusal drops the pending copy so it is never resent, and shows
                // the server's error text.
                _store.RemovePending(_dto.ClientRunId);
                _rejected = true; _note = L.F("drag.result.rejected", res.Error);
                AppLog.Warn("DRAG", "заезд не принят сервером: " + res.Status, null);
            }
        }
        catch (Exception e)
        {
            AppLog.Warn("DRAG", "заезд: отправка: " + e.GetType().Name, null);
            // An exception is treated like no network, and the pending copy stays for a later
            // send.
            _queued = true; _note = DragViews.QueuedNote(0);
        }
        // The awaited calls may resume off the UI thread, so the view is rebuilt through the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { Render(); }
            catch (Exception e) { AppLog.Warn("DRAG", "итог: вид: " + e.GetType().Name, null); }
        });
    }

    private void Render()
    {
        // Everything is cleared and rebuilt, so repeated calls replace the view instead of
        // appending to it.
        _body.Clear();
        // Day title in lower case plus a 24-hour time formatted with the invariant culture.
        _body.Add(DragUi.Text(DragViews.DayTitle(_when, DateTime.Now).ToLowerInvariant() + ", "
            + _when.ToString("HH:mm", global::System.Globalization.CultureInfo.InvariantCulture), 13, Ui.Muted));

        var metrics = _dto?.Metrics;
        bool counted; List<DragIssue> issues; bool pb = false;
        double? prev = null;
        var places = new List<DragPlaceDto>();
        // Verdict source in order of priority: past run, then server answer, then the local rule
        // check.
        if (_past != null) { counted = _past.Counted; issues = _past.Issues; pb = _past.PersonalBest; }
        else if (_saved != null) { counted = _saved.Counted; issues = _saved.Issues;
            pb = _saved.PersonalBest; prev = _saved.PrevBestSec; places = [.. _saved.Places]; }
        else
        {
            // Local check: a stored phone test for this model and owner supplies a phone verdict.
            // When a config exists with Rules213 off, CorrRule is zeroed before the rules run. No
            // issues means counted.
            var phone = _store.PhoneTest(_sensors.PhoneModel, _owner);
            var m = _cfg is null || _cfg.Rules213 ? metrics
                : metrics! with { CorrRule = 0 };
            issues = DragRules.Issues(m, _cfg?.Thresholds ?? DragThresholds.Default,
                phone is null ? null : DragViews.VerdictOf(phone, _cfg?.Thresholds),
                _cfg?.PhoneStatus, _cfg?.OnlyAllowed ?? false, L.Book);
            counted = issues.Count == 0;
        }
        // Without a past run or metrics, the run shows as unfinished with time 0.
        bool fin = _past?.Finished ?? metrics?.Finished ?? false;
        double time = _past?.TimeSec ?? metrics?.TimeSec ?? 0;
        if (_store != null && _past == null && _shown && !_left)
        {
            bool verdictFinal = _saved != null || _rejected;
            // The first announcement waits for a final verdict, a queue state or the voice timer.
            // Unless the server answered, it adds a rejected or preliminary suffix.
            if (!_spoken && (verdictFinal || _queued || _voiceDue))
            {
                _spoken = true; _spokenFinal = verdictFinal; _spokenCounted = counted;
                DragVoice.Say(DragVoiceText.Result(_d, time, fin, counted, issues.FirstOrDefault()?.Text)
                    + (_saved != null ? "" : _rejected ? ". Сервер заезд не принял" : ". Предварительно: сервер ещё не ответил"), true);
            }
            else if (_spoken && !_spokenFinal && verdictFinal)
            {
                // Correction after a preliminary announcement: a rejection is always voiced. An
                // accepted verdict is voiced only if counted flipped, for example from counted
                // locally to training on the server.
                _spokenFinal = true; if (_rejected) DragVoice.Say(L.T("voice.drag.result.rejected"), true);
                else if (counted != _spokenCounted)
                    DragVoice.Say(L.T("voice.drag.result.server") + " "
                        + DragVoiceText.Result(_d, time, fin, counted, issues.FirstOrDefault()?.Text), true);
            }
        }

        var top = new VerticalStackLayout { Spacing = 6 };
        var timeGrid = new Grid { ColumnDefinitions =
            { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        var timeText = new FormattedString();
        timeText.Spans.Add(new Span { Text = fin ? DragNum.Time(time) : "—", FontSize = 56,
            FontAttributes = FontAttributes.Bold, TextColor = Ui.Ink, FontFamily = "monospace" });
        timeText.Spans.Add(new Span { Text = fin ? "  " + L.T("unit.sec") : "", FontSize = 18, TextColor = Ui.Muted });
        timeGrid.Add(new Label { FormattedText = timeText }, 0, 0);
        // While the verdict is still the local one, the pill shows the questioned
        // "counted?" label and a preliminary note is added.
        var preliminary = _past == null && _saved == null;
        timeGrid.Add(DragUi.Pill(counted ? (preliminary ? L.T("drag.result.counted_q") : L.T("drag.counted"))
            : L.T("drag.training"),
            counted ? DragUi.GreenChip : DragUi.AmberChip,
            counted ? Ui.OkText : DragUi.AmberText), 1, 0);
        top.Add(timeGrid);
        top.Add(DragUi.Text(DragViews.Verdict(counted, issues, pb, prev),
            15, counted ? Ui.OkText : DragUi.AmberText, true));
        // The first issue is already in the verdict line; any further ones are joined with
        // semicolons.
        if (!counted && issues.Count > 1)
            top.Add(DragUi.Text(L.F("drag.result.more",
                string.Join("; ", issues.Skip(1).Select(i => i.Text))), 13, Ui.Soft));
        // Only one status note shows: saved-as-training for an uncounted run the server knows,
        // otherwise queued, otherwise rejected.
        if (!counted && (_saved != null || _past != null))
            top.Add(DragUi.Text(L.T("drag.result.saved_training"),
                13, Ui.Soft));
        else if (_queued)
            top.Add(DragUi.Text(L.T("drag.result.queued"),
                13, Ui.Soft));
        else if (_rejected)
            top.Add(DragUi.Text(L.T("drag.result.not_accepted"),
                13, Ui.Soft));
        // Places are listed only for counted runs that the server returned places for.
        if (counted && places.Count > 0) top.Add(DragUi.Text(DragViews.Places(places) + ".",
            13, Ui.Soft));
        if (preliminary) top.Add(DragUi.Text(L.T("drag.result.prelim"), 12, Ui.Muted));
        _body.Add(Ui.Card(top, counted ? DragUi.GreenBg : DragUi.AmberBg,
            counted ? DragUi.GreenEdge : DragUi.AmberEdge, 20, new Thickness(16, 14)));

        // The chart needs at least two GPS points and a finished run. Its time span is TFinish
        // minus T0, and speed disciplines also draw their target speed.
        if (_outcome != null && _outcome.GpsCurve.Count > 1 && fin)
        {
            var legs = new HorizontalStackLayout { Spacing = 14 };
            legs.Add(new Label { Text = _outcome.Metrics.TimeSource == "dragy" ? "— Dragy" : "— GPS",
                TextColor = Ui.AccentText, FontSize = 12 });
            legs.Add(new Label { Text = _outcome.Metrics.TimeSource == "wheel"
                ? L.T("drag.result.leg_wheel_corr")
                : L.T("drag.result.leg_wheel"), TextColor = Ui.Sky, FontSize = 12 });
            if (_d.Kind == DragKind.Speed) legs.Add(new Label {
                Text = L.F("drag.result.target", DragNum.KmhFixed(_d.Target)),
                TextColor = Ui.Muted, FontSize = 12 });
            var chart = new DragChartView();
            chart.Update(_outcome.GpsCurve, _outcome.WheelCurve, _outcome.TFinish - _outcome.T0,
                _d.Kind == DragKind.Speed ? _d.Target : 0);
            var lcol = new VerticalStackLayout { Spacing = 4 };
            lcol.Add(legs); lcol.Add(chart);
            _body.Add(Ui.Card(lcol, Ui.Surface, Ui.Edge, 16, new Thickness(12, 10)));
        }

        var thresholds = _cfg?.Thresholds ?? DragThresholds.Default;
        // Both sources are normalised before comparing, so the spread row and detail texts agree
        // with the stored source name.
        var wheelTimed = DragTimeSource.Norm(_past?.TimeSource ?? metrics?.TimeSource) == "wheel";
        var dragy = DragTimeSource.Norm(_past?.TimeSource ?? metrics?.TimeSource) == "dragy";
        // When the wheel provides the time, the spread is shown for information only. Otherwise it
        // is judged against MaxWheelSpreadPct; for example, 3.2 against a limit of 3 shows
        // no-match and is flagged.
        var spreadRow = wheelTimed
            ? DragUi.Metric(dragy ? L.T("drag.result.pair_dragy") : L.T("drag.result.pair_phone"),
                L.F("drag.pm_pct", DragNum.Num((_past?.WheelSpreadPct ?? metrics!.WheelSpreadPct), 1)),
                L.T("drag.result.for_info"))
            : DragUi.Metric(dragy ? L.T("drag.result.pair_dragy") : L.T("drag.result.pair_phone"),
                L.F("drag.pm_pct", DragNum.Num((_past?.WheelSpreadPct ?? metrics!.WheelSpreadPct), 1)),
                (_past?.WheelSpreadPct ?? metrics!.WheelSpreadPct) >
                    thresholds.MaxWheelSpreadPct ? L.T("drag.result.no_match")
                    : L.T("drag.result.match"),
                (_past?.WheelSpreadPct ?? metrics!.WheelSpreadPct) > thresholds.MaxWheelSpreadPct);
        // A null slope shows the none text plus the metrics' slope note. It is flagged when
        // missing or when an issue has code slope or slope_unknown.
        var slope = _past != null ? _past.SlopePct : metrics!.SlopePct;
        // Charge is flagged when negative. The last cell shows distance for speed disciplines and
        // maximum speed for the others.
        _body.Add(DragUi.Grid2(
            DragUi.Metric(L.T("drag.result.m_charge"), DragNum.Charge((_past?.ChargePct ?? metrics!.ChargePct)),
                null,
                ((_past?.ChargePct ?? metrics!.ChargePct)) < 0),
            DragUi.Metric(L.T("drag.result.m_phone"), _past?.PhoneModel ?? _dto!.PhoneModel),
            DragUi.Metric(L.T("drag.result.m_wheel"), _past != null
                ? DragViews.WheelTitle(_past.WheelBrand, _past.WheelModel)
                : DragViews.WheelTitle(_dto!.WheelBrand, _dto.WheelModel)),
            DragUi.Metric(L.T("drag.result.m_slope"),
                slope is { } sl
                    ? DragNum.Slope(sl) : L.T("drag.result.slope_none"),
                slope == null && metrics != null
                    ? DragSlopeNotes.Text(metrics.SlopeNote, L.Book) : null,
                slope == null || issues.Any(i => i.Code is "slope" or "slope_unknown")),
            spreadRow,
            DragUi.Metric(_d.Kind == DragKind.Speed ? L.T("drag.result.m_dist") : L.T("drag.result.m_max"),
                _d.Kind == DragKind.Speed ? DragNum.Meters((_past?.DistanceM ?? metrics!.DistanceM), 0)
                    : DragNum.Kmh(_past?.MaxKmh ?? metrics!.MaxKmh))));
        var timeSource = _past?.TimeSource ?? metrics?.TimeSource;
        var dragyModel = _past?.DragyModel ?? _dto?.DragyModel;
        var sourceText = DragViews.TimeSourceText(timeSource, dragyModel);
        // Capitalises the first character of the time-source text. The text must not be empty, or
        // sourceText[0] throws.
        _body.Add(DragUi.Text(char.ToUpperInvariant(sourceText[0]) + sourceText[1..] + ".", 12, Ui.Muted));
        // Wheel-timed runs explain the GPS check: at 100% or more the unknown text is used.
        // Otherwise, a correction of 0.05% or more in size uses the correction text, else the
        // plain check text. Calibration age is clamped at zero.
        if (metrics != null && metrics.TimeSource == "wheel")
            _body.Add(DragUi.Text(metrics.GpsCheckPct >= 100
                ? L.F("drag.result.wheel_unknown", DragNum.Hz(metrics.WheelHz),
                    DragNum.Num(metrics.CalibK, 3), DragNum.KmhFixed(metrics.CalibTopKmh),
                    DragNum.Num(Math.Max(0, metrics.CalibAgeDays), 0),
                    DragNum.Hz(metrics.GpsHz), DragNum.Meters(metrics.GpsMaxAccM, 0))
                : Math.Abs(metrics.GpsCorrPct) >= 0.05
                    ? L.F("drag.result.wheel_check_corr", DragNum.Hz(metrics.WheelHz),
                        DragNum.Num(metrics.CalibK, 3), DragNum.KmhFixed(metrics.CalibTopKmh),
                        DragNum.Num(Math.Max(0, metrics.CalibAgeDays), 0),
                        DragNum.Num(metrics.GpsCheckPct, 1), DragNum.Num(metrics.GpsCheckSePct, 1),
                        DragNum.Num(metrics.GpsCorrPct, 1), DragNum.Hz(metrics.GpsHz),
                        DragNum.Meters(metrics.GpsMaxAccM, 0))
                    : L.F("drag.result.wheel_check", DragNum.Hz(metrics.WheelHz),
                        DragNum.Num(metrics.CalibK, 3), DragNum.KmhFixed(metrics.CalibTopKmh),
                        DragNum.Num(Math.Max(0, metrics.CalibAgeDays), 0), DragNum.Num(metrics.GpsCheckPct, 1),
                        DragNum.Num(metrics.GpsCheckSePct, 1), DragNum.Hz(metrics.GpsHz),
                        DragNum.Meters(metrics.GpsMaxAccM, 0)), 12, Ui.Muted));
        else if (metrics != null)
            _body.Add(DragUi.Text(L.F(dragy ? "drag.result.gps_dragy" : "drag.result.gps_gps",
                DragNum.Hz(metrics.GpsHz), DragNum.Meters(metrics.GpsMaxAccM, dragy ? 1 : 0),
                DragNum.TimeSec(metrics.GpsMaxGapSec)), 12, Ui.Muted));
        // Any upload note is shown last in amber, below the details.
        if (!string.IsNullOrEmpty(_note)) _body.Add(DragUi.Text(_note, 12, DragUi.AmberSoft));

        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Run-again appears only in live mode. After pushing a new run page it removes this page,
        // so going back skips the old result.
        if (_store != null && _wheel != null && _sensors != null)
            row.Add(DragUi.Big(L.T("drag.result.again"), true, async () =>
            {
                await Nav.Push(Navigation, new DragRunPage(_api, _wheel, _sensors, _store, _d, _cfg, _owner), true);
                try { Navigation.RemovePage(this); } catch { }
            }), 0, 0);
        // Standard disciplines open the board filtered by their code. In history mode the board
        // button spans both columns.
        var board = DragUi.Big(L.T("drag.result.board"), false,
            () => Nav.Push(this.Navigation, new DragBoardPage(_api, _d.Standard ? _d.Code : null), true)); if (_store != null) row.Add(board, 1); else { row.Add(board, 0); Grid.SetColumnSpan(board, 2); }  _body.Add(row);
    }
}
