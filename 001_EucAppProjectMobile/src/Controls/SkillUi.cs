/*
 * Builds reusable MAUI views for skill screens: a proportional progress bar, a row of tappable
 * selection chips and a criterion panel with title, rounded score, bar and note. Criterion takes
 * its colour from Ink and passes it to Bar, so the score text and the bar fill match. Visible and
 * spoken text comes from the L helpers, and each chip and panel gets a semantic description for
 * screen readers.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Controls;

/// <summary>Общие блоки навыка: бар, выбор, критерий.</summary>
public static class SkillUi
{
    public static Color Orange => Ui.Orange;

    /// <summary>
    /// Criteria 1, 3, 4 and 5 get their own colours; 2 and any other number fall back to Ui.Accent.
    /// </summary>
    public static Color Ink(int k) => k switch
    {
        1 => Ui.Amber,
        3 => Ui.Sky,
        4 => Ui.Violet,
        5 => Orange,
        _ => Ui.Accent,
    };

    public static View Bar(double? value, Color color, double height = 8)
    {
        // Null counts as 0 only for layout, and values outside 0–100 are clamped, so 130 draws
        // full and -5 draws empty.
        var v = Math.Clamp(value ?? 0, 0, 100);
        var track = new Grid { HeightRequest = height, ColumnSpacing = 0, InputTransparent = true };
        // The two star columns split the width v : 100-v, so 30 gives 30* and 70*. The 0.001 floor
        // keeps both weights positive when v is 0 or 100.
        track.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(v, 0.001), GridUnitType.Star)));
        track.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(100 - v, 0.001), GridUnitType.Star)));
        var rail = new Border { BackgroundColor = Ui.Edge, StrokeThickness = 0, StrokeShape = Ui.Round(height / 2) };
        // The rail spans both columns as the background, while the fill sits only in column 0.
        Grid.SetColumnSpan(rail, 2);
        track.Add(rail, 0, 0);
        // A null value shows the bare rail, which marks missing data apart from a real score. A
        // score of 0 also draws no fill.
        if (value != null)
        {
            if (v > 0) track.Add(new Border { BackgroundColor = color, StrokeThickness = 0, StrokeShape = Ui.Round(height / 2) }, 0, 0);
        }
        return track;
    }

    public static Grid Chips(IReadOnlyList<string> titles, int selected, Action<int> pick)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        for (var i = 0; i < titles.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // idx copies the shared loop variable, so each tap reports its own index. A selected
            // index outside the list highlights no chip.
            var idx = i; var on = i == selected;
            var c = new Border
            {
                BackgroundColor = on ? Ui.AccentDeep : Ui.Surface,
                Stroke = on ? Ui.Accent.WithAlpha(0.6f) : Colors.Transparent,
                StrokeThickness = 1,
                StrokeShape = Ui.Round(14),
                Padding = new Thickness(6, 8),
                MinimumHeightRequest = 44,
                Content = new Label
                {
                    Text = titles[i],
                    TextColor = on ? Ui.AccentText : Ui.Muted,
                    FontSize = 14,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    InputTransparent = true,
                },
            };
            // The highlight is fixed when the chips are built, so showing a new selection takes a
            // fresh Chips call.
            Ui.Tap(c, () => { pick(idx); return Task.CompletedTask; }, "навык: " + titles[i]);
            SemanticProperties.SetDescription(c, on ? L.F("control.skill_ui.selected", titles[i]) : titles[i]);
            grid.Add(c, i, 0);
        }
        return grid;
    }

    public static Label Text(string text, double size, Color color, bool bold = false) =>
        new() { Text = text, FontSize = size, TextColor = color, LineBreakMode = LineBreakMode.WordWrap, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None };

    /// <summary>Критерий: заголовок + значение, бар, пояснение.</summary>
    public static View Criterion(int k, double? value, string note, string? right = null)
    {
        var ink = Ink(k);
        var panel = new VerticalStackLayout { Spacing = 6 };
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        head.Add(Text(SkillRules.Name(k, L.Book), 15, Ui.Ink), 0, 0);
        head.Add(new Label
        {
            Text = right ?? (value is double v ? Math.Round(v).ToString(CultureInfo.InvariantCulture) : "—"),
            TextColor = value == null ? Ui.Muted : ink, FontSize = 16,
            FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
        }, 1, 0);
        panel.Add(head);
        panel.Add(Bar(value, ink, 8));
        // An empty note adds no label but still goes into the description below.
        if (note.Length > 0) panel.Add(Text(note, 12, Ui.Muted));
        SemanticProperties.SetDescription(panel, L.F("control.skill_ui.desc",
            SkillRules.Name(k, L.Book), value is double d ? L.F("control.skill_ui.of_100", Math.Round(d)) : L.T("control.skill_ui.no_data"), note));
        return panel;
    }
}
