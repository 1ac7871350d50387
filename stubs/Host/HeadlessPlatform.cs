// STAND-IN for the MAUI platform (no Windows/Android here): it does only what the platform does for the app,
// through MAUI's own hooks where there are any: Essentials services, the main-thread loop, the window and empty
// handlers. The phone's parts are in Phone.cs, which patches the few members that have no hook (Lib.Harmony).
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace EucAppProject.Host;

public static partial class HeadlessPlatform
{
    public static readonly Loop Main = new();
    public static readonly List<Dialog> Dialogs = new();
    static IMauiContext? _context;

    /// <summary>Installs the Essentials services (kept in files under dataDir) and the main-thread loop.</summary>
    public static void Install(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        SynchronizationContext.SetSynchronizationContext(Main);
        DispatcherProvider.SetCurrent(Main);
        // Essentials keeps its hooks internal (SetDefault/SetCurrent): they are called by name.
        Hook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !Main.IsDispatchRequired), (Action<Action>)(a => Main.Dispatch(a)));
        Hook(typeof(Preferences), "SetDefault", new FileStore(Path.Combine(dataDir, "preferences.json")));
        Hook(typeof(SecureStorage), "SetDefault", new FileStore(Path.Combine(dataDir, "securestorage.json")));
        Hook(typeof(FileSystem), "SetCurrent", new Folders(dataDir));
        Hook(typeof(Connectivity), "SetCurrent", new Online());
        Hook(typeof(DeviceInfo), "SetCurrent", new Device());
        Hook(typeof(Share), "SetDefault", new ShareSheet());
        Hook(typeof(Clipboard), "SetDefault", new Board());
        Hook(typeof(WebAuthenticator), "SetDefault", new Browser());
        InstallPhone();
        // The app may reach the backend stand-in on this machine only: other hosts go to a closed port.
        HttpClient.DefaultProxy = new LoopbackOnly();
    }

    static void Hook(Type t, string name, params object[] args) =>
        t.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>Builds the app, then its window with the Shell, as the platform does at launch.</summary>
    public static Window Start(Func<MauiApp> create)
    {
        var mauiApp = create();
        var services = new HostServices(mauiApp.Services);
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PlatformApp(services, app);
        var context = _context = new MauiContext(services);
        ((Application)app).Handler = new NoHandler<IApplication>(context);
        var window = (Window)app.CreateWindow(new ActivationState(context));
        window.Handler = new NoHandler<IWindow>(context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        Show(window.Page);
        return window;
    }

    /// <summary>Gives a page (and its Shell parts) an empty handler, so it counts as shown.</summary>
    public static void Show(Element? e)
    {
        for (; e != null; e = e.Parent)
            if (e is VisualElement { Handler: null } v) v.Handler = new NoViewHandler(_context!);
    }

    public static void Pump(int ms) { var end = DateTime.UtcNow.AddMilliseconds(ms); while (DateTime.UtcNow < end) Main.RunOne(50); }

    sealed class PlatformApp(IServiceProvider s, IApplication a) : IPlatformApplication
    {
        public IServiceProvider Services => s;
        public IApplication Application => a;
    }

    sealed class NoHandler<T> : ElementHandler<T, object> where T : class, IElement
    {
        public NoHandler(IMauiContext c) : base(new PropertyMapper<T, NoHandler<T>>()) => SetMauiContext(c);
        protected override object CreatePlatformElement() => new();
    }

    sealed class NoViewHandler : ViewHandler<IView, object>
    {
        public NoViewHandler(IMauiContext c) : base(new PropertyMapper<IView, NoViewHandler>()) => SetMauiContext(c);
        protected override object CreatePlatformView() => new();
    }

    /// <summary>The app's services, plus the dialogs (alert, action sheet, prompt) the platform shows.</summary>
    sealed class HostServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
    {
        public object? GetService(Type t) => inner.GetService(t);
        public object GetRequiredKeyedService(Type t, object? key) => GetKeyedService(t, key) ?? throw new InvalidOperationException($"no {t}");
        public object? GetKeyedService(Type t, object? key) => key switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((_, a) =>
            {
                var b = new[] { a.Accept, a.Cancel }.Where(x => x != null).ToArray();
                return Ask(a.Title, a.Message, null, b, (c, _) => a.Accept != null && c == 0);
            }),
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((_, a) =>
            {
                var b = a.Buttons.Prepend(a.Destruction).Append(a.Cancel).Where(x => x != null).ToArray();
                return Ask(a.Title, null, null, b!, (c, _) => b[c]!);
            }),
            "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)((_, a) =>
                Ask(a.Title, a.Message, a.InitialValue ?? "", [a.Accept, a.Cancel], (c, text) => c == 0 ? text! : null!)),
            _ => (inner as IKeyedServiceProvider)?.GetKeyedService(t, key),
        };

        internal static Task<R> Ask<R>(string? title, string? message, string? input, string[] buttons, Func<int, string?, R> result)
        {
            var done = new TaskCompletionSource<R>();
            var d = new Dialog(title, message, input, buttons);
            d.Choose = c => { Dialogs.Remove(d); done.SetResult(result(c, d.Input)); };
            Dialogs.Add(d);
            return done.Task;
        }
    }

    /// <summary>The main thread: a queue of work, run by whoever pumps it; also the SynchronizationContext.</summary>
    public sealed class Loop : SynchronizationContext, IDispatcher, IDispatcherProvider
    {
        readonly BlockingCollection<Action> _queue = new();
        readonly Thread _thread = Thread.CurrentThread;
        public bool IsDispatchRequired => Thread.CurrentThread != _thread;
        public bool Dispatch(Action a) { _queue.Add(a); return true; }
        public bool DispatchDelayed(TimeSpan d, Action a) { Task.Delay(d).ContinueWith(_ => Dispatch(a)); return true; }
        public IDispatcherTimer CreateTimer() => new Timer(this);
        public IDispatcher? GetForCurrentThread() => this;
        public override void Post(SendOrPostCallback cb, object? state) => Dispatch(() => cb(state));
        public override void Send(SendOrPostCallback cb, object? state) { if (IsDispatchRequired) MainThread.InvokeOnMainThreadAsync(() => cb(state)).Wait(); else cb(state); }

        /// <summary>Runs one queued item; false when none came within the wait.</summary>
        public bool RunOne(int waitMs)
        {
            if (!_queue.TryTake(out var a, waitMs)) return false;
            // An exception thrown by queued work is printed and the loop goes on with the next
            // item, whereas on MAUI's platforms an unhandled exception on the main thread ends the
            // app.
            try { a(); } catch (Exception e) { Console.WriteLine($"! {e.GetType().Name}: {e.Message}"); }
            return true;
        }
    }

    sealed class Timer(Loop loop) : IDispatcherTimer
    {
        System.Threading.Timer? _t;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _t != null;
        public event EventHandler? Tick;
        public void Start()
        {
            Stop();
            var every = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _t = new(_ => loop.Dispatch(Fire), null, every, every);
        }
        public void Stop() { _t?.Dispose(); _t = null; }
        void Fire() { if (_t == null) return; if (!IsRepeating) Stop(); Tick?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>Preferences and SecureStorage: JSON values in one file each (not encrypted: a stand-in).</summary>
    sealed class FileStore(string file) : IPreferences, ISecureStorage
    {
        readonly Dictionary<string, string> _v = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))! : new();
        static string K(string key, string? shared) => shared == null ? key : shared + "/" + key;
        void Save() => File.WriteAllText(file, JsonSerializer.Serialize(_v));
        public bool ContainsKey(string key, string? shared = null) { lock (_v) return _v.ContainsKey(K(key, shared)); }
        public void Remove(string key, string? shared = null) { lock (_v) { _v.Remove(K(key, shared)); Save(); } }
        public void Clear(string? shared = null) { lock (_v) { foreach (var k in _v.Keys.Where(k => shared == null || k.StartsWith(shared + "/")).ToList()) _v.Remove(k); Save(); } }
        /// <summary>
        /// Any type that JSON can serialize is stored, and Get gives back the default value when a
        /// stored value fails to deserialize, unlike MAUI Preferences, which accepts only a few
        /// basic types and throws NotSupportedException for any other.
        /// </summary>
        public void Set<T>(string key, T value, string? shared = null)
        {
            lock (_v) { if (value == null) _v.Remove(K(key, shared)); else _v[K(key, shared)] = JsonSerializer.Serialize(value); Save(); }
        }
        public T Get<T>(string key, T defaultValue, string? shared = null)
        {
            lock (_v) try { return _v.TryGetValue(K(key, shared), out var s) ? JsonSerializer.Deserialize<T>(s)! : defaultValue; } catch { return defaultValue; }
        }
        public Task<string?> GetAsync(string key) => Task.FromResult(Get<string?>(key, null));
        public Task SetAsync(string key, string value) { Set(key, value); return Task.CompletedTask; }
        public bool Remove(string key) { var had = ContainsKey(key); Remove(key, null); return had; }
        public void RemoveAll() => Clear();
    }

    sealed class Folders(string dataDir) : IFileSystem
    {
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "app")).FullName;
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
        // The app's package is the program's own folder.
        public Task<Stream> OpenAppPackageFileAsync(string name) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, name)));
        public Task<bool> AppPackageFileExistsAsync(string name) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, name)));
    }

    /// <summary>
    /// Always reports Ethernet with internet access and never raises ConnectivityChanged, unlike
    /// MAUI, which reports the device's actual network state and raises the event when that state
    /// changes.
    /// </summary>
    sealed class Online : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    sealed class Device : IDeviceInfo
    {
        /// <summary>
        /// The model, maker, platform (Unknown), idiom and device type are fixed values, unlike
        /// MAUI, which reports the device the app runs on.
        /// </summary>
        public string Model => "Headless";
        public string Manufacturer => "Host";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Unknown;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>The share sheet: says what would be shared.</summary>
    sealed class ShareSheet : IShare
    {
        /// <summary>
        /// Each request only completes at once after printing, so no user choice or cancellation
        /// ever reaches the app, unlike MAUI, which opens the system share UI.
        /// </summary>
        public Task RequestAsync(ShareTextRequest r) { Console.WriteLine($"share: {r.Title} {r.Text} {r.Uri}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareFileRequest r) { Console.WriteLine($"share: {r.Title} {r.File?.FullPath}"); return Task.CompletedTask; }
        public Task RequestAsync(ShareMultipleFilesRequest r) { Console.WriteLine($"share: {r.Title} {string.Join(", ", r.Files?.Select(f => f.FullPath) ?? [])}"); return Task.CompletedTask; }
    }

    sealed class Board : IClipboard
    {
        /// <summary>
        /// The text lives only in this object, not on the system clipboard, and
        /// ClipboardContentChanged is never raised, unlike MAUI, which raises it whenever the
        /// clipboard content changes.
        /// </summary>
        string? _text;
        public bool HasText => _text is { Length: > 0 };
        public Task SetTextAsync(string? text) { _text = text; Console.WriteLine($"clipboard: {text}"); return Task.CompletedTask; }
        public Task<string?> GetTextAsync() => Task.FromResult(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged { add { } remove { } }
    }

    /// <summary>The browser of a social sign-in: asks which account of the provider signs in (a fresh one offered),
    /// passes it to the start page and follows its redirects to the app's callback.</summary>
    sealed class Browser : IWebAuthenticator
    {
        public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions o) => AuthenticateAsync(o, default);
        public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions o, CancellationToken ct)
        {
            var account = await HostServices.Ask<string?>(o.Url!.AbsolutePath, "Which account of the provider signs in?",
                "account-" + Guid.NewGuid().ToString("N")[..8], ["OK", "Cancel"], (c, text) => c == 0 ? text : null)
                ?? throw new TaskCanceledException("the browser was closed");
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            for (var url = new Uri(o.Url + (o.Url.Query.Length > 0 ? "&" : "?") + "account=" + Uri.EscapeDataString(account)); url.Scheme.StartsWith("http");)
            {
                using var r = await http.GetAsync(url, ct);
                url = r.Headers.Location is { } next ? new Uri(url, next) : throw new TaskCanceledException("the page led nowhere");
                if (url.ToString().StartsWith(o.CallbackUrl!.ToString())) return new WebAuthenticatorResult(url);
            }
            throw new TaskCanceledException("no callback");
        }
    }

    sealed class LoopbackOnly : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        public Uri GetProxy(Uri destination) => new("http://127.0.0.1:9");
        public bool IsBypassed(Uri host) => host.IsLoopback;
    }
}

/// <summary>An alert, action sheet or prompt waiting for an answer.</summary>
public sealed class Dialog(string? title, string? message, string? input, string[] buttons)
{
    public string? Title => title;
    public string? Message => message;
    public string? Input { get; set; } = input;
    public string[] Buttons => buttons;
    public Action<int> Choose { get; set; } = _ => { };
}
