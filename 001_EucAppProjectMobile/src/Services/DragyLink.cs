/*
 * Defines the results of a device search (each found device's name, address and signal strength,
 * plus the list of them with an optional reason string and three reason codes) and the link
 * contract: permission check, timed cancellable search, connect by address, disconnect, state
 * flags and events.
 */
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

public readonly record struct DragyFound(string Name, string Address, int Rssi);

public sealed record DragySearch(IReadOnlyList<DragyFound> Found, string? Why)
{
    public const string BluetoothOff  = "bluetooth_off";
    public const string NoPermission  = "no_permission";
    public const string ScanFailed    = "scan_failed";
}

/// <summary>Связь с GPS-приёмником Dragy (BLE).</summary>
public interface IDragyLink
{
    bool Supported { get; }
    bool AdapterOn { get; }
    bool Connected { get; }
    bool Busy { get; }
    /// <summary>Поток байтов приёмника с моментом получения.</summary>
    event Action<byte[], double>? Stream;
    event Action<byte[]>? StatusBytes;
    event Action<bool>? LinkChanged;
    event Action<string>? Log;
    Task<bool> EnsurePermissionsAsync();
    Task<DragySearch> SearchAsync(int ms, CancellationToken ct);
    Task<bool> ConnectAsync(string address);
    void Disconnect();
}
