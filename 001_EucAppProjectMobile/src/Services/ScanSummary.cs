/*
 * Collects the devices heard during one Bluetooth scan and turns them into one log line. Start
 * clears earlier results and takes the remembered wheel addresses. Note records each advertisement
 * while a scan is active. Finish ends the scan and reports duration, device count, likely wheels
 * sorted by signal, and which remembered wheels were heard. Every member locks the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

public sealed class ScanSummary
{
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by address, ignoring case; each entry holds the last non-blank name and the strongest
    /// RSSI seen.
    /// </summary>
    private readonly Dictionary<string, (string name, int rssi)> _seen = new(StringComparer.OrdinalIgnoreCase);

    private HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);

    private DateTime _startUtc;

    private bool _active;

    public bool Active { get { lock (_gate) return _active; } }

    public void Start(DateTime nowUtc, IEnumerable<string> knownAddresses)
    {
        lock (_gate)
        {
            _seen.Clear();
            // A null address list counts as empty, and then Finish adds no remembered-wheel part.
            _known = new HashSet<string>(knownAddresses ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _startUtc = nowUtc;
            _active = true;
        }
    }

    public void Note(string address, string name, int rssi)
    {
        if (string.IsNullOrWhiteSpace(address)) return;
        lock (_gate)
        {
            // Advertisements before Start or after Finish are ignored.
            if (!_active) return;
            if (_seen.TryGetValue(address, out var cur))
                _seen[address] = (string.IsNullOrWhiteSpace(name) ? cur.name : name, Math.Max(cur.rssi, rssi));
            else
                _seen[address] = (name ?? "", rssi);
        }
    }

    public string? Finish(DateTime nowUtc)
    {
        lock (_gate)
        {
            // Returns null unless a scan is active, so each Start yields at most one summary.
            if (!_active) return null;
            _active = false;
            int secs = (int)Math.Max(0, Math.Round((nowUtc - _startUtc).TotalSeconds));
            // A device counts as a wheel when WheelNameGuess.Brand returns a value for its name;
            // wheels are sorted strongest first, and at most six are listed.
            var wheels = _seen.Where(kv => WheelNameGuess.Brand(kv.Value.name) is not null)
                .OrderByDescending(kv => kv.Value.rssi).ToList();
            string line = "итог поиска (" + secs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " с): устройств " + _seen.Count + ", похожих на колёса " + wheels.Count;
            if (wheels.Count > 0)
                line += " (" + string.Join(", ", wheels.Take(6).Select(w => WheelNameGuess.Brand(w.Value.name) + " " + w.Value.rssi.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")";
            if (_known.Count > 0)
            {
                // Only remembered addresses that were actually heard are listed, each with its
                // best RSSI in dBm.
                var heard = _known.Where(a => _seen.ContainsKey(a)).ToList();
                line += heard.Count > 0
                    ? "; запомненное колесо в эфире: " + string.Join(", ", heard.Select(a => WheelStoreNames.Short(a) + " " + _seen[a].rssi.ToString(System.Globalization.CultureInfo.InvariantCulture) + " дБм"))
                    : "; запомненных колёс в эфире нет";
            }
            return line;
        }
    }
}
