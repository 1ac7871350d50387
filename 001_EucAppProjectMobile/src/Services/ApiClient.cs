using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EucAppProject.Shared;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    // Резервный адрес — на случай, если сеть недоступна при первом запуске.
    private const string FallbackBaseUrl = "https://app.example/api/";

    private HttpClient _http;       // основной: обычный таймаут — вход, профиль, чтение
    private HttpClient _httpFast;   // отклик: короткий таймаут
    private ProfileCache _profile;

    private const string TokenKey = "jwt";
    // Кэш JWT в памяти. Чтение токена происходит почти в каждом запросе; без кэша
    // Microsoft.Maui.Storage.SecureStorage.GetAsync вызывался в каждом из них —
    // на Android/Windows это синхронный Keystore/Credential Locker, который может
    // держать главный поток до нескольких секунд (ANR). Установка/очистка токена
    // идёт только в SaveTokenAsync и ClearToken, поэтому после первой
    // загрузки значение можно держать в памяти.
    private static string _tokenCache; // null = ещё не пробовали читать, "" = токена нет

    private int _forcedLogout; // 1 — окно про обрыв сессии уже показано, новое не накладываем

    private const string CategoriesKey = "me_categories";
    private List<string> _categories;

    private const string OwnerKey = "me_id";
    private string _owner;

    /// <summary>Точки захвата для таблицы (и региона, если задан).</summary>
    public async Task<ApiResult<CapturePointsBoardDto>> GetCapturePointsAsync(string table, string? region = null)
    {
        try
        {
            // A failure to set the header is ignored, so the board is still requested as a guest.
            try { await EnsureAuthHeader(); } catch { }
            using var resp = await _http.GetAsync("capture/points?table=" + Uri.EscapeDataString(CapturePointsRules.Norm(table)) + (string.IsNullOrEmpty(region) ? "" : "&region=" + Uri.EscapeDataString(region)));
            if (resp.IsSuccessStatusCode)
                return new ApiResult<CapturePointsBoardDto>(
                    await resp.Content.ReadFromJsonAsync<CapturePointsBoardDto>(), null, false, 0);
            // 404 — сервер старый, 503 — миграция не прошла: причину показываем текстом.
            string msg = resp.StatusCode == HttpStatusCode.NotFound ? L.T("cappts.err.old_server")
                : resp.StatusCode == HttpStatusCode.ServiceUnavailable ? L.T("cappts.err.migration_off")
                : L.F("apicl.answer_dot", (int)resp.StatusCode);
            // The status code is returned with the text. The third argument stays false here and
            // is true only in the catch below, where no HTTP answer arrived.
            return new ApiResult<CapturePointsBoardDto>(null, msg, false, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            AppLog.Warn("CAP", $"очки захвата: запрос не прошёл: {ex.GetType().Name}");
            // Only the exception type name goes to the log, not its message.
            return new ApiResult<CapturePointsBoardDto>(null, L.T("cappts.err.nonet"), true, 0);
        }
    }

    /// <summary>Мой клан; 404 — «не в клане»; null при сбое или без входа.</summary>
    public async Task<ClanMeDto?> GetClanMeAsync()
    {
        // Without a token the request is not sent at all, and null is returned.
        try { if (!await EnsureAuthHeader()) return null;
              using var resp = await _http.GetAsync("clans/me");
              // A 404 becomes an empty "not in clan" result instead of null, so callers can tell
              // it from a failure.
              if (resp.StatusCode == HttpStatusCode.NotFound) return new ClanMeDto(false, null, false, new List<ClanRequestDto>(), 0d, 0d, new Dictionary<string, int>(), null, ClanRules.RenameDays);
              return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<ClanMeDto>() : null;
        } catch { return null; }
    }
    public Task<List<ClanBriefDto>?> ListClansAsync(string? q) =>
        GetAuthAsync<List<ClanBriefDto>>("clans?q=" + Uri.EscapeDataString((q ?? "").Trim()));
    /// <summary>Последний запрос топа кланов получил 404 (сервер без кланов).</summary>
    public bool ClansOffLast { get; private set; }
    /// <summary>
    /// The flag is reset on every call. After this returns, it is true only when this request got
    /// 404.
    /// </summary>
    public async Task<List<ClanTopDto>?> TopClansAsync() { ClansOffLast = false; try { await EnsureAuthHeader(); using var resp = await _http.GetAsync("clans/top");
        if (resp.StatusCode == HttpStatusCode.NotFound) { ClansOffLast = true; return null; }
        return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<List<ClanTopDto>>() : null; } catch { return null; } }
    public Task<ClanDto?> GetClanAsync(Guid id) => GetAuthAsync<ClanDto>($"clans/{id}");

    /// <summary>POST по кланам; 404 — текст сервера или «кланы выключены».</summary>
    private async Task<ClanActionResponse?> PostClanAsync(string url, object? body)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // A null body is sent as an empty JSON object rather than no content.
            using var resp = await _http.PostAsJsonAsync(url, body ?? new { });
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                string m = "";
                // The server text is used only when it has 1 to 199 characters after trimming
                // spaces and quotes. Otherwise the "clans_off" text is shown.
                try { m = (await resp.Content.ReadAsStringAsync()).Trim().Trim('"'); } catch { }
                return new ClanActionResponse("not_found", m is { Length: > 0 and < 200 } ? m : ClanRules.Text("clans_off", L.Book), 0, null);
            }
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<ClanActionResponse>() : null;
        }
        catch { return null; }
    }
    public Task<ClanActionResponse?> CreateClanAsync(string name, string tag, List<long> stones, int price, bool exact)
        => PostClanAsync("clans", new ClanCreateRequest(name, tag, stones, price, exact));
    /// <summary>
    /// Calls with a null body post "{}".
    /// </summary>
    public Task<ClanActionResponse?> AskClanAsync(Guid clan) => PostClanAsync($"clans/{clan}/request", null);
    public Task<ClanActionResponse?> InviteToClanAsync(Guid clan, Guid user) => PostClanAsync($"clans/{clan}/invite", new ClanUserRequest(user));
    public Task<ClanActionResponse?> AcceptClanRequestAsync(long rid) => PostClanAsync($"clans/requests/{rid}/accept", null);
    public Task<ClanActionResponse?> DeclineClanRequestAsync(long rid) => PostClanAsync($"clans/requests/{rid}/decline", null);
    public Task<ClanActionResponse?> CancelClanRequestAsync(long rid) => PostClanAsync($"clans/requests/{rid}/cancel", null);
    public Task<ClanActionResponse?> LeaveClanAsync() => PostClanAsync("clans/leave", null);
    public Task<ClanActionResponse?> KickFromClanAsync(Guid clan, Guid user) => PostClanAsync($"clans/{clan}/kick", new ClanUserRequest(user));
    public Task<ClanActionResponse?> PassLeaderAsync(Guid clan, Guid user) => PostClanAsync($"clans/{clan}/leader", new ClanUserRequest(user));
    public Task<ClanActionResponse?> RenameClanAsync(Guid clan, string name, string tag, List<long> stones, int price, bool exact)
        => PostClanAsync($"clans/{clan}/rename", new ClanRenameRequest(name, tag, stones, price, exact));
    public Task<ClanActionResponse?> ClanColorAsync(Guid clan, string hex, bool custom, List<long> stones, int price, bool exact)
        => PostClanAsync($"clans/{clan}" + (custom ? "/color/custom" : "/color"), new LookColorRequest(hex, stones, price, exact));
    public Task<ClanActionResponse?> CancelClanColorAsync(Guid clan) => PostClanAsync($"clans/{clan}/color/custom/cancel", null);
    public Task<ClanActionResponse?> ClanEmblemAsync(Guid clan, string icon, List<long> stones = null, int price = 0, bool exact = false)
        => PostClanAsync($"clans/{clan}/emblem", new LookIconRequest(icon, stones, price, exact));
    public Task<ClanActionResponse?> ClanEmblemCustomAsync(Guid clan, string pixels, List<long> stones, int price, bool exact)
        => PostClanAsync($"clans/{clan}/emblem/custom", new LookPixelsRequest(pixels, stones, price, exact));
    public Task<ClanActionResponse?> CancelClanEmblemAsync(Guid clan) => PostClanAsync($"clans/{clan}/emblem/custom/cancel", null);
    public Task<ClanActionResponse?> DissolveClanAsync(Guid clan) => PostClanAsync($"clans/{clan}/dissolve", null);
    /// <summary>
    /// The admin rename sends no stones, a null price and exact set to false.
    /// </summary>
    public Task<ClanActionResponse?> AdminRenameClanAsync(Guid clan, string name, string tag)
        => PostClanAsync($"admin/clans/{clan}/rename", new ClanRenameRequest(name, tag, null, null, false));


    // Заголовок авторизации выставляется в оба клиента разом — под замком.
    private readonly object _headerLock = new();

    private readonly BodyRoute _nearbyRoute = new();
    private readonly BodyRoute _mineRoute = new();
    private readonly SemaphoreSlim _dragGate = new(1, 1);

    public ApiClient()
    {
        // UnauthorizedHandler — контроль 401 на обоих клиентах.
        _http = new HttpClient(new UnauthorizedHandler(this)) { BaseAddress = new Uri(FallbackBaseUrl), Timeout = NormalTimeout };
        // Короткий таймаут: лучше показать ошибку, чем минуту спиннера.
        _httpFast = new HttpClient(new UnauthorizedHandler(this)) { BaseAddress = new Uri(FallbackBaseUrl), Timeout = FastTimeout };
    }

    /// <summary>Состояние приложения; ApiClient сообщает в него о входе/выходе.</summary>
    public AppState? State { get; set; }

    /// <summary>Кэш профиля.</summary>
    public ProfileCache? Profile { get => _profile; set { _profile = value; var r = value?.Current.Role;
        // Роль из кэша — до первого ответа сервера
        if (MyRole == null && !string.IsNullOrWhiteSpace(r)) MyRole = r; } }
    public void SetBaseUrl(string baseUrl)
    {
        // Empty input and strings that are not absolute URIs are ignored, and the current address
        // is kept.
        if (string.IsNullOrWhiteSpace(baseUrl)) return;
        if (!baseUrl.EndsWith("/")) baseUrl += "/";
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var u)) return;
        // Nothing is done when both clients already point at the same address.
        if (_http.BaseAddress == u && _httpFast.BaseAddress == u) return;
        // The HttpClient setter throws InvalidOperationException once a client has sent a request.
        // In that case both clients are rebuilt. The new ones start with no Authorization header,
        // and EnsureAuthHeader adds it again from the stored token on the next call.
        try { _http.BaseAddress = u; _httpFast.BaseAddress = u; }
        catch (InvalidOperationException) { _http = new HttpClient(new UnauthorizedHandler(this)) { BaseAddress = u, Timeout = NormalTimeout }; _httpFast = new HttpClient(new UnauthorizedHandler(this)) { BaseAddress = u, Timeout = FastTimeout }; }
        BaseRoot = u.Scheme + "://" + u.Authority;
    }
    public string BaseUrl => _http.BaseAddress?.ToString() ?? FallbackBaseUrl;

    // JWT хранится в SecureStorage (зашифрованное хранилище ОС)

    private static void SetTokenCache(string? value)
    {
        lock (_tokenLock)
            _tokenCache = value;
    }

    private static string? GetTokenCache()
    {
        lock (_tokenLock)
            return _tokenCache;
    }

    private static async Task SaveTokenAsync(string token)
    {
        // The memory cache is set first, so reads on other threads see the new token even if both
        // storage writes below throw.
        SetTokenCache(token);
        bool secureOk = false;
        try
        {
            await SecureStorage.SetAsync(TokenKey, token);
            secureOk = true;
        }
        catch { }
        // When SecureStorage works, any plain copy left in Preferences from an earlier failed
        // write is removed. When SecureStorage fails, Preferences keeps the token so the session
        // survives a restart.
        if (secureOk)
        {
            try { Preferences.Remove(TokenKey); } catch { }
        }
        else
        {
            try { Preferences.Set(TokenKey, token); } catch { }
        }
    }

    public Task<string?> GetTokenAsync() => ReadTokenAsync();

    private static async Task<string?> ReadTokenAsync()
    {
        // из памяти — без обращений к аппаратному хранилищу (оно может зависать на Android/Windows)
        var cache = GetTokenCache();
        // The empty string is the cached "no token" state and is reported as null. Only a null
        // cache falls through to the platform stores.
        if (cache != null)
            return cache.Length == 0 ? null : cache;
        try
        {
            var secure = await SecureStorage.GetAsync(TokenKey);
            if (!string.IsNullOrEmpty(secure))
            {
                SetTokenCache(secure);
                return secure;
            }
        }
        catch { }
        try
        {
            // Preferences is read only when SecureStorage threw or held nothing, which is the case
            // after a fallback write in SaveTokenAsync.
            var stored = Preferences.Get(TokenKey, null);
            if (!string.IsNullOrEmpty(stored))
            {
                SetTokenCache(stored);
                return stored;
            }
        }
        catch { }
        // Пустую строку держим в кэше как «токена нет» — иначе каждый запрос
        // снова пойдёт в SecureStorage.
        SetTokenCache("");
        return null;
    }

    private static void ClearToken()
    {
        try { SecureStorage.Remove(TokenKey); } catch { }
        try { Preferences.Remove(TokenKey); } catch { }
        // The cache is set to "" rather than null. Later reads then return null without touching
        // SecureStorage again.
        SetTokenCache("");
    }

    /// <summary>Поколение — растёт на каждой смене заголовка авторизации.</summary>
    public int AuthGeneration { get; private set; }

    private void SetAuthHeader(string? token)
    {
        var h = string.IsNullOrEmpty(token) ? null : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        lock (_headerLock)
        {
            // Тот же токен — заголовок не меняем и поколение не растёт.
            var old = _http.DefaultRequestHeaders.Authorization;
            // Two null headers count as the same, and so do two headers with equal scheme and
            // parameter. Only a real change touches the clients and bumps AuthGeneration, so
            // callers can compare generations to spot a new session.
            bool same = old is null && h is null || old is not null && h is not null && old.Scheme == h.Scheme && old.Parameter == h.Parameter;
            if (!same)
            {
                _http.DefaultRequestHeaders.Authorization = h;
                _httpFast.DefaultRequestHeaders.Authorization = h;
                AuthGeneration++;
            }
        }
        // The app state is updated outside the lock on every call, even when the header did not
        // change.
        State?.SetToken(h != null);
    }

    /// <summary>Разобрать ответ с токеном, запомнить токен в зашифрованном хранилище и выставить заголовок.</summary>
    private async Task<bool> StoreTokenFrom(HttpResponseMessage resp)
    {
        if (!resp.IsSuccessStatusCode) return false;
        var auth = await resp.Content.ReadFromJsonAsync<AuthResponse>();
        // A 2xx reply without a token counts as a failed sign-in, and nothing is stored.
        if (auth?.Token is null) return false;
        await SaveTokenAsync(auth.Token);
        SetAuthHeader(auth.Token);
        RaiseLoggedIn(auth.Token);
        return true;
    }

    private void RaiseLoggedIn(string? token)
    {
        // The owner is derived from the token before subscribers run, so handlers can read
        // LoggedInOwner.
        LoggedInOwner = AppLogOrphan.OwnerOf(token);
        try { LoggedIn?.Invoke(); } catch { }
    }

    /// <summary>Убедиться, что заголовок авторизации выставлен (из сохранённого токена, если нужно).
    /// Нужен, чтобы учётные вызовы шли авторизованными после перезапуска.</summary>
    private async Task<bool> EnsureAuthHeader()
    {
        bool present;
        lock (_headerLock)
            present = _http.DefaultRequestHeaders.Authorization != null;
        // With a header already set, the state is still marked as signed in, so tabs created later
        // learn it.
        if (present)
        {
            State?.SetToken(true); // новые вкладки узнают (AppState по умолчанию — «гость»)
            return true;
        }
        // The token may come from memory, SecureStorage or Preferences. An absent token leaves the
        // clients unsigned and reports guest.
        var token = await ReadTokenAsync();
        if (string.IsNullOrEmpty(token))
        {
            State?.SetToken(false);
            return false;
        }
        SetAuthHeader(token);
        return true;
    }

    /// <summary>Есть ли сохранённый токен (проверяет и SecureStorage, и Preferences-резерв).</summary>
    public Task<bool> HasSavedTokenAsync() => EnsureAuthHeader();

    /// <summary>Сервер ответил 401 на подписанный запрос: токен отозван или сессия истекла.
    /// Сбрасываем токен и один раз показываем окно о завершении сессии.</summary>
    internal void HandleUnauthorized()
    {
        // Only the first concurrent 401 gets through here. Later ones return at once until the
        // finally block below resets the flag, which happens after the dialog is closed or failed.
        // Without the flag, each parallel request that fails would stack another alert.
        if (Interlocked.Exchange(ref _forcedLogout, 1) == 1) return;
        // The local logout runs before the dialog is scheduled, so the token is already cleared
        // while the user is still reading the message.
        Logout();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var page = Shell.Current?.CurrentPage;
                if (page != null) await page.DisplayAlert(L.T("apicl.session_title"), L.T("apicl.session_body"), L.T("apicl.ok"));
            }
            catch { }
            finally { Interlocked.Exchange(ref _forcedLogout, 0); }
        });
    }

    /// <summary>Дело перед выходом (например, сброс геопозиции из ЛК): вызывается до очистки токена,
    /// когда вызов от имени пользователя ещё работает; ждать обязательно — иначе отменится.</summary>
    public Func<Task>? BeforeLogoutAsync { get; set; }

    /// <summary>Вызывается при выходе — экраны, зависящие от сессии, перерисовываются.</summary>
    public event Action? LoggedOut;
    public event Action? LoggedIn;

    /// <summary>Владелец сессии на момент выхода.</summary>
    public string? LoggedOutOwner { get; private set; }
    public string LoggedInOwner { get; private set; }

    /// <summary>Выход с предварительным вызовом BeforeLogoutAsync.</summary>
    public async Task LogoutAsync()
    {
        try
        {
            var d = BeforeLogoutAsync;
            // The hook is awaited before Logout, while the token is still valid. If it throws, the
            // local logout still happens.
            if (d != null) await d();
        }
        catch { }
        Logout();
    }

    /// <summary>Мгновенный локальный выход: чистим JWT, выставляем «Гость», уведомляем вкладки. Без сети — мгновенно и оффлайн-надёжно.</summary>
    public void Logout()
    {
        // The owner is read from the cache before ClearToken wipes it.
        LoggedOutOwner = AppLogOrphan.OwnerOf(GetTokenCache());
        ClearToken();
        SetAuthHeader(null);
        MyRole = null;
        ClearCategories();
        // Each subscriber failure is swallowed so the profile cache is still cleared.
        try { LoggedOut?.Invoke(); } catch { }
        try { Profile?.Clear(); } catch { }
    }

    public async Task<bool> RegisterAsync(string nickname, string password)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/register", new AuthRequest(nickname, password));
            return await StoreTokenFrom(resp);
        }
        catch { return false; }
    }

    public async Task<bool> LoginAsync(string nickname, string password)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/login", new AuthRequest(nickname, password));
            return await StoreTokenFrom(resp);
        }
        catch { return false; }
    }

    /// <summary>Вход с причиной отказа для пользователя (неверные данные / недоступен сервер).</summary>
    public async Task<(bool ok, string? error)> LoginExAsync(string nickname, string password)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/login", new AuthRequest(nickname, password));
            if (resp.IsSuccessStatusCode)
            {
                // This can be false even on a 2xx reply, when the body has no token. The error
                // stays null in that case.
                var stored = await StoreTokenFrom(resp);
                return (stored, null);
            }
            // Only 401 is shown as bad credentials. Other codes use the server text or the status
            // number.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (false, L.T("apicl.login_badcreds"));
            var msg = await SafeReadError(resp);
            return (false, string.IsNullOrWhiteSpace(msg) ? L.F("apicl.answer", (int)resp.StatusCode) : msg);
        }
        catch { return (false, L.T("apicl.server_down")); }
    }

    /// <summary>Регистрация по почте (шаг кода). ok=true при успехе.</summary>
    public async Task<(bool ok, RegisterEmailResponse? data, string? error)> RegisterEmailAsync(string email, string password, string displayName, string gender)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/register-email", new RegisterEmailRequest(email, password, displayName, gender, null));
            if (resp.IsSuccessStatusCode)
            {
                var data = await resp.Content.ReadFromJsonAsync<RegisterEmailResponse>();
                return (true, data, null);
            }
            var msg = await SafeReadError(resp);
            return (false, null, msg);
        }
        catch (Exception ex) { return (false, null, L.F("apicl.neterr", ex.Message)); }
    }

    /// <summary>Запрос кода сброса пароля (всегда ok — не раскрываем, есть ли почта в базе).</summary>
    public async Task<bool> ForgotPasswordAsync(string email)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/forgot-password", new ForgotPasswordRequest(email));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Сервер может вернуть причину обычным текстом (не JSON) — пытаемся извлечь, иначе код
    private static async Task<string> SafeReadError(HttpResponseMessage resp)
    {
        // The raw body is formatted through ApiErrorRule. A blank result, or a failure to read the
        // body, falls back to the status code text.
        try { var raw = ApiErrorRule.Format(await resp.Content.ReadAsStringAsync(), L.Book); if (!string.IsNullOrWhiteSpace(raw)) return raw; } catch { }
        return L.F("apicl.servererr", (int)resp.StatusCode);
    }

    /// <summary>Сводка /me сразу — до сетевого ответа (1.5.17); пустая, если кэша ещё нет.</summary>
    public CachedProfile CachedMe => Profile?.Current ?? new();

    // ---------- Гео-дерево ----------
    public async Task<GeoNodeDto?> GetRootAsync()
    {
        // Geo, community and wheel reads go out even without a token, as guests. Any failure,
        // including a non-2xx reply, returns null.
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<GeoNodeDto>("geo/root"); }
        catch { return null; }
    }
    public async Task<List<GeoNodeDto>?> GetChildrenAsync(Guid nodeId)
    {
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<List<GeoNodeDto>>($"geo/children/{nodeId}"); }
        catch { return null; }
    }

    /// <summary>Поиск по названию — фильтр на сервере; null при сбое.</summary>
    public async Task<List<GeoNodeDto>?> SearchGeoAsync(string query, Guid? under = null)
    {
        try
        {
            await EnsureAuthHeader();
            var q = Uri.EscapeDataString((query ?? "").Trim());
            // The "under" parameter is added only when a node is given. The query is trimmed and
            // escaped, and a null query is sent as empty.
            var url = under is { } u ? $"geo/search?q={q}&under={u}" : $"geo/search?q={q}";
            return await _http.GetFromJsonAsync<List<GeoNodeDto>>(url);
        }
        catch { return null; }
    }

    // ---------- Сообщества ----------
    public async Task<CommunityDto?> GetCommunityByNodeAsync(Guid geoNodeId)
    {
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<CommunityDto>($"communities/by-node/{geoNodeId}"); }
        catch { return null; }
    }
    public async Task<CommunityDto?> CreateCommunityAsync(Guid geoNodeId, string title)
    {
        try
        {
            await EnsureAuthHeader();
            var resp = await _http.PostAsJsonAsync("communities", new CreateCommunityRequest(geoNodeId, title));
            // A non-2xx reply returns null without reading the body.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<CommunityDto>();
        }
        catch { return null; }
    }

    // ---------- Колёса / производители ----------
    public async Task<List<ManufacturerDto>?> GetManufacturersAsync()
    {
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<List<ManufacturerDto>>("wheels/manufacturers"); }
        catch { return null; }
    }
    public async Task<List<WheelModelDto>?> GetWheelModelsAsync(Guid manufacturerId)
    {
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<List<WheelModelDto>>($"wheels/manufacturers/{manufacturerId}/models"); }
        catch { return null; }
    }
    public async Task<WheelModelDetailDto?> GetWheelModelAsync(Guid modelId)
    {
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<WheelModelDetailDto>($"wheels/models/{modelId}"); }
        catch { return null; }
    }
}
