/*
 * Shows the four handlebar mode buttons of the session's buttons wheel and the preset assigned to
 * each, and lets the user reassign any of them. Rebuild reads the wheel id from PresetHost, then
 * fetches that wheel's presets and its slot array, and redraws a button diagram plus one row per
 * button. Tapping a row, or opening the page with a button number, leads to PickAsync. PickAsync
 * offers the presets in an action sheet, stores the choice through PresetSlots.Assign, and calls
 * Rebuild so the view matches. Button numbers run 1 to 4, while the slot array is indexed 0 to 3.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using M = Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Содержимое вкладки «Режимы»: четыре кнопки на руле и какой набор параметров за ними
/// закреплён. Слот назначается только выбором пользователя из списка наборов этого колеса.
/// </summary>
public sealed class WheelPresetSlotsPage : M.ContentPage
{
    readonly WheelSession _s;
    readonly M.VerticalStackLayout _body = new() { Spacing = 12, Padding = new Thickness(16, 4, 16, 24) };
    /// <summary>
    /// Button number to open right away, or 0 for none; OnAppearing uses it once.
    /// </summary>
    int _openSlot;

    /// <summary>Открылась по кнопке на руле: сразу спросить, что за неё закрепить.</summary>
    public WheelPresetSlotsPage(WheelSession s, int openSlot)
    {
        Title = L.T("wheel.slots.title");
        _s = s;
        _openSlot = openSlot;

        // Заголовок шапки не показывается: страница рисует свой заголовок с кнопкой «назад».
        M.Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var root = new M.Grid
        {
            RowDefinitions =
            {
                new M.RowDefinition(GridLength.Auto),
                new M.RowDefinition(GridLength.Star),
            },
        };
        var hint = PresetHint.Button(this, L.T("wheel.slots.title"), PresetRideText.HintSlots);
        root.Add(Ui.BackHeader(this, L.T("wheel.slots.title"), hint), 0, 0);
        root.Add(new M.ScrollView { Content = _body }, 0, 1);
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Rebuild();
        if (_openSlot > 0)
        {
            // Copied and reset to 0 before the await, so returning to the page later does not
            // reopen the picker.
            var slot = _openSlot;
            _openSlot = 0;
            // OnAppearing is async void, so an exception here would have no caller to catch it; it
            // is logged by type name instead.
            try { await PickAsync(slot); }
            catch (Exception ex) { AppLog.Warn("UI", "кнопки режимов: выбор: " + ex.GetType().Name); }
        }
    }

    void Rebuild()
    {
        // The whole body is rebuilt on every appearing and after every assignment, so no control
        // is updated in place.
        _body.Clear();
        var uid = _s.PresetHost.ButtonsWheel;
        var title = _s.PresetHost.ButtonsWheelTitle;
        if (uid == null)
        {
            _body.Add(Note(L.T("wheel.presets.no_wheels")));
            return;
        }
        _body.Add(Note(L.F("wheel.slots.for", title)));

        var presets = _s.Presets.ForWheel(uid);
        // Entries are preset ids or null, and index i belongs to button i + 1.
        var slots = _s.PresetSlots.Get(uid);

        // Четыре кнопки — в той же схеме, что на самом руле: два слева, «0», два справа.
        var diagram = new M.Grid
        {
            HeightRequest = 140,
            Padding = new Thickness(12),
            ColumnDefinitions =
            {
                new M.ColumnDefinition(GridLength.Auto),
                new M.ColumnDefinition(GridLength.Star),
                new M.ColumnDefinition(GridLength.Auto),
            },
        };
        // Pair from index 0 draws buttons 1 and 2 in the left column, and Pair from index 2 draws
        // buttons 3 and 4 in the right column.
        diagram.Add(Pair(slots, 0), 0, 0);
        diagram.Add(new M.Label
        {
            Text = "0", TextColor = Ui.Muted, FontSize = 40,
            HorizontalOptions = M.LayoutOptions.Center, VerticalOptions = M.LayoutOptions.Center,
        }, 1, 0);
        diagram.Add(Pair(slots, 2), 2, 0);
        _body.Add(Ui.GroupTitle(L.T("wheel.slots.preview")));
        _body.Add(Ui.Card(diagram));

        var rows = new List<M.View>();
        for (var i = 0; i < 4; i++)
        {
            // Each pass gets a fresh n for the row's tap handler; the loop variable i is shared by
            // all passes, so capturing it would give every row 4.
            var n = i + 1;
            // A slot id that matches none of this wheel's presets is shown like an empty slot.
            var set = presets.FirstOrDefault(x => x.Id == slots[i]);
            rows.Add(new Ui.Row(
                "wheel", set == null ? Ui.Chevron : Ui.Amber,
                n + " · " + (set?.Name ?? L.T("wheel.slots.empty")),
                PresetRideText.Places[i] + " · " + (set == null ? L.T("wheel.slots.assign") : L.T("wheel.slots.change")),
                () => PickAsync(n), null, "кнопка режима " + n));
        }
        _body.Add(Ui.Rows(rows.ToArray()));
        _body.Add(Note(PresetRideText.SlotsFoot(title)));
        if (presets.Count == 0)
            _body.Add(Note(L.T("wheel.slots.no_presets")));
    }

    static M.View Pair(string?[] slots, int from)
    {
        var col = new M.VerticalStackLayout { Spacing = 10, VerticalOptions = M.LayoutOptions.Center };
        for (var i = from; i < from + 2; i++)
        {
            // Any non-null id counts as assigned here, even if that id matches no current preset.
            var set = slots[i] != null;
            col.Add(new M.Border
            {
                WidthRequest = 44, HeightRequest = 44,
                StrokeShape = Ui.Round(11), StrokeThickness = 1,
                // как обозначение на руле: не назначенная — бледная, назначенная — янтарная
                Stroke = new SolidColorBrush(set ? Ui.Amber.WithAlpha(0.35f) : Ui.Edge),
                BackgroundColor = set ? Ui.WarnTint : Ui.SurfaceDeep,
                Content = new M.Label
                {
                    Text = (i + 1).ToString(), FontSize = 22, FontAttributes = M.FontAttributes.Bold,
                    TextColor = set ? Ui.AmberText : Ui.Faint,
                    HorizontalOptions = M.LayoutOptions.Center, VerticalOptions = M.LayoutOptions.Center,
                },
            });
        }
        return col;
    }

    static M.Label Note(string text) => new()
    {
        Text = text, TextColor = Ui.Muted, FontSize = 13,
        LineBreakMode = LineBreakMode.WordWrap,
        Margin = new Thickness(4, 0),
    };

    async Task PickAsync(int n)
    {
        var uid = _s.PresetHost.ButtonsWheel;
        if (uid == null) return;
        var presets = _s.Presets.ForWheel(uid);
        var page = PageDialogs.Host(this);
        // With no presets there is nothing to choose, so the user gets a notice and no action
        // sheet.
        if (presets.Count == 0)
        {
            await page.DisplayAlertAsync(L.F("wheel.slots.button_n", n), L.T("wheel.slots.no_presets2"), L.T("common.got_it"));
            return;
        }
        var slots = _s.PresetSlots.Get(uid);
        var labels = new List<string>();
        foreach (var p in presets)
        {
            // IndexOf returns -1 for an unassigned preset, which makes 0; a preset held in
            // slots[2] gives 3, which is marked "here" when n is 3 and as a swap with 3 otherwise.
            var at = Array.IndexOf(slots, p.Id) + 1;   // 0 — в кнопках не стоит
            labels.Add(L.F("wheel.presets.quoted", p.Name) + (at == n ? L.T("wheel.slots.here") : at > 0 ? L.F("wheel.slots.swap", at) : ""));
        }
        var none = L.T("wheel.slots.leave_empty");
        var cancel = L.T("common.cancel");
        var choice = await page.DisplayActionSheetAsync(L.F("wheel.slots.pick", n), cancel, null,
            labels.Append(none).ToArray());
        // A dismissed sheet yields null or an empty string, and nothing changes.
        if (string.IsNullOrEmpty(choice) || choice == cancel) return;
        if (choice == none)
            _s.PresetSlots.Assign(uid, n, null);
        else
        {
            // The labels were built in preset order, so a label's position is the position of its
            // preset.
            var i = labels.IndexOf(choice);
            if (i < 0) return;
            // Assign takes the 1-based button number, the same n the user picked.
            _s.PresetSlots.Assign(uid, n, presets[i].Id);
        }
        AppLog.Info("WHEEL", "кнопка режима " + n + ": " + (choice == none ? "пустая" : "набор назначен"));
        Rebuild();
    }
}
