/*
 * Turns a pan gesture's total offset into a page step and gives the slide offsets for animating
 * it.
 */
namespace EucAppProject.Mobile.Services;

public static class SwipeDecision
{
    public const double MinDistance = 60;

    public const double HorizontalRatio = 1.6;

    public static int From(double totalX, double totalY, double minDistance = MinDistance)
    {
        var ax = Math.Abs(totalX);
        var ay = Math.Abs(totalY);

        if (ax < minDistance) return 0;
        if (ax < ay * HorizontalRatio) return 0;

        // A leftward drag (negative X) gives 1 and a rightward one -1; X -100 with Y 50 passes
        // because 100 ≥ 60 and 100 ≥ 80.
        return totalX < 0 ? 1 : -1;
    }
}

public static class PageSlide
{
    public const uint OutMs = 130;

    public const uint InMs = 190;

    public static double OutOffset(int direction, double width)
        => direction > 0 ? -width : width;

    public static double InOffset(int direction, double width)
        => direction > 0 ? width : -width;
}
