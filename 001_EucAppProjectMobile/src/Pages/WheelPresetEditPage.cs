/*
 * Edits one saved wheel parameter preset, found by id in the session's preset store. The user can
 * rename it, change, add or remove its values, copy values from the connected wheel, save it or
 * delete it. The constructor builds the fixed layout once. Render rebuilds the value rows and add
 * buttons from a parameter catalog: the live adapter when the preset matches the connected wheel,
 * otherwise the catalog for the preset's protocol. Edits write into the preset's Values and set
 * _dirty, while _unset holds placeholder values that block saving; both back paths ask before
 * leaving with unsaved edits.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

public sealed class WheelPresetEditPage : ContentPage, IBackGuard
{
    private readonly WheelSession _s;
    private readonly string _id;
    /// <summary>
    /// Null when no preset has the id; Render then shows only a notice, and Save, Delete and Take
    /// return early.
    /// </summary>
    private WheelParamPreset? _p;

    private readonly Entry _name = new()
    {
        MaxLength = 30,
        TextColor = Ui.Ink,
        BackgroundColor = Ui.SurfaceDeep,
        FontSize = 17,
        Placeholder = L.T("wheel.save.name"),
        PlaceholderColor = Ui.Muted
    };

    private readonly VerticalStackLayout _values = new() { Spacing = 0 };
    private readonly VerticalStackLayout _add = new() { Spacing = 6 };

    /// <summary>
    /// Set by every edit and by typing in the name field. It decides whether leaving asks for
    /// confirmation and whether saving clears this preset's active marking.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// Ids of parameters added without a readable wheel value. They hold a Mid placeholder in
    /// _p.Values, are drawn as unset, and block saving until the user picks a value or removes
    /// them.
    /// </summary>
    private readonly HashSet<string> _unset = [];

    public WheelPresetEditPage(WheelSession s, string id)
    {
        _s = s;
        _id = id;
        _p = s.Presets.FindById(id);
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        _name.Text = _p?.Name ?? "";
        // Subscribed after the initial Text assignment, so loading the stored name does not mark
        // the page dirty.
        _name.TextChanged += (_, _) => _dirty = true;

        var take = Button2(L.T("wheel.edit.take"), Ui.AccentText, Colors.Transparent);
        take.Clicked += async (_, _) => await TakeFromWheelAsync();

        var save = Button2(L.T("wheel.save.title"), Ui.AccentDeep, Ui.Accent);
        save.FontAttributes = FontAttributes.Bold;
        save.Clicked += async (_, _) => await SaveAsync();

        var delete = Button2(L.T("wheel.edit.delete"), Ui.Red, Colors.Transparent);
        delete.Clicked += async (_, _) => await DeleteAsync();

        var valuesHead = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        valuesHead.Add(Ui.GroupTitle(L.T("wheel.edit.values")), 0, 0);
        valuesHead.Add(new Label
        {
            Text = L.T("wheel.edit.values_note"),
            TextColor = Ui.Muted,
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center
        }, 1, 0);

        var body = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = new Thickness(16, 4, 16, 24),
            Children =
            {
                Ui.GroupTitle(L.T("profile.name")),
                Ui.Card(_name, pad: new Thickness(10, 2), radius: 18),

                valuesHead,
                Ui.Card(_values, pad: default, radius: 18),

                Ui.GroupTitle(L.T("wheel.edit.add")),
                _add,

                take, save, delete
            }
        };

        var root = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        root.Add(Ui.BackHeader(this,
            L.F("wheel.edit.title", _p?.Name ?? ""),
            PresetHint.Button(this, L.T("wheel.edit.hint_title"), PresetRideText.HintEdit)), 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;

        Render();
    }

    /// <summary>
    /// Only buttons with a transparent background get a 1-wide border; filled buttons are outlined
    /// by their own colour.
    /// </summary>
    private static Button Button2(string text, Color ink, Color bg) => new()
    {
        Text = text,
        TextColor = ink,
        BackgroundColor = bg,
        BorderColor = Ui.Edge,
        BorderWidth = bg == Colors.Transparent ? 1 : 0,
        CornerRadius = 12,
        HeightRequest = 46
    };

    /// <summary>
    /// Returns the adapter only when one is connected, the live wheel key matches the preset's
    /// wheel and the preset accepts that adapter. Otherwise it returns null, so reads and hidden
    /// checks never touch a different wheel.
    /// </summary>
    private IWheelAdapter? Live()
    {
        var a = _s.Adapter;
        return _p != null && a != null && PresetWheelKey.Same(_s.PresetHost.LiveWheel, _p.Wheel) && _p.ForAdapter(a)
            ? a
            : null;
    }

    /// <summary>
    /// Prefers the live adapter and falls back to the catalog for the preset's protocol; it is
    /// still null for a protocol without a catalog.
    /// </summary>
    private IWheelAdapter? Catalog() => Live() ?? (_p == null ? null : _s.CatalogFor(_p.Protocol));

    private void Render()
    {
        // Both containers are rebuilt from _p on every call, so handlers that change which values
        // exist call Render instead of patching the view tree.
        _values.Clear();
        _add.Clear();
        if (_p == null)
        {
            _values.Add(new Label { Text = L.T("wheel.edit.gone"), TextColor = Ui.Muted, Margin = new Thickness(14, 12) });
            return;
        }
        var cat = Catalog();
        if (cat == null)
        {
            _values.Add(new Label
            {
                Text = L.T("wheel.edit.unknown_proto"),
                TextColor = Ui.Muted,
                FontSize = 13,
                Margin = new Thickness(14, 12)
            });
            return;
        }

        var live = Live();

        var isFirst = true;
        // Walking the catalog rather than the dictionary keeps rows in catalog order and skips
        // stored ids the catalog does not list.
        foreach (var prm in cat.Params)
        {
            if (!_p.Values.TryGetValue(prm.Id, out var v)) continue;
            if (!isFirst)
                _values.Add(new BoxView
                {
                    HeightRequest = 1,
                    Color = Ui.Hairline,
                    Margin = new Thickness(14, 0, 0, 0)
                });
            isFirst = false;
            _values.Add(ValueRow(prm, v));
        }
        // Still true here means no stored value matched a catalog parameter.
        if (isFirst)
            _values.Add(new Label
            {
                Text = L.T("wheel.edit.empty"),
                TextColor = Ui.Muted,
                FontSize = 13,
                Margin = new Thickness(14, 12)
            });

        // Offers an add button for each catalog parameter not yet in the preset, except those
        // NotForPreset rejects and those the live adapter reports as hidden.
        foreach (var prm in cat.Params)
        {
            if (WheelParamPreset.NotForPreset(prm) || _p.Values.ContainsKey(prm.Id)) continue;
            try
            {
                // If the hidden check throws, the exception is swallowed and the parameter is
                // still offered.
                if (live != null && live.Hidden(prm)) continue;
            }
            catch { }
            var btn = new Button
            {
                Text = "+ " + prm.Title + (prm.Documented ? "" : " ?"),
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Colors.Transparent,
                TextColor = Ui.AccentText,
                BorderColor = Ui.Edge,
                BorderWidth = 1,
                CornerRadius = 10,
                HeightRequest = 38,
                FontSize = 14
            };
            var par = prm;
            btn.Clicked += (_, _) =>
            {
                // Seeds the new value from the live wheel, clamped to the parameter range: a read
                // of 120 with range 0..100 stores 100. With no live adapter, or a read that throws
                // or returns null, Mid is stored and the id is marked unset.
                int? lv = null;
                try { if (live != null) lv = live.Read(par); } catch { lv = null; }
                if (lv == null)
                {
                    _p.Values[par.Id] = Mid(par);
                    _unset.Add(par.Id);
                }
                else
                    _p.Values[par.Id] = Math.Clamp(lv.Value, par.Min, par.Max);
                _dirty = true;
                Render();
            };
            _add.Add(btn);
        }
        // Counts children, so zero means every eligible parameter is already in the preset.
        if (_add.Count == 0)
            _add.Add(new Label
            {
                Text = L.T("wheel.edit.all_in"),
                TextColor = Ui.Muted,
                FontSize = 13,
                Margin = new Thickness(4, 0)
            });
    }

    /// <summary>
    /// Midpoint of the range snapped down onto the step grid that starts at Min. With Min 0, Max
    /// 10, Step 3: raw is 5, 5/3*3 is 3, so 3 is returned. With Min 5, Max 10, Step 0: step becomes
    /// 1, raw is 5+5/2 = 7, so 7 is returned.
    /// </summary>
    private static int Mid(WheelParam p)
    {
        // A step below 1 is treated as 1, which also keeps the division below from dividing by
        // zero.
        var st = Math.Max(1, p.Step);
        var raw = p.Min + (p.Max - p.Min) / 2;
        return Math.Clamp(p.Min + (raw - p.Min) / st * st, p.Min, p.Max);
    }

    private View ValueRow(WheelParam p, int v)
    {
        // An unset row highlights no choice and shows a dash, even though a placeholder is stored.
        var unset = _unset.Contains(p.Id);
        var col = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(14, 10, 10, 10) };

        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        head.Add(new Label
        {
            Text = p.Title + (p.Documented ? "" : " ?"),
            TextColor = Ui.Ink,
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center
        }, 0);
        var remove = new Button
        {
            Text = L.T("wheel.edit.remove"),
            FontSize = 12,
            BackgroundColor = Colors.Transparent,
            TextColor = Ui.Muted,
            HeightRequest = 32,
            Padding = new Thickness(8, 0)
        };
        remove.Clicked += (_, _) =>
        {
            // Drops both the value and any unset mark, then rebuilds so the parameter reappears
            // among the add buttons.
            _p.Values.Remove(p.Id);
            _unset.Remove(p.Id);
            _dirty = true;
            Render();
        };
        head.Add(remove, 1);
        col.Add(head);

        // One to four options are shown as segments, and option i stands for Min + i. With Min 0
        // and three options the values are 0, 1 and 2. A stored value outside that run highlights
        // no segment.
        if (p.Options is { Length: > 0 and <= 4 } opts)
        {
            var seg = new Grid { ColumnSpacing = 6 };
            for (int i = 0; i < opts.Length; i++)
            {
                seg.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                var val = p.Min + i;
                var sel = !unset && val == v;
                var b = new Button
                {
                    Text = opts[i],
                    FontSize = 13,
                    HeightRequest = 38,
                    CornerRadius = 10,
                    Padding = 0,
                    BackgroundColor = sel ? Ui.Accent : Ui.SurfaceRaised,
                    TextColor = sel ? Ui.AccentDeep : Ui.Ink,
                    FontAttributes = sel ? FontAttributes.Bold : FontAttributes.None
                };
                b.Clicked += (_, _) =>
                {
                    // The handler rebuilds so the highlight moves to the chosen segment and the
                    // unset note disappears.
                    _p.Values[p.Id] = val;
                    _unset.Remove(p.Id);
                    _dirty = true;
                    Render();
                };
                seg.Add(b, i);
            }
            col.Add(seg);
        }
        else if (p.Kind == WheelParamKind.Bool)
        {
            // Any value other than Min shows as on, and toggling writes Max or Min. The handler
            // does not call Render, so an unset note stays visible until the next rebuild.
            var sw = new Switch { IsToggled = !unset && v != p.Min, OnColor = Ui.Accent, HorizontalOptions = LayoutOptions.Start };
            sw.Toggled += (_, e) =>
            {
                _p.Values[p.Id] = e.Value ? p.Max : p.Min;
                _unset.Remove(p.Id);
                _dirty = true;
            };
            col.Add(sw);
        }
        else
        {
            // Numeric stepper; a step below 1 is treated as 1, as in Mid.
            var step = Math.Max(1, p.Step);
            var text = new Label
            {
                Text = unset ? "—" : WheelParams.Format(p, v),
                TextColor = Ui.AccentText,
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            View Step(string t, int d)
            {
                var b = new Button
                {
                    Text = t,
                    WidthRequest = 48,
                    HeightRequest = 40,
                    CornerRadius = 10,
                    BackgroundColor = Ui.SurfaceRaised,
                    TextColor = Ui.Ink,
                    FontSize = 20,
                    Padding = 0
                };
                b.Clicked += (_, _) =>
                {
                    // Reads the stored value rather than the captured v, because step presses do
                    // not rebuild the row and v goes stale after the first press.
                    var cur = _p.Values.TryGetValue(p.Id, out var c) ? c : v;
                    // The first press on an unset row only confirms the placeholder: the value
                    // stays the same and Render removes the dash and the note. Later presses move
                    // by d*step, clamped: 40 with step 5 and Max 42 becomes 42 on plus.
                    var had = _unset.Remove(p.Id);
                    var nv = had ? cur : Math.Clamp(cur + d * step, p.Min, p.Max);
                    _p.Values[p.Id] = nv;
                    text.Text = WheelParams.Format(p, nv);
                    _dirty = true;
                    if (had) Render();
                };
                // Gives each stepper button a screen-reader description naming the parameter and
                // the direction.
                SemanticProperties.SetDescription(b, L.F(d < 0 ? "wheel.edit.less" : "wheel.edit.more", p.Title));
                return b;
            }

            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(Step("−", -1), 0);
            row.Add(text, 1);
            row.Add(Step("+", 1), 2);
            col.Add(row);
        }

        if (unset)
            col.Add(new Label
            {
                Text = L.T("wheel.edit.set_value"),
                TextColor = Ui.AmberText,
                FontSize = 12
            });
        // A missing echo takes precedence over an undocumented parameter, so only one warning is
        // shown.
        if (!p.HasEcho || !p.Documented)
            col.Add(new Label
            {
                Text = !p.HasEcho
                    ? L.T("wheel.edit.no_echo")
                    : L.T("wheel.edit.q_mark"),
                TextColor = Ui.AmberText,
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap
            });
        return col;
    }

    /// <summary>
    /// Works only with a live, matching wheel. It overwrites just the parameters already in the
    /// preset. Reads that throw or return null are counted as missed, and an alert reports the
    /// counts only when something was missed.
    /// </summary>
    private async Task TakeFromWheelAsync()
    {
        var page = PageDialogs.Host(this);
        var live = Live();
        if (_p == null || live == null)
        {
            await page.DisplayAlertAsync(L.T("wheel.edit.take_title"),
                L.T("wheel.presets.not_live"), L.T("common.got_it"));
            return;
        }
        int taken = 0, missed = 0;
        foreach (var prm in live.Params)
        {
            if (!_p.Values.ContainsKey(prm.Id)) continue;
            int? v = null;
            try { v = live.Read(prm); } catch { }
            if (v == null)
            {
                missed++;
                continue;
            }
            _p.Values[prm.Id] = v.Value;
            _unset.Remove(prm.Id);
            taken++;
        }
        // Marked dirty even when nothing was taken.
        _dirty = true;
        Render();
        if (missed > 0)
            await page.DisplayAlertAsync(L.T("wheel.edit.take_title"),
                L.F("wheel.edit.took", taken, missed), L.T("common.ok"));
    }

    /// <summary>
    /// The checks run in order: the preset exists, the trimmed name is not empty, there is at least
    /// one value, nothing is unset, and the name is free. Each failure shows an alert and stops.
    /// </summary>
    private async Task SaveAsync()
    {
        var page = PageDialogs.Host(this);
        if (_p == null) return;
        var name = (_name.Text ?? "").Trim();
        if (name.Length == 0)
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.need_name"), L.T("common.ok"));
            return;
        }
        if (_p.Values.Count == 0)
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"),
                L.T("wheel.edit.need_one"), L.T("common.ok"));
            return;
        }
        if (_unset.Count > 0)
        {
            var cat = Catalog();
            // Unset ids are listed by their catalog title, or by the raw id when no catalog or
            // matching parameter is found.
            var names = string.Join(", ", _unset.Select(
                id => cat?.Params.FirstOrDefault(x => x.Id == id)?.Title ?? id));
            await page.DisplayAlertAsync(L.T("wheel.save.title"),
                L.F("wheel.edit.set_names", names), L.T("common.ok"));
            return;
        }
        // The preset's own id is passed so that keeping its current name is not treated as a clash
        // with itself.
        if (_s.Presets.NameTaken(_p.Wheel, name, _p.Id))
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"),
                L.F("wheel.edit.exists", name), L.T("common.ok"));
            return;
        }
        // Name and timestamp are written to the in-memory preset before Put, so they stay on it
        // even when Put reports failure.
        _p.Name = name;
        _p.SavedUtc = DateTime.UtcNow;
        if (!_s.Presets.Put(_p))
        {
            await page.DisplayAlertAsync(L.T("wheel.save.title"), L.T("wheel.save.not_saved"), L.T("common.ok"));
            return;
        }
        // If this preset is the active one for its wheel and anything was edited, the active
        // marking is cleared; a save without edits keeps it.
        if (_s.PresetSlots.Active(_p.Wheel) == _p.Id && _dirty)
            _s.PresetSlots.SetActive(_p.Wheel, null, null);
        // Cleared before navigating back so the back guards let the page close without asking.
        _dirty = false;
        AppLog.Info("WHEEL", "набор изменён: параметров " + _p.Values.Count);
        // Navigation failures after a successful save are only logged, by exception type.
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "после правки набора: " + ex.GetType().Name); }
    }

    private async Task DeleteAsync()
    {
        var page = PageDialogs.Host(this);
        if (_p == null) return;
        // A slot above zero adds the slot number to the confirmation text.
        var slot = _s.PresetSlots.SlotOf(_p.Wheel, _p.Id);
        if (!await page.DisplayAlertAsync(L.T("wheel.edit.delete"),
                L.F("wheel.edit.delete_q", _p.Name) + (slot > 0 ? L.F("wheel.edit.delete_slot", slot) : "") + L.T("wheel.edit.delete_tail"),
                L.T("common.delete"), L.T("common.cancel")))
            return;
        // Removes the preset from the store and from any slot that referred to it.
        _s.Presets.DeleteById(_p.Id);
        _s.PresetSlots.Forget(_p.Id);
        AppLog.Info("WHEEL", "набор удалён");
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "после удаления набора: " + ex.GetType().Name); }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the hardware back press while the confirmation runs.
        if (!_dirty) return base.OnBackButtonPressed();
        AskLeave();
        return true;
    }

    public bool InterceptBack()
    {
        // The same guard for back paths that go through IBackGuard; false lets the caller navigate
        // normally.
        if (!_dirty) return false;
        AskLeave();
        return true;
    }

    /// <summary>
    /// Queued on the dispatcher because the guards must return at once while the dialog awaits.
    /// Leaving clears _dirty first so the guards do not ask again, and navigation errors are
    /// ignored.
    /// </summary>
    private void AskLeave() => Dispatcher.Dispatch(async () =>
    {
        if (await PageDialogs.Host(this).DisplayAlertAsync(L.T("wheel.edit.unsaved"),
                L.T("wheel.edit.leave_q"), L.T("wheel.edit.leave"), L.T("wheel.edit.stay")))
        {
            _dirty = false;
            try { await Nav.Back(Navigation, this); }
            catch { }
        }
    });
}
