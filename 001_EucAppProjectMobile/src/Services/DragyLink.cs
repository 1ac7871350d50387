using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

public readonly record struct DragyFound(string Name, string Address, int Rssi);

/// <summary>
/// Why carries one of the reason codes declared below.
/// </summary>
public sealed record DragySearch(IReadOnlyList<DragyFound> Found, string? Why)
{
    public const string BluetoothOff  = "bluetooth_off";
    public const string NoPermission  = "no_permission";
    public const string ScanFailed    = "scan_failed";
}
