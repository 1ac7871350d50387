/*
 * Shows the live riders map: the constructor mounts the map engine, subscribes to its tap events,
 * and restores layer toggles from stored preferences before sending them to the engine. While the
 * page is visible, a dispatcher timer polls the server every three seconds for riders inside the
 * current map bounds and replaces the rider markers. Leaving the page stops the timer, clears the
 * markers and detaches handlers. Layer chips and switches keep one boolean field per point kind,
 * save each change, and resend the whole filter. Rider taps lead to a hunt action sheet or a rider
 * card, and the broadcast button toggles live broadcasting through the settings and the track
 * recorder.
 */
using System.Globalization;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Map.MapLibreWeb;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Карта живых райдеров ("Карта ЛАЙВ").
/// </summary>
public partial class MapLivePage : ContentPage
{
    private readonly ApiClient _api;
    private readonly RemoteConfig _config;
    private readonly TrackRecorder _recorder;
    /// <summary>
    /// Filled by the first successful GetMeAsync in OnLiveTick and kept for the page's lifetime;
    /// the rider card compares against it so no follow action is offered for your own marker.
    /// </summary>
    private Guid? _myUserId;
    private readonly IBatteryOptimization _battery;
    /// <summary>
    /// Preference key that records that the first-time battery optimization dialog has already been
    /// shown.
    /// </summary>
    private const string PrefBatteryPrompted = "rec_battery_prompted";
    private readonly IMapEngine _map;
    private ArtifactMapLayer _art;
    /// <summary>
    /// Set while switches are changed from code, so their Toggled handlers return early instead of
    /// writing the value back to preferences and resending filters.
    /// </summary>
    private bool _seedInitializing;
    /// <summary>
    /// Non-null only between StartLiveDownlink and StopLiveDownlink, which also makes it the
    /// "already polling" flag.
    /// </summary>
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _liveTimer;
    /// <summary>
    /// True while a nearby-riders request is awaiting; ticks that arrive meanwhile are dropped
    /// rather than queued.
    /// </summary>
    private bool _livePollInFlight;
    private const int LivePollMs = 3000;
    private MapTheme _theme = MapThemeStore.Current;

    /// <summary>
    /// Each flag is read once from stored layer preferences at construction and from then on is the
    /// value PushSeedFilters sends and the chips display.
    /// </summary>
    private bool _seedLines = SeedPref("lines");
    private bool _seedChargerEv = SeedPref("charger_ev");
    private bool _seedBikeShop = SeedPref("bike_shop");
    private bool _seedBikeRepair = SeedPref("bike_repair");
    private bool _seedSkatepark = SeedPref("skatepark");
    private bool _seedWater = SeedPref("water");
    private bool _seedToilet = SeedPref("toilet");
    private bool _seedDanger = SeedPref("danger");
    private bool _seedOther = SeedPref("other");

    /// <summary>
    /// Built on first use by SeedChips and reused afterwards.
    /// </summary>
    private Microsoft.Maui.Controls.Border[]? _seedChips;

    /// <summary>
    /// Its Enabled flag is overwritten from LiveBroadcastSettings.FollowCamera every time the page
    /// appears.
    /// </summary>
    private readonly LiveFollowRule _follow = new(true, 60, 30, 10);

    /// <summary>
    /// Stays null until ToRider is first read; the lifecycle methods and the camera handler check
    /// it with null-conditional access.
    /// </summary>
    RiderFollow? _toRiderObj;

    public MapLivePage(ApiClient api, RemoteConfig config, TrackRecorder recorder, IBatteryOptimization battery)
    {
        // Named XAML elements must exist before anything below touches them.
        InitializeComponent();
        LineIcon.Into(LayersIconHost, "layers", "Accent");
        _api = api;
        _config = config;
        _battery = battery;
        Crumbs.SetPath((L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.live"), () => Nav.GoToSection(Navigation)), (L.T("map.live.title"), null));
        _recorder = recorder;

        // Falls back to a no-op runtime when the service container has no IWebViewRuntime
        // registered.
        var wv = IPlatformApplication.Current?.Services.GetService<IWebViewRuntime>() ?? new WebViewRuntimeNoop();
        // The engine factory gets the configured API base URL, or a fixed default when the config
        // has none.
        _map = MapMount.Attach(MapHost, () => MapEngineFactory.Create(_config.Current.ApiBaseUrl ?? "https://wheels-api.example/api"), wv);
        DiagLog.Write("map", $"engine: {MapEngineKind.MapLibreWeb}");
        _map.ShowSeed();
        _map.SeedPointTapped += OnSeedPointTapped;
        _map.LiveRiderTapped += OnLiveRiderTapped;
        _map.WriteToUserTapped += OnWriteToUserTapped;
        // Lambdas let the artifact layer read ToRider lazily, so the follow object is created only
        // when the layer actually needs it, and let it write to the status label.
        _art = new ArtifactMapLayer(_map, this, () => ToRider, () => _toRiderObj, new Action<string>(t => StatusLabel.Text = t));

        DiagLog.OnScreen += OnDiagScreen;

        // The switches and chips are set from the fields first, then PushSeedFilters sends the
        // same state to the engine, so the UI and the map start out matching.
        InitSeedSwitches();
        HookLayersHeightLimit();
        PushSeedFilters();
    }

    private async void OnOpenBroadcastSettingsClicked(object sender, EventArgs e)
    {
        await Nav.OpenBroadcastSettings(Navigation, _api);
    }

    private void InitSeedSwitches()
    {
        // Setting IsToggled raises OnSeedFilterToggled; the guard stops that handler from
        // rewriting the preference and pushing filters during setup.
        _seedInitializing = true;
        SeedLinesSwitch.IsToggled = _seedLines;
        _seedInitializing = false;

        SetIconColor(SeedLinesIcon, _seedLines);
        // Chips are not switches, so they are only repainted here without any guard.
        RefreshSeedChips();
        SyncStonesSwitch();
    }

    /// <summary>Подтянуть тумблер камней с диска.</summary>
    private void SyncStonesSwitch()
    {
        // Read from storage on every call, so a value changed elsewhere appears when the page
        // reappears or the layers panel opens.
        var on = MapLayerPrefs.Stones();
        _seedInitializing = true;
        // try/finally clears the guard even if the setter throws, so later user toggles are not
        // silently ignored.
        try { StonesSwitch.IsToggled = on; }
        finally { _seedInitializing = false; }
        SetIconColor(StonesIcon, on);
    }

    /// <summary>Тумблер «Камни»: вкл/выкл слоя.</summary>
    private void OnStonesToggled(object? sender, ToggledEventArgs e)
    {
        // Returns for programmatic changes made inside SyncStonesSwitch.
        if (_seedInitializing) return;
        var on = StonesSwitch.IsToggled;
        MapLayerPrefs.SetStones(on);
        SetIconColor(StonesIcon, on);
        LayersHintLabel.Text = on ? L.T("map.stones.on") : L.T("map.stones.off");
        AppLog.Info("ART", on ? "слой «Камни» включён" : "слой «Камни» выключен");
        // The stones layer is drawn by the artifact layer, not by SeedFilter, so it is redrawn
        // directly instead of calling PushSeedFilters.
        _art?.Redraw();
    }

    private void OnLayerChipTapped(object? sender, EventArgs e)
    {
        // Each chip's ClassId carries its kind key, the same string used for the preference key
        // and in IsSeedKindOn.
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
            // An unknown kind returns before anything is saved or repainted.
            default: return;
        }

        // Reads the flag back after toggling so the chip, the preference and the hint all agree;
        // for example, with water on, a tap makes it false, draws the chip inactive and saves
        // false under "water".
        var on = IsSeedKindOn(kind);
        SetChipState(chip, on);
        SeedPrefSet(kind, on);
        LayersHintLabel.Text = MapPageText.LayerHint(kind, on);
        PushSeedFilters();
    }

    /// <summary>
    /// "lines" is not a chip kind and is handled by its own switch; any unmatched key yields false,
    /// so such a chip is drawn inactive.
    /// </summary>
    private bool IsSeedKindOn(string kind) => kind switch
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
    /// If the application resources are missing or a key does not resolve to a Color, that property
    /// is left unchanged.
    /// </summary>
    private static void SetChipState(Border chip, bool on)
    {
        var res = Application.Current?.Resources;
        if (res is null) return;

        if (res.TryGetValue(on ? "SurfaceActive" : "BgSunken", out var bg) && bg is Microsoft.Maui.Graphics.Color bgc)
            chip.BackgroundColor = bgc;

        if (res.TryGetValue(on ? "Accent" : "BorderSubtle", out var st) && st is Microsoft.Maui.Graphics.Color stc)
            chip.Stroke = new SolidColorBrush(stc);

        // The on state is shown by a thicker stroke as well as colors.
        chip.StrokeThickness = on ? 2 : 1;
        // Opacity is always reset to full; state is conveyed only by color and thickness.
        chip.Opacity = 1.0;

        // The icon is recolored only when the chip's direct content is a Path.
        if (chip.Content is Microsoft.Maui.Controls.Shapes.Path icon)
            SetIconColor(icon, on);
    }

    private static void SetIconColor(Microsoft.Maui.Controls.Shapes.Path icon, bool on)
    {
        var res = Application.Current?.Resources;
        if (res is null) return;
        var key = on ? "Accent" : "TextMuted";
        if (res.TryGetValue(key, out var c) && c is Microsoft.Maui.Graphics.Color color)
            icon.Fill = new SolidColorBrush(color);
    }

    private void RefreshSeedChips()
    {
        // ClassId selects the flag, so each chip is repainted from its own field.
        foreach (var chip in SeedChips)
            SetChipState(chip, IsSeedKindOn(chip.ClassId));
    }

    /// <summary>
    /// The order here does not matter; what ties each chip to a flag is its ClassId.
    /// </summary>
    private Border[] SeedChips =>
        _seedChips ??= new[]
        {
            SeedChargerChip,
            SeedBikeShopChip,
            SeedBikeRepairChip,
            SeedSkateparkChip,
            SeedWaterChip,
            SeedToiletChip,
            SeedDangerChip,
            SeedOtherChip
        };

    /// <summary>Плавающий попап: высота попапа ≤ высоты оверлея (не обрезается снизу).</summary>
    private void HookLayersHeightLimit()
    {
        // Keeps the scrolling panel no taller than the overlay minus 48 units, but never below
        // 220; an overlay 600 high gives 552, one 200 high gives 220.
        LayersOverlay.SizeChanged += (_, _) =>
        {
            // Skips layout passes where the overlay has no height yet.
            if (LayersOverlay.Height <= 0) return;
            LayersScroll.MaximumHeightRequest = Math.Max(220, LayersOverlay.Height - 48);
        };
    }

    /// <summary>
    /// Always sends all nine flags together, so the engine never combines an old filter with a
    /// partial update.
    /// </summary>
    private void PushSeedFilters()
    {
        _map.SetSeedFilters(new SeedFilter(_seedLines, _seedChargerEv, _seedBikeShop, _seedBikeRepair,
            _seedSkatepark, _seedWater, _seedToilet, _seedDanger, _seedOther));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _toRiderObj?.Resume();
        // Unsubscribing before subscribing keeps a single handler on this static event when the
        // page appears repeatedly.
        MapLibreWebEngine.Diagnostic -= OnMapDiagnostic;
        MapLibreWebEngine.Diagnostic += OnMapDiagnostic;

        // «Размер карты» из настроек.
        try { _map.SetMapTextScale(RecordingSettings.MapTextScale); } catch { }

        // The safety wave shows only when the fall detector is turned off.
        SafetyWave.Active = !FallAlertSettings.DetectorEnabled;

        // Waits 300 ms off the UI thread, then wakes the map on the main thread; the task is not
        // awaited, so the rest of the setup continues immediately.
        _ = Task.Run(async () => { await Task.Delay(300); MainThread.BeginInvokeOnMainThread(() => _map.WakeMap()); });

        await SyncWithRecorderAsync();
        SyncBroadcastButton();
        RefreshBatteryWarning();
        // Window can be null; the resume handler is then simply not attached.
        if (Window is not null)
        {
            Window.Resumed -= OnWindowResumedForBattery;
            Window.Resumed += OnWindowResumedForBattery;
        }

        // Does nothing if polling is already running.
        StartLiveDownlink();
        SyncStonesSwitch();
        _art?.Appear();
        // Detach then attach, as above, so repeated appearances do not stack camera handlers.
        _follow.Enabled = LiveBroadcastSettings.FollowCamera;
        _map.CameraChanged -= OnCameraChangedForFollow;
        _map.CameraChanged += OnCameraChangedForFollow;
    }

    /// <summary>
    /// While a rider is being actively followed, camera moves come from that follow, so they are
    /// not reported to the follow rule.
    /// </summary>
    void OnCameraChangedForFollow(object? sender, EventArgs e)
    {
        var to = _toRiderObj;
        if (to is not null && to.Active) return;
        try
        {
            // Errors reading the camera are swallowed so a camera event can never break the map.
            var c = _map.GetCamera();
            _follow.OnCameraChanged(c.Center.Lat, c.Center.Lon, DateTime.UtcNow);
        }
        catch { }
    }

    private Task SyncWithRecorderAsync()
    {
        return Task.CompletedTask;
    }

    private void StartLiveDownlink()
    {
        // A second call while the timer exists is a no-op, which keeps one timer per page.
        if (_liveTimer is not null) return;
        // A dispatcher timer ticks on the UI thread, so OnLiveTick can touch the map directly.
        _liveTimer = Dispatcher.CreateTimer();
        _liveTimer.Interval = TimeSpan.FromMilliseconds(LivePollMs);
        _liveTimer.Tick += OnLiveTick;
        _liveTimer.Start();
        // Первый pull сразу, не дожидаясь первого тика.
        OnLiveTick(this, EventArgs.Empty);
    }

    private void StopLiveDownlink()
    {
        if (_liveTimer is null) return;
        try { _liveTimer.Stop(); } catch { }
        _liveTimer.Tick -= OnLiveTick;
        _liveTimer = null;
        // Clearing the markers stops stale riders from showing when the page reappears before the
        // first new poll.
        try { _map.SetLiveRiders(Array.Empty<LiveRiderMarker>()); } catch { }
    }

    /// <summary>По тику: bbox текущего вида карты → LiveNearbyAsync → SetLiveRiders.</summary>
    private async void OnLiveTick(object? sender, EventArgs e)
    {
        // The dropped tick is not retried; the next tick three seconds later polls again.
        if (_livePollInFlight) return;

        // Свой userId, чтобы подсветить «я». Один раз на сессию карты.
        if (_myUserId is null)
            try { if (await _api.GetMeAsync() is { } me) { _myUserId = me.Id; _map.SetSelfUserId(me.Id.ToString()); } }
            catch { }

        // The bounds string is parsed as minLat,minLon,maxLat,maxLon with the invariant culture,
        // so "55.7,37.5,55.8,37.7" works whatever the device locale's decimal separator is.
        var bbox = _map.CurrentBbox;
        if (string.IsNullOrWhiteSpace(bbox)) return;

        var parts = bbox.Split(',');
        // Anything other than exactly four parts, or any part that fails to parse, skips this tick
        // without a request.
        if (parts.Length != 4) return;
        var inv = CultureInfo.InvariantCulture;
        if (!double.TryParse(parts[0], NumberStyles.Float, inv, out var minLat)) return;
        if (!double.TryParse(parts[1], NumberStyles.Float, inv, out var minLon)) return;
        if (!double.TryParse(parts[2], NumberStyles.Float, inv, out var maxLat)) return;
        if (!double.TryParse(parts[3], NumberStyles.Float, inv, out var maxLon)) return;

        // The flag is set only around the network call and cleared in finally, even on failure or
        // a null result.
        _livePollInFlight = true;
        try
        {
            var dtos = await _api.LiveNearbyAsync(minLat, minLon, maxLat, maxLon);
            // A null result keeps the markers already on the map.
            if (dtos is null) return;
            // Markers carry no nickname; a name is fetched only when a rider is tapped.
            var markers = new LiveRiderMarker[dtos.Count];
            for (var i = 0; i < dtos.Count; i++)
            {
                var d = dtos[i];
                markers[i] = new LiveRiderMarker(
                    UserId: d.UserId,
                    Point: new GeoPoint(d.Lat, d.Lon),
                    Role: d.Role,
                    Nick: null,
                    AgeSeconds: d.AgeSeconds,
                    Icon: d.Icon,
                    // пиксели аватарки из кэша
                    Pixels: RiderIconCache.Pixels(_api, d.UserId, d.Icon));
            }
            // Replaces the whole marker set, so riders missing from this response disappear.
            _map.SetLiveRiders(markers);
        }
        catch
        {
            // Эпизодические сбои downlink не должны пугать пользователя.
        }
        finally { _livePollInFlight = false; }
    }

    /// <summary>
    /// Rejects coordinates whose latitude or longitude is within 0.0001 of zero, as well as exact
    /// poles or ±180; for example, (0.00005, 37.6) fails and counts as junk.
    /// </summary>
    private static bool IsValidCoord(double lat, double lon) =>
        Math.Abs(lat) > 0.0001 && Math.Abs(lon) > 0.0001 && lat > -90 && lat < 90 && lon > -180 && lon < 180;

    /// <summary>
    /// Opening the panel re-reads the stones switch from storage.
    /// </summary>
    private void OnToggleLayersClicked(object sender, EventArgs e)
    {
        LayersOverlay.IsVisible = !LayersOverlay.IsVisible;
        if (LayersOverlay.IsVisible)
            SyncStonesSwitch();
    }

    private void OnLayersBackdropTapped(object? sender, EventArgs e) =>
        LayersOverlay.IsVisible = false;

    private void OnLayersPanelTapped(object? sender, EventArgs e)
    {
        // Не закрывать при нажатии внутри плавающего попапа.
    }

    /// <summary>
    /// Handles only the routes ("lines") switch; the point kinds go through OnLayerChipTapped.
    /// </summary>
    private void OnSeedFilterToggled(object? sender, ToggledEventArgs e)
    {
        if (_seedInitializing) return;
        _seedLines = SeedLinesSwitch.IsToggled;
        SeedPrefSet("lines", _seedLines);
        SetIconColor(SeedLinesIcon, _seedLines);
        LayersHintLabel.Text = _seedLines ? L.T("map.routes.on") : L.T("map.routes.off");
        PushSeedFilters();
    }

    private static bool SeedPref(string key) => MapLayerPrefs.Seed(key);

    private static void SeedPrefSet(string key, bool v) => MapLayerPrefs.SetSeed(key, v);

    /// <summary>
    /// Unnamed points use the localized kind name as the title.
    /// </summary>
    private async void OnSeedPointTapped(object? sender, SeedPointTappedEventArgs e)
    {
        var kind = MapPageText.KindName(e.Kind);
        var title = string.IsNullOrWhiteSpace(e.Name) ? kind : e.Name;
        var body = string.IsNullOrWhiteSpace(e.Name)
            ? $"{kind}\n{MapPageText.F5(e.Point.Lat)}, {MapPageText.F5(e.Point.Lon)}"
            : $"{kind}\n{MapPageText.F5(e.Point.Lat)}, {MapPageText.F5(e.Point.Lon)}";

        // The alert is awaited on the main thread; if the page has closed, the exception is
        // swallowed.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await DisplayAlert(title, body, L.T("common.close"));
            }
            catch
            {
                // страница могла закрыться — попап тихо игнорируем
            }
        });
    }

    /// <summary>
    /// These strings are both offered as action sheet buttons and compared against the returned
    /// choice, so both sides use the same localized text.
    /// </summary>
    private static string WriteAction => L.T("map.rider.write");
    private static string FollowAction => L.T("map.rider.follow");

    // Один инстанс на страницу.
    private RiderFollow ToRider => _toRiderObj ??= new RiderFollow(
        _map, _api, MapHost, "LIVE", SyncBroadcastButton, () => LiveBroadcastSettings.Enabled,
        new View[] { GpsAlarmBanner });

    /// <summary>
    /// Navigation runs on the main thread; a failure is only logged with the exception type name.
    /// </summary>
    private void OnWriteToUserTapped(object? sender, WriteToUserEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await Nav.WriteToAsync(this, _api, e.UserId); }
            catch (Exception ex) { AppLog.Warn("DM", "«Написать» с карты: " + ex.GetType().Name); }
        });
    }

    private async void OnLiveRiderTapped(object? sender, LiveRiderTappedEventArgs e)
    {
        // Role 1 is labeled as fox, role 2 as hunter, and any other value gets the generic rider
        // label.
        var tappedFox = e.Role == 1;
        var tappedHunter = e.Role == 2;
        var who = tappedFox ? L.T("map.rider.fox") : tappedHunter ? L.T("map.rider.hunter") : L.T("map.rider.name");
        // A nickname from the marker is shortened to 20 characters; if it is blank, the role label
        // is used instead.
        var nick = string.IsNullOrWhiteSpace(e.Nick) ? who : ProfileName.Short(e.Nick!, 20);
        // Counts as a hunter only while broadcasting is also enabled.
        var iAmHunter = LiveBroadcastSettings.Role == 2 && LiveBroadcastSettings.Enabled;

        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // Тап по чужой лисе, когда я сам охотник → только «В охоту».
                if (tappedFox && iAmHunter)
                {
                    // Cancel or dismissal returns a value that matches none of the options, so
                    // nothing happens.
                    var act = await DisplayActionSheet(L.F("map.rider.fox_title", nick), L.T("common.cancel"), null, L.T("map.rider.hunt_it"), FollowAction, WriteAction);
                    if (act == L.T("map.rider.hunt_it")) await TrySelectHunt(e.UserId, nick);
                    else if (act == FollowAction) await ToRider.StartAsync(e.UserId, nick, e.Point);
                    else if (act == WriteAction) await Nav.WriteToAsync(this, _api, e.UserId);
                    return;
                }

                // Every other tap fetches rider info; info can be null, and the error text is
                // passed on to the card.
                var (info, infoError) = await _api.GetRiderInfoAsync(e.UserId);
                await ShowRiderCardAsync(e.UserId, info, who, nick, tappedFox, tappedHunter, infoError, e.Point);
            }
            catch
            {
                // карту не рушим ни при какой ошибке тапа
            }
        });
    }

    /// <summary>Карточка райдера на карте — RiderCardPage: ник, статус, аватар, «Написать», «Следить», «Профиль».
    /// Сначала модальная страница с карточкой, при сбое — запасной алерт.</summary>
    private Task ShowRiderCardAsync(Guid userId, LiveRiderInfoDto? info, string who, string fallbackNick,
        bool tappedFox, bool tappedHunter, string? infoError = null, GeoPoint? at = null)
    {
        // The card name comes from the server info, not from the tapped marker, and falls back to
        // the generic rider label.
        var name = info?.Nickname?.Trim() ?? "";
        var nick = name.Length > 0 ? ProfileName.Short(name, 20) : L.T("map.rider.name");
        var stateTitle = tappedFox ? L.T("map.rider.fox") : tappedHunter ? L.T("map.rider.hunter") : L.T("map.rider.on_air");
        var avatar = _api.AbsoluteUrl(info?.AvatarUrl);
        // Missing info is shown as offline; otherwise OnlineText formats the age.
        var online = info is null ? L.T("nav.offline.title") : OnlineText(info.AgeSeconds);
        var card = new RiderCardPage(nick, stateTitle, avatar, online)
        {
            OnWriteMessage = () => Nav.WriteToAsync(this, _api, userId),
            // ⚡ только при известной точке, live и чужой райдер, за которым ещё не следим.
            OnFollow = at is not null && (info is null || info.AgeSeconds >= 0) && userId != _myUserId && _toRiderObj?.TargetId != userId ? (() => ToRider.StartAsync(userId, nick, at)) : null,
            OnOpenProfile = () =>
            {
                // The profile page is marked with this page's tab before being pushed.
                var page = new PublicProfilePage(_api, userId);
                Chrome.Hint(page, Chrome.TabOf(this));
                return Nav.Push(Navigation, page);
            },
        };
        return PushAsync();

        async Task PushAsync()
        {
            // If the modal push throws, a plain alert with the same state and online text is shown
            // instead.
            try { await Navigation.PushModalAsync(card); return; }
            catch { /* запасной алерт ниже */ }
            await DisplayAlert(nick, $"{stateTitle}\n\n{(info is not null ? OnlineText(info.AgeSeconds) : L.T("nav.offline.title"))}", L.T("common.close"));
        }
    }

    /// <summary>
    /// Boundaries are exclusive: 10 gives "now", 45 gives seconds, 125 gives minutes with 2, and
    /// 7200 gives hours with 2; negative ages give the "off" text.
    /// </summary>
    private static string OnlineText(int ageSeconds) => ageSeconds switch
    {
        < 0 => L.T("map.online.off"),
        < 15 => L.T("map.online.now"),
        < 60 => L.F("map.online.sec", ageSeconds),
        < 3600 => L.F("map.online.min", ageSeconds / 60),
        _ => L.F("map.online.hour", ageSeconds / 3600),
    };

    private async Task TrySelectHunt(Guid foxUserId, string nick)
    {
        // A null response means the request itself failed, and a generic failure alert is shown.
        var r = await _api.HuntSelectAsync(foxUserId);
        if (r is null)
        {
            await DisplayAlert(L.T("journal.cat.hunt"), L.T("map.hunt.failed"), L.T("common.ok"));
            return;
        }
        // A new or existing hunt asks the hunt poller to refresh right away.
        if (r.Status is "created" or "already_active")
            HuntPollRule.RequestNow();

        string msg = r.Status switch
        {
            "created" => L.F("map.hunt.created", nick),
            "already_active" => L.F("map.hunt.already", nick),
            "too_far" => r.DistanceM is double d
                ? L.F("map.hunt.too_far", ScreenUnits.M(Math.Round(d)), ScreenUnits.Km(1.0))
                : L.F("map.hunt.too_far_nodist", ScreenUnits.Km(1.0)),
            "fox_not_live" => L.T("map.hunt.fox_off"),
            "not_fox" => L.T("map.hunt.not_fox"),
            "self" => L.T("map.hunt.self"),
            _ => L.T("map.hunt.error"),
        };
        await DisplayAlert(L.T("journal.cat.hunt"), msg, L.T("common.ok"));
    }

    /// <summary>Разрешение, геопозиция, камера к себе, статус.</summary>
    private async void OnLocateClicked(object sender, EventArgs e)
    {
        try
        {
            var st = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (st != PermissionStatus.Granted)
                st = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (st != PermissionStatus.Granted)
            {
                // Permission was denied, so the method stops after updating the status text.
                StatusLabel.Text = L.T("track.nav.no_perm");
                return;
            }

            StatusLabel.Text = L.T("map.locate.searching");
            // The follow rule is told about the locate press before any location is known.
            _follow.OnLocateButton();
            Location? loc = null;

            // Сперва пробуем кэш — он мгновенен — и только если пусто или мусор, просим свежий фикс.
            try
            {
                // The cached location comes first; any failure falls through to a fresh fix.
                loc = await Geolocation.GetLastKnownLocationAsync();
            }
            catch
            {
                // FeatureNotEnabled/разрешения — идём в свежий фикс ниже
            }

            // A fresh fix, with best accuracy and a 10-second timeout, is requested only when the
            // cache is empty or fails IsValidCoord.
            if (loc is null || !IsValidCoord(loc.Latitude, loc.Longitude))
            {
                var geoRequest = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                try
                {
                    loc = await Geolocation.GetLocationAsync(geoRequest);
                }
                catch
                {
                    // GPS выключен и нет cached fix — ниже выставляем понятный статус.
                }
            }

            if (loc is null)
            {
                StatusLabel.Text = L.T("map.locate.null");
                return;
            }

            // This second check catches a fresh fix that is also invalid and shows its
            // coordinates.
            if (!IsValidCoord(loc.Latitude, loc.Longitude))
            {
                StatusLabel.Text = L.F("map.locate.junk", MapPageText.F5(loc.Latitude), MapPageText.F5(loc.Longitude));
                return;
            }

            // Кэш может быть старше; всё равно двигаем камеру, но показываем честный возраст.
            var gp = new GeoPoint(loc.Latitude, loc.Longitude);
            // The marker is set and the follow rule updated before the camera moves to zoom 15.
            _map.SetMyLocation(gp);
            _follow.NoteSent(loc.Latitude, loc.Longitude, DateTime.UtcNow);
            await _map.SetCameraAsync(new CameraPosition(gp, 15), true);

            // The age is clamped to at least zero; a default timestamp gives no age text. For
            // example, a fix 90 seconds old adds the age text with 90.
            var ageSec = loc.Timestamp != default
                ? Math.Max(0, (int)(DateTimeOffset.UtcNow - loc.Timestamp).TotalSeconds)
                : (int?)null;
            StatusLabel.Text = L.F("map.locate.me", MapPageText.F5(loc.Latitude), MapPageText.F5(loc.Longitude),
                ageSec is not null ? L.F("map.locate.age", ageSec.Value) : "");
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

    /// <summary>
    /// Prevents a second tap from starting another toggle while the first is still awaiting.
    /// </summary>
    private bool _broadcastBusy;

    private async void OnBroadcastClicked(object sender, EventArgs e)
    {
        if (_broadcastBusy) return;
        // The direction is fixed before any await, so the whole run acts on the state as it was at
        // the tap.
        var turningOn = !LiveBroadcastSettings.Enabled;

        _broadcastBusy = true;
        BroadcastSpinner.IsVisible = true;
        BroadcastSpinner.IsRunning = true;
        // The button is disabled and the spinner shown; the finally block always restores both.
        BroadcastButton.IsEnabled = false;

        try
        {
            if (turningOn)
            {
                var st = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                if (st != PermissionStatus.Granted)
                    st = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                if (st != PermissionStatus.Granted)
                {
                    // Broadcasting stays off when permission is denied, and finally still restores
                    // the button.
                    await DisplayAlert(L.T("live.no_loc.title"), L.T("live.no_loc.body"), L.T("common.ok"));
                    return;
                }

                // The setting flips to enabled and the start time is stored before the recorder
                // starts broadcasting.
                LiveBroadcastSettings.Enabled = true;
                LiveBroadcastSettings.StartedAtUtc = DateTime.UtcNow;
                if (_recorder is not null)
                    await _recorder.StartBroadcastAsync();
            }
            else
            {
                // Turning off clears the setting and the start time before the recorder stops.
                LiveBroadcastSettings.Enabled = false;
                LiveBroadcastSettings.StartedAtUtc = null;
                if (_recorder is not null)
                    await _recorder.StopBroadcastAsync();
            }
        }
        catch (Exception)
        {
            // При ошибке возвращаем состояние назад.
            if (turningOn)
            {
                // On failure only the enabled flag is rolled back, and only when turning on; a
                // failed stop keeps it off.
                LiveBroadcastSettings.Enabled = false;
            }
        }
        finally
        {
            _broadcastBusy = false;
            BroadcastSpinner.IsRunning = false;
            BroadcastSpinner.IsVisible = false;
            BroadcastButton.IsEnabled = true;
            // Button text and screen-on state follow whatever Enabled ended up as.
            SyncBroadcastButton();
        }
    }

    private void SyncBroadcastButton()
    {
        var on = LiveBroadcastSettings.Enabled;
        BroadcastButton.Text = on ? L.T("map.live.stop") : L.T("map.live.start");
        try
        {
            // Keeps the screen on while broadcasting with the broadcast option set, or while
            // recording with the recording option set; && binds tighter than ||, so these are two
            // separate conditions.
            Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = on && RecordingSettings.KeepScreenOnBroadcast || (_recorder?.IsRecording == true && RecordingSettings.KeepScreenOn);
        }
        catch (Exception)
        {
        }
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }

    private void OnToggleThemeClicked(object sender, EventArgs e)
    {
        // Advances to the next stored theme, then applies it and updates the button label.
        _theme = MapThemeStore.Next();
        _map.SetTheme(_theme);
        ThemeButton.Text = MapThemeStore.Label(_theme);
    }

    private void OnMapDiagnostic(object? sender, string msg)
    {
        // The diagnostic event is static and shared by all engines, so only messages from this
        // page's map are shown.
        if (!ReferenceEquals(sender, _map)) return;
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = "MAP: " + msg);
    }

    /// <summary>
    /// Undoes what OnAppearing set up, so a hidden page neither polls nor keeps the screen awake.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        SafetyWave.Active = false;
        try { Microsoft.Maui.Devices.DeviceDisplay.Current.KeepScreenOn = false; } catch { }
        if (Window is not null) Window.Resumed -= OnWindowResumedForBattery;
        MapLibreWebEngine.Diagnostic -= OnMapDiagnostic;
        DiagLog.OnScreen -= OnDiagScreen;
        // Stops polling and clears the rider markers.
        StopLiveDownlink();
        _art?.Disappear();
        // Following is only paused here; OnAppearing resumes it.
        _toRiderObj?.Pause();
        _map.CameraChanged -= OnCameraChangedForFollow;
    }

    private void OnDiagScreen(string? shortLine)
    {
        // Diagnostic lines can arrive on any thread, so the label is updated on the main thread.
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = shortLine);
    }

    // ---------- Батарейная оптимизация ----------

    private void OnWindowResumedForBattery(object? sender, EventArgs e)
    {
        // Returning from system settings may have changed the exemption, so the badge is
        // re-checked.
        MainThread.BeginInvokeOnMainThread(RefreshBatteryWarning);
    }

    private void RefreshBatteryWarning()
    {
        // The badge shows only where the feature is supported and the app is not yet exempt.
        var warn = _battery.IsSupported && !_battery.IsIgnoringBatteryOptimizations();
        BatteryWarnBadge.IsVisible = warn;
    }

    /// <summary>Диалог батарейной оптимизации — однократно.</summary>
    private async Task MaybePromptBatteryFirstTimeAsync()
    {
        if (!_battery.IsSupported) return;
        if (_battery.IsIgnoringBatteryOptimizations()) return;
        // The flag is saved before the dialog opens, so the dialog appears at most once even if it
        // is dismissed.
        if (Preferences.Get(MapLivePage.PrefBatteryPrompted, false)) return;
        Preferences.Set(MapLivePage.PrefBatteryPrompted, true);
        await ShowBatteryDialogAsync();
    }

    private async void OnBatteryBadgeTapped(object? sender, TappedEventArgs e)
    {
        await ShowBatteryDialogAsync();
    }

    private async Task ShowBatteryDialogAsync()
    {
        // The vendor button text is empty when there is no vendor autostart screen; its length
        // then selects the two-button layout.
        var vendorBtn = _battery.HasVendorAutostart
            ? L.F("map.battery.vendor", _battery.VendorName)
            : "";
        var buttons = vendorBtn.Length > 0
            ? new[] { L.T("map.battery.allow"), L.T("map.battery.open"), vendorBtn }
            : new[] { L.T("map.battery.allow"), L.T("map.battery.open") };

        var tail = vendorBtn.Length > 0 ? L.T("map.battery.vendor_tail") : "";
        var result = await DisplayActionSheet(
            L.T("map.battery.body") + tail,
            L.T("common.later"), null,
            buttons);

        // "Later", dismissal and null match no branch, so nothing is done.
        if (result == L.T("map.battery.allow"))
        {
            _battery.RequestIgnore();
        }
        else if (result == L.T("map.battery.open"))
        {
            _battery.OpenBatterySettings();
        }
        else if (result == vendorBtn && vendorBtn.Length > 0)
        {
            _battery.OpenVendorAutostartSettings();
        }
    }
}
