/*
 * Draws a spinning wheel. A GraphicsView hosts a drawable that paints the tire, rim, eight spokes
 * and hub, and a dispatcher timer advances the drawable's angle and repaints. Changes to
 * IsRunning, Loaded and Unloaded all start or stop one shared timer, so the wheel turns only while
 * the view is attached and the flag is set. The angle is the shared state: each tick writes it and
 * Draw reads it on every frame.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Dispatching;

namespace EucAppProject.Mobile.Controls;

/// <summary>Вращающееся колесо: шина, обод, 8 спиц, повёрнутых на <c>Angle</c>, и ступица;
/// вращение останавливается при <c>IsRunning=false</c>.</summary>
public class WheelSpinner : GraphicsView
{
    public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(
        nameof(IsRunning), typeof(bool), typeof(WheelSpinner), false,
        propertyChanged: OnIsRunningChanged);

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    private readonly WheelDrawable _drawable = new();
    /// <summary>
    /// Null while stopped; Start checks it so that no second timer is created.
    /// </summary>
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Each tick measures real elapsed time from this value, so the speed stays 320 degrees per
    /// second even when ticks arrive late.
    /// </summary>
    private DateTime _lastTick;
    private const float DegreesPerSecond = 320f;

    public WheelSpinner()
    {
        Drawable = _drawable;
        BackgroundColor = Colors.Transparent;

        // Defaults to 88 by 88 when no size request is set.
        if (WidthRequest <= 0) WidthRequest = 88;
        if (HeightRequest <= 0) HeightRequest = 88;

        // If the view was unloaded while IsRunning stayed true, Loaded resumes it; Unloaded stops
        // the timer so a detached view stops ticking.
        Loaded += (_, _) => { if (IsRunning) Start(); };
        Unloaded += (_, _) => Stop();
    }

    private static void OnIsRunningChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var spinner = (WheelSpinner)bindable;
        if ((bool)newValue) spinner.Start();
        else spinner.Stop();
    }

    private void Start()
    {
        if (_timer is not null) return;
        // Reset here so the first delta counts from this start and not from an earlier run.
        _lastTick = DateTime.UtcNow;
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += (_, _) =>
        {
            var now = DateTime.UtcNow;
            float deltaSeconds = (float)(now - _lastTick).TotalSeconds;
            _lastTick = now;

            // For example, a 16 ms tick adds 0.016 × 320 = 5.12 degrees.
            _drawable.Angle += deltaSeconds * DegreesPerSecond;
            // Keeps the angle below 360 so it does not grow without bound over a long run; the
            // picture is the same.
            _drawable.Angle %= 360f;
            Invalidate();
        };
        _timer.Start();
    }

    private void Stop()
    {
        _timer?.Stop();
        // Clearing the timer lets the next Start create a new one.
        _timer = null;
    }
}

internal class WheelDrawable : IDrawable
{
    private static readonly Color TireOuter = Color.FromArgb("#0A0E12");
    private static readonly Color TireHi    = Color.FromArgb("#3A4754");
    private static readonly Color Rim       = Color.FromArgb("#243A38");
    private static readonly Color Spoke     = Color.FromArgb("#2DD4BF");
    private static readonly Color HubA      = Color.FromArgb("#5BE3D2");
    private static readonly Color HubB      = Color.FromArgb("#1E9A8B");
    private static readonly Color Glint     = Color.FromArgb("#BAFFF4");

    public float Angle { get; set; }

    public void Draw(ICanvas c, RectF rect)
    {
        float cx = rect.Center.X;
        float cy = rect.Center.Y;
        // Fits the shorter side with a 2-unit margin so the outline is not clipped; an 88×88 view
        // gives r = 42.
        float r = Math.Min(rect.Width, rect.Height) / 2f - 2;

        // tire
        var tire = new RadialGradientPaint
        {
            StartColor = TireHi, EndColor = TireOuter,
            Center = new Point(0.38, 0.34), Radius = 0.75
        };
        c.SetFillPaint(tire, new RectF(cx - r, cy - r, r * 2, r * 2));
        c.FillCircle(cx, cy, r);

        c.StrokeColor = TireOuter;
        c.StrokeSize = 2;
        c.DrawCircle(cx, cy, r);

        // rim
        float inner = r * 0.8f;
        c.StrokeColor = Rim;
        c.StrokeSize = 2;
        c.DrawCircle(cx, cy, inner);

        // spokes (rotated)
        float spokeLen = r * 0.3f;
        c.StrokeColor = Spoke;
        // Spoke thickness scales with the radius but never drops below 2.5; at r = 42 it is 2.52.
        c.StrokeSize = Math.Max(2.5f, r * 0.06f);
        c.StrokeLineCap = LineCap.Round;
        for (int i = 0; i < 8; i++)
        {
            // The eight spokes sit 45 degrees apart, all shifted by Angle, and the angle is
            // converted to radians for Cos and Sin.
            double rad = (Angle + i * 45.0) * Math.PI / 180.0;
            float x1 = cx + (float)Math.Cos(rad) * spokeLen;
            float y1 = cy + (float)Math.Sin(rad) * spokeLen;
            float x2 = cx + (float)Math.Cos(rad) * inner;
            float y2 = cy + (float)Math.Sin(rad) * inner;
            c.DrawLine(x1, y1, x2, y2);
        }

        // hub
        var hub = new RadialGradientPaint
        {
            StartColor = HubA, EndColor = HubB,
            Center = new Point(0.4, 0.36), Radius = 0.75
        };
        c.SetFillPaint(hub, new RectF(cx - spokeLen, cy - spokeLen, spokeLen * 2, spokeLen * 2));
        c.FillCircle(cx, cy, spokeLen);

        c.StrokeColor = TireOuter;
        c.StrokeSize = 1.5f;
        c.DrawCircle(cx, cy, spokeLen);

        // glint
        c.FillColor = Glint;
        // Alpha is canvas state, so it is set back to 1 after the glint is drawn.
        c.Alpha = 0.7f;
        c.FillCircle(cx - spokeLen * 0.3f, cy - spokeLen * 0.3f, spokeLen * 0.28f);
        c.Alpha = 1f;
    }
}
