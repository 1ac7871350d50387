
namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// One chart track: its traces = the series, Y range + grid = YMin/YMax
    /// and YTicks, and the min/avg/max/last stats the track header shows.
    /// </summary>
    public sealed record ParamChartTrack(
        WheelWidgetKind Kind,
        ParamTrackSlot Slot,
        double[][] Series,
        double YMin,
        double YMax,
        double[] YTicks,
        double? StatMin,
        double? StatAvg,
        double? StatMax,
        double? StatLast);

    /// <summary>
    /// The multi-track chart model: the shown kinds, the visible window, the
    /// full time span, the sample times, one track per kind, the overview
    /// bar values and the raw sample count.
    /// </summary>
    public sealed record ParamMultiChartModel(
        System.Collections.Generic.IReadOnlyList<WheelWidgetKind> Kinds,
        ParamChartWindow Window,
        long FullFromMs,
        long FullToMs,
        long[] TimesMs,
        ParamChartTrack[] Tracks,
        double[] Overview,
        int RawCount);
}
