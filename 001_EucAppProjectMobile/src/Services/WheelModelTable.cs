/*
 * Holds one process-wide list of extra wheel model entries. SetRemote filters a new list through
 * Valid and swaps it in as a whole. VeteranCode finds an entry by numeric code, and KingsongModel
 * by a substring of the model name. Each lookup walks whichever list reference it read, so a swap
 * during a lookup does not disturb it.
 */
namespace EucAppProject.Mobile.Services;

using EucAppProject.Shared;

public static class WheelModelTable
{
    public const string Veteran = "veteran";
    public const string Kingsong = "kingsong";

    /// <summary>
    /// Volatile, so a list published by SetRemote on one thread is seen by lookups on other
    /// threads.
    /// </summary>
    private static volatile IReadOnlyList<WheelModelEntry> _extra = Array.Empty<WheelModelEntry>();

    public static IReadOnlyList<WheelModelEntry> Extra => _extra;

    public static bool Valid(WheelModelEntry? e)
    {
        if (e == null) return false;
        if (string.IsNullOrWhiteSpace(e.Name)) return false;
        if (!WheelCells.Valid(e.Cells)) return false;
        // The protocol is trimmed and lowercased first, so " Veteran " counts as a Veteran entry.
        var p = (e.Proto ?? "").Trim().ToLowerInvariant();
        if (p == Veteran)
            return e.Code != null && e.Code >= 0 && e.Code <= 999;
        if (p == Kingsong)
            return !string.IsNullOrWhiteSpace(e.Match) && e.Match.Trim().Length >= 2;
        return false;
    }

    public static int SetRemote(IEnumerable<WheelModelEntry> list)
    {
        // A null list clears the table, and entries that fail Valid are dropped.
        var next = (list ?? Array.Empty<WheelModelEntry>()).Where(Valid).ToList();
        _extra = next;
        return next.Count;
    }

    public static WheelModelEntry? VeteranCode(int code)
    {
        foreach (var e in _extra)
        {
            if (!string.Equals(e.Proto?.Trim(), Veteran, StringComparison.OrdinalIgnoreCase)) continue;
            if (e.Code == code) return e;
        }
        return null;
    }

    public static WheelModelEntry? KingsongModel(string? model)
    {
        var u = (model ?? "").ToUpperInvariant();
        if (u.Length == 0) return null;
        foreach (var e in _extra)
        {
            if (!string.Equals(e.Proto?.Trim(), Kingsong, StringComparison.OrdinalIgnoreCase)) continue;
            // Valid guarantees that Match is non-null here. The first entry in list order wins, so
            // "KS-S18" matches an entry whose Match is "s18".
            if (u.Contains(e.Match!.Trim().ToUpperInvariant(), StringComparison.Ordinal)) return e;
        }
        return null;
    }
}
