/*
 * Turns a version string into an integer code and a display string, both built on one shared
 * parser. A release "M.m.p" maps to M*10000 + m*100 + p. A pre-release is accepted only as
 * "1.0.0-alpha.N" and maps to N, shown as 1.0.N.
 */
namespace EucAppProject.Shared;

public static class AppVersionCode
{
    public static int? For(string? version)
    {
        if (!TryParse(version, out var major, out var minor, out var patch, out var alpha)) return null;
        if (alpha is { } number)
        {
            // An alpha build's code is its bare number, so 1.0.0-alpha.7 gives 7, and alpha on any
            // other base is rejected.
            if (major is 1 && minor is 0 && patch is 0) return number;
            return null;
        }
        // Minor and patch must fit two digits, since 1.100.0 would otherwise give 20000, the same
        // code as 2.0.0; for example, 2.3.4 gives 20304.
        return minor <= 99 && patch <= 99 ? major * 10000 + minor * 100 + patch : null;
    }

    public static string? Display(string? version)
    {
        if (!TryParse(version, out var major, out var minor, out var patch, out var alpha)) return null;
        return alpha is { } number
            ? major is 1 && minor is 0 && patch is 0 ? $"1.0.{number}" : null
            : $"{major}.{minor}.{patch}";
    }

    private static bool TryParse(string? v, out int major, out int minor, out int patch, out int? alpha)
    {
        major = minor = patch = 0;
        alpha = null;
        if (string.IsNullOrWhiteSpace(v)) return false;
        v = v.Trim();
        var core = v;
        var suffix = "";
        var dash = v.IndexOf('-');
        if (dash >= 0)
        {
            core = v[..dash];
            suffix = v[(dash + 1)..];
        }
        var parts = core.Split('.', StringSplitOptions.None);
        if (parts.Length != 3
            || !int.TryParse(parts[0], out major)
            || !int.TryParse(parts[1], out minor)
            || !int.TryParse(parts[2], out patch)) return false;
        if (major < 1 || minor < 0 || patch < 0) return false;
        if (dash < 0) return true;
        // Any dash suffix other than alpha.N with N at least 1 rejects the whole version, for
        // example 1.0.0-beta.1 or 1.0.0-alpha.0.
        if (!suffix.StartsWith("alpha.")
            || !int.TryParse(suffix["alpha.".Length..], out var number)
            || number < 1) return false;
        alpha = number;
        return true;
    }
}
