/*
 * Immutable records for a scanned BLE device and for one received frame.
 */
using System;

namespace EucAppProject.Mobile.Services;

public sealed record BleDeviceInfo(string Name, string Address, int Rssi);

public sealed record BleFrame(string CharUuid, byte[] Data, DateTime Utc);
