/*
 * Runs a guidance mode that steers the user toward a live rider from the nearby-live feed or
 * toward a fixed artifact, using a panel over the map, a shade and spoken prompts. StartCoreAsync
 * checks location permission, resets per-run state, builds the panel, shows the shade and starts
 * own GPS; then a one-second dispatcher timer drives OnTick. Each tick polls the target about
 * every two seconds, reads or polls own position, and calls Refresh, which computes distance and
 * deviation, updates the labels and shade, sends a camera view to the map only while _dirty is
 * set, and may speak. Own positions arrive through Feed, either from a capture location source or
 * from the MAUI Geolocation listener. The static _current holds the single following instance, so
 * a new start stops the old one with End.Replaced; Stop undoes each step and calls the onStopped
 * callback.
 */
using System.Linq;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// «Ехать к райдеру»: своя плашка над картой, цель — живая точка из эфира
/// (Ride/LiveNearby) или позиция артефакта. Свой GPS — из источника захвата
/// или штатным слушателем MAUI; расстояние и отклонение пересчитываются каждую секунду.
/// </summary>
public sealed class RiderFollow
{
    /// <summary>
    /// Timer interval, and so the resolution of every seconds-based check in OnTick: a threshold
    /// such as GpsSilentSec is noticed within one tick of being reached.
    /// </summary>
    private const int TickMs = 1000;                 // частота пересчёта расстояния
    /// <summary>
    /// Compared against _lastPollUtc on each tick, so with a 1000 ms tick a rider target is
    /// requested roughly every second tick.
    /// </summary>
    private const int PollMs = 2000;                 // частота опроса цели сервером
    /// <summary>
    /// Used twice in OnTick: the last own point must be this old, and the run must be this old,
    /// before one-shot GetLocationAsync polls start.
    /// </summary>
    private const int GpsSilentSec = 8;              // свои точки молчат столько — беру опросом
    /// <summary>
    /// Passed unchanged to FollowView as the bottom padding for the camera.
    /// </summary>
    private const double BottomInset = 80d;          // запас снизу (кнопки телефона)
    /// <summary>
    /// Throttle for the camera log in Refresh; it is checked only on ticks where a new view was
    /// sent.
    /// </summary>
    private const int CamLogSec = 60;                // раз в минуту — где камера
    /// <summary>
    /// Minimum time argument handed to the capture source's Start.
    /// </summary>
    private const int SourceMinTimeMs = 1000;        // интервал запроса источника захвата
    // Пока источник не поднялся — через какой срок попробовать снова.
    private const int SourceRetrySec = 10;
    /// <summary>
    /// WatchGps logs once when the first point or the next point has been missing this many
    /// seconds.
    /// </summary>
    private const int GpsQuietLogSec = 30;

    /// <summary>
    /// Chooses the own-position path: the capture location source when true, the MAUI Geolocation
    /// listener and polling otherwise; StartGpsAsync, OnTick, Refresh and SourceText all branch on
    /// it.
    /// </summary>
    private static readonly bool UseCaptureSource;
    /// <summary>
    /// The one instance currently following, shared by all RiderFollow objects; set only after
    /// permission passes and cleared in Stop only if it still points at the stopping instance.
    /// </summary>
    private static RiderFollow? _current;

    private readonly IMapEngine _map;
    private readonly ApiClient _api;
    /// <summary>
    /// Its parent Grid receives the panel, and its Window and enclosing Page are used for lifecycle
    /// events and the visibility check.
    /// </summary>
    private readonly View _mapHost;
    private readonly string _tag;
    /// <summary>
    /// Invoked last in Stop for every End reason, with any exception swallowed.
    /// </summary>
    private readonly Action _onStopped;
    /// <summary>
    /// When this returns true, Feed leaves own-position drawing to the page instead of calling
    /// SetMyLocation.
    /// </summary>
    private readonly Func<bool>? _pageDrawsMe;
    /// <summary>
    /// Views pushed down under the panel; their original margins are saved in _belowMargins and
    /// restored by RemovePanel.
    /// </summary>
    private readonly View[] _below;

    private Border? _panel;
    private Label? _nameLabel;
    private Label? _bigLabel;
    private Label? _subLabel;
    private IDispatcherTimer? _timer;

    private Guid _target;
    private long _artId;
    /// <summary>
    /// Artifact state callback: 1 ends with End.Taken, 2 with End.Gone, any other value keeps
    /// following.
    /// </summary>
    private Func<long, int>? _artState;
    private DateTime _shadeUtc;
    private double _tLat;
    private double _tLon;
    private double? _tKmh;
    /// <summary>
    /// _tSeenUtc is when the target position was last received here and _tAgeSec is how old the
    /// server said it was; their sum is the target age used everywhere.
    /// </summary>
    private DateTime _tSeenUtc;
    private int _tAgeSec;
    /// <summary>
    /// Passed to the arrival check; artifacts set it true at start since their position is fixed.
    /// </summary>
    private bool _tFromServer;
    /// <summary>
    /// Ensures LostPhrase is spoken once per disappearance and BackPhrase only after it.
    /// </summary>
    private bool _lostSaid;
    private DateTime _startedUtc;
    private DateTime _lastPollUtc;
    /// <summary>
    /// Start of the current run of null LiveNearby results; reset to null on any non-null list.
    /// </summary>
    private DateTime? _netFailSince;
    /// <summary>
    /// OnTick starts polls without awaiting them, so this flag prevents overlapping requests.
    /// </summary>
    private bool _pollInFlight;
    /// <summary>
    /// Raised when own or target position changes or the page returns; Refresh sends a FollowView
    /// only while it is set and then clears it.
    /// </summary>
    private bool _dirty;
    private DateTime _lastGpsPollUtc;
    private bool _gpsPollInFlight;
    private bool _listening;
    /// <summary>
    /// True only when this instance started the foreground listener, so StopGps stops a listener
    /// only if it started it.
    /// </summary>
    private bool _weStartedGps;
    private Window? _window;
    private Page? _page;
    private ICaptureLocationSource? _src;
    /// <summary>
    /// True after a successful Start on the capture source; _srcFailLogged keeps failure logging to
    /// once until a success.
    /// </summary>
    private bool _srcHeld;
    private bool _srcFailLogged;
    private DateTime _srcRetryUtc;
    private DateTime _srcLastT;
    private DateTime _gpsWaitSince;
    private DateTime _lastFeedUtc;
    private bool _firstFixLogged;
    private bool _quietLogged;
    private bool _badAccLogged;

    /// <summary>
    /// True while any instance is following.
    /// </summary>
    public static bool IsGoing => _current is { Active: true };

    public long ArtifactId => Active ? _artId : 0L;

    public static long CurrentArtifactId => _current is { Active: true } c ? c._artId : 0L;

    // Кнопка «Стоп» в шторке снимает слежение так же, как и кнопка в плашке на карте.
    private void OnShadeStop()
    {
        if (Active) Stop(End.Button);
    }

    // Подпись шторки — только по смене текста и не чаще, чем разрешает FollowShade.
    private void ShadeTick(DateTime now, string text)
    {
        if (!FollowShade.ShouldUpdate(_shadeText, text, _shadeUtc, now)) return;
        _shadeText = text;
        _shadeUtc = now;
        FollowShade.Update(_shadeTitle, text);
    }

    /// <summary>
    /// Set only after the permission check passes; Stop returns at once when it is false, so a
    /// second Stop does nothing.
    /// </summary>
    public bool Active { get; private set; }

    public Guid TargetId => Active ? _target : Guid.Empty;

    /// <summary>
    /// MinValue so the first sent camera view is logged.
    /// </summary>
    private DateTime _camLogUtc = DateTime.MinValue;
    private Thickness[] _belowMargins = [];
    private string _shadeTitle = "", _shadeText = "";
    /// <summary>
    /// When Add returns false, Feed drops the point and logs once that accuracy is worse than
    /// FollowHeading.PosAccM.
    /// </summary>
    private FollowHeading _me = new();
    private FollowVoiceGate _voice = new();
    private FollowGoneWatch _gone = new();
    private FollowArrival _arrival = new();
    /// <summary>
    /// NaN never compares equal, so the first capture-source point can never be taken as a
    /// duplicate.
    /// </summary>
    private double _srcLastLat = double.NaN;
    private double _srcLastLon = double.NaN;

    /// <summary>
    /// Each reason picks the spoken phrase and log text in Stop; Replaced also asks the shade to
    /// stay.
    /// </summary>
    public enum End { Button, Arrived, Gone, Replaced, Taken }

    public RiderFollow(IMapEngine map, ApiClient api, View mapHost, string tag,
        Action onStopped, Func<bool>? pageDrawsMe = null, params View[] below)
    {
        _map = map; _api = api; _mapHost = mapHost; _tag = tag;
        _onStopped = onStopped; _pageDrawsMe = pageDrawsMe;
        // A caller passing null explicitly for the params array still gets an empty array, so
        // loops over _below need no null check.
        _below = below ?? [];
    }

    /// <summary>
    /// Rider mode is marked by artifact id 0, which every later branch checks.
    /// </summary>
    public Task StartAsync(Guid target, string name, GeoPoint at) => StartCoreAsync(target, 0L, null, name, at);

    public Task StartArtifactAsync(long artifactId, string name, GeoPoint at, Func<long, int> state)
        => StartCoreAsync(Guid.Empty, artifactId, state, name, at);

    private async Task StartCoreAsync(Guid target, long artId, Func<long, int>? artState, string name, GeoPoint at)
    {
        var cur = _current;
        // Another running instance is stopped first, then this one's previous run, so only one
        // panel, shade handler and GPS owner exists.
        if (cur is { Active: true } && !ReferenceEquals(cur, this)) cur.Stop(End.Replaced);
        if (Active) Stop(End.Replaced);
        try
        {
            var perm = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (perm != PermissionStatus.Granted) perm = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (perm != PermissionStatus.Granted)
            {
                FollowShade.Hide();
                await ShowAsync(L.T("control.follow.no_permission"));
                return;
            }
        }
        catch { }
        // Reached also when the permission API throws, since that exception is swallowed and
        // following starts anyway.
        _current = this;
        _target = target; _tLat = at.Lat; _tLon = at.Lon;
        // The start point counts as seen now with age 0, so it stays fresh until the first poll
        // answers.
        _tKmh = null; _tSeenUtc = DateTime.UtcNow; _tAgeSec = 0; _tFromServer = false;
        _artId = artId; _artState = artState;
        // У артефакта нет «скорости» райдера — он стоит.
        if (artId != 0) { _tFromServer = true; _tKmh = 0; }
        // New helpers per run so no heading, voice, loss or arrival state carries over.
        _lostSaid = false; _me = new(); _voice = new(); _gone = new(); _arrival = new();
        // MinValue makes the first tick poll the target and allows an immediate GPS poll once
        // silence rules permit.
        _startedUtc = DateTime.UtcNow; _lastPollUtc = DateTime.MinValue; _lastGpsPollUtc = DateTime.MinValue;
        _srcLastLat = _srcLastLon = double.NaN;
        _badAccLogged = false; _netFailSince = null;
        // Ensures the first Refresh that has an own position sends the camera view.
        _dirty = true;
        Active = true;
        BuildPanel(name);
        KeepScreen();
        // Removing before adding keeps the handler attached once across repeated starts.
        FollowShade.StopPressed -= OnShadeStop;
        FollowShade.StopPressed += OnShadeStop;
        _shadeTitle = _artId != 0 ? L.F("control.follow.title_art", name) : L.F("control.follow.title_rider", name);
        _shadeText = L.T("control.follow.wait_gps"); _shadeUtc = DateTime.UtcNow;
        // When the shade cannot be shown, a spoken hint replaces it and the log notes prompts work
        // only while the app is open.
        if (!FollowShade.Show(_shadeTitle, _shadeText))
        {
            VoiceOut.Speak("FOLLOW", FollowShade.NoShadePhrase);
            AppLog.Info("FOLLOW", What + ": шторку поднять не удалось — подсказки только при открытом приложении");
        }
        VoiceOut.Speak("FOLLOW", _artId != 0 ? RiderFollowRule.ArtStartPhrase : RiderFollowRule.StartPhrase);
        AppLog.Info("FOLLOW", (_artId != 0 ? "«Ехать к артефакту»" : "«Ехать к райдеру»") + ": включено (" + _tag + ")");
        HookWindow();
        // Stop can run during this await, from the button or a replacing start; then the GPS just
        // started is released and no timer is created.
        await StartGpsAsync();
        if (!Active) { StopGps(); return; }
        StartTimer();
        // Draws the initial state at once instead of waiting one tick.
        Refresh(DateTime.UtcNow);
    }

    public void Stop(End why)
    {
        if (!Active) return;
        Active = false;
        if (ReferenceEquals(_current, this)) _current = null;
        StopTimer();
        StopGps();
        UnhookWindow();
        // Clears the map's follow camera.
        try { _map.SetFollow(null); } catch { }
        RemovePanel();
        FollowShade.StopPressed -= OnShadeStop;
        // KeepOnEnd receives true only for Replaced; when it returns false the shade is hidden.
        if (!FollowShade.KeepOnEnd(why == End.Replaced)) FollowShade.Hide();
        // Replaced and Taken map to an empty phrase, so nothing is spoken for them.
        var back = why switch { End.Arrived => RiderFollowRule.ArrivedPhrase,
            End.Gone => _artId != 0 ? RiderFollowRule.ArtGonePhrase : RiderFollowRule.GonePhrase,
            End.Button => RiderFollowRule.StopPhrase,
            _ => "" };
        if (back.Length > 0) VoiceOut.Speak("FOLLOW", back);
        var what = why switch { End.Arrived => "цель ближе " + RiderFollowRule.ArriveM + " м",
            End.Gone => _artId != 0 ? "камень забрал другой или он исчез" : "райдер не вернулся в эфир за " + 2 + " мин",
            End.Taken => "камень забран", End.Button => "кнопка «Стоп»", _ => "выбран другой райдер" };
        // Math.Round rounds half to even, so 150 seconds (2.5 minutes) logs as 2.
        int mins = (int)Math.Round((DateTime.UtcNow - _startedUtc).TotalMinutes);
        AppLog.Info("FOLLOW", (_artId != 0 ? "«Ехать к артефакту»" : "«Ехать к райдеру»") + ": конец — " + what + ", длилось " + mins + " мин");
        try { _onStopped(); } catch { }
    }

    /// <summary>
    /// Only logs; timer, GPS and prompts keep running while off the map.
    /// </summary>
    public void Pause() { if (Active) AppLog.Info("FOLLOW", What + ": ушли с карты — едем дальше, подсказки в шторке"); }
    /// <summary>
    /// Forces the next Refresh to resend the camera view.
    /// </summary>
    public void Resume() { if (Active) _dirty = true; }

    private void OnWindowStopped(object? sender, EventArgs e) { if (Active) AppLog.Info("FOLLOW", What + ": приложение в фоне — едем дальше, подсказки в шторке"); }
    private void OnWindowResumed(object? sender, EventArgs e) { if (Active) _dirty = true; }

    // Тег у журнала: за райдером или за артефактом.
    private string What => _artId != 0 ? "«Ехать к артефакту»" : "«Ехать к райдеру»";

    private void HookWindow()
    {
        // Detaching first keeps handlers from remaining on an earlier window.
        UnhookWindow();
        try { _window = _mapHost.Window; } catch { _window = null; }
        if (_window == null) return;
        _window.Stopped += OnWindowStopped;
        _window.Resumed += OnWindowResumed;
    }

    private void UnhookWindow()
    {
        var w = _window;
        // Cleared before detaching so a second call finds nothing to undo.
        _window = null;
        if (w == null) return;
        try { w.Stopped -= OnWindowStopped; } catch { }
        try { w.Resumed -= OnWindowResumed; } catch { }
    }

    // Карту накрыла другая страница (модальная или выше в стеке) — экран держать не нужно.
    private bool MapHidden()
    {
        try
        {
            // Cached once found; when not found, the lookup repeats on later calls.
            _page ??= FindPage(_mapHost);
            if (_page == null) return false;
            var shell = Shell.Current;
            if (shell == null) return false;
            var modals = shell.Navigation.ModalStack;
            // The newest modal page wins, otherwise the Shell's current page; a NavigationPage is
            // unwrapped to its visible page before comparing.
            Page? top = modals.Count > 0 ? modals[modals.Count - 1] : shell.CurrentPage;
            if (top is NavigationPage nav) top = nav.CurrentPage;
            // Any missing piece or exception counts as not hidden, so the screen is kept on by
            // default.
            return top != null && !ReferenceEquals(top, _page);
        }
        catch { return false; }
    }

    private static Page? FindPage(Element? e)
    {
        while (e != null && e is not Page) e = e.Parent;
        return e as Page;
    }

    private void BuildPanel(string name)
    {
        RemovePanel();
        // Only a Grid parent can host the panel; otherwise no panel is added.
        if (_mapHost.Parent is not Grid host) return;
        _nameLabel = new Label
        {
            Text = L.F("control.follow.heading_to", name), TextColor = Ui.AmberText, FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        };
        _bigLabel = new Label
        {
            Text = L.T("control.follow.wait_gps"), TextColor = Ui.Ink, FontSize = 24, FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        };
        _subLabel = new Label
        {
            Text = "", TextColor = Ui.Muted, FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        };
        var stop = new Button
        {
            Text = L.T("power_card.stop"), BackgroundColor = Ui.DangerDeep, TextColor = Ui.OnStrong,
            FontAttributes = FontAttributes.Bold, FontSize = 15, CornerRadius = 12, HeightRequest = 44,
            Padding = new Thickness(16, 0), VerticalOptions = LayoutOptions.Center
        };
        // Same effect as the shade's Stop through OnShadeStop.
        stop.Clicked += (_, _) => Stop(End.Button);
        SemanticProperties.SetDescription(stop, L.T("control.follow.stop_desc"));
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var texts = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        texts.Children.Add(_nameLabel);
        texts.Children.Add(_bigLabel);
        texts.Children.Add(_subLabel);
        row.Add(texts, 0, 0);
        row.Add(stop, 1, 0);
        _panel = new Border
        {
            BackgroundColor = Ui.SurfaceDeep.WithAlpha(0.9f), Stroke = Ui.Amber, StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = 16 }, Padding = new Thickness(12, 8, 8, 8),
            HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(8, 8, 60, 0), Content = row
        };
        int at = host.Children.IndexOf(_mapHost);
        // Placed right after the map host so it draws above it; appended at the end if the host is
        // not found.
        host.Children.Insert(at < 0 ? host.Children.Count : at + 1, _panel);
        // Captured after RemovePanel restored earlier margins, so these are the originals.
        _belowMargins = _below.Select(v => v.Margin).ToArray();
        // The panel height is known only after layout, so below views move whenever its size
        // changes.
        _panel.SizeChanged += (_, _) => PushBelow();
    }

    // Сдвигает элементы под плашкой вниз на её высоту.
    private void PushBelow()
    {
        if (_panel == null) return;
        // Before layout the height is taken as 90; e.g. a 100-high panel over a view with top
        // margin 10 gives 10 + 100 + 8 = 118.
        double h = _panel.Height > 0 ? _panel.Height : 90;
        for (int i = 0; i < _below.Length; i++)
        {
            var m = _belowMargins[i];
            try { _below[i].Margin = new Thickness(m.Left, m.Top + h + 8, m.Right, m.Bottom); } catch { }
        }
    }

    private void RemovePanel()
    {
        try
        {
            if (_panel?.Parent is Grid host) host.Children.Remove(_panel);
        }
        catch { }
        _panel = null;
        // Bounded by both arrays because _belowMargins is empty before the first build.
        for (int i = 0; i < _below.Length && i < _belowMargins.Length; i++)
        {
            try { _below[i].Margin = _belowMargins[i]; } catch { }
        }
    }

    private double TopInset()
    {
        double h = _panel?.Height ?? 0;
        // Panel height plus 16, e.g. 110 gives 126; before layout 90 + 16 = 106.
        return (h > 0 ? h : 90) + 16;
    }

    private async Task StartGpsAsync()
    {
        // Resets the timers and flags WatchGps and Feed use for one-time logging.
        _gpsWaitSince = DateTime.UtcNow;
        _firstFixLogged = false;
        _quietLogged = false;
        if (UseCaptureSource) { StartSource(); return; }
        // The handler is already attached from an earlier start that was not stopped.
        if (_listening) return;
        _listening = true;
        try
        {
            Geolocation.LocationChanged += OnLocationChanged;
            // If another owner is already listening, only the handler is attached and that
            // listener is left to its owner.
            if (!Geolocation.IsListeningForeground)
            {
                bool started = await Geolocation.StartListeningForegroundAsync(
                    new GeolocationListeningRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(1)));
                // StopGps may have run during the await and cleared _listening; a listener this
                // call just started is stopped here because StopGps saw _weStartedGps still false.
                if (!_listening)
                {
                    if (started)
                    {
                        try { Geolocation.StopListeningForeground(); } catch { }
                    }
                    return;
                }
                _weStartedGps = started;
            }
        }
        catch (Exception ex)
        {
            // The handler stays attached, and OnTick's silence polling covers the missing
            // listener.
            AppLog.Warn("FOLLOW", "слушатель GPS не поднялся: " + ex.GetType().Name + " — беру опросом");
        }
        try
        {
            // A recent last-known location, as judged by LiveStaleRule, lets distance show before
            // the listener's first point.
            var last = await Geolocation.GetLastKnownLocationAsync();
            if (last != null && LiveStaleRule.FreshLastKnown(last.Timestamp.UtcDateTime, DateTime.UtcNow))
                FeedLocation(last);
        }
        catch { }
    }

    private void StartSource()
    {
        if (_srcHeld) return;
        try
        {
            // Resolved once and cached; a failed resolution is retried on the next attempt.
            _src ??= IPlatformApplication.Current?.Services.GetService<ICaptureLocationSource>();
        }
        catch { }
        // Set on every attempt, so ReadSource retries every SourceRetrySec seconds while the
        // source is not held.
        _srcRetryUtc = DateTime.UtcNow.AddSeconds(SourceRetrySec);
        if (_src == null)
        {
            if (!_srcFailLogged)
            {
                _srcFailLogged = true;
                AppLog.Warn("FOLLOW", "GPS: источника захвата нет");
            }
            return;
        }
        bool ok;
        try { ok = _src.Start(CaptureSettings.GpsAllSources, SourceMinTimeMs); } catch { ok = false; }
        _srcHeld = ok;
        string what = SourceText();
        if (ok)
        {
            // Reset so a later failure is logged again.
            _srcFailLogged = false;
            AppLog.Info("FOLLOW", "GPS: источник захвата — " + what);
            return;
        }
        if (!_srcFailLogged)
        {
            _srcFailLogged = true;
            AppLog.Warn("FOLLOW", "GPS: источник не поднялся — " + what + "; пробую раз в " + SourceRetrySec + " с");
        }
    }

    private string SourceText()
    {
        if (!UseCaptureSource) return "слушатель MAUI";
        try { return _src?.Describe() ?? "нет источника"; } catch { return "?"; }
    }

    private string SourceTextUi()
    {
        // UI-language counterpart of SourceText for the panel's sub line.
        if (!UseCaptureSource) return L.T("control.follow.src_maui");
        try { return _src?.Describe() ?? L.T("control.follow.src_none"); } catch { return "?"; }
    }

    private void StopGps()
    {
        // Source and listener are released independently, since either may be held.
        if (_srcHeld)
        {
            _srcHeld = false;
            try { _src?.Stop(); } catch { }
        }
        if (!_listening) return;
        _listening = false;
        try { Geolocation.LocationChanged -= OnLocationChanged; } catch { }
        if (_weStartedGps)
        {
            try { Geolocation.StopListeningForeground(); } catch { }
            _weStartedGps = false;
        }
    }

    private void ReadSource(DateTime now)
    {
        // Retries starting the source once its retry time passes and skips this tick if it still
        // is not held.
        if (!_srcHeld)
        {
            if (now >= _srcRetryUtc) StartSource();
            if (!_srcHeld) return;
        }
        var src = _src;
        if (src == null) return;
        double lat, lon;
        double? acc;
        long ageMs;
        try
        {
            if (!src.TryGetLatest(out lat, out lon, out acc, out ageMs)) return;
        }
        catch { return; }
        // Points reported older than 120 s or with negative age are ignored.
        if (ageMs < 0 || ageMs > 120000) return;
        // Back-dates the point by its age: an age of 1500 ms makes it now minus 1.5 s.
        var t = now.AddMilliseconds(-ageMs);
        // Та же точка, что уже взята, — не повторяем.
        if (lat == _srcLastLat && lon == _srcLastLon && Math.Abs((t - _srcLastT).TotalMilliseconds) < 500) return;
        _srcLastT = t;
        _srcLastLat = lat;
        _srcLastLon = lon;
        double? kmh = null;
        try { kmh = src.LatestSpeedKmh; } catch { }
        Feed(t, lat, lon, acc, kmh);
    }

    private void OnLocationChanged(object? sender, GeolocationLocationChangedEventArgs e)
    {
        var l = e.Location;
        // The event may arrive off the main thread, so Feed, which touches UI and map state, is
        // queued to it.
        if (l != null) MainThread.BeginInvokeOnMainThread(() => FeedLocation(l));
    }

    private void FeedLocation(Location l)
    {
        var t = l.Timestamp.UtcDateTime;
        // Converts m/s to km/h, e.g. 5 m/s gives 18 km/h; a negative or absent speed becomes null.
        double? kmh = l.Speed is double s && s >= 0 ? s * 3.6 : null;
        Feed(t, l.Latitude, l.Longitude, l.Accuracy, kmh);
    }

    private async Task PollGpsAsync()
    {
        if (_gpsPollInFlight) return;
        _gpsPollInFlight = true;
        // Stamped at the start, so OnTick waits at least 2 s between poll starts; each poll has a
        // 3 s timeout.
        _lastGpsPollUtc = DateTime.UtcNow;
        try
        {
            var l = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(3)));
            if (l != null) FeedLocation(l);
        }
        catch { }
        finally { _gpsPollInFlight = false; }
    }

    private void Feed(DateTime t, double lat, double lon, double? acc, double? kmh)
    {
        // Points queued to the main thread can land after Stop; they are dropped.
        if (!Active) return;
        var now = DateTime.UtcNow;
        // Timestamps over 60 s ahead or older than a day are replaced with now.
        if (t > now.AddSeconds(60) || t < now.AddDays(-1)) t = now;
        if (!_me.Add(t, lat, lon, acc, kmh))
        {
            if (!_badAccLogged)
            {
                _badAccLogged = true;
                AppLog.Info("FOLLOW", "GPS: точность " + AccText(acc) + " — хуже " + FollowHeading.PosAccM + " м, такую точку не беру");
            }
            return;
        }
        if (!_firstFixLogged)
        {
            _firstFixLogged = true;
            int waited = Math.Max(0, (int)(now - _gpsWaitSince).TotalSeconds);
            AppLog.Info("FOLLOW", "GPS: первая точка через " + waited + " с, точность " + AccText(acc));
        }
        else if (_quietLogged)
        {
            AppLog.Info("FOLLOW", "GPS: точки снова идут (молчал " + Math.Max(0, (int)(now - _lastFeedUtc).TotalSeconds) + " с)");
        }
        _quietLogged = false;
        _lastFeedUtc = now;
        // Any accepted point makes the next Refresh resend the camera view.
        _dirty = true;
        bool pageDraws = false;
        // A throwing page callback is treated as false, so the dot is drawn here.
        try { pageDraws = _pageDrawsMe?.Invoke() ?? false; } catch { }
        if (!pageDraws)
        {
            try { _map.SetMyLocation(new GeoPoint(lat, lon, null, null), null, false, 0d); } catch { }
        }
    }

    // Один раз пишет в журнал, что свои точки не пришли или пропали.
    private void WatchGps(DateTime now)
    {
        // Logs once per silence; Feed clears _quietLogged on the next accepted point and logs how
        // long it was quiet.
        if (_quietLogged) return;
        if (!_firstFixLogged)
        {
            if ((now - _gpsWaitSince).TotalSeconds < GpsQuietLogSec) return;
            _quietLogged = true;
            AppLog.Warn("FOLLOW", "GPS: первой точки нет " + GpsQuietLogSec + " с (" + SourceText() + ")");
            return;
        }
        if ((now - _lastFeedUtc).TotalSeconds < GpsQuietLogSec) return;
        _quietLogged = true;
        AppLog.Info("FOLLOW", "GPS: точек нет " + GpsQuietLogSec + " с");
    }

    private static string AccText(double? acc)
    {
        if (acc is double a && a > 0 && !double.IsNaN(a))
            return "~" + (int)(Math.Ceiling(a / 5) * 5) + " м";
        return "не известна";
    }

    private async Task PollTargetAsync()
    {
        // Artifacts are checked synchronously through the callback; an unchanged state refreshes
        // the seen time so the artifact never turns stale.
        if (_artId != 0)
        {
            _lastPollUtc = DateTime.UtcNow;
            int state = 0;
            try { state = _artState?.Invoke(_artId) ?? 0; } catch { }
            if (state == 1) Stop(End.Taken);
            else if (state == 2) Stop(End.Gone);
            else { _tSeenUtc = DateTime.UtcNow; _tAgeSec = 0; }
            return;
        }
        if (_pollInFlight) return;
        _pollInFlight = true;
        _lastPollUtc = DateTime.UtcNow;
        try
        {
            // Target age combines time since last receipt and the server age, e.g. seen 3 s ago at
            // server age 4 gives 7; the search box is derived from the last point and this age.
            double ageSec = (DateTime.UtcNow - _tSeenUtc).TotalSeconds + _tAgeSec;
            var box = RiderFollowRule.Box(_tLat, _tLon, ageSec);
            var list = await _api.LiveNearbyAsync(box.Item1, box.Item2, box.Item3, box.Item4, false);
            // Stop may have happened during the request; nothing is updated then.
            if (!Active) return;
            var now = DateTime.UtcNow;
            if (list == null)
            {
                // A null list counts as a network failure; the first failure time is kept so the
                // sub line can report it after 6 s.
                _netFailSince ??= now;
                return;
            }
            _netFailSince = null;
            var hit = list.FirstOrDefault(x => x.UserId == _target);
            if (hit == null)
            {
                // FollowGoneWatch decides between Lost, spoken once, and Gone, which ends
                // following.
                var gone = _gone.Missed(now);
                if (gone == FollowGoneWatch.State.Gone) { Stop(End.Gone); return; }
                if (gone == FollowGoneWatch.State.Lost && !_lostSaid)
                {
                    _lostSaid = true;
                    VoiceOut.Speak("FOLLOW", RiderFollowRule.LostPhrase);
                }
                return;
            }
            // BackPhrase is spoken only when Seen returns true and loss had been announced.
            if (_gone.Seen() && _lostSaid) VoiceOut.Speak("FOLLOW", RiderFollowRule.BackPhrase);
            _lostSaid = false;
            // The camera is resent only when the target actually moved.
            if (hit.Lat != _tLat || hit.Lon != _tLon) _dirty = true;
            _tLat = hit.Lat;
            _tLon = hit.Lon;
            _tKmh = hit.SpeedKmh;
            // Negative server ages are clamped to 0.
            _tAgeSec = Math.Max(0, hit.AgeSeconds);
            _tSeenUtc = now;
            _tFromServer = true;
        }
        catch { }
        finally { _pollInFlight = false; }
    }

    private void StartTimer()
    {
        if (_timer != null) return;
        // Without a current Application no timer is created and OnTick never runs.
        _timer = Application.Current?.Dispatcher.CreateTimer();
        if (_timer == null) return;
        _timer.Interval = TimeSpan.FromMilliseconds(TickMs);
        _timer.Tick += OnTick;
        _timer.Start();
    }

    private void StopTimer()
    {
        if (_timer == null) return;
        try { _timer.Stop(); } catch { }
        // Detached so a later StartTimer does not attach a second handler.
        _timer.Tick -= OnTick;
        _timer = null;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!Active) return;
        bool hidden = MapHidden();
        var now = DateTime.UtcNow;
        // Only turns the screen-on flag on while the map is visible; nothing here turns it off.
        if (!hidden) KeepScreen();
        // Fire-and-forget; PollTargetAsync guards against overlap itself.
        if ((now - _lastPollUtc).TotalMilliseconds >= PollMs) _ = PollTargetAsync();
        if (UseCaptureSource)
        {
            ReadSource(now);
        }
        else
        {
            // Silent when there has been no point yet or the last one is GpsSilentSec old; e.g.
            // with no points, polling starts 8 s after start and repeats at most every 2 s.
            bool silent = _me.LastFixUtc is DateTime last ? (now - last).TotalSeconds >= GpsSilentSec : true;
            if (silent && (now - _startedUtc).TotalSeconds >= GpsSilentSec && (now - _lastGpsPollUtc).TotalSeconds >= 2)
                _ = PollGpsAsync();
        }
        WatchGps(now);
        // Rechecked because an artifact poll above can stop following synchronously.
        if (Active) Refresh(now);
    }

    private void Refresh(DateTime now)
    {
        if (!Active || _bigLabel == null || _subLabel == null) return;
        // Without any own point the panel shows the waiting text, with the source status when the
        // capture source is not held.
        if (_me.LastFixUtc is not DateTime lastFix)
        {
            _bigLabel.Text = L.T("control.follow.wait_gps");
            _subLabel.Text = UseCaptureSource && !_srcHeld ? L.F("control.follow.gps_off", SourceTextUi())
                : _artId != 0 ? L.T("control.follow.sub_art") : L.T("control.follow.sub_rider");
            return;
        }
        double dist = RiderFollowRule.DistanceM(_me.Lat, _me.Lon, _tLat, _tLon);
        // Deviation exists only when a heading is known; otherwise it stays null and the view
        // keeps north up.
        double? dev = _me.Heading is double hd
            ? RiderFollowRule.Deviation(hd, RiderFollowRule.BearingDeg(_me.Lat, _me.Lon, _tLat, _tLon))
            : null;
        int gpsAge = Math.Max(0, (int)(now - lastFix).TotalSeconds);
        int targetAge = _tAgeSec + (int)(now - _tSeenUtc).TotalSeconds;
        // A fix up to RiderFollowRule.MyFixFreshSec old counts as fresh. This gates arrival, the
        // sub line and speech.
        bool gpsFresh = gpsAge <= RiderFollowRule.MyFixFreshSec;
        bool targetFresh = targetAge <= RiderFollowRule.TargetFreshSec;
        // Arrival is checked only for riders; artifacts end through Taken or Gone.
        if (_artId == 0 && _arrival.Tick(dist, gpsFresh, _me.AccM, _tFromServer, targetAge, _tKmh))
        {
            Stop(End.Arrived);
            return;
        }
        _bigLabel.Text = RiderFollowRule.DeviationShort(dev) + " · " + RiderFollowRule.DistanceShort(dist);
        ShadeTick(now, _bigLabel.Text);
        string sub;
        // Priority: a missing target, then a network failure of 6 s or more, then fresh own GPS,
        // then the GPS-quiet age.
        if (_gone.MissingSinceUtc is DateTime missing)
            sub = L.F("control.follow.sub_missing", (int)(now - missing).TotalSeconds);
        else if (_netFailSince is DateTime fail && (now - fail).TotalSeconds >= 6)
            sub = L.F("control.follow.sub_offline", targetAge);
        else if (gpsFresh)
            sub = targetAge <= RiderFollowRule.TargetLateSec ? L.T("control.follow.sub_straight") : L.F("control.follow.sub_rider_was", targetAge);
        else
            sub = L.F("control.follow.sub_gps_quiet", gpsAge);
        _subLabel.Text = sub;
        if (_dirty)
        {
            _dirty = false;
            try
            {
                // Vertical placement of the own marker is derived from the deviation.
                double meY = RiderFollowRule.MeYFraction(dev);
                _map.SetFollow(new FollowView(new GeoPoint(_me.Lat, _me.Lon, null, null), new GeoPoint(_tLat, _tLon, null, null),
                    _me.Heading, meY, RiderFollowRule.DistanceShort(dist), TopInset(), BottomInset));
                if ((now - _camLogUtc).TotalSeconds >= CamLogSec)
                {
                    _camLogUtc = now;
                    string course = _me.Heading is double h
                        ? "курс " + (int)Math.Round(h) + "°, карта по ходу"
                        : "курса нет (стою или точки грубые) — север вверху";
                    string toTarget = dev is double d ? ", цель " + (int)Math.Round(d) + "° от хода" : "";
                    AppLog.Info("FOLLOW", "«Ехать к райдеру»: камера — " + course + ", я на " + (int)Math.Round(meY * 100)
                        + " % высоты" + toTarget + ", точность " + AccText(_me.AccM));
                }
            }
            catch { }
        }
        // Speech needs both positions fresh and the voice gate's consent; Spoken records the time
        // and deviation for the next decision.
        if (gpsFresh && targetFresh && _voice.ShouldSpeak(now, dev))
        {
            VoiceOut.Speak("FOLLOW", RiderFollowRule.Phrase(dev, dist), false, false, "«Цель …» (направление и расстояние до райдера)");
            _voice.Spoken(now, dev);
        }
    }

    private static void KeepScreen()
    {
        try
        {
            // Written only when off, so repeated ticks do not reset it.
            if (!DeviceDisplay.Current.KeepScreenOn) DeviceDisplay.Current.KeepScreenOn = true;
        }
        catch { }
    }

    private static async Task ShowAsync(string text)
    {
        try
        {
            // The alert goes to the first window's page; without one, nothing is shown.
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page != null) await page.DisplayAlertAsync(L.T("control.follow.dialog_title"), text, L.T("common.ok"));
        }
        catch { }
    }
}
