/*
 * Update copies the state, trip, range estimate and data flag onto the single drawable this view
 * paints with, then invalidates so the next draw uses them.
 */
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Controls;

// Hand-drawn cluster.
public class ClusterGaugeView : GraphicsView
{
    private readonly ClusterDrawable _d = new();
    public ClusterGaugeView() => Drawable = _d;

    public void Update(SvState s, WheelTrip trip, RangeEstimate range, bool hasData)
    {
        _d.State   = s;
        _d.Trip    = trip;
        _d.Range   = range;
        _d.HasData = hasData;
        Invalidate();
    }
}
