/*
 * Records one JavaScript snippet per key, each with a replay order and a first-insertion sequence
 * number. Replay returns the snippets sorted by order, then by that sequence. Every member locks
 * _gate, so calls from different threads see a consistent map. Per-id lines and markers use
 * prefixed keys, so ForgetPrefix can drop a whole group at once.
 */
using System.Linq;

namespace EucAppProject.Mobile.Map;

/// <summary>
/// КНИГА СОСТОЯНИЯ ДВИЖКА: мы сами помним, что задано карте, и после
/// перезапуска WebView воспроизводим всё заново в заданном порядке.
/// </summary>
public sealed class MapStateBook
{
    // Порядок воспроизведения: меньшее число — раньше.
    public const int OrderDebug = 10, OrderTheme = 20, OrderSelf = 30,
        OrderTextScale = 40, OrderCamera = 50, OrderLayers = 60,
        OrderLayerOpts = 70, OrderShapes = 80, OrderLive = 90;

    /// <summary>
    /// A counter handing out first-insertion numbers; only Clear resets it.
    /// </summary>
    long _seq;

    public const string KeyDebug = "debug";
    public const string KeyTheme = "theme";
    public const string KeySelfId = "selfId";
    public const string KeySelfStatus = "selfStatus";
    public const string KeyTextScale = "textScale";
    public const string KeyCamera = "camera";
    public const string KeySeed = "seed", KeySeedFilters = "seedFilters",
        KeyCapture = "capture", KeyCaptureVisible = "captureVisible",
        KeyMyLocation = "myLocation", KeyQuarantine = "quarantine";
    public const string KeyLiveRiders = "liveRiders";
    public const string LinePrefix = "line:", MarkerPrefix = "marker:";

    public int Count { get { lock (_gate) return _map.Count; } }

    public void Remember(string key, int order, string js)
    {
        lock (_gate)
        {
            // An existing key keeps its Seq, so overwriting changes the script and order but not
            // its tie-break place. Example: a (seq 1) then b (seq 2), both order 60; rewriting a
            // keeps seq 1, so a still replays before b.
            var seq = _map.TryGetValue(key, out var e) ? e.Seq : ++_seq;
            _map[key] = new(order, seq, js);
        }
    }

    public void Forget(string key) { lock (_gate) _map.Remove(key); }

    public void ForgetPrefix(string prefix)
    {
        lock (_gate)
        {
            // Matching keys are copied with ToList before removal, because the dictionary cannot
            // change while it is being enumerated.
            foreach (var k in _map.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                _map.Remove(k);
        }
    }

    public void Clear()
    {
        // Resetting _seq restarts numbering at 1 for the next Remember.
        lock (_gate) { _map.Clear(); _seq = 0; }
    }

    public bool Has(string key) { lock (_gate) return _map.ContainsKey(key); }

    /// <summary>
    /// Для реплея: сначала порядок, потом — при равенстве — порядок первой
    /// записи ключа (перезапись ключа его место не меняет).
    /// </summary>
    public List<string> Replay()
    {
        // The result is a new list built under the lock, so later Remember or Forget calls do not
        // change it.
        lock (_gate)
            return _map.Values.OrderBy(e => e.Order).ThenBy(e => e.Seq)
                .Select(e => e.Js).ToList();
    }

    public static string LineKey(string id) => LinePrefix + id;
    public static string MarkerKey(string id) => MarkerPrefix + id;

    readonly Dictionary<string, Entry> _map = new();
    readonly object _gate = new();

    /// <summary>
    /// Order decides the replay group, Seq breaks ties, and Js is the script that gets replayed.
    /// </summary>
    sealed record Entry(int Order, long Seq, string Js);
}
