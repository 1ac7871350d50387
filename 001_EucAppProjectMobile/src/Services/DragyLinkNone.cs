/*
 * Implements the Dragy link interface with no native link behind it: all four flags read false, no
 * event is raised, and each call finishes at once without doing anything.
 */
using EucAppProject.Shared.Services;

namespace EucAppProject.Mobile.Services;

/// <summary>Fciltás no-op-ja: nincs BLE/USB-natív link.</summary>
public sealed class DragyLinkNone : IDragyLink
{
    public bool Supported => false;
    public bool AdapterOn => false;
    public bool Connected => false;
    public bool Busy => false;

    public event Action<byte[], double>? Stream;
    public event Action<byte[]>? StatusBytes;
    public event Action<bool>? LinkChanged;
    public event Action<string>? Log;

    public Task<bool> EnsurePermissionsAsync() => Task.FromResult(false);
    /// <summary>
    /// The search returns an empty device list marked BluetoothOff, which matches AdapterOn being
    /// false.
    /// </summary>
    public Task<DragySearch> SearchAsync(int ms, CancellationToken ct)
        => Task.FromResult(new DragySearch(Array.Empty<DragyFound>(), DragySearch.BluetoothOff));
    public Task<bool> ConnectAsync(string address) => Task.FromResult(false);
    public void Disconnect() { }
}
