/*
 * Keeps an on/off link wish, with the wheel address and name, in memory and in a three-line text
 * file: flag, address, name. The constructor loads it once. Set updates memory under a lock before
 * writing, so a failed write keeps the new values in memory only.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Požadavek na wheel link, který drží disk i paměť. Selže-li disk, platí paměť.
/// </summary>
public sealed class WheelWishStore
{
    private readonly string _file;
    private readonly object _gate = new();

    public WheelWishStore(string file)
    {
        _file = file;
        Load();
    }

    public bool On { get; private set; }

    /// <summary>Adresa kola, ke kterému se wheel link vztahuje.</summary>
    public string Address { get; private set; } = "";

    public string Name { get; private set; } = "";

    private void Load()
    {
        try
        {
            if (!File.Exists(_file)) return;
            var all = File.ReadAllLines(_file);
            // Only a first line of exactly 1 after trimming turns the wish on; missing lines read
            // as empty.
            On = all.Length > 0 && all[0].Trim() == "1";
            Address = all.Length > 1 ? all[1].Trim() : "";
            Name = all.Length > 2 ? all[2].Trim() : "";
            // zapnutý záznam bez adresy jde rovnou dolů.
            if (Address.Length == 0) On = false;
        }
        catch
        {
            On = false;
            Address = "";
            Name = "";
        }
    }

    /// <summary>Vrací true, změnil-li se wish nebo adresa kola.</summary>
    public bool Set(bool on, string address, string name)
    {
        lock (_gate)
        {
            var a = Clean(address);
            var n = Clean(name);
            // Turning on without an address is stored as off.
            if (on && a.Length == 0) on = false;
            if (!on)
            {
                // Turning off keeps the previous address and name when none is given.
                a = a.Length > 0 ? a : Address;
                n = n.Length > 0 ? n : Name;
            }
            else if (n.Length == 0 && string.Equals(a, Address, StringComparison.OrdinalIgnoreCase))
            {
                n = Name;
            }
            var changed = on != On || !string.Equals(a, Address, StringComparison.OrdinalIgnoreCase);
            // A name-only change is written but reported as unchanged, and a missing file is
            // written even when nothing changed.
            if (!changed && n == Name && File.Exists(_file)) return false;
            On = on;
            Address = a;
            Name = n;
            try
            {
                var dir = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = _file + ".tmp";
                // The text goes to a temp file that then replaces the target in one move, rather
                // than the target being rewritten in place.
                File.WriteAllText(tmp, (on ? "1" : "0") + "\n" + a + "\n" + n + "\n");
                File.Move(tmp, _file, true);
            }
            catch
            {
                // disk selhal, platí paměť
            }
            return changed;
        }
    }

    /// <summary>
    /// Line breaks become spaces so each value stays on its own line in the file.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
}
