/*
 * Compares two version strings by splitting each into numeric base segments and suffix
 * identifiers. It compares the base segments position by position, then the suffixes, and returns
 * -1, 0 or 1.
 */
namespace EucAppProject.Shared;

/// <summary>
/// Numeric version ordering: dotted segments compare numerically, build
/// metadata after '+' is ignored, and on the same base no suffix outranks a -suffix.
/// </summary>
public static class VersionOrder
{
    public static int Compare(string? a, string? b)
    {
        // A null or blank side makes the pair count as equal rather than lower.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
        var (nums1, suf1) = Split(a);
        var (nums2, suf2) = Split(b);
        // Missing base segments count as 0, so 1.2 equals 1.2.0.
        var len = Math.Max(nums1.Length, nums2.Length);
        for (var i = 0; i < len; i++)
        {
            var x = i < nums1.Length ? nums1[i] : 0;
            var y = i < nums2.Length ? nums2[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        var has1 = suf1.Length > 0;
        var has2 = suf2.Length > 0;
        if (has1 && !has2) return -1;
        if (!has1 && has2) return 1;
        if (!has1) return 0;
        // Both numeric identifiers compare as numbers, a numeric one ranks below text, and text
        // compares case-insensitively. A shorter suffix whose parts all match ranks lower, so
        // alpha < alpha.1 < alpha.beta < beta.
        var len2 = Math.Max(suf1.Length, suf2.Length);
        for (var i = 0; i < len2; i++)
        {
            if (i >= suf1.Length) return -1;
            if (i >= suf2.Length) return 1;
            var n1 = int.TryParse(suf1[i], out var p1);
            var n2 = int.TryParse(suf2[i], out var p2);
            var c = n1 && n2 ? p1.CompareTo(p2)
                  : n1 ? -1
                  : n2 ? 1
                  : string.Compare(suf1[i], suf2[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c < 0 ? -1 : 1;
        }
        return 0;
    }

    private static (int[] nums, string[] suffix) Split(string v)
    {
        v = v.Trim();
        var plus = v.IndexOf('+');
        // Build metadata is cut before the dash search, so a dash inside it cannot start a suffix.
        if (plus >= 0) v = v[..plus];
        var suffix = "";
        var dash = v.IndexOf('-');
        if (dash >= 0)
        {
            // Only the first dash splits, so 1.0.0-rc-2 keeps rc-2 as one identifier.
            suffix = v[(dash + 1)..];
            v = v[..dash];
        }
        var raw = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var nums = new int[raw.Length];
        for (var i = 0; i < raw.Length; i++)
            nums[i] = int.TryParse(raw[i].Trim(), out var n) ? n : 0;
        var suffixParts = suffix.Length == 0
            ? Array.Empty<string>()
            : suffix.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return (nums, suffixParts);
    }
}
