using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Маршрут поездки по GPS: линия цветом скорости, старт/финиш, курсор по таймлайну метрик.
/// Участки без фиксации GPS — пунктиром между сплошными отрезками.
/// </summary>
public class RideTrackView : GraphicsView
{
  readonly TrackDrawable _d = new();
  public RideTrackView() => Drawable = _d;

  public void Update(TelemetryLog? log) { _d.Log = log; Invalidate(); }

  /// <summary>Курсор по таймлайну (-1 = убрать). Ровно то же, что у графиков внизу.</summary>
  public void SetCursor(long ms)
  {
    // -1 hides the cursor; repeated equal values do not trigger a repaint.
    if (_d.CursorMs == ms) return;
    _d.CursorMs = ms;
    Invalidate();
  }

  sealed class TrackDrawable : IDrawable
  {
    public TelemetryLog? Log;
    public long CursorMs = -1;

    public void Draw(ICanvas canvas, RectF r)
    {
      canvas.FillColor = Ui.BgSunken;
      canvas.FillRoundedRectangle(r, 10);
      if (Log == null) return;

      // легенда под полем трека; поле — выше её
      float legendH = 18;
      // The legend strip is taken out of the track field so the route never runs under it. Track
      // coordinates are relative to r, so r.X and r.Y are added to every point.
      var t = RideScreen.Track(Log, r.Width, r.Height - legendH, pad: 12, cursorMs: CursorMs);
      if (t.Empty)
      {
        canvas.FontColor = Ui.Faint; canvas.FontSize = 11;
        canvas.DrawString(L.T("control.ride_stack.no_track"), r, HorizontalAlignment.Center, VerticalAlignment.Center);
        return;
      }

      // пунктир через участки без фиксации — под сплошными отрезками
      canvas.StrokeColor = Ui.Chevron; canvas.StrokeSize = 1.5f;
      // Gap links are drawn first so the solid speed segments paint over them where they overlap.
      canvas.StrokeDashPattern = new float[] { 4, 5 };
      foreach (var g in t.GapLinks)
        canvas.DrawLine(r.X + g.x1, r.Y + g.y1, r.X + g.x2, r.Y + g.y2);
      canvas.StrokeDashPattern = null;

      // сплошные отрезки цветом скорости; отрезок из одной точки — кружок
      canvas.StrokeLineCap = LineCap.Round;
      canvas.StrokeSize = 3;
      foreach (var seg in t.Segments)
      {
        // A one-point segment has nothing to stroke, so it is drawn as a dot in that point's speed
        // colour.
        if (seg.Count == 1)
        {
          canvas.FillColor = Color.FromArgb(RideScreen.SpeedRamp[seg[0].color]);
          canvas.FillCircle(r.X + seg[0].x, r.Y + seg[0].y, 2.2f);
          continue;
        }
        for (int i = 1; i < seg.Count; i++)
        {
          // Each piece takes the colour of its end point, so the colour changes at sample
          // boundaries.
          canvas.StrokeColor = Color.FromArgb(RideScreen.SpeedRamp[seg[i].color]);
          canvas.DrawLine(r.X + seg[i - 1].x, r.Y + seg[i - 1].y, r.X + seg[i].x, r.Y + seg[i].y);
        }
      }

      // старт — зелёный, финиш — красный
      canvas.FillColor = Ui.OkDeep;
      canvas.FillCircle(r.X + t.StartX, r.Y + t.StartY, 5);
      canvas.FillColor = Ui.Red;
      canvas.FillCircle(r.X + t.EndX, r.Y + t.EndY, 5);

      // позиция курсора на маршруте: стрелка по направлению движения, устаревшая — бледная
      if (t.HasCursor)
      {
        // Save and restore limit the translate, rotate and alpha to the arrow, keeping them off
        // the later legend.
        canvas.SaveState();
        canvas.Alpha = t.CurStale ? 0.35f : 1f;
        canvas.Translate(r.X + t.CurX, r.Y + t.CurY);
        canvas.Rotate(t.CurHeadingDeg);
        var arrow = new PathF();
        // The arrow points to negative Y (up) before rotation, so a heading of 0 points up.
        arrow.MoveTo(0, -9); arrow.LineTo(6.5f, 7); arrow.LineTo(0, 3.5f); arrow.LineTo(-6.5f, 7); arrow.Close();
        canvas.FillColor = Color.FromArgb("#3987E5");    // текущая позиция — синяя
        canvas.FillPath(arrow);
        canvas.StrokeColor = Ui.BgSunken; canvas.StrokeSize = 1.5f;
        canvas.DrawPath(arrow);
        canvas.RestoreState();
      }

      canvas.FontColor = Ui.Muted; canvas.FontSize = 10f;
      if (t.CloseLoop)
        canvas.DrawString(L.T("control.ride_stack.start_finish"),
          new RectF(r.X + t.StartX + 8, r.Y + t.StartY - 6, 90, 12), HorizontalAlignment.Left, VerticalAlignment.Center);

      // легенда скорости — внизу, не съедает обзор
      float lx = r.X + 10, ly = r.Bottom - 14;
      for (int i = 0; i < RideScreen.SpeedRamp.Length; i++)
      {
        canvas.FillColor = Color.FromArgb(RideScreen.SpeedRamp[i]);
        canvas.FillRoundedRectangle(lx, ly + 3, 18, 5, 2);
        canvas.FontColor = Ui.Muted; canvas.FontSize = 8.5f;
        canvas.DrawString(RideScreen.SpeedRampLabels[i], new RectF(lx + 21, ly - 2, 62, 14),
          HorizontalAlignment.Left, VerticalAlignment.Center);
        // Legend items are advanced by an estimate of 5.4 px per label character, not by measured
        // text width.
        lx += 24 + RideScreen.SpeedRampLabels[i].Length * 5.4f;
      }
    }
  }
}
