/*
 * Rebuilds a layout's children as rounded chips, one per value, styled from isOn and labelled by
 * text. Fill handles a single choice and skips taps on the chip that is already selected.
 * FillToggles passes every tap on. Neither restyles a chip after a tap, so the host calls the
 * method again with the new state to redraw.
 */
using System;
using System.Collections.Generic;
using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

// Small pill-shaped choices for a layout host: either one selected chip among many,
// or a set of chips that each toggle on and off.
namespace EucAppProject.Mobile.Controls;

public static class Chips
{
    // Single choice: tapping a chip reports it, the host decides what selection means.
    public static void Fill<T>(this Layout host, IEnumerable<T> values, Func<T, bool> isOn,
                               Func<T, string> text, string describe, Action<T> pick)
    {
        // Clearing first means a repeat call replaces the chips instead of appending to them.
        host.Children.Clear();
        foreach (var v in values)
        {
            // Read once, for styling and the description; the tap handler reads isOn again.
            var on = isOn(v);
            Border b = new()
            {
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                StrokeThickness = 1, Stroke = new SolidColorBrush(on ? Ui.Accent : Ui.Edge),
                BackgroundColor = on ? Ui.Accent : Ui.SurfaceDeep,
                Padding = new Thickness(14, 0), HeightRequest = 40, Margin = new Thickness(0, 0, 8, 8),
                Content = new Label
                {
                    Text = text(v), TextColor = on ? Ui.AccentDeep : Ui.Body, FontSize = 15,
                    FontAttributes = on ? FontAttributes.Bold : FontAttributes.None,
                    VerticalOptions = LayoutOptions.Center,
                },
            };
            var value = v;
            TapGestureRecognizer t = new();
            // isOn is checked when the tap happens, so tapping the selected chip calls nothing,
            // even if the chip was drawn before the selection changed.
            t.Tapped += (_, _) => { if (!isOn(value)) pick(value); };
            b.GestureRecognizers.Add(t);
            // A selected chip gets the localized selected phrasing. An unselected one is describe
            // and the text joined by a space, so "Size" and "Large" give "Size Large".
            SemanticProperties.SetDescription(b, on
                ? L.F("control.chip.selected", describe, text(v))
                : describe + " " + text(v));
            host.Children.Add(b);
        }
    }

    // Many choices, each with an on/off state of its own.
    // Announces "on"/"off" so VoiceOver doesn't have to infer it from the colour.
    public static void FillToggles<T>(Layout host, IEnumerable<T> values, Func<T, bool> isOn,
                                      Func<T, string> text, string describe, Action<T> toggle)
    {
        // Same clearing as Fill, so every call redraws the whole set.
        host.Children.Clear();
        foreach (var v in values)
        {
            var on = isOn(v);
            Border b = new()
            {
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                StrokeThickness = 1, Stroke = new SolidColorBrush(on ? Ui.Accent : Ui.Edge),
                BackgroundColor = on ? Ui.Accent : Ui.SurfaceDeep,
                Padding = new Thickness(12, 0), HeightRequest = 36, Margin = new Thickness(0, 0, 6, 6),
                Content = new Label
                {
                    Text = text(v), TextColor = on ? Ui.AccentDeep : Ui.Body, FontSize = 14,
                    FontAttributes = on ? FontAttributes.Bold : FontAttributes.None,
                    VerticalOptions = LayoutOptions.Center,
                },
            };
            var value = v;
            TapGestureRecognizer t = new();
            // Every tap calls toggle whatever the chip's state; flipping the state and redrawing
            // fall to the caller.
            t.Tapped += (_, _) => toggle(value);
            b.GestureRecognizers.Add(t);
            SemanticProperties.SetDescription(b,
                on ? L.F("control.chip.on", describe, text(v)) : L.F("control.chip.off", describe, text(v)));
            host.Children.Add(b);
        }
    }
}
