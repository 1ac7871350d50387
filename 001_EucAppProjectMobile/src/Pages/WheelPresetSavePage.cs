/*
 * Builds a save-as-preset screen for the wheel attached to the session. The constructor captures
 * the live wheel's key and title once and lays out the page. It then calls BuildParams, which
 * creates one row per eligible adapter parameter, registers each row's switch in _on and stores
 * button-picked values in _chosen. Name edits and switch flips repaint the suggestion chips and
 * the save button through PaintChips and PaintSave. SaveAsync re-checks the name, the adapter and
 * the wheel key, stores a preset built from the toggled ids and picked values, and navigates back.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>Полноэкранная страница «Сохранить как…»: имя с подсказками и список параметров
/// колеса с тумблерами (что войдёт в набор) и живым значением; для непрочитанного параметра
/// без эха с коротким списком вариантов — выбор значения кнопками. После сохранения набор
/// становится активным (если не выбраны значения вручную), страница закрывается.
/// </summary>
public sealed class WheelPresetSavePage : ContentPage
{
    /// <summary>
    /// Session shared with the rest of the app; the adapter, the preset store and the active-slot
    /// state are read through it at build time and again at save time.
    /// </summary>
    readonly WheelSession _s;
    readonly Entry _name;
    readonly Microsoft.Maui.Controls.HorizontalStackLayout _chips;
    readonly Microsoft.Maui.Controls.VerticalStackLayout _params;
    readonly Label _count;
    readonly Button _save;
    /// <summary>
    /// Maps parameter id to its include switch. PaintSave counts these switches and SaveAsync reads
    /// the toggled ids from them, so the map must hold the same rows BuildParams created.
    /// </summary>
    readonly Dictionary<string, Switch> _on = new();
    /// <summary>
    /// Maps parameter id to the value picked with the option buttons, for parameters that could not
    /// be read from the wheel; only button clicks fill it.
    /// </summary>
    readonly Dictionary<string, int> _chosen = new();
    /// <summary>
    /// Key of the wheel that was live when the page opened. SaveAsync compares it with the live
    /// wheel again, so a preset is not stored under a wheel that has since changed.
    /// </summary>
    readonly string _wheel;
    readonly string _wheelTitle;

    public WheelPresetSavePage(WheelSession s)
    {
        _s = s;
        // The key is taken once here; later changes of the live wheel do not update it.
        _wheel = PresetWheelKey.Of(s.PresetHost.LiveWheel);
        _wheelTitle = s.PresetHost.ButtonsWheelTitle ?? "";
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _name = new Entry
        {
            Text = s.Presets.SuggestNameFor(_wheel, PresetRideText.NameSuggestions[0]),
            MaxLength = 30,
            TextColor = Ui.Ink,
            BackgroundColor = Ui.SurfaceDeep,
            FontSize = 17,
            Placeholder = L.T("wheel.save.name"),
            PlaceholderColor = Ui.Muted,
        };
        // Both repaints are needed: the chips highlight the matching suggestion, and the save
        // button shows the trimmed name and dims when the name is empty.
        _name.TextChanged += (_, __) => { PaintChips(); PaintSave(); };

        _chips = new Microsoft.Maui.Controls.HorizontalStackLayout { Spacing = 8 };
        _params = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 0 };
        _count = new Label { TextColor = Ui.Muted, FontSize = 13, HorizontalOptions = LayoutOptions.End };
        _save = new Button { CornerRadius = 12, HeightRequest = 48, FontAttributes = FontAttributes.Bold,
            BackgroundColor = Ui.Accent, TextColor = Ui.AccentDeep };
        // The button is never disabled, only dimmed by opacity, so SaveAsync repeats every check
        // and reports what is missing.
        _save.Clicked += async (_, __) => await SaveAsync();
        var cancel = new Button { Text = L.T("common.cancel"), CornerRadius = 12, HeightRequest = 48,
            BackgroundColor = Colors.Transparent, TextColor = Ui.Soft, BorderColor = Ui.Edge, BorderWidth = 1 };
        cancel.Clicked += async (_, __) =>
        {
            // A navigation error is logged by exception type only, and the page stays open instead
            // of the handler throwing.
            try { await Nav.Back(Navigation, this); }
            catch (Exception ex) { AppLog.Warn("NAV", $"«отмена»: {ex.GetType().Name}"); }
        };
        var whatRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        whatRow.Add(Ui.GroupTitle(L.T("wheel.save.what")), 0);
        whatRow.Add(_count, 1);
        var buttons = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
            },
        };
        buttons.Add(cancel, 0);
        buttons.Add(_save, 1);
        var body = new Microsoft.Maui.Controls.VerticalStackLayout
        {
            Spacing = 12,
            Padding = new Microsoft.Maui.Thickness(16, 4, 16, 24),
            Children =
            {
                new Label { Text = L.F("wheel.save.wheel_line", _wheelTitle),
                    TextColor = Ui.Muted, FontSize = 13, Margin = new Microsoft.Maui.Thickness(4, 0) },
                Ui.GroupTitle(L.T("wheel.save.name")),
                Ui.Card(_name, null, null, 18, new Microsoft.Maui.Thickness(10, 2)),
                new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = _chips },
                whatRow,
                Ui.Card(_params, null, null, 18),
                new Label
                {
                    Text = $"{PresetRideText.SaveOnlyThisWheel(_wheelTitle)} {PresetRideText.SaveFoot}",
                    TextColor = Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap,
                    Margin = new Microsoft.Maui.Thickness(4, 0),
                },
                buttons,
            },
        };
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        // The header row is Auto, so it stays fixed while the body in the Star row scrolls.
        root.Add(Ui.BackHeader(this, L.T("wheel.presets.save_title"),
            PresetHint.Button(this, L.T("wheel.presets.save_title"), PresetRideText.HintSave)), 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;

        // Строки параметров — из живого адаптера; параметры не для набора пропускаются.
        BuildParams();
        // PaintSave must run after BuildParams, because the counter and the save state depend on
        // the switches registered in _on.
        PaintChips();
        PaintSave();
    }

    void BuildParams()
    {
        // Clearing both collections keeps rows and switches in step if the list is rebuilt.
        _params.Clear();
        _on.Clear();
        var ad = _s.Adapter;
        // With no adapter nothing is listed, and the early return also skips the empty-list label.
        if (ad == null) return;
        bool first = true;
        foreach (var p in ad.Params)
        {
            if (WheelParamPreset.NotForPreset(p)) continue;
            // If the Hidden check throws, the exception is swallowed and the parameter is shown.
            try { if (ad.Hidden(p)) continue; } catch { }
            // Any read exception is treated as an unread value (null), which leaves the switch off
            // and disabled.
            int? live; try { live = ad.Read(p); } catch { live = null; }
            var hasLive = live != null;

            // A hairline separator goes before every row except the first; first also tells the
            // end of the method whether any row was added.
            if (!first) _params.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline,
                Margin = new Microsoft.Maui.Thickness(14, 0, 0, 0) });
            first = false;

            var row = new Microsoft.Maui.Controls.Grid
            {
                Padding = new Microsoft.Maui.Thickness(14, 8, 10, 8),
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            var info = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2 };
            info.Add(new Label { Text = p.Title + (p.Documented ? "" : " ?"), TextColor = Ui.Ink, FontSize = 15 });
            // The amber note marks a parameter whose value was not read, that has no echo, or that
            // is undocumented.
            var bad = !hasLive || !p.HasEcho || !p.Documented;
            info.Add(new Label { Text = PresetRideText.ParamNote(p, hasLive),
                TextColor = bad ? Ui.AmberText : Ui.Muted, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap });
            row.Add(info, 0);

            // Живое значение с колеса; если прочитать не удалось — «—».
            var valueLabel = new Label
            {
                Text = hasLive ? WheelParams.Format(p, live) : "—",
                TextColor = Ui.AccentText, FontSize = 14, VerticalOptions = LayoutOptions.Center,
            };
            row.Add(valueLabel, 1);

            // Тумблер включён по умолчанию, если значение прочитано и параметр не выключен
            // по умолчанию. Непрочитанный параметр без эха с 1–4 вариантами получает строку
            // кнопок: выбор варианта задаёт значение и включает тумблер.
            var canPick = !hasLive && !p.HasEcho && p.Options?.Length is > 0 and <= 4;
            var sw = new Switch
            {
                IsToggled = hasLive && WheelParamPreset.DefaultOn(p),
                IsEnabled = hasLive,
                OnColor = Ui.Accent,
                VerticalOptions = LayoutOptions.Center,
            };
            sw.Toggled += (_, __) => PaintSave();
            SemanticProperties.SetDescription(sw, L.F("wheel.save.include", p.Title));
            row.Add(sw, 2);
            // The map is keyed by Id, so a later parameter with the same Id would replace the
            // earlier switch in the map while both rows stay on screen.
            _on[p.Id] = sw;
            if (canPick)
            {
                var wrap = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 6 };
                wrap.Add(row);
                var choices = new Microsoft.Maui.Controls.Grid
                {
                    ColumnSpacing = 6,
                    Padding = new Microsoft.Maui.Thickness(14, 0, 10, 10),
                };
                var btns = new List<Button>();
                for (int i = 0; i < p.Options.Length; i++)
                {
                    choices.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                    // Option i stands for the value Min + i. With Min 0 the second button gives 1;
                    // with Min 1 it gives 2.
                    var val = p.Min + i;
                    var b = new Button
                    {
                        Text = p.Options[i], FontSize = 13, HeightRequest = 36, CornerRadius = 10,
                        Padding = 0,
                        BackgroundColor = Ui.SurfaceRaised, TextColor = Ui.Ink,
                    };
                    var par = p;
                    // A click records the value and shows it formatted in place of the dash. It
                    // highlights only the pressed button, then enables and turns on the switch so
                    // the parameter is counted.
                    b.Clicked += (_, __) =>
                    {
                        _chosen[par.Id] = val;
                        valueLabel.Text = WheelParams.Format(par, val);
                        // Buttons are compared by reference, so only the clicked one takes the
                        // accent colors.
                        foreach (var x in btns)
                        {
                            var on = ReferenceEquals(x, b);
                            x.BackgroundColor = on ? Ui.Accent : Ui.SurfaceRaised;
                            x.TextColor = on ? Ui.AccentDeep : Ui.Ink;
                        }
                        sw.IsEnabled = true;
                        sw.IsToggled = true;
                        PaintSave();
                    };
                    SemanticProperties.SetDescription(b, p.Title + ": " + p.Options[i]);
                    btns.Add(b);
                    choices.Add(b, i);
                }
                wrap.Add(choices);
                _params.Add(wrap);
            }
            else _params.Add(row);
        }
        // If first is still true, no parameter produced a row, so the empty-state label is shown
        // instead.
        if (first) _params.Add(new Label { Text = L.T("wheel.save.empty"),
            TextColor = Ui.Muted, FontSize = 13, Margin = new Microsoft.Maui.Thickness(14, 12) });
    }

    void PaintChips()
    {
        _chips.Clear();
        // The text is trimmed so a suggestion with surrounding spaces still counts as picked; the
        // comparison is exact and case-sensitive.
        var cur = (_name.Text ?? "").Trim();
        foreach (var c in PresetRideText.NameSuggestions)
        {
            var pick = c == cur;
            var chip = new Microsoft.Maui.Controls.Border
            {
                StrokeShape = Ui.Round(14),
                StrokeThickness = 1,
                Padding = new Microsoft.Maui.Thickness(12, 6),
                BackgroundColor = pick ? Ui.AccentChip : Colors.Transparent,
                Stroke = new Microsoft.Maui.Controls.SolidColorBrush(pick ? Ui.Accent.WithAlpha(0.4f) : Ui.Edge),
                Content = new Label { Text = c, FontSize = 14, TextColor = pick ? Ui.AccentText : Ui.Soft },
            };
            // The copy is captured so each tap sets its own suggestion. Setting Text fires
            // TextChanged, which repaints the chips and the save button.
            var name = c;
            Ui.Tap(chip, () => { _name.Text = name; return Task.CompletedTask; }, "подсказка имени набора");
            _chips.Add(chip);
        }
    }

    void PaintSave()
    {
        var picked = _on.Values.Count(x => x.IsToggled);
        // Shows the number of switches on out of all rows, e.g. 3 of 7.
        _count.Text = L.F("platform.ble.of", picked, _on.Count);
        var nm = (_name.Text ?? "").Trim();
        _save.Text = nm.Length > 0 ? L.F("wheel.save.named", nm) : L.T("common.save");
        // Saving needs at least one switch on and a non-blank name; failing either only dims the
        // button.
        var can = picked > 0 && nm.Length > 0;
        _save.Opacity = can ? 1.0 : 0.5;
    }

    async Task SaveAsync()
    {
        var page = PageDialogs.Host(this);
        var nm = (_name.Text ?? "").Trim();
        var ad = _s.Adapter;
        if (nm.Length == 0)
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.need_name"), L.T("common.ok"));
            return;
        }
        // Stops if the adapter is gone or if the live wheel no longer matches the key captured at
        // construction.
        if (ad == null || !PresetWheelKey.Same(_s.PresetHost.LiveWheel, _wheel))
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.dropped"), L.T("common.got_it"));
            return;
        }
        var toggled = _on.Where(kv => kv.Value.IsToggled).Select(kv => kv.Key).ToList();
        if (toggled.Count == 0)
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.none"), L.T("common.ok"));
            return;
        }
        // The name is checked for uniqueness against this wheel's key.
        if (_s.Presets.NameTaken(_wheel, nm, null))
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.F("wheel.save.exists", nm), L.T("common.ok"));
            return;
        }
        // The preset is built from the toggled ids, the live adapter and the picked values; a null
        // result is reported as a read failure.
        var preset = WheelParamPreset.FromAdapterPicked(nm, ad, toggled, _wheel, _wheelTitle, DateTime.UtcNow, _chosen);
        if (preset == null)
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.read_failed"), L.T("common.ok"));
            return;
        }
        // If Put returns false, the store did not keep the preset, an alert is shown and the page
        // stays open.
        if (!_s.Presets.Put(preset))
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.not_saved"), L.T("common.ok"));
            return;
        }
        // The preset becomes active only when none of its value keys is in _chosen. Example: if
        // _chosen holds A and the preset's values include A, activation is skipped; if the preset
        // holds only B and C, it is activated.
        if (_chosen.Count == 0 || !preset.Values.Keys.Any(_chosen.ContainsKey))
            _s.PresetSlots.SetActive(_wheel, preset.Id, PresetRide.NoEchoTitles(preset, ad));
        AppLog.Info("WHEEL", "набор сохранён: параметров " + preset.Values.Count);
        // The page navigates back after a successful save, whether or not the preset was
        // activated.
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", $"после сохранения набора: {ex.GetType().Name}"); }
    }
}
