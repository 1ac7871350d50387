/*
 * A multi-track chart drawn natively on a GraphicsView, where every track is scaled vertically
 * from its own YMin/YMax and all tracks share one horizontal time axis. Update copies the model,
 * active track, style, cursor and per-track units into the single Chart drawable and requests a
 * redraw; Draw then reads only those fields. Touches are turned into a sample index and reported
 * through CursorChanged, but the view does not move its own cursor: the new index appears only
 * after the caller passes it back through Update.
 */
using System.Globalization;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Natywny (GraphicsView) wykres wielośladowy. Każdy ślad ma własną jednostkę i własną skalę
/// pionową; oś czasu wspólna. Wskaźnik (pionowa kreska) krzyżuje wszystkie ślady, zaznacza
/// wartości kropkami i pokazuje czas pod kursorem.
/// </summary>
public sealed class ParamChartView : GraphicsView
{
    /// <summary>
    /// Raised with a sample index picked by touch; the drawn cursor changes only when that index
    /// comes back through Update.
    /// </summary>
    public event Action<int>? CursorChanged;

    /// <summary>
    /// Holds all drawing state; Update writes its fields and Draw reads them, so the two never get
    /// out of step.
    /// </summary>
    readonly Chart _d = new();

    public ParamChartView()
    {
        Drawable = _d;
        BackgroundColor = Colors.Transparent;
        // Both the first touch and later drag moves go through Touch, so tapping and sliding both
        // move the cursor.
        StartInteraction += (_, e) => Touch(e.Touches);
        DragInteraction += (_, e) => Touch(e.Touches);
    }

    public void Update(ParamMultiChartModel model, int activeTrack, ParamChartStyle style, int cursorIndex)
    {
        // A null model is treated as having no tracks.
        var tr = model?.Tracks ?? [];
        _d.Model = model;
        // Clamped so Draw can index the active track, e.g. with 3 tracks, 5 becomes 2 and -1
        // becomes 0; with no tracks it is 0.
        _d.Active = tr.Length == 0 ? 0 : Math.Clamp(activeTrack, 0, tr.Length - 1);
        _d.Style = style;
        // The cursor is not clamped here; Draw shows it only when it lies between 0 and the sample
        // count.
        _d.Cursor = cursorIndex;
        // Units are built in track order, so Units[i] always belongs to Tracks[i].
        _d.Units = tr.Select(t => WheelWidgets.UnitFor(t.Kind)).ToArray();
        Invalidate();
    }

    // Dotyk mapuje się na kolumnę wg położenia w poziomie; przy zbyt wąskim wykresie
    // nie ma czego szukać.
    void Touch(PointF[] pts)
    {
        if (pts.Length == 0 || _d.Model == null || _d.Model.TimesMs.Length == 0 || Width <= 0) return;
        // Uses the same PlotX as Draw, so the touch maps onto the plot bounds that are actually
        // drawn.
        var (l, r) = Chart.PlotX((float)Width, _d.Tracks.Length);
        // The inner width after both insets must be positive, or the division below would be by
        // zero or negative.
        if (r - l <= Chart.Inset * 2) return;
        // The fraction is 0 at the left inset edge and 1 at the right one, and lies outside 0..1
        // in the margins. Example: width 400 with one track gives l=46, r=388 and an inner width
        // of 322, so a touch at x=217 gives (217-46-10)/322 = 0.5.
        double f = (pts[0].X - l - Chart.Inset) / (r - l - Chart.Inset * 2);
        int idx = ParamChartRule.IndexAtFraction(_d.Model.TimesMs.Length, f);
        // A negative index means no sample was matched, and then no event is raised.
        if (idx >= 0) CursorChanged?.Invoke(idx);
    }

    // ── kolory: z tokenów Ui ──

    // Kolor śladu wg slotu.
    internal static Color SlotColor(ParamTrackSlot s) => s switch
    {
        ParamTrackSlot.Amber => Ui.AmberText,
        ParamTrackSlot.Violet => Ui.Violet,
        ParamTrackSlot.Sky => Ui.Sky,
        _ => Ui.Accent,
    };

    // Temperatura (co najmniej 3 serie): seria 0 czerwona, seria 1 OkText, pozostałe Sky.
    // W innych wykresach kolorujemy wg slotu.
    internal static Color SeriesColor(ParamChartTrack t, int series) =>
        ParamChartRule.IsTemperatureChart(t.Kind) && t.Series.Length >= 3
            ? series switch { 1 => Ui.OkText, 0 => Ui.Red, _ => Ui.Sky }
            : SlotColor(t.Slot);

    /// <summary>Cały rysunek; położenie punktów i szerokość słupków liczy
    /// <see cref="ParamChartRule"/>.</summary>
    internal sealed class Chart : IDrawable
    {
        /// <summary>
        /// A null model makes Tracks empty and Count zero, and Draw then stops after painting the
        /// empty plot field.
        /// </summary>
        public ParamMultiChartModel? Model;
        public int Active;
        /// <summary>
        /// -1 means no cursor; any value outside 0..Count-1 is ignored when drawing.
        /// </summary>
        public int Cursor = -1;
        public ParamChartStyle Style;
        public string[] Units = [];

        public ParamChartTrack[] Tracks => Model?.Tracks ?? [];
        public int Count => Model?.TimesMs.Length ?? 0;

        // Marginesy pola wykresu, odstęp wewnętrzny, szerokość prawej osi i promień narożnika.
        public const float PadL = 46, PadT = 22, PadB = 26, Inset = 10, RightAxis = 46f, Corner = 12;

        /// <summary>
        /// The right edge leaves room for the second axis when there is more than one track, and
        /// otherwise only the corner radius, with a floor of 86. Example: width 400 gives 354 with
        /// two tracks and 388 with one; width 100 gives 86.
        /// </summary>
        public static (float Left, float Right) PlotX(float w, int tracks)
        {
            float left = PadL;
            float right = Math.Max(86f, w - (tracks > 1 ? RightAxis : Corner));
            return (left, right);
        }

        // Pozycja punktu wzdłuż serii – geometria z ParamChartRule.
        public static float SeriesX(float l, float r, int count, int i)
            => ParamChartRule.SeriesX(l, r, count, i, Inset);

        /// <summary>
        /// Maps YMin to bottom and YMax to top linearly; values outside that range land outside the
        /// plot and are not clipped here. Example: YMin 0, YMax 100, top 22, bottom 222, value 25
        /// gives 222 - 0.25*200 = 172.
        /// </summary>
        public static float YOf(ParamChartTrack t, double v, float top, float bottom)
        {
            double span = t.YMax - t.YMin;
            // A zero, negative or non-finite span leaves no scale, so every value is placed at
            // mid-height.
            if (span is <= 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
                return (top + bottom) / 2;
            return (float)(bottom - (v - t.YMin) / span * (bottom - top));
        }

        // Format czasu wg rozpiętości: do 15 min z sekundami, do 36 h same godziny, dalej z datą.
        public static string TimeFmt(long spanMs) => spanMs <= 15 * 60_000L
            ? "HH:mm:ss"
            : spanMs <= 36 * 3600_000L ? "HH:mm" : "dd.MM HH:mm";

        /// <summary>
        /// The value is read as Unix epoch milliseconds and shown in the device's local time zone.
        /// </summary>
        public static string TimeText(long ms, string fmt)
            => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString(fmt, CultureInfo.InvariantCulture);

        /// <summary>
        /// Fewer decimals are shown for larger values: 123.4 gives "123", 12.34 gives "12.3" and
        /// 1.234 gives "1.23".
        /// </summary>
        static string TickText(double v)
        {
            double a = Math.Abs(v);
            string f = a >= 100 ? "0" : a >= 10 ? "0.#" : "0.##";
            return v.ToString(f, L.NumCulture);
        }

        // Ciągłe odcinki serii bez NaN (NaN przerywa linię).
        static (int Start, int End) NextSegment(double[] a, int from)
        {
            // Returns a half-open range [Start, End), or (-1,-1) once no values remain. Example:
            // for [NaN,1,2,NaN,3], starting at 0 gives (1,3), at 3 gives (4,5) and at 5 gives
            // (-1,-1).
            int s = from;
            while (s < a.Length && double.IsNaN(a[s])) s++;
            if (s >= a.Length) return (-1, -1);
            int e = s;
            while (e < a.Length && !double.IsNaN(a[e])) e++;
            return (s, e);
        }

        public void Draw(ICanvas c, RectF rect)
        {
            if (rect.Width < 80 || rect.Height < 60) return;
            var tr = Tracks;
            int count = Count;

            var (l, right) = PlotX(rect.Width, tr.Length);
            float top = rect.Top + PadT, bottom = rect.Bottom - PadB;
            // The plot needs at least 20 units of height after the top and bottom margins.
            if (bottom - top < 20) return;
            var plot = new RectF(l, top, right - l, bottom - top);

            // Pole wykresu.
            c.FillColor = Ui.BgSunken;
            // The field is painted before the data check, so an empty chart still shows its
            // background.
            c.FillRoundedRectangle(plot, Corner);

            if (tr.Length == 0 || count == 0) return;

            int active = Math.Clamp(Active, 0, tr.Length - 1);
            var mt = tr[active];
            // Obok osi aktywnego śladu rysowana jest oś pierwszego innego śladu.
            int sideIdx = -1;
            // The side axis belongs to track 1 when track 0 is active, and to track 0 otherwise.
            if (tr.Length >= 2) for (int i = 0; i < tr.Length; i++) if (i != active) { sideIdx = i; break; }

            // Poziome linie ticków aktywnego śladu.
            c.StrokeColor = Ui.EdgeSoft.WithAlpha(0.35f);
            c.StrokeSize = 1;
            foreach (double tv in mt.YTicks)
            {
                float yy = YOf(mt, tv, plot.Top, plot.Bottom);
                // Tick lines within 1 unit of the top or bottom edge are skipped so they do not
                // sit on the border.
                if (yy >= plot.Top + 1 && yy <= plot.Bottom - 1) c.DrawLine(plot.Left, yy, plot.Right, yy);
            }

            // Aktywny ślad rysowany na końcu, na wierzchu.
            for (int t = 0; t < tr.Length; t++) if (t != active) DrawTrack(c, tr[t], false, plot, count);
            DrawTrack(c, mt, true, plot, count);

            // Units may be shorter than the track list; an empty unit makes DrawAxis leave out the
            // unit label.
            DrawAxis(c, mt, Units.Length > active ? Units[active] : "", plot, rect, true);
            if (sideIdx >= 0) DrawAxis(c, tr[sideIdx], Units.Length > sideIdx ? Units[sideIdx] : "", plot, rect, false);
            DrawTimeAxis(c, plot);
            if (Cursor >= 0 && Cursor < count) DrawCursor(c, tr, plot, count);
        }

        // Jeden ślad: słupki albo linie serii, z wypełnieniem tylko dla aktywnego śladu.
        // NaN przerywa linię.
        void DrawTrack(ICanvas c, ParamChartTrack t, bool active, RectF plot, int n)
        {
            // Inactive tracks are drawn thinner and partly transparent, so the active track stands
            // out.
            float a = active ? 1f : 0.72f;
            float w = active ? 2.4f : 1.6f;
            bool env = ParamChartRule.IsTemperatureChart(t.Kind) && t.Series.Length >= 3;
            // A track whose first series is empty draws nothing at all, even if its other series
            // hold data.
            if (t.Series.Length == 0 || t.Series[0].Length == 0) return;

            // Słupki albo wypełnienie pod linią (dla temperatury korytarz między seriami 0 i 2).
            if (Style == ParamChartStyle.Bars) { DrawBars(c, t, active, plot, n); return; }
            // The area fill is drawn only for the active track; inactive tracks keep plain lines
            // in Area style.
            if (Style == ParamChartStyle.Area && active)
            {
                if (env)
                {
                    var corridor = CorridorPath(t.Series[0], t.Series[2], t, plot, n);
                    if (corridor is not null) { c.FillColor = Ui.OkText.WithAlpha(0.1f); c.FillPath(corridor); }
                }
                else
                {
                    c.FillColor = SlotColor(t.Slot).WithAlpha(0.14f);
                    // Each NaN-free run of at least two points is filled on its own, so gaps in
                    // the data stay unfilled.
                    int s = 0;
                    for (;;)
                    {
                        var (start, end) = NextSegment(t.Series[0], s);
                        if (start < 0) break;
                        if (end - start >= 2) c.FillPath(AreaPath(t.Series[0], start, end, t, plot, n));
                        s = end;
                    }
                }
            }

            c.StrokeLineJoin = LineJoin.Round;
            c.StrokeLineCap = LineCap.Round;
            c.StrokeSize = w;
            for (int s = 0; s < t.Series.Length; s++)
            {
                c.StrokeColor = SeriesColor(t, s).WithAlpha(a);
                var arr = t.Series[s];
                int pos = 0;
                for (;;)
                {
                    var (start, end) = NextSegment(arr, pos);
                    if (start < 0) break;
                    // Runs of two or more points become a polyline; a single point becomes a dot
                    // of radius w/2, which is 1.2 when active and 0.8 otherwise.
                    if (end - start >= 2)
                    {
                        var path = LinePath(arr, start, end, t, plot, n);
                        c.DrawPath(path);
                    }
                    else
                    {
                        // Pojedyncza próbka ma na wykresie kropkę, bo sama linia by jej nie niosła.
                        float x = SeriesX(plot.Left, plot.Right, n, start);
                        c.FillColor = SeriesColor(t, s).WithAlpha(a);
                        c.FillCircle(x, YOf(t, arr[start], plot.Top, plot.Bottom), w / 2);
                    }
                    pos = end;
                }
            }
        }

        static PathF LinePath(double[] a, int s, int e, ParamChartTrack t, RectF plot, int n)
        {
            var path = new PathF();
            for (int i = s; i < e; i++)
            {
                float x = SeriesX(plot.Left, plot.Right, n, i);
                float y = YOf(t, a[i], plot.Top, plot.Bottom);
                if (i == s) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            return path;
        }

        /// <summary>
        /// Traces the values, drops to the plot bottom under the last point, returns to under the
        /// first point and closes; the fill always reaches plot.Bottom, not a zero line.
        /// </summary>
        static PathF AreaPath(double[] a, int s, int e, ParamChartTrack t, RectF plot, int n)
        {
            var path = new PathF();
            for (int i = s; i < e; i++)
            {
                float x = SeriesX(plot.Left, plot.Right, n, i);
                float y = YOf(t, a[i], plot.Top, plot.Bottom);
                if (i == s) path.MoveTo(x, y); else path.LineTo(x, y);
            }
            path.LineTo(SeriesX(plot.Left, plot.Right, n, e - 1), plot.Bottom);
            path.LineTo(SeriesX(plot.Left, plot.Right, n, s), plot.Bottom);
            path.Close();
            return path;
        }

        // Korytarz: w przód po górnej serii, z powrotem po dolnej. Zostają tylko te punkty,
        // w których obie wartości istnieją.
        static PathF? CorridorPath(double[] hi, double[] lo, ParamChartTrack t, RectF plot, int n)
        {
            // Points with NaN in either series are skipped, not split, so the corridor is bridged
            // straight across gaps; up and down always hold the same number of points.
            int len = Math.Min(Math.Min(hi.Length, lo.Length), n);
            var up = new List<PointF>();
            var down = new List<PointF>();
            for (int i = 0; i < len; i++)
            {
                if (double.IsNaN(hi[i]) || double.IsNaN(lo[i])) continue;
                float x = SeriesX(plot.Left, plot.Right, n, i);
                up.Add(new(x, YOf(t, hi[i], plot.Top, plot.Bottom)));
                down.Add(new(x, YOf(t, lo[i], plot.Top, plot.Bottom)));
            }
            // With fewer than two shared points there is no area, and the caller skips the fill.
            if (up.Count < 2) return null;

            var path = new PathF();
            path.MoveTo(up[0]);
            for (int i = 1; i < up.Count; i++) path.LineTo(up[i]);
            for (int i = down.Count - 1; i >= 0; i--) path.LineTo(down[i]);
            path.Close();
            return path;
        }

        // Słupki; dla temperatury pionowe kreski od serii 0 do serii 2 oraz linia z kropkami serii 1.
        void DrawBars(ICanvas c, ParamChartTrack t, bool active, RectF plot, int n)
        {
            bool env = ParamChartRule.IsTemperatureChart(t.Kind) && t.Series.Length >= 3;
            // Bar width comes from ParamChartRule, the same rule that supplies the point
            // positions.
            float w = ParamChartRule.BarWidth(plot.Left, plot.Right, n, Inset);

            var baseColor = SlotColor(t.Slot);
            if (env)
            {
                c.StrokeLineCap = LineCap.Round;
                // The range line is never wider than the bar slot.
                c.StrokeSize = Math.Min(3, w);
                c.StrokeColor = Ui.Sky.WithAlpha(active ? 0.85f : 0.5f);
                var mid = t.Series[1];
                // Only indexes where both range series and the sample count reach are drawn.
                int vi = Math.Min(Math.Min(t.Series[0].Length, t.Series[2].Length), n);
                for (int i = 0; i < vi; i++)
                {
                    if (double.IsNaN(t.Series[0][i]) || double.IsNaN(t.Series[2][i])) continue;
                    float x = SeriesX(plot.Left, plot.Right, n, i);
                    c.DrawLine(x, YOf(t, t.Series[0][i], plot.Top, plot.Bottom), x, YOf(t, t.Series[2][i], plot.Top, plot.Bottom));
                }
                c.StrokeColor = Ui.OkText.WithAlpha(active ? 1f : 0.72f);
                c.StrokeSize = active ? 1.4f : 1.1f;
                int pos = 0;
                for (;;)
                {
                    var (start, end) = NextSegment(mid, pos);
                    // Runs of series 1 that begin past the shared length end the loop, and a run
                    // that crosses it is cut at vi.
                    if (start < 0 || start >= vi) break;
                    end = Math.Min(end, vi);
                    var path = new PathF();
                    for (int i = start; i < end; i++)
                    {
                        float x = SeriesX(plot.Left, plot.Right, n, i);
                        float y = YOf(t, mid[i], plot.Top, plot.Bottom);
                        if (i == start) path.MoveTo(x, y); else path.LineTo(x, y);
                    }
                    // A single-point run still gets its dot below, but no line.
                    if (end - start >= 2) c.DrawPath(path);
                    c.FillColor = Ui.OkText.WithAlpha(active ? 1f : 0.72f);
                    for (int i = start; i < end; i++)
                        c.FillCircle(SeriesX(plot.Left, plot.Right, n, i), YOf(t, mid[i], plot.Top, plot.Bottom), active ? 2f : 1.5f);
                    pos = end;
                }
                return;
            }

            var arr = t.Series[0];
            c.FillColor = baseColor.WithAlpha(active ? 0.7f : 0.5f);
            for (int i = 0; i < n && i < arr.Length; i++)
            {
                if (double.IsNaN(arr[i])) continue;
                float x = SeriesX(plot.Left, plot.Right, n, i);
                // Bars rise from the plot bottom to the value; the minimum of 1 keeps very low
                // values, even those below YMin, visible as a thin bar.
                float h = Math.Max(1, plot.Bottom - YOf(t, arr[i], plot.Top, plot.Bottom));
                // The corner radius is capped at half the bar width, so narrow bars stay valid
                // rectangles.
                c.FillRoundedRectangle(x - w / 2, plot.Bottom - h, w, h, Math.Min(2, w / 2));
            }
        }

        // Etykiety osi pionowej śladu po lewej albo po prawej stronie pola, z jednostką u góry.
        static void DrawAxis(ICanvas c, ParamChartTrack t, string unit, RectF plot, RectF rect, bool left)
        {
            var col = SlotColor(t.Slot);
            // The left band fills the space from the view edge to 6 units before the plot; the
            // right band fills the space from 4 units past the plot to the view edge. Labels are
            // aligned toward the plot.
            var band = left
                ? new RectF(rect.X, plot.Top, plot.Left - 6, plot.Height)
                : new RectF(plot.Right + 4, plot.Top, rect.Right - plot.Right - 4, plot.Height);
            // Below Inset (10 units) the band is too narrow for labels, so the whole axis is
            // skipped.
            if (band.Width < Inset) return;
            c.FontSize = Inset;
            c.FontColor = Ui.Muted;
            foreach (double v in t.YTicks)
            {
                float yy = YOf(t, v, plot.Top, plot.Bottom);
                if (yy < plot.Top - 1 || yy > plot.Bottom + 1) continue;
                // A 12-unit box starting 6 units above the tick is centred on the tick's height.
                c.DrawString(TickText(v), band.X, yy - 6, band.Width, 12, left ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment.Top, TextFlow.ClipBounds);
            }
            if (!string.IsNullOrEmpty(unit))
            {
                c.FontColor = col;
                // The unit sits at the top of the view, above the plot, in the track's slot
                // colour.
                c.DrawString(unit, band.X, rect.Top, band.Width, 14, left ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment.Top, TextFlow.ClipBounds);
            }
        }

        void DrawTimeAxis(ICanvas c, RectF plot)
        {
            // Draw calls this only when the model has at least one timestamp, so the forced access
            // and ts[0] are valid.
            var ts = Model!.TimesMs;
            long t0 = ts[0], t1 = ts[^1];
            string fmt = TimeFmt(t1 - t0);
            c.FontSize = Inset;
            c.FontColor = Ui.Muted;
            for (int i = 0; i < 4; i++)
            {
                double f = i / 3.0;
                // Label times are interpolated linearly between the first and last timestamp, not
                // taken from samples. Example: t0=0 and t1=90000 give 0, 30000, 60000 and 90000
                // ms, in HH:mm:ss format because 90 s is under 15 minutes.
                long tm = t0 + (long)Math.Round(f * (t1 - t0));
                // The 20 equals twice Inset, so labels span the same inner width as the data
                // points.
                float x = plot.Left + Inset + (float)f * (plot.Width - 20);
                var align = i == 0 ? HorizontalAlignment.Left : i == 3 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                float bx = i == 0 ? x : i == 3 ? x - 88 : x - 44;
                // Each 88-wide label box is centred on x, except the end boxes, which start or end at x
                // and are aligned inward.
                c.DrawString(TimeText(tm, fmt), bx, plot.Bottom + 6, 88, 12, align, VerticalAlignment.Top, TextFlow.ClipBounds);
            }
        }

        static float TextWidth(ICanvas c, string s, float size)
        {
            // When measuring fails, width is estimated as 0.62 of the font size per character,
            // e.g. 8 characters at size 11 give 54.56.
            try { var sz = c.GetStringSize(s, Microsoft.Maui.Graphics.Font.Default, size); return sz.Width; }
            catch { return s.Length * size * 0.62f; }
        }

        void DrawCursor(ICanvas c, ParamChartTrack[] tracks, RectF plot, int n)
        {
            float x = SeriesX(plot.Left, plot.Right, n, Cursor);
            c.StrokeColor = Ui.Ink.WithAlpha(0.45f);
            c.StrokeSize = 1.2f;
            c.DrawLine(x, plot.Top, x, plot.Bottom);

            // Kropki na śladach + etykieta czasu przy dolnej krawędzi wykresu.
            foreach (var t in tracks)
                for (int s = 0; s < t.Series.Length; s++)
                {
                    var arr = t.Series[s];
                    // Series shorter than the cursor index, or with NaN there, get no dot.
                    if (Cursor >= arr.Length || double.IsNaN(arr[Cursor])) continue;
                    float y = YOf(t, arr[Cursor], plot.Top, plot.Bottom);
                    c.FillColor = SeriesColor(t, s);
                    // The coloured dot is covered by a smaller dot in the surface colour, so it
                    // reads as a ring.
                    c.FillCircle(x, y, 4.8f);
                    c.FillColor = Ui.Surface;
                    c.FillCircle(x, y, 2.2f);
                }
            var ts = Model!.TimesMs;
            string txt = TimeText(ts[Cursor], TimeFmt(ts[^1] - ts[0]));
            c.FontSize = 11;
            // Seven units of padding on each side of the measured text.
            float w = TextWidth(c, txt, 11) + 14;
            float h = 18;
            // The pill is centred on the cursor but kept inside the plot. Example: plot 46..388,
            // x=380 and w=70 give 345, clamped to 318. If the pill is wider than the plot, its
            // left edge stays at plot.Left.
            float bx = Math.Clamp(x - w / 2, plot.Left, Math.Max(plot.Left, plot.Right - w));
            // The pill sits just below the plot, over the same band as the time labels, and is
            // drawn after them so it covers them.
            var pill = new RectF(bx, plot.Bottom + 4, w, h);
            c.FillColor = Ui.SurfaceRaised;
            c.FillRoundedRectangle(pill, h / 2);
            c.StrokeColor = Ui.Accent;
            c.StrokeSize = 1;
            c.DrawRoundedRectangle(pill, h / 2);
            c.FontColor = Ui.Ink;
            c.DrawString(txt, pill, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
        }
    }
}
