using System.Globalization;
using EucAppProject.Shared;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

// The interface language and units: which dictionary is current, where downloaded ones are kept,
// and what the person chose.
public static class L
{
    // Called once per language and key when a translation is missing.
    public static Action<string, string>? OnMissing;

    // The language for this launch when the saved choice could not be read; the saved value stays untouched.
    private static string? _launchLang;

    /// <summary>
    /// Keys are "lang:key", so the same missing key is reported again for another language.
    /// </summary>
    private static readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    // Version and name read from the first bytes of each downloaded dictionary, kept against the file's
    // write time and length.
    private static readonly Dictionary<string, (long Tag, int Version, string Name)> _heads = new(StringComparer.Ordinal);

    // Remembers the language the first launch chose by itself.
    private const string AutoKey = "ui_lang_auto";

    public static LangBook Book => LangBook.Current;

    public static string Lang => Book.Lang;
    public static UnitSystem Units => Book.Units;

    public static IFormatProvider NumCulture => Book.NumberCulture ?? CultureInfo.CurrentCulture;
    /// <summary>
    /// Russian numbers use the Russian culture itself; every other language uses the book's number
    /// culture.
    /// </summary>
    public static IFormatProvider NumCultureRu => Lang == "ru" ? Culture : NumCulture;
    public static CultureInfo Culture
    {
        get
        {
            var c = _culture;
            // Rebuilt when the language changes, so a cached culture never outlives its language
            // even if Use was bypassed.
            if (c == null || _cultureLang != Lang)
            {
                c = LangRule.CultureFor(Lang);
                _culture = c;
                _cultureLang = Lang;
            }
            return c;
        }
    }

    private static CultureInfo? _culture;
    private static string? _cultureLang;

    public static string T(string key)
    {
        var s = Book.T(key);
        // Reporting runs after every lookup so misses are drained while they are fresh.
        Report();
        return s;
    }

    public static string F(string key, params object[] args)
    {
        var f = Book.F(key, args);
        Report();
        return f;
    }

    public static string N(string key, long n, params object[] args)
    {
        var f = Book.N(key, n, args);
        Report();
        return f;
    }

    public static bool Has(string key) => Book.Has(key);

    // A number with its unit. The unit word and the frame around it come from the dictionary; the number is
    // formatted by the caller.
    public static string Unit(string valueText, string unitKey) =>
        F("unit.value", valueText, T(unitKey));

    // Makes the book current and drops the cached culture.
    public static void Use(LangBook book)
    {
        LangBook.SetPhoneCurrent(book);
        _culture = null;
    }

    // Each missing key is reported once per language.
    private static void Report()
    {
        var b = Book;
        if (!b.HasMissing) return;
        foreach (var k in b.TakeMissing())
        {
            var first = false;
            // Only the add is locked; the callback runs outside the lock so a slow or reentrant
            // handler cannot block other threads.
            lock (_reported) first = _reported.Add(b.Lang + ":" + k);
            if (!first) continue;
            // A failing handler must not break the text lookup that triggered it.
            try { OnMissing?.Invoke(b.Lang, k); } catch { }
        }
    }

    // Where downloaded dictionaries are kept.
    public static string Dir => Path.Combine(FileSystem.AppDataDirectory, "lang");

    // What the handset itself says its language is.
    public static string SystemLang()
    {
        try { return CultureInfo.CurrentUICulture.Name; } catch { return ""; }
    }

    // The handset's REGION, kept apart from its language: a phone in Spain speaking Russian keeps the metric system.
    public static string SystemRegion()
    {
        try { return CultureInfo.CurrentCulture.Name; } catch { return ""; }
    }

    // What the person chose. Empty means nothing was saved yet.
    public static string Choice
    {
        get { try { return Preferences.Get("ui_lang", ""); } catch { return ""; } }
    }

    public static void SetChoice(string lang)
    {
        try
        {
            // Anything that does not normalise is saved as Russian; clearing the wish stops a
            // later download from overriding this explicit choice.
            Preferences.Set("ui_lang", LangRule.Norm(lang) ?? "ru");
            Preferences.Remove("ui_lang_wish");
            _launchLang = null;
        }
        catch { }
    }

    // The measurement system, kept apart from the language because a Russian speaker in London reasonably picks
    // miles.
    public static string UnitsChoice
    {
        // The stored value is passed through ChoiceKey, so an unknown saved string comes back as a
        // recognised key.
        get { try { return UnitsRule.ChoiceKey(Preferences.Get("ui_units", "auto")); } catch { return "auto"; } }
    }

    public static void SetUnitsChoice(string key)
    {
        try { Preferences.Set("ui_units", UnitsRule.ChoiceKey(key)); } catch { }
    }

    public static UnitSystem UnitsFor(string choice) => UnitsRule.Pick(choice, Lang, SystemRegion());

    public static void Init()
    {
        OnMissing = (lang, key) => LangLog.Info("нет перевода: " + lang + " " + key);
        try
        {
            foreach (var p in LangBook.BuiltInProblems) LangLog.Warn("встроенный словарь " + p);
            var installed = Available();
            var raw = Choice;

            // No usable choice saved: decide by the first-run rule.
            if (LangRule.Norm(raw) == null)
            {
                // A non-blank value that does not normalise means something unreadable was saved,
                // as opposed to nothing at all.
                var mine = !string.IsNullOrWhiteSpace(raw);
                var seen = LangRule.FirstRunSeen(k => Preferences.ContainsKey(k));
                var unitsWere = Preferences.Get("ui_units", "");
                var (chosen, wish) = LangRule.FirstRun(null, seen, SystemLang(), installed);
                var letter = UnitsRule.FirstRun(seen, unitsWere);
                // Units are written only when the rule returns a value, so an earlier units choice
                // is not overwritten.
                if (letter != null) Preferences.Set("ui_units", letter);
                if (mine)
                {
                    // An unreadable saved value is left as it is; only this launch uses the rule's language.
                    LangLog.Warn("в настройке языка мусор («" + Cut(raw) + "») — на этот запуск язык " + chosen + " по правилу первого запуска; настройка не тронута");
                    _launchLang = chosen;
                }
                else
                {
                    // AutoKey records that this language was picked by the rule, not by the
                    // person; TryWish only replaces such a choice.
                    Preferences.Set("ui_lang", chosen);
                    Preferences.Set(AutoKey, chosen);
                    if (wish != null) Preferences.Set("ui_lang_wish", wish);
                }
                _firstRunNote = (seen ? "обновление — язык русский" : "первый запуск — язык " + chosen)
                    + (letter == null ? "" : ", единицы метрические, как было")
                    + (wish == null || mine ? "" : ", язык телефона " + wish + " скачаю с сайта");
                // The loop continues with the rule's language so Reload does not read the unusable
                // saved value again.
                raw = chosen;
            }

            Reload(raw);
        }
        catch
        {
            // Must never take the app down: what cannot be read falls back to what was built in.
            try { Use(LangBook.Chain(LangBook.Ru)); } catch { }
        }
    }

    /// <summary>
    /// Keeps a long garbage value from flooding the log: at most 16 characters plus an ellipsis.
    /// </summary>
    private static string Cut(string s) => s.Length > 16 ? s.Substring(0, 16) + "…" : s;

    private static string? _firstRunNote;

    public static string? TakeFirstRunNote()
    {
        var n = _firstRunNote;
        _firstRunNote = null;
        return n;
    }

    public static void Reload(string? lang = null)
    {
        // Taken before the new book is set, so the return to metric can be detected.
        var previous = Units;
        var installed = Available();
        // An explicit argument wins; otherwise the launch-only language is used only while the
        // saved choice stays unreadable.
        var code = LangRule.Pick(lang ?? (LangRule.Norm(Choice) == null && _launchLang != null
            ? _launchLang
            : Choice), SystemLang(), installed);
        var discarded = new List<string>();
        var disk = ReadDownloaded(code);
        var book  = LangBook.ForLanguage(code, disk, discarded);
        if (discarded.Count > 0)
            LangLog.Warn("словарь " + code + ": отброшено значений с чужими подстановками — "
                + discarded.Count + " (первое: " + discarded[0] + ")");
        // The book reports a different language when the dictionary could not be read and English
        // stood in.
        if (book.Lang != code) LangLog.Warn("словарь " + code + " не читается — показываю встроенный английский");
        book = book.ForPhone(UnitsRule.Pick(UnitsChoice, book.Lang, SystemRegion()),
            book.Lang == "ru" ? null : LangRule.CultureFor(book.Lang));
        Use(book);
        // Back on metric: values kept in other units are converted.
        if (SettingSliders.BackToMetric(previous, book.Units)) NormalizeUnitsToMetric();
    }

    private static void NormalizeUnitsToMetric()
    {
        try
        {
            // A failure here is logged only; the language switch has already happened.
            var (snapped, total) = SettingBindings.ToMetric();
            LangLog.Info("единицы: возврат на метрику — округлено до шага " + snapped + " из " + total + " значений");
        }
        catch (Exception ex)
        {
            LangLog.Warn("единицы: возврат на метрику — не округлено: " + ex.GetType().Name);
        }
    }

    // What was saved for a code, if any. A dictionary whose bytes do not read is not returned.
    private static LangBook? ReadDownloaded(string code)
    {
        try
        {
            var path = Path.Combine(Dir, code + ".json");
            if (!File.Exists(path)) return null;
            var p = LangBook.Parse(code, File.ReadAllBytes(path), null);
            if (p.Book == null) LangLog.Warn("скачанный словарь " + code + " не читается: " + p.Error);
            return p.Book;
        }
        catch (Exception ex)
        {
            LangLog.Warn("скачанный словарь " + code + ": " + ex.GetType().Name);
            return null;
        }
    }

    // The built-in languages and every downloaded dictionary whose file name is a language code.
    public static List<string> Available()
    {
        var list = new List<string>(LangRule.BuiltIn);
        try
        {
            if (Directory.Exists(Dir))
            {
                foreach (var f in Directory.GetFiles(Dir, "*.json"))
                {
                    // Files whose names are not language codes, such as leftover .tmp files, are
                    // skipped.
                    var code = LangRule.Norm(Path.GetFileNameWithoutExtension(f));
                    if (code != null && !list.Contains(code)) list.Add(code);
                }
            }
        }
        catch { }
        return list;
    }

    // The version and the language name read from a downloaded file's first bytes.
    private static (int Version, string Name)? Head(string code)
    {
        try
        {
            var path = Path.Combine(Dir, code + ".json");
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // Modification time XOR length changes whenever the file is rewritten, so a cached
            // header is reused only for an unchanged file.
            var tag = info.LastWriteTimeUtc.Ticks ^ info.Length;
            lock (_heads)
            {
                if (_heads.TryGetValue(code, out var known) && known.Tag == tag) return (known.Version, known.Name);
            }
            // Only the first 4 KB are read; the header must lie within them.
            var buf = new byte[4096];
            int read;
            using (var fs = File.OpenRead(path)) read = fs.Read(buf, 0, buf.Length);
            var (version, name) = LangBook.ReadHeader(buf.AsSpan(0, read));
            lock (_heads) _heads[code] = (tag, version, name);
            return (version, name);
        }
        catch { return null; }
    }

    public static Dictionary<string, int> LocalVersions()
    {
        var versions = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["ru"] = LangBook.Ru.Version,
            ["en"] = LangBook.En.Version,
        };
        foreach (var code in Available())
        {
            var h = Head(code);
            if (h == null) continue;
            // For built-in codes a downloaded file counts only when it is newer than the built-in
            // version.
            if (!versions.TryGetValue(code, out var have) || h.Value.Version > have) versions[code] = h.Value.Version;
        }
        return versions;
    }

    public static Dictionary<string, string> DownloadedNames()
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var code in Available())
        {
            // Built-in languages are named by BuiltInNames, not by a file on disk.
            if (LangRule.BuiltIn.Contains(code)) continue;
            var h = Head(code);
            if (h == null) continue;
            names[code] = string.IsNullOrWhiteSpace(h.Value.Name) ? code : h.Value.Name;
        }
        return names;
    }

    public static Dictionary<string, string> BuiltInNames() => new(StringComparer.Ordinal)
    {
        ["ru"] = LangBook.Ru.Name ?? "ru",
        ["en"] = LangBook.En.Name ?? "en",
    };

    // Written to a temporary file first and moved over the old one.
    public static bool Save(string code, byte[] bytes)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, code + ".json");
            var tmp = path + ".tmp";
            // Writing beside the target and moving over it means a reader never sees a
            // half-written dictionary.
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
            // The header cache for this code is dropped, so the next Head call rereads the file.
            lock (_heads) _heads.Remove(code);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("LANG", "словарь " + code + " не сохранился: " + ex.GetType().Name, null);
            return false;
        }
    }

    // Once the dictionary for the phone's own language is here, it becomes the choice for the next launch.
    public static void TryWish()
    {
        try
        {
            var wish = Preferences.Get("ui_lang_wish", "");
            var auto = Preferences.Get(AutoKey, "");
            if (LangRule.WishReady(wish, auto, Choice, Available()))
            {
                Preferences.Set("ui_lang", wish);
                Preferences.Remove("ui_lang_wish");
                AppLog.Info("LANG", "словарь языка телефона " + wish + " скачан — язык включится при следующем запуске", null);
            }
        }
        catch { }
    }

    // Rewrites the wished language to the code the site offers for it.
    public static void MatchWish(IEnumerable<string> siteCodes)
    {
        try
        {
            var wish = Preferences.Get("ui_lang_wish", "");
            if (wish.Length == 0) return;
            var codes = siteCodes.ToList();
            // When the wish is the phone's own language, the full system tag, region included, is
            // tried first, so a regional variant is preferred.
            var match = LangRule.Base(SystemLang()) == LangRule.Norm(wish) ? LangRule.Match(SystemLang(), codes) : null;
            match ??= LangRule.Match(wish, codes);
            if (match != null && match != wish) Preferences.Set("ui_lang_wish", match);
        }
        catch { }
    }
}
