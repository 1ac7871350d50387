/*
 * Shows one server-stored ride on a map with its summary figures, and offers a menu of actions on
 * it: renaming, trimming, editing, sharing, publishing, exporting, moving to the device and
 * deleting. The constructor mounts a lazily created map engine. Each time the page appears it
 * loads the ride's points and then its details from the API. The loaded points are kept in two
 * index-aligned lists: the raw DTOs, which are sent back to the server, exported or handed to
 * navigation, and map points, which are drawn. Trim mode reuses the same polyline id to draw a
 * shortened preview, and the full track is redrawn when trim mode ends.
 */
using EucAppProject.Mobile.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

public partial class TrackViewPage : ContentPage
{
    /// <summary>
    /// Every network call in the page goes through this client, and each call is keyed by _ride.Id.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// List-level summary the page was opened with; it supplies the id, the start time and a
    /// fallback distance when details cannot be loaded.
    /// </summary>
    private readonly RideSummaryDto _ride;
    private readonly IMapEngine _map;

    /// <summary>
    /// Fixed ids let AddOrUpdate calls replace the same line and markers on redraw instead of
    /// stacking duplicates.
    /// </summary>
    private const string TrackLineId = "view-track";
    private const string StartMarkerId = "view-start";
    private const string FinishMarkerId = "view-finish";
    /// <summary>
    /// Present only while trimming; ExitTrimMode and a successful trim remove it.
    /// </summary>
    private const string CutMarkerId = "view-cut";

    /// <summary>
    /// Reassigned by OnToggleThemeClicked from MapThemeStore.Next().
    /// </summary>
    private MapTheme _theme = MapThemeStore.Current;
    /// <summary>
    /// Drawn coordinates; always the same length and order as _rawPoints, because both are built
    /// together in LoadTrackAsync and cut together by Take(keep) after a trim.
    /// </summary>
    private List<GeoPoint> _points = new();
    private List<RidePointDto> _rawPoints = new();

    /// <summary>
    /// Changes how the theme redraw, the back button and slider events behave.
    /// </summary>
    private bool _trimMode;

    /// <summary>
    /// Title sent to the server, to prompts, exports and navigation; it holds the hard-coded
    /// fallback when the ride has no title, while the label shows ShownTitle.
    /// </summary>
    private string _currentTitle;
    /// <summary>
    /// Cleared only after a successful rename.
    /// </summary>
    private bool _titleDefault;
    // отображаемое имя: если имя пользователя не задано — локализованное
    // «Поездка» (tab.tracks.ride_default), иначе оно само
    private string ShownTitle => _titleDefault ? L.T("tab.tracks.ride_default") : _currentTitle;

    public TrackViewPage(ApiClient api, RideSummaryDto ride)
    {
        InitializeComponent();
        // Icon placed into the fit-track button host.
        LineIcon.Into(FitIconHost, "auto_fit", "Accent", 24);

	        _api = api;
        _ride = ride;
        _titleDefault = string.IsNullOrWhiteSpace(ride.Title);
        // A blank or whitespace-only title counts as untitled.
        _currentTitle = _titleDefault ? "Поездка" : ride.Title;
        TitleLabel.Text = ShownTitle;
        // Unfinished rides get the "recording" date format.
        DateLabel.Text = ride.IsFinished
            ? FormatDateLocal(ride.StartedAt)
            : L.F("track.view.date_rec", FormatDateLocal(ride.StartedAt));

        // MapHost — ContentView; движок не создаётся в конструкторе:
        // фабрика передаётся в MapMount.Attach и вызывается им лениво.
        var baseUrl = _api.BaseUrl ?? "https://tracks.example/api";
        // Falls back to a no-op runtime when no platform service container or registration is
        // available.
        var webRuntime = IPlatformApplication.Current?
            .Services.GetService<IWebViewRuntime>() ?? new WebViewRuntimeNoop();
        // The factory receives a base URL that is captured at construction time.
        _map = MapMount.Attach(MapHost, () => MapEngineFactory.Create(baseUrl), webRuntime);
    }

    protected override async void OnAppearing()
    {
        // Runs on every appearance, so returning from the editor or another page reloads the
        // points and details.
        base.OnAppearing();
        // масштаб подписей на карте из настроек
        try { _map.SetMapTextScale(RecordingSettings.MapTextScale); } catch { }
        // Waits 300 ms on a background task and then wakes the map on the UI thread; this is not
        // awaited, so loading starts without waiting for it.
        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            MainThread.BeginInvokeOnMainThread(() => _map.WakeMap());
        });
        // Errors are caught inside the API calls, which matters in an async void handler where an
        // escaping exception could not be observed by a caller.
        await LoadTrackAsync();
    }

    private async Task LoadTrackAsync()
    {
        SetBusy(true);
        StatusLabel.Text = L.T("track.view.loading");

        // A null result means failure, whether the call threw or returned null; an empty list
        // means the ride has no points.
        List<RidePointDto>? pts;
        try { pts = await _api.GetRidePointsAsync(_ride.Id); }
        catch (Exception) { pts = null; }

        if (pts == null)
        {
            SetBusy(false);
            StatusLabel.Text = L.T("track.view.load_failed");
            return;
        }

        if (pts.Count == 0)
        {
            SetBusy(false);
            StatusLabel.Text = L.T("track.view.no_points");
            // но детали (дистанция/время) всё же загрузим
            await LoadDetailAsync();
            return;
        }

        // Both lists are replaced together so that index i refers to the same point in each.
        _rawPoints = pts;
        _points = pts.Select(p => new GeoPoint(p.Lat, p.Lon, p.GapReason, p.Confidence)).ToList();

        DrawTrackOnMap();
        SetBusy(false);
        StatusLabel.Text = L.F("track.points", _points.Count);

        await LoadDetailAsync();
    }

    // ----- карта -----

    private void DrawTrackOnMap()
    {
        // With exactly one point, only the start marker is drawn and the camera is fitted to it.
        if (_points.Count == 0) return;

        if (_points.Count >= 2)
            _map.AddOrUpdatePolyline(new MapPolyline(TrackLineId, _points, IsAccent: true));
        _map.AddOrUpdateMarker(new MapMarker(StartMarkerId, _points[0], MarkerKind.Start, L.T("map.start")));
        if (_points.Count >= 2)
        {
            _map.AddOrUpdateMarker(new MapMarker(FinishMarkerId, _points[^1], MarkerKind.Finish, L.T("map.finish")));
            // Per-point labels use the raw index in the id (for example "tmk:5"), so a redraw
            // updates the same markers instead of adding new ones.
            for (int i = 0; i < _rawPoints.Count; i++)
            {
                var m = _rawPoints[i].Marker;
                if (!string.IsNullOrEmpty(m))
                    _map.AddOrUpdateMarker(new MapMarker($"tmk:{i}",
                        new GeoPoint(_rawPoints[i].Lat, _rawPoints[i].Lon),
                        TrackMarkerVisuals.KindFor(m),
                        TrackMarkers.NameOf(m, L.Book)));
            }
        }

        // Fits center and zoom to all points; the camera call is fire-and-forget and is not
        // animated on load.
        var (center, zoom) = CameraFit.Fit(_points);
        _ = _map.SetCameraAsync(new CameraPosition(center, zoom), animated: false);
    }

    /// <summary>
    /// Same fit as the initial draw, but animated, and ignored while no points are loaded.
    /// </summary>
    private void OnFitTrackClicked(object? sender, EventArgs e)
    {
        if (_points.Count == 0) return;
        var (center, zoom) = CameraFit.Fit(_points);
        _ = _map.SetCameraAsync(new CameraPosition(center, zoom), animated: true);
    }

    // ----- детали: расстояние/время/скорости из GetRideAsync -----

    private async Task LoadDetailAsync()
    {
        // Null here covers both a thrown exception and an absent response.
        RideDetailDto? detail;
        try { detail = await _api.GetRideAsync(_ride.Id); }
        catch (Exception) { detail = null; }

        if (detail == null)
        {
            // Without details, only the distance from the list summary is available; the other
            // figures show a dash.
            DistLabel.Text = ScreenUnits.Km(_ride.DistanceKm); // сохраняем km из списка
            DurLabel.Text = "—";
            AvgLabel.Text = "—";
            MaxLabel.Text = "—";
            return;
        }

        DistLabel.Text = ScreenUnits.Km(detail.DistanceKm);
        DurLabel.Text = FormatDuration(detail.DurationS);
        // Speeds are nullable; a missing value shows a dash, and speeds are formatted with no
        // decimals.
        AvgLabel.Text = detail.AvgSpeed is float a ? ScreenUnits.Kmh(a, "F0") : "—";
        MaxLabel.Text = detail.MaxSpeed is float m ? ScreenUnits.Kmh(m, "F0") : "—";
    }

    // ----- тема карты -----

    private void OnToggleThemeClicked(object? sender, EventArgs e)
    {
        // Advances to the next stored theme, and the page keeps it for later reads.
        _theme = MapThemeStore.Next();
	        // Failure to set the glyph is ignored so that the theme is still applied to the map.
	        try { ThemeButton.Text = MapThemeStore.Glyph(_theme); } catch { }
        _map.SetTheme(_theme);
        // Карта перезагружается — дорисуем линию/маркеры после смены темы.
        _ = Task.Run(async () =>
        {
	            // The 350 ms delay gives the map time to reload after the theme change before
	            // shapes are re-added on the UI thread.
	            await Task.Delay(350);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Во время обрезки перерисовываем превью, а не полный трек.
                if (_trimMode)
                    UpdateTrimPreview((int)Math.Round(TrimSlider.Value));
                else
                    DrawTrackOnMap();
            });
        });
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        // While trimming, back cancels the trim and restores the full track instead of leaving the
        // page.
        if (_trimMode)
        {
            ExitTrimMode(redrawFull: true);
            return;
        }
        await Navigation.PopAsync();
    }

    /// <summary>Поехать по треку: запускает навигацию вдоль точек поездки.</summary>
    private async Task RideAlongAsync()
    {
        // Navigation needs at least two points to form a route.
        if (_rawPoints.Count < 2)
        {
            await DisplayAlert(L.T("tab.tracks.navigation"), L.T("track.view.few_points"), L.T("common.ok"));
            return;
        }
        // A default base URL is used unless the remote config provides a non-blank one; any error
        // while reading the config keeps the default.
        var apiBase = "https://tracks.example/api";
        try
        {
            var cfg = IPlatformApplication.Current?
                .Services.GetService<RemoteConfig>();
            if (cfg?.Current.ApiBaseUrl is { } u && !string.IsNullOrWhiteSpace(u))
                apiBase = u;
        }
        catch { }
        // ToList hands navigation its own list, so later trims on this page do not change the
        // route being followed; the ride is identified as a server ride only.
        await NavigationSession.StartAsync(
            this, Navigation, _currentTitle,
            _rawPoints.ToList(), apiBase, localRideId: null, serverRideId: _ride.Id);
    }

    /// <summary>
    /// The menu is rebuilt on every tap, so the available actions reflect the current point counts,
    /// including counts after a trim.
    /// </summary>
    private async void OnMenuClicked(object? sender, EventArgs e)
    {
        // Trimming needs at least three points so that one can be removed while two remain; the
        // editor shares this condition.
        bool canTrim = _rawPoints.Count >= 3;
        bool canShare = _points.Count >= 2;

        var actions = new List<string>();
        string aRide = L.T("track.view.act_ride"), aRename = L.T("track.view.act_rename"), aEdit = L.T("track.view.act_edit"),
               aTrim = L.T("track.view.act_trim"), aShare = L.T("track.view.act_share"), aUnshare = L.T("track.view.act_unshare"),
               aSubmit = L.T("track.view.act_submit"), aExport = L.T("track.view.act_export"), aMove = L.T("track.view.act_move"),
               aDelete = L.T("track.view.act_delete");
        if (_rawPoints.Count >= 2) actions.Add(aRide);
        actions.Add(aRename);
        if (canTrim) { actions.Add(aEdit); actions.Add(aTrim); }
        if (canShare) actions.Add(aShare);
        actions.Add(aUnshare);
        if (_rawPoints.Count >= 2) actions.Add(aSubmit);
        if (_points.Count >= 2) actions.Add(aExport);
        actions.Add(aMove);
        actions.Add(aDelete);

        // The choice is matched against the localized labels; cancel or dismissal returns a value
        // that matches none of them, so nothing happens.
        var choice = await DisplayActionSheet(ShownTitle, L.T("common.cancel"), null, actions.ToArray());

        // Ride-along returns early because it is handled before the else-if chain.
        if (choice == aRide) { await RideAlongAsync(); return; }
        if (choice == aRename) await RenameAsync();
        else if (choice == aEdit) await OpenEditorAsync();
        else if (choice == aTrim) EnterTrimMode();
        else if (choice == aShare) await ShareAsync();
        else if (choice == aUnshare) await UnshareAsync();
        else if (choice == aSubmit) await SubmitToMapAsync();
        else if (choice == aExport) await ExportAsync();
        else if (choice == aMove) await MoveToDeviceAsync();
        else if (choice == aDelete) await DeleteAsync();
    }

    /// <summary>Отправить трек с метками и описанием на общую карту.</summary>
    private async Task SubmitToMapAsync()
    {
        // Publishing needs at least two points to form a track.
        if (_rawPoints.Count < 2)
        {
            await DisplayAlert(L.T("track.view.publish"), L.T("track.view.few_points"), L.T("common.ok"));
            return;
        }

        var title = await DisplayPromptAsync(L.T("track.view.act_submit"), L.T("track.view.submit_name"),
            L.T("common.send"), L.T("common.cancel"), null, maxLength: 80, initialValue: _currentTitle);
        // Null means the prompt was cancelled; a title shorter than two characters after trimming
        // is rejected.
        if (title == null) return;
        title = title.Trim();
        if (title.Length < 2) { await DisplayAlert(L.T("track.view.publish"), L.T("track.view.name_short"), L.T("common.ok")); return; }

        // The cancel button of this prompt is "skip", so descr can be null and is sent as it is.
        var descr = await DisplayPromptAsync(L.T("track.view.descr_title"),
            L.T("track.view.descr_body"),
            L.T("common.send"), L.T("track.view.skip"), null, maxLength: 500, initialValue: "");

        // Only raw points carry marker strings, so the count is taken over _rawPoints.
        if (_rawPoints.Count(p => !string.IsNullOrEmpty(p.Marker)) == 0)
        {
            // Метки не расставлены — спросить, не потерять разметку молча.
            if (!await DisplayAlert(L.T("track.view.publish"), L.T("track.view.no_markers"), L.T("common.send"), L.T("common.cancel")))
                return;
        }

        // Sends every loaded point with its gap reason and marker, linked to the source ride.
        var src = _rawPoints.Select(p => new MapTrackPointDto(p.Lat, p.Lon, p.GapReason, p.Marker)).ToList();
        var res = await _api.SubmitMapTrackAsync(new MapTrackSubmitRequest(title, descr, src, SourceRideId: _ride.Id));
        // A null response is treated as a failed submission.
        if (res == null)
        {
            await DisplayAlert(L.T("track.view.publish"), L.T("track.view.submit_failed"), L.T("common.ok"));
            return;
        }
        await DisplayAlert(L.T("track.view.publish"), L.T("track.view.submitted"), L.T("common.ok"));
    }

    /// <summary>Экспорт трека в GPX/KML: пользователь сам выбирает
    /// формат и адресат — сохранить в файл или отправить. Сеть не нужна:
    /// точки уже загружены при открытии карточки.</summary>
    private async Task ExportAsync()
    {
        // Nothing to write without points; the format sheet follows.
        if (_rawPoints.Count == 0)
        {
            await DisplayAlert(L.T("track.view.export"), L.T("track.view.no_points"), L.T("common.ok"));
            return;
        }
        var fmtChoice = await DisplayActionSheet(L.T("track.view.export_format"), L.T("common.cancel"), null,
            new[] { "GPX", "KML" });
        TrackIO.Format fmt;
        // Any other result, including cancel, aborts the export.
        if (fmtChoice == "GPX") fmt = TrackIO.Format.Gpx;
        else if (fmtChoice == "KML") fmt = TrackIO.Format.Kml;
        else return;

        // The server DTOs are mapped onto the local point type that TrackIO writes.
        var pts = _rawPoints.Select(p => new LocalPoint
        {
            Seq = p.Seq,
            Lat = p.Lat,
            Lon = p.Lon,
            TsUtc = p.Ts,
            SpeedKmh = p.Speed,
            AccuracyM = p.Accuracy,
        }).ToList();

        // Сохранить в файл — если есть системный сейвер; иначе (и по выбору)
        // отправляем через системный диалог «Поделиться».
        var saver = IPlatformApplication.Current?
            .Services.GetService<IFileSaver>();
        // The two labels are compared against the user's choice below.
        var howSave = L.T("track.view.export_save");
        var howShare = L.T("track.view.export_share");
        string? how;
        // When no saver is registered or it is unsupported, the page skips the question and shares
        // directly.
        if (saver?.IsSupported == true)
        {
            how = await DisplayActionSheet(L.T("track.view.export"), L.T("common.cancel"), null, howSave, howShare);
        }
        else
        {
            how = howShare;
        }
        // A null result or cancel stops the export before the busy indicator is shown.
        if (how == null || how == L.T("common.cancel")) return;

        SetBusy(true);
        // Старт — из точек, запасной — момент записи.
        var firstTs = pts.Count > 0 ? pts[0].TsUtc : _ride.StartedAt;
        (bool ok, string msg) res;
        // Saving requires both the save choice and a saver; every other case shares.
        if (how == howSave && saver != null)
            res = await TrackIO.SaveToFileAsync(saver, fmt, _currentTitle, pts, firstTs);
        else
            res = await TrackIO.ExportAndShareAsync(fmt, _currentTitle, pts, firstTs);
        SetBusy(false);
        // An empty message shows no alert.
        if (!string.IsNullOrEmpty(res.msg))
            await DisplayAlert(L.T("track.view.export"), res.msg, L.T("common.ok"));
    }

    private async Task MoveToDeviceAsync()
    {
        if (!await DisplayAlert(L.T("track.view.move_title"),
                L.T("track.view.move_body"),
                L.T("track.view.move"), L.T("common.cancel")))
            return;

        // The local store is resolved from the app's services; without it, the move cannot run.
        var store = IPlatformApplication.Current?
            .Services.GetService<LocalTrackStore>();
        if (store == null)
        {
            await DisplayAlert(L.T("track.view.moving"), L.T("track.new.no_store"), L.T("common.ok"));
            return;
        }

        var mover = new TrackMover(store, _api);
        SetBusy(true);
        StatusLabel.Text = L.T("track.view.moving_now");
        // Moves the ride using its id, current title and start time.
        var res = await mover.MoveCloudToLocalAsync(_ride.Id, _currentTitle, _ride.StartedAt);
        SetBusy(false);
        // Cleared whether or not the move succeeded; the result message is shown in the alert.
        StatusLabel.Text = "";

        await DisplayAlert(L.T("track.view.moving"), res.Message, L.T("common.ok"));
        if (res.Ok)
        {
            // Облачной карточки больше нет — возвращаемся в список.
            await Navigation.PopAsync();
        }
    }

    // Публичная ссылка на поездку.
    // Сервер вернул токен — шарим URL через системный Share; если шеринг
    // недоступен — просто показываем ссылку.
    private async Task ShareAsync()
    {
        // The status text stays visible until the outcome is known.
        SetBusy(true);
        StatusLabel.Text = L.T("track.view.link_prep");

    ShareLinkResponse? link;
    try { link = await _api.ShareRideAsync(_ride.Id); }
    catch (Exception) { link = null; }

        SetBusy(false);

        // A missing or blank token is treated as failure, just like an exception.
        if (link == null || string.IsNullOrWhiteSpace(link.Token))
    {
        StatusLabel.Text = "";
            await DisplayAlert(L.T("track.view.export_share"), L.T("track.view.link_failed"), L.T("common.ok"));
        return;
    }

        StatusLabel.Text = "";
    // The public URL is built from the returned token.
    var url = ApiClient.PublicTrackUrl(link.Token);
    // The title line is prepended only when a title is set; otherwise only the URL is shared.
    var text = string.IsNullOrWhiteSpace(_currentTitle) ? url : $"{_currentTitle}\n{url}";
        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = L.T("track.view.share_title"),
                Subject = _currentTitle,
                Text = text,
                Uri = url
            });
        }
        catch (Exception ex)
        {
            // Системный Share мог быть недоступен на этой платформе — тогда
            // просто показываем ссылку, чтобы пользователь скопировал её руками.
            _ = ex;
            // Shows the bare URL as a fallback.
            await DisplayAlert(L.T("track.view.link_title"), url, L.T("common.ok"));
        }
    }

    // Отозвать публичную ссылку на поездку.
    private async Task UnshareAsync()
    {
        // Revoking only happens after confirmation.
        if (!await DisplayAlert(L.T("track.view.act_unshare"),
                L.T("track.view.unshare_body"),
                L.T("track.view.unshare"), L.T("common.cancel")))
            return;

        SetBusy(true);
        bool ok;
        // A thrown exception counts as failure, and the user sees the same alert as for a false
        // result.
        try { ok = await _api.UnshareRideAsync(_ride.Id); }
        catch (Exception) { ok = false; }
        SetBusy(false);

        await DisplayAlert(L.T("track.view.link"),
            ok ? L.T("track.view.unshared") : L.T("track.view.unshare_failed"),
            L.T("common.ok"));
    }

    private async Task OpenEditorAsync()
    {
        // This guard is looser than the menu's condition of three or more points.
        if (_rawPoints.Count < 2) return;
        var target = new Services.ServerEditTarget(_api, _ride.Id);
        var baseUrl = _api.BaseUrl ?? "https://tracks.example/api";
        // The editor receives the live _rawPoints list together with a server edit target for this
        // ride.
        await Nav.Push(Navigation, new TrackEditPage(_currentTitle, _rawPoints, target, baseUrl), runStart: true);
        // После возврата перечитать трек с сервера — там уже применённые правки.
        await LoadTrackAsync();
    }

    private async Task RenameAsync()
    {
        // The prompt starts with the stored title, which for an untitled ride is the fallback text
        // rather than the localized one.
        var newTitle = await DisplayPromptAsync(L.T("track.view.rename_title"),
            L.T("track.view.rename_body"),
            L.T("common.save"), L.T("common.cancel"),
            placeholder: L.T("track.view.rename_placeholder"),
            maxLength: 80,
            keyboard: Keyboard.Text,
            initialValue: _currentTitle);
        // Null means cancelled; an empty title after trimming is rejected with an alert.
        if (newTitle == null) return;

        newTitle = newTitle.Trim();
        if (newTitle.Length == 0)
        {
            await DisplayAlert(L.T("track.view.renaming"), L.T("track.view.name_empty"), L.T("common.ok"));
            return;
        }
        // An unchanged title does not trigger a request.
        if (newTitle == _currentTitle) return;

        SetBusy(true);
        bool ok;
        try { ok = await _api.RenameRideAsync(_ride.Id, newTitle); }
        catch (Exception) { ok = false; }
        SetBusy(false);

        if (!ok)
        {
            await DisplayAlert(L.T("track.view.renaming"), L.T("track.view.rename_failed"), L.T("common.ok"));
            return;
        }

        // Local state is updated only after the server confirms the rename.
        _currentTitle = newTitle;
        _titleDefault = false;
        TitleLabel.Text = newTitle;
    }

    private async Task DeleteAsync()
    {
        // The confirmation shows the displayed title, so untitled rides appear under the localized
        // name.
        if (!await DisplayAlert(L.T("track.view.delete_title"),
                L.F("track.view.delete_body", ShownTitle),
                L.T("track.view.act_delete"), L.T("common.cancel")))
            return;

        SetBusy(true);
        bool ok;
        try { ok = await _api.DeleteRideAsync(_ride.Id); }
        catch (Exception) { ok = false; }
        SetBusy(false);

        if (!ok)
        {
            await DisplayAlert(L.T("track.deleting"), L.T("track.view.delete_failed"), L.T("common.ok"));
            return;
        }

        // Leaves the page only after a confirmed delete.
        await Navigation.PopAsync();
    }

    // ----- обрезка трека (trim) -----

    private void EnterTrimMode()
    {
        // Requires at least three points so the slider range 2..Count has at least one position
        // that removes points.
        if (_rawPoints.Count < 3) return;
        _trimMode = true;
        MetricsPanel.IsVisible = false;
        TrimPanel.IsVisible = true;

        // A minimum of 2 keeps the preview a line. For example, with 10 points the slider runs
        // from 2 to 10 and starts at 10.
        TrimSlider.Minimum = 2;
        TrimSlider.Maximum = _rawPoints.Count;
        TrimSlider.Value = _rawPoints.Count; // по умолчанию — весь трек, обрезки нет
        UpdateTrimPreview(_rawPoints.Count);
    }

    private void OnTrimSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        // Ignores value changes made while not trimming.
        if (!_trimMode) return;
        // Rounds and clamps to whole points, so a value of 7.6 keeps 8 points.
        var v = (int)Math.Round(e.NewValue);
        v = Math.Clamp(v, 2, _rawPoints.Count);
        UpdateTrimPreview(v);
    }

    // Предпросмотр: рисуем только первые `keep` точек + маркер «обрезка» в
    // позиции последней из них. Перерисовываются линия и маркер; старт
    // не двигаем — это всегда первая точка.
    private void UpdateTrimPreview(int keep)
    {
        // Clamped again because the theme handler passes the raw slider value.
        keep = Math.Clamp(keep, 2, _rawPoints.Count);
        // The slice reuses the full-track polyline id, so it replaces the drawn line instead of
        // adding a second one.
        var slice = _points.Take(keep).ToList();

        _map.AddOrUpdatePolyline(new MapPolyline(TrackLineId, slice, IsAccent: true));
        var cutPoint = slice[^1];
        // The cut marker uses the finish style at the last kept point.
        _map.AddOrUpdateMarker(new MapMarker(CutMarkerId, cutPoint, MarkerKind.Finish, L.T("map.cut")));

        // For example, with 10 points and keep 8, removed is 2 and the label shows the kept and
        // total counts and the preview length.
        var removed = _rawPoints.Count - keep;
        var polyKm = PolylineKm(slice);
        TrimInfoLabel.Text = removed == 0
            ? L.F("track.view.keep_all", L.N("track.points.n", keep))
            : L.F("track.view.keep_part", keep, _rawPoints.Count, removed, ScreenUnits.Km(polyKm));

        // Applying is disabled (and dimmed) while nothing would be removed.
        TrimApplyButton.IsEnabled = removed > 0;
        TrimApplyButton.Opacity = removed > 0 ? 1.0 : 0.5;
    }

    private void OnTrimCancelClicked(object? sender, EventArgs e)
    {
        ExitTrimMode(redrawFull: true);
    }

    private async void OnTrimApplyClicked(object? sender, EventArgs e)
    {
        // The value is recomputed from the slider, not from the last preview.
        var keep = Math.Clamp((int)Math.Round(TrimSlider.Value), 2, _rawPoints.Count);
        var remove = _rawPoints.Count - keep;
        // Nothing to do when the slider is at its maximum.
        if (remove <= 0) return;

        // Серверу передаём seq первой отбрасываемой точки.
        var fromSeq = _rawPoints[keep].Seq;

        // Asks for confirmation, stating how many points will be dropped.
        if (!await DisplayAlert(L.T("track.view.act_trim"),
                L.F("track.view.trim_body", L.N("track.points.n", remove)),
                L.T("track.view.trim"), L.T("common.cancel")))
            return;

        SetBusy(true);
        TrimInfoLabel.Text = L.T("track.view.trimming");

        // Null means the call failed or threw; the lists and the map stay untouched.
        int? newCount;
        try { newCount = await _api.TrimRidePointsAsync(_ride.Id, fromSeq); }
        catch (Exception) { newCount = null; }
        SetBusy(false);

        if (newCount == null)
        {
            await DisplayAlert(L.T("track.view.trim_short"), L.T("track.view.trim_failed"), L.T("common.ok"));
            // Trim mode stays open so the user can retry or cancel.
            TrimInfoLabel.Text = L.T("track.view.trim_title");
            return;
        }

        // Применяем локально без повторной загрузки точек с сервера.
        _rawPoints = _rawPoints.Take(keep).ToList();
        // Truncating both lists keeps them aligned. For example, keep 8 of 10 leaves indexes 0 to
        // 7 and drops the two points starting at the sequence sent.
        _points = _points.Take(keep).ToList();

        // The full redraw then uses the shortened lists.
        _map.RemoveMarker(CutMarkerId);
        ExitTrimMode(redrawFull: true);
        // newCount is the number the server deleted; the label tells how many points remain.
        StatusLabel.Text = L.F("track.view.trimmed", L.N("track.points.n", _rawPoints.Count));
        // Refreshes the distance and speed figures from the server after the trim.
        await LoadDetailAsync();
    }

    /// <summary>
    /// Restores the metrics panel and clears the cut marker; redrawFull replaces the preview line
    /// with the full current track.
    /// </summary>
    private void ExitTrimMode(bool redrawFull)
    {
        _trimMode = false;
        TrimPanel.IsVisible = false;
        MetricsPanel.IsVisible = true;
        _map.RemoveMarker(CutMarkerId);
        if (redrawFull) DrawTrackOnMap();
    }

    // Длина линии по формуле гаверсинусов — только для предпросмотра
    // «сколько км после обрезки»; может не совпасть с тем, что потом
    // покажет сервер.
    private static double PolylineKm(IReadOnlyList<GeoPoint> pts)
    {
        // Zero or one point has no length.
        if (pts.Count < 2) return 0;
        double total = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            // Haversine formula: degree differences are converted to radians, then h is the
            // squared half-chord of the central angle.
            double dLat = (b.Lat - a.Lat) * Math.PI / 180.0;
            double dLon = (b.Lon - a.Lon) * Math.PI / 180.0;
            double lat1 = a.Lat * Math.PI / 180.0;
            double lat2 = b.Lat * Math.PI / 180.0;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Earth radius is 6371 km; Min(1, ...) keeps rounding from pushing Asin's argument
            // above 1. For example, one degree of latitude gives about 111.2 km.
            total += 6371.0 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }
        return total;
    }

    private static string FormatDuration(int seconds)
    {
        // Zero or negative durations show a dash.
        if (seconds <= 0) return "—";
        var ts = TimeSpan.FromSeconds(seconds);
        // Total hours are truncated, so 3725 s gives 1 h 2 min and 90000 s gives 25 h; 90 s gives
        // 1 min, and 45 s gives 45 s.
        if (ts.TotalHours >= 1) return L.F("track.dur.hm", (int)ts.TotalHours, ts.Minutes);
        if (ts.TotalMinutes >= 1) return L.F("track.dur.m", ts.Minutes);
        return L.F("track.dur.s", ts.Seconds);
    }

    private static string FormatDateLocal(DateTime utc)
    {
        // Unspecified and Local kinds are relabelled as UTC without shifting the clock value, then
        // converted to device local time.
        var u = utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var local = u.ToLocalTime();
        // Formats the date as day.month.year with a 24-hour time.
        return local.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Visibility and spinning are toggled together; no other controls are disabled while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }
}
