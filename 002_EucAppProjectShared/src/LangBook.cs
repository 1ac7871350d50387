/*
 * Holds one language's UI strings and resolves each key through the book's own strings first, then
 * up a chain of fallback books. Files are read in one of three ways. Parse is strict and rejects
 * on the first problem. ParseLenient keeps whatever it managed to read and lists the problems it
 * met. ReadHeader pulls only the version and native name from the start of a file. Built-in ru and
 * en are loaded lazily from embedded resources, with en falling back to ru. Chain and ForLanguage
 * attach fallbacks and choose between a downloaded book, first checked against ru, and an embedded
 * one. T and N record keys that were not answered in the book's own language.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace EucAppProject.Shared;

/// <summary>
/// Языковая книга: только свои строки; отсутствующее в файле берётся из запасной книги.
/// ru и en встроены ресурсами.
/// </summary>
public sealed class LangBook : ILangText
{
    /// <summary>Потолок файла до разбора.</summary>
    public const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Parse counts every property toward this cap, service keys included, while ParseLenient stops
    /// once 30000 ordinary strings are stored.
    /// </summary>
    public const int MaxKeys = 30000;
    public const int MaxValueChars = 8000;
    public const string VersionKey = "_version";
    /// <summary>Название языка на самом языке.</summary>
    public const string NameKey = "_name";

    /// <summary>Префикс ресурсов: lang.&lt;код&gt;.json.</summary>
    public const string ResourcePrefix = "lang.";

    public string Lang { get; }
    /// <summary>Версия, записанная в файл; 0 — версии не было объявлено.</summary>
    public int Version { get; }
    /// <summary>Название языка на самом языке; null — файл не объявил.</summary>
    public string? Name { get; }
    /// <summary>
    /// The constructor leaves this unset; ForPhone sets it, and WithFallback and CheckedAgainst
    /// copy it forward. F and N format with it.
    /// </summary>
    public CultureInfo NumberCulture { get; internal set; }
    public UnitSystem Units { get; internal set; }

    /// <summary>
    /// Only non-service keys, compared ordinally; the constructor copies entries in, so the
    /// caller's dictionary is never shared.
    /// </summary>
    readonly Dictionary<string, string> _map;
    readonly LangBook? _fallback;

    /// <summary>
    /// Plain static reference, so the last SetPhoneCurrent call wins and Current reads whichever
    /// book was assigned most recently.
    /// </summary>
    static LangBook? _current;

    public int Count => _map.Count;
    /// <summary>Собственные строки книги.</summary>
    public IReadOnlyDictionary<string, string> Entries => _map;
    /// <summary>Запасная книга: используется, если нет своей строки.</summary>
    public LangBook? Fallback => _fallback;

    /// <summary>Ключи, для которых не нашлось строки на языке книги.</summary>
    readonly ConcurrentDictionary<string, byte> _missing = new(StringComparer.Ordinal);

    /// <summary>
    /// The language code is normalized by LangRule.Norm, and the raw code is kept when that yields
    /// null; service keys are filtered out even if the caller passed them.
    /// </summary>
    public LangBook(string lang, IReadOnlyDictionary<string, string> map, LangBook? fallback = null, int version = 0, string? name = null)
    {
        Lang = LangRule.Norm(lang) ?? lang;
        _map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in map)
            if (!LangRule.IsServiceKey(pair.Key))
                _map[pair.Key] = pair.Value;
        // A book cannot be its own fallback; longer cycles are handled by the depth limit in
        // Lookup.
        _fallback = ReferenceEquals(fallback, this) ? null : fallback;
        Version = version;
        Name = name;
    }

    /// <summary>
    /// Returns a new book and leaves this one unchanged; the new book starts with an empty
    /// missing-key set.
    /// </summary>
    public LangBook WithFallback(LangBook? fallback) =>
        new(Lang, _map, fallback, Version, Name) { NumberCulture = NumberCulture, Units = Units };

    public LangBook ForPhone(UnitSystem units, CultureInfo numberCulture) =>
        new(Lang, _map, _fallback, Version, Name) { NumberCulture = numberCulture, Units = units };

    /// <summary>
    /// An empty string counts as absent, so the lookup falls through to the fallback book instead
    /// of showing a blank.
    /// </summary>
    string? Own(string key) =>
        _map.TryGetValue(key, out var t) && t.Length > 0 ? t : null;

    /// <summary>Своя строка либо строка запасной книги; глубина цепочки ограничена.</summary>
    (string? Text, LangBook? Owner) Lookup(string key)
    {
        var depth = 0;
        // At most 8 books are visited (this plus 7 fallbacks), so a cycle such as A→B→A ends
        // instead of looping forever.
        for (var book = this; book is not null && depth < 8; book = book._fallback, depth++)
        {
            var t = book.Own(key);
            if (t is not null) return (t, book);
        }
        return (null, null);
    }

    string? Find(string key) => Lookup(key).Text;

    /// <summary>
    /// Has also accepts text found in fallbacks; HasOwn checks only this book's own map.
    /// </summary>
    public bool Has(string key) => Find(key) is not null;

    public bool HasOwn(string key) => Own(key) is not null;

    public string T(string key)
    {
        var (text, owner) = Lookup(key);
        // A key counts as missing when no book has it, or when the answering book has another
        // Lang. For example, a de book whose key is found only in en returns the en text but still
        // records the key; a downloaded ru book answered by the embedded ru book does not.
        if (owner is null || owner.Lang != Lang) _missing.TryAdd(key, 0);
        // With no text anywhere, the key itself is returned so the gap is visible on screen.
        return text ?? key;
    }

    /// <summary>Текст по ключу — то же, что <see cref="T"/>.</summary>
    public string Get(string key) => T(key);

    /// <summary>Подставить именованные значения: «{price}» в шаблоне заменяется значением ключа
    /// price; имена без значения остаются как есть.</summary>
    public string Format(string template, IReadOnlyDictionary<string, string?> values)
    {
        var s = template ?? "";
        foreach (var (name, value) in values)
            if (value is not null) s = s.Replace("{" + name + "}", value, StringComparison.Ordinal);
        return s;
    }

    public string F(string key, params object[] args) =>
        LangRule.Format(T(key), args, NumberCulture);

    /// <summary>Форма по числу; само число подставляется первым аргументом ({0}).</summary>
    public string N(string key, long n, params object[] args)
    {
        var (text, owner) = Lookup(key);
        if (owner is null || owner.Lang != Lang) _missing.TryAdd(key, 0);
        // Plural rules come from the language of the book that actually supplied the text, so en
        // text reached through a de book is pluralized by en rules.
        var form = LangRule.PickForm(text ?? key, owner?.Lang ?? Lang, n);
        // The count goes first: N("k", 5, "x") builds [5, "x"], so the template sees 5 as {0} and
        // "x" as {1}.
        var all = new object[1 + (args?.Length ?? 0)];
        all[0] = n;
        if (args is { Length: > 0 }) Array.Copy(args, 0, all, 1, args.Length);
        return LangRule.Format(form, all, NumberCulture);
    }

    /// <summary>Строки без собственного перевода для своего языка.</summary>
    public IReadOnlyCollection<string> Missing => _missing.Keys.ToList();

    public int MissingCount => _missing.Count;

    public bool HasMissing => !_missing.IsEmpty;

    /// <summary>Забирает накопленные пропуски и очищает их.</summary>
    public List<string> TakeMissing()
    {
        // A snapshot is taken and each key in it is removed; keys added while this runs stay for
        // the next call.
        var keys = _missing.Keys.ToList();
        foreach (var k in keys) _missing.TryRemove(k, out _);
        return keys;
    }

    /// <summary>Результат строгого разбора.</summary>
    public sealed record ParseResult(LangBook? Book, string? Error);

    /// <summary>Строгий разбор: первая же ошибка — отказ. Загрузчик — <see cref="ParseLenient"/>.</summary>
    public static ParseResult Parse(string lang, byte[] bytes, LangBook? fallback = null)
    {
        if (bytes is null || bytes.Length == 0) return new(null, "empty");
        if (bytes.Length > MaxBytes) return new(null, "too_big");
        // The strict parse refuses a UTF-8 BOM (EF BB BF) rather than stripping it, as
        // ParseLenient does.
        if (HasBom(bytes)) return new(null, "bom");
        try
        {
            // Depth 4 together with the string-only rule below limits a valid file to one flat
            // object of strings plus a numeric version.
            var options = new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4 };
            using var doc = JsonDocument.Parse(bytes, options);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return new(null, "not_object");

            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var version = 0; var n = 0; string? nativeName = null;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (++n > MaxKeys) return new(null, "too_many_keys");
                if (p.Name.Length == 0 || p.Name.Length > 200) return new(null, "bad_key");
                // Only stored keys are checked for repeats, so duplicates are caught among
                // ordinary strings.
                if (map.ContainsKey(p.Name)) return new(null, "dup_key:" + p.Name);
                if (p.Name == VersionKey)
                {
                    // The version must be a JSON number that fits in Int32 and is not negative;
                    // 1.5 or -1 rejects the whole file.
                    if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out version) || version < 0)
                        return new(null, "bad_version");
                    continue;
                }
                if (p.Value.ValueKind != JsonValueKind.String) return new(null, "not_string:" + p.Name);
                var t = p.Value.GetString() ?? "";
                if (t.Length > MaxValueChars) return new(null, "too_long:" + p.Name);
                // The hole check runs before service keys are set aside, so an invalid _name or
                // other service value also rejects the file.
                if (LangRule.HasUnsafeHole(t)) return new(null, "bad_hole:" + p.Name);
                if (p.Name == NameKey) { nativeName = t; continue; }
                if (LangRule.IsServiceKey(p.Name)) continue;
                map[p.Name] = t;
            }
            return new(new LangBook(lang, map, fallback, version, nativeName), null);
        }
        catch (JsonException) { return new(null, "not_json"); }
        catch (Exception e) { return new(null, "error:" + e.GetType().Name); }
    }

    static bool HasBom(ReadOnlySpan<byte> b) => b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF;

    /// <summary>
    /// Мягкий разбор для загрузки: что удаётся — берётся, проблемы пишутся в список.
    /// </summary>
    public static LangBook ParseLenient(string lang, byte[] bytes, LangBook? fallback, List<string> problems)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var version = 0;
        string? nativeName = null;
        if (bytes is null || bytes.Length == 0) { problems.Add("empty"); return new LangBook(lang, map, fallback, 0, null); }

        var data = (ReadOnlySpan<byte>)bytes;
        // Unlike Parse, a BOM is reported and skipped, and reading continues after it.
        if (HasBom(data)) { problems.Add("bom"); data = data.Slice(3); }

        try
        {
            // The reader gets the whole buffer as a final block, tolerates comments and trailing
            // commas, and allows deep nesting so that bad values can be skipped over.
            var reader = new Utf8JsonReader(data, new JsonReaderOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
                MaxDepth = 64,
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) { problems.Add("not_object"); return new LangBook(lang, map, fallback, 0, null); }

            // The loop ends at the first token that is not a property name, which is normally the
            // closing brace of the root object.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var key = reader.GetString() ?? "";
                // Input that stops right after a property name ends the scan; everything stored so
                // far is kept.
                if (!reader.Read()) break;

                if (key == VersionKey)
                {
                    if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var v) && v >= 0) version = v;
                    else { problems.Add("bad_version"); reader.Skip(); }
                    continue;
                }
                if (reader.TokenType != JsonTokenType.String) { problems.Add("not_string:" + key); reader.Skip(); continue; }

                var value = reader.GetString() ?? "";
                // Only the first failing check is reported for each entry; a bad key length is
                // reported without the key itself.
                if (key.Length == 0 || key.Length > 200) problems.Add("bad_key");
                else if (value.Length > MaxValueChars) problems.Add("too_long:" + key);
                else if (LangRule.HasUnsafeHole(value)) problems.Add("bad_hole:" + key);
                else if (key == NameKey) nativeName = value;
                else if (!LangRule.IsServiceKey(key))
                {
                    // A duplicate is reported, but the later value overwrites the earlier one.
                    if (map.ContainsKey(key)) problems.Add("dup_key:" + key);
                    map[key] = value;
                    // When the 30000th string is stored, the rest of the file is ignored.
                    if (map.Count >= MaxKeys) { problems.Add("too_many_keys"); break; }
                }
            }
        }
        // Уже прочитанное остаётся в карте: язык лучше работает частично, чем отказывает целиком.
        catch (JsonException e) { problems.Add($"broken_json@{(e.LineNumber ?? 0) + 1}:kept {map.Count}"); }
        catch (Exception e) { problems.Add("error:" + e.GetType().Name + $":kept {map.Count}"); }

        // The version and name read before any error are kept too.
        return new LangBook(lang, map, fallback, version, nativeName);
    }

    /// <summary>
    /// Убирает строки, чьи подстановки не совпадают с эталонной книгой или содержат
    /// несовпавшие скобки. Без изменений возвращает ту же книгу.
    /// </summary>
    public LangBook CheckedAgainst(LangBook reference, List<string>? dropped = null)
    {
        // A copy is made only when the first string is dropped, so an unchanged book costs no
        // allocation and the same instance is returned.
        Dictionary<string, string>? cut = null;
        foreach (var pair in _map)
        {
            // Keys that the reference does not have are kept without checking.
            if (!reference._map.TryGetValue(pair.Key, out var refText)) continue;
            var allowed = LangRule.Placeholders(refText);
            // A translation may use fewer placeholders but no others: if the reference yields {a,
            // b} and the translation yields {a, c}, then c is not allowed and the key is dropped.
            if (!LangRule.HasUnsafeHole(pair.Value) && LangRule.Placeholders(pair.Value).All(i => allowed.Contains(i)))
                continue;
            cut ??= new Dictionary<string, string>(_map, StringComparer.Ordinal);
            cut.Remove(pair.Key);
            dropped?.Add(pair.Key);
        }
        return cut is null ? this : new LangBook(Lang, cut, _fallback, Version, Name)
        {
            NumberCulture = NumberCulture,
            Units = Units,
        };
    }

    /// <summary>Сколько байт начала файла читать ради заголовка.</summary>
    public const int HeaderBytes = 4096;
    /// <summary>Сервисные значения из начала файла — без разбора всего.</summary>
    public static (int version, string? name) ReadHeader(ReadOnlySpan<byte> head)
    {
        var version = 0; string? name = null;
        try
        {
            if (HasBom(head)) head = head[3..];
            // isFinalBlock is false, so a head cut off mid-token makes Read return false instead
            // of throwing at the cut.
            var r = new Utf8JsonReader(head, false, default);
            if (!r.Read() || r.TokenType != JsonTokenType.StartObject) return (0, null);
            while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
            {
                var key = r.GetString() ?? "";
                // The scan stops at the first ordinary key, so a header value is found only if it
                // comes before every string.
                if (!LangRule.IsServiceKey(key) || !r.Read()) break;
                if (key == VersionKey && r.TokenType == JsonTokenType.Number && r.TryGetInt32(out var v)) version = v;
                else if (key == NameKey && r.TokenType == JsonTokenType.String) name = r.GetString();
                else if (r.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray) break;
                // A version of 0 does not count as found, so scanning goes on until a positive
                // version and a name have both been seen.
                if (version > 0 && name is not null) break;
            }
        }
        catch
        {
            // ровно то, что прочтено до ошибки
        }
        return (version, name);
    }

    static readonly Lazy<LangBook> _ru = new(() => LoadBuiltIn("ru", null));
    /// <summary>
    /// Loading en forces ru first, because ru is en's fallback; ru has no fallback.
    /// </summary>
    static readonly Lazy<LangBook> _en = new(() => LoadBuiltIn("en", _ru.Value));

    /// <summary>
    /// Both lazy loads may run on different threads, so every access locks this list.
    /// </summary>
    static readonly List<string> _builtInProblems = [];

    /// <summary>Встроенные книги.</summary>
    public static LangBook Ru => _ru.Value;
    public static LangBook En => _en.Value;

    /// <summary>Текущая книга; пока не задана — ru.</summary>
    public static LangBook Current => _current ?? Ru;

    public static void SetPhoneCurrent(LangBook book) => _current = book;

    /// <summary>Байты встроенного ресурса языка; null — ресурса нет.</summary>
    public static byte[]? BuiltInBytes(string lang)
    {
        try
        {
            // The resource name is built from the code exactly as given, without normalization.
            using var s = typeof(LangBook).Assembly.GetManifestResourceStream(ResourcePrefix + lang + ".json");
            if (s is null) return null;
            using var m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        }
        catch { return null; }
    }

    /// <summary>Проблемы разбора встроенных файлов в порядке загрузки.</summary>
    public static IReadOnlyList<string> BuiltInProblems { get { lock (_builtInProblems) return [.. _builtInProblems]; } }

    static LangBook LoadBuiltIn(string lang, LangBook? fallback)
    {
        var problems = new List<string>();
        // A missing resource gives null bytes, which ParseLenient reports as "empty" and turns
        // into an empty book.
        var result = ParseLenient(lang, BuiltInBytes(lang)!, fallback, problems);
        lock (_builtInProblems) foreach (var p in problems) _builtInProblems.Add(lang + ": " + p);
        return result;
    }

    /// <summary>
    /// Подвешивает запасную книгу: для ru и en — встроенную своего языка (или другую
    /// встроенную), для остальных языков — en.
    /// </summary>
    public static LangBook Chain(LangBook own)
    {
        var isRu = own.Lang == "ru"; var isEn = own.Lang == "en";
        var ofPair = isRu ? Ru : isEn ? En : null;
        // Traced: a downloaded ru book gets the embedded Ru; Ru itself gets no fallback; a
        // downloaded en book gets En; En itself gets Ru; any other language gets En, which already
        // falls back to Ru.
        var second = ofPair is not null && !ReferenceEquals(own, ofPair) ? ofPair : isRu ? null : isEn ? Ru : En;
        return own.WithFallback(second);
    }

    /// <summary>
    /// Книга для языка: скачанная после проверки против ru либо встроенная.
    /// </summary>
    public static LangBook ForLanguage(string code, LangBook? downloaded, List<string>? dropped = null)
    {
        // Every downloaded book, en included, is checked against ru; dropped keys are then
        // answered by the fallbacks.
        var checked_ = downloaded?.CheckedAgainst(Ru, dropped);
        if (code is "ru" or "en")
        {
            // Для встроенных языков скачанная книга берётся, только если её версия это позволяет.
            var embedded = code == "ru" ? Ru : En;
            // Whether the download replaces the embedded book is decided by
            // LangSyncRule.UseDownloaded from the two versions.
            return Chain(checked_ is not null && LangSyncRule.UseDownloaded(embedded.Version, checked_.Version)
                ? checked_ : embedded);
        }
        // Without a download, another language gets a chained copy of En, which Chain gives Ru as
        // its fallback.
        return Chain(checked_ ?? En);
    }
}
