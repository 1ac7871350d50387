/*
 * Stands in when no phone sensors can be used: it reports no support, never starts, and ignores
 * stop and beep. NowSec still runs from a stopwatch shared by all instances and started when the
 * class loads, so its times keep increasing.
 */
using System.Diagnostics;
using Microsoft.Maui.Devices;

namespace EucAppProject.Mobile.Services;

/// <summary>Заглушка: датчиков нет или нет разрешения — драг остаётся с BLE.</summary>
public sealed class DragSensorsNone : IDragSensors
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public bool Supported => false;
    public bool HasAccel => false;
    public bool HasRotation => false;
    public bool HasBaro => false;
    public string PhoneModel => EucAppProject.Shared.DragRules.PhoneModel(DeviceInfo.Manufacturer, DeviceInfo.Model);
    public string Android => "";
    public double NowSec() => Clock.Elapsed.TotalSeconds;
    public bool Start(IDragSensorSink sink, bool gpsOnly = false) { return false; }
    public string Why => L.T("dragstep.sum.android");
    public void Stop() { }
    public void StopFor(IDragSensorSink sink) { }
    public void Beep() { }
    public double SensorLagShare => 0;
}
