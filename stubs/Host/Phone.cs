// STAND-IN for the phone's own parts (part of the headless MAUI platform): the position fix, the motion
// sensors, the permission answers and the file and photo pickers, fed by the host's typed commands (gps,
// accel, gyro, a path typed into a picker's dialog) or by tests.
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace EucAppProject.Host;

public static partial class HeadlessPlatform
{
    static Gnss _gnss = null!;
    static Accel3 _accel = null!;
    static Gyro3 _gyro = null!;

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
        Hook(typeof(FilePicker), "SetDefault", new Pickers());
        Hook(typeof(MediaPicker), "SetDefault", new Pickers());
        // Permissions and picked files have no hook (each asks the platform itself): those platform
        // methods are patched once per process, to answer as a user who allows, and to read the file.
        const string id = "EucAppProject.Host";
        if (Harmony.HasAnyPatches(id)) return;
        var h = new Harmony(id);
        void Patch(Type t, string name, string with) => h.Patch(AccessTools.Method(t, name), prefix: new HarmonyMethod(typeof(HeadlessPlatform), with));
        Patch(typeof(Permissions.BasePlatformPermission), "CheckStatusAsync", nameof(Allowed));
        Patch(typeof(Permissions.BasePlatformPermission), "RequestAsync", nameof(Allowed));
        Patch(typeof(FileBase), "PlatformOpenReadAsync", nameof(OpenRead));
        Patch(typeof(FileBase), "PlatformGetContentType", nameof(ContentType));
    }

    static bool Allowed(ref Task<PermissionStatus> __result) { __result = Task.FromResult(PermissionStatus.Granted); return false; }

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result) { __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath)); return false; }

    static bool ContentType(string __0, ref string? __result)
    {
        __result = __0.ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" or ".gif" or ".webp" => "image/" + __0[1..].ToLowerInvariant(), _ => null };
        return false;
    }

    /// <summary>The file and photo pickers: a dialog whose input line takes the picked file's path; cancel answers null.</summary>
    sealed class Pickers : IFilePicker, IMediaPicker
    {
        static Task<FileResult?> Pick(string title) => HostServices.Ask<FileResult?>(title, "the file's path:", "", ["OK", "Cancel"],
            (c, path) => c == 0 && path is { Length: > 0 } ? new FileResult(Path.GetFullPath(path)) : null);

        public Task<FileResult?> PickAsync(PickOptions? o) => Pick(o?.PickerTitle ?? "file");
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? o) => Pick(o?.Title ?? "photo");
        public bool IsCaptureSupported => false;
        // The app picks one file or photo at a time.
        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? o) => throw new NotSupportedException();
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? o) => throw new NotSupportedException();
        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? o) => throw new NotSupportedException();
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? o) => throw new NotSupportedException();
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? o) => throw new NotSupportedException();
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? o) => throw new NotSupportedException();
    }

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
            for (var end = DateTime.UtcNow + r.Timeout; _fix == null && DateTime.UtcNow < end;) await Task.Delay(100, ct).ConfigureAwait(false);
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
