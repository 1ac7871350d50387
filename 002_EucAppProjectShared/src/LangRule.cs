using System.Globalization;
using System.Text;

namespace EucAppProject.Shared;

/// <summary>
/// Runtime language registry: validation, matching, language pick and pluralisation.
/// </summary>
public static class LangRule
{
    public const string Ru = "ru", En = "en";
    public const string PrefKey = "ui_lang";
    public const string WishKey = "ui_lang_wish";
    public const char FormSep = '|';
    public const string PluralSuffix = ".n";

    public static readonly IReadOnlyList<string> BuiltIn = new[] { "ru", "en" };

    /// <summary>Codes that cannot become a file name on Windows (index.json semantics).</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    { "con", "prn", "aux", "nul", "index" };

    /// <summary>
    /// Lowercase code from "ru", "ru-RU", "ru_RU", " Ru-BY "... (trimmed, '_' becomes '-', a long code is cut to its base):
    /// null if it is not a valid code.
    /// </summary>
    public static string? Norm(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;
        string s = code.Trim().Replace('_', '-').ToLowerInvariant();
        // Worked example: " Ru_BY " becomes "ru-by", and "zh-hant-tw" has more than one '-', so it
        // is cut to "zh".
        if (s.Length > 8 || s.Count(ch => ch == '-') > 1)
        {
            // A first '-' at index 0 or 1 leaves no base of two or more letters, so the code is
            // rejected.
            int i = s.IndexOf('-');
            if (i < 2) return null;
            s = s[..i];
        }
        // A single-dash code of up to eight characters keeps its region here, so "ru-by" passes
        // whole.
        if (s.Length is < 2 or > 8) return null;
        foreach (char ch in s)
            if (ch is < 'a' or > 'z' && ch != '-')
                return null;
        if (s[0] == '-' || s[^1] == '-') return null;
        // Checked after lowercasing and cutting, so "CON" and "nul-x" are rejected as well.
        if (Reserved.Contains(s)) return null;
        return s;
    }

    /// <summary>
    /// Case-insensitive match against a set of available codes: full (normalised) code first, then the base part.
    /// </summary>
    public static string? Match(string? code, IEnumerable<string> codes)
    {
        // Codes in the set that do not normalise are dropped, so one bad entry cannot make the
        // match fail.
        var set = new HashSet<string>(codes.Select(Norm).Where(c => c != null)!,
            StringComparer.Ordinal);
        string? n = Norm(code);
        if (n != null && set.Contains(n)) return n;
        // Base takes the raw code rather than n, so this step also covers codes whose full form
        // matched nothing.
        string? b = Base(code);
        return b != null && set.Contains(b) ? b : null;
    }

    /// <summary>Base language: "ru-RU" -> "ru".</summary>
    public static string? Base(string? code)
    {
        string? n = Norm(code);
        if (n == null) return null;
        int i = n.IndexOf('-');
        return i > 0 ? n[..i] : n;
    }

    /// <summary>
    /// Selected code → device code → base of the device code → "en" → "ru".
    /// Never empty, never errors. <paramref name="available"/> — built-in + downloaded.
    /// </summary>
    public static string Pick(string? pref, string? systemLang,
                              IReadOnlyCollection<string> available)
    {
        // available is compared exactly, so it must hold normalised codes or Contains will miss
        // them.
        bool IsAvailable(string? c) => c != null && available.Contains(c);
        string? p = Norm(pref); if (IsAvailable(p)) return p!;
        string? s = Norm(systemLang); if (IsAvailable(s)) return s!;
        string? b = Base(systemLang); if (IsAvailable(b)) return b!;
        if (IsAvailable(En)) return En;
        // Ru is returned without a check against available, so the result is never null even when
        // available is empty.
        return Ru;
    }

    /// <summary>Keys whose presence proves the app has run on this storage before.</summary>
    public static readonly IReadOnlyList<string> LaunchedBeforeKeys = new[]
    {
        "app_last_version",
        "device_id",
        "app_config_json",
    };

    /// <summary>
    /// Auto pick on start-up.
    /// <br/>A language chosen before → pick it, no wish.
    /// Launched before without a choice → Russian.
    /// First start-up → the automatic pick now, plus a <b>wished</b> language when the device's base
    /// language is another one that is not available yet.
    /// </summary>
    public static (string Now, string? WishCode) FirstRun(
        string? pref, bool launchedBefore, string? systemLang,
        IReadOnlyCollection<string> available)
    {
        // Only a pref that normalises counts as a choice, so a blank or invalid stored value is
        // treated as no choice.
        if (Norm(pref) != null)                // chose a language before — pick it
            return (Pick(pref, systemLang, available), null);
        if (launchedBefore)                    // launched earlier — stays Russian
            return (Ru, null);
        string? baseLang = Base(systemLang);
        string now = Pick(null, systemLang, available);
        // Worked example: device "de-AT" with only ru and en available gives now "en" and wish
        // "de". Device "en-GB" gives no wish, because the base equals now.
        string? wish = baseLang != null && baseLang != now && !available.Contains(baseLang) ? baseLang : null;
        return (now, wish);
    }

    /// <summary>
    /// Was the app run on this storage before? Any one of the keys being there is enough.
    /// </summary>
    public static bool FirstRunSeen(Func<string, bool> hasKey)
    {
        foreach (string k in LaunchedBeforeKeys)
        {
            // A throwing key lookup counts as an absent key, so a failing store reads as a first
            // start instead of an error.
            try { if (hasKey(k)) return true; }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Should we nudge once: there is a wish for lang, it is downloaded, and it is not chosen yet.
    /// True only when <paramref name="current"/> is what a user who hasn't chosen a language would get
    /// anyway (preferences language or the device language) — outside of that — whatever we pick instead
    /// is not from a language wish.
    /// </summary>
    public static bool WishReady(string? wish, string? autoPicked,
                                 string current,
                                 IReadOnlyCollection<string> available)
    {
        string? w = Norm(wish);
        // Codes are normalised on both sides, so "EN" and "en" compare equal. Once the user picks
        // something other than the automatic language, no nudge is shown.
        return w != null && available.Contains(w) && Norm(current) == Norm(autoPicked) && Norm(current) != w;
    }

    // -------------------------------------------------------------------
    // Plural
    // -------------------------------------------------------------------

    private static readonly HashSet<string> Slavic = new(StringComparer.Ordinal)
    { "ru", "uk", "be", "sr", "hr", "bs" };   // Serbian/Croatian/Bosnian: the Slavic rule is close enough, they are not put in the list as built-in

    /// <summary>
    /// One form only, so PluralForm always returns 0 for these languages.
    /// </summary>
    private static readonly HashSet<string> NoPlural = new(StringComparer.Ordinal)
    { "ja", "zh", "ko", "tr", "vi", "th", "id", "ms",
      "ka", "lo", "my", "km", "kk", "ky", "az", "uz", "fa" };

    private static readonly HashSet<string> ZeroOne = new(StringComparer.Ordinal)
    { "fr", "pt", "hy" };   // 0/1 — form 1, 2+ — form 2

    /// <summary>Number of forms available in the language (picking order: one-two-many).</summary>
    public static int FormsCount(string? lang)
    {
        string b = Base(lang) ?? En;
        if (Slavic.Contains(b) || b is "pl" or "cs" or "sk" or "lt") return 3;
        if (NoPlural.Contains(b)) return 1;
        return 2;
    }

    /// <summary>
    /// Plural form number: 0..FormsCount-1, "one-two-many" picking.
    /// </summary>
    public static int PluralForm(string? lang, long n)
    {
        string b = Base(lang) ?? En;
        // Written as -(n + 1) + 1 so that long.MinValue does not overflow. The result is the
        // magnitude of n as a ulong.
        ulong a = (ulong)(n < 0 ? -(n + 1) + 1 : n), m10 = a % 10, m100 = a % 100;
        if (Slavic.Contains(b))
        {
            if (m10 == 1 && m100 != 11) return 0;
            // && binds tighter than "or" inside the pattern, and the second pattern tests m100
            // alone, which matches 12..14 being excluded. Worked example: 22 gives 1, 12 gives 2.
            if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return 1;
            return 2;
        }
        if (b == "pl")
        {
            if (a == 1) return 0;
            // Polish differs from the Slavic rule only in form 0: only exactly 1 takes it, so 21
            // falls into form 2.
            if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return 1;
            return 2;
        }
        if (b is "cs" or "sk") return a == 1 ? 0 : a is >= 2 and <= 4 ? 1 : 2;
        if (b == "lt")
        {
            // Lithuanian: 1, 21 and 31 take form 0. 2..9 and 22 take form 1. 10..20 and numbers
            // ending in 0 take form 2.
            if (m10 == 1 && (m100 is < 11 or > 19)) return 0;
            if (m10 >= 2 && (m100 is < 11 or > 19)) return 1;
            return 2;
        }
        if (NoPlural.Contains(b)) return 0;
        // 0 and 1 share the singular here, unlike English, where 0 is plural.
        if (ZeroOne.Contains(b)) return a > 1 ? 1 : 0;
        return a == 1 ? 0 : 1;
    }

    /// <summary>
    /// "по |баллу|баллам" → forms in the rule's order. A string without separators → one form.
    /// An empty string → [""].
    /// </summary>
    public static string[] Forms(string? s) => (s ?? "").Split(FormSep);

    /// <summary>
    /// Picking a form without fallback: the plural rule gives 1/2/3, and in a short form <see cref="Forms"/> the
    /// length is clamped (fewer forms than the rule expects is legal).
    /// </summary>
    public static string PickForm(string s, string lang, long n)
    {
        string[] parts = Forms(s);
        int k = PluralForm(lang, n);
        // The index is clamped to the last part, so a translation with fewer forms still returns
        // text. A single form is used for every n.
        return parts[Math.Min(k, parts.Length - 1)];
    }

    // -------------------------------------------------------------------
    // Format
    // -------------------------------------------------------------------

    public const int FormatMaxChars = 8;
    public const int FormatMaxNumber = 20;

    /// <summary>
    /// {N} or {N:f}: substitutes an argument. The format is a short numeric format accepted by <see cref="SafeFormat"/>
    /// and is applied with <paramref name="culture"/> (the display's culture; none — the current culture).
    /// A hole that cannot be read, or one whose argument is missing, stays in the text as it is.
    /// </summary>
    public static string Format(string template, object?[] args, IFormatProvider? culture = null)
    {
        // A null template returns "", and an empty one returns itself.
        if (string.IsNullOrEmpty(template)) return template ?? "";
        args ??= Array.Empty<object?>();
        var sb = new StringBuilder(template.Length + 16);
        for (int i = 0; i < template.Length; i++)
        {
            char ch = template[i];
            if (ch == '{')
            {
                // This is the first '}' after '{', so nested braces never form a hole. "{{0}"
                // stays as it is, except that the inner "{0}" is still substituted.
                int end = template.IndexOf('}', i + 1);
                if (end > i + 1 && TryHole(template.AsSpan(i + 1, end - i - 1), out int idx, out string? fmt))
                {
                    if (idx < args.Length)
                    {
                        object? v = args[idx];
                        string piece;
                        // A format the value type rejects falls back to its plain ToString instead
                        // of breaking the whole string.
                        try { piece = v is IFormattable f ? f.ToString(fmt, culture ?? CultureInfo.CurrentCulture) : v?.ToString() ?? ""; }
                        catch (FormatException) { piece = v?.ToString() ?? ""; }
                        sb.Append(piece);
                    }
                    else sb.Append(template, i, end - i + 1);
                    i = end;
                    continue;
                }
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// "N" or "N:f" — one or two digits, the format after the colon accepted by <see cref="SafeFormat"/>.
    /// The parser used by <see cref="Format"/>: a hole it cannot read is considered a braced literal rather than a substituted argument.
    /// </summary>
    private static bool TryHole(ReadOnlySpan<char> s, out int idx, out string? fmt)
    {
        idx = -1; fmt = null;
        int colon = s.IndexOf(':');
        ReadOnlySpan<char> n = colon < 0 ? s : s[..colon];
        // An index of one or two digits caps argument numbers at 99.
        if (n.Length == 0 || n.Length > 2) return false;   // more than two digits is not a hole
        foreach (char c in n) if (c is < '0' or > '9') return false;
        idx = int.Parse(n, NumberStyles.None, CultureInfo.InvariantCulture);
        if (colon >= 0)
        {
            ReadOnlySpan<char> a = s[(colon + 1)..];
            // An unsafe format rejects the whole hole, so it is written out literally instead of
            // being applied without the format.
            if (!SafeFormat(a)) return false;
            fmt = a.ToString();
        }
        return true;
    }

    /// <summary>"e4", "F2", "#,##0", "d5" — letters, digits, '#', ',', '.'; at most <see cref="FormatMaxChars"/> characters,
    /// and no number in it greater than <see cref="FormatMaxNumber"/>.</summary>
    public static bool SafeFormat(ReadOnlySpan<char> f)
    {
        if (f.Length == 0 || f.Length > FormatMaxChars) return false;
        int num = 0;
        foreach (char c in f)
        {
            // num restarts at every non-digit, so each digit run is checked on its own. "F20"
            // passes and "F21" fails, which bounds the precision and padding a format can ask for.
            if (c is >= '0' and <= '9') { if ((num = num * 10 + (c - '0')) > FormatMaxNumber) return false; }
            else
            {
                num = 0;
                if (!(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '#' or ',' or '.')) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Does <paramref name="s"/> contain a formatting hole whose format <see cref="Format"/> would not accept (<c>{N:junk}</c> &rarr;
    /// the braced literal goes through as-is).
    /// </summary>
    public static bool HasUnsafeHole(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        for (int i = 0; i < s.Length; i++)
        {
            int open = s.IndexOf('{', i);
            if (open < 0) break;
            int j = open + 1, digits = 0;
            // This scan is looser than TryHole. An unclosed "{0:" is checked against the rest of
            // the string.
            while (j < s.Length && s[j] is >= '0' and <= '9') { j++; digits++; }
            if ((digits is 1 or 2) && j < s.Length && s[j] == ':')
            {
                int close = s.IndexOf('}', j + 1);
                if (close < 0) close = s.Length;
                ReadOnlySpan<char> f = s.AsSpan(j + 1, close - j - 1);
                // An empty format after the colon is not reported here, although TryHole would not
                // read it as a hole either.
                if (f.Length > 0 && !SafeFormat(f)) return true;
            }
            // The loop's i++ then resumes one character after this '{', so overlapping braces are
            // each examined.
            i = open;
        }
        return false;
    }

    /// <summary>Which argument numbers a template uses (sorted, unique). Only well-formed holes: the same rule as in
    /// <see cref="Format"/>, so the string's consistency check cannot disagree with what actually gets substituted.</summary>
    public static IReadOnlyList<int> Placeholders(string? s)
    {
        var set = new SortedSet<int>();
        if (string.IsNullOrEmpty(s)) return set.ToList();
        for (int i = 0; i < s.Length;)
        {
            int open = s.IndexOf('{', i);
            if (open < 0) break;
            int close = s.IndexOf('}', open + 1);
            if (close < 0) break;
            if (TryHole(s.AsSpan(open + 1, close - open - 1), out int idx, out _)) { set.Add(idx); i = close + 1; }
            else i = open + 1;
        }
        return set.ToList();
    }

    /// <summary>Service key: one that starts with "_".</summary>
    public static bool IsServiceKey(string key) => key.StartsWith('_');

    /// <summary>Culture for a language: ru → ru-RU, en → en-US, any other the code itself; unknown → invariant.</summary>
    public static CultureInfo CultureFor(string? lang)
    {
        // A null or invalid language falls back to Russian formatting.
        string code = (Norm(lang) ?? Ru) switch
        {
            Ru => "ru-RU",
            En => "en-US",
            var c => c,
        };
        try
        {
            var ci = CultureInfo.GetCultureInfo(code);
            // An empty Name means invariant data came back for a non-empty code. That case is
            // mapped to the invariant culture explicitly.
            return ci.Name.Length == 0 && code.Length > 0 ? CultureInfo.InvariantCulture : ci;
        }
        catch { return CultureInfo.InvariantCulture; }
    }

}
