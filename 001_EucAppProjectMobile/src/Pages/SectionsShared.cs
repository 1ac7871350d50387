namespace EucAppProject.Mobile.Pages;

/// <summary>
/// The sections the app can show.
/// </summary>
public enum SectionKind { Locations, Community, Settings,
    LiveBroadcast, TrackRecording, Navigation, Wheel, Tracks }

/// <summary>
/// All selects every settings group; the others select one.
/// </summary>
public enum SettingsPart
{
    All,
    View,
    /// <summary>The look cards: the same part as View.</summary>
    Appearance = View,
    Voice,
    Diagnostics
}
