/*
 * Shows one locally stored ride on a map with distance, duration and speed figures, and offers
 * actions on it through a menu. The constructor mounts the map engine, and OnAppearing calls
 * LoadAsync, which reads every point from LocalTrackStore into _points (coordinates for drawing)
 * and _rawLocal (full records that every action reads). Menu actions work on _rawLocal, _rideId
 * and _title: ride along, rename, edit, export, submit to the shared map, merge, move to cloud and
 * delete. Whether this ride is being recorded right now decides which actions appear and which
 * hint is shown. Rename updates the title fields, and the page reloads after the editor.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Helpers;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Pages;

/// <summary>Просмотр локального трека (не из облака): карта + статистика + переименование. Запись не затрагивается — читает из локального кеша напрямую.</summary>
public partial class LocalTrackViewPage : ContentPage
{
    private readonly LocalTrackStore _store;
    private readonly Guid _rideId;
    /// <summary>
    /// Stored title, never blank: a missing title becomes the literal default. It prefills prompts
    /// and is passed to export, navigation and cloud moves.
    /// </summary>
    private string _title;
    // Название не задано (дефолт) — пересчитываем «Поездка / дата» под текущий язык каждый раз.
    private bool _titleDefault;
    /// <summary>
    /// Header text: a default title is shown as the localized ride name instead of the stored
    /// literal.
    /// </summary>
    private string ShownTitle => _titleDefault ? L.T("tab.tracks.ride_default") : _title;
    /// <summary>
    /// Display name for other rides in the merge lists: blank gives the untitled text, the literal
    /// default gives the localized ride name, anything else is shown unchanged.
    /// </summary>
    private static string ShownOf(string? title) =>
        string.IsNullOrWhiteSpace(title) ? L.T("track.local.untitled")
        : (title == "Поездка" ? L.T("tab.tracks.ride_default") : title);
    private readonly IMapEngine _map;
    private MapTheme _theme = MapThemeStore.Current;
    /// <summary>
    /// Fixed ids let each DrawTrack call address the same line and start/finish markers again.
    /// </summary>
    private const string TrackLineId = "local-track";
    private const string StartMarkerId = "local-start";
    private const string FinishMarkerId = "local-finish";
    /// <summary>
    /// Both lists are replaced together in LoadAsync and are empty until the first successful load.
    /// </summary>
    private List<GeoPoint> _points = new();
    private List<LocalPoint> _rawLocal = new();

    public LocalTrackViewPage(LocalTrackStore store, Guid rideId, string title)
    {
        InitializeComponent();
        LineIcon.Into(FitIconHost, "auto_fit", "TextBody", 24);
        _store = store;
        _rideId = rideId;
        // A blank title or the literal default both make the header follow the current language.
        _titleDefault = string.IsNullOrWhiteSpace(title) || title == "Поездка";
        _title = string.IsNullOrWhiteSpace(title) ? "Поездка" : title;
        TitleLabel.Text = ShownTitle;
        // Та же карта, что в записи: движок через фабрику, монтаж — общий MapMount.
        string baseUrl = "https://tracks.example/api";
        // Any failure or blank value from remote config keeps the default base URL. Exceptions are
        // swallowed so the page still opens.
        try { var s = (IPlatformApplication.Current?.Services)?.GetService<RemoteConfig>()?.Current.ApiBaseUrl; if (!string.IsNullOrWhiteSpace(s)) baseUrl = s!; } catch { }
        // Without a registered runtime, a no-op runtime is passed so mounting still works.
        var runtime = (IPlatformApplication.Current?.Services)?.GetService<IWebViewRuntime>() ?? new WebViewRuntimeNoop();
        _map = MapMount.Attach(MapHost, () => MapEngineFactory.Create(baseUrl), runtime);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reapplied on every appearance so a changed text-scale setting reaches the map. Failures
        // are ignored.
        try { _map.SetMapTextScale(RecordingSettings.MapTextScale); } catch { }
        // Карта может остаться пустой до прикосновения — будим её с небольшой задержкой.
        _ = Task.Run(async () =>
        {
            // After the delay the wake call is marshalled back to the main thread because it
            // touches the map view.
            await Task.Delay(300);
            MainThread.BeginInvokeOnMainThread(() => _map.WakeMap());
        });
        // Runs each time the page appears, so the points and figures are read from the store
        // again.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        SetBusy(true);
        StatusLabel.Text = L.T("track.local.loading");

        List<LocalPoint> pts;
        // On a store failure the busy state is cleared, an error is shown, and the previous
        // _points and _rawLocal stay as they were.
        try { pts = await _store.GetAllPointsByLocalIdAsync(_rideId); }
        catch (Exception) { SetBusy(false); StatusLabel.Text = L.T("track.local.cache_failed"); return; }

        // An empty ride draws nothing, leaves the figures and buttons untouched, and only reports
        // that there are no points.
        if (pts.Count == 0) { SetBusy(false); StatusLabel.Text = L.T("track.local.no_points"); return; }

        // Coordinates only. DrawTrack and the camera fit use this list, while markers and all
        // actions use _rawLocal.
        _points = pts.Select(p => new GeoPoint(p.Lat, p.Lon)).ToList();
        _rawLocal = pts;
        // «когда + где» — то же, что на вкладке «Треки».
        DateLabel.Text = await WhenWhereAsync(pts[0].TsUtc);
        // Both lists must be assigned before this call, because DrawTrack reads _points for the
        // line and _rawLocal for the point markers.
        DrawTrack();
        ComputeMetrics(pts);

        SetBusy(false);
        // «Прокатиться» и кнопки под ним — только если есть хотя бы две точки.
        RideAlongButton.IsVisible = ActionsRow.IsVisible = pts.Count >= 2;
        // Подсказка зависит от того, пишется ли сейчас этот трек.
        bool recOnDevice = await IsRecordingNowAsync();
        // The hint receives either the live-recording text or the menu text, together with the
        // point count.
        StatusLabel.Text = L.F("track.local.hint_pts", recOnDevice ? TrackView.LiveHint : TrackView.MenuHint, pts.Count);
    }

    /// <summary>«когда + где» для шапки — как в списке треков. При ошибке — время первой точки.</summary>
    private async Task<string> WhenWhereAsync(DateTime firstPointUtc)
    {
        // A single "now" is taken so every branch formats against the same moment.
        var now = DateTime.UtcNow;
        try
        {
            var me = _rideId.ToString();
            var rides = await _store.GetRidesAsync();
            var ride = rides.FirstOrDefault(r => r.LocalId == me);
            if (ride == null) return TabTracksView.When(firstPointUtc, now);   // трека-свода нет в базе
            // Counts are keyed by the local id string. The tuple's two parts are passed on to
            // LocalSub as they are.
            var counts = await _store.GetPointCountsAsync(new List<string> { me });
            // With no count entry, the ride's stored start time is used rather than the first
            // point's.
            if (counts == null || !counts.TryGetValue(me, out var c)) return TabTracksView.When(ride.StartedUtc, now);
            return TabTracksView.LocalSub(ride.StartedUtc, now,
                !string.IsNullOrEmpty(ride.ServerRideId), c.Item1, c.Item2);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. The header falls back to the first point's
            // time.
            AppLog.Warn("UI", "просмотр трека: когда и где: " + ex.GetType().Name);
            return TabTracksView.When(firstPointUtc, now);
        }
    }

    private static void SetStat(Label l, (string value, string unit) v)
    {
        // The value goes in a default span. A non-empty unit follows in a smaller, muted, non-bold
        // span, so ("12.4", "km") renders as "12.4" plus " km".
        var fs = new FormattedString();
        fs.Spans.Add(new Span { Text = v.value });
        if (v.unit.Length > 0) fs.Spans.Add(new Span { Text = " " + v.unit, FontSize = 12, FontAttributes = FontAttributes.None, TextColor = Ui.Muted });
        l.FormattedText = fs;
    }

    /// <summary>
    /// These async void handlers let button events await the same Task methods that the menu uses.
    /// </summary>
    private async void OnRideAlongClicked(object? sender, EventArgs e) => await RideAlongAsync();
    private async void OnShareClicked(object? sender, EventArgs e) => await ExportAsync();
    private async void OnSubmitClicked(object? sender, EventArgs e) => await SubmitToMapAsync();

    private void DrawTrack()
    {
        // With no points there is nothing to draw and no camera fit.
        if (_points.Count == 0) return;
        // A line needs two points, so a one-point ride gets only the start marker.
        if (_points.Count >= 2)
            _map.AddOrUpdatePolyline(new MapPolyline(TrackLineId, _points, true));
        _map.AddOrUpdateMarker(new MapMarker(StartMarkerId, _points[0], MarkerKind.Start, L.T("map.start"), false, null));
        if (_points.Count >= 2)
            _map.AddOrUpdateMarker(new MapMarker(FinishMarkerId, _points[^1], MarkerKind.Finish, L.T("map.finish"), false, null));
        // Marker ids use the index into _rawLocal, so redrawing the same data addresses the same
        // markers.
        for (var i = 0; i < _rawLocal.Count; i++) // метки на точках трека
        {
            var mk = _rawLocal[i].Marker;
            // Only points that carry a marker string get a map pin. Its kind and name are taken
            // from that string.
            if (!string.IsNullOrEmpty(mk))
                _map.AddOrUpdateMarker(new MapMarker($"tmk:{i}",
                    new GeoPoint(_rawLocal[i].Lat, _rawLocal[i].Lon), TrackMarkerVisuals.KindFor(mk),
                    TrackMarkers.NameOf(mk, L.Book), false, null));
        }
        // Same fit as the corner button, but the camera call passes false where the button passes
        // true. The call is not awaited.
        var (center, zoom) = CameraFit.Fit(_points, 0.6);
        _map.SetCameraAsync(new CameraPosition(center, zoom), false);
    }

    /// <summary>«Весь трек» — вернуть весь трек в кадр (кнопка в углу карты).</summary>
    private void OnFitTrackClicked(object? sender, EventArgs e)
    {
        // Guard for a page whose load failed or found no points.
        if (_points.Count == 0) return;
        var (center, zoom) = CameraFit.Fit(_points, 0.6);
        _map.SetCameraAsync(new CameraPosition(center, zoom), true);
    }

    private void ComputeMetrics(List<LocalPoint> pts)
    {
        double distKm = 0;
        // Total length is the sum of great-circle segment lengths between consecutive points. For
        // example, three points give two segments.
        for (var i = 1; i < pts.Count; i++) distKm += HaversineKm(pts[i - 1].Lat, pts[i - 1].Lon, pts[i].Lat, pts[i].Lon);
        var startUtc = pts[0].TsUtc;
        var endUtc = pts[^1].TsUtc;
        // Elapsed time runs from the first timestamp to the last, is cut to whole seconds, and is
        // clamped to zero if the timestamps are reversed.
        var durSec = (int)Math.Max(0, (endUtc - startUtc).TotalSeconds);
        // Only points with a speed count. If none have one, Max over the nullable sequence yields
        // null, and the formatter receives no value.
        double? maxSpeed = pts.Where(p => p.SpeedKmh.HasValue).Select(p => (double?)p.SpeedKmh!.Value).Max();
        // Kilometres divided by hours: 6 km over 1800 s gives 6 / 0.5 = 12 km/h. A zero duration
        // avoids the division.
        var avgSpeed = durSec > 0 ? distKm / (durSec / 3600.0) : 0;

        SetStat(DistLabel, TrackView.Distance(distKm));
        SetStat(DurLabel, TrackView.Duration(durSec));
        SetStat(AvgLabel, TrackView.Speed(durSec > 0 ? avgSpeed : null));
        SetStat(MaxLabel, TrackView.Speed(maxSpeed));
    }

    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        // Haversine formula, where 12742 is twice the Earth's mean radius in km. One degree of
        // latitude at a fixed longitude gives about 111.2 km.
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Min clamps rounding error so Asin never receives a value above 1.
        return 12742 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private void SetBusy(bool busy)
    {
        // Both flags are set together so the spinner is either visible and spinning or hidden.
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }

    private void OnToggleThemeClicked(object? sender, EventArgs e)
    {
        // The next theme in the store's cycle is applied and remembered for the later redraw.
        _theme = MapThemeStore.Next();
        // A failure to update the glyph is ignored, so the theme still changes.
        try { ThemeButton.Text = MapThemeStore.Glyph(_theme); } catch { }
        _map.SetTheme(_theme);
        // Тема карты применяется не мгновенно — перерисовать трек с паузой.
        _ = Task.Run(async () =>
        {
            await Task.Delay(350);
            // DrawTrack runs on the main thread with whatever _points hold at that moment.
            MainThread.BeginInvokeOnMainThread(DrawTrack);
        });
    }

    private async void OnBackClicked(object? sender, EventArgs e) =>
        await Nav.Back(Navigation, this);

    /// <summary>Действия — в меню ⋯ (ActionSheet), а на экране остаются только карта
    /// и статистика.</summary>
    private async void OnMenuClicked(object? sender, EventArgs e)
    {
        // Recording status is checked on every menu open, because recording can start or stop
        // while the page is shown.
        var recording = await IsRecordingNowAsync();
        bool hasTrack = _rawLocal.Count >= 2; // для правки нужно ≥2 точек
        // Editing requires at least two points and no active recording of this ride.
        bool canEdit = hasTrack && !recording;
        string actRide = L.T("track.view.act_ride"), actRename = L.T("track.view.act_rename"),
            actEdit = L.T("track.view.act_edit"), actExport = L.T("track.view.act_export"),
            actSubmit = L.T("track.view.act_submit"), actMerge = L.T("track.local.act_merge"),
            actMove = L.T("track.local.act_move"), actDelete = L.T("track.view.act_delete");
        var actions = new List<string>();
        if (_rawLocal.Count >= 2) actions.Add(actRide);   // по маршруту — где есть что повторять
        actions.Add(actRename);
        if (canEdit) actions.Add(actEdit);   // во время записи правка недоступна
        if (_rawLocal.Count >= 2) actions.Add(actExport);   // экспорт маршрута — где есть что выгружать
        if (_rawLocal.Count >= 2) actions.Add(actSubmit);
        // Merge, move and delete are offered only while this ride is not being recorded.
        if (!recording)
        {
            if (_rawLocal.Count >= 1) actions.Add(actMerge);
            actions.Add(actMove);
            actions.Add(actDelete);
        }
        // While recording, the sheet title uses the recording variant around the shown title.
        string choice = await DisplayActionSheet(
            recording
                ? L.F("track.local.title_rec", ShownTitle)
                : ShownTitle,
            L.T("common.cancel"), null, actions.ToArray());
        // The choice is matched against the localized labels by string equality. Cancel or
        // dismissal matches none, so nothing runs.
        if (choice == actRide) await RideAlongAsync();
        else if (choice == actRename) await RenameAsync();
        else if (choice == actEdit) await OpenEditorAsync();
        else if (choice == actExport) await ExportAsync();
        else if (choice == actSubmit) await SubmitToMapAsync();
        else if (choice == actMerge) await MergeAsync();
        else if (choice == actMove) await MoveToCloudAsync();
        else if (choice == actDelete) await DeleteAsync();
    }

    /// <summary>Сейчас идёт запись именно ЭТОГО трека. Только локально — обзор не спрашивает сеть.</summary>
    private async Task<bool> IsRecordingNowAsync()
    {
        try
        {
            // A missing recorder, or one that is not recording, means "no".
            var rec = (IPlatformApplication.Current?.Services)?.GetService<TrackRecorder>();
            if (rec is not { IsRecording: true }) return false;
            var recording = rec.RideId?.ToString();
            if (string.IsNullOrEmpty(recording)) return false;
            var me = _rideId.ToString();
            // If the ride list cannot be read, server stays null and the check proceeds with the
            // local id alone.
            string? server = null;
            try
            {
                var rides = await _store.GetRidesAsync();
                server = rides.FirstOrDefault(r => r.LocalId == me)?.ServerRideId;
            }
            catch { }
            // The decision is delegated with the local id, the optional server id and the
            // recorder's current ride id.
            return TabTracksView.IsRecordingRide(me, server, recording);
        }
        catch (Exception ex) { AppLog.Warn("UI", "просмотр трека: идёт ли запись: " + ex.GetType().Name); return false; }
    }

    /// <summary>Отправить трек на общую карту (заявка на сервер).</summary>
    private async Task SubmitToMapAsync()
    {
        var api = (IPlatformApplication.Current?.Services)?.GetService<ApiClient>();
        // Without an API client the submission cannot be sent. The user is told and nothing else
        // happens.
        if (api == null) { await DisplayAlert(L.T("track.view.publish"), L.T("track.no_server"), L.T("common.ok")); return; }

        // A State that is present but has no token sends the user through the online/sign-in flow.
        // A null State does not match the pattern and continues.
        if (api.State is { HasToken: false })
        {
            await Nav.RequireOnlineAsync(this, Navigation, L.T("track.local.publish_what"),
                nav => Nav.OpenLocalTracks(nav), LangBook.Ru.T("track.local.publish_what"));
            return;
        }
        // Fewer than two points are refused before any prompt is shown.
        if (_rawLocal.Count < 2)
        { await DisplayAlert(L.T("track.view.publish"), L.T("track.view.few_points"), L.T("common.ok")); return; }

        // Название уходит в заявку — пользователь задаёт его сам.
        var title = await DisplayPromptAsync(L.T("track.view.act_submit"), L.T("track.view.submit_name"), L.T("common.send"), L.T("common.cancel"), maxLength: 80, initialValue: _title);
        // A null result means the prompt was cancelled.
        if (title == null) return;
        title = title.Trim();
        // The trimmed name must be at least two characters, so "A " is rejected.
        if (title.Length < 2) { await DisplayAlert(L.T("track.view.publish"), L.T("track.view.name_short"), L.T("common.ok")); return; }
        // Описание — необязательное.
        var descr = await DisplayPromptAsync(L.T("track.view.descr_title"), L.T("track.view.descr_body"), L.T("common.send"), L.T("track.view.skip"), maxLength: 500, initialValue: "");

        var markers = _rawLocal.Count(p => !string.IsNullOrEmpty(p.Marker));
        // A track with no point markers needs an extra confirmation, and declining aborts the
        // submission.
        if (markers == 0 && !await DisplayAlert(L.T("track.view.publish"),
                L.T("track.view.no_markers"), L.T("common.send"), L.T("common.cancel"))) return;

        // Only coordinates and markers are sent. Speed and time are left out, and the third field
        // is null.
        var pts = _rawLocal.Select(p => new MapTrackPointDto(p.Lat, p.Lon, null, p.Marker)).ToList();
        var res = await api.SubmitMapTrackAsync(new MapTrackSubmitRequest(title, descr, pts));
        // A null response is reported as a failure. Anything else is reported as submitted.
        if (res == null) await DisplayAlert(L.T("track.view.publish"), L.T("track.view.submit_failed"), L.T("common.ok"));
        else await DisplayAlert(L.T("track.view.publish"), L.T("track.view.submitted"), L.T("common.ok"));
    }

    /// <summary>Прокатиться: запустить навигацию по этому треку.</summary>
    private async Task RideAlongAsync()
    {
        if (_rawLocal.Count < 2)
        {
            await DisplayAlert(L.T("tab.tracks.navigation"), L.T("track.view.few_points"), L.T("common.ok"));
            return;
        }
        // Full point records, including sequence, speed, accuracy and time, are handed to the
        // navigation session.
        var pts = _rawLocal.Select(p => new RidePointDto(p.Seq, p.Lat, p.Lon, p.SpeedKmh, p.AccuracyM, p.TsUtc, null, p.Marker)).ToList();
        var baseUrl = "https://tracks.example/api";
        // The base URL is resolved the same way as in the constructor, with the same fallback.
        try { var s = (IPlatformApplication.Current?.Services)?.GetService<RemoteConfig>()?.Current.ApiBaseUrl; if (!string.IsNullOrWhiteSpace(s)) baseUrl = s!; } catch { }
        await NavigationSession.StartAsync(this, Navigation, _title, pts, baseUrl, _rideId, null);
    }

    /// <summary>Склеить этот трек с другим локальным в новый трек; исходные остаются.</summary>
    private async Task MergeAsync()
    {
        List<LocalRide> rides;
        Dictionary<string, (int count, int lastSeq)> counts;
        try
        {
            rides = await _store.GetRidesAsync();
            // The counts map holds (count, lastSeq) keyed by local id and covers all rides at
            // once.
            counts = await _store.GetAllPointCountsAsync();
        }
        catch { await DisplayAlert(L.T("track.local.merge"), L.T("track.local.merge_list_failed"), L.T("common.ok")); return; }
        var mine = _rideId.ToString();
        var others = new List<LocalRide>();
        foreach (var r in rides)
            if (r.LocalId != mine && counts.TryGetValue(r.LocalId, out var c) && c.count >= 1) others.Add(r);
        if (others.Count == 0) { await DisplayAlert(L.T("track.local.merge"), L.T("track.local.merge_none"), L.T("common.ok")); return; }
        // Only the first twelve candidates, in the store's order, are offered.
        if (others.Count > 12) others = others.GetRange(0, 12);

        var labels = new string[others.Count];
        for (var i = 0; i < others.Count; i++)
        {
            var t = others[i];
            // Each label shows the display name, the local start time as day.month hour:minute,
            // and the point count.
            labels[i] = L.F("track.local.merge_label", ShownOf(t.Title), t.StartedUtc.ToLocalTime().ToString("dd.MM HH:mm"),
                L.F("track.pts", counts[t.LocalId].count));
        }
        var pick = await DisplayActionSheet(L.T("track.local.merge_which"), L.T("common.cancel"), null, labels);
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;
        // The picked label is mapped back to its candidate by position in the labels array.
        var k = Array.IndexOf(labels, pick);
        if (k < 0) return;
        var other = others[k];
        // A candidate whose id is not a Guid is dropped silently.
        if (!Guid.TryParse(other.LocalId, out var otherId)) return;

        // These names form the proposed "A + B" title for the new ride.
        var nameA = string.IsNullOrWhiteSpace(_title) ? "этот трек" : _title;
        var nameB = string.IsNullOrWhiteSpace(other.Title) ? "Без названия" : other.Title!;
        // Порядок: какой трек идёт первым.
        var thisName = string.IsNullOrWhiteSpace(_title) ? L.T("track.local.this_track") : ShownTitle;
        var otherName = ShownOf(other.Title);
        // The two options list the names in opposite orders. Picking the first puts this ride
        // first.
        var ordA = L.F("track.local.order", Trunc(thisName), Trunc(otherName));
        var ordB = L.F("track.local.order", Trunc(otherName), Trunc(thisName));
        var order = await DisplayActionSheet(L.T("track.local.order_title"), L.T("common.cancel"), null, ordA, ordB);
        if (string.IsNullOrEmpty(order) || order == L.T("common.cancel")) return;
        bool thisFirst = order == ordA;

        var name = await DisplayPromptAsync(L.T("track.local.new_name"), L.T("track.local.originals_kept"), L.T("track.local.do_merge"), L.T("common.cancel"), maxLength: 80, keyboard: Keyboard.Text, initialValue: nameA + " + " + nameB);
        if (name == null) return;
        var title = name.Trim();
        // An emptied name falls back to the proposed "A + B" title.
        if (title.Length == 0) title = nameA + " + " + nameB;
        try
        {
            var first = thisFirst ? _rideId : otherId;
            var second = thisFirst ? otherId : _rideId;
            // The store builds the new ride from first, then second. Its point count is then read
            // back for the log and the message.
            var newId = await _store.MergeTracksAsync(first, second, title);
            var n = await _store.CountPointsByLocalIdAsync(newId);
            DiagLog.Write("MERGE", $"склейка двух треков (первым {(thisFirst ? "этот" : "второй")}), точек {n}");
            await DisplayAlert(L.T("common.done"), L.F("track.local.merged", title, L.N("track.points.n", n)), L.T("common.ok"));
        }
        catch { await DisplayAlert(L.T("track.local.merge"), L.T("track.local.merge_failed"), L.T("common.ok")); }
    }

    /// <summary>
    /// Names longer than 22 characters become their first 21 plus an ellipsis, so a 30-character
    /// name shows as 22 characters.
    /// </summary>
    private static string Trunc(string s) => s.Length > 22 ? s.Substring(0, 21) + "…" : s;

    private async Task RenameAsync()
    {
        var input = await DisplayPromptAsync(L.T("track.view.rename_title"), L.T("track.view.rename_body"), L.T("common.save"), L.T("common.cancel"), placeholder: L.T("track.view.rename_placeholder"), maxLength: 80, keyboard: Keyboard.Text, initialValue: _title);
        // A null result means the prompt was cancelled.
        if (input == null) return;
        var title = input.Trim();
        if (title.Length == 0) { await DisplayAlert(L.T("track.view.renaming"), L.T("track.view.name_empty"), L.T("common.ok")); return; }
        // An unchanged title skips the store write.
        if (title == _title) return;
        SetBusy(true);
        // On failure the busy state is cleared, an error is shown, and the title fields stay
        // unchanged.
        try { await _store.RenameByLocalIdAsync(_rideId, title); }
        catch (Exception ex) { _ = ex; SetBusy(false); await DisplayAlert(L.T("track.view.renaming"), L.T("track.local.rename_failed"), L.T("common.ok")); return; }
        SetBusy(false);
        // An explicit name ends the language-following default, so the header shows the raw title
        // from now on.
        _title = title; _titleDefault = false;
        TitleLabel.Text = title;
    }

    private async Task ExportAsync()
    {
        if (_rawLocal.Count == 0) { await DisplayAlert(L.T("track.view.export"), L.T("track.view.no_points"), L.T("common.ok")); return; }
        // ШАГ 1 — выбор формата.
        var format = await DisplayActionSheet(L.T("track.view.export_format"), L.T("common.cancel"), null, "GPX", "KML");
        TrackIO.Format fmt;
        // Any answer other than the two formats, including cancel or dismissal, ends the export.
        if (format == "GPX") fmt = TrackIO.Format.Gpx;
        else if (format == "KML") fmt = TrackIO.Format.Kml;
        else return;   // отмена — выходим

        // ШАГ 2 — сохранить в файл (если платформа это умеет) или поделиться.
        var saver = (IPlatformApplication.Current?.Services)?.GetService<IFileSaver>();
        bool canSaveLocal = saver?.IsSupported == true;
        string howSave = L.T("track.view.export_save");
        string howShare = L.T("track.view.export_share");
        // When saving to a file is unsupported, the sheet is skipped and sharing is used directly.
        string? how = canSaveLocal
            ? await DisplayActionSheet(L.T("track.view.export"), L.T("common.cancel"), null, howSave, howShare)
            : howShare;   // иначе — только общее меню «Поделиться»
        if (how == null || how == L.T("common.cancel")) return;

        // The export start time is the first point's timestamp.
        var start = _rawLocal.Count > 0 ? _rawLocal[0].TsUtc : DateTime.UtcNow;

        SetBusy(true);
        (bool ok, string? info) res;
        // A file is saved only if the user chose saving and a saver exists. Every other path
        // shares.
        if (how == howSave && saver != null)
            res = await TrackIO.SaveToFileAsync(saver, fmt, _title, _rawLocal, start);
        else
            res = await TrackIO.ExportAndShareAsync(fmt, _title, _rawLocal, start);
        SetBusy(false);
        // The returned info text is shown whenever it is non-empty, whether or not the export
        // succeeded.
        if (!string.IsNullOrEmpty(res.info)) await DisplayAlert(L.T("track.view.export"), res.info, L.T("common.ok"));
    }

    /// <summary>Перенести этот трек в облако. Если там уже есть другая версия — спросить о замене.</summary>
    private async Task MoveToCloudAsync()
    {
        if (!await DisplayAlert(L.T("track.local.cloud_title"),
                L.T("track.local.cloud_body"),
                L.T("track.view.move"), L.T("common.cancel"))) return;
        var api = (IPlatformApplication.Current?.Services)?.GetService<ApiClient>();
        if (api == null) { await DisplayAlert(L.T("track.view.moving"), L.T("track.local.no_api"), L.T("common.ok")); return; }
        var mover = new TrackMover(_store, api);
        SetBusy(true);
        // The first attempt does not allow replacing a different cloud version.
        var res = await mover.MoveLocalToCloudAsync(_rideId, _title, false);
        SetBusy(false);
        var confirmed = false;
        if (res.NeedReplace)
        {
            // The question states the point counts of the cloud version and the local version.
            bool replace = await DisplayAlertAsync(L.T("track.local.cloud_title"),
                CloudMoveRule.ReplaceQuestion(res.ServerPoints, res.LocalPoints),
                L.T("track.local.replace"), L.T("common.cancel"));
            AppLog.Mark("UI", "перенос в облако: в облаке другая версия — " + (replace ? "заменить" : "отмена"));
            if (!replace) return;
            confirmed = true;
            SetBusy(true);
            // Retried with replacement allowed. If replacement is still requested, the page stops
            // without a message.
            res = await mover.MoveLocalToCloudAsync(_rideId, _title, true);
            SetBusy(false);
            if (res.NeedReplace) return;
        }
        // When the track limit is reached, the dialog decides. A false result ends the move.
        if (res.LimitReached)
        {
            if (!await TrackLimitDialog.HandleAsync(this, api, res.LimitInfo)) return; // лимит исчерпан — выходим
            SetBusy(true);
            // The retry keeps the replacement consent given earlier, if any.
            res = await mover.MoveLocalToCloudAsync(_rideId, _title, confirmed); // слот освобождён — повтор
            SetBusy(false);
            if (res.NeedReplace) return;
        }
        // The mover's message is always shown. The page closes only on success, because the local
        // ride may then be gone.
        await DisplayAlert(L.T("track.view.moving"), res.Message, L.T("common.ok"));
        if (res.Ok) await Navigation.PopAsync();
    }

    private async Task DeleteAsync()
    {
        if (!await DisplayAlert(L.T("track.view.delete_title"), L.T("track.local.delete_body"),
                L.T("track.view.act_delete"), L.T("common.cancel"))) return;
        SetBusy(true);
        // On a failed delete, an error is shown and the page stays open.
        try { await _store.DeleteRideByLocalIdAsync(_rideId); }
        catch (Exception ex) { _ = ex; SetBusy(false); await DisplayAlert(L.T("track.deleting"), L.T("track.view.delete_failed"), L.T("common.ok")); return; }
        SetBusy(false);
        // Назад к списку треков.
        await Navigation.PopAsync();
    }

    private async Task OpenEditorAsync()
    {
        // Too few points is reported in the status line rather than an alert.
        if (_rawLocal.Count < 2)
        {
            StatusLabel.Text = L.T("track.local.few_to_edit");
            return;
        }
        var pts = _rawLocal.Select(p => new RidePointDto(p.Seq, p.Lat, p.Lon, p.SpeedKmh, p.AccuracyM, p.TsUtc, null, p.Marker)).ToList();
        var baseUrl = "https://tracks.example/api";
        try { var s = (IPlatformApplication.Current?.Services)?.GetService<RemoteConfig>()?.Current.ApiBaseUrl; if (!string.IsNullOrWhiteSpace(s)) baseUrl = s!; } catch { }
        // The editor gets a local edit target bound to this store and ride id, so edits go back to
        // the local cache.
        await Nav.Push(Navigation, new TrackEditPage(_title, pts, new LocalEditTarget(_store, _rideId), baseUrl), true);
        // Points and figures are reloaded after Nav.Push returns, so the page reflects any edits.
        await LoadAsync();
    }
}
