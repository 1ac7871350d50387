/*
 * Keeps, for each wheel, four preset slots, the active preset and that preset's unconfirmed names,
 * all in one JSON file. Public methods read or change state only under the lock on _gate, and the
 * file is read lazily on first use through EnsureLoaded. Each change rewrites the whole file
 * through SaveLocked and AtomicFile. Wheel names pass through PresetWheelKey.Of before being used
 * as keys. A file that fails to parse is copied to a .bad file and replaced by empty state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

// Кнопки режимов: четыре слота на колесо, активный пресет и его
// ещё не подтверждённые колесом названия.
public sealed class WheelPresetSlots
{
    // Число слотов на колесо – сколько кнопок на экране.
    public const int Count = 4;

    /// <summary>
    /// The .tmp and .bad files are written next to this path, and its directory is created on save
    /// if missing.
    /// </summary>
    private readonly string _file;
    private bool _loaded;
    private readonly object _gate = new();
    private Data _d = new();

    public WheelPresetSlots(string file) => _file = file;

    public string[] Get(string wheel)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // Always a fresh array of Count entries: an unknown wheel gives all nulls, a shorter
            // stored array leaves trailing nulls, a longer one is cut, and empty strings become
            // null.
            var r = new string[Count];
            if (!_d.Slots.TryGetValue(PresetWheelKey.Of(wheel), out var s)) return r;
            for (int i = 0; i < Count && i < s.Length; i++)
                r[i] = string.IsNullOrEmpty(s[i]) ? null : s[i];
            return r;
        }
    }

    // Пресет числится только в одном слоте: если он уже стоит в другом,
    // слоты меняются местами.
    public void Assign(string wheel, int n, string presetId)
    {
        // n is one-based; out-of-range numbers are ignored without saving.
        if (n < 1 || n > Count) return;
        var key = PresetWheelKey.Of(wheel);
        if (key.Length == 0) return;
        lock (_gate)
        {
            EnsureLoaded();
            // Get takes the same lock again, which C# allows on the same thread, and returns a new
            // array that is edited and then stored.
            var arr = Get(key);
            var prev = arr[n - 1];
            if (!string.IsNullOrEmpty(presetId))
            {
                // Example: slots [A,B,C,null] and Assign n=1 with C finds C at index 2 and moves A
                // there, giving [C,B,A,null].
                var dup = Array.IndexOf(arr, presetId);
                if (dup >= 0 && dup != n - 1) arr[dup] = prev;
            }
            // An empty or null id clears the slot.
            arr[n - 1] = string.IsNullOrEmpty(presetId) ? null : presetId;
            _d.Slots[key] = arr;
            SaveLocked();
        }
    }

    public int SlotOf(string wheel, string presetId)
    {
        if (string.IsNullOrEmpty(presetId)) return 0;
        var i = Array.IndexOf(Get(wheel), presetId);
        // One-based result, 0 when absent; index 2 gives slot 3.
        return i < 0 ? 0 : i + 1;
    }

    public string Active(string wheel)
    {
        lock (_gate)
        {
            EnsureLoaded();
            return _d.Active.TryGetValue(PresetWheelKey.Of(wheel), out var id)
                   && !string.IsNullOrEmpty(id) ? id : null;
        }
    }

    public void SetActive(string wheel, string presetId, string[] unconfirmed = null)
    {
        var key = PresetWheelKey.Of(wheel);
        if (key.Length == 0) return;
        lock (_gate)
        {
            EnsureLoaded();
            // Clearing the active preset also drops its unconfirmed list, and an empty list is
            // never stored.
            if (string.IsNullOrEmpty(presetId))
            {
                _d.Active.Remove(key);
                _d.Unconfirmed.Remove(key);
            }
            else
            {
                _d.Active[key] = presetId;
                if (unconfirmed != null && unconfirmed.Length > 0) _d.Unconfirmed[key] = unconfirmed;
                else _d.Unconfirmed.Remove(key);
            }
            SaveLocked();
        }
    }

    public string[] ActiveUnconfirmed(string wheel, string presetId)
    {
        lock (_gate)
        {
            EnsureLoaded();
            var k = PresetWheelKey.Of(wheel);
            // Names come back only while the asked preset is still active, as a copy so callers
            // cannot change stored state.
            return _d.Active.TryGetValue(k, out var id)
                   && id == presetId
                   && _d.Unconfirmed.TryGetValue(k, out var u) && u != null
                   ? u.ToArray()
                   : Array.Empty<string>();
        }
    }

    public void Forget(string presetId)
    {
        if (string.IsNullOrEmpty(presetId)) return;
        lock (_gate)
        {
            EnsureLoaded();
            foreach (var k in _d.Slots.Keys.ToList())
            {
                var arr = _d.Slots[k];
                // Arrays are cleared in place, so other presets keep their slot positions.
                for (int i = 0; i < arr.Length; i++)
                    if (arr[i] == presetId) arr[i] = null;
            }
            // Keys are collected first, since removing from a dictionary while enumerating it
            // throws.
            foreach (var k in _d.Active.Where(kv => kv.Value == presetId).Select(kv => kv.Key).ToList())
            {
                _d.Active.Remove(k);
                _d.Unconfirmed.Remove(k);
            }
            SaveLocked();
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading, so a missing or bad file is read only once per instance.
        _loaded = true;
        try
        {
            if (!File.Exists(_file)) return;
            _d = JsonSerializer.Deserialize<Data>(File.ReadAllText(_file), Opts) ?? new();
            // An explicit null in the file would leave these null.
            _d.Slots ??= new();
            _d.Active ??= new();
            _d.Unconfirmed ??= new();
        }
        catch
        {
            // Испорченный файл не должен оставлять кнопки сломанными:
            // начинаем с пустых, а сам файл сохраняем копией.
            _d = new Data();
            try { File.Copy(_file, _file + ".bad", overwrite: true); } catch { }
            try { AppLog.Warn("WHEEL", "кнопки режимов: файл не прочитался — кнопки пустые, копия в .bad"); }
            catch { }
        }
    }

    private void SaveLocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Errors are swallowed: memory keeps the change while the file keeps its last written
            // content.
            AtomicFile.Write(_file, JsonSerializer.Serialize(_d, Opts));
        }
        catch { }
    }

    private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { WriteIndented = true };

    /// <summary>
    /// Shape of the JSON file; property names are fixed by the attributes.
    /// </summary>
    private sealed class Data
    {
        [JsonPropertyName("slots")]
        public Dictionary<string, string[]> Slots { get; set; } = new();

        [JsonPropertyName("active")]
        public Dictionary<string, string> Active { get; set; } = new();

        [JsonPropertyName("unconfirmed")]
        public Dictionary<string, string[]> Unconfirmed { get; set; } = new();
    }
}

// Запись через временный файл и замену: оборванная запись не оставляет
// пустой или недописанный файл.
public static class AtomicFile
{
    public static void Write(string file, string text)
    {
        // The fixed .tmp name means a leftover from an interrupted write is overwritten on the
        // next call.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, file, overwrite: true);
    }
}
