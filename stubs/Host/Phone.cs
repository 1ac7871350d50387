// STAND-IN for the phone's own parts (part of the headless MAUI platform): the position fix, the motion
// sensors and the permission answers, fed by the host's typed commands (gps, accel, gyro) or by tests.
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace EucAppProject.Host;

public static partial class HeadlessPlatform
{
    static Gnss _gnss = new();
    static Accel3 _accel = new();
    static Gyro3 _gyro = new();

    /// <summary>The phone gets a fix: it becomes the last known and current location, and goes to the app while it listens.</summary>
    public static void Gps(double lat, double lon, double? speedKmh = null, double? accuracyM = null) =>
        _gnss.Fix(new Location(lat, lon, DateTimeOffset.UtcNow) { Speed = speedKmh / 3.6, Accuracy = accuracyM });

    /// <summary>One accelerometer reading (in g), while the app has the sensor started.</summary>
    public static void Accel(double x, double y, double z) => _accel.Read(x, y, z);

    /// <summary>One gyroscope reading (rad/s), while the app has the sensor started.</summary>
    public static void Gyro(double x, double y, double z) => _gyro.Read(x, y, z);

    static void InstallPhone()
    {
        Hook(typeof(Geolocation), "SetDefault", _gnss = new Gnss());
        Hook(typeof(Accelerometer), "SetDefault", _accel = new Accel3());
        Hook(typeof(Gyroscope), "SetDefault", _gyro = new Gyro3());
        // Permissions have no hook (each permission class asks the platform itself): their platform
        // methods are patched once per process to answer as a user who allows them.
        const string id = "EucAppProject.Host";
        if (Harmony.HasAnyPatches(id)) return;
        var h = new Harmony(id);
        foreach (var m in new[] { "CheckStatusAsync", "RequestAsync" })
            h.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), m), prefix: new HarmonyMethod(typeof(HeadlessPlatform), nameof(Allowed)));
    }

    static bool Allowed(ref Task<PermissionStatus> __result) { __result = Task.FromResult(PermissionStatus.Granted); return false; }

    /// <summary>Geolocation: no fix until the first gps; the current location waits out the request's timeout for one.</summary>
    sealed class Gnss : IGeolocation
    {
        Location? _fix;
        public bool IsListeningForeground { get; private set; }
        public bool IsEnabled => true;
        public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;
        public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }

        public void Fix(Location l)
        {
            _fix = l;
            if (IsListeningForeground) LocationChanged?.Invoke(this, new(l));
        }

        public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(_fix);

        public async Task<Location?> GetLocationAsync(GeolocationRequest r, CancellationToken ct)
        {
            for (var end = DateTime.UtcNow + r.Timeout; _fix == null && DateTime.UtcNow < end;) await Task.Delay(100, ct);
            return _fix == null ? null : new Location(_fix) { Timestamp = DateTimeOffset.UtcNow };
        }

        public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest r) => Task.FromResult(IsListeningForeground = true);
        public void StopListeningForeground() => IsListeningForeground = false;
    }

    sealed class Accel3 : IAccelerometer
    {
        public bool IsSupported => true;
        public bool IsMonitoring { get; private set; }
        public event EventHandler<AccelerometerChangedEventArgs>? ReadingChanged;
        public event EventHandler? ShakeDetected { add { } remove { } }
        public void Start(SensorSpeed speed) => IsMonitoring = true;
        public void Stop() => IsMonitoring = false;
        public void Read(double x, double y, double z) { if (IsMonitoring) ReadingChanged?.Invoke(this, new(new AccelerometerData(x, y, z))); }
    }

    sealed class Gyro3 : IGyroscope
    {
        public bool IsSupported => true;
        public bool IsMonitoring { get; private set; }
        public event EventHandler<GyroscopeChangedEventArgs>? ReadingChanged;
        public void Start(SensorSpeed speed) => IsMonitoring = true;
        public void Stop() => IsMonitoring = false;
        public void Read(double x, double y, double z) { if (IsMonitoring) ReadingChanged?.Invoke(this, new(new GyroscopeData(x, y, z))); }
    }
}
