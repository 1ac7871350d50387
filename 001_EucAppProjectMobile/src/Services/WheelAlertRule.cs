/*
 * Describes one alert: its kind, display text, trigger threshold, on/off switch, priority and
 * debounce and repeat timing, plus the record produced when a rule fires, carrying its spoken
 * phrase and value.
 */
namespace EucAppProject.Mobile.Services;

public sealed class WheelAlertRule
{
    public WheelAlertKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Unit { get; init; } = "";
    public double Threshold { get; set; }
    public bool Enabled { get; set; } = true;
    public int Priority { get; init; }
    public int DebounceSec { get; init; }
    public int RepeatSec { get; init; }
    public string Note { get; init; } = "";
    public bool IgnoreQuiet { get; init; }
}

public sealed record WheelAlertFire(WheelAlertKind Kind, string Phrase, double Value, int Priority);
