/*
 * Defines the track marker code strings, swaps turn directions for mirrored tracks and maps each
 * code to a display name. Names come from an ILangText lookup, falling back to LangBook.Ru when
 * none is passed.
 */
namespace EucAppProject.Shared;

public static class TrackMarkers
{
    public const string TurnLeft = "turn_left";
    public const string TurnRight = "turn_right";
    public const string Straight = "straight";
    public const string UTurn = "u_turn";
    public const string Danger = "danger";

    public const string Bridge = "bridge";
    public const string Ford = "ford";
    public const string Charging = "charging";
    public const string Water = "water";

    /// <summary>
    /// Lists the nine codes in declaration order; a new constant appears here only if added by
    /// hand.
    /// </summary>
    public static readonly string[] All = [TurnLeft, TurnRight, Straight, UTurn, Danger, Bridge, Ford, Charging, Water];

    /// <summary>
    /// Swaps left and right, so turn_left gives turn_right; any other code, including unknown ones,
    /// is returned unchanged.
    /// </summary>
    public static string Mirror(string code) => code switch
    {
        TurnLeft => TurnRight,
        TurnRight => TurnLeft,
        _ => code
    };

    private static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;

    /// <summary>
    /// An unmatched code is returned as its raw string instead of a translated name.
    /// </summary>
    public static string NameOf(string code, ILangText? tx = null)
    {
        var t = Tx(tx);
        return code switch
        {
            TurnLeft  => t.T("trackmark.turn_left"),
            TurnRight => t.T("trackmark.turn_right"),
            Straight  => t.T("trackmark.straight"),
            UTurn     => t.T("trackmark.u_turn"),
            Danger    => t.T("trackmark.danger"),
            Bridge    => t.T("trackmark.bridge"),
            Ford      => t.T("trackmark.ford"),
            Charging  => t.T("trackmark.charging"),
            Water     => t.T("trackmark.water"),
            _ => code
        };
    }
}
