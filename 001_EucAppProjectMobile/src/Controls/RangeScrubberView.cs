using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;

namespace EucAppProject.Mobile.Controls;

/// <summary>The power-curve Zoom scrubber: a time strip showing a coarse send-power curve in the
/// background with a Zoom range window drawn on it. One finger on the BODY DRAGS the window (recenter);
/// one finger near an EDGE HANDLE resizes it. Every move raises <see cref="ZoomChanged"/>.</summary>
public sealed class RangeScrubberView : GraphicsView
{
    /// <summary>Horizontal distance in dp within which a touch grabs an edge handle instead of the body.</summary>
    public const double HandleReach = 24;

    /// <summary>Raised on every drag step with the new (from, to) window as fractions of the ride.</summary>
    public event Action<double, double>? ZoomChanged;

    private readonly D _d = new();

    public RangeScrubberView()
    {
        Drawable = _d;
        HeightRequest = 50;
        BackgroundColor = Colors.Transparent;
        // Each gesture starts from the first touch only; a second finger never changes which part
        // was grabbed.
        StartInteraction += (_, e) => Begin(e.Touches);
        DragInteraction += (_, e) => Move(e.Touches);
        // Ending or cancelling the gesture drops the grab, so a later Drag event with no Start
        // moves nothing.
        EndInteraction += (_, _) => _grab = Grab.None;
        CancelInteraction += (_, _) => _grab = Grab.None;
    }

    /// <summary>Binding data — the whole-ride power curve, the ride's real curve range (min/max over
    /// the full curve) and the current Zoom window as fractions of the ride.</summary>
    public void Update(double[] overview, double min, double max, double from, double to)
    {
        // A null curve is stored as empty so the drawable never has to null-check it.
        _d.Overview = overview ?? [];
        _d.Min = min;
        _d.Max = max;
        _d.From = from;
        _d.To = to;
        Invalidate();
    }

    /// <summary>
    /// Smallest window width, as a fraction of the ride: 0.04 keeps at least 4% of the trip in
    /// view, so a 30-minute ride never zooms below 72 seconds.
    /// </summary>
    private const double MinSpan = 0.04;

    private Grab _grab;
    private double _x0, _from0, _to0;

    /// <summary>
    /// Chooses what the finger grabbed and snapshots the window so every later Move measures from
    /// the gesture's start, not from the last frame.
    /// </summary>
    private void Begin(PointF[] pts)
    {
        if (pts.Length == 0 || Width <= 0) return;
        float x = pts[0].X;
        double lx = _d.From * Width, rx = _d.To * Width;
        double dl = Math.Abs(x - lx), dr = Math.Abs(x - rx);
        _x0 = x; _from0 = _d.From; _to0 = _d.To;
        // A handle wins over the body when both are in reach, and the nearer edge wins a tie on a
        // narrow window. With Width 300 and From 0.5, a touch at x 140 is 10 dp from the left edge
        // and takes the left handle.
        if (Math.Min(dl, dr) <= HandleReach) _grab = dl <= dr ? Grab.Left : Grab.Right;
        else if (x >= lx && x <= rx && (_to0 - _from0) < 0.99) _grab = Grab.Pan;
        else _grab = Grab.None;
    }

    /// <summary>
    /// Turns finger travel into a new window: the delta is a fraction of the view width, so a 30 dp
    /// move on a 300 dp strip shifts an edge by 0.1.
    /// </summary>
    private void Move(PointF[] pts)
    {
        if (_grab == Grab.None || pts.Length == 0 || Width <= 0) return;
        double d = (pts[0].X - _x0) / Width;
        double from = _from0, to = _to0;
        // An edge drag that would squeeze the window below MinSpan is pinned at MinSpan from the
        // other edge, so the edges can never cross.
        if (_grab == Grab.Left) { from = _from0 + d; if (to - from < MinSpan) from = to - MinSpan; }
        else if (_grab == Grab.Right) { to = _to0 + d; if (to - from < MinSpan) to = from + MinSpan; }
        else { double span = _to0 - _from0; from = _from0 + d; to = from + span; }
        (from, to) = ParamChartRule.ClampZoom(from, to, MinSpan);
        // Draw the new window locally from the touch so the band tracks the finger every frame,
        // then report it.
        _d.From = from; _d.To = to;
        // Redraw comes before the event so the band follows the finger even if a handler is slow
        // or throws.
        Invalidate();
        ZoomChanged?.Invoke(from, to);
    }

    private sealed class D : IDrawable
    {
        const float R = 10, HandleW = 7f, Pad = 6;
        public double[] Overview = [];
        public double Min;
        public double Max = 1;
        public double From, To = 1;

        public void Draw(ICanvas c, RectF rect)
        {
            // Below 20 dp wide or R tall the rounded strip can't be drawn, so nothing is drawn.
            if (rect.Width < 20 || rect.Height < R) return;
            var bg = new RectF(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
            c.FillColor = Ui.BgSunken;
            c.FillRoundedRectangle(bg, R);
            float w = bg.Width, h = bg.Height;
            // NaN bounds fall back to the full ride and both are clamped to [0,1], so bad binding
            // data still draws a sane band.
            double df = Math.Clamp(double.IsNaN(From) ? 0 : From, 0, 1), dt = Math.Clamp(double.IsNaN(To) ? 1 : To, 0, 1);
            if (dt < df) (df, dt) = (dt, df);
            // A window within 0.4% of either end counts as touching it, so the band takes the
            // strip's rounded corner there instead of a square edge poking past the curve.
            bool rf = df <= 0.004, rt = dt >= 0.996;
            float fx = bg.X + (float)df * w, tx = bg.X + (float)dt * w;

            // The whole-ride curve, always visible; full ink over everything the Zoom window covers.
            c.StrokeLineJoin = LineJoin.Round;
            c.StrokeLineCap = LineCap.Round;
            c.StrokeColor = Ui.Muted.WithAlpha(0.55f); c.StrokeSize = 1.5f;
            // The muted curve covers the full ride first; the accent pass over the window then
            // redraws the same points on top.
            Curve(c, bg, null, null, Ui.Muted.WithAlpha(0.55f));
            c.FillColor = Ui.Accent.WithAlpha(0.14f);
            c.FillRoundedRectangle(fx, bg.Y, Math.Max(1, tx - fx), h, rf ? R : 0, rt ? R : 0, rf ? R : 0, rt ? R : 0);
            c.StrokeColor = Ui.Accent; c.StrokeSize = 1.8f;
            Curve(c, bg, fx, tx, Ui.Accent);

            // Dim the parts of the strip outside the Zoom window.
            c.FillColor = Ui.Bg.WithAlpha(0.55f);
            if (fx > bg.X + 0.5f) c.FillRoundedRectangle(bg.X, bg.Y, fx - bg.X, h, R, 0, R, 0);
            if (tx < bg.Right - 0.5f) c.FillRoundedRectangle(tx, bg.Y, bg.Right - tx, h, 0, R, 0, R);

            // The grip handles sit on the window's left/right edges, inset {Pad} dp from the strip's ends.
            float handleTop = bg.Y + Pad, handleBot = bg.Bottom - Pad;
            // Handles are clamped half their width inside the strip so a window at 0 or 1 still
            // shows a whole grip.
            Handle(c, Math.Clamp(fx, bg.X + HandleW / 2, bg.Right - HandleW / 2), handleTop, handleBot);
            Handle(c, Math.Clamp(tx, bg.X + HandleW / 2, bg.Right - HandleW / 2), handleTop, handleBot);
        }

        /// <summary>Strokes the curve over bg, clipped per-X to [xa,xb] — the full width when both are
        /// null, full ink being the whole ride.</summary>
        void Curve(ICanvas c, RectF bg, float? xa, float? xb, Color stroke)
        {
            var ov = Overview; int n = ov.Length; double span = Max - Min;
            // Needs a positive, finite value range; NaN or Infinity in Min or Max fails these
            // checks and skips the curve rather than dividing by zero.
            if (n == 0 || !(span > 0) || double.IsInfinity(span)) return;
            float w = bg.Width;
            // A single point (one decimated bucket): stroking needs two, so draw its dot at its place.
            if (n == 1)
            {
                if (double.IsNaN(ov[0])) return;
                float x1 = bg.X + w / 2;
                if (Inside(x1, xa, xb)) { c.FillColor = stroke; c.FillCircle(x1, YOf(ov[0], bg), 1.6f); }
                return;
            }
            float lo = xa ?? float.NegativeInfinity, hi = xb ?? float.PositiveInfinity;
            int i0 = 0, i1 = n - 1;
            // Only the buckets under [xa,xb] are walked, widened by one each side so the segments
            // crossing the clip edges are still cut and drawn.
            if (xa != null) i0 = Math.Max(0, (int)Math.Floor((xa.Value - bg.X) / w * (n - 1)) - 1);
            if (xb != null) i1 = Math.Min(n - 1, (int)Math.Ceiling((xb.Value - bg.X) / w * (n - 1)) + 1);
            var path = new PathF();
            bool open = false, any = false;
            PointF? prev = null;
            for (int i = i0; i <= i1; i++)
            {
                double v = ov[i];
                // A NaN bucket breaks the line, so no segment bridges a gap.
                if (double.IsNaN(v)) { open = false; prev = null; continue; } // a gap (BLE break)
                // The last point is pinned to the right edge so float rounding can't leave the
                // curve short of it.
                float x = i == n - 1 ? bg.X + w : bg.X + (float)i / (n - 1) * w;
                var cur = new PointF(x, YOf(v, bg));
                if (prev is PointF p)
                {
                    PointF a = p, z = cur;
                    // Segments crossing a clip bound are trimmed to it, so the accent ink ends
                    // exactly at the window edges.
                    if (a.X <= lo && z.X > lo) a = Cut(p, cur, lo);
                    if (z.X >= hi && a.X < hi) z = Cut(p, cur, hi);
                    if (z.X >= lo && a.X <= hi)
                    {
                        if (!open) { path.MoveTo(a.X, a.Y); open = true; any = true; }
                        path.LineTo(z.X, z.Y);
                    }
                    else open = false;
                }
                prev = cur;
            }
            if (any) c.DrawPath(path);
        }

        static bool Inside(float x, float? xa, float? xb) => (xa == null || x >= xa.Value) && (xb == null || x <= xb.Value);

        static PointF Cut(PointF q, PointF p, float x)
        {
            // Guards a zero-width segment against dividing by zero; the cut then takes q's y.
            double t = p.X == q.X ? 0 : (x - q.X) / (double)(p.X - q.X);
            return new PointF(x, (float)(q.Y + (p.Y - q.Y) * t));
        }

        /// <summary>Maps a curve value to y: the strip's usable span is the ride's real curve range,
        /// inside the strip's height minus the {Pad} dp pad on each end.</summary>
        float YOf(double v, RectF bg) => bg.Bottom - Pad - (float)((v - Min) / (Max - Min)) * (bg.Height - 2 * Pad);

        static void Handle(ICanvas c, float x, float top, float bot)
        {
            c.FillColor = Ui.Accent;
            c.FillRoundedRectangle(x - HandleW / 2, top, HandleW, bot - top, HandleW / 2);
            c.StrokeColor = Ui.Surface; c.StrokeSize = 1.2f; c.StrokeLineCap = LineCap.Round;
            c.DrawLine(x, top + (bot - top) * 0.3f, x, top + (bot - top) * 0.7f);
        }
    }

    private enum Grab { None, Left, Right, Pan }
}
