using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Стек графиков поездки: участки делят высоту по своей доле, общий по времени курсор,
/// полоса GPS внизу: где были фиксации и сколько минут длились пропуски.
/// Пальцем по графику курсор двигается; событие наружу — при каждом сдвиге курсора.
/// </summary>
public class RideStackView : GraphicsView
{
  readonly StackDrawable _d = new();
  public event Action<int>? CursorChanged;

  public RideStackView()
  {
    Drawable = _d;
    StartInteraction += (_, e) => OnTouch(e.Touches);
    DragInteraction += (_, e) => OnTouch(e.Touches);
  }

  void OnTouch(PointF[] touches)
  {
    if (touches.Length == 0) return;
    MoveCursor(touches[0].X);
  }

  void MoveCursor(float x)
  {
    // PlotW is set by the first Draw, so touches before any layout, or on empty data, are ignored.
    if (_d.Data == null || _d.Data.Empty || _d.PlotW <= 0) return;
    // The finger is mapped onto the plot area only; touches in the left label margin clamp to 0
    // and past the right edge to 1.
    var frac = Math.Clamp((x - _d.PadL) / _d.PlotW, 0, 1);
    int i = _d.Data.IndexAtFraction(frac);
    // Only a real move of the cursor repaints and raises CursorChanged, so dragging within one
    // sample stays silent.
    if (i == _d.CursorIndex) return;
    _d.CursorIndex = i;
    Invalidate();
    CursorChanged?.Invoke(i);
  }

  /// <summary>Новые данные для отрисовки; курсор сбрасывается.</summary>
  public void Update(RideStackData data)
  {
    _d.Data = data;
    // The old index may be out of range for the new data, so the cursor is hidden until the next
    // touch or SetCursor.
    _d.CursorIndex = -1;
    Invalidate();
  }

  /// <summary>Курсор по таймлайну, заданный снаружи; событие не шлётся.</summary>
  public void SetCursor(int index)
  {
    if (_d.Data == null || _d.Data.Empty) return;
    // Out-of-range indices are clamped to the first or last sample rather than rejected, so the
    // cursor stays visible.
    index = Math.Clamp(index, 0, _d.Data.Ms.Length - 1);
    if (index == _d.CursorIndex) return;
    _d.CursorIndex = index;
    Invalidate();
  }

  sealed class StackDrawable : IDrawable
  {
    public RideStackData? Data;
    public int CursorIndex = -1;
    public float PadL = 40, PadR = 8;   // поля: слева — под подписи оси Y
    public float PlotW;
    const float BandH = 22;
    const float TitleH = 16;

    public void Draw(ICanvas canvas, RectF r)
    {
      canvas.FillColor = Ui.BgSunken;
      canvas.FillRoundedRectangle(r, 10);

      var d = Data;
      if (d == null || d.Empty)
      {
        canvas.FontColor = Ui.Muted; canvas.FontSize = 13;
        canvas.DrawString(L.T("control.chart.no_telemetry"), r,
          HorizontalAlignment.Center, VerticalAlignment.Center);
        return;
      }
      PlotW = r.Width - PadL - PadR;
      // span is at least 1 ms so a ride with a single sample does not divide by zero; every point
      // then sits at the left edge.
      long t0 = d.Ms[0], span = Math.Max(1, d.Ms[^1] - t0);
      float X(long ms) => r.X + PadL + (float)(ms - t0) / span * PlotW;

      // вся высота минус полоса внизу; участки делят её по StackChart.Height
      float totalHeight = 0;
      foreach (var c in d.Charts) totalHeight += c.Height;
      // Height left for the plots: the GPS band with its 6 px gap, one title row per chart and 8
      // px of top and bottom padding. Each chart then takes its share of this, e.g. heights 2 and
      // 1 split 300 px into 200 and 100.
      float chartH = r.Height - BandH - 6 - d.Charts.Count * TitleH - 8;
      float y = r.Y + 4;

      foreach (var c in d.Charts)
      {
        // If every Height is zero, totalHeight is zero and h becomes NaN.
        float h = chartH * c.Height / totalHeight;
        var plot = new RectF(r.X + PadL, y + TitleH, PlotW, h);

        // название и единица — над участком
        canvas.FontColor = Ui.Body; canvas.FontSize = 10.5f;
        canvas.DrawString($"{c.Label}{(c.Unit.Length > 0 ? ", " + c.Unit : "")}",
          new RectF(plot.X, y + 2, PlotW, TitleH),
          HorizontalAlignment.Left, VerticalAlignment.Top);
        // несколько линий — легенда цветом
        if (c.Lines.Count > 1)
        {
          float lx = plot.X + 90;
          foreach (var l in c.Lines)
          {
            canvas.FillColor = Color.FromArgb(l.ColorHex);
            canvas.FillRoundedRectangle(lx, y + 7, 10, 3, 1.5f);
            canvas.FontColor = Ui.Muted;
            canvas.DrawString(l.Name, new RectF(lx + 14, y + 2, 70, TitleH),
              HorizontalAlignment.Left, VerticalAlignment.Top);
            // Legend spacing is estimated at 6 px per character of the name, not measured.
            lx += 24 + l.Name.Length * 6f;
          }
        }

        // ось Y: деления подписей
        double lo = c.AxisLo, hi = Math.Max(1e-9, c.AxisHi - c.AxisLo);
        foreach (var tv in c.Ticks)
        {
          float ty = plot.Bottom - (float)((tv - lo) / hi) * plot.Height;
          canvas.StrokeColor = Ui.Hairline; canvas.StrokeSize = 1;
          canvas.DrawLine(plot.X, ty, plot.Right, ty);
          canvas.FontColor = Ui.Muted; canvas.FontSize = 8.5f;
          canvas.DrawString(tv.ToString("0.#"),
            new RectF(r.X + 2, ty - 6, PadL - 6, 12),
            HorizontalAlignment.Right, VerticalAlignment.Center);
        }
        if (c.WithAlerts)
          foreach (var a in d.AlertMs)
          {
            float ax = X(a);
            canvas.StrokeColor = Ui.Red.WithAlpha(0.53f); canvas.StrokeSize = 1.5f;
            canvas.DrawLine(ax, plot.Y, ax, plot.Bottom);
          }

        foreach (var l in c.Lines)
        {
          var path = new PathF();
          // l.Values is indexed by the Ms index, so every line must hold at least as many values
          // as there are timestamps.
          for (int i = 0; i < d.Ms.Length; i++)
          {
            float px = X(d.Ms[i]);
            // значение за пределами оси прижимаем к краю участка
            float py = plot.Bottom - (float)((l.Values[i] - c.AxisLo) / hi) * plot.Height;
            py = Math.Clamp(py, plot.Y, plot.Bottom);
            if (i == 0) path.MoveTo(px, py); else path.LineTo(px, py);
          }
          canvas.StrokeColor = Color.FromArgb(l.ColorHex);
          canvas.StrokeSize = c.Lines.Count > 1 ? 1.6f : 2f;
          canvas.StrokeLineJoin = LineJoin.Round;
          canvas.DrawPath(path);
        }
        y += h + TitleH + 2;
      }

      // полоса GPS внизу: где были фиксации и где пропуски
      var band = new RectF(r.X + PadL, y + 2, PlotW, BandH - 8);
      canvas.FillColor = Ui.SurfaceRaised;
      canvas.FillRoundedRectangle(band, 4);
      canvas.FontColor = Ui.Muted; canvas.FontSize = 8.5f;
      canvas.DrawString("GPS", new RectF(r.X + 2, band.Y, PadL - 6, band.Height),
        HorizontalAlignment.Right, VerticalAlignment.Center);
      // отрезки с фиксацией GPS
      foreach (var (a, b) in d.GpsSegs)
      {
        // A fix segment narrower than 1.5 px is widened to that, so a single isolated fix still
        // shows.
        float bx = X(a), bw = Math.Max(X(b), bx + 1.5f);
        canvas.FillColor = Ui.OkDeep;
        canvas.FillRoundedRectangle(bx, band.Y + 3, bw - bx, band.Height - 6, 2);
      }
      foreach (var (a, b) in d.GpsGaps)
      {
        // Integer division: a 119 s gap is labelled as 1 minute, and gaps under 60 s get no label.
        long mn = (b - a) / 60000;
        if (mn < 1) continue;   // совсем мелкие дыры плашкой не подписываем
        float mid = (X(a) + X(b)) / 2;
        canvas.FontColor = Ui.Muted;
        canvas.DrawString(L.F("control.ride_stack.minus_min", mn), new RectF(mid - 30, band.Y, 60, band.Height),
          HorizontalAlignment.Center, VerticalAlignment.Center);
      }

      // курсор: одна линия до полосы
      if (CursorIndex >= 0 && CursorIndex < d.Ms.Length)
      {
        float cx = X(d.Ms[CursorIndex]);
        canvas.StrokeColor = Ui.Body.WithAlpha(0.67f);
        canvas.StrokeSize = 1; canvas.StrokeDashPattern = new float[] { 3, 3 };
        canvas.DrawLine(cx, r.Y + 4, cx, band.Bottom);
        // The dash pattern is reset so later strokes on this canvas are drawn solid.
        canvas.StrokeDashPattern = null;
      }
    }
  }
}
