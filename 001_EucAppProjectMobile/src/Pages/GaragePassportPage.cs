/*
 * Shows one garage wheel's passport: a header card, health rows, a twelve-week distance chart,
 * recent life records and remove actions. Ride-log summaries for this wheel are computed on a
 * background task by RideLibrary.Scan. Progress snapshots reach the main thread through a mailbox
 * guarded by _uiGate (_nextSums, _nextLeft, _uiPending), so scan progress keeps at most one
 * rebuild queued at a time. Build clears the body and redraws it from _sums and _scanned on each
 * call; garage changes, scan progress and rename trigger it. OnAppearing subscribes and starts a
 * scan, OnDisappearing sets _stop and unsubscribes, and further scans follow while _again is set.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>Паспорт колеса гаража: здоровье и стаж поимённо, записи жизни, переименование.</summary>
public sealed class GaragePassportPage : ContentPage
{
    private readonly WheelSession _s;
    private readonly string _addr;
    /// <summary>
    /// Build clears and refills this stack on every call, so nothing placed here outlives a
    /// rebuild.
    /// </summary>
    private readonly VerticalStackLayout _body = new() { Spacing = 14, Padding = new Thickness(16, 4, 16, 24) };

    private int _busyLeft;                 // журналов ещё разбирается
    /// <summary>
    /// Build uses the length of this text as its "scan still running" test: it is empty only when
    /// no logs remain.
    /// </summary>
    private string _busyText => _busyLeft > 0 ? L.F("garage.busy_logs", _busyLeft) : "";

    /// <summary>
    /// Replaced only on the main thread, from _nextSums under _uiGate, so Build never reads a list
    /// that is still being written.
    /// </summary>
    private List<RideSummary> _sums = [];
    /// <summary>
    /// Set by OnDisappearing; the scan's cancel delegate and its progress callback both read it, so
    /// a hidden page stops taking updates.
    /// </summary>
    private volatile bool _stop;
    private volatile bool _scanning;       // фоновый разбор уже идёт
    private volatile bool _again;          // вышел новый журнал, пока разбирал - ещё раз
    /// <summary>
    /// Written by Build on the main thread and read by the scan filter on a worker thread, hence
    /// volatile. Ride summaries that have no address are matched to this wheel by this name.
    /// </summary>
    private volatile string WheelName = "";
    /// <summary>
    /// Guards _nextSums, _nextLeft and _uiPending, which the worker writes and the main thread
    /// reads.
    /// </summary>
    private readonly object _uiGate = new();
    private bool _uiPending;
    private List<RideSummary> _nextSums = [];
    private int _nextLeft;
    private bool _scanned;                 // «считаем…» у паспорта - до первого расчёта

    public GaragePassportPage(WheelSession s, string address)
    {
        _s = s;
        _addr = address;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var rename = new Button { Text = "✎", WidthRequest = 48, HeightRequest = 48,
            Padding = 0, BackgroundColor = Colors.Transparent, TextColor = Ui.Muted, FontSize = 18 };
        SemanticProperties.SetDescription(rename, L.T("garage.passport.rename_desc"));
        rename.Clicked += async (_, _) => await RenameAsync();

        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        root.Add(Ui.BackHeader(this, L.T("garage.passport.title"), rename), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _stop = false;
        // Removing before adding keeps each handler attached once, even if the page appears twice
        // without disappearing in between.
        _s.Garage.Changed -= OnChanged; _s.Garage.Changed += OnChanged;
        _s.RidesChanged -= OnRides; _s.RidesChanged += OnRides;   // новые журналы сами обновят числа
        Build();
        // If a scan is already running, this flag makes its finally block start a fresh one, so
        // reopening the page always recounts.
        _again = true;
        if (!_scanning) Scan();
        AppLog.Mark("NAV", "паспорт колеса: открыт");
    }

    protected override void OnDisappearing()
    {
        _stop = true;
        _s.Garage.Changed -= OnChanged;
        _s.RidesChanged -= OnRides;
        base.OnDisappearing();
    }

    private void OnChanged() => MainThread.BeginInvokeOnMainThread(Build);
    /// <summary>
    /// While a scan runs, only the flag is raised; the running scan sees it when it finishes and
    /// queues another.
    /// </summary>
    private void OnRides() { _again = true; if (!_scanning) MainThread.BeginInvokeOnMainThread(Scan); }

    // ---- расчёт: в фоне ----

    /// <summary>Разбирает журналы в фоне. Запустить можно только одним потоком.</summary>
    private void Scan()
    {
        // The check-and-set is not atomic. Every caller runs Scan on the main thread (OnAppearing,
        // or a main-thread post), and that is what keeps two scans from starting.
        if (_scanning || _stop) return;
        _scanning = true;
        // Cleared before the work starts, so any log that appears after this point sets it again
        // and causes one more pass.
        _again = false;
        Task.Run(() =>
        {
            try
            {
                var files = _s.Log.Files();
                // меньше последний (идёт сейчас) журнал весь разбирать не надо
                if (_s.Log.IsRecording && files.Length > 0)
                    files = files.OrderBy(f => File.GetLastWriteTimeUtc(f)).Take(files.Length - 1).ToArray();
                // Arguments: the files, a cancel check, a progress callback receiving summaries so
                // far and logs left, and a filter choosing summaries for this wheel.
                RideLibrary.Scan(files, () => _stop, (sums, left) =>
                {
                    if (_stop) return;
                    // Copied into a list here, on the worker, so the page keeps its own snapshot
                    // of the summaries.
                    var mine = sums.ToList();
                    lock (_uiGate)
                    {
                        _nextSums = mine;
                        _nextLeft = left;
                        // A post is already queued, so only the mailbox is overwritten. If three
                        // callbacks arrive before the main thread runs, one Build shows the third
                        // snapshot.
                        if (_uiPending) return;
                        _uiPending = true;
                    }
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Taking the snapshot and clearing the flag under one lock means a
                        // callback that comes right after this posts again instead of being lost.
                        lock (_uiGate) { _sums = _nextSums; _busyLeft = _nextLeft; _uiPending = false; }
                        _scanned = true;
                        Build();
                    });
                }, r => r != null && (string.Equals(r.Address, _addr, StringComparison.OrdinalIgnoreCase)
                    || (r.Address == null && WheelName.Length > 0
                        && string.Equals(r.Wheel, WheelName, StringComparison.OrdinalIgnoreCase))));
            }
            catch (Exception e)
            {
                // Only the exception type is logged; _sums keeps whatever the last progress update
                // delivered.
                AppLog.Warn("UI", $"паспорт колеса: итоги не прочитаны: {e.GetType().Name}");
            }
            finally
            {
                // Cleared before _again is read, so the queued Scan passes its own guard.
                _scanning = false;
                if (_again && !_stop) MainThread.BeginInvokeOnMainThread(Scan);
            }
        });
    }

    // ---- сборка ----

    private void Build()
    {
        // Any exception ends the build with only a warning logged, which can leave the body partly
        // filled.
        try
        {
            _body.Children.Clear();
            var w = _s.Garage.Find(_addr);
            // A wheel missing from the garage gets only a notice, with no actions.
            if (w == null) { _body.Children.Add(new Label { Text = L.T("garage.gone"), TextColor = Ui.Muted, FontSize = 14 }); return; }

            var all = _s.Garage.All();
            var now = DateTime.UtcNow;
            var st = GarageMatch.Stats(w, _sums, all, now);
            var isThis = _s.IsConnected && string.Equals(_s.ConnectedAddress, w.Address, StringComparison.OrdinalIgnoreCase);
            long? odo = st.LastOdoM;
            // When this very wheel is connected and reports a positive odometer, the live meter
            // reading replaces the last one found in the logs.
            if (isThis && _s.State.HasOdometer && _s.State.TotalMeters > 0) odo = _s.State.TotalMeters;   // живьём
            var title = w.TitleOr(GarageText.KnownTitle(_s.Store.Find(w.Address)?.Nick, _s.Store.Find(w.Address)?.Title));
            // Refreshed on each build so the background filter follows renames and the wheel's
            // current name.
            WheelName = w.Name;

            var head = new VerticalStackLayout { Spacing = 4 };
            head.Add(new Label { Text = title, TextColor = w.IsSold ? Ui.Muted : Ui.Ink, FontSize = 22, FontAttributes = FontAttributes.Bold });
            var model = w.ModelLine.Length > 0 ? w.ModelLine : L.T("garage.passport.model_unknown");
            if (w.Firmware.Length > 0) model += L.F("garage.passport.firmware", w.Firmware);
            head.Add(new Label { Text = model, TextColor = Ui.Body, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap });
            var added = w.Records.FirstOrDefault(r => r.Kind == "added")?.When;
            var p = new List<string>();
            // The date of the first "added" record is shown; DateTime.MinValue means no date.
            if (added.HasValue && added.Value != DateTime.MinValue) p.Add(L.F("garage.passport.since", GarageText.Date(added.Value)));
            // Until the first progress update arrives, a counting placeholder stands in for the
            // ride count.
            p.Add(_scanned ? L.N("garage.passport.rides.n", st.Rides) : L.T("garage.passport.rides_counting"));
            head.Add(new Label { Text = string.Join(" · ", p), TextColor = Ui.Muted, FontSize = 13 });
            var ride = new List<string>();
            if (odo.HasValue && odo.Value > 0)
                ride.Add(L.F("garage.passport.odo", UnitText.Km(odo.Value / 1000.0, GarageText.Km(odo.Value))));
            if (st.DistanceM > 0)
                ride.Add(L.F("garage.passport.with_us", UnitText.Km(st.DistanceM / 1000.0, GarageText.Km(st.DistanceM))));
            if (ride.Count > 0) head.Add(new Label { Text = string.Join(" · ", ride), TextColor = Ui.Muted, FontSize = 13 });
            if (w.IsSold)
                head.Add(new Label { Text = GarageBook.ParseUtc(w.SoldUtc) is { } sold ? L.F("garage.passport.sold_on", GarageText.Date(sold)) : L.T("garage.passport.sold"),
                    TextColor = Ui.Amber, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, Margin = new Thickness(0, 6, 0, 0) });
            else if (isThis)
                head.Add(new Label { Text = L.T("garage.passport.connected"), TextColor = Ui.AccentText, FontSize = 13 });
            _body.Children.Add(Ui.Card(head, pad: new Thickness(16)));

            // здоровье и стаж - про живое колесо; у проданного или отданного счётчики никто не ведёт
            if (!w.IsSold)
            {
            _body.Children.Add(Ui.GroupTitle(L.T("garage.passport.health")));
            var sums = _sums;   // одна и та же выборка на все карточки
            _body.Children.Add(Ui.Rows(GarageHealth.All(w, sums, all, now).Select(h =>
            {
                var kind = h.Kind;
                // Before the first scan, each row shows the Ok colour and the counting text and
                // has no tap action, so partial numbers cannot be opened.
                var row = new Ui.Row(HealthIcon(kind), GarageSection.LevelColor(_scanned ? h.Level : HealthLevel.Ok),
                    HealthText.Caption(kind),
                    !_scanned ? L.T("garage.passport.counting_rides") : h.Sub + (_busyText.Length > 0 ? L.T("garage.passport.preliminary") : ""),
                    _scanned ? () => Nav.OpenHealth(Navigation, _addr, kind, sums) : null, null,
                    "гараж: " + HealthText.Name(kind));
                // Only Warn and above recolour the subtitle; lower levels keep the default colour.
                if (_scanned && h.Level >= HealthLevel.Warn) row.Sub.TextColor = GarageSection.LevelColor(h.Level);
                return (View)row;
            }).ToArray()));
            }

            _body.Children.Add(Ui.GroupTitle(L.T("garage.passport.rides_12w")));
            var col = new VerticalStackLayout { Spacing = 8 };
            col.Add(WeeksChart(st.WeeklyKm));
            var extra = new List<string>();
            // Seconds become hours rounded to one decimal, e.g. 5400 s gives 1.5.
            if (st.MovingSec > 0) extra.Add(L.F("garage.passport.moving", Math.Round(st.MovingSec / 3600.0, 1).ToString("0.#", L.NumCultureRu)));
            if (st.MaxTempC > 0) extra.Add(L.F("garage.passport.max_temp", UnitText.Temp(st.MaxTempC)));
            if (st.Alarms > 0) extra.Add(L.F("garage.passport.alarms", st.Alarms));
            col.Add(new Label { Text = !_scanned ? L.T("garage.passport.counting_rides")
                    : st.Rides == 0 ? L.T("garage.passport.no_rides") : string.Join(" · ", extra),
                TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap,
                IsVisible = !_scanned || st.Rides == 0 || extra.Count > 0 });
            if (_busyText.Length > 0) col.Add(new Label { Text = _busyText, TextColor = Ui.Muted, FontSize = 12 });
            _body.Children.Add(Ui.Card(col, pad: new Thickness(14)));

            _body.Children.Add(Ui.Rows(new Ui.Row("calendar", Ui.Amber, L.T("garage.passport.all_rides"), L.T("garage.passport.all_rides_sub"),
                () => Nav.OpenRides(Navigation), null, LangBook.Ru.T("garage.passport.all_rides"))));

            // ---- записи жизни: живая хроника и то, что записал сам ----
            _body.Children.Add(Ui.GroupTitle(L.T("garage.passport.life")));
            var rows = new List<View>();
            // Newest first; only the first 50 become rows. With 63 records, a trailing label
            // reports the 13 that are not shown.
            var records = w.Records.OrderByDescending(x => x.When).ToList();
            foreach (var rec in records.Take(50))
            {
                var when = rec.When == DateTime.MinValue ? "" : GarageText.Date(rec.When);
                // Automatic records are muted and do nothing on tap; records the user wrote open a
                // delete prompt.
                rows.Add(new Ui.Row(IconOf(rec.Kind), rec.Auto ? Ui.Muted : Ui.AccentText,
                    GarageText.RecordLine(rec), when + (rec.Auto ? "" : L.T("garage.passport.own_record")),
                    rec.Auto ? null : () => RemoveRecordAsync(rec), null, "гараж: запись"));
            }
            if (records.Count > 50)
                rows.Add(new Label { Text = L.N("garage.passport.more_records.n", records.Count - 50), TextColor = Ui.Muted, FontSize = 12, Margin = new Thickness(14, 6) });
            rows.Add(new Ui.Row("plus", Ui.AccentText, L.T("garage.passport.add_record"), L.T("garage.passport.add_record_sub"),
                () => Nav.Push(Navigation, new GarageRecordPage(_s, _addr, odo), true), null, "гараж: новая запись"));
            _body.Children.Add(Ui.Rows(rows.ToArray()));

            var remove = new Ui.Row("close", Ui.Red, L.T("garage.passport.remove"),
                w.IsSold ? L.T("garage.passport.remove_sub_sold") : L.T("garage.passport.remove_sub"), RemoveAsync, null, "гараж: убрать");
            remove.Title.TextColor = Ui.Red;
            _body.Children.Add(Ui.Rows(remove));
        }
        catch (Exception e) { AppLog.Warn("UI", $"паспорт колеса: не построен: {e.GetType().Name}"); }
    }

    // ---- картинки ----

    private static string HealthIcon(HealthKind k) => k switch
    {
        HealthKind.Battery => "battery",
        HealthKind.Heat => "alert",
        _ => "wheel",
    };

    /// <summary>
    /// Any record kind not listed falls back to the "edit" icon.
    /// </summary>
    private static string IconOf(string kind) => kind switch
    {
        "fw" => "gear",
        "battery" or "battack" => "battery",
        "heatack" => "alert",
        "notflat" or "tire" or "pumped" => "wheel",
        "repair" => "sliders",
        "purchase" => "gem",
        "sold" => "close",
        "returned" or "added" => "check",
        _ => "edit",
    };

    /// <summary>
    /// Draws one column per array entry. Each bar is scaled against the largest week, capped at 88
    /// and never below 2, so empty weeks still show a sliver.
    /// </summary>
    private static View WeeksChart(double[] km)
    {
        var max = km.Length == 0 ? 0 : km.Max();
        const double h = 88;                      // выше - неподъёмно, ниже - не видно
        var chart = new Grid { ColumnSpacing = 6, HeightRequest = 96 };
        for (int i = 0; i < km.Length; i++)
        {
            chart.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // For example, with a 40 km maximum, a 10 km week gives 88 × 10 / 40 = 22.
            var side = max > 0 ? Math.Max(2, h * km[i] / max) : 2;
            var bar = new BoxView { HeightRequest = side, CornerRadius = 3,
                VerticalOptions = LayoutOptions.End, Color = km[i] > 0 ? Ui.Accent : Ui.Edge };
            SemanticProperties.SetDescription(bar, UnitText.Km(km[i], L.Unit(Math.Round(km[i]).ToString("0", L.NumCulture), "unit.km")));
            chart.Add(bar, i, 0);
        }
        // An empty array or all-zero weeks give max 0, and the note switches to the "no weeks"
        // text.
        return new VerticalStackLayout { Spacing = 4, Children =
        {
            chart,
            new Label { Text = max > 0 ? L.F("garage.passport.weeks_note", L.T(UnitsRule.InputUnitKey(UnitKind.Distance, L.Units)), UnitText.Km(max, L.Unit(Math.Round(max).ToString("0", L.NumCulture), "unit.km"))) : L.T("garage.passport.no_weeks"), TextColor = Ui.Muted, FontSize = 11 },
        } };
    }

    /// <summary>
    /// The new nick goes to the known-wheel store when it has this address, and to the garage
    /// otherwise, so the title source used in Build picks it up.
    /// </summary>
    private async Task RenameAsync()
    {
        try
        {
            var w = _s.Garage.Find(_addr);
            if (w == null) return;
            var known = _s.Store.Find(_addr);
            var name = await DisplayPromptAsync(L.T("garage.passport.name_title"), L.T("garage.passport.name_msg"), L.T("common.save"), L.T("common.cancel"), maxLength: 40, initialValue: known?.Nick ?? w.Nick);
            // A null result means cancel. An empty entry is still saved, after trimming.
            if (name == null) return;                   // отмена - имя не трогать
            if (known != null) _s.Store.SetNick(_addr, name.Trim()); else _s.Garage.SetNick(_addr, name.Trim());
            AppLog.Info("UI", "гараж: колесо переименовано");
            // Rebuilt directly so the new title appears at once.
            Build();
        }
        catch (Exception e) { AppLog.Warn("UI", $"гараж: переименование: {e.GetType().Name}"); }
    }

    /// <summary>
    /// Asks for confirmation, then removes the record from the garage; the log entry is written
    /// only when the removal succeeds.
    /// </summary>
    private async Task RemoveRecordAsync(GarageRecord r)
    {
        try
        {
            var text = L.F("garage.passport.delete_record_q", GarageText.RecordLine(r));
            if (await DisplayAlert(L.T("garage.passport.record"), text, L.T("common.delete"), L.T("common.cancel")))
                if (_s.Garage.RemoveRecord(_addr, r)) AppLog.Info("UI", "гараж: запись удалена");
        }
        catch (Exception e) { AppLog.Warn("UI", $"гараж: удаление записи: {e.GetType().Name}"); }
    }

    /// <summary>Если колесо, из которого пропадают, - то настоящее: отключить, чтобы не лезло назад.</summary>
    private void DisconnectIfThis()
    {
        try
        {
            // Covers both a live connection and a pending wish to connect to this address, so
            // neither can reconnect the removed wheel.
            var active = _s.IsConnected && string.Equals(_s.ConnectedAddress, _addr, StringComparison.OrdinalIgnoreCase);
            var pending = _s.Wanted && string.Equals(_s.Wish.Address, _addr, StringComparison.OrdinalIgnoreCase);
            if (active || pending) _s.Disconnect();
        }
        catch (Exception e) { AppLog.Warn("UI", $"гараж: отключить колесо: {e.GetType().Name}"); }
    }

    /// <summary>Для живого колеса - «продано или отдано»: стаж, хвост по сети и записи остаются.</summary>
    private async Task RemoveAsync()
    {
        try
        {
            var w = _s.Garage.Find(_addr);
            if (w == null) return;
            // A wheel already sold is offered deletion only.
            var choices = w.IsSold ? new[] { GarageText.DeleteTitle } : new[] { GarageText.SoldTitle, GarageText.DeleteTitle };
            // Cancel or dismissal returns a value that matches neither title, so nothing happens.
            var choice = await DisplayActionSheet(GarageText.RemoveAsk, L.T("common.cancel"), null, choices);
            if (choice == GarageText.SoldTitle)
            {
                if (!await DisplayAlert(GarageText.SoldTitle,
                    GarageText.SoldConfirm, L.T("common.yes"), L.T("common.cancel"))) return;
                DisconnectIfThis();
                // A failure to forget the known wheel is swallowed so that marking it sold still
                // goes ahead.
                try { _s.Store.Remove(_addr); } catch { }
                // After marking it sold, the page stays open.
                if (_s.Garage.MarkSold(_addr, DateTime.UtcNow)) { AppLog.Info("UI", "гараж: колесо продано или отдано"); return; }
            }
            else if (choice == GarageText.DeleteTitle)
            {
                if (!await DisplayAlert(GarageText.DeleteTitle,
                    GarageText.DeleteConfirm, L.T("common.delete"), L.T("common.cancel"))) return;
                DisconnectIfThis();
                try { _s.Store.Remove(_addr); } catch { }
                if (_s.Garage.Delete(_addr)) AppLog.Info("UI", "гараж: колесо удалено совсем");
                // The page closes even if the garage reports nothing deleted.
                await Navigation.PopAsync();
            }
        }
        catch (Exception e) { AppLog.Warn("UI", $"гараж: убрать: {e.GetType().Name}"); }
    }
}
