/*
 * Describes one preset button and builds its label text from the slot number and the button state.
 */
namespace EucAppProject.Mobile.Services;

public sealed record PresetBtnView(int N, PresetBtnKind Kind, string Name, bool Warn, double Progress)
{
    /// <summary>
    /// Empty and writing states leave out the name; only active and the default ready state add the
    /// unconfirmed note, and only when Warn is set.
    /// </summary>
    public string Aria => L.F("wpreset.aria", N, Kind switch
    {
        PresetBtnKind.Empty => L.T("wpreset.state.empty"),
        PresetBtnKind.Offline => L.F("wpreset.state.offline", Name),
        PresetBtnKind.Active => L.F("wpreset.state.active", Name) + (Warn ? L.T("wpreset.state.unconfirmed") : ""),
        PresetBtnKind.Pending => L.F("wpreset.state.pending", Name),
        PresetBtnKind.Writing => L.T("wpreset.state.writing"),
        _ => L.F("wpreset.state.ready", Name) + (Warn ? L.T("wpreset.state.unconfirmed") : ""),
    });
}
