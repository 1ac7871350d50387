/*
 * Builds and runs the main ride dashboard. The constructor lays out header buttons, an update
 * banner, a sign-in banner, a catch-up upload strip and five toggle rows keyed "wheel", "live",
 * "cap", "voice" and "rec", and records each row's switch in _sw and its dimmable views in _rows.
 * While the page is visible, OnAppearing subscribes to wheel ticks, connection changes, preset
 * changes, sign-in changes and catch-up activity and starts a one-second timer; OnDisappearing
 * removes the subscriptions and stops the timer. These triggers funnel into Refresh on the main
 * thread, which rereads wheel, recorder, capture, voice and sign-in state and mostly writes a
 * control only when its value changed. Switch flips go through OnToggle, while code-made switch
 * changes are wrapped in _syncing so they do not re-enter it.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;

namespace EucAppProject.Mobile.Pages;

public partial class RidePage : ContentPage
{
    private readonly WheelSession _wheel;
    private readonly TrackRecorder _rec;
    private CaptureRunner? _capRunner;
    /// <summary>
    /// Created on first access. Every access is in Refresh, OnToggle or SyncToggles, which all run
    /// after the constructor has assigned _api.
    /// </summary>
    private CaptureRunner Cap => _capRunner ??= new CaptureRunner(_api);
    private readonly ApiClient _api;
    private readonly NotifyWatchStore _notify;
    private readonly INotifyAccess _notifyAccess;
    /// <summary>
    /// Both voice fields are assigned only by AddToggle for the "voice" key. ShowVoiceProblem
    /// checks them for null before use.
    /// </summary>
    private Label _voiceWarn = null!;
    private BoxView _voiceDot = null!;
    /// <summary>
    /// The dot state last painted. Starting at None means the first non-None result repaints the
    /// dot.
    /// </summary>
    private VoiceDot _voiceDotNow = VoiceDot.None;
    /// <summary>
    /// Assigned only for the "wheel" row. Refresh reaches it through ?.
    /// </summary>
    private SignalBarsView _wheelSignal = null!;

    /// <summary>
    /// A throttle counter for ShowVoiceProblem, which does its work only when the value before
    /// increment is a multiple of 3. Setting it to 0 makes the next call run at once.
    /// </summary>
    private int _voiceCheck;
    /// <summary>
    /// SyncToggles indexes all five keys directly, so every AddToggle call must have run before the
    /// first Refresh.
    /// </summary>
    private readonly Dictionary<string, Switch> _sw = new();
    /// <summary>
    /// True while code sets IsToggled. The Toggled handler then skips OnToggle, so Revert and
    /// SyncToggles do not start real actions.
    /// </summary>
    private bool _syncing;

    private readonly Border _updBanner;
    private readonly Label _updLabel;
    /// <summary>
    /// The update version currently shown in the banner. The banner is rebuilt only when
    /// UpdateNotice.Available differs from this value.
    /// </summary>
    private string? _updShown;
    private readonly SignInBanner _signInBanner;
    /// <summary>
    /// Per toggle key, the views whose opacity ShowSignIn changes and the hint label it shows when
    /// the row is dimmed.
    /// </summary>
    private readonly Dictionary<string, (View[] Affect, Label Hint)> _rows = new();
    private readonly LineIcon _profileIcon;

    private readonly Border _strip;
    private readonly ContentView _stripIcon = new() { VerticalOptions = LayoutOptions.Center };
    private readonly Label _stripText;
    private readonly View _stripCancel;
    /// <summary>
    /// The strip kind and text last applied. ShowStrip compares against them to skip unchanged
    /// frames and to repaint colours only when the kind changes.
    /// </summary>
    private StripKind _stripShown = StripKind.Hidden;
    private string _stripTextShown = "";
    /// <summary>
    /// Null until first painted, so the first comparison in ShowMute or ShowSignIn never matches
    /// and the control gets its initial look.
    /// </summary>
    private bool? _muteShown;
    private bool? _profileLit;
    /// <summary>
    /// Blocks a second OpenUpdateAsync while one is still opening the link.
    /// </summary>
    private bool _updOpening;
    private readonly PresetButtonsLayer _presetLayer;
    /// <summary>
    /// Tracks whether ToastLabel currently holds a preset toast. ShowPresets then clears the label
    /// once when the toast ends and does not erase a Say message on every tick.
    /// </summary>
    private bool _presetToastShown;
    /// <summary>
    /// Static, so the "no voice" notice is logged once per process even across page instances.
    /// </summary>
    private static bool _noVoiceLogged;

    private IDispatcherTimer? _timer;

    private static Color HeadInk => Ui.Ink;
    private static Color IconInk => Ui.AccentText;

    private static Color LinkInk => Ui.AccentText;

    /// <summary>
    /// Wires the XAML page to the wheel session, track recorder and API client, then builds the
    /// dynamic parts in code. The toggle rows are appended to TogglesBox. The banners and strip are
    /// inserted at its top, so the final order is strip, update banner, sign-in banner, then the
    /// rows.
    /// </summary>
    public RidePage(WheelSession wheel, TrackRecorder rec, ApiClient api)
    {
        InitializeComponent();
        // Falls back to NotifyAccessNoop when there is no platform application or no registered
        // INotifyAccess, so _notifyAccess is never null.
        _notifyAccess = IPlatformApplication.Current?.Services.GetService<INotifyAccess>() ?? new NotifyAccessNoop();
        _wheel = wheel;
        _rec = rec;
        _api = api;
        // StatusBarHeight() returns 0, so the top padding is 6.
        Body.Padding = new Thickness(14, 6 + StatusBarHeight(), 14, 4);
        WheelSketch.Opacity = UiTheme.P.IsLight ? 0.04 : 0.16;

        TabsHost.Content = new BottomTabs("main");
        // InputTransparent with CascadeInputTransparent false lets taps pass through the layer
        // itself while its child buttons still receive them. The tap task is discarded because
        // OnPresetTapAsync catches its own exceptions.
        _presetLayer = new PresetButtonsLayer(n => { _ = OnPresetTapAsync(n); }) { InputTransparent = true, CascadeInputTransparent = false };
        Grid.SetRow(_presetLayer, 4);
        Body.Add(_presetLayer);
        // The dial reserves 62 units at the side until the layer reports its button size, and then
        // reserves size + 8. For example, 54 gives 62.
        Dial.SideReserve = 62f;
        _presetLayer.ButtonSizeChanged += s => Dial.SideReserve = (float)(s + 8);
        Chrome.Remember(this, "main");

        Bars.BatteryTapped += () => Nav.OpenWheelBattery(Navigation);
        // This store's Enabled and VoiceEnabled flags back the "voice" toggle.
        _notify = NotifyWatchStore.Open(FileSystem.AppDataDirectory);

        HelpButton.Content = new IconButton("help", HeadInk, L.T("help.title"), () => Nav.OpenHelp(Navigation), 44, 24, LangBook.Ru.T("help.title"));
        CupButton.Content = new IconButton("trophy", Color.FromArgb("#F5B82E"), L.T("ride.records"),
            () => Nav.Push(Navigation, new RecordsPage(_api)), 44, 24, LangBook.Ru.T("ride.records"));

        _profileIcon = new LineIcon("user", HeadInk, 24, 1.8);
        ProfileButton.Content = _profileIcon;
        { var t = new TapGestureRecognizer(); t.Tapped += OnProfileClicked; ProfileButton.GestureRecognizers.Add(t); }
        SemanticProperties.SetDescription(ProfileButton, L.T("profile.title"));

        SettingsButton.Content = new IconButton("gear", HeadInk, L.T("settings.title"),
            () => Nav.Push(Navigation, new SettingsHubPage(_api)), 44, 24, LangBook.Ru.T("settings.title"));

        JournalIcon.Content = new LineIcon("journal", IconInk, 22, 1.8);
        PeopleIcon.Content = new LineIcon("people", IconInk, 22, 1.8);
        // Forced so that the mute button is painted before _muteShown holds any value.
        ShowMute(force: true);

        // Flips the global mute setting and repaints immediately instead of waiting for the next
        // timer tick.
        AddTap(MuteButton, () => {
            VoiceSettings.Muted = !VoiceSettings.Muted;
            ShowMute(force: true);
            AppLog.Info("VOICE", "кнопка звука на Главной: " + (VoiceSettings.Muted ? "выкл (mute)" : "вкл"));
            return Task.CompletedTask;
        });

        // Each row takes a key, an icon, a title, the action run when its body is tapped, and
        // quick-link pills built with Lk.
        AddToggle("wheel", "wheel", L.T("tab.wheel"), () => RideSwitches.GoTabAsync("tab_wheel"),
            Lk("search", "wheel.tab.connect_desc", () => Nav.OpenWheelConnect(Navigation)),
            Lk("bell",   "ride.link_alerts",       () => Nav.OpenWheelAlerts(Navigation)));
        // Both the "live" and "cap" rows open the live tab from their body. The fox-hunt link goes
        // through OpenSignedIn.
        AddToggle("live", "efir", L.T("power_card.feature_broadcast"), RideSwitches.GoLiveTabAsync,
            Lk("target", "tab.live.fox_hunt",            () => OpenSignedIn(L.T("tab.live.fox_hunt"), LangBook.Ru.T("tab.live.fox_hunt"), nav => Nav.OpenLiveBroadcast(nav, _api))),
            Lk("sliders", "tab.live.broadcast_settings", () => Nav.OpenSettingsHub(Navigation, _api, "Трансляция")));
        AddToggle("cap", "flag", L.T("power_card.feature_capture"), RideSwitches.GoLiveTabAsync,
            Lk("map",    "ride.link_capture_map", () => Nav.OpenMap(Navigation)),
            Lk("sliders", "tab.live.capture_settings", () => Nav.OpenSettingsHub(Navigation, _api, "Захват")));
        AddToggle("voice", "speaker", L.T("notify_watch.title"),
            () => Nav.OpenSettingsHub(Navigation, _api, "Озвучка сообщений"),
            Lk("sliders", "ride.link_voice_settings", () => Nav.OpenSettingsHub(Navigation, _api, "Озвучка сообщений")));
        AddToggle("rec", "rec", L.T("recording.title"), () => RideSwitches.GoTabAsync("tab_tracks"),
            Lk("map",    "tab.tracks.map",     () => Nav.OpenRecordMap(Navigation)),
            Lk("sliders", "tab.tracks.settings", () => Nav.OpenSettingsHub(Navigation, _api, "Запись трека")));
        AddTap(JournalButton, () => Nav.OpenJournal(Navigation, _api));
        // People opens only with a token in memory or a saved one; otherwise the user is asked to
        // sign in.
        AddTap(PeopleButton, () => OpenSignedIn(L.T("tab.people"), LangBook.Ru.T("tab.people"), nav => Nav.OpenUserSearch(nav, _api)));

        _updLabel = new Label { TextColor = Ui.OnSignal, FontSize = 14, FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap };
        _updBanner = new Border { IsVisible = false, BackgroundColor = Ui.Amber, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 }, Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 2, 0, 6), Content = _updLabel };
        { var t = new TapGestureRecognizer(); t.Tapped += async (_, _) => await OpenUpdateAsync(); _updBanner.GestureRecognizers.Add(t); }
        // Tapping the banner runs OpenUpdateAsync.
        TogglesBox.Insert(0, _updBanner);

        _signInBanner = new SignInBanner { IsVisible = false };
        TogglesBox.Insert(1, _signInBanner);

        _stripText = new Label { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center };
        // The cancel button stops CatchUpUploader. ShowStrip shows it only for the CatchUp strip
        // kind.
        var cancel = new Border
        {
            StrokeThickness = 1, Stroke = new SolidColorBrush(Ui.Accent.WithAlpha(0.5f)),
            BackgroundColor = Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = 8 }, Padding = new Thickness(10, 6),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = "Прервать",
                TextColor = Ui.AccentText, FontSize = 13, FontAttributes = FontAttributes.Bold },
        };
        { var t = new TapGestureRecognizer(); t.Tapped += (_, _) => { AppLog.Info("UI", "досылка точек: «Прервать» на «Поездке»"); CatchUpUploader.Cancel(); }; cancel.GestureRecognizers.Add(t); }
        SemanticProperties.SetDescription(cancel, L.T("ride.cancel_catchup"));
        _stripCancel = cancel;
        // The icon and cancel columns size to their content, and the text takes the remaining
        // width and wraps.
        var stripRow = new Grid { ColumnSpacing = 10,
            ColumnDefinitions = [new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)] };
        stripRow.Add(_stripIcon, 0);
        stripRow.Add(_stripText, 1);
        stripRow.Add(_stripCancel, 2);
        _strip = new Border
        {
            IsVisible = false, StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 }, Padding = new Thickness(12, 8, 8, 8),
            Margin = new Thickness(0, 0, 0, 6), Content = stripRow,
        };
        // Inserted at 0 after the update banner, so the strip ends up above both banners.
        TogglesBox.Insert(0, _strip);
    }

    /// <summary>
    /// The activity event may arrive off the UI thread, so the handler posts ShowStrip to the main
    /// thread. The argument is ignored, and exceptions are swallowed inside the posted action.
    /// </summary>
    private void OnCatchUpActivity(string? a)
    {
        MainThread.BeginInvokeOnMainThread(() => { try { ShowStrip(); } catch { } });
    }

    /// <summary>
    /// StatusStripRule.Pick chooses the strip kind and text from the uploader state and the sign-in
    /// state, where a null State counts as NotSignedIn. CatchUp gets a green tint, the cloud_up
    /// icon and a visible cancel button. Any other visible kind gets an amber tint, cloud_off and
    /// no cancel button. Hidden only hides the border.
    /// </summary>
    private void ShowStrip()
    {
        var (kind, text) = StatusStripRule.Pick(CatchUpUploader.Current, _api.State?.State ?? AppLink.NotSignedIn);
        if (kind == _stripShown && text == _stripTextShown) return;
        // A text-only change updates the label below without rebuilding colours and icon.
        bool first = kind != _stripShown;
        _stripShown = kind;
        _stripTextShown = text;
        _strip.IsVisible = kind != StripKind.Hidden;
        if (kind == StripKind.Hidden) return;
        _stripText.Text = text;
        if (!first) return; // цвет меняется только когда сменился сам вид строки
        bool backlog = kind == StripKind.CatchUp;
        _strip.BackgroundColor = backlog ? Ui.OkTint : Ui.WarnTint;
        _strip.Stroke = new SolidColorBrush(backlog ? Ui.Ok.WithAlpha(0.35f) : Ui.Amber.WithAlpha(0.35f));
        _stripText.TextColor = Ui.Body;
        _stripIcon.Content = new LineIcon(backlog ? "cloud_up" : "cloud_off",
            backlog ? Ui.OkText : Ui.AmberText, 20, 1.8);
        _stripCancel.IsVisible = backlog;
    }

    private bool HasToken => _api.State?.HasToken == true;
    private bool SignedOut => SignInGate.SignedOut(_api.State);

    /// <summary>
    /// Opens directly when a token is in memory or a saved one exists. Otherwise it hands the same
    /// open action and titles to Nav.AskSignInAsync.
    /// </summary>
    private async Task OpenSignedIn(string what, string logWhat, Func<INavigation, Task> open)
    {
        bool hasToken = HasToken;
        if (!hasToken) hasToken = await _api.HasSavedTokenAsync();
        if (hasToken) { await open(Navigation); return; }
        await Nav.AskSignInAsync(this, what, open, logWhat);
    }

    /// <summary>
    /// Only "live" and "cap" report a running state. The other keys pass false to
    /// SignInGate.DimToggle.
    /// </summary>
    private bool RunningNow(string key) => key switch
    {
        "live" => _rec.IsBroadcasting,
        "cap"  => Cap.IsRunning,
        _      => false,
    };

    /// <summary>
    /// Unless forced, skips the repaint when the mute state equals the one last shown. The icon
    /// object is recreated on each repaint.
    /// </summary>
    private void ShowMute(bool force)
    {
        bool muted = VoiceSettings.Muted;
        if (!force && _muteShown == muted) return;
        _muteShown = muted;
        MuteIcon.Content = new LineIcon(muted ? "speaker_off" : "speaker",
            muted ? Ui.Red : Ui.OkText, 22, 1.8);
        MuteButton.BackgroundColor = muted ? Ui.DangerTint : Ui.OkTint;
        MuteButton.Stroke = new SolidColorBrush(muted ? Ui.Red : Ui.Ok);
        SemanticProperties.SetDescription(MuteButton, L.T(muted ? "ride.mute.on" : "ride.mute.off"));
    }

    /// <summary>
    /// Runs every refresh. Each property is written only when its value differs from the current
    /// one. The People button's opacity follows the signed-out state directly, not DimToggle.
    /// </summary>
    private void ShowSignIn()
    {
        bool signedOut = SignedOut;
        if (_signInBanner.IsVisible != signedOut) _signInBanner.IsVisible = signedOut;
        foreach (var (key, (affect, hint)) in _rows)
        {
            bool dim = SignInGate.DimToggle(signedOut, key, RunningNow(key));
            double opacity = SignInGate.Opacity(dim);
            foreach (var row in affect) if (row.Opacity != opacity) row.Opacity = opacity;
            if (hint.IsVisible != dim) hint.IsVisible = dim;
        }
        double lockOpacity = SignInGate.Opacity(signedOut);
        if (PeopleButton.Opacity != lockOpacity) PeopleButton.Opacity = lockOpacity;
        if (_profileLit != signedOut)
        {
            _profileLit = signedOut;
            ProfileButton.BackgroundColor = signedOut ? Ui.Accent : Colors.Transparent;
            _profileIcon.SetColor(signedOut ? Ui.AccentDeep : HeadInk);
            SemanticProperties.SetDescription(ProfileButton,
                signedOut ? L.T("control.sign_in_banner.desc") : L.T("profile.title"));
        }
    }

    /// <summary>
    /// Sign-in changes may arrive off the UI thread. The online poll is restarted only when the
    /// signed-in flag really flips. Note that this handler derives the flag from the AppLink value,
    /// while OnAppearing uses HasToken.
    /// </summary>
    private void OnSignInChanged(AppLink link)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Вошёл/вышел — обновится сразу, без ожидания таймера.
            try { if (!_busyToggle) Refresh(); } catch { }
            bool signedIn = link != AppLink.NotSignedIn;
            if (_onlineSigned == signedIn) return;
            _onlineSigned = signedIn;
            _onlineGen++; // чтобы ответ про людей до перезахода не перезаписал значок
            _onlineKnown = false;
            _onlineTick = 0;
            _ = UpdateOnlineAsync();
        });
    }


    /// <summary>
    /// Reads the shown version and link from UpdateNotice. An empty link only shows a toast. Before
    /// launching, it stores the prompted version and UTC ticks in Preferences and ignores storage
    /// errors. Any failure while opening, including a malformed Uri, is logged by type and toasted.
    /// The finally block also runs on the early return, so the guard is always released.
    /// </summary>
    private async Task OpenUpdateAsync()
    {
        if (_updOpening) return;
        _updOpening = true;
        try
        {
            var (shown, url) = UpdateNotice.Snapshot;
            if (string.IsNullOrWhiteSpace(url))
            {
                Say(L.T("ride.no_install_link"));
                return;
            }
            try
            {
                Preferences.Set("upd_prompt_ver", shown ?? "");
                Preferences.Set("upd_prompt_utc", DateTime.UtcNow.Ticks);
            }
            catch { }
            AppLog.Info("UPDATE", "строка на «Поездке»: скачать", "{\"latest\":" + JsonSerializer.Serialize(shown, AppLogEntry.Json) + "}");
            // UpdateRule.VersionedUrl builds the final address from the link and the shown
            // version.
            await Launcher.Default.OpenAsync(new Uri(UpdateRule.VersionedUrl(url, shown)));
        }
        catch (Exception e)
        {
            AppLog.Warn("UPDATE", "ссылка на установку не открылась: " + e.GetType().Name);
            Say(L.T("ride.open_failed"));
        }
        finally { _updOpening = false; }
    }

    /// <summary>
    /// A horizontal gradient that is transparent at both ends and accent-coloured in the middle.
    /// The negative margin makes it reach past its host. It starts invisible and input-transparent,
    /// so it neither shows nor takes taps until Flash runs.
    /// </summary>
    private static Border MakeGlow() => new()
    {
        Opacity = 0, InputTransparent = true,
        Margin = new Thickness(-8, -3),
        StrokeShape = new RoundRectangle { CornerRadius = 12 },
        Background = new LinearGradientBrush(Stops(Ui.Accent.WithAlpha(0.4f)),
            new Point(0, 0.5), new Point(1, 0.5)),
        Stroke = new LinearGradientBrush(Stops(Ui.AccentText.WithAlpha(0.8f)),
            new Point(0, 0.5), new Point(1, 0.5)),
        StrokeThickness = 1,
    };

    private static GradientStopCollection Stops(Color mid) => new()
    {
        new GradientStop(Ui.Accent.WithAlpha(0), 0f),
        new GradientStop(mid, 0.5f),
        new GradientStop(Ui.Accent.WithAlpha(0), 1f),
    };

    /// <summary>
    /// Aborts any running fade or scale so repeated taps restart the effect. It then fades and
    /// scales in over 140 ms and fades out over 520 ms, about 660 ms in all. The call is
    /// fire-and-forget, so exceptions are swallowed here.
    /// </summary>
    private static async Task Flash(View glow)
    {
        try
        {
            glow.AbortAnimation("FadeTo");
            glow.AbortAnimation("ScaleTo");
            glow.Opacity = 0;
            glow.Scale = 0.94;
            await Task.WhenAll(glow.FadeTo(1, 140, Easing.CubicOut), glow.ScaleTo(1, 140, Easing.CubicOut));
            await glow.FadeTo(0, 520, Easing.CubicIn);
        }
        catch { }
    }

    /// <summary>
    /// The going flag is captured per button. A button ignores taps while its own action runs, but
    /// other buttons stay usable. Failures become a toast with the message, and a log line with
    /// only the exception type.
    /// </summary>
    private void AddTap(Border host, Func<Task> go)
    {
        var tap = new TapGestureRecognizer();
        bool going = false;
        tap.Tapped += async (_, _) =>
        {
            if (going) return;
            going = true;
            try
            {
                await Task.Delay(160); // даём почувствовать нажатие, потом открываем
                await go();
            }
            catch (Exception e)
            {
                Say(e.Message);
                AppLog.Warn("NAV", "переход с «Поездки»: " + e.GetType().Name);
            }
            finally { going = false; }
        };
        host.GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// Same as the Border version, but it also puts a glow behind the content at child index 0.
    /// Flash is not awaited, so the glow plays during the 160 ms delay and the navigation.
    /// </summary>
    private void AddTap(Grid host, Func<Task> go)
    {
        var glow = MakeGlow();
        host.Children.Insert(0, glow);
        var tap = new TapGestureRecognizer();
        bool going = false;
        tap.Tapped += async (_, _) =>
        {
            if (going) return;
            going = true;
            try
            {
                _ = Flash(glow);
                await Task.Delay(160); // даём почувствовать нажатие, потом открываем
                await go();
            }
            catch (Exception e)
            {
                Say(e.Message);
                AppLog.Warn("NAV", "переход с «Поездки»: " + e.GetType().Name);
            }
            finally { going = false; }
        };
        host.GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// Packs the icon, the localized label, the action and the Russian title. AddToggle passes that
    /// title to SignInGate.LinkNeedsSignIn.
    /// </summary>
    private static (string Icon, string Label, Func<Task> Go, string Title) Lk(string icon, string key, Func<Task> go)
        => (icon, L.T(key), go, LangBook.Ru.T(key));

    /// <summary>
    /// Builds one card: a tappable left block with icon, title and lock hint, then link pills, then
    /// the switch. The "voice" row also gets a status dot and a warning label, and the "wheel" row
    /// gets signal bars. The switch and dimmable views are registered under key, and a repeated key
    /// overwrites the earlier entries.
    /// </summary>
    private void AddToggle(string key, string icon, string title, Func<Task> open, params (string Icon, string Label, Func<Task> Go, string Title)[] links)
    {
        var sw = new Switch { OnColor = Ui.Accent, VerticalOptions = LayoutOptions.Center };
        // Code-made changes made under _syncing reach this handler too, and are ignored here.
        sw.Toggled += async (_, e) => { if (!_syncing) await OnToggle(key, e.Value, open); };

        var iconBg = new Border { BackgroundColor = Ui.AccentTint, StrokeThickness = 0, StrokeShape = Ui.Round(8),
            WidthRequest = 30, HeightRequest = 30, VerticalOptions = LayoutOptions.Center, InputTransparent = true,
            Content = new LineIcon(icon, IconInk, 26, 1.8) };

        var left = new HorizontalStackLayout { Spacing = 12, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        var titleLabel = new Label { Text = title, TextColor = Ui.Ink, FontSize = 17, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        // Shown by ShowSignIn when SignInGate dims this row.
        var lockHint = new Label { Text = SignInGate.Why, TextColor = Ui.AmberText, FontSize = 11, IsVisible = false, InputTransparent = true };
        var textBlock = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        if (key == "voice")
        {
            _voiceDot = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 5, IsVisible = false,
                VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            var row = new HorizontalStackLayout { Spacing = 7, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            row.Add(titleLabel);
            row.Add(_voiceDot);
            textBlock.Add(row);
        }
        else if (key == "wheel")
        {
            _wheelSignal = new SignalBarsView { IsVisible = false };
            var row = new HorizontalStackLayout { Spacing = 7, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            row.Add(titleLabel);
            row.Add(_wheelSignal);
            textBlock.Add(row);
        }
        else
        {
            textBlock.Add(titleLabel);
        }
        textBlock.Add(lockHint);
        if (key == "voice")
        {
            _voiceWarn = new Label { TextColor = Ui.AmberText, FontSize = 11, IsVisible = false, InputTransparent = true,
                MaximumWidthRequest = 170, LineBreakMode = LineBreakMode.WordWrap };
            textBlock.Add(_voiceWarn);
        }

        left.Add(iconBg);
        left.Add(textBlock);

        // With Start alignment, the tap area and glow cover only the left content, not the whole
        // card width.
        var host = new Grid { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(6, 2) };
        host.Add(left);
        AddTap(host, open);

        // The title and icon are always dimmed. Pills are added when their link needs sign-in, and
        // the switch is added last.
        var affect = new List<View> { titleLabel, iconBg };
        var linksRow = new HorizontalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        foreach (var (li, lh, lg, lt) in links)
        {
            // Wraps each link action so a failure appears as a toast prefixed with the link label.
            async Task go()
            {
                try { await lg(); }
                catch (Exception x) { Say(lh + ": " + x.Message); }
            }
            var lb = new IconButton(li, LinkInk, lh, go, 40, 22, lt);
            var pill = new Border { BackgroundColor = Ui.SurfaceRaised, Stroke = new SolidColorBrush(Ui.EdgeSoft), StrokeThickness = 1, StrokeShape = Ui.Round(11), Margin = new Thickness(2, 0), VerticalOptions = LayoutOptions.Center };
            pill.Content = lb;
            linksRow.Add(pill);
            if (SignInGate.LinkNeedsSignIn(lt)) affect.Add(pill); // попадёт в тон, что и всё под-меню
        }

        // The left block takes the remaining width, while the links and the switch size to their
        // content.
        var row2 = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)),
            Padding = new Thickness(2, 3),
            ColumnSpacing = 6,
        };
        row2.Add(host, 0);
        row2.Add(linksRow, 1);
        row2.Add(sw, 2);
        var wrap = new Border
        {
            BackgroundColor = Ui.Surface, Background = Ui.CardBrush(),
            Stroke = new SolidColorBrush(Ui.Edge), StrokeThickness = 1, StrokeShape = Ui.Round(16),
            Padding = new Thickness(8, 2), Margin = new Thickness(0, 2), Content = row2,
        };

        TogglesBox.Add(wrap);
        _sw[key] = sw;
        affect.Add(sw);
        _rows[key] = (affect.ToArray(), lockHint);
    }

    private static Color ToastInk => Ui.AccentText;

    /// <summary>
    /// Shows the preset buttons as of now, plus any toast in its tone colour. When the toast ends,
    /// it restores the default ink and clears the label once.
    /// </summary>
    private void ShowPresets()
    {
        var now = DateTime.UtcNow;
        _presetLayer.Show(_wheel.PresetRide.View(now));
        string? toast = _wheel.PresetRide.Toast(now, out var tone);
        if (toast != null)
        {
            if (ToastLabel.Text != toast) ToastLabel.Text = toast;
            ToastLabel.TextColor = PresetRideColors.Toast(tone);
            _presetToastShown = true;
        }
        else if (_presetToastShown)
        {
            _presetToastShown = false;
            ToastLabel.Text = "";
            ToastLabel.TextColor = ToastInk;
        }
    }

    /// <summary>
    /// Preset changes may arrive off the UI thread, so the repaint is posted to the main thread and
    /// its exceptions are swallowed.
    /// </summary>
    private void OnPresetChanged()
    {
        MainThread.BeginInvokeOnMainThread(() => { try { ShowPresets(); } catch { } });
    }

    /// <summary>
    /// Tap returns the action to take, and the buttons are repainted immediately. Only OpenSheet
    /// goes further. With no buttons-wheel title, the dialog offers to connect a wheel; otherwise
    /// it offers to open slot assignment for button n. Errors are only logged.
    /// </summary>
    private async Task OnPresetTapAsync(int n)
    {
        try
        {
            var act = _wheel.PresetRide.Tap(n, DateTime.UtcNow);
            ShowPresets();
            if (act != PresetTap.OpenSheet) return;
            string? wheel = _wheel.PresetHost.ButtonsWheelTitle;
            string text = PresetRideText.SheetText + "\n\n" + PresetRideText.SheetWheel(wheel);
            if (wheel == null)
            {
                if (await DisplayAlertAsync(PresetRideText.SheetTitle(n), text, L.T("wheel.tab.connect"), L.T("common.close")))
                    await Nav.OpenWheelConnect(Navigation);
            }
            else if (await DisplayAlertAsync(PresetRideText.SheetTitle(n), text, L.T("ride.preset_assign"), L.T("common.close")))
                await Nav.Push(Navigation, new WheelPresetSlotsPage(_wheel, n));
        }
        catch (Exception e)
        {
            AppLog.Warn("UI", "кнопка режима: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Shows a toast for 2.5 seconds. The delayed clear checks that the label still holds the same
    /// text, so a newer message survives. For example, Say("A") at 0 s and Say("B") at 1 s: A's
    /// clear at 2.5 s finds "B" and does nothing, and B clears at 3.5 s.
    /// </summary>
    private void Say(string text)
    {
        ToastLabel.TextColor = ToastInk;
        ToastLabel.Text = text;
        var said = text;
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(2.5), () =>
        {
            if (ToastLabel.Text == said) ToastLabel.Text = "";
        });
    }

    /// <summary>
    /// Polls state until it equals want or ms elapse. The default is 4 seconds.
    /// </summary>
    private static Task<bool> WaitStateAsync(Func<bool> state, bool want, int ms = 4000)
        => RideSwitches.WaitStateAsync(state, want, ms);


    /// <summary>
    /// Runs the real action for a switch flip. _busyToggle pauses timer and sign-in refreshes
    /// meanwhile. Failures call Revert so the switch matches what happened. SyncToggles runs after
    /// both success and caught exceptions, and sets every switch from actual state.
    /// </summary>
    private async Task OnToggle(string key, bool on, Func<Task> open)
    {
        _busyToggle = true;
        try
        {
            // MAUI applies a switch set made inside that switch's own Toggled handler only after
            // the handler returns, when _syncing is false again; yielding first lets Revert and
            // SyncToggles run after it, under _syncing.
            await Task.Yield();
            switch (key)
            {
                // Off disconnects. On picks the stored wheel seen most recently. With none stored,
                // the switch reverts and the connect page opens.
                case "wheel":
                {
                    if (!on) { _wheel.Disconnect(); Say(L.T("control.switch.wheel_off")); }
                    else
                    {
                        var pick = _wheel.Store.All().OrderByDescending(w => w.LastSeenUtc).FirstOrDefault();
                        if (pick == null) { Say(L.T("control.switch.wheel_none")); Revert(key); await Nav.OpenWheelConnect(Navigation); }
                        else if (!_wheel.IsAdapterOn())
                        {
                            if (await _wheel.ConnectAsync(pick.Address, pick.Name)) Say(L.T("control.switch.wheel_on"));
                            else { Say(L.F("control.switch.wheel_problem", WheelSession.ShortProblem(_wheel.LastConnectProblem))); Revert(key); }
                        }
                        else
                        {
                            // Otherwise the connect runs unawaited while the code waits up to 12 s
                            // for IsConnected. A timeout does not revert; the message depends on
                            // Wanted, and SyncToggles later sets the switch from Wanted.
                            Say(L.F("control.switch.wheel_connecting", pick.Title));
                            _ = _wheel.ConnectAsync(pick.Address, pick.Name);
                            if (await WaitStateAsync(() => _wheel.IsConnected, true, 12000)) Say(L.T("control.switch.wheel_on"));
                            else Say(_wheel.Wanted ? L.T("ride.wheel_waiting")
                                : L.F("control.switch.wheel_problem", WheelSession.ShortProblem(_wheel.LastConnectProblem)));
                        }
                    }
                    break;
                }
                case "rec":
                {
                    // Stop, then wait up to 4 s for IsRecording to turn false before confirming.
                    if (!on) { await _rec.StopAsync(true); await WaitStateAsync(() => _rec.IsRecording, false); Say(L.T("ride.rec_stopped")); }
                    else
                    {
                        // Recording needs location access. A failed start, or IsRecording not
                        // turning true within 4 s, reverts the switch and opens the tracks tab.
                        if (!await RideSwitches.EnsureLocation()) { Say(L.T("ride.rec_need_location")); Revert(key); }
                        else
                        {
                            bool ok = await _rec.StartAsync();
                            if (ok) ok = await WaitStateAsync(() => _rec.IsRecording, true);
                            if (ok) Say(L.T("ride.rec_on"));
                            else { Say(L.T("ride.rec_failed")); Revert(key); await open(); }
                        }
                    }
                    break;
                }
                case "live":
                case "cap":
                {
                    // Turning on without an in-memory or saved token reverts at once and asks for
                    // sign-in, with no continuation action.
                    if (on && !HasToken && !await _api.HasSavedTokenAsync())
                    {
                        Revert(key);
                        await Nav.AskSignInAsync(this, key == "live" ? L.T("power_card.feature_broadcast") : L.T("power_card.feature_capture"), null,
                            key == "live" ? LangBook.Ru.T("power_card.feature_broadcast") : LangBook.Ru.T("power_card.feature_capture"));
                        break;
                    }
                    if (on) Say(key == "live" ? L.T("ride.live_starting") : L.T("ride.cap_starting"));
                    var res = key == "live"
                        ? await RideSwitches.BroadcastAsync(_api, _rec, on)
                        : await RideSwitches.CaptureAsync(_api, Cap, on);
                    Say(res.message);
                    // Only a successful capture start goes on to CaptureKeepAliveUi.
                    if (on && key == "cap" && res.result == SwitchResult.Ok)
                        await CaptureKeepAliveUi.AfterStartAsync(this);
                    // Any non-Ok result reverts. NeedLogin asks for sign-in, Fail opens the row's
                    // tab, and other results only revert.
                    if (res.result == SwitchResult.Ok) break;
                    Revert(key);
                    if (res.result == SwitchResult.NeedLogin)
                        await Nav.AskSignInAsync(this, key == "live" ? L.T("power_card.feature_broadcast") : L.T("power_card.feature_capture"), null,
                            key == "live" ? LangBook.Ru.T("power_card.feature_broadcast") : LangBook.Ru.T("power_card.feature_capture"));
                    else if (res.result == SwitchResult.Fail)
                        await open();
                    break;
                }
                case "voice":
                {
                    // Turning voice on also enables the notification store. Turning it off leaves
                    // Enabled as it was.
                    if (on && !_notify.Enabled) _notify.Enabled = true;
                    _notify.VoiceEnabled = on;
                    bool supported = _notifyAccess.IsSupported;
                    bool granted = _notifyAccess.IsGranted();
                    bool noVoice = NoVoiceNow();
                    // When turning on, SayOnEnable may return a problem text. If so, it replaces
                    // the plain "on" toast, and the voice settings open afterwards.
                    string? say = on ? VoiceProblemText.SayOnEnable(supported, granted, _notifyAccess.ListenerGaveUp, noVoice) : null;
                    Say(say ?? (on ? L.T("ride.voice_on") : L.T("ride.voice_off")));
                    // Resets the throttle so the warning row reflects the new state right away.
                    _voiceCheck = 0;
                    ShowVoiceProblem();
                    if (say != null)
                    {
                        // The logged reason checks missing access first, then the listener giving
                        // up, then no voice.
                        AppLog.Info("VOICE", "«Озвучка» с главного: " + (!granted ? "нет доступа к уведомлениям" : _notifyAccess.ListenerGaveUp ? "Android не подключил" : "нет голоса") + " — открыл настройки озвучки");
                        await open();
                    }
                    break;
                }
            }
        }
        catch (Exception e)
        {
            Say(L.F("power_card.failed", e.Message));
            Revert(key);
        }
        finally
        {
            _busyToggle = false;
        }
        SyncToggles();
    }

    /// <summary>
    /// Any value other than Green, Yellow or Red, including None, maps to the muted colour.
    /// </summary>
    private static Color VoiceDotRole(VoiceDot d) => d switch
    {
        VoiceDot.Green => Ui.Ok,
        VoiceDot.Yellow => Ui.AmberText,
        VoiceDot.Red => Ui.Red,
        _ => Ui.Muted,
    };

    /// <summary>
    /// Throttled by _voiceCheck: counts 0, 3, 6 … run, so on the one-second timer it works every
    /// third second. Text and dot are computed only when the platform supports access and voice is
    /// enabled; otherwise both stay empty and hidden. An exception also resets them to hidden.
    /// </summary>
    private void ShowVoiceProblem()
    {
        if (_voiceWarn is null || _voiceCheck++ % 3 != 0) return;
        string? text = null;
        VoiceDot dot = VoiceDot.None;
        try
        {
            bool supported = _notifyAccess.IsSupported;
            if (supported && _notify.VoiceEnabled)
            {
                bool granted = _notifyAccess.IsGranted();
                bool gaveUp = _notifyAccess.ListenerGaveUp;
                bool noVoice = NoVoiceNow();
                text = VoiceProblemText.Row(supported, _notify.Enabled, _notify.VoiceEnabled, granted, gaveUp, noVoice);
                dot = VoiceProblemText.Dot(supported, _notify.Enabled, _notify.VoiceEnabled, granted, gaveUp, noVoice,
                    SpeechStatus.MessageEngine == SpeechEngineState.Ready);
            }
        }
        catch { text = null; dot = VoiceDot.None; }
        // The dot colour, visibility and description change only when the dot state changes. The
        // warning label takes the dot's colour for Yellow or Red and keeps its previous colour
        // otherwise.
        if (_voiceDot is not null && dot != _voiceDotNow)
        {
            _voiceDotNow = dot;
            _voiceDot.Color = VoiceDotRole(dot);
            if (_voiceWarn is not null && dot is VoiceDot.Yellow or VoiceDot.Red) _voiceWarn.TextColor = VoiceDotRole(dot);
            _voiceDot.IsVisible = dot != VoiceDot.None;
            SemanticProperties.SetDescription(_voiceDot, VoiceProblemText.DotHint(dot));
        }
        // The warning label is visible exactly when a text was produced.
        if (_voiceWarn.Text != (text ?? "")) _voiceWarn.Text = text ?? "";
        if (_voiceWarn.IsVisible != (text != null)) _voiceWarn.IsVisible = text != null;
        if (text == VoiceProblemText.RowNoVoice && !_noVoiceLogged)
        {
            _noVoiceLogged = true;
            AppLog.Info("VOICE", "строка «нет голоса» под «Озвучкой» показана");
        }
    }

    /// <summary>
    /// Any exception from the speech status is reported as "voice available" (false).
    /// </summary>
    private static bool NoVoiceNow()
    {
        try { return SpeechStatus.NoMessageVoice(SpeechStatus.MessageEngine); }
        catch { return false; }
    }

    /// <summary>
    /// Flips the switch back under _syncing so the Toggled handler does not start the opposite
    /// action. An unknown key is ignored.
    /// </summary>
    private void Revert(string key)
    {
        _syncing = true;
        try { if (_sw.TryGetValue(key, out var sw)) sw.IsToggled = !sw.IsToggled; }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Sets all five switches from real state. The live switch combines the running state, the
    /// broadcast setting and auto-off. The capture switch combines the running state with the
    /// capture wish. An exception stops the remaining assignments and is swallowed.
    /// </summary>
    private void SyncToggles()
    {
        _syncing = true;
        try
        {
            _sw["wheel"].IsToggled = WheelWishRule.Toggle(_wheel.Wanted);
            _sw["rec"].IsToggled = _rec.IsRecording;
            _sw["live"].IsToggled = BroadcastSwitchRule.Toggle(_rec.IsBroadcasting, LiveBroadcastSettings.Enabled, LiveBroadcastSettings.IsAutoOffDue());
            _sw["cap"].IsToggled = CaptureWishRule.Toggle(Cap.IsRunning, Cap.Wish);
            _sw["voice"].IsToggled = _notify.VoiceEnabled;
        }
        catch { }
        finally { _syncing = false; }
    }

    /// <summary>
    /// The per-second redraw, in order: switches, voice row, update banner, header, sign-in
    /// dimming, strip, wheel name and signal, distances, mute, dial, battery and presets. While
    /// disconnected, speed, PWM, current trip metres and battery are shown as 0, and the battery is
    /// shown as unknown.
    /// </summary>
    private void Refresh()
    {
        SyncToggles();
        ShowVoiceProblem();

        var upd = UpdateNotice.Available;
        if (upd != _updShown)
        {
            _updShown = upd;
            // The banner text is recomputed only when the available version changes, and a null
            // version hides the banner.
            _updLabel.Text = upd is null ? "" : RideUiText.UpdateBanner(upd);
            _updBanner.IsVisible = upd is not null;
        }

        // The cached profile name is offered to the header only while a token is present.
        var hello = SignInGate.Header(SignedOut, HasToken ? _api.CachedMe.ShownName : null);
        if (UserLabel.Text != hello) UserLabel.Text = hello;

        ShowSignIn();
        ShowStrip();

        bool conn = _wheel.IsConnected;
        var s = _wheel.State;
        // Connected with a blank name shows the generic wheel word. Disconnected shows "waiting"
        // when a connection is wanted, otherwise "no wheel".
        WheelNameLabel.Text = conn ? (string.IsNullOrWhiteSpace(_wheel.ConnectedName) ? L.T("ride.wheel_word") : _wheel.ConnectedName)
                                   : (_wheel.Wanted ? L.T("ride.wheel_wait") : L.T("ride.wheel_none"));
        // Signal strength is read only while connected; otherwise null is passed.
        _wheelSignal?.Update(SignalBarsRule.FromRssi(conn, conn ? _wheel.Signal.LastFresh(DateTime.UtcNow) : (int?)null));

        // The current trip's metres count only while connected, added by RideRange to the trip
        // base.
        var range = RideRange.From(_wheel.Trip.BaseMeters, conn ? s.TripMeters : 0L, _wheel.Range.HasEstimate, _wheel.Range.RemainingKm);
        ShowMute(force: false);
        // The "0.#" format keeps at most one decimal: 12.34 becomes "12.3" and 12.0 becomes "12".
        LLabel.Text = "L = " + UnitText.KmLong(range.LKm, L.Unit(range.LKm.ToString("0.#", L.NumCulture), "unit.km"));
        lLabel.Text = "l = " + UnitText.KmLong(range.lKm, L.Unit(range.lKm.ToString("0.#", L.NumCulture), "unit.km"));
        TimeLabel.Text = "t = " + L.Unit((_wheel.Trip.MovingSeconds / 60).ToString(L.NumCulture), "unit.min"); // движущееся время
        // Live speed and PWM are zeroed when disconnected, but the trip maxima are always passed.
        Dial.Update(conn ? s.SpeedKmh : 0, conn ? s.PwmPercent : 0, _wheel.Trip.MaxSpeedKmh, _wheel.Trip.MaxPwmPercent, conn);
        Bars.Update(conn && s.BatteryKnown ? s.BatteryPercent : 0, range, conn && s.BatteryKnown);
        ShowPresets(); // сон/роспуск кнопок + тост в любом случае
    }

    /// <summary>
    /// Wheel events may fire off the UI thread, so the refresh is posted to the main thread. Unlike
    /// the timer, this path does not check _busyToggle.
    /// </summary>
    private void OnTick() => MainThread.BeginInvokeOnMainThread(() => { try { Refresh(); } catch { } });

    protected override void OnAppearing()
    {
        base.OnAppearing(); // «Поездка» вернулась наверх — перечитать предостережение о речи
        // A failure to request the recheck is ignored.
        try { SpeechStatus.RequestRecheck(); } catch { }
        // These two subscriptions are paired with the removals in OnDisappearing. The other events
        // use -= then += so that only one handler is ever attached.
        _wheel.Tick += OnTick;
        _wheel.ConnectionChanged += OnTick;
        _wheel.PresetRide.Changed -= OnPresetChanged;
        _wheel.PresetRide.Changed += OnPresetChanged;
        if (_api.State is { } entryState)
        {
            entryState.Changed -= OnSignInChanged;
            entryState.Changed += OnSignInChanged;
        }
        CatchUpUploader.Activity -= OnCatchUpActivity;
        CatchUpUploader.Activity += OnCatchUpActivity;
        _voiceCheck = 0; // после возврата из настроек показать состояние сразу, без ожидания
        Refresh();
        // The timer is created once and reused across appearances, and its Tick handler is
        // reattached the same remove-then-add way.
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick -= OnTimer;
        _timer.Tick += OnTimer;
        _timer.Start();
        // Restarts the online poll cycle with the current token state and requests a count now.
        _onlineTick = 0;
        _onlineSigned = _api.State?.HasToken == true;
        _ = UpdateOnlineAsync();
        _ = NameCheckAsync();
        // После входа — дойти до прерванного перехода.
        if (_api.State?.HasToken == true && Nav.HasPendingAfterLogin)
        {
            // A navigation saved before sign-in is taken once and run on the main thread, and its
            // errors are swallowed.
            var go = Nav.TakePendingAfterLogin();
            if (go != null)
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try { await go(Navigation); } catch { }
                });
        }
    }

    /// <summary>
    /// Static, so the check is per process and keyed by AuthGeneration rather than per page.
    /// </summary>
    private static int? _nameCheckedGen;

    /// <summary>
    /// Runs once per sign-in (ApiClient.AuthGeneration, kept in a static), and its profile fetch
    /// fills the cached name of the header. A null profile clears the mark so the next appearance
    /// retries. The notice is shown at most once per local day.
    /// </summary>
    private async Task NameCheckAsync()
    {
        if (_nameCheckedGen == _api.AuthGeneration || _api.State?.HasToken != true) return;
        // The mark is set before the await so that an appearance during the fetch does not start a
        // second check.
        _nameCheckedGen = _api.AuthGeneration;
        try
        {
            var me = await _api.GetMe2Async();
            if (me == null) { _nameCheckedGen = null; return; }
            string last = Preferences.Get(NameNoticeDayKey, "");
            // ProfileName.NoticeDue decides from the display name, the nickname, the last notice
            // day string and the local time.
            if (!ProfileName.NoticeDue(me.DisplayName, me.Nickname, last, DateTime.Now)) return;
            // Stores the local date in yyyy-MM-dd form, which limits the notice to once per local
            // day.
            Preferences.Set(NameNoticeDayKey, DateTime.Now.ToString("yyyy-MM-dd"));
            AppLog.Info("PROFILE", "имя совпадает с логином — предупредил");
            // The dialog runs on the main thread. Accepting goes to the profile route.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (await DisplayAlertAsync(ProfileName.NoticeTitle, ProfileName.NoticeText(me.DisplayName ?? ""),
                        L.T("ride.change_name"), L.T("common.later")))
                    await Shell.Current.GoToAsync("//profile");
            });
        }
        catch { }
    }

    private const string NameNoticeDayKey = "name_login_notice_day";

    /// <summary>
    /// Detaches every handler attached in OnAppearing and stops the timer. The timer object is kept
    /// for the next appearance.
    /// </summary>
    protected override void OnDisappearing()
    {
        _wheel.Tick -= OnTick;
        _wheel.ConnectionChanged -= OnTick;
        _wheel.PresetRide.Changed -= OnPresetChanged;
        if (_api.State is { } leaveState) leaveState.Changed -= OnSignInChanged;
        CatchUpUploader.Activity -= OnCatchUpActivity;
        try { _timer?.Stop(); } catch { }
        base.OnDisappearing();
    }

    private static double StatusBarHeight() => 0;

    /// <summary>
    /// Fires each second. The refresh is skipped while a toggle is running, but the online counter
    /// still advances. The poll fires when the counter reaches
    /// RideUiText.OnlineNextSec(_onlineKnown); if that returns 60, the 60th tick polls and resets
    /// the counter.
    /// </summary>
    private void OnTimer(object? sender, EventArgs e)
    {
        try { if (!_busyToggle) Refresh(); } catch { }
        if (++_onlineTick >= RideUiText.OnlineNextSec(_onlineKnown))
        {
            _onlineTick = 0;
            _ = UpdateOnlineAsync();
        }
    }

    /// <summary>
    /// Set by OnToggle for its whole run, so the timer and sign-in refreshes do not write switches
    /// mid-action.
    /// </summary>
    private bool _busyToggle;
    private int _onlineTick;
    public const int OnlineEverySec = 60;
    /// <summary>
    /// Single-flight guard for UpdateOnlineAsync.
    /// </summary>
    private bool _onlineBusy;
    /// <summary>
    /// Whether the last poll produced a count. It selects the next poll interval.
    /// </summary>
    private bool _onlineKnown;
    /// <summary>
    /// The signed-in flag the current poll cycle belongs to.
    /// </summary>
    private bool? _onlineSigned;
    /// <summary>
    /// Raised on every sign-in flip. A poll compares it before and after its request to detect
    /// stale answers.
    /// </summary>
    private int _onlineGen;

    /// <summary>
    /// Does nothing while another poll is running. Without a token, the count is null and no
    /// request is made. If a sign-in flip changed _onlineGen during the request, the answer is
    /// dropped and the finally block starts one fresh poll. Otherwise the badge, its visibility,
    /// the People description and the poll timing are updated on the main thread.
    /// </summary>
    private async Task UpdateOnlineAsync()
    {
        if (_onlineBusy) return;
        _onlineBusy = true;
        int gen = _onlineGen; // вход/выход во время опроса — ответ устарел
        bool stale = false;
        try
        {
            int? n = _api.State?.HasToken == true ? await _api.GetOnlineCountAsync() : null;
            if (gen != _onlineGen) { stale = true; return; }
            string? badge = RideUiText.OnlineBadge(n);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _onlineKnown = n != null;
                _onlineTick = 0;
                OnlineBadge.Text = badge ?? "";
                OnlineBadge.IsVisible = badge != null;
                // A null badge hides it and resets the People description to the plain title.
                SemanticProperties.SetDescription(PeopleButton, badge == null ? L.T("tab.people") : L.F("ride.people_online", badge));
            });
        }
        catch (Exception e) { AppLog.Warn("UI", "онлайн у «Люди»: " + e.GetType().Name); }
        finally
        {
            _onlineBusy = false;
            if (stale) _ = UpdateOnlineAsync(); // вход/выход, пока ходил ответ
        }
    }

    private bool _profileGoing;

    /// <summary>
    /// Async void, because it is an event handler. Only an explicit false from HasToken goes to
    /// login, so a null State falls through to OpenProfile. Before going to login, any saved
    /// post-login navigation is forgotten.
    /// </summary>
    private async void OnProfileClicked(object? sender, EventArgs e)
    {
        if (_profileGoing) return; // второй Push открывает вторую копию «Профиля»
        _profileGoing = true;
        try
        {
            // Не авторизован — сразу на вход.
            if (_api.State?.HasToken == false)
            {
                Nav.ForgetPendingAfterLogin();
                await Shell.Current.GoToAsync("//login");
                return;
            }
            await Nav.OpenProfile(Navigation);
        }
        catch (Exception ex)
        {
            Say(L.F("ride.profile_failed", ex.Message));
        }
        finally
        {
            _profileGoing = false;
        }
    }
}
