/*
 * A home-screen toggle card that starts and stops either a broadcast (through TrackRecorder) or a
 * capture session (through a CaptureRunner it creates itself), depending on PowerKind. Taps on the
 * knob or the text go to OnCardTapped, which opens a sign-in prompt, calls SwitchAsync or shows a
 * hint. The _busy and _pausing flags block re-entry and are cleared in finally blocks. Refresh
 * reads the running and paused state and sets the text, colours, action buttons and animations; it
 * runs on a one-second dispatcher timer that lives between Loaded and Unloaded, and after each
 * state change. PresetRideColors separately maps preset button kinds and toast tones to colours.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Controls;

/// <summary>Карточка «Эфир камеры» и «Приём» (v2.0) — кнопка-включатель на Главной.</summary>
public sealed class PowerCard : ContentView
{
    /// <summary>
    /// These are expression-bodied static properties, so Ui is read again on every access rather
    /// than captured once.
    /// </summary>
    static Color On => Ui.OkDeep;
    static Color OnDeep => Ui.OkDeep;
    static Color Off => Ui.Chevron;
    static Color CardBg => Ui.Surface;
    static Color CoreOn => Ui.OkTint;
    static Color CoreOff => Ui.SurfaceRaised;

    readonly PowerKind _kind;
    readonly ApiClient _api;
    readonly TrackRecorder? _rec;
    readonly CaptureRunner _cap;

    readonly Border _card;
    readonly Grid _knob;
    readonly Ellipse _halo, _ring;
    readonly Label _icon, _title, _status;
    readonly HorizontalStackLayout _actions;
    readonly Label _pauseBtn, _stopBtn;

    IDispatcherTimer? _timer;
    bool _busy, _pulsing, _spinning, _loaded, _pausing;
    string? _flash;
    DateTime _flashUntil;

    public PowerCard(PowerKind kind, ApiClient api)
    {
        _kind = kind;
        _api = api;
        // Null when there is no application service provider or no registered TrackRecorder;
        // Running then reads false for broadcast, and SwitchAsync reports that broadcast is
        // unavailable.
        _rec = IPlatformApplication.Current?.Services.GetService<TrackRecorder>();
        // Each card owns its runner, so Running, Paused and the pause/stop buttons all reflect
        // this instance's capture session.
        _cap = new CaptureRunner(api);

        // The halo matches the 66-unit knob; SetPulse scales it from 0.82 to 1.32 while fading its
        // opacity from 0.85 to 0.
        _halo = new Ellipse
        {
            WidthRequest = 66, HeightRequest = 66, Opacity = 0, InputTransparent = true,
            Fill = new RadialGradientBrush(new GradientStopCollection
            {
                new GradientStop(Ui.Ok.WithAlpha(0.6f), 0),
                new GradientStop(Ui.Ok.WithAlpha(0f), 1),
            }),
        };
        _ring = new Ellipse
        {
            WidthRequest = 54, HeightRequest = 54,
            StrokeThickness = 2.5, Stroke = new SolidColorBrush(Off), Fill = new SolidColorBrush(CoreOff),
            InputTransparent = true,
        };
        _icon = new Label
        {
            Text = kind == PowerKind.Broadcast ? "📡" : "🎯", FontSize = 22,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, InputTransparent = true,
        };
        _knob = new Grid { WidthRequest = 66, HeightRequest = 66, VerticalOptions = LayoutOptions.Center };
        // Children added later draw on top, so the icon sits over the ring and the ring over the
        // halo; all three are InputTransparent, so taps reach the knob's own recognizer.
        _knob.Add(_halo); _knob.Add(_ring); _knob.Add(_icon);
        foreach (var v in new View[] { _halo, _ring, _icon })
        {
            v.HorizontalOptions = LayoutOptions.Center;
            v.VerticalOptions = LayoutOptions.Center;
        }

        _title = new Label { TextColor = Ui.Ink, FontSize = 17, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        _status = new Label { TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Add(_title); text.Add(_status);

        _pauseBtn = ActionButton(icon: "⏸", hint: L.T("power_card.pause"), go: async () => await TogglePauseAsync());
        _stopBtn = ActionButton(icon: "⏹", hint: L.T("power_card.stop"), go: async () => await SwitchAsync(false));
        // Starts hidden; Refresh shows it only for a running capture that is not busy.
        _actions = new HorizontalStackLayout
        {
            Spacing = 6, VerticalOptions = LayoutOptions.Center, IsVisible = false,
            Children = { _pauseBtn, _stopBtn },
        };

        var root = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        root.Add(_knob, 0, 0);
        root.Add(text, 1, 0);
        root.Add(_actions, 2, 0);

        _card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            Stroke = new SolidColorBrush(Ui.Edge), StrokeThickness = 1.5,
            Background = new SolidColorBrush(CardBg),
            Padding = new Thickness(12, 10),
            Content = root,
        };
        // Only the knob and the text column get the card tap; the action column has none, so pause
        // and stop taps run only their own handlers.
        var tapKnob = new TapGestureRecognizer();
        tapKnob.Tapped += async (_, _) => await OnCardTapped();
        _knob.GestureRecognizers.Add(tapKnob);
        var tapText = new TapGestureRecognizer();
        tapText.Tapped += async (_, _) => await OnCardTapped();
        text.GestureRecognizers.Add(tapText);

        Content = _card;

        // _loaded gates the animations in Refresh, so pulse and spin run only while the card is on
        // screen.
        Loaded += (_, _) => { _loaded = true; StartTimer(); };
        Unloaded += (_, _) => { _loaded = false; StopTimer(); };
        // Runs before Loaded, so the text and colours are filled in but no animation starts yet.
        Refresh();
    }

    /// <summary>Маленькая кнопка-иконка в «остров» действий — пауза/стоп.
    /// Область нажатия увеличена отступом, а не размером контрола.</summary>
    Label ActionButton(string icon, string hint, Func<Task> go)
    {
        var b = new Label
        {
            Text = icon, FontSize = 22,
            Padding = new Thickness(8, 4), TextColor = Ui.Ink,
            VerticalOptions = LayoutOptions.Center,
        };
        SemanticProperties.SetDescription(b, hint);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // Same re-entry guard as SwitchAsync; Pop is not awaited, so the bounce does not delay
            // the action.
            if (_busy || _pausing) return;
            _ = Pop(b);
            await go();
        };
        b.GestureRecognizers.Add(tap);
        return b;
    }

    /// <summary>
    /// Swallows any exception from the scale animations.
    /// </summary>
    static async Task Pop(View v)
    {
        try
        {
            await v.ScaleTo(0.85, 70);
            await v.ScaleTo(1, 120, Easing.SpringOut);
        }
        catch { }
    }

    bool Running => _kind == PowerKind.Broadcast ? _rec?.IsBroadcasting == true : _cap.IsRunning;

    bool SignedOut => SignInGate.SignedOut(_api.State);

    /// <summary>
    /// Requires IsRunning so that a leftover IsPaused flag after a stop never shows as paused.
    /// </summary>
    bool Paused => _kind == PowerKind.Capture && _cap.IsRunning && _cap.IsPaused;

    void StartTimer()
    {
        // The timer is created once and reused across repeated Loaded events; removing the handler
        // before adding it keeps OnTick subscribed exactly once.
        _timer ??= Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
        Refresh();
    }

    void StopTimer()
    {
        // Animations are switched off here directly, because no further ticks will call Refresh.
        try { _timer?.Stop(); } catch { }
        SetPulse(false); SetSpin(false);
    }

    /// <summary>Ежесекундное обновление карточки; исключение из Refresh не роняет
    /// таймер, а пишется в лог.</summary>
    void OnTick(object? sender, EventArgs e)
    {
        try { Refresh(); }
        catch (Exception ex)
        {
            AppLog.Warn("UI", "карточка «Эфира»: обновление не вышло: " + ex.GetType().Name);
        }
    }

    bool HasToken => _api.State?.HasToken == true;

    public void Refresh()
    {
        var run = Running;
        var paused = Paused;

        // The elapsed-time text comes from the broadcast start stored in settings or from the
        // capture runner's start.
        var since = RideUiText.Since(
            _kind == PowerKind.Broadcast ? LiveBroadcastSettings.StartedAtUtc : _cap.StartedUtc,
            DateTime.UtcNow);
        string title, status;
        if (_kind == PowerKind.Capture)
            (title, status) = RideUiText.Capture(run, paused, _busy, since, !SignedOut);
        else
            (title, status) = RideUiText.Broadcast(run, _busy, since, !SignedOut);

        // The card is dimmed for a signed-out user only while idle; a running or busy card stays
        // at full opacity.
        var signedOut = SignedOut && !run && !_busy;
        var signedOutOpacity = SignInGate.Opacity(signedOut);
        // Assigning only when the value differs avoids property updates on every one-second tick.
        if (_knob.Opacity != signedOutOpacity)
            _knob.Opacity = signedOutOpacity;
        if (_title.Opacity != signedOutOpacity)
            _title.Opacity = signedOutOpacity;

        // Всплывающая текстовая строка «обратной связи» (Pause / Resume).
        if (_flash is not null && DateTime.UtcNow < _flashUntil) status = _flash;
        else _flash = null;

        if (_title.Text != title) _title.Text = title;
        if (_status.Text != status) _status.Text = status;

        var live = run && !paused;
        // Amber for an idle signed-out card unless a flash message is showing, green while live,
        // otherwise muted. For example, a paused capture has run=true and live=false, so it gets
        // muted text, an amber ring and the plain edge colour.
        _status.TextColor = signedOut && _flash is null ? Ui.AmberText
            : live ? Ui.OkText : Ui.Muted;
        _ring.Stroke = new SolidColorBrush(run ? (paused ? Ui.Amber : On) : Off);
        _ring.Fill = new SolidColorBrush(run ? CoreOn : CoreOff);
        _card.Stroke = new SolidColorBrush(live ? OnDeep : Ui.Edge);

        // Broadcast has no pause/stop island; a broadcast is stopped by tapping the card.
        _actions.IsVisible = _kind == PowerKind.Capture && run && !_busy;
        _pauseBtn.Text = paused ? "▶" : "⏸";
        SemanticProperties.SetDescription(_pauseBtn, paused ? L.T("common.continue") : L.T("power_card.pause"));

        // Pulse needs neither flag set and spin needs one of them, so the two animations never run
        // together.
        SetPulse(_loaded && live && !_busy && !_pausing);
        SetSpin(_loaded && (_busy || _pausing));
    }

    void SetPulse(bool on)
    {
        // Both setters return early when nothing changes, so the per-second Refresh does not
        // restart a running animation.
        if (on == _pulsing) return;
        _pulsing = on;
        if (!on)
        {
            this.AbortAnimation("pulse");
            _halo.Opacity = 0; _halo.Scale = 1;
            return;
        }
        var anim = new Animation();
        anim.Add(0, 1, new Animation(v => _halo.Scale = v, 0.82, 1.32, Easing.CubicOut));
        anim.Add(0, 1, new Animation(v => _halo.Opacity = v, 0.85, 0, Easing.CubicIn));
        // Frames every 16 ms over a 1600 ms cycle; the repeat callback reads _pulsing, so clearing
        // it also ends the loop.
        anim.Commit(this, "pulse", 16, 1600, repeat: () => _pulsing);
    }

    void SetSpin(bool on)
    {
        if (on == _spinning) return;
        _spinning = on;
        if (!on)
        {
            this.AbortAnimation("spin");
            // Resets rotation and clears the dash pattern so the idle ring is solid and upright.
            _ring.Rotation = 0; _ring.StrokeDashArray = new DoubleCollection();
            return;
        }
        // The dash pattern makes the rotation visible; a solid ring would look unchanged while
        // spinning.
        _ring.StrokeDashArray = new DoubleCollection { 3, 2 };
        new Animation(v => _ring.Rotation = v, 0, 360).Commit(this, "spin", 16, 1100, repeat: () => _spinning);
    }

    // ---------- взаимодействие ----------

    async Task OnCardTapped()
    {
        if (_busy || _pausing) return;
        // The sign-in prompt appears only when starting, and only if neither an in-memory token
        // nor a saved token exists; the braced block belongs to the inner if.
        if (!Running && !HasToken)
            if (!await _api.HasSavedTokenAsync())
        {
            await Nav.AskSignInAsync(null, FeatureName, AfterLogin, FeatureNameRu);
            return;
        }
        // Tapping a running capture shows a hint instead of stopping it; stopping goes through the
        // ⏹ button.
        if (!Running) await SwitchAsync(true);
        else if (_kind == PowerKind.Broadcast) await SwitchAsync(false);
        else Say(L.T("power_card.capture_hint"));
    }

    Page? OwnerPage()
    {
        // Walks up the parent chain to the enclosing page and falls back to the current Shell page
        // when the card is not attached to one.
        Element? e = this;
        while (e is not null && e is not Page) e = e.Parent;
        return e as Page ?? Shell.Current?.CurrentPage;
    }

    async Task SwitchAsync(bool on)
    {
        if (_busy || _pausing) return;
        // Setting _busy and refreshing before the await shows the spinner and busy text
        // immediately.
        _busy = true;
        Refresh();
        try
        {
            (SwitchResult r, string msg) res;
            if (_kind == PowerKind.Broadcast)
            {
                // Returning here still runs finally, which clears _busy.
                if (_rec is null) { Say(L.T("power_card.broadcast_unavailable")); return; }
                res = await RideSwitches.BroadcastAsync(_api, _rec, on);
            }
            else res = await RideSwitches.CaptureAsync(_api, _cap, on);

            Say(res.msg);
            // The result message is shown first, then the sign-in prompt.
            if (res.r == SwitchResult.NeedLogin)
                await Nav.AskSignInAsync(null, FeatureName, AfterLogin, FeatureNameRu);

            // Эфир камеры под защитой единого слоя: после явного запуска ассистент
            // просит не смахивать приложение — пользователь знает, что включил.
            if (on && _kind == PowerKind.Capture && res.r == SwitchResult.Ok)
                await CaptureKeepAliveUi.AfterStartAsync(OwnerPage());
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user, but only the exception type name is
            // logged.
            Say(L.F("power_card.failed", ex.Message));
            AppLog.Warn("UI", "включатель «Эфира»: " + ex.GetType().Name);
        }
        finally
        {
            _busy = false;
            Refresh();
        }
    }

    async Task TogglePauseAsync()
    {
        if (!_cap.IsRunning || _busy || _pausing) return;
        _pausing = true;
        // The current pause state is captured first, because the target state is its inverse.
        var wasPaused = _cap.IsPaused;
        try
        {
            Say(wasPaused ? L.T("power_card.resuming") : L.T("power_card.pausing"));
            if (wasPaused) _cap.Resume(); else _cap.Pause();

            // The helper is given the target value !wasPaused and a 3000 ms limit, and its boolean
            // result chooses between the confirmed message and the waiting message.
            var reached = await RideSwitches.WaitStateAsync(() => _cap.IsPaused, !wasPaused, 3000);
            Say(reached
                ? (wasPaused ? L.T("power_card.cap_resumed") : L.T("power_card.cap_paused"))
                : L.T("power_card.cap_waiting"));
        }
        catch (Exception ex)
        {
            // Failures are only logged; the status line keeps the earlier pausing/resuming message
            // until that message expires.
            AppLog.Warn("UI", "пауза захвата: " + ex.GetType().Name);
        }
        finally
        {
            _pausing = false;
            Refresh();
        }
    }

    string FeatureName => _kind == PowerKind.Broadcast ? L.T("power_card.feature_broadcast") : L.T("power_card.feature_capture");

    /// <summary>Название функции по-русски, независимо от языка интерфейса.</summary>
    string FeatureNameRu => _kind == PowerKind.Broadcast
        ? LangBook.Ru.T("power_card.feature_broadcast")
        : LangBook.Ru.T("power_card.feature_capture");

    /// <summary>
    /// The navigation argument is ignored; after login the app goes to the live tab.
    /// </summary>
    static Task AfterLogin(INavigation nav) => RideSwitches.GoLiveTabAsync();

    /// <summary>
    /// The message replaces the status line for 3 seconds. For example, after Say at time t, ticks
    /// at t+1 and t+2 still show it, and the first Refresh after t+3 clears _flash and restores the
    /// normal status.
    /// </summary>
    void Say(string text)
    {
        _flash = text;
        _flashUntil = DateTime.UtcNow.AddSeconds(3);
        Refresh();
    }
}

/// <summary>Цвета кнопок пресетов заезда и всплывающих тостов.</summary>
public static class PresetRideColors
{
    /// <summary>Заливка, цвет рамки, толщина рамки, пунктирная ли рамка и цвет номера —
    /// по виду кнопки пресета.</summary>
    public static (Color fill, Color border, double borderWidth, bool dashed, Color ink)
        Of(PresetBtnKind k) => k switch
        {
            PresetBtnKind.Empty => (Ui.Surface, Ui.Edge, 1, false, Ui.Faint),
            PresetBtnKind.Offline => (Ui.Surface, Ui.Sky.WithAlpha(0.5f), 1, true, Ui.Sky),
            PresetBtnKind.Active => (Ui.WarnTintDeep, Ui.Amber, 2, false, Ui.AmberText),
            PresetBtnKind.Pending => (Ui.WarnTint, Ui.Amber, 2, true, Ui.AmberText),
            PresetBtnKind.Writing => (Ui.WarnTint, Ui.AmberText, 2, false, Ui.AmberText),
            _ => (Ui.WarnTint, Ui.Amber.WithAlpha(0.35f), 1, false, Ui.AmberText),
        };

    /// <summary>Цвет всплывающего тоста.</summary>
    public static Color Toast(PresetToastTone t) => t switch
    {
        PresetToastTone.Amber => Ui.AmberText,
        PresetToastTone.Blue => Ui.Sky,
        PresetToastTone.Gray => Ui.Muted,
        _ => Ui.OkText,
    };
}
