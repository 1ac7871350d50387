/*
 * A map screen that mounts a map engine and connects it to a ride recorder, a land-capture runner,
 * live-rider polling, user point creation and persisted layer switches. The constructor attaches
 * the engine and subscribes to engine and capture events once. OnAppearing re-subscribes to
 * recorder and static events, picks the start camera, redraws any running capture, starts a
 * three-second live poll and catches up with a recording already under way. OnDisappearing
 * detaches capture, stops polling and drops the static subscriptions. Events from the recorder and
 * runner are marshalled to the main thread before they touch views, and counters of drawn polyline
 * ids let later redraws remove exactly what earlier ones added.
 */
using Microsoft.Maui.Controls.Shapes;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Helpers;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using PermissionStatus = Microsoft.Maui.ApplicationModel.PermissionStatus;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace EucAppProject.Mobile.Pages;

public partial class MapTestPage : ContentPage
{
    readonly ApiClient _api;
    readonly RemoteConfig _config;
    readonly TrackRecorder _recorder;
    /// <summary>
    /// Last limit info from the recorder's LimitReached event. OnStartClicked clears it before each
    /// start attempt and reads it after a failed start.
    /// </summary>
    RideLimitInfo? _lastLimitHit;
    /// <summary>
    /// Set by the LimitReached handler. After a failed start it tells OnStartClicked to offer the
    /// limit dialog instead of the generic failure text.
    /// </summary>
    bool _limitWasHit;
    readonly IBatteryOptimization _battery;
    /// <summary>
    /// Preference key that MaybePromptBatteryFirstTimeAsync sets before the first battery dialog,
    /// so the automatic prompt shows only while this key is unset.
    /// </summary>
    const string PrefBatteryPrompted = "rec_battery_prompted";
    /// <summary>
    /// Declared nullable but assigned in the constructor from MapMount.Attach. Later code
    /// dereferences it with the null-forgiving operator.
    /// </summary>
    readonly IMapEngine? _map;

    /// <summary>
    /// Artifact layer. OnAppearing and OnDisappearing call Appear and Disappear on it, and it
    /// redraws when the stones layer is switched.
    /// </summary>
    ArtifactMapLayer? _art;

    MapTheme _theme = MapThemeStore.Current;
    /// <summary>
    /// Points of the current recording, drawn as the ActiveTrackId polyline. Filled by the server
    /// catch-up in SyncWithRecorderAsync and by OnPointAccepted, and cleared when a new recording
    /// starts.
    /// </summary>
    readonly List<GeoPoint> _activeTrack = new();
    const string ActiveTrackId = "active-ride";
    /// <summary>
    /// Highest ride point sequence already held in _activeTrack. -1 means none. It is passed to
    /// GetRidePointsAsync on catch-up and raised as points arrive.
    /// </summary>
    int _drawnMaxSeq = -1;
    /// <summary>
    /// Runtime auto-fit flag. A manual zoom during recording can turn it off without writing the
    /// setting, and SyncAutoScaleAfterRecording restores it from the setting once recording ends.
    /// </summary>
    bool _autoScale = RecordingSettings.AutoScaleWhileRecording;

    /// <summary>
    /// Guard raised while code sets a switch's IsToggled itself. The Toggled handlers return early
    /// while it is set, so a programmatic change is not written back to preferences or echoed in
    /// the hint label.
    /// </summary>
    bool _seedInitializing;

    /// <summary>
    /// Each seed flag starts from its persisted value. The key string is the same one used by the
    /// chip ClassId, IsSeedKindOn and SeedPrefSet.
    /// </summary>
    bool _seedLines = SeedPref("lines");
    bool _seedChargerEv = SeedPref("charger_ev");
    bool _seedBikeShop = SeedPref("bike_shop");
    bool _seedBikeRepair = SeedPref("bike_repair");
    bool _seedSkatepark = SeedPref("skatepark");
    bool _seedWater = SeedPref("water");
    bool _seedToilet = SeedPref("toilet");
    bool _seedDanger = SeedPref("danger");
    bool _seedOther = SeedPref("other");

    /// <summary>
    /// Whether the capture layer and its card are shown. It comes from preferences and is forced on
    /// by SyncWithCapture when a capture is already running.
    /// </summary>
    bool _captureOn = MapLayerPrefs.Capture();
    /// <summary>
    /// Actions bound to the two capture card buttons. ApplyCaptureCard rewrites both on each call,
    /// and the first one defaults to Start until the card is built.
    /// </summary>
    CaptureCardAction _capFirst = CaptureCardAction.Start;
    CaptureCardAction _capSecond;
    /// <summary>
    /// End of a five-second window after a successful Start during which the card counts as running
    /// even before IsRunning reports true. MinValue means no window.
    /// </summary>
    DateTime _capStartUntil = DateTime.MinValue;
    /// <summary>
    /// Own land area in square metres from GetCaptureMeAsync. It is null when signed out, when the
    /// reply is missing or before the first fetch.
    /// </summary>
    double? _landM2;
    /// <summary>
    /// Card kind whose colours were last applied. ApplyCaptureCard repaints colours and the icon
    /// only when the kind changes.
    /// </summary>
    CaptureCardKind? _capShown;

    const string CaptureStartMarkerId = "cap-start";
    const string CaptureChordLineId = "cap-chord";
    /// <summary>
    /// Counts of current, past, bridge and wave trail polylines last drawn, plus the past-lines
    /// signature. They are fed back to CaptureTrailDraw.Plan so it can send only changes, and
    /// ClearCaptureContour uses them to know which ids to remove.
    /// </summary>
    int _capPieces;
    int _capPast;
    int _capBridges;
    int _capWaves;
    string _pastSig = "";
    /// <summary>
    /// Last view passed to DrawCaptureContour. KeepTrailAfterStop redraws it with no start point
    /// after capture stops.
    /// </summary>
    CaptureContour.View _lastView = CaptureContour.View.Empty;

    static bool SeedPref(string key) => MapLayerPrefs.Seed(key);

    static void SeedPrefSet(string key, bool v) => MapLayerPrefs.SetSeed(key, v);

    /// <summary>
    /// True between OnAppearing and OnDisappearing. Camera memory is recorded only while it is set,
    /// and FitLandAsync hands it to the fit rule to notice the page was left before the reply came.
    /// </summary>
    bool _shown;
    /// <summary>
    /// Guards FitLandAsync against overlapping runs. It is reset in its finally block.
    /// </summary>
    bool _fitInFlight;

    /// <summary>
    /// Backing field for SeedChips, built on first access.
    /// </summary>
    Border[] _seedChips;

    LineIcon _autoFitIcon;

    /// <summary>
    /// Live rider poll period in milliseconds. StartLiveDownlink also fires one tick immediately.
    /// </summary>
    const int LivePollMs = 3000;
    IDispatcherTimer? _liveTimer;
    /// <summary>
    /// Set while a live-nearby request is outstanding, so timer ticks during a slow reply are
    /// skipped instead of stacking requests.
    /// </summary>
    bool _livePollInFlight;

    bool _pinMode;
    LineIcon _pinIcon;

    CaptureRunner? _capture;

    /// <summary>
    /// Static camera request left by other screens. ApplyFocusRequest consumes it on the next
    /// appearing and then sets it back to null.
    /// </summary>
    public static (double Lat, double Lon, double Zoom)? FocusRequest;

    /// <summary>
    /// Static flag paired with FocusRequest. When set, the stones layer is switched on before the
    /// camera moves. It is reset when consumed.
    /// </summary>
    public static bool FocusStones;

    /// <summary>
    /// Blocks a second close-now flow while the dialogs of the first are still open.
    /// </summary>
    bool _closeBusy;

    /// <summary>
    /// Id prefixes for numbered close-target markers and lines. Numbers start at 1, and
    /// _closeTargetsShown records how many to remove.
    /// </summary>
    const string CloseTargetPin = "tgt-";
    const string CloseTargetLine = "tgt-line-";
    int _closeTargetsShown;

    /// <summary>
    /// Builds the page and wires engine, capture and recorder events. The order matters: icons come
    /// first because UpdateAutoScaleButton needs _autoFitIcon, and the filters are pushed last so
    /// the engine starts with the saved switch states.
    /// </summary>
    public MapTestPage(ApiClient api, RemoteConfig config, TrackRecorder recorder,
        IBatteryOptimization battery)
    {
        // SetupMapIcons creates _autoFitIcon, which UpdateAutoScaleButton colours later. Because
        // of the null-conditional call, that colouring would silently do nothing without this
        // step.
        InitializeComponent();
        SetupMapIcons();
        _api = api;

        _config = config;
        _battery = battery;
        Crumbs.SetPath(
            (L.T("tab.home"), async () => await Nav.GoHome(Navigation)),
            (L.T("tab.map"), null));
        _recorder = recorder;
        // Resolves the web view runtime from the service container, or uses a no-op runtime when
        // the container or service is unavailable.
        var webView = IPlatformApplication.Current?.Services.GetService<IWebViewRuntime>()
            ?? new WebViewRuntimeNoop();
        // The engine is created through a factory so it receives the configured API base URL. When
        // config has none, a fixed default base URL is used.
        _map = MapMount.Attach(
            MapHost,
            () => MapEngineFactory.Create(_config.Current.ApiBaseUrl ?? "https://rides.example/api"),
            webView);
        DiagLog.Write("map", $"engine: {MapEngineKind.MapLibreWeb}");
        _map.ShowSeed();
        _map.SeedPointTapped += OnSeedPointTapped;
        _map.UserTrackTapped += OnUserTrackTapped;
        _map.MapLongTapped += OnMapLongTapped;
        _capture = new CaptureRunner(_api);
        _capture.LoopProgress += OnCaptureLoopProgress;
        _capture.LoopCaptured += OnCaptureLoopCaptured;
        _capture.LoopRejected += OnCaptureLoopRejected;
        // Runner events can arrive off the UI thread, so each handler that touches views posts its
        // work to the main thread.
        _capture.StatusChanged += (_, t) => MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = L.F("map.capture.status", t));
        // On stop the start window is cleared and both card buttons are re-enabled, since a
        // debounce may still have them off. Then the card is drawn as not running, keep-screen-on
        // is released and the trail is kept on the map.
        _capture.Stopped += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            _capStartUntil = DateTime.MinValue;
            try { CaptureFirstButton.IsEnabled = true; CaptureSecondButton.IsEnabled = true; } catch { }
            ApplyCaptureCard(false);
            ApplyKeepScreenOn(false);
            KeepTrailAfterStop();
        });
        _capture.Pulse += (_, text) => MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusLabel.Text = L.F("map.capture.status", text);
            // The app voice speaks only when the runner does not speak itself. interrupt: true
            // lets a new pulse cut off the previous phrase.
            if (_capture is { SpeaksItself: false })
                VoiceOut.Speak("CAP", text, interrupt: true);
        });
        _capture.Diag += (_, text) => MainThread.BeginInvokeOnMainThread(() =>
        {
            CaptureDiagLabel.Text = text;
            CaptureDiagLabel.IsVisible = true;
        });
        // Location readings that were accepted, or rejected with reason "close", move the
        // own-location dot. Flash marks are drawn for every reading only when ShowFixFlashes is
        // on. Each map call runs on the main thread and ignores engine errors.
        _capture.FixReceived += (_, f) =>
        {
            if (f.Accepted || f.Reason == "close") MainThread.BeginInvokeOnMainThread(() =>
            {
                try { _map.SetMyLocation(new GeoPoint(f.Lat, f.Lon), null, CaptureSettings.GpsAllSources); } catch { }
            });
            if (!CaptureSettings.ShowFixFlashes) return;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try { _map.FlashFix(f.Lat, f.Lon, f.Accepted, f.Reason, f.What); } catch { }
            });
        };
        // async void, so it continues after the constructor returns. The capture layer and switch
        // are set once the user and clan lookups finish.
        InitCaptureAsync();
        _map.LiveRiderTapped += OnLiveRiderTapped;
        // The artifact layer gets lambdas rather than values. The first one creates the
        // rider-follow object on demand, the second returns it only if it already exists, and the
        // third writes status text.
        _art = new ArtifactMapLayer(_map, this,
            () => ToRider,
            () => _toRiderObj,
            t => StatusLabel.Text = t);
        _map.CameraChanged += OnCameraChangedRemember;
        _map.Restored += OnMapRestoredReturnCamera;
        _map.WriteToUserTapped += OnWriteToUserTapped;
        UpdateAutoScaleButton();
        // The handler only records the hit; OnStartClicked decides what to show.
        _recorder.LimitReached += (_, info) =>
        {
            _limitWasHit = true;
            _lastLimitHit = info;
        };
        // Switch states are loaded from preferences first, then the layers scroll height is
        // hooked, then the full filter set goes to the engine.
        InitSeedSwitches();
        HookLayersHeightLimit();
        PushSeedFilters();
    }

    /// <summary>Decide where the camera goes when the map appears, log the choice
    /// and act on it (fit the own land, return to a saved position).</summary>
    bool StartCamera(bool focusAsked)
    {
        try
        {
            // When rider follow is active, the follow object drives the camera and the rule must
            // not move it.
            var follow = _toRiderObj is { Active: true };
            var saved  = MapOpenCameraMemory.Saved;
            // The rule returns one of Focus, Follow, Restore, Keep or FitLand. The default branch
            // below labels the FitLand case.
            var start = MapOpenCameraRule.OnAppear(focusAsked, follow,
                        MapOpenCameraMemory.Settled, saved != null, MapOpenCameraMemory.NoLand);
            string said;
            switch (start)
            {
                case MapOpenCameraRule.Start.Focus:
                    said = "карта: начало — показать место по запросу"; break;
                case MapOpenCameraRule.Start.Follow:
                    said = "карта: начало — камеру ведёт «Ехать к…»"; break;
                case MapOpenCameraRule.Start.Restore:
                    said = "карта: начало — там, где оставили"; break;
                case MapOpenCameraRule.Start.Keep:
                    said = "карта: начало — как стоит"; break;
                default:
                    said = "карта: начало — вписываю свою землю"; break;
            }
            // The line is logged only when MapOpenCameraMemory.ShouldLog lets this text through.
            if (MapOpenCameraMemory.ShouldLog(said))
                AppLog.Info("MAP", said);

            // Only Restore and FitLand act here. Focus is applied right after by ApplyFocusRequest
            // in OnAppearing, and Follow and Keep leave the camera alone. The return value tells
            // OnAppearing whether a land fit is running, so it can skip its own RefreshLandAsync.
            switch (start)
            {
                case MapOpenCameraRule.Start.Restore:
                    if (saved != null) _ = _map!.SetCameraAsync(saved, animated: false);
                    return false;
                case MapOpenCameraRule.Start.FitLand:
                    // A fit already running counts as fitting, so true is returned without
                    // starting a second request.
                    if (_fitInFlight) return true;
                    _ = FitLandAsync();
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception ex) { AppLog.Warn("MAP", "начало карты: " + ex.GetType().Name); return false; }
    }

    /// <summary>Get the own land once and, if a usable frame came, fit the camera to it.</summary>
    async Task FitLandAsync()
    {
        // Re-entry guard. The flag is cleared in finally even when the request throws.
        if (_fitInFlight) return;
        _fitInFlight = true;
        try
        {
            var app = IPlatformApplication.Current?.Services?.GetService<AppState>();
            // Signed out: AppState resolved with no token. The land area is cleared and the card
            // refreshed without any server call. If AppState cannot be resolved, app is null, the
            // pattern fails and the request goes ahead.
            if (app is { HasToken: false })
            {
                if (MapOpenCameraMemory.ShouldLog("карта: не вошли — землю не вписываю, карта как раньше"))
                    AppLog.Info("MAP", "карта: не вошли — землю не вписываю, карта как раньше");
                _landM2 = null;
                MainThread.BeginInvokeOnMainThread(() => ApplyCaptureCard());
                return;
            }
            // One reply serves two uses: the total area for the capture card and the bounding box
            // for the camera fit.
            var me = await _api.GetCaptureMeAsync();
            _landM2 = me?.TotalM2;
            MainThread.BeginInvokeOnMainThread(() => ApplyCaptureCard());
            var helps = MapOpenCameraRule.BoxOk(me?.MinLat, me?.MinLon, me?.MaxLat, me?.MaxLon);
            // The fit decision uses whether a reply came, the area (0 when missing), whether the
            // box is usable, whether the page is still shown and whether the camera was already
            // settled by the user or another request.
            var fit = MapOpenCameraRule.OnAnswer(me != null, me?.TotalM2 ?? 0, helps,
                        _shown, MapOpenCameraMemory.Settled);
            string said;
            switch (fit)
            {
                case MapOpenCameraRule.Fit.Apply:     said = "карта: вписываю свою землю (рамка пришла)"; break;
                case MapOpenCameraRule.Fit.NoAnswer:  said = "карта: рамка земли не пришла (нет ответа) — карта как раньше"; break;
                case MapOpenCameraRule.Fit.NoLand:    said = "карта: земли нет — карта как раньше"; break;
                case MapOpenCameraRule.Fit.NoBox:     said = "карта: сервер без рамки земли — карта как раньше"; break;
                case MapOpenCameraRule.Fit.LeftMap:   said = "карта: ушли с карты до ответа — землю сейчас не вписываю"; break;
                default:                              said = "карта: место уже выбрано (палец, «Где я», «показать место») — землю не вписываю"; break;
            }
            if (MapOpenCameraMemory.ShouldLog(said))
                AppLog.Info("MAP", said);

            // A missing land or box is remembered, and StartCamera passes it back to the rule on
            // later appearings.
            if (fit is MapOpenCameraRule.Fit.NoLand or MapOpenCameraRule.Fit.NoBox)
                MapOpenCameraMemory.OnNoLand();

            // Apply is the only outcome that moves the camera. The box values are read with .Value
            // because BoxOk accepted them before the rule chose Apply.
            if (fit == MapOpenCameraRule.Fit.Apply && me != null)
            {
                MapOpenCameraMemory.OnFitApplied();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Fits the camera to the land box with fixed edge paddings. maxZoom 16 stops a
                    // small plot from zooming in further than that.
                    try { _map!.FitArea(me.MinLat!.Value, me.MinLon!.Value, me.MaxLat!.Value, me.MaxLon!.Value,
                            40, 100, 30, 64, maxZoom: 16); }
                    catch (Exception ex) { AppLog.Warn("MAP", "вписать землю: " + ex.GetType().Name); }
                });
            }
        }
        catch (Exception ex) { AppLog.Warn("MAP", "карта: рамка земли: " + ex.GetType().Name); }
        finally { _fitInFlight = false; }
    }

    /// <summary>
    /// Remembers each stopped camera with the engine's last intent, but only while the page is
    /// shown. Engine errors are ignored.
    /// </summary>
    void OnCameraChangedRemember(object sender, EventArgs _)
    {
        if (!_shown) return;
        try { MapOpenCameraMemory.OnCameraStopped(_map!.GetCamera(), _map.LastCameraIntent); } catch { }
    }

    /// <summary>The map was recreated; return the camera to where it was left.</summary>
    void OnMapRestoredReturnCamera(object sender, int _)
    {
        var follow = _toRiderObj is { Active: true };
        var saved  = MapOpenCameraMemory.Saved;
        // The camera is returned only when the rule allows it for the settled state, the presence
        // of a saved camera and whether follow is active.
        if (!MapOpenCameraRule.ReturnAfterRecreate(MapOpenCameraMemory.Settled,
                saved != null, follow))
            return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // animated: false so the recreated map jumps straight back to the saved view.
                _map!.SetCameraAsync(saved!, animated: false);
                if (MapOpenCameraMemory.ShouldLog("карта загружена заново — вернул туда, где оставили"))
                    AppLog.Info("MAP", "карта загружена заново — вернул туда, где оставили");
            }
            catch (Exception ex) { AppLog.Warn("MAP", "карта пересоздана: " + ex.GetType().Name); }
        });
    }

    /// <summary>
    /// The lines switch is set under the guard so its Toggled handler does not write the same value
    /// back. Then the icon, all chips and the stones switch are brought in line with preferences.
    /// </summary>
    void InitSeedSwitches()
    {
        _seedInitializing = true;
        SeedLinesSwitch.IsToggled = _seedLines;
        _seedInitializing = false;
        SetIconColor(SeedLinesIcon, _seedLines);
        RefreshSeedChips();
        SyncStonesSwitch();
    }

    /// <summary>
    /// Reads the stones preference each time, because ApplyFocusRequest and other code can change
    /// it while the page lives. finally lowers the guard even if the setter throws.
    /// </summary>
    void SyncStonesSwitch()
    {
        var on = MapLayerPrefs.Stones();
        _seedInitializing = true;
        try { StonesSwitch.IsToggled = on; } finally { _seedInitializing = false; }
        SetIconColor(StonesIcon, on);
    }

    /// <summary>
    /// Persists the stones switch, recolours its icon, shows a hint, logs the change and redraws
    /// the artifact layer.
    /// </summary>
    void OnStonesToggled(object sender, ToggledEventArgs e)
    {
        if (_seedInitializing) return;
        var on = StonesSwitch.IsToggled;
        MapLayerPrefs.SetStones(on);
        SetIconColor(StonesIcon, on);
        LayersHintLabel.Text = on ? L.T("map.stones.on") : L.T("map.stones.off");
        AppLog.Info("ART", on ? "слой «Камни» включён" : "слой «Камни» выключен");
        _art?.Redraw();
    }

    /// <summary>All point-kind chips in one place; each chip's ClassId is its prefs key.</summary>
    Border[] SeedChips => _seedChips ??= new[]
    {
        SeedChargerChip,
        SeedBikeShopChip,
        SeedBikeRepairChip,
        SeedSkateparkChip,
        SeedWaterChip,
        SeedToiletChip,
        SeedDangerChip,
        SeedOtherChip,
    };

    /// <summary>
    /// A chip's ClassId is its preference key. A missing or unknown key returns before any flag
    /// changes. Otherwise the flag is flipped, read back, painted, persisted, hinted and pushed to
    /// the engine.
    /// </summary>
    void OnLayerChipTapped(object sender, EventArgs e)
    {
        if (sender is not Border chip) return;
        var kind = chip.ClassId;
        if (string.IsNullOrEmpty(kind)) return;
        switch (kind)
        {
            case "charger_ev": _seedChargerEv = !_seedChargerEv; break;
            case "bike_shop": _seedBikeShop = !_seedBikeShop; break;
            case "bike_repair": _seedBikeRepair = !_seedBikeRepair; break;
            case "skatepark": _seedSkatepark = !_seedSkatepark; break;
            case "water": _seedWater = !_seedWater; break;
            case "toilet": _seedToilet = !_seedToilet; break;
            case "danger": _seedDanger = !_seedDanger; break;
            case "other": _seedOther = !_seedOther; break;
            default: return;
        }
        var on = IsSeedKindOn(kind);
        SetChipState(chip, on);
        SeedPrefSet(kind, on);
        LayersHintLabel.Text = MapPageText.LayerHint(kind, on);
        PushSeedFilters();
    }

    /// <summary>
    /// Maps a kind key to its flag. Any other key, including "lines" which belongs to the switch,
    /// gives false.
    /// </summary>
    bool IsSeedKindOn(string kind) => kind switch
    {
        "charger_ev" => _seedChargerEv,
        "bike_shop" => _seedBikeShop,
        "bike_repair" => _seedBikeRepair,
        "skatepark" => _seedSkatepark,
        "water" => _seedWater,
        "toilet" => _seedToilet,
        "danger" => _seedDanger,
        "other" => _seedOther,
        _ => false
    };

    /// <summary>
    /// Colours come from the app resource dictionary by key. A missing key or non-Color value
    /// leaves the current colour. The stroke is 2 when on and 1 when off, opacity is always reset
    /// to 1 and a Path icon inside the chip is recoloured too.
    /// </summary>
    static void SetChipState(Border chip, bool on)
    {
        var res = Application.Current?.Resources;
        if (res == null) return;
        if (res.TryGetValue(on ? "SurfaceActive" : "BgSunken", out var bg) && bg is Color c1)
            chip.BackgroundColor = c1;
        if (res.TryGetValue(on ? "Accent" : "BorderSubtle", out var st) && st is Color c2)
            chip.Stroke = new SolidColorBrush(c2);
        chip.StrokeThickness = on ? 2 : 1;
        chip.Opacity = 1;
        if (chip.Content is Path icon)
            SetIconColor(icon, on);
    }

    /// <summary>
    /// Uses the accent fill when on and the muted text colour when off. Nothing changes if
    /// resources or the key are missing.
    /// </summary>
    static void SetIconColor(Path icon, bool on)
    {
        var res = Application.Current?.Resources;
        if (res == null) return;
        if (res.TryGetValue(on ? "Accent" : "TextMuted", out var v) && v is Color c)
            icon.Fill = new SolidColorBrush(c);
    }

    void RefreshSeedChips()
    {
        foreach (var chip in SeedChips)
            SetChipState(chip, IsSeedKindOn(chip.ClassId));
    }

    /// <summary>
    /// Caps the layers scroll at the overlay height minus 48, but never below 220. For example, an
    /// overlay of 600 gives 552 and one of 200 gives 220. Heights of 0 or less, seen before layout,
    /// are ignored.
    /// </summary>
    void HookLayersHeightLimit()
    {
        LayersOverlay.SizeChanged += (_, _) =>
        {
            if (LayersOverlay.Height <= 0) return;
            LayersScroll.MaximumHeightRequest = Math.Max(220, LayersOverlay.Height - 48);
        };
    }

    /// <summary>
    /// Sends all nine flags together, so each call replaces the engine's whole seed filter.
    /// </summary>
    void PushSeedFilters()
    {
        _map!.SetSeedFilters(new SeedFilter(
            Lines: _seedLines,
            ChargerEv: _seedChargerEv,
            BikeShop: _seedBikeShop,
            BikeRepair: _seedBikeRepair,
            Skatepark: _seedSkatepark,
            Water: _seedWater,
            Toilet: _seedToilet,
            Danger: _seedDanger,
            Other: _seedOther));
    }

    /// <summary>
    /// Catches up when the page appears during a recording. Points are fetched with _drawnMaxSeq,
    /// appended, and the highest sequence kept. For example, with a max of 41 and a reply of
    /// sequences 42 to 45, the max becomes 45. The line is redrawn and the dot placed on the last
    /// point.
    /// </summary>
    async Task SyncWithRecorderAsync()
    {
        bool isRec = _recorder.IsRecording;
        ApplyRecordingButtons(isRec);
        if (!isRec) return;

        var rideId = _recorder.RideId;
        if (rideId is not { } id) return;
        var pts = await _api.GetRidePointsAsync(id, _drawnMaxSeq);
        // A null or empty reply leaves the track, dot and status as they were.
        if (pts is not { Count: > 0 }) return;
        foreach (var p in pts)
        {
            _activeTrack.Add(new GeoPoint(p.Lat, p.Lon));
            if (p.Seq > _drawnMaxSeq) _drawnMaxSeq = p.Seq;
        }

        RedrawTrack();

        var last = _activeTrack[^1];
        _map!.SetMyLocation(last);

        StatusLabel.Text = L.F("map.rec.progress", _activeTrack.Count);
    }

    /// <summary>
    /// Does nothing if already running. The dispatcher timer ticks on the UI thread, and the direct
    /// first call shows riders without waiting the full period.
    /// </summary>
    void StartLiveDownlink()
    {
        if (_liveTimer != null) return;
        _liveTimer = Dispatcher.CreateTimer();
        _liveTimer.Interval = TimeSpan.FromMilliseconds(LivePollMs);
        _liveTimer.Tick += OnLiveTick;
        _liveTimer.Start();
        OnLiveTick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops and unhooks the timer, then clears rider markers by sending an empty array.
    /// </summary>
    void StopLiveDownlink()
    {
        if (_liveTimer == null) return;
        try { _liveTimer.Stop(); } catch { }
        _liveTimer.Tick -= OnLiveTick;
        _liveTimer = null;
        try { _map!.SetLiveRiders(Array.Empty<LiveRiderMarker>()); } catch { }
    }

    /// <summary>
    /// The engine's bbox string must hold four comma-separated numbers in west, south, east, north
    /// order. They are parsed with the invariant culture, so the decimal point is '.' whatever the
    /// device locale. For example, "10.5,20.25,11,21" gives w 10.5, s 20.25, east 11, n 21. Any
    /// malformed part skips this tick.
    /// </summary>
    async void OnLiveTick(object sender, EventArgs e)
    {
        if (_livePollInFlight) return;
        var bbox = _map!.CurrentBbox;
        if (string.IsNullOrWhiteSpace(bbox)) return;
        var parts = bbox.Split(',');
        if (parts.Length != 4) return;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var ns = System.Globalization.NumberStyles.Float;
        if (!double.TryParse(parts[0], ns, ci, out var w)) return;
        if (!double.TryParse(parts[1], ns, ci, out var s)) return;
        if (!double.TryParse(parts[2], ns, ci, out var east)) return;
        if (!double.TryParse(parts[3], ns, ci, out var n)) return;

        // The in-flight flag is raised only after parsing, so the early returns above never leave
        // it set. finally always clears it.
        _livePollInFlight = true;
        try
        {
            var all = await _api.LiveNearbyAsync(w, s, east, n);
            if (all is null) return;

            // Only id, position, role and age come from the reply; the other marker fields are
            // null. Network errors are swallowed and the next tick tries again.
            var riders = new LiveRiderMarker[all.Count];
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                riders[i] = new LiveRiderMarker(p.UserId, new GeoPoint(p.Lat, p.Lon),
                    p.Role, null, p.AgeSeconds, null, null);
            }
            _map.SetLiveRiders(riders);
        }
        catch { }
        finally { _livePollInFlight = false; }
    }

    /// <summary>
    /// Shows the one-time battery prompt, resets the track line, sequence mark, auto-fit and
    /// quarantine marker, then asks for the mode. A cancelled choice leaves no recording started.
    /// </summary>
    async void OnStartClicked(object sender, EventArgs e)
    {
        await MaybePromptBatteryFirstTimeAsync();
        _activeTrack.Clear();
        _autoScale = RecordingSettings.AutoScaleWhileRecording;
        UpdateAutoScaleButton();
        _drawnMaxSeq = -1;
        _map!.RemovePolyline(ActiveTrackId);
        _map.SetQuarantine(null);
        StatusLabel.Text = L.T("map.rec.starting");
        var mode = await AskRecordModeAsync();
        if (mode == null)
        {
            StatusLabel.Text = L.T("map.rec.cancelled");
            return;
        }

        // Limit state is cleared before the attempt, so what the LimitReached handler records
        // belongs to this start.
        _limitWasHit = false;
        _lastLimitHit = null;

        bool ok = await _recorder.StartAsync(null, null, mode.Value, null, null, null);
        // Retries once, and only when the start failed on a limit and the limit dialog reports it
        // was handled.
        if (!ok && _limitWasHit && await TrackLimitDialog.HandleAsync(this, _api, _lastLimitHit))
        {
            _limitWasHit = false;
            _lastLimitHit = null;
            ok = await _recorder.StartAsync(null, null, mode.Value, null, null, null);
        }

        if (ok)
        {
            ApplyRecordingButtons(true);
        }
        else if (!_limitWasHit)
        {
            StatusLabel.Text = L.T("map.rec.start_failed");
        }
    }

    /// <summary>
    /// Returns false for the online choice, true for local, and null for cancel or a dismissed
    /// sheet. The bool is passed straight to StartAsync.
    /// </summary>
    async Task<bool?> AskRecordModeAsync()
    {
        string online = L.T("map.rec.mode_online");
        string local = L.T("map.rec.mode_local");
        string choice = await DisplayActionSheet(
            L.T("map.rec.mode_ask"), L.T("common.cancel"), null, online, local);
        if (choice == online) return false;
        if (choice == local) return true;
        return null;
    }

    /// <summary>
    /// Buttons are switched off before the await. Stop errors are swallowed, and the status then
    /// reports how many points the page drew.
    /// </summary>
    async void OnStopClicked(object sender, EventArgs e)
    {
        ApplyRecordingButtons(false);
        StatusLabel.Text = L.T("map.rec.stopping");

        try { await _recorder.StopAsync(true); }
        catch (Exception) { }

        int n = _activeTrack.Count;
        StatusLabel.Text = n > 0 ? L.N("map.rec.saved.n", n) : L.T("map.rec.stopped");
    }

    /// <summary>
    /// Runs on the main thread because the recorder may raise it elsewhere. With follow on,
    /// auto-fit and two or more points frame the whole track with padding 0.6. A single point
    /// centres at zoom 16. Otherwise the camera centres on the newest point at the current zoom.
    /// </summary>
    void OnPointAccepted(object sender, RidePointDto p)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _activeTrack.Add(new GeoPoint(p.Lat, p.Lon));
            if (p.Seq > _drawnMaxSeq) _drawnMaxSeq = p.Seq;
            RedrawTrack();

            var latest = new GeoPoint(p.Lat, p.Lon);
            _map!.SetMyLocation(latest);

            if (RecordingSettings.FollowCameraWhileRecording)
            {
                if (_autoScale && _activeTrack.Count >= 2)
                {
                    var (center, zoom) = CameraFit.Fit(_activeTrack, padding: 0.6);
                    _ = _map.SetCameraAsync(new CameraPosition(center, zoom), animated: true);
                }
                else if (_activeTrack.Count == 1)
                {
                    _ = _map.SetCameraAsync(new CameraPosition(latest, 16), animated: true);
                }
                else
                {
                    _ = _map.SetCameraAsync(new CameraPosition(latest, _map.GetCamera().Zoom), animated: true);
                }
            }

            StatusLabel.Text = L.F("track.points", _activeTrack.Count) + " | " + MapPageText.F5(p.Lat) + ", " + MapPageText.F5(p.Lon);
        });
    }

    /// <summary>
    /// A polyline needs at least two points. The fixed id makes the engine replace the line instead
    /// of adding another.
    /// </summary>
    void RedrawTrack()
    {
        if (_activeTrack.Count < 2) return;
        _map!.AddOrUpdatePolyline(new MapPolyline(ActiveTrackId, _activeTrack, true));
    }

    /// <summary>
    /// In quarantine the marker is placed only when the centre is a valid coordinate. In any other
    /// state the marker is removed.
    /// </summary>
    void OnStatusChanged(object sender, TrackStatusEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_recorder.IsRecording) ApplyRecordingButtons(true);
            if (e.State == TrackState.Quarantine)
            {
                var c = e.Center;
                if (c is not null && IsValidCoord(c.Lat, c.Lon))
                    _map!.SetQuarantine(new GeoPoint(c.Lat, c.Lon));
                StatusLabel.Text = L.T("map.rec.quarantine");
            }
            else
            {
                _map!.SetQuarantine(null);
            }
        });
    }

    /// <summary>
    /// The indicator is shown only while recording. Failed and Offline share the warm accent, and
    /// unknown phases use muted text. The label reports buffered points, and last-sent as well for
    /// Sent.
    /// </summary>
    void OnSyncStateChanged(object sender, SyncState st)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SyncIndicator.IsVisible = _recorder.IsRecording;
            if (!SyncIndicator.IsVisible) return;

            var colorKey = st.Phase switch
            {
                SyncPhase.Sending => "GoldBright",
                SyncPhase.Sent => "AccentBright",
                SyncPhase.Failed => "AccentWarm",
                SyncPhase.Offline => "AccentWarm",
                _ => "TextMuted"
            };
            if (Application.Current?.Resources.TryGetValue(colorKey, out var brush) == true &&
                brush is Color color)
            {
                SyncDot.Fill = new SolidColorBrush(color);
            }

            SyncLabel.Text = st.Phase switch
            {
                SyncPhase.Sent => L.F("map.sync.sent", st.LastSent, st.Buffered),
                SyncPhase.Sending => L.F("map.sync.sending", st.Buffered),
                SyncPhase.Offline => L.F("map.sync.offline", st.Buffered),
                SyncPhase.Failed => L.F("map.sync.failed", st.Buffered),
                _ => L.F("map.sync.buffer", st.Buffered),
            };

            AnimateSync(st.Phase);
        });
    }

    /// <summary>
    /// Generation counter for sync animations. Each AnimateSync call and each non-recording
    /// ApplyRecordingButtons raises it, and an animation whose token is no longer current skips its
    /// remaining steps.
    /// </summary>
    int _syncAnimToken;

    /// <summary>
    /// Sending grows the dot to 1.45. Sent pulses the dot and bounces the indicator, then settles
    /// to 1 only if no newer phase started. Failed and Offline shake the indicator. Other phases
    /// return to scale 1. async void, so errors are swallowed.
    /// </summary>
    async void AnimateSync(SyncPhase phase)
    {
        var my = Interlocked.Increment(ref _syncAnimToken);
        try
        {
            switch (phase)
            {
                case SyncPhase.Sending:
                    await SyncDot.ScaleTo(1.45, 180, Easing.CubicOut);
                    break;
                case SyncPhase.Sent:
                    if (my != _syncAnimToken) return;
                    await Task.WhenAll(PulseDotAsync(), BounceIndicatorAsync());
                    if (my == _syncAnimToken) await SyncDot.ScaleTo(1, 160, Easing.CubicOut);
                    break;
                case SyncPhase.Failed:
                case SyncPhase.Offline:
                    if (my == _syncAnimToken) await ShakeIndicatorAsync();
                    break;
                default:
                    await SyncDot.ScaleTo(1, 150, Easing.CubicOut);
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Ends at scale 1.4. AnimateSync returns the dot to 1 afterwards if its token is still
    /// current.
    /// </summary>
    async Task PulseDotAsync()
    {
        await SyncDot.ScaleTo(1.6, 110, Easing.CubicOut);
        await SyncDot.ScaleTo(1.15, 110, Easing.CubicIn);
        await SyncDot.ScaleTo(1.4, 90, Easing.CubicOut);
    }

    async Task BounceIndicatorAsync()
    {
        await SyncIndicator.TranslateTo(0, -6, 110, Easing.CubicOut);
        await SyncIndicator.TranslateTo(0, 0, 130, Easing.BounceOut);
    }

    async Task ShakeIndicatorAsync()
    {
        await SyncIndicator.TranslateTo(-4, 0, 50);
        await SyncIndicator.TranslateTo(4, 0, 50);
        await SyncIndicator.TranslateTo(-3, 0, 50);
        await SyncIndicator.TranslateTo(0, 0, 50);
    }

    /// <summary>
    /// Refuses a latitude or longitude within 0.0001 of zero and any value at or beyond ±90 or
    /// ±180. For example, (0.00005, 30) and (90, 10) are both refused, while (55.7, 37.6) passes.
    /// </summary>
    static bool IsValidCoord(double lat, double lon) =>
        Math.Abs(lat) > 0.0001 && Math.Abs(lon) > 0.0001 &&
        lat > -90 && lat < 90 && lon > -180 && lon < 180;

    /// <summary>
    /// Recorder stop: buttons off, quarantine marker cleared, and a saved count if any points were
    /// drawn.
    /// </summary>
    void OnStopped(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyRecordingButtons(false);
            _map!.SetQuarantine(null);
            int n = _activeTrack.Count;
            StatusLabel.Text = n > 0 ? L.N("map.rec.saved.n", n) : L.T("map.rec.ready");
        });
    }

    void OnRecorderError(object sender, string message)
    {
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = message);
    }

    /// <summary>
    /// Start and Stop stay hidden in both states and Locate always shows. When recording ends, the
    /// animation token is bumped and the dot and indicator transforms reset. The screen is kept on
    /// if recording needs it or a running capture does.
    /// </summary>
    void ApplyRecordingButtons(bool isRecording)
    {
        StartButton.IsVisible = false;
        StopButton.IsVisible = false;
        LocateButton.IsVisible = true;
        SyncIndicator.IsVisible = isRecording;
        if (!isRecording)
        {
            Interlocked.Increment(ref _syncAnimToken);
            SyncDot.Scale = 1;
            SyncIndicator.TranslationX = 0;
            SyncIndicator.TranslationY = 0;
        }

        try
        {
            DeviceDisplay.Current.KeepScreenOn =
                (isRecording && RecordingSettings.KeepScreenOn) ||
                (_capture is { IsRunning: true } && CaptureSettings.KeepScreenOn);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Persists the new auto-fit choice. Turning it on with two or more points refits the camera to
    /// the track at once.
    /// </summary>
    void OnToggleAutoScaleClicked(object sender, EventArgs e)
    {
        _autoScale = !_autoScale;
        RecordingSettings.AutoScaleWhileRecording = _autoScale;
        UpdateAutoScaleButton();
        if (_autoScale && _activeTrack.Count >= 2)
        {
            var (center, zoom) = CameraFit.Fit(_activeTrack, padding: 0.6);
            _ = _map!.SetCameraAsync(new CameraPosition(center, zoom), animated: true);
        }
    }

    /// <summary>
    /// Does nothing before SetupMapIcons has created the icon.
    /// </summary>
    void UpdateAutoScaleButton()
        => _autoFitIcon?.SetColor(LineIcon.ThemeColor(_autoScale ? "Accent" : "TextMuted"));

    /// <summary>
    /// Opening the panel re-reads the stones preference, since it may have changed while the panel
    /// was closed.
    /// </summary>
    void OnToggleLayersClicked(object sender, EventArgs e)
    {
        LayersOverlay.IsVisible = !LayersOverlay.IsVisible;
        if (LayersOverlay.IsVisible) SyncStonesSwitch();
    }

    void OnLayersBackdropTapped(object sender, EventArgs e) =>
        LayersOverlay.IsVisible = false;

    void OnLayersPanelTapped(object sender, EventArgs e) { }

    /// <summary>
    /// Switch handler for route lines. It is ignored while the guard is up.
    /// </summary>
    void OnSeedFilterToggled(object sender, ToggledEventArgs e)
    {
        if (_seedInitializing) return;
        _seedLines = SeedLinesSwitch.IsToggled;
        SeedPrefSet("lines", _seedLines);
        SetIconColor(SeedLinesIcon, _seedLines);
        LayersHintLabel.Text = _seedLines ? L.T("map.routes.on") : L.T("map.routes.off");
        PushSeedFilters();
    }

    /// <summary>
    /// Only charger, danger and water have their own marker kind. Every other kind is drawn as a
    /// generic spot.
    /// </summary>
    static MarkerKind MarkerKindFor(string kind) => kind switch
    {
        "charger_ev" => MarkerKind.Charger,
        "danger" => MarkerKind.Danger,
        "water" => MarkerKind.Water,
        _ => MarkerKind.Spot
    };

    /// <summary>
    /// Local points get ids prefixed "myp:l:" and server points "myp:o:", so the two sources never
    /// collide and repeated calls update markers in place. The server list is skipped when the
    /// reply is null.
    /// </summary>
    async Task DrawMyPointsAsync()
    {
        var store = IPlatformApplication.Current?.Services.GetService<LocalPointStore>();
        if (store != null)
            foreach (var lp in await store.GetAllAsync())
                _map!.AddOrUpdateMarker(new MapMarker(
                    $"myp:l:{lp.Id}", new GeoPoint(lp.Lat, lp.Lon), MarkerKindFor(lp.Kind),
                    lp.Title, Draggable: false, PointKind: lp.Kind));

        var server = await _api.GetMyPointsAsync();
        if (server != null)
            foreach (var up in server)
                _map!.AddOrUpdateMarker(new MapMarker(
                    $"myp:o:{up.Id}", new GeoPoint(up.Lat, up.Lon), MarkerKindFor(up.Kind),
                    up.Title, Draggable: false, PointKind: up.Kind));
    }

    void OnPinModeClicked(object sender, EventArgs e)
    {
        SetPinMode(!_pinMode);
    }

    /// <summary>
    /// The accent comes from resources, or Ui.Accent when the key is missing. The pin icon is kept
    /// so SetPinMode can recolour it.
    /// </summary>
    void SetupMapIcons()
    {
        var accent = Application.Current?.Resources.TryGetValue("Accent", out var v) == true && v is Color c
            ? c : Ui.Accent;
        PinIconHost.Content = _pinIcon = new LineIcon("pin_add", accent, size: 24, thickness: 1.8);
        ZoomInIconHost.Content = new LineIcon("zoom_in", accent, size: 24, thickness: 1.8);
        ZoomOutIconHost.Content = new LineIcon("zoom_out", accent, size: 24, thickness: 1.8);
        _autoFitIcon = LineIcon.Into(AutoScaleIconHost, "auto_fit", "TextMuted");
        LineIcon.Into(LayersIconHost, "layers", "Accent");
    }

    void OnZoomInClicked(object sender, EventArgs e) => ZoomMap(+1);

    void OnZoomOutClicked(object sender, EventArgs e) => ZoomMap(-1);

    /// <summary>
    /// A manual zoom during recording turns auto-fit off for the rest of that recording only,
    /// because the setting is not written. SyncAutoScaleAfterRecording first restores the saved
    /// value if no recording is running.
    /// </summary>
    void ZoomMap(int dz)
    {
        SyncAutoScaleAfterRecording();
        if (_autoScale && _recorder.IsRecording)
        {
            _autoScale = false;
            UpdateAutoScaleButton();
            StatusLabel.Text = L.T("map.autofit.off_until_end");
            AppLog.Info("map", "лупа: авто-масштаб выключен до конца записи");
        }

        try { _map!.ZoomBy(dz); }
        catch (Exception ex) { AppLog.Warn("map", "лупа: " + ex.GetType().Name); }
    }

    /// <summary>
    /// When not recording, the runtime flag returns to the saved setting, undoing a zoom-time
    /// override.
    /// </summary>
    void SyncAutoScaleAfterRecording()
    {
        if (_recorder.IsRecording) return;
        if (_autoScale == RecordingSettings.AutoScaleWhileRecording) return;
        _autoScale = RecordingSettings.AutoScaleWhileRecording;
        UpdateAutoScaleButton();
    }

    void OnPinCancelClicked(object sender, EventArgs e) => SetPinMode(false);

    /// <summary>
    /// Pin mode is left even if PinHere throws.
    /// </summary>
    void OnPinHereClicked(object sender, EventArgs e)
    {
        try { _map!.PinHere(); } catch { }
        SetPinMode(false);
    }

    /// <summary>
    /// The hint replaces the status only when pin mode turns on. Turning it off keeps whatever text
    /// is showing.
    /// </summary>
    void SetPinMode(bool on)
    {
        _pinMode = on;
        try { _map!.SetPinMode(on); } catch { }
        PinBar.IsVisible = on;
        if (Application.Current?.Resources.TryGetValue(on ? "GoldBright" : "Accent", out var v) == true
            && v is Color c)
            _pinIcon?.SetColor(c);
        StatusLabel.Text = on ? L.T("map.pin.hint") : StatusLabel.Text;
    }

    /// <summary>
    /// Long tap flow: kind, then title (trimmed, at least 2 characters, at most 80), then an
    /// optional description (at most 500; skip gives null, stored as ""), then destination. Cloud
    /// and public need sign-in. Every error is swallowed.
    /// </summary>
    async void OnMapLongTapped(object? sender, MapTappedEventArgs e)
    {
        if (_pinMode) SetPinMode(false);
        try
        {
            var kinds = PointKinds.All;
            var names = kinds.Select(k => PointKinds.NameOf(k, L.Book)).ToArray();
            var kindPick = await DisplayActionSheet(
                L.T("map.point.add_what"), L.T("common.cancel"), null, names);
            // The sheet returns the chosen text, so its index in names gives the kind. Cancel or
            // dismissal gives -1.
            int ki = Array.IndexOf(names, kindPick);
            if (ki < 0) return;
            var kind = kinds[ki];

            var title = await DisplayPromptAsync(
                L.T("map.point.add_title"),
                L.F("map.point.name_prompt", kindPick),
                L.T("map.point.next"), L.T("common.cancel"), maxLength: 80);
            if (title == null) return;
            title = title.Trim();
            if (title.Length < 2)
            {
                await DisplayAlert(L.T("map.point.add_title"), L.T("track.view.name_short"), L.T("common.ok"));
                return;
            }

            var descr = await DisplayPromptAsync(
                L.T("track.view.descr_title"),
                L.T("map.point.descr_prompt"),
                L.T("map.point.next"), L.T("track.view.skip"), maxLength: 500);
            descr = descr?.Trim() ?? "";

            string ToLocal = L.T("map.point.to_local"), ToCloud = L.T("map.point.to_cloud");
            string ToPublic = L.T("track.view.act_submit");
            var where = await DisplayActionSheet(
                L.T("map.point.dest_ask"),
                L.T("common.cancel"), null,
                ToLocal, ToCloud, ToPublic);
            // Signed out with a cloud or public choice: the sign-in prompt opens, with the map as
            // the page to return to.
            if ((where == ToCloud || where == ToPublic) && _api.State is { HasToken: false })
            {
                await Nav.RequireOnlineAsync(this, Navigation,
                    where == ToCloud ? L.T("map.point.cloud_what") : L.T("map.point.publish_what"),
                    nav => Nav.OpenMap(nav),
                    where == ToCloud ? LangBook.Ru.T("map.point.cloud_what") : LangBook.Ru.T("map.point.publish_what"));
                return;
            }
            if (where == ToLocal)
            {
                var store = IPlatformApplication.Current?.Services.GetService<LocalPointStore>();
                if (store == null)
                {
                    await DisplayAlert(L.T("map.point.add_title"), L.T("track.new.no_store"), L.T("common.ok"));
                    return;
                }

                // The stored record's id builds the marker id with the same local prefix
                // DrawMyPointsAsync uses.
                var lp = await store.AddAsync(kind, title, descr, e.Point.Lat, e.Point.Lon);
                _map!.AddOrUpdateMarker(new MapMarker(
                    $"myp:l:{lp.Id}", e.Point, MarkerKindFor(kind), title, false));
                await DisplayAlert(L.T("common.done"), L.T("map.point.saved_local"), L.T("common.ok"));
                return;
            }

            if (where == ToCloud)
            {
                var up = await _api.CreateUserPointAsync(
                    new CreateUserPointRequest(kind, title, descr, e.Point.Lat, e.Point.Lon));
                if (up is null)
                {
                    await DisplayAlert(L.T("map.point.add_title"), L.T("map.point.cloud_failed"), L.T("common.ok"));
                    return;
                }

                _map!.AddOrUpdateMarker(new MapMarker(
                    $"myp:o:{up.Id}", e.Point, MarkerKindFor(kind), title, false));
                await DisplayAlert(L.T("common.done"), L.T("map.point.saved_cloud"), L.T("common.ok"));
                return;
            }

            // A public submission draws no marker; only the confirmation is shown.
            if (where == ToPublic)
            {
                var sub = await _api.SubmitMapPointAsync(new MapPointSubmitRequest(kind, title, descr, e.Point.Lat, e.Point.Lon));
                if (sub is null)
                {
                    await DisplayAlert(L.T("map.point.add_title"), L.T("map.point.submit_failed"), L.T("common.ok"));
                    return;
                }

                await DisplayAlert(L.T("common.done"), L.T("map.point.submitted"), L.T("common.ok"));
            }
        }
        catch { }
    }

    /// <summary>
    /// Finds the own user id and clan id for ShowCapture. A failed lookup leaves Guid.Empty and
    /// null. The switch, layer, redraw button and card are then set on the main thread under the
    /// guard.
    /// </summary>
    async void InitCaptureAsync()
    {
        try
        {
            var myId = Guid.Empty;
            Guid? myOwner = null;
            try
            {
                var me = await _api.GetMeAsync();
                if (me != null) myId = me.Id;
                var clan = me != null ? (await _api.GetClanMeAsync())?.Clan : null;
                if (clan != null) myOwner = clan.Id;
            }
            catch { }
            _map?.ShowCapture(myId, myOwner);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _seedInitializing = true;
                CaptureSwitch.IsToggled = _captureOn;
                _seedInitializing = false;
                SetIconColor(CaptureIcon, _captureOn);
                _map?.SetCaptureVisible(_captureOn);
                CaptureRedrawButton.IsVisible = _captureOn;
                ApplyCaptureCard();
            });
        }
        catch { }
    }

    /// <summary>
    /// Both statics are cleared before any action, so a failure below cannot replay the request.
    /// Setting CaptureSwitch here is not guarded, so OnCaptureToggled persists and shows the layer.
    /// The camera jumps without animation and is recorded as a focus.
    /// </summary>
    void ApplyFocusRequest()
    {
        if (FocusRequest is not { } focus) return;
        var (flat, flon, fzoom) = focus;
        FocusRequest = null;
        bool joinStone = FocusStones;
        FocusStones = false;
        try
        {
            if (!_captureOn) { CaptureSwitch.IsToggled = true; }
            if (joinStone && !MapLayerPrefs.Stones())
            {
                MapLayerPrefs.SetStones(true);
                SyncStonesSwitch();
                _art?.Redraw();
                AppLog.Info("ART", "переход к камню — слой «Камни» включён");
            }
            var fc = new CameraPosition(new GeoPoint(flat, flon), fzoom);
            _map?.SetCameraAsync(fc, animated: false);
            MapOpenCameraMemory.OnFocus(fc);
        }
        catch (Exception ex) { AppLog.Warn("CAP", "карта: показать землю игрока: " + ex.GetType().Name); }
    }

    async void OnCapturePlayersClicked(object sender, EventArgs e)
    {
        try { await Nav.OpenCapturePlayers(Navigation, _api); }
        catch (Exception ex) { AppLog.Warn("CAP", "«Где чья земля»: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Persists the capture layer choice and updates icon, hint, engine and card. Turning it on
    /// refreshes the land area, and turning it off while a capture runs stops the capture.
    /// </summary>
    void OnCaptureToggled(object sender, ToggledEventArgs e)
    {
        if (_seedInitializing) return;
        _captureOn = CaptureSwitch.IsToggled;
        MapLayerPrefs.SetCapture(_captureOn);
        SetIconColor(CaptureIcon, _captureOn);
        LayersHintLabel.Text = _captureOn ? L.T("map.capture.layer_on") : L.T("map.capture.layer_off");
        _map?.SetCaptureVisible(_captureOn);
        CaptureRedrawButton.IsVisible = _captureOn;
        ApplyCaptureCard();
        if (_captureOn) { RefreshLandAsync(); }
        if (!_captureOn && _capture is { IsRunning: true }) StopCaptureUi();
    }

    /// <summary>
    /// A running capture is stopped and, when voice is allowed, summarised from a fresh land reply.
    /// Starting needs sign-in and location permission. Errors from the permission check are ignored
    /// and the start goes ahead.
    /// </summary>
    async void OnCaptureButtonClicked(object sender, EventArgs e)
    {
        if (_capture == null) return;
        DebounceCaptureButton();
        if (_capture.IsRunning)
        {
            StopCaptureUi();
            if (_capture.SpeaksItself) return;
            if (!CaptureSettings.VoiceOn(CaptureVoiceKind.StartStop)) return;
            VoiceOut.Speak("CAP", CaptureFormat.StopVoice(await _api.GetCaptureMeAsync()));
            return;
        }

        var app = IPlatformApplication.Current?.Services?.GetService<AppState>();
        if (app is { HasToken: false })
        {
            await Nav.RequireOnlineAsync(this, Navigation, L.T("notif.capture.title"), nav => Nav.OpenMap(nav),
                LangBook.Ru.T("notif.capture.title"));
            return;
        }

        try
        {
            var loc = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (loc != PermissionStatus.Granted)
                loc = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (loc != PermissionStatus.Granted)
            {
                await DisplayAlert(L.T("notif.capture.title"), L.T("map.capture.no_loc"), L.T("common.ok"));
                return;
            }
        }
        catch { }

        // The screen is kept on before Start so it is on from the first moment. A rejected start
        // reverts this and shows the background-denied alert.
        ApplyKeepScreenOn(CaptureSettings.KeepScreenOn);
        try
        {
            _capture.Start();
        }
        catch (Exception ex)
        {
            ApplyKeepScreenOn(false);
            DiagLog.Write("CAP", "старт не принят системой: " + ex.GetType().Name, screen: true);
            await DisplayAlert(L.T("notif.capture.title"), L.T("map.capture.bg_denied"), L.T("common.ok"));
            return;
        }

        // Opens the five-second window so the card shows as running while the runner spins up.
        _capStartUntil = DateTime.UtcNow.AddSeconds(5);
        ApplyCaptureCard(true);

        if (!_capture.SpeaksItself && CaptureSettings.VoiceOn(CaptureVoiceKind.StartStop))
            VoiceOut.Speak("CAP", L.T("voice.caps.started"));

        await CaptureKeepAliveUi.AfterStartAsync(this);
    }

    /// <summary>
    /// Ignored unless a capture runs and no close flow is open. The busy flag is cleared in
    /// finally.
    /// </summary>
    async void OnCaptureCloseNowClicked(object sender, EventArgs e)
    {
        var cap = _capture;
        if (cap == null || !cap.IsRunning || _closeBusy) return;
        _closeBusy = true;
        try { await CloseNowFlowAsync(cap); }
        finally { _closeBusy = false; }
    }

    /// <summary>
    /// Needs at least 4 loop points; for example, 3 gives the few-points alert. The loop is the
    /// view's points from StartIndex on, or empty with no start. Targets are computed on the thread
    /// pool, and an error counts as no targets.
    /// </summary>
    async Task CloseNowFlowAsync(CaptureRunner cap)
    {
        int n = cap.Loop.Count;
        if (n < 4)
        {
            await DisplayAlert(L.T("map.capture.close_title"), L.N("map.capture.few_points.n", n), L.T("common.ok"));
            return;
        }

        var view = cap.View;
        var loop = view.StartIndex >= 0 ? view.Points.Skip(view.StartIndex).ToList() : new List<CapturePointDto>();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        List<CloseTarget> targets;
        try { targets = await Task.Run(cap.CloseTargets); }
        catch { targets = new List<CloseTarget>(); }

        // With nothing in reach, the refusal reason is logged with its start gap rounded to
        // metres, or "null" when NaN, against a fixed 500 m. It is then spoken and shown.
        if (targets.Count == 0)
        {
            CloseRefuse why;
            try { why = await Task.Run(cap.CloseRefusal); }
            catch { why = CloseRefuse.NotRunning; }
            var gapD = why.StartGapM; var gapText = double.IsNaN(gapD) ? "null" : Math.Round(gapD).ToString("0", inv);
            AppLog.Info("CAP", "«Замкнуть» на карте: в 500 м не обо что — не отправляю",
                "{\"gapM\":" + gapText + ",\"maxM\":" + 500d.ToString("0", inv)
                + ",\"why\":\"" + why.Kind + "\"}");
            if (CaptureSettings.VoiceOn(CaptureVoiceKind.StartStop))
                VoiceOut.Speak("CAP", CaptureFormat.CloseNothingVoice(why));
            StatusLabel.Text = L.F("map.capture.status", CaptureFormat.CloseNothingShort(why));

            bool show = false;
            // Showing the start is offered only when the reason allows it and the loop has at
            // least two points. Choosing it frames the loop's first and last points.
            if (CaptureFormat.CloseCanShowStart(why) && loop.Count >= 2)
                show = await DisplayAlert(CaptureFormat.CloseNothingTitle, CaptureFormat.CloseNothingText(why),
                    CaptureFormat.CloseShowStart, CaptureFormat.CloseOk);
            else
                await DisplayAlert(CaptureFormat.CloseNothingTitle, CaptureFormat.CloseNothingText(why),
                    CaptureFormat.CloseOk);
            if (show)
            {
                var pts = new List<GeoPoint> { new GeoPoint(loop[0].Lat, loop[0].Lon) };
                pts.Add(new GeoPoint(loop[^1].Lat, loop[^1].Lon));
                var (c, z) = CameraFit.Fit(pts, 0.6);
                _map!.SetCameraAsync(new CameraPosition(c, z), animated: true);
            }
            return;
        }

        AppLog.Info("CAP", "«Замкнуть» на карте: цели показаны", "{\"n\":" + targets.Count.ToString(inv) + ",\"kinds\":\""
            + string.Concat(targets.Select(t => t.Kind.ToString()[0])) + "\"}");

        // The last view point stands for the rider's position when target lines are drawn.
        if (view.Points.Count == 0) return;
        var me = view.Points[^1];

        string? startBreak = null;
        // When no target is the start, the refusal is asked again for text on a start lying beyond
        // a trail break.
        if (!targets.Any(x => x.Kind == CloseTargetKind.Start))
        {
            try { startBreak = CaptureFormat.StartBreakText(await Task.Run(cap.CloseRefusal)); }
            catch { startBreak = null; }
            if (startBreak != null)
                AppLog.Info("CAP", "«Замкнуть» на карте: старт рядом, но за разрывом следа — сказано");
        }

        // Numbered targets stay on the map only while the question is open. finally clears them
        // whatever the answer.
        ShowCloseTargets(targets, me.Lat, me.Lon);
        CloseTarget? pick = null;
        try
        {
            // One target gets a yes/no question. Several get a sheet of labels numbered from 1,
            // and the chosen label's index picks the target. Cancel gives -1 and nothing is
            // picked.
            if (targets.Count == 1)
            {
                if (await DisplayAlert(CaptureFormat.CloseAskTitle,
                        CaptureFormat.CloseConfirm(targets[0]) + (startBreak == null ? "" : "\n\n" + startBreak),
                        CaptureFormat.CloseGo, CaptureFormat.CloseCancel))
                    pick = targets[0];
            }
            else
            {
                var labels = targets.Select((t, idx) => CaptureFormat.TargetLabel(idx + 1, t)).ToArray();
                if (startBreak != null)
                    await DisplayAlertAsync(CaptureFormat.StartBreakTitle, startBreak, CaptureFormat.StartBreakOk);
                var chosen = await DisplayActionSheet(CaptureFormat.CloseAskTitle,
                    CaptureFormat.CloseCancel, null, labels);
                int pos = chosen == null ? -1 : Array.IndexOf(labels, chosen);
                if (pos >= 0) pick = targets[pos];
            }
        }
        finally { ClearCloseTargets(); }
        if (pick is null) return;

        AppLog.Info("CAP", "«Замкнуть» на карте: цель выбрана",
            "{\"kind\":\"" + pick.Kind + "\",\"distM\":" + Math.Round(pick.DistM).ToString("0", inv) + "}");
        cap.CloseTo(pick);
        StatusLabel.Text = L.F("map.capture.status", CaptureFormat.CloseToShort(pick));
    }

    /// <summary>
    /// Each target gets a line from the rider and a numbered marker, with ids starting at 1. The
    /// camera then frames the rider and all targets with padding 0.6.
    /// </summary>
    void ShowCloseTargets(IReadOnlyList<CloseTarget> targets, double myLat, double myLon)
    {
        ClearCloseTargets();
        var pts = new List<GeoPoint> { new GeoPoint(myLat, myLon) };
        for (int i = 0; i < targets.Count; i++)
        {
            var t = targets[i];
            var at = new GeoPoint(t.Lat, t.Lon);
            _map!.AddOrUpdatePolyline(new MapPolyline(CloseTargetLine + (i + 1),
                new List<GeoPoint> { new GeoPoint(myLat, myLon), at }, true));
            _map.AddOrUpdateMarker(new MapMarker(CloseTargetPin + (i + 1), at,
                MarkerKind.CloseTarget, (i + 1).ToString()));
            pts.Add(at);
        }
        _closeTargetsShown = targets.Count;
        var (center, z) = CameraFit.Fit(pts, 0.6);
        _map!.SetCameraAsync(new CameraPosition(center, z), animated: true);
    }

    /// <summary>
    /// Removes ids 1 to _closeTargetsShown, ignoring engine errors per id, then resets the count.
    /// </summary>
    void ClearCloseTargets()
    {
        for (int i = 1; i <= _closeTargetsShown; i++)
        {
            try { _map!.RemoveMarker(CloseTargetPin + i); } catch { }
            try { _map!.RemovePolyline(CloseTargetLine + i); } catch { }
        }
        _closeTargetsShown = 0;
    }

    /// <summary>
    /// Forces an engine refresh, re-applies layer visibility and capture init, then redraws the
    /// live contour or, with no capture running, the saved trail.
    /// </summary>
    void OnCaptureRedrawClicked(object sender, EventArgs e)
    {
        try
        {
            _map?.ForceRefresh();
            _map?.SetCaptureVisible(_captureOn);
            InitCaptureAsync();
            if (_capture is { IsRunning: true })
                DrawCaptureContour(_capture.View);
            else
                ShowSavedTrackAsync();
            StatusLabel.Text = L.T("map.capture.map_updated");
        }
        catch { }
    }

    /// <summary>
    /// Both card buttons are disabled for 1.5 seconds. Afterwards they are re-enabled on the main
    /// thread and the card is rebuilt, by which time IsRunning may have changed.
    /// </summary>
    void DebounceCaptureButton()
    {
        try
        {
            CaptureFirstButton.IsEnabled = false;
            CaptureSecondButton.IsEnabled = false;
            _ = Task.Delay(1500).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    CaptureFirstButton.IsEnabled = true;
                    CaptureSecondButton.IsEnabled = true;
                }
                catch { }
                ApplyCaptureCard();
            }));
        }
        catch { }
    }

    /// <summary>
    /// The recording's keep-screen-on wish is added to the capture argument, so passing false never
    /// turns the screen off during a recording that needs it.
    /// </summary>
    void ApplyKeepScreenOn(bool capture)
    {
        try
        {
            DeviceDisplay.Current.KeepScreenOn =
                capture | (_recorder.IsRecording && RecordingSettings.KeepScreenOn);
        }
        catch { }
    }

    /// <summary>
    /// Clears the start window, stops the runner, draws the idle card, releases the screen and
    /// keeps the trail visible.
    /// </summary>
    void StopCaptureUi()
    {
        _capStartUntil = DateTime.MinValue;
        _capture?.Stop();
        ApplyCaptureCard(false);
        ApplyKeepScreenOn(false);
        KeepTrailAfterStop();
    }

    /// <summary>
    /// The location dot is removed only when no recording owns it. The last view is redrawn with
    /// StartIndex -1, which drops the chord and start marker but keeps the trail lines. The land
    /// area is then refreshed.
    /// </summary>
    void KeepTrailAfterStop()
    {
        if (!_recorder.IsRecording) { try { _map!.SetMyLocation(null); } catch { } }

        try
        {
            var v = _lastView;
            v.StartIndex = -1;
            DrawCaptureContour(v);
        }
        catch { }
        StatusLabel.Text = L.F("map.capture.finished", CaptureFormat.TrailKeptShort);
        RefreshLandAsync();
    }

    /// <summary>
    /// forceRunning overrides the running state. Without it, the card counts as running if the
    /// runner is running or the start window is still open. Paused is read only without an
    /// override. Signed-out is true only when AppState resolves with no token. Texts are written
    /// only when they differ.
    /// </summary>
    void ApplyCaptureCard(bool? forceRunning = null)
    {
        try
        {
            CaptureCard.IsVisible = _captureOn;
            if (!_captureOn) return;
            bool isRun = _capture?.IsRunning == true;
            bool intent = forceRunning ?? (isRun || DateTime.UtcNow < _capStartUntil);
            bool paused = forceRunning == null && intent && isRun && _capture!.IsPaused;
            var view = intent ? (_capture?.View ?? CaptureContour.View.Empty) : CaptureContour.View.Empty;

            var app = IPlatformApplication.Current?.Services?.GetService<AppState>();
            bool verified = app is not { HasToken: false };

            var card = CaptureCardView.Card(intent, paused,
                CaptureCardView.PieceKm(view), CaptureCardView.ToStartM(view), _landM2, verified);
            _capFirst = card.FirstAction;
            _capSecond = card.SecondAction;

            if (CaptureTitle.Text != card.Title) CaptureTitle.Text = card.Title;
            if (CaptureSub.Text != card.Sub) CaptureSub.Text = card.Sub;
            if (CaptureFirstButton.Text != card.First) CaptureFirstButton.Text = card.First;
            CaptureSecondButton.IsVisible = card.Second != null;
            if (card.Second != null && CaptureSecondButton.Text != card.Second)
                CaptureSecondButton.Text = card.Second;

            if (_capShown != card.Kind)
            {
                _capShown = card.Kind;
                // A Close first action gets the amber primary colours. Any non-idle kind gets the
                // warning icon tint.
                bool primary = card.FirstAction == CaptureCardAction.Close;
                CaptureFirstButton.BackgroundColor = primary ? Ui.Amber : Ui.Accent;
                CaptureFirstButton.TextColor = primary ? Ui.OnSignal : Ui.AccentDeep;
                bool altIcon = card.Kind != CaptureCardKind.Idle;
                CaptureIconHost.BackgroundColor = altIcon ? Ui.WarnTint : Ui.SurfaceRaised;
                var tone = altIcon ? Ui.Amber : Ui.Muted;
                if (CaptureIconHost.Content is LineIcon lic) lic.SetColor(tone);
                else CaptureIconHost.Content = new LineIcon("flag", tone, 22, 1.8);
            }
        }
        catch (Exception ex) { AppLog.Warn("CAP", "плашка захвата: " + ex.GetType().Name); }
    }

    void OnCaptureFirstClicked(object sender, EventArgs e) => CaptureCardDo(_capFirst, sender, e);

    void OnCaptureSecondClicked(object sender, EventArgs e) => CaptureCardDo(_capSecond, sender, e);

    /// <summary>
    /// Each action re-checks the running state, since the card may be stale. Start runs only when
    /// stopped, Stop only when running, and Pause or Resume only when the pause state matches.
    /// </summary>
    void CaptureCardDo(CaptureCardAction a, object sender, EventArgs e)
    {
        bool isRun = _capture is { IsRunning: true };
        switch (a)
        {
            case CaptureCardAction.Start:  if (!isRun) OnCaptureButtonClicked(sender, e); break;
            case CaptureCardAction.Stop:   if (isRun) OnCaptureButtonClicked(sender, e); break;
            case CaptureCardAction.Close:  OnCaptureCloseNowClicked(sender, e); break;
            case CaptureCardAction.Pause:
                if (isRun && !_capture!.IsPaused) OnCapturePauseClicked(sender, e);
                break;
            case CaptureCardAction.Resume:
                if (isRun && _capture!.IsPaused) OnCapturePauseClicked(sender, e);
                break;
        }
    }

    /// <summary>
    /// Same land lookup as FitLandAsync without moving the camera. When signed out the area is
    /// cleared without a server call.
    /// </summary>
    async Task RefreshLandAsync()
    {
        try
        {
            var app = IPlatformApplication.Current?.Services?.GetService<AppState>();
            if (app is { HasToken: false })
            {
                _landM2 = null;
                MainThread.BeginInvokeOnMainThread(() => ApplyCaptureCard());
                return;
            }
            var me = await _api.GetCaptureMeAsync();
            _landM2 = me?.TotalM2;
            MainThread.BeginInvokeOnMainThread(() => ApplyCaptureCard());
        }
        catch (Exception ex) { AppLog.Warn("CAP", "плашка: своя земля: " + ex.GetType().Name); }
    }

    void ApplyPauseButton() => ApplyCaptureCard();

    /// <summary>
    /// Toggles pause, then disables the card buttons for 900 ms before rebuilding the card with the
    /// new state.
    /// </summary>
    void OnCapturePauseClicked(object sender, EventArgs e)
    {
        if (_capture is not { IsRunning: true }) return;
        if (_capture.IsPaused) _capture.Resume(); else _capture.Pause();
        CaptureFirstButton.IsEnabled = false;
        CaptureSecondButton.IsEnabled = false;
        _ = Task.Delay(900).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                CaptureFirstButton.IsEnabled = true;
                CaptureSecondButton.IsEnabled = true;
                ApplyPauseButton();
            }
            catch { }
        }));
    }

    /// <summary>
    /// Called on appearing. If no capture runs, the live drawing is cleared and the saved trail
    /// shown. If one runs, the capture layer is forced on and persisted, the contour drawn and the
    /// dot placed at the last point.
    /// </summary>
    void SyncWithCapture()
    {
        if (_capture == null) return;
        try
        {
            if (!_capture.IsRunning)
            {
                ClearCaptureContour(clearMe: true);
                ApplyCaptureCard();
                ShowSavedTrackAsync();
                return;
            }
            if (!_captureOn)
            {
                _captureOn = true;
                MapLayerPrefs.SetCapture(true);
                _seedInitializing = true;
                CaptureSwitch.IsToggled = true;
                _seedInitializing = false;
                SetIconColor(CaptureIcon, true);
            }
            CaptureRedrawButton.IsVisible = _captureOn;
            ApplyPauseButton();
            _map?.SetCaptureVisible(_captureOn);
            var snap = _capture.View;
            DrawCaptureContour(snap);
            var pts = snap.Points;
            if (pts.Count > 0)
            {
                var last = pts[^1];
                try { _map?.SetMyLocation(new GeoPoint(last.Lat, last.Lon), null, CaptureSettings.GpsAllSources); } catch { }
            }
            StatusLabel.Text = L.F("map.capture.background", pts.Count);
        }
        catch { }
    }

    /// <summary>
    /// The removed count is not used. The trail is redrawn from the saved data only when no capture
    /// is running.
    /// </summary>
    void OnTrailTidied(int removed)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (_capture is { IsRunning: true }) return;
                ClearCaptureContour(clearMe: true);
                ShowSavedTrackAsync();
            }
            catch { }
        });
    }

    /// <summary>
    /// Combines the server trail with local points not yet sent. Without a server trail, local
    /// points are used only if the stored state is active or paused. For example, server max seq
    /// 120 and unsent seqs 118 to 125 add 121 to 125, so extra is 5. Nodes are sorted by seq and at
    /// least two are needed.
    /// </summary>
    async Task ShowSavedTrackAsync()
    {
        try
        {
            var (track, fromServer) = await _api.GetCaptureTrackAsync(points: true);
            if (_capture is { IsRunning: true }) return;
            var nodes = new List<CaptureContour.Node>();
            var from = "";
            if (fromServer && track is not null)
                foreach (var z in track.Pts)
                    nodes.Add(new CaptureContour.Node(z.Lat, z.Lon, z.Ts.ToUniversalTime(), z.Seq, z.Gap));
            var store = new CaptureTrackStore();
            if (!fromServer)
            {
                var state = (await store.GetStateAsync()).State;
                if (state != "active" && state != "paused") return;
                foreach (var z in await store.AllAsync())
                    nodes.Add(new CaptureContour.Node(z.Lat, z.Lon, new DateTime(z.TsTicks, DateTimeKind.Utc), z.Seq, z.Gap));
                from = L.T("map.capture.from_phone");
            }
            else
            {
                int have = nodes.Count > 0 ? nodes.Max(n => n.Seq) : 0;
                int extra = 0;
                foreach (var z in await store.UnsentAsync(int.MaxValue))
                    if (z.Seq > have) { nodes.Add(new CaptureContour.Node(z.Lat, z.Lon, new DateTime(z.TsTicks, DateTimeKind.Utc), z.Seq, z.Gap)); extra++; }
                if (extra > 0) from = L.F("map.capture.from_extra", extra);
            }
            if (nodes.Count < 2) return;

            nodes.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            var c = new CaptureContour();
            c.Load(nodes);
            var view = c.Snapshot();
            double km = c.LengthM() / 1000.0;
            // Checked again after the awaits, since a capture may have started meanwhile and its
            // drawing would be overwritten.
            if (_capture is { IsRunning: true }) return;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    DrawCaptureContour(view);
                    StatusLabel.Text = L.N("map.capture.trail.n", view.Points.Count,
                        ScreenUnits.Km(km), from);
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Prefers the runner's own view. If it is empty while running, a view is built from the
    /// progress points with no gaps. If it is empty and stopped, nothing is drawn. Length is shown
    /// once it passes 0.1 km.
    /// </summary>
    void OnCaptureLoopProgress(object sender, IReadOnlyList<CapturePointDto> pts)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                var v = _capture?.View ?? CaptureContour.View.Empty;
                if (v.Points.Count == 0 && _capture is not { IsRunning: true }) return;
                DrawCaptureContour(v.Points.Count > 0 ? v : ViewOf(pts, pts.Select(_ => false).ToList()));
                var km = _capture?.TrackKm ?? 0;
                StatusLabel.Text = km > 0.1
                    ? L.F("map.capture.pts_trail", pts.Count, ScreenUnits.Km(km))
                    : L.F("map.capture.pts", pts.Count);
                ApplyPauseButton();
            }
            catch { }
        });
    }

    /// <summary>
    /// Plan receives the previous counts and signature, and returns lines to send, ids to remove
    /// and the new counts, which are stored for the next call. A chord from the last point back to
    /// the start is drawn with 3 or more points from StartIndex; for example, StartIndex 10 needs
    /// at least 13 points.
    /// </summary>
    void DrawCaptureContour(CaptureContour.View v)
    {
        _lastView = v;
        var pts = v.Points;

        var plan = CaptureTrailDraw.Plan(v, _pastSig, _capPieces, _capPast, _capBridges, _capWaves);
        foreach (var ln in plan.Send)
        {
            var pl = new List<GeoPoint>(ln.Points.Count);
            foreach (var (la, lo) in ln.Points) pl.Add(new GeoPoint(la, lo));
            _map!.AddOrUpdatePolyline(new MapPolyline(ln.Id, pl, ln.Current));
        }
        foreach (var id in plan.Remove)
            try { _map!.RemovePolyline(id); } catch { }
        _capPieces = plan.CurCount;
        _capPast = plan.PastCount;
        _capBridges = plan.BridgeCount;
        _capWaves = plan.WaveCount;
        _pastSig = plan.PastSig;

        int start = v.StartIndex;
        if (start >= 0 && pts.Count - start >= 3)
        {
            var sp = pts[start];
            var lp = pts[^1];
            _map!.AddOrUpdatePolyline(new MapPolyline(CaptureChordLineId,
                new List<GeoPoint> { new GeoPoint(lp.Lat, lp.Lon), new GeoPoint(sp.Lat, sp.Lon) },
                IsAccent: false));
        }
        else
        {
            try { _map!.RemovePolyline(CaptureChordLineId); } catch { }
        }

        // The start marker shows whenever a start index exists, even when the chord is too short
        // to draw.
        if (start >= 0)
        {
            var sp = pts[start];
            _map!.AddOrUpdateMarker(new MapMarker(CaptureStartMarkerId,
                new GeoPoint(sp.Lat, sp.Lon), MarkerKind.Start, L.T("map.capture.start_marker")));
        }
        else
        {
            try { _map!.RemoveMarker(CaptureStartMarkerId); } catch { }
        }
    }

    /// <summary>
    /// Gap indices come from the true flags, skipping index 0. The view has no start (-1).
    /// </summary>
    static CaptureContour.View ViewOf(IReadOnlyList<CapturePointDto> pts, IReadOnlyList<bool> gaps)
    {
        var g = new List<int>();
        for (int i = 1; i < gaps.Count; i++) if (gaps[i]) g.Add(i);
        return new CaptureContour.View(pts, g, -1, null, null);
    }

    /// <summary>
    /// At least current-line id 0 is removed even when the count is 0, because of Math.Max(1, …).
    /// Counts and the signature reset so the next Plan draws from scratch. The dot is kept while a
    /// recording owns it.
    /// </summary>
    void ClearCaptureContour(bool clearMe = true)
    {
        for (int i = 0; i < Math.Max(1, _capPieces); i++)
            try { _map!.RemovePolyline(CaptureTrailDraw.CurrentId(i)); } catch { }
        for (int i = 0; i < _capPast; i++)
            try { _map!.RemovePolyline(CaptureTrailDraw.PastId(i)); } catch { }
        for (int i = 0; i < _capBridges; i++)
            try { _map!.RemovePolyline(CaptureTrailDraw.BridgeId(i)); } catch { }
        for (int i = 0; i < _capWaves; i++)
            try { _map!.RemovePolyline(CaptureTrailDraw.WaveId(i)); } catch { }
        _capPieces = 0;
        _capPast = 0;
        _capBridges = 0;
        _capWaves = 0;
        _pastSig = "";
        try { _map!.RemovePolyline(CaptureChordLineId); } catch { }
        try { _map!.RemoveMarker(CaptureStartMarkerId); } catch { }
        if (clearMe && !_recorder.IsRecording)
            try { _map!.SetMyLocation(null); } catch { }
    }

    /// <summary>
    /// Applies the gained area to the capture layer, then clears the live contour but keeps the
    /// location dot. The status adds marks only when the formatter returns any.
    /// </summary>
    void OnCaptureLoopCaptured(object sender, CaptureLoopResponse resp)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                _map!.CaptureApplyGained(resp.GainedGeoJson, resp.GainedM2);
                ClearCaptureContour(clearMe: false);
                if (_capture is { } cap && !cap.SpeaksItself
                    && CaptureSettings.VoiceOn(CaptureVoiceKind.Captured))
                    VoiceOut.Speak("CAP", CaptureFormat.Captured(resp));
                StatusLabel.Text = CaptureFormat.Marks(resp).Length > 0
                    ? L.F("map.capture.gained_marks", FormatArea(resp.GainedM2), CaptureFormat.Marks(resp))
                    : L.F("map.capture.gained", FormatArea(resp.GainedM2));
            }
            catch { }
        });
    }

    void OnCaptureLoopRejected(object sender, CaptureRejectInfo reject)
    {
        MainThread.BeginInvokeOnMainThread(() =>
            StatusLabel.Text = L.F("map.capture.status", reject.Message));
    }

    static string FormatArea(double m2) => CaptureFormat.Area(m2);

    /// <summary>
    /// For riding, map track points become ride points with their index as sequence and the current
    /// UTC time. At least two points are needed.
    /// </summary>
    async void OnUserTrackTapped(object? sender, UserTrackTappedEventArgs e)
    {
        try
        {
            var choice = await DisplayActionSheet(
                L.F("map.track.tap_title", e.Title),
                L.T("common.close"), null,
                L.T("map.track.view_route"), L.T("track.view.act_ride"));

            if (choice == L.T("map.track.view_route"))
            {
                await Nav.OpenMapTrackView(Navigation, _api,
                    e.TrackId, e.Title, null, null);
                return;
            }

            if (choice == L.T("track.view.act_ride"))
            {
                var pts = await _api.GetMapTrackPointsAsync(e.TrackId);
                if (pts == null || pts.Count < 2)
                {
                    await DisplayAlert(L.T("tab.tracks.navigation"),
                        L.T("map.track.load_failed"), L.T("common.ok"));
                    return;
                }

                var navPts = new List<RidePointDto>(pts.Count);
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    navPts.Add(new RidePointDto(i, p.Lat, p.Lon, null, null,
                        DateTime.UtcNow, p.GapReason, p.Marker, null));
                }

                var url = _config.Current.ApiBaseUrl ?? "https://rides.example/api";
                await NavigationSession.StartAsync(this, Navigation,
                    e.Title, navPts, url, null, null);
            }
        }
        catch { }
    }

    /// <summary>
    /// With no name, the title falls back to the kind name.
    /// </summary>
    async void OnSeedPointTapped(object? sender, SeedPointTappedEventArgs e)
    {
        var kindName = MapPageText.KindName(e.Kind);
        var title = string.IsNullOrWhiteSpace(e.Name) ? kindName : e.Name;
        var body = string.IsNullOrWhiteSpace(e.Name)
            ? $"{kindName}\n{MapPageText.F5(e.Point.Lat)}, {MapPageText.F5(e.Point.Lon)}"
            : $"{kindName}\n{MapPageText.F5(e.Point.Lat)}, {MapPageText.F5(e.Point.Lon)}";
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try { await DisplayAlert(title, body, L.T("common.close")); } catch { }
        });
    }

    static string WriteAction => L.T("map.rider.write");
    static string FollowAction => L.T("map.rider.follow");

    RiderFollow? _toRiderObj;
    /// <summary>
    /// Created on first use. pageDrawsMe tells it the page owns the location dot while a capture
    /// runs. When follow stops, keep-screen-on is recomputed from capture and recording.
    /// </summary>
    RiderFollow ToRider => _toRiderObj ??= new RiderFollow(
        _map!, _api, MapHost, "MAP",
        onStopped: () => {
            var cap = _capture;
            ApplyKeepScreenOn(cap is { IsRunning: true } && CaptureSettings.KeepScreenOn);
        },
        pageDrawsMe: () => _capture is { IsRunning: true },
        below: new View[] { SyncIndicator });

    void OnWriteToUserTapped(object? sender, WriteToUserEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await Nav.WriteToAsync(this, _api, e.UserId); }
            catch (Exception ex) { AppLog.Warn("DM", "«Написать» с карты: " + ex.GetType().Name); }
        });
    }

    /// <summary>
    /// Role 1 is a fox and 2 a hunter. A hunter with broadcast on who taps a fox gets hunt, follow
    /// and write choices. Every other tap fetches rider info and shows a card.
    /// </summary>
    async void OnLiveRiderTapped(object? sender, LiveRiderTappedEventArgs e)
    {
        bool tappedFox = e.Role == 1;
        bool tappedHunter = e.Role == 2;
        var who = tappedFox ? L.T("map.rider.fox")
            : tappedHunter ? L.T("map.rider.hunter") : L.T("map.rider.name");
        var nick = string.IsNullOrWhiteSpace(e.Nick) ? who : ProfileName.Short(e.Nick!, 20);
        bool iAmHunter = LiveBroadcastSettings.Role == 2 && LiveBroadcastSettings.Enabled;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
            if (tappedFox && iAmHunter)
            {
                var choice = await DisplayActionSheet(
                    L.F("map.rider.fox_title", nick),
                    L.T("common.cancel"), null,
                    L.T("map.rider.hunt_it"), FollowAction, WriteAction);
                if (choice == L.T("map.rider.hunt_it")) await TrySelectHunt(e.UserId, nick);
                else if (choice == FollowAction) await ToRider.StartAsync(e.UserId, nick, e.Point);
                else if (choice == WriteAction) await Nav.WriteToAsync(this, _api, e.UserId);
                return;
            }

            var (info, infoError) = await _api.GetRiderInfoAsync(e.UserId);
            await ShowRiderCardAsync(e.UserId, info, who, nick, tappedFox, tappedHunter, infoError, e.Point);
            }
            catch { }
        });
    }

    /// <summary>
    /// Follow is offered only when a position is known, the rider is not reported offline (age of 0
    /// or more, or no info), and this rider is not already being followed. If the modal push fails,
    /// a plain alert is shown instead.
    /// </summary>
    async Task ShowRiderCardAsync(Guid userId, LiveRiderInfoDto? info, string who,
        string fallbackNick, bool tappedFox, bool tappedHunter,
        string? infoError = null, GeoPoint? at = null)
    {
        var title = info?.Nickname?.Trim();
        var name = string.IsNullOrEmpty(title) ? L.T("map.rider.name") : ProfileName.Short(title!, 20);

        var role = tappedFox ? L.T("map.rider.fox")
            : tappedHunter ? L.T("map.rider.hunter")
            : L.T("map.rider.on_air");
        var avatar = _api.AbsoluteUrl(info?.AvatarUrl);
        var onlineText = info != null ? OnlineText(info.AgeSeconds) : L.T("nav.offline.title");
        try
        {
            var card = new RiderCardPage(name, role, avatar, onlineText)
            {
                OnWriteMessage = async () => await Nav.WriteToAsync(this, _api, userId)
            };
            if (at is { } gp && (info == null || info.AgeSeconds >= 0))
            {
                if (_toRiderObj is not { Active: true } || _toRiderObj.TargetId != userId)
                    card.OnFollow = async () => await ToRider.StartAsync(userId, name, gp);
            }
            await Navigation.PushModalAsync(card);
        }
        catch
        {
            await DisplayAlert(name, role + "\n\n" + onlineText, L.T("common.close"));
        }
    }

    /// <summary>
    /// Negative age means offline. Under 15 s is "now", under 60 s shows seconds, under 3600 s
    /// whole minutes (for example, 125 gives 2), and otherwise whole hours (7300 gives 2).
    /// </summary>
    static string OnlineText(int ageSeconds)
    {
        if (ageSeconds < 0) return L.T("map.online.off");
        if (ageSeconds < 15) return L.T("map.online.now");
        if (ageSeconds < 60) return L.F("map.online.sec", ageSeconds);
        if (ageSeconds < 3600) return L.F("map.online.min", ageSeconds / 60);
        return L.F("map.online.hour", ageSeconds / 3600);
    }

    /// <summary>
    /// created and already_active request an immediate hunt poll. too_far shows the rounded
    /// distance when present, against a 1 km limit.
    /// </summary>
    async Task TrySelectHunt(Guid foxUserId, string nick)
    {
        var r = await _api.HuntSelectAsync(foxUserId);
        if (r == null)
        {
            await DisplayAlert(L.T("journal.cat.hunt"), L.T("map.hunt.failed"), L.T("common.ok"));
            return;
        }

        if (r.Status is "created" or "already_active")
            HuntPollRule.RequestNow();

        var msg = r.Status switch
        {
            "created" => L.F("map.hunt.created", nick),
            "already_active" => L.F("map.hunt.already", nick),
            "too_far" when r.DistanceM is { } d => L.F("map.hunt.too_far",
                ScreenUnits.M(Math.Round(d), "0"), ScreenUnits.Km(1.0, "0")),
            "too_far" => L.F("map.hunt.too_far_nodist", ScreenUnits.Km(1.0, "0")),
            "fox_not_live" => L.T("map.hunt.fox_off"),
            "not_fox" => L.T("map.hunt.not_fox"),
            "self" => L.T("map.hunt.self"),
            _ => L.T("map.hunt.error"),
        };
        await DisplayAlert(L.T("journal.cat.hunt"), msg, L.T("common.ok"));
    }

    /// <summary>
    /// Asks for permission if needed, then tries the cached position and, failing that, a
    /// best-accuracy reading with a 10-second timeout. The result must pass IsValidCoord. The
    /// camera moves to it at zoom 15.
    /// </summary>
    async void OnLocateClicked(object sender, EventArgs e)
    {
        try
        {
            var st = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (st != PermissionStatus.Granted)
                st = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (st != PermissionStatus.Granted)
            {
                StatusLabel.Text = L.T("track.nav.no_perm");
                return;
            }

            StatusLabel.Text = L.T("map.locate.searching");

            // Take the last cached reading first. After a reboot there is none and
            // GetLastKnownLocationAsync returns null, so then ask for a live fix.
            Microsoft.Maui.Devices.Sensors.Location? loc = null;
            try { loc = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLastKnownLocationAsync(); }
            catch { }

            if (loc is null || !IsValidCoord(loc.Latitude, loc.Longitude))
            {
                var req = new Microsoft.Maui.Devices.Sensors.GeolocationRequest(
                    Microsoft.Maui.Devices.Sensors.GeolocationAccuracy.Best,
                    TimeSpan.FromSeconds(10));
                try { loc = await Microsoft.Maui.Devices.Sensors.Geolocation.GetLocationAsync(req); }
                catch { /* GPS sleeps or is off — see below */ }
            }
            if (loc is null)
            {
                StatusLabel.Text = L.T("map.locate.null");
                return;
            }
            if (!IsValidCoord(loc.Latitude, loc.Longitude))
            {
                StatusLabel.Text = L.F("map.locate.junk", MapPageText.F5(loc.Latitude), MapPageText.F5(loc.Longitude));
                return;
            }

            var p = new GeoPoint(loc.Latitude, loc.Longitude);
            _map!.SetMyLocation(p);
            await _map.SetCameraAsync(new CameraPosition(p, 15), animated: true);
            StatusLabel.Text = L.F("map.locate.me", MapPageText.F5(loc.Latitude), MapPageText.F5(loc.Longitude), "");
        }
        catch (FeatureNotEnabledException)
        {
            StatusLabel.Text = L.T("map.locate.gps_off");
        }
        catch (Exception)
        {
            StatusLabel.Text = L.T("map.locate.error");
        }
    }

    async void OnBackClicked(object sender, EventArgs e)
    {
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }

    void OnToggleThemeClicked(object sender, EventArgs e)
    {
        _theme = MapThemeStore.Next();
        _map!.SetTheme(_theme);
        ThemeButton.Text = MapThemeStore.Label(_theme);
    }

    /// <summary>
    /// The diagnostic event is static, so messages from any other engine instance are ignored.
    /// </summary>
    void OnMapDiagnostic(object sender, string msg)
    {
        if (!ReferenceEquals(sender, _map)) return;
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = "MAP: " + msg);
    }

    /// <summary>
    /// Waits 300 ms after appearing, then wakes the engine on the main thread.
    /// </summary>
    async Task WakeMapSoonAsync()
    {
        await Task.Delay(300);
        MainThread.BeginInvokeOnMainThread(() => _map!.WakeMap());
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The shown flag is set before StartCamera so the fit rule and camera memory see the page
        // as visible.
        _shown = true;
        _toRiderObj?.Resume();
        // Removing before adding keeps one subscription each, since OnAppearing can run many times
        // without a matching OnDisappearing; the recorder is a singleton that outlives the page.
        Map.MapLibreWeb.MapLibreWebEngine.Diagnostic -= OnMapDiagnostic;
        Map.MapLibreWeb.MapLibreWebEngine.Diagnostic += OnMapDiagnostic;
        CaptureTrackSync.TrailTidied -= OnTrailTidied;
        CaptureTrackSync.TrailTidied += OnTrailTidied;
        DiagLog.OnScreen -= OnDiagScreen;
        DiagLog.OnScreen += OnDiagScreen;
        _recorder.PointAccepted -= OnPointAccepted;
        _recorder.PointAccepted += OnPointAccepted;
        _recorder.StatusChanged -= OnStatusChanged;
        _recorder.StatusChanged += OnStatusChanged;
        _recorder.SyncStateChanged -= OnSyncStateChanged;
        _recorder.SyncStateChanged += OnSyncStateChanged;
        _recorder.Stopped -= OnStopped;
        _recorder.Stopped += OnStopped;
        _recorder.Error -= OnRecorderError;
        _recorder.Error += OnRecorderError;
        if (Window != null)
        {
            Window.Resumed -= OnWindowResumedForBattery;
            Window.Resumed += OnWindowResumedForBattery;
        }
        // The safety wave is active only while the fall detector is off.
        SafetyWave.Active = !FallAlertSettings.DetectorEnabled;
        _ = WakeMapSoonAsync();
        // A focus asked by another screen wins over the start-camera rule; it is consumed once.
        bool fitting = StartCamera(FocusRequest != null);
        // Runs after StartCamera, which was told a focus was asked, so the focused camera is not
        // overridden by the rule.
        ApplyFocusRequest();
        // The runner is attached before SyncWithCapture reads its running state and view.
        _capture?.Attach();
        SyncWithCapture();
        // A land fit brings the own land with it; otherwise the capture card asks for it here.
        if (!fitting && _captureOn) _ = RefreshLandAsync();
        StartLiveDownlink();
        _ = DrawMyPointsAsync();
        SyncStonesSwitch();
        _art?.Appear();
        RefreshBatteryWarning();
        // Awaited last, so the catch-up happens after every handler is in place.
        await SyncWithRecorderAsync();
    }

    /// <summary>
    /// Drops the static and window subscriptions and switches keep-screen-on off. Recorder handlers
    /// stay attached, and OnAppearing's remove-then-add keeps one of each.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _shown = false;
        SafetyWave.Active = false;
        try
        {
            DeviceDisplay.Current.KeepScreenOn = false;
        }
        catch { }
        if (Window != null) Window.Resumed -= OnWindowResumedForBattery;
        Map.MapLibreWeb.MapLibreWebEngine.Diagnostic -= OnMapDiagnostic;
        CaptureTrackSync.TrailTidied -= OnTrailTidied;
        DiagLog.OnScreen -= OnDiagScreen;
        try { _capture?.Detach(); }
        catch { }
        StopLiveDownlink();
        _art?.Disappear();
        _toRiderObj?.Pause();
    }

    void OnDiagScreen(string shortLine) => MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = shortLine);

    void OnWindowResumedForBattery(object? sender, EventArgs e)
        => MainThread.BeginInvokeOnMainThread(RefreshBatteryWarning);

    /// <summary>
    /// The warning badge and amber start-button outline appear when the platform supports the check
    /// and the app is not exempt from battery optimisation. A missing resource falls back to the Ui
    /// colours.
    /// </summary>
    void RefreshBatteryWarning()
    {
        var show = _battery.IsSupported && !_battery.IsIgnoringBatteryOptimizations();
        BatteryWarnBadge.IsVisible = show;
        if (show)
        {
            var amber = (Color?)Application.Current?.Resources["AccentWarm"] ?? Ui.Amber;
            StartButton.BorderColor = amber;
            StartButton.BorderWidth = 1.5;
            StartButton.TextColor = amber;
        }
        else
        {
            StartButton.BorderWidth = 0;
            StartButton.TextColor = (Color?)Application.Current?.Resources["TextPrimary"] ?? Ui.Ink;
        }
    }

    /// <summary>
    /// The preference is set before the dialog, so a dismissed dialog still counts as prompted.
    /// </summary>
    async Task MaybePromptBatteryFirstTimeAsync()
    {
        if (!_battery.IsSupported) return;
        if (_battery.IsIgnoringBatteryOptimizations()) return;
        if (Preferences.Get(PrefBatteryPrompted, false)) return;

        Preferences.Set(PrefBatteryPrompted, true);
        await ShowBatteryDialogAsync();
    }

    async void OnBatteryBadgeTapped(object sender, TappedEventArgs e)
    {
        await ShowBatteryDialogAsync();
    }

    /// <summary>
    /// Later or dismissal does nothing. Otherwise the system request or the battery settings screen
    /// is opened.
    /// </summary>
    async Task ShowBatteryDialogAsync()
    {
        var allow = L.T("map.battery.allow");
        var open = L.T("map.battery.open");
        string choice = await DisplayActionSheet(
            L.T("map.battery.body"),
            L.T("common.later"),
            null,
            allow,
            open);

        if (choice == allow) _battery.RequestIgnore();
        else if (choice == open) _battery.OpenBatterySettings();
    }
}
