/*
 * Builds the map's mode controls and a load gauge. PresetButton draws one numbered, tappable
 * square whose colors, warning mark, offline icon and write-progress bar follow a PresetBtnView.
 * PresetButtonsLayer places four of these in a grid, sizes them from its own height through
 * LayoutFitRule, and raises ButtonSizeChanged when that size changes. PresetHint makes a help icon
 * that opens an alert. PwmGauge is a bindable GraphicsView that clamps Value and Peak, copies them
 * and HasData into PwmDrawable, and repaints; PwmDrawable paints a 40-segment arc using PwmScale
 * geometry.
 */
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

/// <summary>Кнопка режима на карте. Номер стоит в скруглённом квадрате с фоном и рамкой цвета своего режима (<see cref="PresetRideColors"/>). При ошибке в углу появляется «?», без связи — значок. Пока режим пишется в колесо, внизу растёт полоска заполнения.</summary>
public sealed class PresetButton : Microsoft.Maui.Controls.Grid
{
    /// <summary>
    /// Default side length of a button. SetSize scales the number's font relative to this value.
    /// </summary>
    public const double Size = 54;
    /// <summary>
    /// Num is the number's font size at the default side, Offline is the icon size, and Ring is the
    /// corner radius passed to Ui.Round.
    /// </summary>
    const double Num = 27, Offline = 12, Ring = 13;
    readonly Microsoft.Maui.Controls.Border _box;
    readonly Microsoft.Maui.Controls.Label _n;
    readonly Microsoft.Maui.Controls.Label _mark;
    readonly Microsoft.Maui.Controls.BoxView _bar;
    readonly LineIcon _offline;
    /// <summary>
    /// Current side length. It starts at Size, and Show uses it so the progress bar spans the
    /// resized width.
    /// </summary>
    double _s = Size;
    /// <summary>Вид, в котором кнопка сейчас нарисована; null — ещё не рисовалась.</summary>
    PresetBtnKind? _shown;

    public PresetButton(int n, Action<int> tap)
    {
        WidthRequest = Size;
        HeightRequest = Size;
        // The font size is divided by the window font scale, floored at 1, so enlarged system text
        // still fits the square. With a scale of 1.5 it is Math.Round(27 / 1.5) = 18; a scale
        // below 1 leaves it at 27.
        _n = new Microsoft.Maui.Controls.Label
        {
            Text = n.ToString(), FontSize = Math.Round(Num / Math.Max(1, FontSizes.WindowFontScale)),
            FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center, InputTransparent = true
        };
        _mark = new Microsoft.Maui.Controls.Label
        {
            Text = "?", FontSize = 13, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
            TextColor = Ui.AmberText,
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
            Margin = new Microsoft.Maui.Thickness(6, 2, 0, 0), IsVisible = false, InputTransparent = true
        };
        _offline = new LineIcon("unlink", Ui.Sky, Offline, 1.8)
        {
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.End,
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start,
            Margin = new Microsoft.Maui.Thickness(0, 5, 5, 0), IsVisible = false, InputTransparent = true
        };
        _bar = new Microsoft.Maui.Controls.BoxView { Color = Ui.Amber, HeightRequest = 4, HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Start, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.End, WidthRequest = 0, InputTransparent = true };
        // Every child sits in the same single cell and is input-transparent, so taps fall through
        // to the recognizer on the outer grid.
        var inner = new Microsoft.Maui.Controls.Grid { InputTransparent = true };
        inner.Add(_n);
        inner.Add(_mark);
        inner.Add(_offline);
        inner.Add(_bar);
        _box = new Microsoft.Maui.Controls.Border { StrokeShape = Ui.Round(Ring), Content = inner, Padding = 0 };
        Add(_box);
        var tap2 = new Microsoft.Maui.Controls.TapGestureRecognizer();
        // The callback receives the button's number, not its index. An exception from it is logged
        // by type name only and is not passed on out of the gesture event.
        tap2.Tapped += (_, _) => { try { tap(n); } catch (Exception ex) { AppLog.Warn("UI", "кнопка режима: " + ex.GetType().Name); } };
        GestureRecognizers.Add(tap2);
    }

    /// <summary>Перекрасить кнопку под состояние режима. Фон, рамка и цвет номера меняются только при смене вида; значок ошибки, полоска записи и описание для экранного диктора обновляются при каждом вызове.</summary>
    public void Show(PresetBtnView v)
    {
        // смена вида — пересобрать фон и рамку
        if (_shown != v.Kind)
        {
            // Kind is stored before repainting, so a later call with the same Kind skips this
            // whole block.
            _shown = v.Kind;
            var (fill, border, borderWidth, dashed, ink) = PresetRideColors.Of(v.Kind);
            _box.BackgroundColor = fill;
            _box.Stroke = new Microsoft.Maui.Controls.SolidColorBrush(border);
            _box.StrokeThickness = borderWidth;
            // Dash and gap lengths 3 and 2 give the dashed border; null restores a solid one.
            _box.StrokeDashArray = dashed ? new Microsoft.Maui.Controls.DoubleCollection { 3, 2 } : null;
            _n.TextColor = ink;
            // The offline icon depends only on Kind, so updating it inside the kind-change branch
            // is enough.
            _offline.IsVisible = v.Kind == PresetBtnKind.Offline;
        }

        if (_mark.IsVisible != v.Warn) _mark.IsVisible = v.Warn;
        // Bar width is the side times the clamped progress. With a side of 54, progress 0.5 gives
        // 27 and progress 1.7 is clamped to give 54. Any kind other than Writing gives 0, which
        // hides the bar.
        double w = v.Kind == PresetBtnKind.Writing ? Math.Round(_s * Math.Clamp(v.Progress, 0, 1)) : 0;
        if (_bar.WidthRequest != w) _bar.WidthRequest = w;
        // Runs on every call, so the screen-reader text follows v.Aria even when the kind is
        // unchanged.
        Microsoft.Maui.Controls.SemanticProperties.SetDescription(this, v.Aria);
    }

    public void SetSize(double s)
    {
        // Changes under half a unit are ignored, so small floating-point differences do not
        // trigger another layout.
        if (Math.Abs(s - _s) < 0.5) return;
        _s = s;
        WidthRequest = s;
        HeightRequest = s;
        // The font scales with the side. For s = 60 at font scale 1 it is Math.Round(27 × 60 / 54)
        // = 30.
        _n.FontSize = Math.Round(Num * s / Size / Math.Max(1, FontSizes.WindowFontScale));
    }
}

/// <summary>Четыре кнопки режимов: по две в левой и правой колонке, строки делят высоту в пропорции 52:48. Размер кнопок подбирается под высоту слоя.</summary>
public sealed class PresetButtonsLayer : Microsoft.Maui.Controls.Grid
{
    /// <summary>
    /// Margin between a button and the row boundary. Top-row buttons sit at the bottom of their row
    /// and bottom-row buttons at the top, so the two buttons in a column end up 10 units apart.
    /// </summary>
    const double OffsetV = 5;
    /// <summary>Размер кнопок изменился.</summary>
    public event Action<double>? ButtonSizeChanged;
    readonly PresetButton[] _b = new PresetButton[4];
    /// <summary>Текущий размер кнопки.</summary>
    public double ButtonSize { get; private set; } = PresetButton.Size;

    public PresetButtonsLayer(Action<int> tap)
    {
        InputTransparent = false;
        // Keeps any later InputTransparent change on the layer from spreading to the buttons.
        CascadeInputTransparent = false;
        // The star rows split the height 52:48; for a height of 200 they get 104 and 96.
        RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition(new Microsoft.Maui.GridLength(52, Microsoft.Maui.GridUnitType.Star)));
        RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition(new Microsoft.Maui.GridLength(48, Microsoft.Maui.GridUnitType.Star)));
        // Both Auto side columns size to the buttons, and the star middle column takes the rest,
        // pushing the buttons to the left and right edges.
        ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star));
        ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        for (int i = 0; i < 4; i++) _b[i] = new PresetButton(i + 1, tap);
        // Index 0 goes top-left, 1 bottom-left, 2 top-right and 3 bottom-right. The views passed
        // to Show must follow this order.
        Place(_b[0], 0, 0, Microsoft.Maui.Controls.LayoutOptions.End, new Microsoft.Maui.Thickness(0, 0, 0, OffsetV));
        Place(_b[1], 1, 0, Microsoft.Maui.Controls.LayoutOptions.Start, new Microsoft.Maui.Thickness(0, OffsetV, 0, 0));
        Place(_b[2], 0, 2, Microsoft.Maui.Controls.LayoutOptions.End, new Microsoft.Maui.Thickness(0, 0, 0, OffsetV));
        Place(_b[3], 1, 2, Microsoft.Maui.Controls.LayoutOptions.Start, new Microsoft.Maui.Thickness(0, OffsetV, 0, 0));
    }

    void Place(PresetButton b, int row, int col, Microsoft.Maui.Controls.LayoutOptions v, Microsoft.Maui.Thickness m)
    {
        b.VerticalOptions = v;
        b.Margin = m;
        // GridExtensions.Add takes the column before the row, which is the reverse of this
        // method's parameter order.
        Microsoft.Maui.Controls.GridExtensions.Add(this, b, col, row);
    }

    public void Show(PresetBtnView[] views)
    {
        // Views beyond four are ignored. If the array is shorter, the remaining buttons keep
        // whatever they last showed.
        for (int i = 0; i < _b.Length && i < views.Length; i++) _b[i].Show(views[i]);
    }

    /// <summary>Подбирает размер кнопок под высоту слоя и сообщает о его смене.</summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Uses the same half-unit threshold as PresetButton.SetSize, so allocations that change
        // the size only slightly do nothing.
        var s = LayoutFitRule.ButtonSize(height);
        if (Math.Abs(s - ButtonSize) < 0.5) return;
        ButtonSize = s;
        foreach (var b in _b) b.SetSize(s);
        AppLog.Info("UI", "кнопки режимов: " + (int)s + " (строка шкалы " + (int)height + ")");
        // Raised only after every button has been resized, so handlers already see the new
        // ButtonSize.
        ButtonSizeChanged?.Invoke(s);
    }
}

/// <summary>Кнопка-вопрос, которая по нажатию показывает подсказку в диалоге.</summary>
public static class PresetHint
{
    /// <summary>Кнопка-вопрос для <paramref name="page"/> с готовым текстом подсказки.</summary>
    public static Microsoft.Maui.Controls.View Button(Microsoft.Maui.Controls.Page page, string title, string text)
        => Button(page, title, () => text);

    /// <summary>То же, но текст берётся в момент нажатия.</summary>
    public static Microsoft.Maui.Controls.View Button(Microsoft.Maui.Controls.Page page, string title, Func<string> text)
        => new IconButton("help", Ui.Muted, L.F("control.preset.hint", title), async () =>
        {
            // The text delegate runs at tap time. An exception from it or from the dialog is
            // swallowed.
            try { await PageDialogs.Host(page).DisplayAlertAsync(title, text(), L.T("common.got_it")); }
            catch { }
        },
        44, 24,
        "справка по экрану");
}

/// <summary>Рисует дуговую шкалу 0–100 % из 40 сегментов: дорожка с красной зоной, деления через 10 %, черта на 80 %, закрашенные сегменты до текущего значения и отметка пика. Без данных дорожка рисуется пунктиром.</summary>
sealed class PwmDrawable : Microsoft.Maui.Graphics.IDrawable
{
    /// <summary>
    /// PwmGauge writes these fields already clamped. Draw reads them without further checks.
    /// </summary>
    public double Value;
    public double Peak;
    public bool HasData;

    static Microsoft.Maui.Graphics.Color Track => Ui.EdgeSoft;
    static Microsoft.Maui.Graphics.Color TrackDanger => Ui.Danger.WithAlpha(0.35f);
    static Microsoft.Maui.Graphics.Color Calm => Ui.OkDeep;
    static Microsoft.Maui.Graphics.Color CalmHi => Ui.OkText;
    static Microsoft.Maui.Graphics.Color Warn => Ui.Amber;
    static Microsoft.Maui.Graphics.Color Danger => Ui.Danger;
    static Microsoft.Maui.Graphics.Color Tick => Ui.Edge;
    static Microsoft.Maui.Graphics.Color TickBig => Ui.Chevron;
    static Microsoft.Maui.Graphics.Color PeakMark => Ui.AmberText;
    static Microsoft.Maui.Graphics.Color Dead => Ui.EdgeSoft;

    public void Draw(Microsoft.Maui.Graphics.ICanvas c, Microsoft.Maui.Graphics.RectF rect)
    {
        // The arc center sits 14% of the height below the box center. The radius is the smaller of
        // half the width and height / 0.82, times 0.62; for a 300×150 box that is min(150, 182.9)
        // × 0.62 ≈ 93.
        float cx = rect.Center.X, cy = rect.Center.Y + rect.Height * 0.14f;
        float r = Math.Min(rect.Width / 2f, rect.Height / 0.82f) * 0.62f;
        // Boxes too small for a radius of 8 are left blank.
        if (r < 8) return;

        // Stroke width is 16% of the radius, but at least 6; r = 93 gives about 14.9.
        float w = Math.Max(6f, r * 0.16f);

        // дорожка и красная зона
        c.StrokeLineCap = Microsoft.Maui.Graphics.LineCap.Butt;
        for (int i = 0; i < 40; i++)
        {
            // PwmScale decides which segments form the red zone; they are drawn with the
            // translucent danger color.
            c.StrokeColor = PwmScale.SegmentInWarnZone(i) ? TrackDanger : Track;
            c.StrokeSize = w;
            Seg(c, cx, cy, r, i);
        }

        // деления: крупные на 0/50/100, мелкие через каждые 10 %
        for (int k = 0; k <= 10; k++)
        {
            double v = k * 10;
            bool big = k == 0 || k == 5 || k == 10;
            double a = PwmScale.Rad(PwmScale.AngleAt(v));
            // Ticks start 0.62 stroke widths beyond the radius, just outside the track. Big ticks
            // are 0.55 widths long and small ones 0.30.
            float r1 = r + w * 0.62f, r2 = r1 + (big ? w * 0.55f : w * 0.30f);
            c.StrokeColor = big ? TickBig : Tick;
            c.StrokeSize = big ? 2.2f : 1.4f;
            // Sine is subtracted because the canvas y axis grows downward.
            c.DrawLine(cx + (float)Math.Cos(a) * r1, cy - (float)Math.Sin(a) * r1,
                       cx + (float)Math.Cos(a) * r2, cy - (float)Math.Sin(a) * r2);
        }

        // черта на 80 %
        double lim = PwmScale.Rad(PwmScale.AngleAt(80));
        // The 80% line runs across the track, from 0.72 stroke widths inside the radius to 0.72
        // outside.
        float a1 = r - w * 0.72f, a2 = r + w * 0.72f;
        c.StrokeColor = Danger;
        c.StrokeSize = 2.6f;
        c.DrawLine(cx + (float)Math.Cos(lim) * a1, cy - (float)Math.Sin(lim) * a1,
                   cx + (float)Math.Cos(lim) * a2, cy - (float)Math.Sin(lim) * a2);

        // нет данных — тонкий пунктир по дорожке
        if (!HasData)
        {
            c.StrokeColor = Dead;
            c.StrokeSize = Math.Max(2, w * 0.22f);
            // Redrawing every second segment thinly over the track gives the dashed look. The
            // return skips the value fill and the peak mark.
            for (int i = 0; i < 40; i += 2) Seg(c, cx, cy, r, i);
            return;
        }

        // PwmScale converts the value into a count of lit segments. The loop is also capped at 40
        // so it never reaches past the last segment.
        int lit = PwmScale.LitSegments(Value);
        for (int i = 0; i < lit && i < 40; i++)
        {
            c.StrokeColor = ColorAt(PwmScale.SegmentPercent(i));
            c.StrokeSize = w;
            Seg(c, cx, cy, r, i);
        }

        // последний закрашенный сегмент — толще и цветом своей зоны
        if (lit > 0)
        {
            int z = PwmScale.Zone(Value);
            c.StrokeColor = z == 2 ? Danger : z == 1 ? Warn : CalmHi;
            c.StrokeSize = w * 1.18f;
            // Redraws the last lit segment wider, over itself. Its index is capped at 39.
            Seg(c, cx, cy, r, Math.Min(lit - 1, 39));
        }

        // отметка пика
        if (Peak > 0.5 && Peak >= Value)
        {
            double a = PwmScale.Rad(PwmScale.AngleAt(Peak));
            float a1p = r - w * 0.60f, a2p = r + w * 0.60f;
            c.StrokeColor = PeakMark;
            c.StrokeSize = 2f;
            c.DrawLine(cx + (float)Math.Cos(a) * a1p, cy - (float)Math.Sin(a) * a1p,
                       cx + (float)Math.Cos(a) * a2p, cy - (float)Math.Sin(a) * a2p);
        }
    }

    /// <summary>
    /// Each segment is a straight line between the points on the circle at the segment's start and
    /// end angles.
    /// </summary>
    static void Seg(Microsoft.Maui.Graphics.ICanvas c, float cx, float cy, float r, int i)
    {
        var (a1, a2) = PwmScale.SegmentAngles(i);
        double r1 = PwmScale.Rad(a1), r2 = PwmScale.Rad(a2);
        c.DrawLine(cx + (float)Math.Cos(r1) * r, cy - (float)Math.Sin(r1) * r, cx + (float)Math.Cos(r2) * r, cy - (float)Math.Sin(r2) * r);
    }

    static Microsoft.Maui.Graphics.Color ColorAt(double p)
    {
        int z = PwmScale.Zone(p);
        if (z == 2) return Danger;
        if (z == 1) return Warn;
        // Below the warning zone, the color blends from Calm toward Warn by the fraction WarmT
        // returns.
        return Mix(Calm, Warn, PwmScale.WarmT(p));
    }

    static Microsoft.Maui.Graphics.Color Mix(Microsoft.Maui.Graphics.Color a, Microsoft.Maui.Graphics.Color b, double t)
    {
        // Blends each channel linearly: t = 0 gives a and t = 1 gives b. Alpha is not passed, so
        // the constructor's default applies.
        return new Microsoft.Maui.Graphics.Color((float)(a.Red + (b.Red - a.Red) * t), (float)(a.Green + (b.Green - a.Green) * t), (float)(a.Blue + (b.Blue - a.Blue) * t));
    }
}

/// <summary>Дуговая шкала загрузки 0–100 % с текущим значением (<see cref="Value"/>), пиком (<see cref="Peak"/>) и признаком наличия данных (<see cref="HasData"/>).</summary>
public class PwmGauge : Microsoft.Maui.Controls.GraphicsView
{
    readonly PwmDrawable _d = new();

    public PwmGauge()
    {
        Drawable = _d;
        // Default height. Draw scales the arc to the size the view actually gets.
        HeightRequest = 150;
    }

    public static readonly Microsoft.Maui.Controls.BindableProperty ValueProperty =
        Microsoft.Maui.Controls.BindableProperty.Create(nameof(Value), typeof(double), typeof(PwmGauge), 0.0,
            Microsoft.Maui.Controls.BindingMode.OneWay,
            propertyChanged: (b, _, n) => { var g = (PwmGauge)b; g._d.Value = PwmScale.Clamp(Num(n)); g.Invalidate(); });

    public static readonly Microsoft.Maui.Controls.BindableProperty PeakProperty =
        Microsoft.Maui.Controls.BindableProperty.Create(nameof(Peak), typeof(double), typeof(PwmGauge), 0.0,
            Microsoft.Maui.Controls.BindingMode.OneWay,
            propertyChanged: (b, _, n) => { var g = (PwmGauge)b; g._d.Peak = PwmScale.Clamp(Num(n)); g.Invalidate(); });

    public static readonly Microsoft.Maui.Controls.BindableProperty HasDataProperty =
        Microsoft.Maui.Controls.BindableProperty.Create(nameof(HasData), typeof(bool), typeof(PwmGauge), false,
            Microsoft.Maui.Controls.BindingMode.OneWay,
            propertyChanged: (b, _, n) => { var g = (PwmGauge)b; g._d.HasData = n is true; g.Invalidate(); });

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Peak { get => (double)GetValue(PeakProperty); set => SetValue(PeakProperty, value); }
    public bool HasData { get => (bool)GetValue(HasDataProperty); set => SetValue(HasDataProperty, value); }

    /// <summary>
    /// A null or non-double value becomes 0.
    /// </summary>
    static double Num(object? n) => n is double d ? d : 0;
}
