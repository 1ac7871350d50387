using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

public class RideBarsView : GraphicsView
{
    private readonly RideBarsDrawable _d = new();

    public RideBarsView()
    {
        Drawable = _d;
        BackgroundColor = Colors.Transparent;
        // Only the first touch's down point is kept; no touch means no tap can follow.
        StartInteraction += (_, e) => _down = e.Touches.Length == 0 ? null : e.Touches[0];
        CancelInteraction += (_, _) => _down = null;
        EndInteraction += (_, e) =>
        {
            // Fires only when both down and up lie in the battery band and moved less than TapSlop
            // on each axis, so drags and swipes never count.
            if (_down is PointF down && e.Touches.Length != 0)
            {
                var up = e.Touches[0];
                if (down.Y <= BatteryBandBottom && up.Y <= BatteryBandBottom
                    && Math.Abs(down.X - up.X) < TapSlop && Math.Abs(down.Y - up.Y) < TapSlop)
                    BatteryTapped?.Invoke();
            }
            _down = null;
        };
    }

    /// <summary>Battery-band tap target: a touch that begins and ends above this y (dp), moving less
    /// than <see cref="TapSlop"/> on both axes, fires <see cref="BatteryTapped"/>.</summary>
    public const float BatteryBandBottom = 46;
    public const float TapSlop = 18; // tap slop (±18 dp both axes) — swipes can't count
    private PointF? _down;
    /// <summary>Raised when the battery band is tapped.</summary>
    public event Action? BatteryTapped;

    public void Update(double batteryPercent, RideRange range, bool hasData)
    {
        _d.Battery = batteryPercent;
        _d.Range = range;
        _d.HasData = hasData;
        Invalidate();
    }
}
