/*
 * Shows the ride presets stored for one wheel and lets the user reorder, edit, assign and apply
 * them, plus bind older presets that have no wheel. Everything comes from the shared WheelSession:
 * `PresetHost` picks the wheel, `Presets` holds the list, `PresetSlots` maps mode buttons to
 * preset ids and `PresetRide` tracks the active preset and any apply in progress. The page
 * subscribes to ride and connection events only while it is visible. Any change rebuilds the whole
 * body, except during an apply, when only the toast label is refreshed. Applying checks, in order:
 * whether the preset is already active, whether its wheel is connected, whether writing is
 * allowed, and the change plan; only then does it write.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using static EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

/// Наборы для колеса /2.0.5 and up/. Значения пишутся на колесо.
public sealed class WheelPresetsPage : ContentPage
{
    /// <summary>
    /// Session shared with the child pages this page opens, so edits made there show up after the
    /// next `Rebuild`.
    /// </summary>
    private readonly WheelSession _s;
    private readonly VerticalStackLayout _body;
    /// <summary>
    /// These two labels are created once and re-added to `_body` on every rebuild, so they keep
    /// their state between rebuilds.
    /// </summary>
    private readonly Label _wheelLine, _toast;

    public WheelPresetsPage(WheelSession s)
    {
        _s = s;
        Shell.SetNavBarIsVisible(this, false);
        Background = PageBrush();
        _body = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 4, 16, 24) };
        _wheelLine = new Label { TextColor = Muted, FontSize = 13, Margin = new Thickness(4, 0), LineBreakMode = LineBreakMode.WordWrap };
        _toast = new Label { TextColor = AccentText, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center, IsVisible = false };

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(BackHeader(this, L.T("wheel.presets.title"), PresetHint.Button(this, L.T("wheel.presets.title"), PresetRideText.HintPresets)), 0, 0);
        root.Add(new ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Subscribing here and unsubscribing in `OnDisappearing` keeps the handlers paired.
        // Without that, each return to the page would add another handler, and a hidden page would
        // keep rebuilding.
        _s.PresetRide.Changed += OnRideChanged;
        _s.ConnectionChanged += OnRideChanged;
        Rebuild();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _s.PresetRide.Changed -= OnRideChanged;
        _s.ConnectionChanged -= OnRideChanged;
    }

    /// <summary>
    /// The events may be raised off the UI thread, so the handler is queued onto the main thread
    /// before it touches any view. Failures are logged by exception type name only.
    /// </summary>
    private void OnRideChanged() => MainThread.BeginInvokeOnMainThread(() =>
    {
        // While an apply is running, only the toast changes; a full rebuild is left until the
        // apply is over.
        try { if (_s.PresetRide.Applying) ShowToast(); else Rebuild(); }
        catch (Exception e) { AppLog.Warn("UI", "наборы: обновление: " + e.GetType().Name); }
    });

    private void ShowToast()
    {
        // `Toast` returns both the text and a tone; a null or empty text hides the label, and the
        // tone picks its colour.
        var text = _s.PresetRide.Toast(DateTime.UtcNow, out var tone);
        _toast.Text = text ?? "";
        _toast.IsVisible = !string.IsNullOrEmpty(text);
        _toast.TextColor = PresetRideColors.Toast(tone);
    }

    /// Экран строится целиком при каждом открытии.
    private void Rebuild()
    {
        // Clearing first allows `_wheelLine` and `_toast` to be added again without being attached
        // twice.
        _body.Clear();
        var host = _s.PresetHost;
        string? wheel = host.ButtonsWheel;
        string title = host.ButtonsWheelTitle ?? "";

        _wheelLine.Text = wheel == null ? L.T("wheel.presets.no_wheels") : L.F("wheel.presets.own", title);
        _body.Add(_wheelLine);
        ShowToast();
        _body.Add(_toast);

        // With no wheel selected, the page shows only the status line and the toast.
        if (wheel == null) return;
        var all = _s.Presets.ForWheel(wheel);
        // Slot array of preset ids, one per mode button, where button N is index N-1.
        string[] slots = _s.PresetSlots.Get(wheel);
        string active = _s.PresetRide.ActiveId();
        IWheelAdapter? a = _s.Adapter;
        // `live` is true only when the wheel being shown is the one currently connected; it
        // controls the button styling and whether writes are offered.
        bool live = PresetWheelKey.Same(wheel, host.LiveWheel);

        var note = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(14, 12) };
        note.Add(new Label { Text = L.T("wheel.presets.on_ride"), TextColor = Ink, FontSize = 15, FontAttributes = FontAttributes.Bold });
        // Each slot id is looked up in this wheel's list; an id with no matching preset gives a
        // null name.
        note.Add(new Label { Text = PresetRideText.OnRide(slots.Select(id => all.FirstOrDefault(x => x.Id == id)?.Name).ToArray()), TextColor = Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap });
        note.Add(new Label { Text = L.T("wheel.presets.assign"), TextColor = AccentText, FontSize = 13 });
        var sw = Card(note)!;
        // Tapping the card opens the slot assignment page, starting at slot 0.
        Tap(sw, () => Nav.Push(Navigation, new WheelPresetSlotsPage(_s, 0)), "кнопки режимов");
        _body.Add(sw);

        if (all.Count == 0)
            _body.Add(Note(L.T("wheel.presets.none")));

        for (int i = 0; i < all.Count; i++)
            _body.Add(PresetCard(all[i], i == 0, i == all.Count - 1, Array.IndexOf(slots, all[i].Id) + 1, all[i].Id == active, a, live));

        // When not live, the button is only dimmed and stays clickable; the click handler then
        // explains why nothing can be saved.
        var saveAs = new Button
        {
            Text = L.T("wheel.presets.save_as"),
            BackgroundColor = live ? Accent : Surface,
            TextColor = live ? AccentDeep : Muted,
            CornerRadius = 12, HeightRequest = 46, FontAttributes = FontAttributes.Bold,
        };
        saveAs.Clicked += async (_, __) =>
        {
            if (!live || a == null)
            {
                await this.Host().DisplayAlertAsync(L.T("wheel.presets.save_title"), L.T("wheel.presets.save_need"), L.T("common.got_it"));
                return;
            }
            await Nav.Push(Navigation, new WheelPresetSavePage(_s));
        };
        _body.Add(saveAs);

        // Presets with no wheel are listed only for the connected wheel, because their summary is
        // built with the live adapter.
        var legacy = live ? _s.Presets.LegacyFor(a!) : Array.Empty<WheelParamPreset>();
        if (legacy.Count > 0)
        {
            _body.Add(GroupTitle(L.T("wheel.presets.legacy")));
            _body.Add(Note(L.T("wheel.presets.legacy_note")));
            foreach (var p in legacy)
            {
                var row = new Row("wheel", Muted, p.Name,
                    L.F("wheel.presets.bind_sub", p.Summary(a!, 4)), async () =>
                    {
                        if (!await this.Host().DisplayAlertAsync(L.T("wheel.presets.bind"),
                            L.F("wheel.presets.bind_q", p.Name, title), L.T("wheel.presets.bind_btn"), L.T("common.cancel"))) return;
                        // Binding attaches the preset to this wheel and title; the rebuild then
                        // moves it from the legacy group into the main list.
                        _s.Presets.Bind(p.Id, wheel, title);
                        AppLog.Info("WHEEL", "набор до 2.0.5 привязан к колесу");
                        Rebuild();
                    }, null, "набор без колеса");
                _body.Add(Card(row)!);
            }
        }
    }

    private static Label Note(string text) => new()
    {
        Text = text, TextColor = Muted, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
        Margin = new Thickness(4, 0),
    };

    /// <summary>
    /// The card is a two-column, three-row grid. The name, tags and summary sit in column 0, the
    /// arrows span rows 0–1 in column 1, and the action buttons span both columns in row 2. Active
    /// cards get a tinted background and border.
    /// </summary>
    private View PresetCard(WheelParamPreset p, bool first, bool last, int slot, bool isActive, IWheelAdapter? a, bool live)
    {
        var grid = new Grid { Padding = new Thickness(14, 10, 8, 10), ColumnSpacing = 8, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var head = new HorizontalStackLayout { Spacing = 8 };
        head.Add(new Label
        {
            Text = p.Name, TextColor = isActive ? AccentText : Ink,
            FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
        });
        // A slot number greater than 0 is shown as a tag, for example "2" for the second mode
        // button.
        if (slot > 0) head.Add(Tag(L.F("wheel.presets.tag_slot", slot), Amber));
        if (isActive) head.Add(Tag(L.T("wheel.presets.tag_on"), AccentText));
        grid.Add(head, 0, 0);

        grid.Add(new Label
        {
            Text = p.Summary(a!, 4), TextColor = Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap,
        }, 0, 1);

        var arrows = new VerticalStackLayout { Spacing = 0 };
        // A move of -1 shifts the preset up one place and +1 shifts it down; the list order is
        // owned by `Presets.Move`.
        arrows.Add(Arrow("▲", !first, () => Move(p.Id, -1), L.T("wheel.presets.sem_up")));
        arrows.Add(Arrow("▼", !last, () => Move(p.Id, +1), L.T("wheel.presets.sem_down")));
        grid.Add(arrows, 1, 0); Grid.SetRowSpan(arrows, 2);

        var actions = new HorizontalStackLayout { Spacing = 8 };
        var apply = new Button
        {
            Text = isActive ? L.T("wheel.presets.on_btn") : L.T("common.apply"),
            BackgroundColor = isActive ? AccentChip : live ? Accent : Surface,
            TextColor = isActive ? AccentText : live ? AccentDeep : Muted,
            CornerRadius = 10, HeightRequest = 38, Padding = new Thickness(14, 0), FontSize = 14,
        };
        // The slot and active flag captured here date from when the card was built; `ApplyAsync`
        // checks the active state again before using it.
        apply.Clicked += async (_, __) => await ApplyAsync(p, slot, isActive);
        var edit = new Button
        {
            Text = L.T("wheel.presets.edit"), BackgroundColor = Colors.Transparent, TextColor = AccentText,
            BorderColor = Edge, BorderWidth = 1, CornerRadius = 10, HeightRequest = 38, Padding = new Thickness(14, 0), FontSize = 14,
        };
        edit.Clicked += async (_, __) => await Nav.Push(Navigation, new WheelPresetEditPage(_s, p.Id));
        actions.Add(apply); actions.Add(edit);
        grid.Add(actions, 0, 2); Grid.SetColumnSpan(actions, 2);

        return Card(grid, isActive ? AccentTint : null, isActive ? Accent.WithAlpha(0.4f) : null)!;
    }

    private static Border Tag(string text, Color ink) => new()
    {
        Stroke = new SolidColorBrush(ink), StrokeThickness = 1, StrokeShape = Round(8),
        Padding = new Thickness(6, 1), VerticalOptions = LayoutOptions.Center,
        Content = new Label { Text = text, TextColor = ink, FontSize = 11 },
    };

    /// <summary>
    /// A disabled arrow is drawn in the edge colour. Errors from the action are logged rather than
    /// allowed to escape the click handler.
    /// </summary>
    private View Arrow(string glyph, bool enabled, Action go, string what)
    {
        var b = new Button
        {
            Text = glyph, WidthRequest = 40, HeightRequest = 34,
            Padding = 0, FontSize = 14, BackgroundColor = Colors.Transparent,
        };
        b.TextColor = enabled ? Soft : Edge;
        b.IsEnabled = enabled;
        SemanticProperties.SetDescription(b, what);
        b.Clicked += (_, __) =>
        {
            try { go(); } catch (Exception e) { AppLog.Warn("UI", "наборы: порядок: " + e.GetType().Name); }
        };
        return b;
    }

    private void Move(string id, int d)
    {
        // The page is rebuilt only when `Presets.Move` reports a change, so a move at either end
        // of the list does nothing.
        if (_s.Presets.Move(id, d)) Rebuild();
    }

    private async System.Threading.Tasks.Task ApplyAsync(WheelParamPreset p, int slot, bool isActive)
    {
        var dlg = this.Host();
        // Reading the active id again at click time matters because another apply may have
        // finished after the card was drawn.
        isActive = _s.PresetRide.ActiveId() == p.Id;    // решение брать из актуального среза, не из карточки столетней давности /КВ-9.44/
        if (isActive)
        {
            // A non-empty trailer lists the items still unconfirmed for the active preset, joined
            // with commas; an empty one gives the plain "already on" message.
            var trailer = _s.PresetSlots.ActiveUnconfirmed(p.Wheel, p.Id);
            await dlg.DisplayAlertAsync(L.F("wheel.presets.quoted", p.Name),
                trailer.Length == 0 ? L.T("wheel.presets.already")
                : L.F("wheel.presets.unconf", string.Join(", ", trailer)), L.T("common.ok"));
            return;
        }

        var a = _s.Adapter;
        // Connection state is also checked again now, not taken from the card, since the wheel may
        // have disconnected since the last rebuild.
        bool live = PresetWheelKey.Same(_s.PresetHost.LiveWheel, p.Wheel) && a != null;
        if (!live || a == null)
        {
            await dlg.DisplayAlertAsync(L.T("wheel.presets.apply_title"),
                L.T("wheel.presets.not_live"), L.T("common.got_it"));
            return;
        }
        // `CanWrite` supplies the reason text shown when writing is blocked.
        if (!_s.PresetHost.CanWrite(out var why))
        {
            await dlg.DisplayAlertAsync(L.T("wheel.presets.apply_title"), why!, L.T("common.got_it"));
            return;
        }

        var plan = p.PlanApply(a);
        // An empty plan means no parameter needs writing, so the preset is passed to
        // `PresetRide.ApplyAsync` without asking for confirmation. A false result is shown with
        // the "busy" message.
        if (plan.Count == 0)
        {
            if (!await _s.PresetRide.ApplyAsync(slot, p))
                await dlg.DisplayAlertAsync(L.T("wheel.presets.apply_title"),
                    L.T("wheel.presets.busy"), L.T("common.got_it"));
            Rebuild();
            return;
        }

        // Each planned change becomes a line such as "• Title: 20 → 25". An unknown old value
        // shows a placeholder, and parameters without echo are marked as such.
        var lines = string.Join("\n", plan.Select(x => "• " + x.W.Title + ": "
            + (x.Old.HasValue ? WheelParams.Format(x.W, x.Old.Value) : L.T("wheel.presets.unknown"))
            + " → " + WheelParams.Format(x.W, x.Target) + (x.W.HasEcho ? "" : " (" + L.T("wheel.presets.no_echo") + ")")));
        // When the preset touches PID values, an extra warning is added after the list of changes.
        if (p.TouchesPid) lines += "\n\n" + L.T("wheel.presets.pid");
        if (!await dlg.DisplayAlertAsync(L.F("wheel.presets.apply_q", p.Name),
            L.F("wheel.presets.will_change", plan.Count) + "\n\n" + lines,
            L.T("common.apply"), L.T("common.cancel"))) return;
        if (!await _s.PresetRide.ApplyAsync(slot, p))
            await dlg.DisplayAlertAsync(L.T("wheel.presets.apply_title"), L.T("wheel.presets.busy"), L.T("common.got_it"));
        // The page is rebuilt after every confirmed apply, whether or not it succeeded, so the
        // tags and the active highlight reflect the new state.
        Rebuild();
    }
}
