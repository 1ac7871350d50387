namespace EucAppProject.Mobile.Services
{
    /// <summary>One polyline on a parameter chart. <see cref="Values"/> aligns 1:1 with the chart's TimesMs axis; use double.NaN to
    /// break the line and render a gap rather than interpolating (e.g. missed impact-filter samples).</summary>
    public sealed record ParamChartSeries(string LabelKey, ParamSeriesTone Tone, double[] Values);

    /// <summary>
    /// A fully prepared, language-neutral (apart from the two LabelKey fields, which the page resolves at display time) description
    /// of one parameter chart: the widget, the window, the already-unit-converted Y range and ticks, and one series per trace.
    /// The renderer consumes this instead of raw DB samples.
    /// </summary>
    /// <param name="Kind">The widget this chart is for.</param>
    /// <param name="Window">The displayed time window.</param>
    /// <param name="Unit">The unit <see cref="YMin"/>/<see cref="YMax"/>/<see cref="YTicks"/> are already expressed in — the
    /// caller owns the conversion so the renderer stays a pure mapping of inputs to coordinates.</param>
    /// <param name="IsThreeLineTemp">True when <see cref="Series"/> is the three-line Coil/MOS/PCB temperature presentation
    /// rather than the single Temp1 trace.</param>
    /// <param name="TimesMs">Shared X axis: the sample time per point, in Unix ms. Its length is
    /// "this chart's point count" and must equal every <see cref="ParamChartSeries.Values"/> array's length.</param>
    /// <param name="Series">The data lines plus their colour tone.</param>
    /// <param name="YMin">Bottom of the chart frame, in <see cref="Unit"/>.</param>
    /// <param name="YMax">Top of the chart frame, in <see cref="Unit"/>.</param>
    /// <param name="YTicks">The horizontal guide lines to draw.</param>
    /// <param name="StatMin">Summary min, or null when this chart has no numeric series.</param>
    /// <param name="StatAvg">Summary average, or null when this chart has no numeric series.</param>
    /// <param name="StatMax">Summary max, or null when this chart has no numeric series.</param>
    /// <param name="StatLast">The last (latest on-screen) value; null when this chart has no numeric series.</param>
    /// <param name="RawCount">Unfiltered bucket count in the window.</param>
    public sealed record ParamChartModel(
        WheelWidgetKind Kind,
        ParamChartWindow Window,
        string Unit,
        bool IsThreeLineTemp,
        long[] TimesMs,
        ParamChartSeries[] Series,
        double YMin,
        double YMax,
        double[] YTicks,
        double? StatMin,
        double? StatAvg,
        double? StatMax,
        double? StatLast,
        int RawCount);
}
