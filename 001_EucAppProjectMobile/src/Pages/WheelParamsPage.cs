/*
 * Builds and runs the screen for reading and writing wheel parameters over a WheelSession. The
 * constructor lays out a fixed header and calls Build, which fills the scrolling body with cards:
 * a state card, then, once an adapter exists, presets, ping and one card per parameter group.
 * Refresh runs on every session Tick or ConnectionChanged while the page is visible. It rebuilds
 * the body when the wheel or its hidden parameter set changes, then rewrites labels from adapter
 * reads and the _pending targets. Edits made with +, − or the prompt only set a target in
 * _pending; WriteAsync sends it, and RestoreAsync writes back the values recorded by the per-wheel
 * snapshot. The _busy flag allows one write sequence at a time, and _asking allows one prompt at a
 * time.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// «Настройки» — экран записи параметров колеса.
/// Состояние записи, преднастройки, пинг, группы параметров и журнал записи.
/// </summary>
public sealed partial class WheelParamsPage : ContentPage
{
    /// <summary>
    /// Source of the adapter, connection state, events and write calls; every read and write on
    /// this page goes through it.
    /// </summary>
    readonly WheelSession _s;
    /// <summary>
    /// Build empties and refills this stack, so nothing added here survives a rebuild.
    /// </summary>
    readonly VerticalStackLayout _body;

    /// <summary>
    /// Value label for each parameter id, filled by Row and read by Refresh; Build clears it so
    /// Refresh never writes to labels of discarded rows.
    /// </summary>
    readonly Dictionary<string, Label> _valueLabels = new();
    /// <summary>
    /// Row border for each parameter id, kept so Flash can find the row to highlight after a write.
    /// </summary>
    readonly Dictionary<string, Border> _rowFrames = new();
    /// <summary>
    /// These stay null until their block is built, so every use checks for null first.
    /// </summary>
    Label? _stateLabel, _resultLabel, _presetLabel, _pingState;
    /// <summary>
    /// Created disabled; Refresh enables it only when the snapshot differs from current values and
    /// writing is allowed.
    /// </summary>
    Button? _restoreButton;
    /// <summary>
    /// Values captured when the current wheel was first seen; RestoreAsync writes back the ones
    /// that differ now.
    /// </summary>
    WheelValueSnapshot? _snap;
    /// <summary>
    /// Target value per parameter id that has not been written yet. Known, Refresh and the prompt
    /// read it; a successful write removes the entry and a restore clears all of them.
    /// </summary>
    readonly Dictionary<string, int> _pending = new();
    /// <summary>
    /// Set while a write or restore runs; WriteAsync and RestoreAsync return without doing anything
    /// while it is set.
    /// </summary>
    bool _busy;
    /// <summary>
    /// BuildKey value of the adapter at the last Build; Refresh rebuilds whenever the current key
    /// differs.
    /// </summary>
    string _builtFor = "";
    Label? _protoLabel;
    Border? _pingCard;
    Button? _presetsButton;
    /// <summary>Окно ввода значения занято. Двойное нажатие создавало второе
    /// окно.</summary>
    bool _asking;
    /// <summary>Для какого колеса снимок. Снимок един на страницу, а после
    /// смены колеса сравнивать с прошлым колесом бессмысленно.</summary>
    string _snapFor = "";
    /// <summary>
    /// Read from the session on each access, so methods copy it into a local when they need the
    /// same adapter throughout.
    /// </summary>
    IWheelAdapter? A => _s.Adapter;

    /// <summary>
    /// Three rows: breadcrumb, header, and a star-sized scroll holding _body, so only the parameter
    /// cards scroll.
    /// </summary>
    public WheelParamsPage(WheelSession session)
    {
        _s = session;
        Title = L.T("wheel.tab.settings");
        Background = Res<Brush>("BrushPageBg");

        // The last crumb has no action because it stands for this page.
        var crumb = new Controls.BreadcrumbBar();
        crumb.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.wheel"), () => Nav.GoToSection(Navigation)),
            (L.T("wheel.tab.settings"), null));
        // Свой «‹ Назад», как на телеметрии и странице колеса.
        var back = new Button { Text = "‹ " + Services.L.T("control.ui.back"), Style = Res<Style>("HeaderTextButton") };
        // Navigation errors are logged by type name and swallowed, so they do not escape the async
        // event handler.
        back.Clicked += async (_, __) =>
        {
            try { await Controls.Nav.Back(Navigation, this); }
            catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
        };
        // Auto, star, auto: the back button and telemetry button keep their width and the title
        // takes the rest.
        var head = new Grid
        {
            ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
        };
        head.Add(back);
        var title = new Label { Text = L.T("wheel.tab.settings"), Style = Res<Style>("HeaderTitle") };
        Grid.SetColumn(title, 1);
        head.Add(title);
        // Кнопка перехода к телеметрии колеса.
        var toTele = new Button { Text = L.T("wheel.params.to_tele"), Style = Res<Style>("HeaderTextButton") };
        toTele.Clicked += async (_, __) =>
        {
            await Controls.Nav.OpenWheelTelemetrySibling(Navigation);
        };
        Grid.SetColumn(toTele, 2);
        head.Add(toTele);

        var root = new Grid
        {
            RowSpacing = 8,
            Padding = new Thickness(14, 10, 14, 12),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(crumb);
        Grid.SetRow(head, 1);
        root.Add(head);
        _body = new VerticalStackLayout { Spacing = 8 };
        var scroll = new ScrollView { Content = _body };
        Grid.SetRow(scroll, 2);
        root.Add(scroll);
        Content = root;

        // The adapter may still be null here; Refresh rebuilds later when BuildKey changes.
        Build();
    }

    /// <summary>
    /// Subscribes to session events and refreshes at once, so the page is current before the first
    /// tick arrives.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _s.Tick += OnTick;
        _s.ConnectionChanged += OnTick;
        // Keeping the screen on is best-effort; a platform failure is ignored.
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch { }
        TakeSnapshot();
        Refresh();
    }

    /// <summary>
    /// Unsubscribes in pairs with OnAppearing. Without this, a hidden page would keep refreshing,
    /// and each later appearance would add a second handler.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _s.Tick -= OnTick;
        _s.ConnectionChanged -= OnTick;
        try { DeviceDisplay.Current.KeepScreenOn = false; } catch { }
    }

    /// <summary>
    /// Refresh touches views, so it is queued onto the main thread whichever thread raises the
    /// event.
    /// </summary>
    void OnTick() => MainThread.BeginInvokeOnMainThread(Refresh);

    /// <summary>
    /// По чему страница понимает, что колесо или состав его параметров
    /// сменились: ключ из id колеса и списка скрытых параметров.
    /// </summary>
    static string BuildKey(IWheelAdapter? a)
    {
        if (a == null) return "";
        try
        {
            // Hidden ids keep the order of a.Params, so the same hidden set always yields the same
            // key.
            return a.Id + "|" + string.Join(",", a.Params.Where(p => IsHidden(a, p)).Select(p => p.Id));
        }
        catch { return a.Id; }
    }

    /// <summary>Скрыт ли параметр у этого колеса; ошибка адаптера — не скрыт.</summary>
    static bool IsHidden(IWheelAdapter a, WheelParam p)
    {
        // An adapter exception counts as not hidden, so a failing check shows the row instead of
        // dropping it.
        try { return a.Hidden(p); }
        catch { return false; }
    }

    /// <summary>
    /// The state block goes in first so connection messages and results show even with no adapter.
    /// The key is recorded during the build, so Refresh does not rebuild again at once.
    /// </summary>
    void Build()
    {
        _body.Children.Clear();
        _valueLabels.Clear();
        _rowFrames.Clear();
        _body.Add(StateBlock());
        var a = A;
        _builtFor = BuildKey(a);

        // Without an adapter, only the state card and a note are shown; presets, ping and groups
        // need one.
        if (a == null)
        {
            _body.Add(Card(new Label
            {
                Text = L.T("wheel.params.proto_unknown"),
                TextColor = C("TextMuted"), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
            }));
            return;
        }

        _body.Add(PresetBlock());
        _pingCard = PingBlock();
        // The card is built for every protocol but shown only for Begode. The restore button lives
        // in this card, so it can only be reached when the card is visible.
        _pingCard.IsVisible = a.Kind == WheelProtocolKind.Begode;
        _body.Add(_pingCard);

        // Cards follow the adapter's group order; a group with no visible parameters gets no card
        // at all.
        foreach (var group in a.Groups)
        {
            var items = a.Params.Where(p => p.Group == group && !IsHidden(a, p)).ToList();
            if (items.Count == 0) continue;
            _body.Add(GroupBlock(group, items));
        }
    }

    // ---------- блоки ----------

    Border StateBlock()
    {
        var col = new VerticalStackLayout { Spacing = 6 };
        // Shows "…" until the first Refresh replaces it with writability and activity text.
        _stateLabel = new Label { Text = "…", TextColor = C("TextBody"), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        col.Add(_stateLabel);
        _protoLabel = new Label { Text = "", TextColor = C("TextMuted"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        col.Add(_protoLabel);
        // Hidden until ShowResult receives non-empty text.
        _resultLabel = new Label { Text = "", TextColor = C("AccentBright"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        col.Add(_resultLabel);

        var buttons = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
        var how = SmallButton(L.T("wheel.alerts.how"), C("Accent"));
        how.Clicked += async (_, __) => await PageDialogs.Host(this).DisplayAlert(L.T("wheel.tab.settings"), L.T("wheel.params.how_text"), L.T("common.got_it"));
        buttons.Add(how);
        var log = SmallButton(L.T("wheel.params.log"), C("TextMuted"));
        log.Clicked += async (_, __) => await ShowJournalAsync();
        Grid.SetColumn(log, 1);
        buttons.Add(log);
        col.Add(buttons);

        return Card(col);
    }

    Border PresetBlock()
    {
        var col = new VerticalStackLayout { Spacing = 6 };
        col.Add(Head(L.T("wheel.presets.title")));
        _presetLabel = new Label { Text = "", TextColor = C("TextMuted"), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        col.Add(_presetLabel);
        col.Add(new Label
        {
            Text = L.T("wheel.params.preset_note"),
            TextColor = C("TextBody"),
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
        });
        var buttons = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
        var saveBtn = SmallButton(L.T("wheel.presets.save_as"), C("AccentBright"));
        saveBtn.Clicked += async (_, __) =>
        {
            // Saving needs both a live wheel and an adapter; otherwise an explanation is shown and
            // the save page is not opened.
            if (_s.PresetHost.LiveWheel is null || A is null)
            {
                await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.presets"), L.T("wheel.params.preset_need"), L.T("common.got_it"));
                return;
            }
            await Nav.Push(Navigation, new WheelPresetSavePage(_s), true);
        };
        buttons.Add(saveBtn);
        _presetsButton = SmallButton(L.T("wheel.params.presets"), C("Accent"));
        // Refresh rewrites this button's caption with the preset count.
        _presetsButton.Clicked += async (_, __) => await Nav.Push(Navigation, new WheelPresetsPage(_s), true);
        Grid.SetColumn(_presetsButton, 1);
        buttons.Add(_presetsButton);
        col.Add(buttons);
        return Card(col, teal: true);
    }

    Border PingBlock()
    {
        var col = new VerticalStackLayout { Spacing = 6 };

        // Первый ряд: состояние пинга и его переключатель.
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(110)) }, ColumnSpacing = 6 };
        _pingState = new Label { Text = "", TextColor = C("TextBody"), FontSize = 13, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
        var pingTap = new TapGestureRecognizer();
        // Tapping the state text opens the explanation of pinging.
        pingTap.Tapped += async (_, __) =>
            await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.ping_title"), WheelPing.Explain, L.T("common.got_it"));
        _pingState.GestureRecognizers.Add(pingTap);
        row.Add(_pingState);
        var toggle = SmallButton(L.T("wheel.params.ping_toggle"), C("AccentBright"));
        // Flips the setting, applies it to the session, and refreshes at once instead of waiting
        // for the next tick.
        toggle.Clicked += (_, __) =>
        {
            WheelSettings.PingOnConnect = !WheelSettings.PingOnConnect;
            WheelSettings.Apply(_s);
            Refresh();
        };
        Grid.SetColumn(toggle, 1);
        row.Add(toggle);
        col.Add(row);

        // Второй ряд: гудок и восстановление последней записи.
        var row2 = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6 };
        var beep = SmallButton(L.T("wheel.params.beep"), C("Accent"));
        beep.Clicked += async (_, __) =>
        {
            // CanPing decides from session state; when it refuses, its reason is shown and nothing
            // is sent.
            if (!WheelPing.CanPing(true, _s.State, _s.IsConnected, _s.LinkLost, out var why))
            {
                await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.beep"), why, L.T("common.got_it"));
                return;
            }
            var sent = await _s.PingAsync(true);
            // The result is shown as an error only when PingAsync returns false.
            ShowResult(sent ? L.T("wheel.params.beep_sent") : L.T("wheel.params.beep_failed"), !sent);
        };
        row2.Add(beep);
        _restoreButton = SmallButton(L.T("wheel.params.restore"), C("Gold"));
        _restoreButton.IsEnabled = false;
        _restoreButton.Clicked += async (_, __) => await RestoreAsync();
        Grid.SetColumn(_restoreButton, 1);
        row2.Add(_restoreButton);
        col.Add(row2);

        return Card(col);
    }

    Border GroupBlock(string group, IReadOnlyList<WheelParam> items)
    {
        var col = new VerticalStackLayout { Spacing = 10 };
        col.Add(Head(group));
        var a = A;

        // У Begode группы горизонта, токов и компенсации подписываются режимом PID.
        if (a?.Kind == WheelProtocolKind.Begode &&
            (group == WheelParams.GroupHoriz || group == WheelParams.GroupCurrent || group == WheelParams.GroupComp))
            col.Add(new Label
            {
                Text = L.F("wheel.params.pid_mode", 4),
                TextColor = C("TextMuted"),
                FontSize = 11,
            });

        foreach (var p in items)
            col.Add(Row(p));

        return Card(col);
    }

    /// <summary>
    /// Picks one layout in this order: read-only, action, option list, toggle, number. The first
    /// match wins, so a read-only parameter with options shows just its value. Every branch returns
    /// Framed, so Flash can highlight any row.
    /// </summary>
    View Row(WheelParam p)
    {
        var col = new VerticalStackLayout { Spacing = 4 };

        // Неподтверждённый параметр помечается «?» и жёлтым.
        var confirmed = p.Confirmed && p.Documented;
        var titleLabel = new Label
        {
            Text = p.Title + (confirmed ? "" : "  ?"),
            TextColor = confirmed ? C("TextBody") : C("Gold"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        // Пояснение к параметру — во всплывающем окне по нажатию.
        var rowPopover = new TapGestureRecognizer();
        // Popover text: the note or a fallback, then the range unless it is an action, a read-only
        // line, a no-echo line for writable non-action parameters without echo, and, when
        // undocumented, a doubt line chosen by HasEcho. Example: a writable documented number
        // without echo shows note, range and the no-echo line.
        rowPopover.Tapped += async (_, __) => await PageDialogs.Host(this).DisplayAlert(p.Title,
            (string.IsNullOrEmpty(p.Note) ? L.T("wheel.params.no_note") : p.Note) +
            (p.IsAction ? "" : "\n\n" + L.F("wheel.params.range", p.Min, p.Max)) +
            (p.Writable ? "" : "\n\n" + L.T("wheel.params.read_only")) +
            (p.Writable && !p.IsAction && !p.HasEcho ? "\n\n" + L.T("wheel.params.no_echo") : "") +
            (p.Documented ? "" : "\n\n" + L.T(p.HasEcho
                ? "wheel.params.doubt_echo"
                : "wheel.params.doubt_self")),
            L.T("common.got_it"));
        titleLabel.GestureRecognizers.Add(rowPopover);
        col.Add(titleLabel);

        var value = new Label
        {
            Text = "—",
            TextColor = C("AccentBright"),
            FontSize = 19,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        // Registered before branching, so action rows also have an entry; Refresh skips them by
        // IsAction.
        _valueLabels[p.Id] = value;

        // Read-only parameters get a muted value and no controls.
        if (!p.Writable)
        {
            value.TextColor = C("TextMuted");
            col.Add(value);
            return Framed(p, col);
        }

        if (p.IsAction)
        {
            // Команды колесу; опасные (выключение, тормоз) — красным.
            var actCol = p.Id.Contains("poweroff") || p.Id.Contains("brake")
                ? C("Danger")
                : C("TextBody");
            var actBtn = SmallButton(p.Title, actCol);
            actBtn.Clicked += async (_, __) =>
            {
                // Three gates in turn: session writability, the adapter's own block reason, then
                // user confirmation. Any refusal shows its text and sends nothing.
                if (!WheelParams.CanWrite(_s.IsConnected, _s.LinkLost, _s.State, out var why))
                {
                    await PageDialogs.Host(this).DisplayAlert(p.Title, why, L.T("common.got_it"));
                    return;
                }
                string? blocked = null;
                // A throwing Blocked counts as no block.
                try { blocked = A?.Blocked(p); } catch { }
                if (blocked != null)
                {
                    await PageDialogs.Host(this).DisplayAlert(p.Title, blocked, L.T("common.got_it"));
                    return;
                }
                var ok = await PageDialogs.Host(this).DisplayAlert(
                    p.Title,
                    (string.IsNullOrEmpty(p.Note) ? L.T("wheel.params.send_q") : p.Note) + "\n\n" + L.T("wheel.params.no_echo_cmd"),
                    L.T("wheel.help.send_btn"),
                    L.T("common.cancel"));
                if (!ok) return;
                // Actions are always written with value 0.
                await WriteAsync(p, 0);
            };
            col.Add(actBtn);
            return Framed(p, col);
        }

        // Options map to values from Min upward. Example: Min 1 and the third option chosen gives
        // index 2 and value 3.
        if (p.Options != null)
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(110)) }, ColumnSpacing = 6 };
            row.Add(value);
            var pick = SmallButton(L.T("wheel.params.choose"), C("AccentBright"));
            pick.Clicked += async (_, __) =>
            {
                var choice = await PageDialogs.Host(this).DisplayActionSheet(p.Title, L.T("common.cancel"), null, p.Options);
                // Dismissing the sheet or choosing cancel writes nothing.
                if (string.IsNullOrEmpty(choice) || choice == L.T("common.cancel")) return;
                var idx = Array.IndexOf(p.Options, choice);
                // Text not found among the options is ignored.
                if (idx < 0) return;
                await WriteAsync(p, p.Min + idx);
            };
            Grid.SetColumn(pick, 1);
            row.Add(pick);
            col.Add(row);
            return Framed(p, col);
        }

        if (p.Kind == WheelParamKind.Toggle)
        {
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(110)) }, ColumnSpacing = 6 };
            row.Add(value);
            var sw = SmallButton(L.T("wheel.params.switch"), C("AccentBright"));
            sw.Clicked += async (_, __) =>
            {
                // Toggle derives the opposite of the current read value; when it cannot, the user
                // is asked for on or off, and an unrecognized answer aborts.
                var target = WheelWriteRule.Toggle(A?.Read(p));
                if (target is null)
                {
                    var answer = await PageDialogs.Host(this).DisplayActionSheet(
                        p.Title + ". " + WheelWriteRule.ToggleAsk, L.T("common.cancel"), null,
                        WheelWriteRule.ToggleOn, WheelWriteRule.ToggleOff);
                    target = WheelWriteRule.ToggleAnswer(answer);
                    if (target is null) return;
                }
                await WriteAsync(p, target.Value);
            };
            Grid.SetColumn(sw, 1);
            row.Add(sw);
            col.Add(row);
            return Framed(p, col);
        }

        // Число.
        col.Add(StepRow(value, () => Bump(p, -p.Step), () => Bump(p, p.Step), () => AskExactAsync(p)));
        var write = SmallButton(L.T("wheel.params.write"), C("AccentBright"));
        write.Clicked += async (_, __) =>
        {
            // With no known value, the prompt opens first, and Known is read again only if the
            // user accepted, which now returns the new target. Cancelling writes nothing.
            var target = Known(p) ?? (await AskExactAsync(p) ? Known(p) : null);
            if (target is null) return;
            await WriteAsync(p, target.Value);
        };
        col.Add(write);
        return Framed(p, col);
    }

    /// <summary>
    /// Строка в прозрачной обводке; по ней подсвечивается результат записи.
    /// </summary>
    View Framed(WheelParam p, View content)
    {
        // Transparent until Flash paints it; the padding gives the highlight room around the
        // content.
        var f = new Border
        {
            Content = content,
            Stroke = Colors.Transparent,
            StrokeThickness = 0,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(6, 4),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
        };
        // A rebuild overwrites the entry, so Flash always reaches the current view.
        _rowFrames[p.Id] = f;
        return f;
    }

    /// <summary>
    /// Подсветка строки фоном после записи по <see cref="WheelFlash"/>;
    /// фон затем плавно гаснет.
    /// </summary>
    void Flash(string paramId, WheelFlash kind)
    {
        // Ids without a frame, such as hidden rows, are ignored.
        if (kind == WheelFlash.None) return;
        if (!_rowFrames.TryGetValue(paramId, out var f) || f == null) return;
        // Sent is gold, Ok is accent, and any other non-None kind is danger.
        var col = kind switch
        {
            WheelFlash.Sent => C("Gold"),
            WheelFlash.Ok => C("AccentBright"),
            _ => C("Danger"),
        };
        // Holds 0.45 alpha for 90 ms, then fades to zero over 420 ms in 16 ms frames; halfway
        // through, alpha is 0.225. The completion handler sets it fully transparent, and errors
        // are swallowed in case the view was discarded by a rebuild.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Только фон, без рамки.
                f.BackgroundColor = col.WithAlpha(0.45f);
                await Task.Delay(90);
                new Animation(t =>
                {
                    try
                    {
                        f.BackgroundColor = col.WithAlpha((float)(0.45 * (1.0 - t)));
                    }
                    catch { }
                }, 0, 1).Commit(f, "rowflash", 16, 420, Easing.CubicOut, (_, __) =>
                {
                    try { f.BackgroundColor = Colors.Transparent; }
                    catch { }
                });
            }
            catch { }
        });
    }

    // ---------- поведение ----------

    /// <summary>
    /// Текущее значение с поправкой на незаписанное — иначе + и − всегда
    /// отсчитывали бы от исходного. Возвращает null, пока значение неизвестно.
    /// </summary>
    int? Known(WheelParam p)
    {
        // Passes whether a target exists, the target, and the adapter read. The target is 0 when
        // absent, so only the flag tells the two apart.
        return WheelWriteRule.Known(_pending.TryGetValue(p.Id, out var v), v, A?.Read(p));
    }

    /// <summary>
    /// Only sets the target and refreshes; nothing goes to the wheel until Write is pressed.
    /// </summary>
    void Bump(WheelParam p, int delta)
    {
        var cur = Known(p);
        // When the rule gives no number, the exact-value prompt opens instead; it is started but
        // not awaited.
        if (WheelWriteRule.Bump(cur, delta, p.Min, p.Max) is not int v)
        {
            _ = AskExactAsync(p);
            return;
        }
        _pending[p.Id] = v;
        Refresh();
    }

    async Task<bool> AskExactAsync(WheelParam p)
    {
        // Одно нажатие — одно окно.
        if (_asking) return false;
        // The flag is reset in finally, so a failed prompt does not block all later prompts.
        _asking = true;
        try { return await AskExactCoreAsync(p); }
        finally { _asking = false; }
    }

    /// <summary>Окно точного значения: принятое в пределах Min..Max становится целью (без записи).</summary>
    async Task<bool> AskExactCoreAsync(WheelParam p)
    {
        var cur = Known(p);
        // The prompt is prefilled with the known value in invariant culture, so the text parses
        // back the same way.
        var text = await DisplayPromptAsync(p.Title, L.F("wheel.params.range", p.Min, p.Max), L.T("common.ok"), L.T("common.cancel"),
            initialValue: cur?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", keyboard: Keyboard.Numeric);
        // An empty answer is treated as cancel, with no message.
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Example with Min 0 and Max 100: " 42 " becomes a target of 42, while "150" or "abc"
        // shows the range as an error.
        if (!int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v)
            || !WheelParams.InRange(p, v))
        {
            ShowResult(L.F("wheel.params.range", p.Min, p.Max), true);
            return false;
        }
        _pending[p.Id] = v;
        Refresh();
        return true;
    }

    async Task WriteAsync(WheelParam p, int value)
    {
        // A second write while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        try
        {
            ShowResult(L.F("wheel.params.sending", p.Title, WheelParams.Format(p, value)), false);
            // The sending message is shown before the await, so the user sees progress while the
            // session writes.
            var r = await _s.WriteParamAsync(p, value);
            // Only Confirmed, Unchanged or Sent clear the target; any other status keeps it, so
            // the user can retry. The same set decides whether the message is shown as an error.
            if (r.Status is WheelWriteStatus.Confirmed or WheelWriteStatus.Unchanged or WheelWriteStatus.Sent)
                _pending.Remove(p.Id);
            ShowResult(r.Message, r.Status is not (WheelWriteStatus.Confirmed or WheelWriteStatus.Unchanged or WheelWriteStatus.Sent));
            Flash(p.Id, WheelFlashRule.For(r.Status));
            Refresh();
        }
        catch (Exception ex) { ShowResult(L.F("wheel.params.failed", ex.Message), true); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Снимок берётся один раз на колесо, чтобы «Как было» сравнивало с
    /// исходными значениями, а не с уже записанными.
    /// </summary>
    void TakeSnapshot()
    {
        // Reused while the adapter id is unchanged; a different id, including a missing adapter
        // with id "", takes a new snapshot.
        if (_snap != null && _snapFor == (A?.Id ?? "")) return;
        _snap = WheelValueSnapshot.Take(A, DateTime.UtcNow);
        _snapFor = A?.Id ?? "";
    }

    async Task RestoreAsync()
    {
        if (_snap == null) return;
        // Diff compares the snapshot with the adapter's current values; only the differing
        // parameters are written back.
        var diff = _snap.Diff(A);
        if (diff.Count == 0)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.was"), L.T("wheel.params.unchanged"), L.T("common.ok"));
            return;
        }
        // One line per parameter, from current value to snapshot value, for example "• Title: 30 →
        // 25".
        var lines = string.Join("\n", diff.Select(d => $"• {d.P.Title}: {WheelParams.Format(d.P, d.Now)} → {WheelParams.Format(d.P, d.Was)}"));
        var ok = await PageDialogs.Host(this).DisplayAlert(
            L.T("wheel.params.restore"),
            L.F("wheel.presets.will_change", diff.Count) + "\n\n" + lines,
            L.T("wheel.alerts.reset_yes"), L.T("common.cancel"));
        // _busy is checked after the dialog because a write may have started while the dialog was
        // open.
        if (!ok || _busy) return;
        _busy = true;
        int okCount = 0, bad = 0;
        // Writes run one after another in diff order; a failure is counted and the loop continues
        // with the rest.
        foreach (var d in diff)
        {
            try
            {
                var r = await _s.WriteParamAsync(d.P, d.Was);
                Flash(d.P.Id, WheelFlashRule.For(r.Status));
                if (r.Ok) okCount++; else bad++;
                ShowResult($"{d.P.Title} — {r.Message}", !r.Ok);
            }
            catch (Exception ex)
            {
                bad++;
                ShowResult($"{d.P.Title} — " + L.F("wheel.params.failed", ex.Message), true);
            }
        }
        _busy = false;
        // Targets are dropped because they were set against values that restore has now replaced.
        _pending.Clear();
        Refresh();
        // The summary gives successes out of the total when all passed, otherwise successes and
        // failures.
        await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.restore"),
            bad == 0 ? L.F("wheel.params.restored_ok", okCount, diff.Count) : L.F("wheel.params.restored_part", okCount, bad),
            L.T("common.ok"));
    }

    async Task ShowJournalAsync()
    {
        // An empty or whitespace-only journal shows a message instead of an empty dialog.
        var text = WheelParamJournal.Read(_s.ParamJournalFile);
        if (string.IsNullOrWhiteSpace(text))
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.log"), L.T("wheel.params.log_empty"), L.T("common.ok"));
            return;
        }
        // Empty lines and lines starting with "#" are dropped, then the last 20 remain. Example:
        // 35 rows skips 15 and the header reports 20 of 35.
        var rows = text.Split('\n').Where(x => x.Length > 0 && !x.StartsWith("#")).ToList();
        var tail = rows.Skip(Math.Max(0, rows.Count - 20));
        await PageDialogs.Host(this).DisplayAlert(L.T("wheel.params.log_title"),
            L.F("wheel.params.log_last", Math.Min(20, rows.Count), rows.Count) + "\n\n" + string.Join("\n", tail),
            L.T("common.ok"));
    }

    // ---------- обновление ----------

    void Refresh()
    {
        // The whole update is wrapped in a try; a failure leaves the page partly updated instead
        // of throwing from a tick.
        try
        {
            // Колесо могло подключиться после входа на страницу: при смене
            // ключа страница пересобирается.
            if (BuildKey(A) != _builtFor) Build();
            // Takes a new snapshot here too, so a wheel that changes while the page is open gets
            // fresh restore values.
            TakeSnapshot();
            var st = _s.State; var a = A; string why;
            // One CanWrite result drives both the state text and whether restore is enabled.
            var can = WheelParams.CanWrite(_s.IsConnected, _s.LinkLost, st, out why);

            if (_stateLabel != null)
            {
                var aged = _s.Activity.Describe();
                _stateLabel.Text = (can ? L.T("wheel.params.can_change") : why) + "\n" + aged;
                _stateLabel.TextColor = can ? C("AccentBright") : C("Gold");
            }
            if (_protoLabel != null)
            {
                _protoLabel.Text = a == null ? "" : _s.Protocol.Describe();
                _protoLabel.TextColor = C("TextMuted");
            }
            if (_pingState != null)
                _pingState.Text = L.T(WheelSettings.PingOnConnect ? "wheel.params.ping_on" : "wheel.params.ping_off");
            if (_presetLabel != null)
            {
                // Presets for the wheel that owns the buttons; the active one is found by matching
                // the ride's active id.
                var set = _s.Presets.ForWheel(_s.PresetHost.ButtonsWheel);
                var active = set.FirstOrDefault(x => x.Id == _s.PresetRide.ActiveId());
                // Преднастройки старого формата только считаются, не переносятся.
                int migrating = 0;
                // Legacy presets are only counted for the message; an error while counting is
                // treated as none.
                try { migrating = _s.Presets.LegacyFor(A).Count; } catch { migrating = 0; }
                // No presets: the legacy count if there is one, otherwise "no presets". With
                // presets: the active one's name, or "none active".
                _presetLabel.Text = set.Count == 0
                    ? migrating > 0
                        ? L.F("wheel.params.legacy_n", migrating)
                        : L.T("wheel.params.no_presets")
                    : active is null
                        ? L.T("wheel.params.now_none")
                        : L.F("wheel.params.now", active.Name);
                if (_presetsButton != null)
                    // Счётчик в подписи кнопки.
                    _presetsButton.Text = L.F("wheel.params.presets_n", set.Count);
            }

            // Parameters without a label, meaning actions and hidden rows, are skipped.
            foreach (var p in a?.Params ?? [])
            {
                if (p.IsAction) continue;
                if (!_valueLabels.TryGetValue(p.Id, out var lab)) continue;
                var v = a!.Read(p);
                var label = WheelParams.Format(p, v);
                // A target equal to the read value is not shown as a change, although it stays in
                // _pending. Example: read 20 with target 25 shows "20 → 25" in bright gold.
                if (_pending.TryGetValue(p.Id, out var pv) && v != pv)
                {
                    label += "  →  " + WheelParams.Format(p, pv);
                    lab.TextColor = C("GoldBright");
                }
                else
                {
                    lab.TextColor = p.Writable ? C("AccentBright") : C("TextMuted");
                }
                var extra = WheelParams.Extra(p, v);
                // Extra text from WheelParams is appended in parentheses only when it is
                // non-empty.
                if (extra.Length > 0) label += "   (" + extra + ")";
                lab.Text = label;
            }

            if (_restoreButton != null)
            {
                // With no snapshot or no adapter, the count is 0 and the button shows its plain
                // caption.
                var diff = _snap?.Diff(a)?.Count ?? 0;
                _restoreButton.IsEnabled = diff > 0 && can;
                _restoreButton.Text = diff > 0 ? L.F("wheel.params.restore_n", diff) : L.T("wheel.params.restore");
            }
        } catch { }
    }

    void ShowResult(string text, bool bad)
    {
        // Results that arrive before StateBlock exists are dropped; empty text hides the label.
        if (_resultLabel == null) return;
        _resultLabel.Text = text;
        _resultLabel.TextColor = bad ? C("Gold") : C("AccentBright");
        _resultLabel.IsVisible = text.Length > 0;
    }

    static Label Head(string text) => new() { Text = text, TextColor = C("GoldBright"), FontSize = 14, FontAttributes = FontAttributes.Bold };

    static Button SmallButton(string text, Color color) => new()
    {
        Text = text,
        BackgroundColor = C("SurfaceRaised"),
        TextColor = color,
        CornerRadius = 10,
        HeightRequest = 40,
        FontSize = 12,
        Padding = 0,
    };

    static Grid StepRow(Label value, Action minus, Action plus, Func<Task> tap)
    {
        // Each step button runs its action directly, so a press is a single synchronous call to
        // Bump.
        Button Step(string t, Action a) { var b = new Button { Text = t, FontSize = 20, BackgroundColor = C("SurfaceRaised"), TextColor = C("TextBody"), CornerRadius = 10, HeightRequest = 44, Padding = 0 }; b.Clicked += (_, __) => a(); return b; }
        // Fixed 56-wide side buttons around a star column that holds the value.
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(56)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(56)) }, ColumnSpacing = 8 };
        g.Add(Step("−", minus));
        Grid.SetColumn(value, 1);
        var tapValue = new TapGestureRecognizer();
        // Errors from the tap action are swallowed, since nothing else would catch them in this
        // async handler.
        tapValue.Tapped += async (_, __) => { try { await tap(); } catch { } };
        value.GestureRecognizers.Add(tapValue);
        g.Add(value);
        var plusButton = Step("+", plus);
        Grid.SetColumn(plusButton, 2);
        g.Add(plusButton);
        return g;
    }

    /// <summary>
    /// The teal variant uses the teal brush and border keys; otherwise the plain card keys are
    /// used.
    /// </summary>
    static Border Card(View content, bool teal = false) => new()
    {
        Background = Res<Brush>(teal ? "BrushCardTeal" : "BrushCard"),
        Stroke = C(teal ? "BorderTeal" : "BorderSubtle"),
        StrokeThickness = 1,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        Padding = new Thickness(12, 10),
        Content = content,
    };

    /// <summary>
    /// Returns null when there is no current application, the key is missing, or the resource is of
    /// another type.
    /// </summary>
    static T? Res<T>(string key) where T : class =>
        Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as T : null;

    /// <summary>
    /// Falls back to Ui.Ink when the key does not resolve to a Color.
    /// </summary>
    static Color C(string key) => Res<Color>(key) ?? Ui.Ink;
}
