/*
 * Paints a ride gauge with a ring of dotted ticks from -45 to 225 degrees, a hatched PWM sweep in
 * the outer band, speed segments inside that light up, amber marks for the ride maxima, and the
 * current speed in the center. Angles, sweep length, tone and segments come from RideDial, and P
 * places everything around the center. Colors follow UiTheme.P, and the translucent dim and dot
 * colors are cached per palette.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Controls;

internal sealed class RideDialDrawable : IDrawable
{
    public double Speed;
    public double Pwm;
    public double MaxSpeed;
    public double MaxPwm;
    public bool HasData;
    /// <summary>
    /// Horizontal space in dp kept clear on each side of the dial. A value of 0 leaves the radius
    /// at its default.
    /// </summary>
    public float SideReserve;
    static UiPalette? _alphaFor;
    private static Color _dim = Colors.Transparent;
    private static Color _dots = Colors.Transparent;
    internal static Color Calm => Ui.OkDeep;
    internal static Color Warn => Ui.Amber;
    internal static Color Hot => Ui.Danger;
    internal static Color Lit => UiTheme.P.Key == "black" ? Ui.Accent : Ui.Ok;
    /// <summary>
    /// Recomputes the translucent colors only when UiTheme.P is a different palette object from
    /// last time, so a theme switch is picked up on the next Dim or Dots read.
    /// </summary>
    private static void AlphaColors()
    {
        var p = UiTheme.P;
        if (ReferenceEquals(p, _alphaFor)) return;
        _dim = Ui.OkDeep.WithAlpha(0.125f); _dots = Ui.OkText.WithAlpha(0.35f);
        if (p.Key == "black") _dim = Ui.EdgeSoft; else if (p.IsLight) _dim = Ui.Edge;
        _alphaFor = p;
    }
    internal static Color Dim
    {
        get
        {
            AlphaColors();
            return _dim;
        }
    }
    internal static Color Dots
    {
        get
        {
            AlphaColors();
            return _dots;
        }
    }
    internal static Color Mark => Ui.AmberText; internal static Color Ink => Ui.Ink; internal static Color Muted => Ui.Ink;

    public static Color ToneColor(PwmTone t) => t == PwmTone.Warn ? Warn : t == PwmTone.Hot ? Hot : Calm;

    public void Draw(ICanvas c, RectF rect)
    {
        if (rect.Width < 60 || rect.Height < 60) return;
        float cx = rect.Center.X, cy = rect.Top + rect.Height * 0.52f;
        float r = Math.Min(rect.Width, rect.Height) * 0.42f;
        // With a reservation, the radius is capped so that 1.3 radii fit in half the width minus
        // the reserve, but it never drops below 40. For example, width 400 with reserve 80 gives
        // (200-80)/1.3 ≈ 92.
        if (SideReserve > 0) r = Math.Min(r, Math.Max(40, (rect.Width / 2 - SideReserve) / 1.3f));
        float rOuter = r, rSweep = r * 0.89f, rSeg = r * 0.75f, segW = r * 0.11f;
        c.StrokeLineCap = LineCap.Butt;
        if (UiTheme.P.IsLight)
        {
            c.FillColor = Ui.BgSunken; c.FillCircle(cx, cy, r * 1.06f);
            c.StrokeColor = Ui.Edge; c.StrokeSize = 1.5f; c.DrawCircle(cx, cy, r * 1.06f);
            c.StrokeColor = Ui.Accent; c.StrokeSize = 2f; c.DrawCircle(cx, cy, r * 1.02f);
        }
        else if (UiTheme.P.Key == "black")
        {
            c.FillColor = Ui.SurfaceDeep; c.FillCircle(cx, cy, r * 1.06f);
            c.StrokeColor = Ui.Accent; c.StrokeSize = 2f; c.DrawCircle(cx, cy, r * 1.03f);
        }
        c.StrokeColor = Dots;
        c.StrokeSize = 1.5f;
        // Background ticks are placed every 4 degrees from -45 up to 223. Each is a 1.2-degree arc
        // midway between the sweep band's inner and outer radius.
        for (double d = -45; d <= 225; d += 4) Chord(c, cx, cy, (rSweep + r) / 2, d, d + 1.2);
        double sw = HasData ? RideDial.PwmSweep(Pwm) : 0;
        Color pc = ToneColor(RideDial.Tone(Pwm));
        // >0.5: a smaller sweep would lay down only a single bare tick.
        if (sw > 0.5)
        {
            c.StrokeColor = pc;
            c.StrokeSize = 1.2f;
            // Slanted hatch strokes every 2.2 degrees run from the inner radius at d to the outer
            // radius 3 degrees on. Stopping 1.5 short keeps the last tip within 1.5 degrees past
            // the sweep end.
            for (double d = RideDial.StartPwmDeg; d <= RideDial.StartPwmDeg + sw - 1.5; d += 2.2) Line(c, cx, cy, d, rSweep, d + 3, r);
            Chord(c, cx, cy, r, RideDial.StartPwmDeg, RideDial.StartPwmDeg + sw);
            Chord(c, cx, cy, rSweep, RideDial.StartPwmDeg, RideDial.StartPwmDeg + sw);
            Radial(c, cx, cy, RideDial.StartPwmDeg + sw, rSweep, r);
            Label(c, cx, cy, r + r * 0.10f, RideDial.PwmAngle(Pwm), $"{Pwm:0}%", pc, r * 0.10f);
        }
        c.StrokeSize = segW;
        // Segments are requested for speed 0 when there is no data. Lit segments take the theme's
        // lit color and the rest take the dim one.
        foreach (var s in RideDial.SpeedSegments(HasData ? Speed : 0))
        {
            c.StrokeColor = s.Lit ? Lit : Dim;
            Chord(c, cx, cy, rSeg, s.CenterDeg + s.WidthDeg / 2, s.CenterDeg - s.WidthDeg / 2);
        }
        if (HasData)
        {
            c.StrokeColor = Mark;
            c.StrokeSize = 3;
            if (MaxSpeed >= 1)
            {
                double ma = RideDial.SpeedAngle(MaxSpeed);
                Radial(c, cx, cy, ma, rSeg - segW, rSeg + segW);
                Label(c, cx, cy, rSeg - segW * 1.9f, ma, $"{MaxSpeed:0}", Mark, r * 0.10f);
            }
            if (MaxPwm >= 1)
            {
                double ma = RideDial.PwmAngle(MaxPwm);
                Radial(c, cx, cy, ma, rSweep - r * 0.05f, rOuter + r * 0.05f);
                // The max PWM figure is left out when it is within 6 points of the live PWM, whose
                // label sits just inside it at nearly the same angle.
                if (MaxPwm - Pwm >= 6) Label(c, cx, cy, rOuter + r * 0.20f, ma, $"{MaxPwm:0}%", Mark, r * 0.10f);
            }
        }
        bool mphDial = L.Units == UnitSystem.Imperial;
        // Speed is shown as a magnitude, so negative values read the same as positive ones.
        // Imperial users get it converted through the distance unit rule.
        double shownSpeed = mphDial ? UnitsRule.ToUser(UnitKind.Distance, Math.Abs(Speed), L.Units) : Math.Abs(Speed);
        c.FontColor = Ink;
        c.FontSize = r * 0.46f;
        c.DrawString(HasData ? $"{shownSpeed:0}" : "—", cx - r, cy - r * 0.30f, r * 2, r * 0.55f, HorizontalAlignment.Center, VerticalAlignment.Center);
        c.FontColor = Muted;
        c.FontSize = r * 0.11f;
        c.DrawString(L.T(mphDial ? "unit.mph" : "unit.kmh"), cx - r, cy + r * 0.26f, r * 2, r * 0.16f, HorizontalAlignment.Center, VerticalAlignment.Center);
        c.DrawString(L.T("control.ride_dial.speed"), cx - r, cy + r * 0.98f, r * 0.9f, r * 0.16f, HorizontalAlignment.Left, VerticalAlignment.Center);
        c.DrawString(L.T("control.ride_dial.pwm"), cx + r * 0.10f, cy + r * 0.98f, r * 0.9f, r * 0.16f, HorizontalAlignment.Right, VerticalAlignment.Center);
    }

    /// <summary>
    /// Degrees run counterclockwise from the right. The sine is subtracted because screen y grows
    /// downward, so 90 degrees points up.
    /// </summary>
    static PointF P(float cx, float cy, float r, double deg) =>
        new((float)(cx + Math.Cos(deg * Math.PI / 180) * r), (float)(cy - Math.Sin(deg * Math.PI / 180) * r));

    internal static void Chord(ICanvas c, float cx, float cy, float r, double d0, double d1)
    {
        // Approximates the arc with straight lines about every 3 degrees, with at least two: a
        // 1.2-degree tick gets 2 segments and a 90-degree arc gets 30.
        int steps = Math.Max(2, (int)(Math.Abs(d1 - d0) / 3));
        var prev = P(cx, cy, r, d0);
        for (int i = 1; i <= steps; i++)
        {
            var p = P(cx, cy, r, d0 + (d1 - d0) * i / steps);
            c.DrawLine(prev, p);
            prev = p;
        }
    }

    private static void Radial(ICanvas c, float cx, float cy, double deg, float r1, float r2) =>
        c.DrawLine(P(cx, cy, r1, deg), P(cx, cy, r2, deg));

    private static void Line(ICanvas c, float cx, float cy, double d1, float r1, double d2, float r2) =>
        c.DrawLine(P(cx, cy, r1, d1), P(cx, cy, r2, d2));

    private static void Label(ICanvas c, float cx, float cy, float r, double deg, string text, Color col, float size)
    {
        var p = P(cx, cy, r, deg);
        c.FontColor = col;
        c.FontSize = size;
        c.DrawString(text, p.X - size * 2.5f, p.Y - size * 0.7f, size * 5, size * 1.4f, HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}
