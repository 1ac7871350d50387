/*
 * Builds small controls for the settings and progress screens. SettingsSections turns a section
 * title into a new page instance. SignalBars and SignalBarsView both show a four-bar signal level:
 * the first recolours grid BoxViews, the second paints on a canvas and redraws only on change.
 * SignInBanner opens the login flow when tapped and ignores taps while that is in progress.
 * SkillChartView and SkillSparkView draw a points line from coordinates computed by SkillChart,
 * and the chart raises Picked with the index of the nearest point after a short tap.
 */
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;

namespace EucAppProject.Mobile.Controls;

// Разделы экрана «Настройки»: страница по заголовку раздела.
public static class SettingsSections {
    /// <summary>
    /// Matches the exact title string and builds a fresh page on every call. Any unknown title
    /// gives null, and so does "Колесо" when no WheelSession can be resolved.
    /// </summary>
    public static Page? Make(string title, ApiClient api) => title switch {
        "Колесо" => Resolve<WheelSession>() is { } session ? new WheelParamsPage(session) : null,
        "Запись трека" => new RecordingSettingsPage(),
        "Навигация" => new NavigationSettingsPage(),
        "Оповещение о падении" => new FallAlertPage(api),
        "Трансляция" => new BroadcastSettingsPage(api),
        "Захват" => new CaptureSettingsPage(),
        "Звук и голос" => new SettingsPage(SettingsPart.Voice),
        "Озвучка сообщений" => new NotifyWatchSettingsPage(),
        "Вид" => new SettingsPage(SettingsPart.View),
        "Диагностика" => new SettingsPage(SettingsPart.Diagnostics),
        "Справка" => new HelpPage(),
        "Версии" => HelpPage.Versions(null),
        "Администрирование" => new AdminHubPage(api),
        _ => null
    };

    // Сервис из контейнера приложения; null, если приложение ещё не поднято.
    static T? Resolve<T>() where T : class {
        // Each step returns null instead of throwing, so asking for a page before the MAUI host is
        // built is harmless. GetService also returns null when the type is not registered.
        var app = IPlatformApplication.Current;
        if (app == null) return null;
        var services = app.Services;
        if (services == null) return null;
        return services.GetService<T>();
    }
}

// 4 чёрточки сигнала: высота столбика 6–18, неактивные — цвета Ui.Edge.
public sealed class SignalBars : Grid {
    readonly BoxView[] _bars = new BoxView[4];

    public SignalBars() {
        // With 22 px width and three 2 px gaps, each of the four star columns gets 4 px.
        WidthRequest = 22; HeightRequest = 18; ColumnSpacing = 2; InputTransparent = true; VerticalOptions = LayoutOptions.Center;
        for (var i = 0; i < _bars.Length; i++) {
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Bar heights are 6, 10, 14 and 18 for i = 0..3. End alignment keeps all bars on a
            // common baseline.
            _bars[i] = new BoxView {
                HeightRequest = 6 + i * 4, CornerRadius = 1,
                VerticalOptions = LayoutOptions.End, Color = Ui.Edge, InputTransparent = true
            };
            this.Add(_bars[i], i, 0);
        }
    }

    // Цвет ставится только тем столбикам, у которых он другой — не дёргать свойство зря.
    public void Set(int bars, Color on) {
        for (var i = 0; i < _bars.Length; i++) {
            // Bars light from the left. For example, bars = 2 lights columns 0 and 1. Zero or a
            // negative count leaves all bars off, and 4 or more lights all of them.
            var c = i < bars ? on : Ui.Edge;
            if (_bars[i].Color != c) _bars[i].Color = c;
        }
    }
}

// Чёрточки сигнала, нарисованные на холсте: цвет по тону (Ui.OkText/AmberText/Red).
// Перерисовка только при изменении числа столбиков или тона.
public sealed class SignalBarsView : GraphicsView {
    readonly D _d = new();
    /// <summary>
    /// Starts at -1 so the first Update with a real count passes the unchanged check below and
    /// draws.
    /// </summary>
    int _bars = -1;
    SignalTone _tone;

    public SignalBarsView() {
        Drawable = _d; WidthRequest = 20; HeightRequest = 16; VerticalOptions = LayoutOptions.Center;
        // Stays hidden until an Update reports Visible.
        InputTransparent = true; BackgroundColor = Colors.Transparent; IsVisible = false;
    }

    public void Update(SignalBarsState state) {
        // Visibility is applied before the early return, so it still changes when bars and tone
        // are unchanged.
        if (IsVisible != state.Visible) IsVisible = state.Visible;
        if (state.Bars == _bars && state.Tone == _tone) return;
        _bars = state.Bars; _tone = state.Tone;
        // The drawable holds its own copy because Draw reads only D's fields. Invalidate then
        // schedules a repaint.
        _d.Bars = state.Bars; _d.Tone = state.Tone;
        Invalidate();
    }

    /// <summary>
    /// Any tone other than these three falls back to the neutral EdgeSoft.
    /// </summary>
    internal static Color ToneColor(SignalTone t) => t switch {
        SignalTone.Ok => Ui.OkText,
        SignalTone.Amber => Ui.AmberText,
        SignalTone.Bad => Ui.Red,
        _ => Ui.EdgeSoft
    };

    sealed class D : IDrawable {
        public int Bars;
        public SignalTone Tone;
        public void Draw(ICanvas c, RectF rect) {
            if (rect.Width < 4f || rect.Height < 2f) return;
            // The gap is 12% of the width but at least 1. For a 20 px view: gap = 2.4 and bar
            // width = (20 − 7.2) / 4 = 3.2.
            var gap = Math.Max(1f, rect.Width * 0.12f);
            var bw = (rect.Width - 3 * gap) / 4f;
            var on = ToneColor(Tone);
            var off = Ui.EdgeSoft.WithAlpha(0.55f);
            for (var i = 0; i < 4; i++) {
                // Heights are 32%, 54%, 76% and 98% of the rect. At 16 px tall that is about 5.1,
                // 8.6, 12.2 and 15.7, each drawn up from the bottom edge.
                var h = rect.Height * (0.32f + 0.22f * i);
                var x = rect.Left + i * (bw + gap);
                c.FillColor = i < Bars ? on : off;
                // The corner radius is capped at 1.5 and at half the bar width, so thin bars do
                // not round into pills.
                c.FillRoundedRectangle(x, rect.Bottom - h, bw, h, Math.Min(bw / 2f, 1.5f));
            }
        }
    }
}

// Плашка «Вы не вошли»: напоминает о входе, по нажатию открывает вход.
public sealed class SignInBanner : ContentView {
    // Защита от повторного нажатия, пока открывается вход.
    bool _going;
    /// <summary>
    /// Passed unchanged to Nav.OpenLoginAsync. It runs after a successful login.
    /// </summary>
    readonly Func<INavigation, Task>? _then;

    // Цвета плашки и кнопки.
    static Color Bg => Ui.WarnTint;
    static Color Edge => Ui.Amber;
    static Color ActionBg => Ui.Accent;
    static Color ActionText => Ui.AccentDeep;

    // compact — одна короткая строка без описания.
    // then — что сделать после входа (передаётся окну входа).
    public SignInBanner(bool compact = false, Func<INavigation, Task>? then = null) {
        _then = then;
        var text = new Label {
            Text = "🔒 " + (compact ? SignInGate.BannerCompact : SignInGate.BannerTitle),
            TextColor = Ui.Ink, FontSize = 14, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap
        };
        var copy = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        copy.Add(text);
        // The longer explanatory line appears only in the full, non-compact form.
        if (!compact) copy.Add(new Label {
            Text = SignInGate.BannerText, TextColor = Ui.Ink, FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap
        });
        // Голая надпись читалась обычным предложением и кнопку не выдавала: наружу — бордер.
        var button = new Border {
            BackgroundColor = ActionBg, StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 18 },
            Padding = new Thickness(14, compact ? 6 : 9), VerticalOptions = LayoutOptions.Center,
            Content = new Label {
                Text = SignInGate.BannerAction, TextColor = ActionText, FontSize = 16, FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
            }
        };
        // The button Border has no handler of its own. It gets an accessibility description, while
        // the tap is handled by the whole frame below.
        SemanticProperties.SetDescription(button, L.T("control.sign_in_banner.desc"));
        var row = new Grid {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        row.Add(copy, 0, 0);
        row.Add(button, 1, 0);
        var frame = new Border {
            BackgroundColor = Bg, Stroke = new SolidColorBrush(Edge), StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(12, compact ? 6 : 8), Margin = new Thickness(0, 2, 0, compact ? 2 : 6),
            Content = row
        };
        // The recognizer sits on the outer frame, so a tap anywhere on the banner opens login.
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await GoAsync();
        frame.GestureRecognizers.Add(tap);
        Content = frame;
    }

    async Task GoAsync() {
        // A second tap while login is still opening returns here. The finally block clears the
        // flag even if opening fails, so the banner stays usable.
        if (_going) return;
        _going = true;
        try {
            AppLog.Info("UI", "плашка «Вы не вошли»: войти");
            await Nav.OpenLoginAsync(_then);
        }
        finally { _going = false; }
    }
}

// График прогрессии: линия очков по времени; короткое нажатие выбирает ближайшую точку.
public sealed class SkillChartView : GraphicsView {
    /// <summary>
    /// The left padding holds the min and max score labels, and the bottom padding holds the two
    /// date labels.
    /// </summary>
    const float PadL = 34f, PadB = 18f, PadT = 10f, PadR = 10f;
    PointF? _down;
    const float TapSlop = 12f;
    public event Action<int>? Picked;

    readonly D _d = new();

    public SkillChartView() {
        Drawable = _d;
        HeightRequest = 220;
        // Records where the touch started. EndInteraction compares against it to tell a tap from a
        // scroll.
        StartInteraction += (_, e) => _down = e.Touches.Length > 0 ? e.Touches[0] : null;
        CancelInteraction += (_, _) => _down = null;
        EndInteraction += (_, e) => {
            var down = _down; _down = null;
            // Width ≤ 44 (PadL + PadR) would leave no plot width. Taps on an empty series or
            // without a recorded start are ignored too.
            if (down is not { } from || e.Touches.Length == 0 || _d.Series.Count == 0 || Width <= 44) return;
            var p = e.Touches[0];
            if (Math.Abs(p.X - from.X) > TapSlop || Math.Abs(p.Y - from.Y) > TapSlop) return; // свайп прокрутки, не тап
            // Recomputes the same mapping Draw uses, over the padded plot area. It then searches
            // by X relative to the plot's left edge. A negative index means no point and is not
            // reported.
            var idx = SkillChart.Nearest(SkillChart.Map(_d.Series, (float)Width - PadL - PadR, (float)Height - PadT - PadB), p.X - PadL);
            if (idx >= 0) Picked?.Invoke(idx);
        };
    }

    /// <summary>
    /// Replaces the series and updates the screen-reader text from the first and last scores, then
    /// requests a redraw.
    /// </summary>
    public void Set(IReadOnlyList<SkillPoint> series) {
        _d.Series = series;
        SemanticProperties.SetDescription(this, series.Count == 0
            ? L.T("control.skill_chart.desc_empty")
            : L.F("control.skill_chart.desc", series[0].Points, series[^1].Points));
        Invalidate();
    }

    sealed class D : IDrawable {
        public IReadOnlyList<SkillPoint> Series = Array.Empty<SkillPoint>();
        public void Draw(ICanvas c, RectF r) {
            var area = new RectF(r.X + PadL, r.Y + PadT, r.Width - PadL - PadR, r.Height - PadT - PadB);
            // Plots smaller than 20 px in either direction draw nothing, not even the axis.
            if (area.Width < 20 || area.Height < 20) return;
            c.StrokeColor = Ui.Edge; c.StrokeSize = 1;
            c.DrawLine(area.X, area.Bottom, area.Right, area.Bottom); // ось времени
            // With no data, the time axis is still drawn, with a centered empty-state message
            // above it.
            if (Series.Count == 0) {
                c.FontColor = Ui.Muted; c.FontSize = 12;
                c.DrawString(L.T("control.skill_chart.empty"), area, HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }
            var map = SkillChart.Map(Series, area.Width, area.Height);
            c.FontSize = 10;
            c.FontColor = Ui.Muted;
            c.StrokeDashPattern = new float[] { 3, 4 };
            foreach (var (y, lbl) in map.Levels) {
                c.StrokeColor = Ui.Edge;
                c.DrawLine(area.X, area.Y + y, area.Right, area.Y + y);
                // Each level label is right-aligned in a 98 px box that ends just above its dashed
                // line.
                c.DrawString(lbl, new RectF(area.Right - 100, area.Y + y - 13, 98, 12), HorizontalAlignment.Right, VerticalAlignment.Top);
            }
            // Clears the dash pattern so the series line and dots are drawn solid.
            c.StrokeDashPattern = Array.Empty<float>();
            // A line needs at least two points. The dots below are drawn for every point, so a
            // single score still shows.
            if (map.Pts.Count >= 2) {
                var path = new PathF();
                path.MoveTo(area.X + map.Pts[0].X, area.Y + map.Pts[0].Y);
                for (var i = 1; i < map.Pts.Count; i++) path.LineTo(area.X + map.Pts[i].X, area.Y + map.Pts[i].Y);
                c.StrokeColor = Ui.Accent; c.StrokeSize = 2; c.StrokeLineJoin = LineJoin.Round;
                c.DrawPath(path);
            }
            c.FillColor = Ui.Accent;
            foreach (var p in map.Pts) c.FillCircle(area.X + p.X, area.Y + p.Y, 3.5f);
            // подписи шкалы очков
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Max is written at the top and min at the bottom of the left padding, in invariant
            // culture.
            c.DrawString(map.Max.ToString(inv), new RectF(r.X, area.Y - 2, PadL - 4, 12), HorizontalAlignment.Right, VerticalAlignment.Top);
            c.DrawString(map.Min.ToString(inv), new RectF(r.X, area.Bottom - 10, PadL - 4, 12), HorizontalAlignment.Right, VerticalAlignment.Top);
            // The first and last dates split the bottom strip into halves, aligned to the left and
            // right ends.
            c.DrawString(GarageText.Date(Series[0].Utc), new RectF(area.X, area.Bottom + 3, area.Width / 2, 12), HorizontalAlignment.Left, VerticalAlignment.Top);
            c.DrawString(GarageText.Date(Series[^1].Utc), new RectF(area.X + area.Width / 2, area.Bottom + 3, area.Width / 2, 12), HorizontalAlignment.Right, VerticalAlignment.Top);
        }
    }
}

// Мини‑график прогрессии в строке списка: линия по значениям, цвет задаёт вызывающий.
public sealed class SkillSparkView : GraphicsView {
    /// <summary>
    /// Values and colour are fixed at construction. Nothing here updates them afterwards.
    /// </summary>
    public SkillSparkView(IReadOnlyList<double?> values, Color color) {
        _d.Values = values; _d.Color = color;
        Drawable = _d;
        HeightRequest = 28;
        WidthRequest = 120;
        InputTransparent = true;
    }

    readonly D _d = new();

    sealed class D : IDrawable {
        public IReadOnlyList<double?> Values = Array.Empty<double?>();
        public Color Color = Ui.Accent;
        public void Draw(ICanvas c, RectF r) {
            // Uses a 3 px inset on each side: Spark gets a rect 6 px smaller, and each point is
            // shifted by 3.
            var pts = SkillChart.Spark(Values, r.Width - 6, r.Height - 6);
            if (pts.Count == 0) return;
            c.StrokeColor = Color; c.StrokeSize = 2; c.StrokeLineJoin = LineJoin.Round;
            // A single value is drawn as a 2.5 px dot, because a path needs two points.
            if (pts.Count == 1) {
                c.FillColor = Color;
                c.FillCircle(r.X + 3 + pts[0].X, r.Y + 3 + pts[0].Y, 2.5f);
                return;
            }
            var path = new PathF();
            path.MoveTo(r.X + 3 + pts[0].X, r.Y + 3 + pts[0].Y);
            for (var i = 1; i < pts.Count; i++) path.LineTo(r.X + 3 + pts[i].X, r.Y + 3 + pts[i].Y);
            c.DrawPath(path);
        }
    }
}
