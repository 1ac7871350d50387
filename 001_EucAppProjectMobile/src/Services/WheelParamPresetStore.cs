/*
 * Keeps wheel parameter presets as one JSON list, in memory and on disk. The list is loaded on the
 * first call and written out in full after each successful change. Every public method takes the
 * same lock, loads the list if needed and works on the shared _items list. Readers get what Copy
 * returns, and Put stores a copy of what it is given. The list order is the display order, which
 * Move changes by swapping entries within one wheel's group.
 */
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Наборы параметров колеса в одном JSON-файле (wheel-presets.json), в порядке показа.
/// </summary>
public sealed class WheelParamPresetStore
{
    /// <summary>
    /// Path of the JSON file; SaveLocked creates its directory if it is missing.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// Guards _loaded and _items; every public member locks it, so EnsureLoaded and SaveLocked
    /// assume the caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set before the read is tried, so a missing or unreadable file is never retried and the store
    /// keeps working from an empty list.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Shared list in display order; it is replaced wholesale on load.
    /// </summary>
    private List<WheelParamPreset> _items = new();

    public WheelParamPresetStore(string file) => _file = file;

    public WheelParamPreset? FindById(string id)
    {
        // Null when no id matches; if ids repeat, the first match wins.
        lock (_gate) { EnsureLoaded(); return _items.FirstOrDefault(p => p.Id == id)?.Copy(); }
    }

    /// <summary>Наборы этого колеса в порядке показа.</summary>
    public IReadOnlyList<WheelParamPreset> ForWheel(string wheel)
    {
        lock (_gate) { EnsureLoaded(); return _items.Where(p => p.ForWheel(wheel)).Select(p => p.Copy()).ToList(); }
    }

    /// <summary>Наборы без колеса (до привязки), что подходят протоколу адаптера.</summary>
    public IReadOnlyList<WheelParamPreset> LegacyFor(IWheelAdapter a)
    {
        // Legacy presets are not yet bound to a wheel; ForAdapter narrows them further for the
        // given adapter.
        lock (_gate) { EnsureLoaded(); return _items.Where(p => p.Legacy && p.ForAdapter(a)).Select(p => p.Copy()).ToList(); }
    }

    /// <summary>Добавляет или заменяет набор по Id; false — не записалось.</summary>
    public bool Put(WheelParamPreset p)
    {
        if (p == null) return false;
        lock (_gate)
        {
            EnsureLoaded();
            // A missing id is written onto the caller's object, so the caller learns the id the
            // preset was stored under.
            if (string.IsNullOrEmpty(p.Id)) p.Id = WheelParamPreset.NewId();
            var copy = p.Copy();
            int i = _items.FindIndex(x => x.Id == p.Id);
            // Replacing keeps the preset's display position, while a new id is appended at the
            // end.
            if (i >= 0) _items[i] = copy; else _items.Add(copy);
            // The result reports only the file write; the in-memory list has already changed
            // either way.
            return SaveLocked();
        }
    }

    public bool DeleteById(string id)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // False when nothing matched, and the file is left untouched; repeated ids would all
            // be removed.
            if (_items.RemoveAll(p => p.Id == id) == 0) return false;
            return SaveLocked();
        }
    }

    /// <summary>Привязывает набор без колеса к колесу.</summary>
    public bool Bind(string id, string wheel, string wheelName)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var p = _items.FirstOrDefault(x => x.Id == id);
            if (p == null) return false;
            // Null wheel fields become empty strings before saving.
            p.Wheel = wheel ?? "";
            p.WheelName = wheelName ?? "";
            return SaveLocked();
        }
    }

    /// <summary>Сдвигает набор на d мест среди наборов того же колеса; true — порядок поменялся.</summary>
    public bool Move(string id, int d)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var p = _items.FirstOrDefault(x => x.Id == id);
            // An unknown id or a zero shift changes nothing.
            if (p == null || d == 0) return false;
            // The group is all legacy presets when p is legacy; otherwise it is the presets whose
            // wheel PresetWheelKey.Same matches with p's.
            var same = _items.Where(x => x.Legacy == p.Legacy && (p.Legacy || PresetWheelKey.Same(x.Wheel, p.Wheel))).ToList();
            int at = same.IndexOf(p), to = at + d;
            // Shifts past either end are refused rather than clamped; e.g. the first of three with
            // d = -1 gives to = -1.
            if (to < 0 || to >= same.Count) return false;
            var other = same[to];
            // The swap is done in the full list, so other wheels' entries lying between the two
            // keep their places.
            int i = _items.IndexOf(p), j = _items.IndexOf(other);
            (_items[i], _items[j]) = (_items[j], _items[i]);
            // True means the order changed in memory; the save result is not reported.
            SaveLocked();
            return true;
        }
    }

    /// <summary>Имя уже занято другим набором этого колеса (без учёта регистра).</summary>
    public bool NameTaken(string wheel, string name, string? exceptId)
    {
        // Both sides are trimmed and compared ignoring case, so " Rain " and "rain" collide.
        var n = (name ?? "").Trim();
        lock (_gate)
        {
            EnsureLoaded();
            // exceptId lets a preset being renamed keep its own name.
            return _items.Any(p => p.ForWheel(wheel) && p.Id != exceptId
                && string.Equals(p.Name.Trim(), n, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Свободное имя: само предложение или с номером «имя 2», «имя 3»…</summary>
    public string SuggestNameFor(string wheel, string baseName)
    {
        // Each probe locks separately, so the name is not reserved. With "Rain" and "Rain 2"
        // taken, this returns "Rain 3".
        if (!NameTaken(wheel, baseName, null)) return baseName;
        for (int i = 2; ; i++)
        {
            var n = baseName + " " + i;
            if (!NameTaken(wheel, n, null)) return n;
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            // A missing file is not an error; the list stays empty.
            if (!File.Exists(_file)) return;
            // A JSON null document yields an empty list.
            _items = JsonSerializer.Deserialize<List<WheelParamPreset>>(File.ReadAllText(_file)) ?? new();
            _items.RemoveAll(p => p == null);
            foreach (var p in _items)
            {
                // Missing values and ids are repaired in memory only; they reach disk with the
                // next save.
                p.Values ??= new();
                if (string.IsNullOrEmpty(p.Id)) p.Id = WheelParamPreset.NewId();
                p.FixScale();
            }
        }
        catch
        {
            // A broken file leaves an empty list; the file itself is kept as a copy.
            _items = new();
            // The copy overwrites any earlier .bad file, and a failed copy is ignored.
            try { File.Copy(_file, _file + ".bad", overwrite: true); } catch { }
        }
    }

    /// <summary>
    /// Caller must hold _gate; writes the whole list as indented JSON and returns false on any
    /// exception.
    /// </summary>
    private bool SaveLocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_file);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            AtomicFile.Write(_file, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch { return false; }
    }
}
