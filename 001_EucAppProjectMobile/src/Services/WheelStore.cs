/*
 * Keeps an in-memory list of known wheels keyed by address, loaded lazily from a JSON file on
 * first use and rewritten in full after each change. Each member that reads or changes the list
 * takes _gate and calls EnsureLoaded first, so the file is read at most once until Reload resets
 * it. Address matching is ordinal and case-insensitive throughout. Read and write failures are
 * swallowed: an unreadable file yields an empty list, and a failed save leaves the change only in
 * memory.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EucAppProject.Mobile.Services {
    // Persists the list of known wheels as a JSON file.
    public sealed class WheelStore {
        static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        readonly string _file;
        readonly object _gate = new();
        List<KnownWheel> _items = new();
        /// <summary>
        /// Set once the first load has been attempted, whether or not it succeeded, so later calls
        /// don't re-read the file.
        /// </summary>
        bool _loaded;

        public WheelStore(string file) {
            _file = file;
            // Creates the parent folder up front so the first save can write; any failure here is
            // ignored.
            try { string? dir = Path.GetDirectoryName(file); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); } catch { }
        }

        public string File => _file;

        // All known wheels, auto-connect ones first, then newest first.
        public IReadOnlyList<KnownWheel> All() {
            // LastSeenUtc is a fixed-width timestamp string, so ordinal comparison orders it
            // chronologically; a new list is returned, so callers can't reorder _items.
            lock (_gate) { EnsureLoaded(); return _items.OrderByDescending(w => w.Auto).ThenByDescending(w => w.LastSeenUtc, StringComparer.Ordinal).ToList(); }
        }

        // Find by address (exact, case-insensitive).
        public KnownWheel? Find(string address) {
            lock (_gate) { EnsureLoaded(); return _items.FirstOrDefault(w => string.Equals(w.Address, address, StringComparison.OrdinalIgnoreCase)); }
        }

        // Upsert on connect: keep any user-set nick, update name + last-seen; new wheels default Auto = true.
        public KnownWheel Remember(string address, string? name) {
            lock (_gate) {
                EnsureLoaded();
                var w = _items.FirstOrDefault(x => string.Equals(x.Address, address, StringComparison.OrdinalIgnoreCase));
                if (w == null) { w = new KnownWheel { Address = address, Auto = true }; _items.Add(w); }
                // A blank or null name keeps whatever name was stored before.
                if (!string.IsNullOrWhiteSpace(name)) w.Name = name;
                // Fixed-width UTC format with milliseconds and a trailing Z, which the ordinal
                // sorts in All and AutoConnectAddresses rely on.
                w.LastSeenUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                w.Connects += 1;
                SaveLocked();
                return w;
            }
        }

        public void SetNick(string address, string nick) {
            lock (_gate) {
                EnsureLoaded();
                var w = _items.FirstOrDefault(x => string.Equals(x.Address, address, StringComparison.OrdinalIgnoreCase));
                if (w == null) return;
                // A null nick is stored as an empty string, and surrounding whitespace is trimmed.
                w.Nick = (nick ?? "").Trim();
                SaveLocked();
            }
        }

        public void SetAuto(string address, bool auto) {
            lock (_gate) {
                EnsureLoaded();
                var w = _items.FirstOrDefault(x => string.Equals(x.Address, address, StringComparison.OrdinalIgnoreCase));
                if (w == null) return;
                w.Auto = auto;
                SaveLocked();
            }
        }

        public bool Remove(string address) {
            lock (_gate) {
                EnsureLoaded();
                // Removes every entry with a matching address and writes the file only when
                // something was removed.
                int n = _items.RemoveAll(x => string.Equals(x.Address, address, StringComparison.OrdinalIgnoreCase));
                if (n > 0) SaveLocked();
                return n > 0;
            }
        }

        // Addresses of the known wheels to try connecting to, most recently seen first.
        public List<string> AutoConnectAddresses() {
            lock (_gate) { EnsureLoaded(); return _items.Where(w => !string.IsNullOrEmpty(w.Address)).OrderByDescending(w => w.LastSeenUtc, StringComparer.Ordinal).Select(w => w.Address).ToList(); }
        }

        public int Count { get { lock (_gate) { EnsureLoaded(); return _items.Count; } } }

        /// <summary>
        /// Caller must hold _gate.
        /// </summary>
        void EnsureLoaded() {
            if (_loaded) return;
            _loaded = true;
            try {
                if (!System.IO.File.Exists(_file)) return;
                var list = JsonSerializer.Deserialize<List<KnownWheel>>(System.IO.File.ReadAllText(_file), Opts);
                // Entries without an address are dropped on load; a null deserialisation result
                // keeps the empty list.
                if (list != null) _items = list.Where(w => !string.IsNullOrEmpty(w.Address)).ToList();
            } catch { _items = new(); }
        }

        /// <summary>
        /// Serialises the whole list over the file; caller must hold _gate.
        /// </summary>
        void SaveLocked() { try { System.IO.File.WriteAllText(_file, JsonSerializer.Serialize(_items, Opts)); } catch { } }

        /// <summary>
        /// Discards in-memory state, including any change whose save failed, and re-reads the file.
        /// </summary>
        public void Reload() { lock (_gate) { _loaded = false; _items = new(); EnsureLoaded(); } }
    }
}
