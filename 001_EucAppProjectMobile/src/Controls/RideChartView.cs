/*
 * Draws two telemetry panels on rounded sunken backgrounds: a chart of speed and PWM over time and
 * a route mini-map. Each view stores its latest input in a private drawable and invalidates. The
 * drawable passes the data to RideGraph at draw time, which returns points relative to the drawing
 * area, and the drawable only offsets and strokes them. Either panel shows a localized message
 * instead when there is nothing to plot.
 */
using System.Collections.Generic;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Graphics.Text;

namespace EucAppProject.Mobile.Controls;

/// <summary>Telemetry chart: speed and PWM lines vs time, a dashed PWM danger gridline and
/// event-marker lines. The data work is <see cref="RideGraph"/>.</summary>
public class RideChartView : GraphicsView
{
    private readonly ChartDrawable _d = new();

    public RideChartView() => Drawable = _d;

    /// <summary>
    /// Only stores the log and nothing is computed here, because the graph is rebuilt from the log
    /// on every Draw at whatever size the view has then.
    /// </summary>
    public void Update(TelemetryLog log)
    {
        _d.Log = log;
        Invalidate();
    }

    private sealed class ChartDrawable : IDrawable
    {
        public TelemetryLog? Log;

        public void Draw(ICanvas canvas, RectF r)
        {
            canvas.FillColor = Ui.BgSunken;
            canvas.FillRoundedRectangle(r, 10);
            if (Log == null) return;
            const float pad = 8;
            // Inset by 8 on each side. Every point RideGraph returns is relative to this box, so
            // it is shifted by box.X and box.Y when drawn.
            var box = new RectF(r.X + pad, r.Y + pad, r.Width - pad * 2, r.Height - pad * 2);
            var g = RideGraph.Build(Log, box.Width, box.Height);
            if (g.Empty)
            {
                canvas.FontColor = Ui.Muted;
                canvas.FontSize = 13;
                canvas.DrawString(L.T("control.chart.no_telemetry"), box, HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }

            float dangerY = box.Y + RideGraph.DangerY(box.Height);
            canvas.StrokeColor = Ui.Red.WithAlpha(0.4f);
            canvas.StrokeSize = 1;
            canvas.StrokeDashPattern = new[] { 4f, 4f };
            canvas.DrawLine(box.X, dangerY, box.Right, dangerY);
            // Canvas stroke state carries into later calls, so the dash is cleared here or the PWM
            // and speed lines would come out dashed too.
            canvas.StrokeDashPattern = null;

            // PWM goes first so the thicker speed line is stroked over it where the two cross.
            DrawLine(canvas, g.Pwm, box, Ui.Accent, 2f);
            DrawLine(canvas, g.Speed, box, Ui.Ink, 2.5f);
            foreach (var ev in g.Events)
            {
                // Only the x of each event is used, and each marker spans the box's full height.
                float x = ev.Item1;
                canvas.StrokeColor = Ui.Amber.WithAlpha(0.53f);
                canvas.StrokeSize = 1.5f;
                canvas.DrawLine(box.X + x, box.Y, box.X + x, box.Bottom);
            }
            canvas.FontColor = Ui.Muted;
            canvas.FontSize = 10;
            canvas.DrawString(L.F("control.ride_chart.axis", g.MaxKmh.ToString("0", L.NumCulture)), new RectF(box.X, box.Y, box.Width, 14),
                HorizontalAlignment.Right, VerticalAlignment.Top);
        }

        private static void DrawLine(ICanvas canvas, List<GraphPoint> pts, RectF box, Color col, float w)
        {
            // A path needs at least two points, so a shorter series draws nothing.
            if (pts.Count < 2) return;
            var path = new PathF();
            path.MoveTo(box.X + pts[0].X, box.Y + pts[0].Y);
            for (int i = 1; i < pts.Count; i++) path.LineTo(box.X + pts[i].X, box.Y + pts[i].Y);
            canvas.StrokeColor = col;
            canvas.StrokeSize = w;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.DrawPath(path);
        }
    }
}

/// <summary>Mini-map: the route as a polyline drawn from the latitude/longitude streams.</summary>
public class RideMiniMapView : GraphicsView
{
    private readonly MiniDrawable _d = new();
    public RideMiniMapView() => Drawable = _d;

    public void Update(IReadOnlyList<double> lat, IReadOnlyList<double> lon)
    {
        _d.Lat = lat;
        _d.Lon = lon;
        Invalidate();
    }

    private sealed class MiniDrawable : IDrawable
    {
        public IReadOnlyList<double> Lat = Array.Empty<double>();
        public IReadOnlyList<double> Lon = Array.Empty<double>();

        public void Draw(ICanvas canvas, RectF r)
        {
            canvas.FillColor = Ui.BgSunken;
            canvas.FillRoundedRectangle(r, 8);
            var pts = RideGraph.Mini(Lat, Lon, r.Width, r.Height, 6f);
            // Fewer than two projected points cannot form a line, so the no-GPS message is shown
            // in place of the route.
            if (pts.Count < 2)
            {
                canvas.FontColor = Ui.Faint;
                canvas.FontSize = 10;
                canvas.DrawString(L.T("control.ride_chart.no_gps"), r, HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }
            var path = new PathF();
            path.MoveTo(r.X + pts[0].X, r.Y + pts[0].Y);
            for (int i = 1; i < pts.Count; i++) path.LineTo(r.X + pts[i].X, r.Y + pts[i].Y);
            canvas.StrokeColor = Ui.Accent;
            canvas.StrokeSize = 2f;
            canvas.StrokeLineJoin = LineJoin.Round;
            canvas.DrawPath(path);
        }
    }
}
