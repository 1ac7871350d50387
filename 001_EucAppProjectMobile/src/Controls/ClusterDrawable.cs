using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// The custom metric cluster: three separate gauges (PWM, battery, temperature) around the big speed, with the
/// spent-energy readout below. All the numbers and geometry come from a pure rule (ClusterGauge); this only
/// paints them. Each gauge arc is drawn in many short chords, filled progressively to its value, with its value
/// label sitting on the arc end, rotated to the arc.
/// The bottom distance bar is the projected-range metre: a filled track accruing with distance travelled, a
/// dashed line where a start figure is known, and labels on the left and right.
/// </summary>
internal sealed class ClusterDrawable : IDrawable {
    public SvState? State;
    public WheelTrip? Trip;
    public RangeEstimate? Range;
    public bool HasData;

    const int Segs = 40;
    const double GapFraction = 0.3;

    static Color Calm => Ui.OkDeep;           // below the PWM warn line
    static Color Warn => Ui.Amber;
    static Color Danger => Ui.Danger;
    static Color Batt => Ui.Amber;
    static Color BattText => Ui.AmberText;
    static Color Temp => Ui.Violet;           // the temperature gauge
    static Color Track => Ui.EdgeSoft;
    static Color Muted => Ui.Muted;
    static Color Ink => Ui.Ink;
    static Color MarkC => Ui.AmberText;

    static Color PwmColor(double frac) => frac >= 0.9 ? Danger : frac >= 0.8 ? Warn : Calm;
    // The value labels use the cluster's vivid theme tokens.
    static Color PwmTextColor(double frac) => frac >= 0.9 ? Ui.Red : frac >= 0.8 ? Ui.AmberText : Ui.OkText;

    public void Draw(ICanvas c, RectF rect) {
        // Below 40 px in either direction there is no room for the gauges, speed and bar together,
        // so nothing is painted.
        if (rect.Width < 40 || rect.Height < 40) return;

        var layout = ClusterGauge.Layout(rect.Width, rect.Height);
        float barH = (float)layout.BarH, barTop = rect.Top + (float)layout.BarTop;
        float cx = rect.Left + (float)layout.Cx, cy = rect.Top + (float)layout.Cy;
        float R = (float)layout.R;
        // A radius under 12 px would leave the arcs, whose stroke is at least 4 px, overlapping
        // the centre text.
        if (R < 12) return;

        c.StrokeLineCap = LineCap.Butt;

        foreach (var arc in ClusterGauge.Arcs(State, Trip)) {
            float radius = R * (float)arc.RadiusFraction;
            float width = MathF.Max(4, R * (float)arc.WidthFraction);
            // The PWM gauge is recognised purely by its geometry (start 180°, sweep 180°), so
            // changing its arc in ClusterGauge also changes its colouring here.
            bool isPwm = Math.Abs(arc.StartDeg - 180) < 0.001 && Math.Abs(arc.SweepDeg - 180) < 0.001;
            // Of the other arcs, a positive sweep is drawn as battery and a negative sweep as
            // temperature.
            Color flat = isPwm ? Calm : arc.SweepDeg > 0 ? Batt : Temp;

            DrawArc(c, cx, cy, radius, width, arc, isPwm, flat);

            // The max marker is skipped under 0.5 % so an unused maximum doesn't leave a stray
            // tick at the arc start.
            if (arc.ShowMax && arc.MaxPercent > 0.5) {
                double ma = ClusterGauge.MaxAngle(arc);
                c.StrokeColor = MarkC; c.StrokeSize = 2.4f;
                Radial(c, cx, cy, ma, radius - width * 0.75f, radius + width * 0.75f);
            }
        }

        DrawTips(c, cx, cy, R);
        DrawCentre(c, cx, cy, R);
        DrawSpent(c, rect, barTop, R);
        DrawBar(c, rect, barTop, barH);
    }

    void DrawArc(ICanvas c, float cx, float cy, float r, float w, GaugeArc a, bool isPwm, Color flat) {
        // Angles run counter-clockwise in degrees with y flipped, so a positive sweep moves
        // clockwise on screen as i grows.
        double span = a.SweepDeg / Segs;
        for (int i = 0; i < Segs; i++) {
            double fa = i / (double)Segs;
            // A segment lights when its starting fraction is within the percent, so at 0 % the
            // first segment is still lit; with no data every segment stays track-coloured.
            bool lit = HasData && fa * 100 <= a.Percent;
            // PWM segments take their colour from their own position, giving a ramp along the arc
            // rather than one colour for the current value.
            c.StrokeColor = lit ? (isPwm ? PwmColor(fa) : flat) : Track;
            c.StrokeSize = w;
            double d0 = a.StartDeg - i * span;
            // Each of the 40 segments covers 70 % of its slot and leaves 30 % as a gap; with a
            // 180° sweep that is 3.15° drawn and 1.35° blank.
            double d1 = d0 - span * (1 - GapFraction);
            Chord(c, cx, cy, r, d0, d1);
        }
    }

    /// <summary>
    /// The chord is split into three straight pieces so a wide segment follows the curve instead of
    /// cutting across it.
    /// </summary>
    static void Chord(ICanvas c, float cx, float cy, float r, double d0, double d1) {
        float lastX = 0, lastY = 0;
        const int sub = 3;
        for (int s = 0; s <= sub; s++) {
            double a = (d0 + (d1 - d0) * s / sub) * Math.PI / 180.0;
            float x = cx + (float)Math.Cos(a) * r, y = cy - (float)Math.Sin(a) * r;
            if (s > 0) c.DrawLine(lastX, lastY, x, y);
            lastX = x; lastY = y;
        }
    }

    static void Radial(ICanvas c, float cx, float cy, double deg, float r1, float r2) {
        double a = deg * Math.PI / 180.0;
        c.DrawLine(cx + (float)Math.Cos(a) * r1, cy - (float)Math.Sin(a) * r1,
                   cx + (float)Math.Cos(a) * r2, cy - (float)Math.Sin(a) * r2);
    }

    /// <summary>
    /// Each gauge's value sits on the end of its arc, tinted in the colour of that gauge. PWM % follows the
    /// colour ramp of its own fill.
    /// </summary>
    void DrawTips(ICanvas c, float cx, float cy, float R) {
        if (!HasData || State == null) return;

        // The value sits on the arc end, rotated to the arc, as plain rotated text.
        var arcs = ClusterGauge.Arcs(State, Trip);
        // The order of the values and colours has to match the order ClusterGauge.Arcs returns:
        // PWM, battery, temperature.
        string[] values = { $"{State.PwmPercent:0} %", State.BatteryKnown ? $"{State.BatteryPercent:0} %" : "— %", $"{State.TempC:0} °C" };
        Color[] colors = { PwmTextColor(State.PwmPercent / 100), BattText, Temp };
        for (int i = 0; i < arcs.Count && i < values.Length; i++) {
            var a = arcs[i];
            double angle = ClusterGauge.TipAngle(a);
            var (tipX, tipY) = ClusterGauge.TipPoint(cx, cy, R, a);
            float px = (float)tipX, py = (float)tipY;
            float w = MathF.Max(9, R * 0.1f);
            c.SaveState();
            c.Translate(px, py);
            // Device angles are counter-clockwise and the canvas rotates clockwise, so the sign is
            // flipped.
            c.Rotate((float)(-ClusterGauge.LabelRotation(angle))); // device CCW deg ↔ MAUI canvas CW deg
            c.FontColor = colors[i]; c.FontSize = w;
            // The text box is a fixed 80 px wide, centred on the tip point, so longer labels are
            // clipped.
            c.DrawString(values[i], -40, -w * 0.7f, 80, w * 1.4f,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            c.RestoreState();
        }
    }

    void DrawCentre(ICanvas c, float cx, float cy, float R) {
        float speedSize = R * 0.46f;
        // The centre speed is displayed in the user's unit: km/h (metric) or mph (imperial).
        string sp = HasData && State != null ? Math.Abs(State.SpeedKmh).ToString("0") : "—";
        bool imperial = L.Units == EucAppProject.Shared.UnitSystem.Imperial;
        if (imperial && HasData && State != null)
            sp = EucAppProject.Shared.UnitsRule.ToUser(EucAppProject.Shared.UnitKind.Speed, Math.Abs(State.SpeedKmh), L.Units).ToString("0");
        c.FontColor = Ui.Ink; c.FontSize = speedSize;
        c.DrawString(sp, cx - R, cy - speedSize * 0.62f, R * 2, speedSize * 1.24f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        c.FontColor = Muted; c.FontSize = MathF.Max(8, speedSize * 0.30f);
        c.DrawString(L.T(imperial ? "unit.mph" : "unit.kmh"), cx - R, cy + speedSize * 0.62f, R * 2, speedSize * 0.5f,
            HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        if (Trip != null && Trip.MaxSpeedKmh > 0.5) {
            c.FontSize = MathF.Max(8, speedSize * 0.26f);
            // The max speed is always shown in km/h, even when the centre reads mph.
            c.DrawString(L.F("control.gauge.max", Trip.MaxSpeedKmh.ToString("0", L.NumCulture)),
                cx - R, cy + speedSize * 1.02f, R * 2, speedSize * 0.5f,
                HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        }
    }

    void DrawSpent(ICanvas c, RectF rect, float barTop, float R) {
        // Wh needs current × voltage; when the live read carries no pack voltage the Wh isn't computable
        // (WattHours is 0 there), so the spent block is hidden entirely rather than showing a stale zero line.
        if (Trip == null || Trip.WattHours < 1) return;
        // Hide the Wh too when the pack voltage is unknown, so the spent block doesn't read as live data.
        if (State != null && !State.PackVoltsKnown) return;
        float small = MathF.Max(9, R * 0.1f);
        // The two text lines stack upward from the bar top, so their placement follows the bar's
        // position.
        float cy = barTop - small * 1.1f;
        float big = cy - small * 1.25f;
        c.FontColor = BattText; c.FontSize = small;
        c.DrawString(L.F("control.gauge.wh", Trip.WattHours.ToString("0", L.NumCulture)),
            rect.Left + 6, big, rect.Width * 0.4f, small * 1.4f, HorizontalAlignment.Left, VerticalAlignment.Center,
            TextFlow.ClipBounds, 0);
        c.FontColor = Muted; c.FontSize = small * 0.8f;
        c.DrawString(L.T("control.gauge.spent"), rect.Left + 6, cy, rect.Width * 0.4f, small * 1.2f, HorizontalAlignment.Left,
            VerticalAlignment.Center, TextFlow.ClipBounds, 0);
    }

    /// <summary>
    /// The bottom projected-range metre: a filled track accruing with distance travelled — filled cells over the
    /// distance so far, from empty — a dashed tick where a start figure is known, the start label bottom-LEFT and
    /// the estimated-end label bottom-RIGHT, taken from the range estimate.
    /// </summary>
    void DrawBar(ICanvas c, RectF rect, float y, float h) {
        var r = Range;
        float pad = rect.Width * 0.07f;
        float x0 = rect.Left + pad, width = rect.Width - pad * 2;
        if (width < 20) return;

        double done = r?.DoneFraction ?? 0;
        int cells = 46;
        float cw = width / cells;
        c.StrokeLineCap = LineCap.Butt;
        for (int i = 0; i < cells; i++) {
            // Cells light only when an estimate exists; a DoneFraction of 0 with an estimate still
            // lights the first cell because of the <=.
            bool on = (i / (double)cells) <= done && (r?.HasEstimate ?? false);
            c.FillColor = on ? Calm : Track;
            c.FillRoundedRectangle(x0 + i * cw, y, cw * 0.72f, h, 1.5f);
        }
        if (r?.ShowStartMark == true) {
            float sx = x0 + width * (float)r.StartFraction;
            c.StrokeColor = Batt; c.StrokeSize = 2f;
            c.StrokeDashPattern = new float[] { 3, 3 };
            c.DrawLine(sx, y - 3, sx, y + h + 3);
            // The dash pattern is reset so later strokes in this frame aren't dashed.
            c.StrokeDashPattern = null;
        }

        float fs = MathF.Max(9, h * 0.95f);
        c.FontSize = fs;
        c.FontColor = Ui.OkText;
        // Without a range estimate, the left label falls back to zero distance and the right label
        // reads as counting.
        c.DrawString(r?.LeftLabel ?? UnitText.KmLong(0, L.Unit("0", "unit.km")), x0, y + h + 2, width * 0.5f, fs * 1.5f,
            HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
        c.FontColor = Muted;
        c.DrawString(r?.RightLabel ?? L.T("control.gauge.counting"), x0 + width * 0.5f, y + h + 2, width * 0.5f, fs * 1.5f,
            HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
    }
}
