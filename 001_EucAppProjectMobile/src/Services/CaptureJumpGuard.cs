/*
 * Holds back territory growth after a sudden GPS jump of at least 1 km made at 200 km/h or more
 * from an anchor point. NoteFast arms the guard for an anchor sequence, Judge then rules on each
 * later point against that anchor and the most recent far point, and Reset or a new anchor
 * sequence disarms it. TakeTold lets a caller announce each arming once.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Скачок следа: немой GPS не проглатывает дыру. После скачка от 1 км точки не растят земли, пока GPS не
/// вернулся к следу или колесо не проехало не меньше 0,7 скачка. Замок ставится при скорости от 200 км/ч.
/// </summary>
public sealed class CaptureJumpGuard
{
    public const double JumpMinM = 1000;
    public const double WheelShare = 0.7;
    public const double NearJumpShare = 0.5;
    public const double JumpKmh = 200;

    /// <summary>
    /// The anchor fields (_aSeq, position, wheel reading and tag) are meaningful only while _armed
    /// is true; Reset does not clear them.
    /// </summary>
    private bool _armed;
    private int _aSeq;
    private double _aLat, _aLon, _aWheelM = double.NaN;
    private int _aTag;
    /// <summary>
    /// The last anchor sequence already weighed for arming, so one anchor is evaluated at most
    /// once, whether or not it armed.
    /// </summary>
    private int _evalSeq = int.MinValue;
    /// <summary>
    /// The latest far point of the jump; Judge moves it to each refused point.
    /// </summary>
    private double _jLat, _jLon;
    private bool _told;

    public bool Armed => _armed;
    public double JumpM => _armed ? HaversineM(_aLat, _aLon, _jLat, _jLon) : 0;

    /// <summary>
    /// Returns true once per arming, so a caller can announce each jump a single time.
    /// </summary>
    public bool TakeTold() { if (!_armed || _told) return false; _told = true; return true; }

    public void Reset() { _armed = false; _told = false; _evalSeq = int.MinValue; }

    public void NoteFast(int aSeq, double aLat, double aLon, double aWheelM, int aTag, double aStepM,
        double lat, double lon, double kmh)
    {
        var jumpM = HaversineM(aLat, aLon, lat, lon);
        // While armed on the same anchor, a later far point only updates the jump position and
        // never re-arms.
        if (_armed && _aSeq == aSeq)
        {
            if (jumpM >= JumpMinM) { _jLat = lat; _jLon = lon; }
            return;
        }
        if (jumpM < JumpMinM || _evalSeq == aSeq) return;
        _evalSeq = aSeq;
        // Arms only at high speed and only when the anchor itself was reached by a step under 1
        // km. Example: anchor reached by a 20 m step, next fix 1500 m away at 250 km/h, so the
        // guard arms.
        if (kmh >= JumpKmh && aStepM < JumpMinM)
        {
            _armed = true;
            _told = false;
            _aSeq = aSeq; _aLat = aLat; _aLon = aLon; _aWheelM = aWheelM; _aTag = aTag;
            _jLat = lat; _jLon = lon;
        }
    }

    public enum Verdict { Take, WheelOk, Refuse }

    public (Verdict Verdict, double JumpM, double WheelVsAnchor) Judge(int aSeq, double lat, double lon, double wheelM, int tag)
    {
        if (!_armed) return (Verdict.Take, 0, double.NaN);
        // A different anchor sequence means the trail moved on, so the guard disarms and takes the
        // point.
        if (aSeq != _aSeq) { Reset(); return (Verdict.Take, 0, double.NaN); }
        var jumpM = HaversineM(_aLat, _aLon, lat, lon);
        var gapM = HaversineM(_aLat, _aLon, _jLat, _jLon);
        var closeM = HaversineM(_jLat, _jLon, lat, lon);
        // Takes points back within 1 km of the anchor, and points more than half the gap away from
        // the last jump point. With a 2000 m gap, a point 1200 m from the jump point is taken.
        if (jumpM < JumpMinM || closeM > NearJumpShare * gapM) return (Verdict.Take, jumpM, double.NaN);
        double vs = double.NaN;
        // Wheel progress counts only when both readings exist and share the same non-zero tag.
        if (!double.IsNaN(_aWheelM) && _aTag != 0 && tag == _aTag && !double.IsNaN(wheelM))
            vs = wheelM - _aWheelM;
        // The wheel must cover at least 0.7 of the jump: for a 2000 m jump, 1500 m passes and 1300
        // m does not.
        if (!double.IsNaN(vs) && vs >= WheelShare * jumpM) return (Verdict.WheelOk, jumpM, vs);
        _jLat = lat; _jLon = lon;
        return (Verdict.Refuse, jumpM, vs);
    }

    public static double HaversineM(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Great-circle distance on a 6371 km sphere; Min(1, …) keeps rounding error from pushing
        // Asin past its domain.
        return 6371000 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
