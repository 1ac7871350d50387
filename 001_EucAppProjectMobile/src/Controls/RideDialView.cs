using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

public class RideDialView : GraphicsView
{
    private readonly RideDialDrawable _d = new();

    public RideDialView()
    {
        Drawable = _d;
        BackgroundColor = Colors.Transparent;
    }

    /// <summary>Horizontal space the dial must leave clear for a caller's overlays: the dial sizes
    /// itself as if its centered column were this much narrower on each side. 0 = no reservation.</summary>
    public float SideReserve
    {
        // Setting it redraws at once, because the dial's radius depends on it.
        get => _d.SideReserve;
        set
        {
            _d.SideReserve = value;
            Invalidate();
        }
    }

    public void Update(double speed, double pwm, double maxSpeed, double maxPwm, bool hasData)
    {
        _d.Speed = speed;
        _d.Pwm = pwm;
        _d.MaxSpeed = maxSpeed;
        _d.MaxPwm = maxPwm;
        _d.HasData = hasData;
        Invalidate();
    }
}
