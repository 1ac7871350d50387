namespace EucAppProject.Mobile.Services;

using System.Collections.Generic;

/// <summary>Runtime options for route publishing.</summary>
public sealed class RidePublishOptions
{
    /// <summary>Default route-cut radius, metres.</summary>
    public const double DefaultCutRadiusM = 300;

    /// <summary>
    /// Default cap on the number of published rides.
    /// </summary>
    public const int MaxPublishedDefault = 20;

    /// <summary>Route-cut radius, metres.</summary>
    public double CutRadiusM = DefaultCutRadiusM;
}

/// <summary>Decoded published ride data.</summary>
public sealed class RidePublishDecoded
{
    public int Version;
    public string SummaryJson = "";
    public List<long> Ms = [];
    /// <summary>
    /// Parallel series with one entry per time in Ms.
    /// </summary>
    public List<double> Kmh = [], Pwm = [], VoltageV = [], BatteryA = [], PhaseA = [], TempC = [];
    public List<long> OdoM = [];
    public List<(int I, double Lat, double Lon)> Track = [];
    public List<(long Ms, string Text)> Marks = [];
}
