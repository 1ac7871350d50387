using System.Text.Json;

namespace EucAppProject.Shared;

/// <summary>One language book in <c>index.json</c>: name, version, size and a sha for the download check.</summary>
public sealed record LangIndexEntry(string Code, string Name, int Version, string Sha256, int Bytes);

/// <summary>
/// Download and check the language books of additional languages. Pure logic: phone links and logs
/// belong to the shell.
/// </summary>
public static class LangSyncRule
{
    /// <summary>Where we get the books. Only HTTPS to a controlled host; <c>index.json</c> is parsed, the books go through checking.</summary>
    public const string BaseUrl = "https://lang.example/lang/";
    public static string IndexUrl => BaseUrl + IndexFile;

    /// <summary>
    /// code is concatenated raw, so callers pass codes that went through LangRule.Norm. That keeps
    /// '/' and '.' out of the path.
    /// </summary>
    public static string FileUrl(string code) => BaseUrl + code + ".json";
    public const string IndexFile = "index.json";

    /// <summary>Not checking again sooner than this.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);

    public const int IndexMaxBytes = 64 * 1024;
    public const int IndexMaxEntries = 200;
    public const int NameMaxChars = 40;

    public const string PrefLastCheck = "lang_index_checked";
    public const string PrefIndex = "lang_index_json";

    /// <summary>Is it time to go online again (a clock adjustment larger than the interval also makes it due).</summary>
    public static bool Due(DateTime? lastUtc, DateTime nowUtc) =>
        lastUtc == null || nowUtc - lastUtc.Value >= CheckEvery || lastUtc.Value > nowUtc + TimeSpan.FromMinutes(5);

    /// <summary>
    /// <c>index.json</c> → list of language entries. Broken entries are skipped, broken index — empty or error.
    /// Valid entry: a language code that validates as a file name (<see cref="LangRule.Norm"/>), a reasonable display
    /// name, a version ≥ 1, a reasonable size, a SHA-256 of lowercase hex.
    /// </summary>
    public static (List<LangIndexEntry> Entries, string? Error) ParseIndex(byte[] bytes)
    {
        var result = new List<LangIndexEntry>();
        if (bytes == null || bytes.Length == 0) return (result, "empty");
        if (bytes.Length > IndexMaxBytes) return (result, "too_big");
        try
        {
            // A depth of 4 is enough for an array of flat objects and rejects deeply nested input
            // early.
            using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array) return (result, "not_array");
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in root.EnumerateArray())
            {
                // Only the first IndexMaxEntries entries are parsed at all, so invalid ones still
                // use up the limit.
                if (result.Count >= IndexMaxEntries) break;
                // The first valid entry for a code wins, and later duplicates are dropped.
                if (Entry(e) is { } le && seen.Add(le.Code)) result.Add(le);
            }
            return (result, null);
        }
        catch (JsonException) { return (result, "not_json"); }
        catch (Exception ex) { return (result, "error:" + ex.GetType().Name); }
    }

    private static LangIndexEntry? Entry(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        string? code = LangRule.Norm(Str("code")), name = Str("name")?.Trim(), sha = Str("sha256")?.Trim().ToLowerInvariant();
        int? ver = Int("version"), bytesN = Int("bytes");
        if (code == null || string.IsNullOrEmpty(name) || name.Length > NameMaxChars) return null;
        if (ver is null or < 1) return null;
        // The bounds are 2 bytes to 2 MiB. An index entry outside them is skipped entirely.
        if (bytesN is null or < 2 or > 2 * 1024 * 1024) return null;   // an empty or unreasonable book is not needed
        if (sha is null || sha.Length != 64 || !sha.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) return null;
        return new LangIndexEntry(code, name, ver.Value, sha, bytesN.Value);

        string? Str(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // A non-integer or out-of-range number counts as missing, so the entry is rejected.
        int? Int(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    }

    /// <summary>
    /// Which languages of the index do we download: wanted ones whose index version is higher than the stored
    /// version (a language not stored yet counts as version 0).
    /// </summary>
    public static List<LangIndexEntry> ToDownload(IEnumerable<LangIndexEntry> index,
                                                  IEnumerable<string> wanted,
                                                  IReadOnlyDictionary<string, int> local)
    {
        var want = new HashSet<string>(wanted.Select(LangRule.Norm).Where(c => c != null)!, StringComparer.Ordinal);
        var list = new List<LangIndexEntry>();
        foreach (var e in index)
            if (want.Contains(e.Code) && e.Version > (local.TryGetValue(e.Code, out int v) ? v : 0))
                list.Add(e);
        return list;
    }

    public static string Sha256Hex(byte[] bytes)
    {
        using var h = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(h.ComputeHash(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// The downloaded book is trusted only when its size and checksum match the index and it opens with a
    /// coherent parser — otherwise it is not saved at all and the language stays as it was.
    /// </summary>
    public static (LangBook? Book, string? Error) Accept(LangIndexEntry entry, byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return (null, "empty");
        // Size is checked before hashing, so a wrong-sized download costs no SHA-256.
        if (bytes.Length != entry.Bytes) return (null, "size");
        if (Sha256Hex(bytes) != entry.Sha256) return (null, "sha256");
        var parsed = LangBook.Parse(entry.Code, bytes, null);
        if (parsed.Book == null) return (null, "parse:" + parsed.Error);
        if (parsed.Book.Version != entry.Version) return (null, "version");
        if (parsed.Book.Count == 0) return (null, "no_keys");
        return (parsed.Book, null);
    }

    /// <summary>A downloaded book is used for an offered language only when it is newer than the built-in one with the same language.</summary>
    public static bool UseDownloaded(int builtInVersion, int? downloadedVersion) => downloadedVersion is { } v && v > builtInVersion;

    /// <summary>
    /// The list of languages to offer: built-in ru/en first, then the languages of the index (also ones not
    /// downloaded yet, so that the choice is visible in advance) and the downloaded ones the index does not know,
    /// ordered by name.
    /// </summary>
    public static List<(string Code, string Name)> Choices(IEnumerable<LangIndexEntry> index,
                                                           IReadOnlyDictionary<string, string> downloaded,
                                                           IReadOnlyDictionary<string, string> builtInNames)
    {
        var list = new List<(string, string)>();
        var have = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in LangRule.BuiltIn)
            if (have.Add(c)) list.Add((c, builtInNames.TryGetValue(c, out var n) && n.Length > 0 ? n : c));
        var more = new List<(string, string)>();
        foreach (var e in index)
            if (have.Add(e.Code)) more.Add((e.Code, e.Name));
        foreach (var (c, n) in downloaded)
            if (have.Add(c)) more.Add((c, n.Length > 0 ? n : c));
        // Only the non-built-in languages are sorted, so ru and en always stay at the top in that
        // order.
        list.AddRange(more.OrderBy(x => x.Item2, StringComparer.OrdinalIgnoreCase));
        return list;
    }
}
