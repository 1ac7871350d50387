/*
 * Byte-level BLE transport to a wheel, kept apart from protocol adapters such as KingsongAdapter.
 * Its members cover permissions and adapter state, scanning with DeviceFound reports, connecting
 * by address, and writes and reads addressed by characteristic UUID. Incoming data arrives through
 * FrameReceived, and Status, RssiRead, the GATT listing and LinkDiagnostics feed diagnostics.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Транспорт до колеса (BLE): поиск, подключение, запись и кадры. Протокол в адаптерах, здесь только байты.
/// </summary>
public interface IWheelLink
{
    BleActivity Activity { get; }
    bool IsSupported { get; }
    bool IsScanning { get; }
    bool IsConnected { get; }
    string ConnectedName { get; }
    string ConnectedAddress { get; }
    /// <summary>Дерево GATT строками «svc &lt;uuid&gt;» / «chr …».</summary>
    string GattTree { get; }
    IReadOnlyList<string> WritableCharacteristics { get; }
    IReadOnlyList<string> ReadableCharacteristics { get; }
    string LinkDiagnostics { get; }
    bool ScreenOn { get; }

    event EventHandler<BleDeviceInfo>? DeviceFound;
    event EventHandler<string>? Status;
    event EventHandler<BleFrame>? FrameReceived;
    event EventHandler<int>? RssiRead;

    Task<bool> EnsurePermissionsAsync();
    bool IsAdapterOn();
    void StartScan();
    void StartScanFor(string address);
    void StopScan();
    Task<bool> ConnectAsync(string address);
    void Disconnect();
    Task<bool> SendAsync(string charUuid, byte[] data);
    /// <summary>
    /// Unlike SendAsync, this takes an explicit chunk size in bytes for the write.
    /// </summary>
    Task<bool> SendChunkedAsync(string charUuid, byte[] data, int chunkBytes);
    bool IsConnectedBySystem(string address);
    Task<byte[]?> ReadAsync(string charUuid);
}
