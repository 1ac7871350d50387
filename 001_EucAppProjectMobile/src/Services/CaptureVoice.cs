/*
 * Pairs each capture announcement kind with its pref key and title and example references through
 * the fixed All table, which KeyOf scans to resolve a key.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Capture-mode announcements, per kind, each a separate pref key with its own localized title and example.
/// </summary>
public static class CaptureVoice
{
    public static string KeyOf(CaptureVoiceKind k)
    {
        // Linear scan over All, so the first entry with a matching kind wins.
        foreach (var (kind, key, _, _) in All)
            if (kind == k) return key;
        // Kinds absent from All get a derived key, which need not match the table's naming:
        // Territory would derive "voice_territory", but the table gives "voice_terr".
        return "voice_" + k.ToString().ToLowerInvariant();
    }

    public static bool InheritsLegacy(CaptureVoiceKind k) =>
        k is CaptureVoiceKind.Territory or CaptureVoiceKind.LeaveReturn or CaptureVoiceKind.Holes;

    /// <summary>
    /// Static initializer, so the L.T calls for every title and example run once, when the type is
    /// first initialized.
    /// </summary>
    public static readonly (CaptureVoiceKind Kind, string Key, string TitleRef, string ExampleRef)[] All =
    {
        (CaptureVoiceKind.StartStop, "voice_startstop", L.T("voice.capt.startstop.title"), L.T("voice.capt.startstop.example")),
        (CaptureVoiceKind.Captured, "voice_captured", L.T("voice.capt.captured.title"), L.T("voice.capt.captured.example")),
        (CaptureVoiceKind.Reject, "voice_reject", L.T("voice.capt.reject.title"), L.T("voice.capt.reject.example")),
        (CaptureVoiceKind.Territory, "voice_terr", L.T("voice.capt.terr.title"), L.T("voice.capt.terr.example")),
        (CaptureVoiceKind.LeaveReturn, "voice_leave", L.T("voice.capt.leave.title"), L.T("voice.capt.leave.example")),
        (CaptureVoiceKind.Holes, "voice_holes", L.T("voice.capt.holes.title"), L.T("voice.capt.holes.example")),
    };
}
