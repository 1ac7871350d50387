/*
 * Stands in for the wheel link on platforms without BLE. Every query reports unsupported,
 * disconnected or empty. Connect, send and read complete at once with false or null, and
 * disconnect and stop-scan do nothing. Permission and scan requests only push a localized hint
 * through Status. DeviceFound, FrameReceived and RssiRead are never raised.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Фолбэк для платформ без BLE: всё честно «скоро».</summary>
public sealed class WheelLinkNoop : IWheelLink
{
    public BleActivity Activity { get; } = new();
    public bool IsSupported => false;
    public bool IsScanning => false;
    public bool IsConnected => false;
    public string ConnectedName => "";
    public string ConnectedAddress => "";
    public string GattTree => "";
    public IReadOnlyList<string> WritableCharacteristics => Array.Empty<string>();
    public IReadOnlyList<string> ReadableCharacteristics => Array.Empty<string>();
    public string LinkDiagnostics => L.T("w8c.ble.noplatform");

    public event EventHandler<BleDeviceInfo>? DeviceFound;
    public event EventHandler<string>? Status;
    public event EventHandler<BleFrame>? FrameReceived;
    public event EventHandler<int>? RssiRead;

    public Task<bool> EnsurePermissionsAsync()
    {
        // The permission request always fails, but it first sends the hint through Status so a
        // listener can show why.
        Say(L.T("w8c.ble.scout.android"));
        return Task.FromResult(false);
    }

    public bool IsAdapterOn() => false;
    public void StartScan() => Say(L.T("w8c.ble.scout.android"));
    /// <summary>
    /// A scan for one address behaves like a plain scan and only repeats the hint.
    /// </summary>
    public void StartScanFor(string address) => StartScan();
    public bool ScreenOn => true;
    public void StopScan() { }
    public Task<bool> ConnectAsync(string address) => Task.FromResult(false);
    public void Disconnect() { }
    public Task<bool> SendAsync(string charUuid, byte[] data) => Task.FromResult(false);
    public Task<bool> SendChunkedAsync(string charUuid, byte[] data, int chunkBytes) => Task.FromResult(false);
    public bool IsConnectedBySystem(string address) => false;

    public Task<byte[]?> ReadAsync(string charUuid) => Task.FromResult<byte[]?>(null);

    /// <summary>
    /// The hint is dropped when nothing is subscribed to Status.
    /// </summary>
    private void Say(string text) => Status?.Invoke(this, text);
}
