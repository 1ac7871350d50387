using EucAppProject.Shared;
using Microsoft.Maui.Storage;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

using AppInfo = EucAppProject.Shared.AppInfo;

namespace EucAppProject.Mobile.Services;

/// <summary>Удалённый конфиг приложения: при запуске подтягиваем JSON с основного адреса, если не вышло — с GitHub.</summary>
public class RemoteConfig
{
    private const string DomainConfigUrl = "https://app-host.example/config/app-config.json";
    private const bool UseCustomDomain = true;
    private const string GithubConfigUrl =
        "https://raw.githubusercontent.com/config-owner/euc-config/refs/heads/main/app-config.json";

    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(4);
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private const string PrefKey = "app_config_json";

    public AppConfig Current { get; private set; } = Default();
    public string LastSource { get; private set; } = "none";

    private string? _lastFetchError;

    private static AppConfig Default() => new()
    {
        ApiBaseUrl = "https://app-host.example/api",
        MinSupportedVersion = "0.20",
        LatestVersion = AppInfo.ProjectVersion,
        Message = "",
        AndroidApkUrl = "https://app-host.example/api/app/euc-latest.apk",
        WindowsMsiUrl = "https://app-host.example/api/app/euc-setup.msi",
    };

    /// <summary>Сразу из сохранённого (без запросов в сеть) — чтобы данные конфига были доступны
    /// до LoadAsync.</summary>
    public AppConfig LoadSavedNow()
    {
        // Uses no network, so it can run before LoadAsync; an invalid or missing saved config
        // falls back to Default.
        Use(LoadSaved() ?? Default());
        return Current;
    }

    /// <summary>Применить конфиг: текущий конфиг и список моделей колёс.</summary>
    private void Use(AppConfig c)
    {
        Current = c;
        // Errors from the wheel table are swallowed so a bad model list cannot stop the config
        // from being applied.
        try { WheelModelTable.SetRemote(c.WheelModels); } catch { }
    }

    public async Task<AppConfig> LoadAsync()
    {
        var cfg = await TryFetch(DomainConfigUrl);
        if (cfg != null)
        {
            Persist(cfg);
            Use(cfg);
            LastSource = "domain";
            // LastDomainError is cleared only on domain success; a GitHub success keeps the domain
            // failure reason.
            LastDomainError = null;
            return Current;
        }
        LastDomainError = _lastFetchError;

        var fb = await TryFetch(GithubConfigUrl);
        if (fb != null)
        {
            // The GitHub copy is merged over the saved or default config, not used on its own as
            // the domain result is.
            var merged = UpdateRule.MergeFallback(fb, LoadSaved() ?? Default());
            Persist(merged);
            Use(merged);
            LastSource = "github";
            return Current;
        }

        var saved = LoadSaved();
        Use(saved ?? Default());
        LastSource = "saved";   // оба источника не ответили — сохранённый конфиг или Default
        return Current;
    }

    /// <summary>Последняя ошибка чтения конфига с основного адреса — тип исключения
    /// или «invalid» (сервер отдал не конфиг).</summary>
    public string? LastDomainError { get; private set; }

    private async Task<AppConfig?> TryFetch(string url)
    {
        // Placeholder or empty addresses are skipped without touching the last error, so the
        // previous reason stays.
        if (string.IsNullOrWhiteSpace(url) || url.Contains("ВАШ-")) return null;
        _lastFetchError = null;
        try
        {
            // A fresh client per attempt carries the 4 s timeout; two failing sources cost up to
            // about 8 s.
            using var http = new HttpClient { Timeout = StepTimeout };
            http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
            };
            // A time-based query is added and no-cache is sent so intermediate caches don't serve
            // an old file.
            var cfg = await http.GetFromJsonAsync<AppConfig>(UpdateRule.NoCacheUrl(url, DateTime.UtcNow), JsonOpts);
            // A response with no usable absolute ApiBaseUrl counts as a failure, so a wrong page
            // never replaces the saved config.
            if (cfg == null || !IsValid(cfg)) { _lastFetchError = "invalid"; return null; }
            return cfg;
        }
        catch (Exception ex)
        {
            _lastFetchError = ex.GetType().Name;   // без текста исключения
            return null;
        }
    }

    private static bool IsValid(AppConfig cfg) =>
        !string.IsNullOrWhiteSpace(cfg.ApiBaseUrl) &&
        Uri.TryCreate(cfg.ApiBaseUrl, UriKind.Absolute, out _);

    private static void Persist(AppConfig cfg)
    {
        try { Preferences.Set(PrefKey, JsonSerializer.Serialize(cfg)); } catch { }
    }

    private static AppConfig? LoadSaved()
    {
        try
        {
            var raw = Preferences.Get(PrefKey, "");
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var cfg = JsonSerializer.Deserialize<AppConfig>(raw, JsonOpts);
            // A saved config that no longer passes IsValid is treated as absent.
            return cfg != null && IsValid(cfg) ? cfg : null;
        }
        catch { return null; }
    }

    /// <summary>Версия приложения ниже минимально поддерживаемой.</summary>
    public bool IsBelowMinimum()
    {
        return Compare(AppInfo.ProjectVersion, Current.MinSupportedVersion) < 0;
    }

    /// <summary>Есть более новая версия.</summary>
    public bool HasUpdate()
    {
        return Compare(AppInfo.ProjectVersion, Current.LatestVersion) < 0;
    }

    /// <summary>Адрес установщика для текущей платформы.</summary>
    public string DownloadUrlForPlatform()
    {
        // Returns the Android package address on Android and the Windows installer address
        // elsewhere, falling back to the default one when the config leaves it blank.
        if (OperatingSystem.IsAndroid())
            return NonEmpty(Current.AndroidApkUrl) ?? Default().AndroidApkUrl;
        return NonEmpty(Current.WindowsMsiUrl) ?? Default().WindowsMsiUrl;
    }

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>Сравнение версий по правилам <see cref="VersionOrder.Compare"/>.</summary>
    public static int Compare(string? a, string? b) => VersionOrder.Compare(a, b);
}
