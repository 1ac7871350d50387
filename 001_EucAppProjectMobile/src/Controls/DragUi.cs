/*
 * Builds the shared widgets of the drag-run screens: verdict colours derived from the Ui palette,
 * labels, pills, a segmented switch, metric tiles, a two-column grid, guarded buttons and
 * diagnostic check rows. Every builder returns a fresh view, and several wrap their content with
 * Ui.Card. Check and SetCheck work as a pair, because SetCheck finds the icon and value label by
 * the layout Check creates. VerdictColors maps a PhoneVerdict to the background, edge, chip and
 * ink colours of one card.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Controls;

// Общий визуальный язык для экранов заездов.
//
// Зелёный — вердикт EXCELLENT, янтарный — GOOD, красный — всё прочее.
public static class DragUi
{
    // ── цвета вердиктов — поверх Ui, не вместо него ─────────────────────────────────────

    public static Color AmberBg => Ui.WarnTint;                 // amberSoft: фон карточки
    public static Color AmberEdge => Ui.Amber.WithAlpha(0.35f); // amberEdge
    public static Color AmberChip => Ui.WarnTintDeep;           // amberChip: заливка чипа и сегмента
    public static Color AmberText => Ui.AmberText;              // amberInk: надпись на чипе, цифра R/T
    public static Color AmberSoft => Ui.AmberText.WithAlpha(0.75f); // amberMute: второстепенная подпись

    public static Color GreenBg => Ui.OkTint;
    public static Color GreenEdge => Ui.Ok.WithAlpha(0.35f);
    public static Color GreenChip => Ui.Ok.WithAlpha(0.25f);

    public static Color RedBg => Ui.DangerTint;
    public static Color RedEdge => Ui.Red.WithAlpha(0.35f);
    public static Color RedChip => Ui.Danger.WithAlpha(0.3f);
    public static Color RedText => Ui.Red;

    // ── кирпичи ──────────────────────────────────────────────────────────────────────────

    public static Label Text(string text, double size, Color color, bool bold = false) => new()
    {
        Text = text, FontSize = size, TextColor = color,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        LineBreakMode = LineBreakMode.WordWrap,
    };

    // Маленькая заливка вердикта.
    public static Border Pill(string text, Color bg, Color ink) => new()
    {
        StrokeThickness = 0,
        StrokeShape = Ui.Round(11),
        BackgroundColor = bg,
        Padding = new Thickness(8, 2),
        HorizontalOptions = LayoutOptions.Start,
        VerticalOptions = LayoutOptions.Center,
        Content = new Label { Text = text, TextColor = ink, FontSize = 11, FontAttributes = FontAttributes.Bold },
    };

    // Сегментный переключатель (например, км/ч | mph): фон активного сегмента — у Border.
    public static View Segmented(IReadOnlyList<string> labels, int selected, Action<int> pick, string describe)
    {
        // One star column per label gives every segment an equal width.
        var g = new Grid { ColumnSpacing = 4, Padding = new Thickness(4), BackgroundColor = Colors.Transparent };
        for (var i = 0; i < labels.Count; i++) g.ColumnDefinitions.Add(new(GridLength.Star));
        for (var i = 0; i < labels.Count; i++)
        {
            // A selected index outside the label range leaves every segment inactive.
            var active = i == selected;
            var seg = new Border
            {
                StrokeThickness = 0,
                StrokeShape = Ui.Round(18),
                HeightRequest = 40,
                BackgroundColor = active ? Ui.Accent : Colors.Transparent,
                Content = new Label
                {
                    Text = labels[i], TextColor = active ? Ui.AccentDeep : Ui.Soft,
                    FontSize = 14, FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
                },
            };
            // All iterations share the for variable, so each tap handler captures its own copy.
            // Without it, every tap would pass labels.Count.
            var idx = i;
            var tap = new TapGestureRecognizer();
            // selected is fixed when the switch is built, so tapping the segment that was active
            // then does nothing.
            tap.Tapped += (_, _) => { if (idx != selected) pick(idx); };
            seg.GestureRecognizers.Add(tap);
            // Семантика нужна отдельно: TapGestureRecognizer даёт жест, но не роль кнопки.
            SemanticProperties.SetDescription(seg,
                active ? L.F("control.drag_ui.selected", describe, labels[i]) : describe + ": " + labels[i]);
            Grid.SetColumn(seg, i);
            g.Children.Add(seg);
        }
        return Ui.Card(g, Ui.Surface, Ui.Edge, radius: 22);
    }

    // Плитка: подпись мелким, значение крупнее.
    public static Border Metric(string caption, string value, string sub = null, bool warn = false)
    {
        var stack = new VerticalStackLayout { Spacing = 2 };
        stack.Add(new Label { Text = caption, TextColor = Ui.Muted, FontSize = 12 });
        stack.Add(new Label
        {
            Text = value, TextColor = warn ? AmberText : Ui.Ink, FontSize = 16,
            FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
        });
        // The sub line is added only when it is non-empty, so tiles without it stay two lines
        // tall.
        if (!string.IsNullOrEmpty(sub))
            stack.Add(new Label { Text = sub, TextColor = Ui.Muted, FontSize = 11, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 });
        // warn turns both the value text and the card edge amber.
        return Ui.Card(stack, Ui.Surface, warn ? AmberEdge : Ui.Edge, radius: 12, pad: new Thickness(12, 8));
    }

    // Две колонки плиток — чтобы под сегментом не было длинной колонки.
    public static Grid Grid2(params View[] cells)
    {
        var g = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        g.ColumnDefinitions.Add(new(GridLength.Star));
        g.ColumnDefinitions.Add(new(GridLength.Star));
        for (var i = 0; i < cells.Length; i++)
        {
            // A row is added at each even index. For example, 5 cells give three rows, with the
            // fifth cell alone in column 0 of row 2.
            if (i % 2 == 0) g.RowDefinitions.Add(new(GridLength.Auto));
            g.Add(cells[i], i % 2, i / 2);
        }
        return g;
    }

    // Крупная кнопка: повторные нажатия, пока идёт обработчик, игнорируются; сбой пишется в лог.
    public static Button Big(string text, bool primary, Func<Task> tap)
    {
        var b = new Button
        {
            Text = text, CornerRadius = 26, MinimumHeightRequest = 52, Padding = new Thickness(16, 8),
            LineBreakMode = LineBreakMode.WordWrap, FontSize = 16, FontAttributes = FontAttributes.Bold,
            BackgroundColor = primary ? Ui.Accent : Ui.Surface,
            TextColor = primary ? Ui.AccentDeep : Ui.Soft,
            BorderColor = primary ? Ui.Accent : Ui.Edge,
            BorderWidth = primary ? 0 : 1,
        };
        // busy is captured per button, so the guard blocks only this button's own repeat taps.
        var busy = false;
        b.Clicked += async (_, _) =>
        {
            // The handler returns to the caller at the first await. Without this flag, a second
            // tap during that await would start tap again.
            if (busy) return;
            busy = true;
            // Only the exception type name is logged, not its message. finally clears busy even
            // after a failure, so the button works again.
            try { await tap(); }
            catch (Exception ex) { AppLog.Warn("UI", "кнопка «" + text + "»: " + ex.GetType().Name, null); }
            finally { busy = false; }
        };
        return b;
    }

    // ── строка-диагностика ───────────────────────────────────────────────────────────────
    //
    // Иконка и цвет значения следуют за ok: true — «check», false — «close», null — «alert».
    public static Grid Check(bool? ok, string name, string value)
    {
        var g = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6), RowSpacing = 1, MinimumHeightRequest = 44 };
        g.ColumnDefinitions.Add(new(GridLength.Auto));
        g.ColumnDefinitions.Add(new(GridLength.Star));
        g.RowDefinitions.Add(new(GridLength.Auto));
        g.RowDefinitions.Add(new(GridLength.Auto));
        // The icon sits in column 0 and spans both rows, so it stays centred beside the name and
        // value.
        var icon = new LineIcon(ok == true ? "check" : ok == false ? "close" : "alert", ok == true ? Ui.Ok : ok == false ? Ui.Red : Ui.Amber, 18, 1.8)
        {
            VerticalOptions = LayoutOptions.Center,
        };
        g.Add(icon, 0);
        Grid.SetRowSpan(icon, 2);

        var nameHas = !string.IsNullOrWhiteSpace(name);
        // A blank name leaves row 0 of column 1 free for the value.
        if (nameHas)
            g.Add(new Label { Text = name, TextColor = Ui.Ink, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap }, 1);
        var val = new Label
        {
            Text = value,
            TextColor = ok == false ? RedText : ok == null ? AmberText : Ui.Soft,
            FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
        };
        g.Add(val, 1, nameHas ? 1 : 0);   // без имени значение не вторая строка — Auto у нетронутой RowDefinition схлопывался в ноль
        return g;
    }

    // Обновить иконку, цвет и текст одной строки — не пересобирая.
    public static void SetCheck(Grid row, bool? ok, string value)
    {
        var want = ok == true ? "check" : ok == false ? "close" : "alert";
        var tone = ok == true ? Ui.Ok : ok == false ? Ui.Red : Ui.Amber;
        // If the row holds no LineIcon, the icon step is skipped and only the label is updated.
        var icon = row.Children.OfType<LineIcon>().FirstOrDefault();
        // A rebuild happens only when the icon name changes. Name and tone both follow ok, so an
        // unchanged name already has the right colour.
        if (icon is not null && icon.IconName != want)
        {
            row.Remove(icon);
            var rebuilt = new LineIcon(want, tone, 18, 1.8) { VerticalOptions = LayoutOptions.Center };
            row.Add(rebuilt, 0);
            Grid.SetRowSpan(rebuilt, 2);
        }
        // Check adds the value label after the name label, so the last Label is the value even
        // when a name exists.
        var lab = row.Children.OfType<Label>().LastOrDefault();
        if (lab is not null)
        {
            // The text is assigned only when it changes, while the colour is reapplied on every
            // call.
            if (lab.Text != value) lab.Text = value;
            lab.TextColor = ok == false ? RedText : ok == null ? AmberText : Ui.Soft;
        }
    }

    // Одна карточка на группу строк, между строками — тонкий разделитель.
    public static Border Rows(params View[] rows)
    {
        var stack = new VerticalStackLayout { Spacing = 0 };
        for (var i = 0; i < rows.Length; i++)
        {
            // Separators go only between rows: three rows get two hairlines, and no rows give an
            // empty card.
            if (i > 0) stack.Add(new BoxView { HeightRequest = 1, Color = Ui.Hairline });
            stack.Add(rows[i]);
        }
        return Ui.Card(stack, Ui.Surface, Ui.Edge, radius: 16, pad: new Thickness(14, 2));
    }

    /// <summary>
    /// Records gets the green set with Ui.AccentText as ink, TrainingOnly gets the amber set, and
    /// any other verdict gets the red set.
    /// </summary>
    public static (Color bg, Color edge, Color chip, Color ink) VerdictColors(PhoneVerdict v) => v switch
    {
        PhoneVerdict.Records => (GreenBg, GreenEdge, GreenChip, Ui.AccentText),
        PhoneVerdict.TrainingOnly => (AmberBg, AmberEdge, AmberChip, AmberText),
        _ => (RedBg, RedEdge, RedChip, RedText),
    };
}
