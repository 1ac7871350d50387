/*
 * Keeps one trip snapshot in a JSON file so that a trip that was never closed can be found again.
 * Save replaces the stored snapshot. LoadOpen returns it unless it is marked closed. Close marks
 * it closed only when WheelId and StartedUtc match. All three run under one lock, and any
 * exception inside is swallowed: reads give null and writes do nothing.
 */
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Открытая (незакрытая) поездка на диске: переживает перезапуск приложения и обрыв связи.
/// </summary>
public sealed class OpenTripStore
{
    private readonly string _file;
    private readonly object _gate = new();

    public OpenTripStore(string file) => _file = file;

    public void Save(TripSnapshot snap)
    {
        if (snap == null) return;
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(_file);
                // Creates the parent folder first; a bare file name has none.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                AtomicFile.Write(_file, JsonSerializer.Serialize(snap));
            }
            catch { }
        }
    }

    /// <summary>Поездка, что ещё не закрыта, или null.</summary>
    public TripSnapshot? LoadOpen()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_file)) return null;
                var s = JsonSerializer.Deserialize<TripSnapshot>(File.ReadAllText(_file));
                return s == null || s.Closed ? null : s;
            }
            catch { return null; }
        }
    }

    /// <summary>Помечает поездку закрытой, если в файле та же поездка.</summary>
    public void Close(TripSnapshot snap)
    {
        if (snap == null) return;
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_file)) return;
                var s = JsonSerializer.Deserialize<TripSnapshot>(File.ReadAllText(_file));
                // A different or already closed trip is left alone, so closing an old snapshot
                // never closes a newer trip.
                if (s == null || s.Closed || s.WheelId != snap.WheelId || s.StartedUtc != snap.StartedUtc) return;
                s.Closed = true;
                AtomicFile.Write(_file, JsonSerializer.Serialize(s));
            }
            catch { }
        }
    }
}
