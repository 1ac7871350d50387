/*
 * Holds one immutable set of string values, identified by a key and a title, with a flag marking
 * light variants.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Because this is a positional record, two instances are equal only when all 46 members match, and
/// with-expressions copy an instance while replacing chosen members. Nearly every parameter is a
/// string, so reordering them changes what positional calls assign without a compile error.
/// </summary>
public sealed record UiPalette(string Key, string Title, bool IsLight,
    string Bg, string BgSunken, string BgTop, string BgBottom,
    string Surface, string SurfaceDeep, string SurfaceRaised,
    string CardTop, string CardBottom, string Edge, string Hairline, string BorderSubtle,
    string Ink, string Body, string Soft, string Muted, string Faint, string Chevron,
    string Ok, string OkText, string Amber, string AmberText, string Red, string Danger,
    string Violet, string Sky, string GoldDeep, string OnSignal, string Scrim,
    string WarnTint, string DangerTint, string OkTint, string EdgeSoft,
    string Gray, string VioletDeep, string WarnTintDeep, string Shadow, string OkDeep,
    string Orange, string OnStrong, string DangerDeep, string ActionWarm, string ScrimSoft);
