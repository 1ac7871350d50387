/*
 * Wraps the server's HTTP API for map points, capture loops, artifacts, wallet and look purchases,
 * wheel-help requests, admin broadcasts and drag results, and keeps the player's categories and
 * drag owner cached in Preferences. Most methods first await EnsureAuthHeader, then send one
 * request and turn any non-success status or exception into null or false, so those callers see
 * only "worked" or "didn't". SubmitCaptureLoopAsync, GetCaptureMineWhyAsync, SendWheelHelpAsync
 * and the DragCall wrapper return more, such as a rejection, a reason text or a status code. The
 * category and owner values are loaded lazily from Preferences on first read, and later writes go
 * to both the field and Preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EucAppProject.Shared;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>
    /// Returns true only for a 2xx answer. A failed auth header, any other status and any exception
    /// all come back as the same false.
    /// </summary>
    public async Task<bool> DeleteUserPointAsync(Guid id)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.DeleteAsync($"points/{id}");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── карта: точки (любой залогинившийся) ─────────────────
    public async Task<MapPointSubmitResponse> SubmitMapPointAsync(MapPointSubmitRequest req)
    {
        try
        {
            // A null result can mean not signed in, a refused request or a network error, and the
            // caller cannot tell which.
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PostAsJsonAsync("map/points", req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<MapPointSubmitResponse>();
        }
        catch { return null; }
    }
    public async Task<List<MapPointDto>> GetMyMapPointsAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // GetFromJsonAsync throws on a non-success status, so the catch below turns 401, 404
            // and similar answers into null as well.
            return await _http.GetFromJsonAsync<List<MapPointDto>>("map/points/mine");
        }
        catch { return null; }
    }
    public async Task<bool> DeleteMapPointAsync(Guid id)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var resp = await _http.DeleteAsync($"map/points/{id}");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
    public async Task<List<MapPointDto>> GetMapPointModerationAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<List<MapPointDto>>("map/points/moderation");
        }
        catch { return null; }
    }
    public async Task<bool> ApproveMapPointAsync(Guid id)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // The POST has no content, so the id in the path is the only input.
            var resp = await _http.PostAsync($"map/points/{id}/approve", null);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
    public async Task<bool> RejectMapPointAsync(Guid id, string reason)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // The reason travels in a JSON body wrapped in MapPointRejectRequest, not in the
            // query.
            var resp = await _http.PostAsJsonAsync($"map/points/{id}/reject", new MapPointRejectRequest(reason));
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Захват ─────────────────────────────────────────────
    // (response, reject): response — засчитано (HTTP 200);
    // reject — невалидный трек (HTTP 422 с причиной, можно переснять);
    // оба null — сетевая ошибка (повторить позже).
    public async Task<(CaptureLoopResponse response, CaptureRejectInfo reject)> SubmitCaptureLoopAsync(CaptureLoopRequest req)
    {
        try
        {
            // A failed auth header also returns (null, null), which looks the same to the caller
            // as a network failure.
            if (!await EnsureAuthHeader()) return (null, null);
            var resp = await _http.PostAsJsonAsync("capture/loop", req);
            if (resp.IsSuccessStatusCode)
                return (await resp.Content.ReadFromJsonAsync<CaptureLoopResponse>(), null);
            // 422 is the only non-success status whose body is read. Any other status, such as
            // 500, falls through to (null, null).
            if (resp.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                return (null, await resp.Content.ReadFromJsonAsync<CaptureRejectInfo>());
            return (null, null);
        }
        catch { return (null, null); }
    }
    public async Task<List<CapturePlayerDto>> GetCapturePlayersAsync()
    {
        try
        {
            // No EnsureAuthHeader call here, so the request goes out with whatever headers _http
            // already carries.
            using var resp = await _http.GetAsync("capture/players");
            // без входа сервер → 401: это НЕ «пусто» (иначе карта врёт «пока никто не берёт») — null
            if (!resp.IsSuccessStatusCode) return null;
            // A success whose body is JSON null becomes an empty list. This keeps null meaning
            // only "request failed".
            return await resp.Content.ReadFromJsonAsync<List<CapturePlayerDto>>() ?? new();
        }
        catch { return null; }
    }
    public async Task<List<ArtifactDto>> GetArtifactsAsync()
    {
        try
        {
            // Same pattern as GetCapturePlayersAsync: no auth step, null on failure, an empty list
            // for a null body.
            using var resp = await _http.GetAsync("artifacts");
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<List<ArtifactDto>>() ?? new();
        }
        catch { return null; }
    }
    public async Task<ArtifactClaimResponse> ClaimArtifactAsync(long id, ArtifactClaimRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // Sent through _httpFast rather than _http, unlike the other calls in this group.
            using var resp = await _httpFast.PostAsJsonAsync($"artifacts/{id}/claim", req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<ArtifactClaimResponse>();
        }
        catch { return null; }
    }
    public async Task<List<ArtifactLeaderDto>> GetArtifactLeadersAsync()
    {
        try
        {
            using var resp = await _http.GetAsync("artifacts/leaders");
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<List<ArtifactLeaderDto>>() ?? new();
        }
        catch { return null; }
    }
    // ── Кошелёк (только свой) ──

    public async Task<WalletDto> GetWalletAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            using var resp = await _http.GetAsync("wallet");
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<WalletDto>();
        }
        catch { return null; }
    }

    /// <summary>
    /// A shared GET helper for the look endpoints. The class constraint lets null be the failure
    /// value for any T.
    /// </summary>
    async Task<T> GetAuthAsync<T>(string url) where T : class
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            using var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<T>();
        }
        catch { return null; }
    }

    // покупка/применение/подарок/пиксели — оплата камнями
    async Task<WalletPayResponse> PostPayAsync(string url, object body)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // A null body is replaced by an empty object, so the cancel endpoints still receive
            // "{}" as JSON rather than no content.
            using var resp = await _http.PostAsJsonAsync(url, body ?? new { });
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<WalletPayResponse>();
        }
        catch { return null; }
    }

    // цвет
    public Task<LookColorDto> GetLookColorAsync() => GetAuthAsync<LookColorDto>("looks/color");
    /// <summary>
    /// The custom flag only picks the endpoint. For example, true posts to "looks/color/custom" and
    /// false posts to "looks/color", with the same request shape.
    /// </summary>
    public Task<WalletPayResponse> BuyColorAsync(string hex, bool custom, List<long> stones, int price, bool exact)
        => PostPayAsync(custom ? "looks/color/custom" : "looks/color",
                        new LookColorRequest(hex, stones, price, exact));
    public Task<WalletPayResponse> CancelColorAsync()
        => PostPayAsync("looks/color/custom/cancel", null);

    // иконка
    public Task<LookIconsDto> GetLookIconsAsync() => GetAuthAsync<LookIconsDto>("looks/icons");
    public Task<WalletPayResponse> BuyIconAsync(string icon, List<long> stones, int price, bool exact)
        => PostPayAsync("looks/icon/buy", new LookIconRequest(icon, stones, price, exact));
    /// <summary>
    /// Applying an icon sends no stones and no price, with exact false, so nothing is offered as
    /// payment.
    /// </summary>
    public Task<WalletPayResponse> UseIconAsync(string icon)
        => PostPayAsync("looks/icon/use", new LookIconRequest(icon, null, null, false));
    public Task<WalletPayResponse> SendCustomIconAsync(string pixels, List<long> stones, int price, bool exact)
        => PostPayAsync("looks/icon/custom", new LookPixelsRequest(pixels, stones, price, exact));
    public Task<WalletPayResponse> CancelIconAsync()
        => PostPayAsync("looks/icon/custom/cancel", null);

    // СВОЯ иконка с сервера (снимок отправленного)
    public async Task<string> GetOwnIconPixelsAsync(Guid userId, string key)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // The key is URL-escaped, and the Guid uses its default hyphenated format. The answer
            // is returned as the raw response string, not parsed as JSON.
            using var resp = await _http.GetAsync("looks/icon/" + userId + "?key=" + System.Uri.EscapeDataString(key));
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync();
        }
        catch { return null; }
    }

    // подарок камня другому игроку
    public Task<WalletPayResponse> GiftStoneAsync(long stoneId, Guid to)
        => PostPayAsync("wallet/gift", new WalletGiftRequest(stoneId, to));

    // админ: заявки цвет/иконка
    public Task<List<AdminLookDto>> AdminLooksAsync()
        => GetAuthAsync<List<AdminLookDto>>("admin/looks");

    public async Task<CaptureMeResponse> GetCaptureMeAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<CaptureMeResponse>("capture/me");
        }
        catch { return null; }
    }
    /// <summary>
    /// Keeps only the response and discards the reason text from the detailed variant.
    /// </summary>
    public async Task<CaptureMineResponse> GetCaptureMineAsync(double lat, double lon, double km = 5.0)
        => (await GetCaptureMineWhyAsync(lat, lon, km)).Item1;

    // то же самое, но с причиной, если не дали: без входа / HTTP N / сеть / таймаут
    public async Task<(CaptureMineResponse, string)> GetCaptureMineWhyAsync(double lat, double lon, double km = 5.0)
    {
        // Started before the auth step, so the reported milliseconds cover auth plus both the body
        // attempt and the query fallback.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (!await EnsureAuthHeader())
                return (null, "не вошли — запрос не отправлен");

            // Invariant culture keeps '.' as the decimal separator on every device locale. For
            // example, 55.75 becomes "55.750000" and never "55,750000".
            var ci = System.Globalization.CultureInfo.InvariantCulture;

            HttpResponseMessage resp = null;
            // ТЕЛО — если маршрут разрешает: точка идёт в теле запроса, а не в ссылке;
            // отказ сервера запоминается и идём привычной ссылкой
            if (_mineRoute.UseBody(DateTime.UtcNow))
            {
                // Rounds to the same precision the query fallback prints: six decimals for
                // coordinates and one for radius. For example, km 5.04 is sent as 5.0.
                resp = await _http.PostAsJsonAsync("capture/mine", new CaptureMineRequest(
                    Math.Round(lat, 6), Math.Round(lon, 6), Math.Round(km, 1)));
                // When OnBodyAnswer returns true, the body answer is thrown away and the query GET
                // is sent instead. One call can therefore make two requests.
                if (_mineRoute.OnBodyAnswer((int)resp.StatusCode, DateTime.UtcNow))
                {
                    // не принял — до следующей проверки шлём по-старому
                    AppLog.Debug("CAP", "сервер не принимает точку в теле запроса (" + (int)resp.StatusCode
                        + ") — шлю по-старому, проверю снова через " + BodyRoute.RecheckHours + " ч");
                    resp.Dispose();
                    resp = null;
                }
            }
            // The GET only runs when no body answer was kept, either because the body route was
            // off or because its answer was dropped above.
            resp ??= await _http.GetAsync($"capture/mine?lat={lat.ToString("F6", ci)}&lon={lon.ToString("F6", ci)}&km={km.ToString("F1", ci)}");

            // Disposes whichever response survived, the POST or the GET.
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                    return (null, NetFailText.Http((int)resp.StatusCode, sw.ElapsedMilliseconds));
                var d = await resp.Content.ReadFromJsonAsync<CaptureMineResponse>();
                // A success status with a JSON null body is reported as an empty-answer reason,
                // not as success.
                return d is null ? (null, NetFailText.Empty(sw.ElapsedMilliseconds))
                                 : (d, null);
            }
        }
        catch (Exception ex)
        {
            // Every exception, including timeouts, becomes a reason text built from the exception
            // and the elapsed time.
            return (null, NetFailText.Of(ex, sw.ElapsedMilliseconds));
        }
    }

    public async Task<CaptureTrackAppendResponse> AppendCaptureTrackAsync(CaptureTrackAppendRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PostAsJsonAsync("capture/track/points", req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<CaptureTrackAppendResponse>();
        }
        catch { return null; }
    }
    public async Task<bool> SetCaptureTrackStateAsync(string state)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // The state string is passed through unchecked inside CaptureTrackStateRequest. Only
            // the HTTP status decides the result.
            var r = await _http.PostAsJsonAsync("capture/track/state", new CaptureTrackStateRequest(state));
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── помощь с колесом ─────────────────────────────────────
    public async Task<(bool ok, string message)> SendWheelHelpAsync(WheelHelpRequest req, CancellationToken ct = default)
    {
        try
        {
            // Every outcome carries a user-facing message. The cancellation token is passed to the
            // send and to both body reads.
            if (!await EnsureAuthHeader()) return (false, L.T("apicl.help_need_login"));
            var resp = await _http.PostAsJsonAsync("support/wheel-help", req, ct);
            if (resp.IsSuccessStatusCode)
            {
                var answer = await resp.Content.ReadFromJsonAsync<WheelHelpResponse>(ct);
                return (true, answer is null ? L.T("apicl.sent") : L.F("apicl.sent_number", new object[] { answer.Id }));
            }
            string body = "";
            // Whitespace and then surrounding quotes are trimmed, so a JSON string body "\"Too
            // many\"" shows as Too many. A failed read leaves body empty.
            try { body = (await resp.Content.ReadAsStringAsync(ct)).Trim().Trim('"'); } catch { }
            // With no usable body text, the message falls back to the status code, for example
            // 503.
            return (false, body.Length > 0 ? body : L.F("apicl.answer_dot", new object[] { (int)resp.StatusCode }));
        }
        catch (HttpRequestException) { return (false, L.T("apicl.noserverconn_archive")); }
        catch (TaskCanceledException) { return (false, L.T("apicl.server_timeout")); }
        catch (Exception ex) { return (false, L.F("apicl.not_sent", new object[] { ex.Message })); }
    }

    // ── админ: рассылка ──────────────────────────────────────
    public async Task<AdminBroadcastResult> SendBroadcastAsync(AdminBroadcastRequest req)
    {
        try
        {
            // The broadcast calls send whatever auth header _http already holds, with no
            // EnsureAuthHeader step.
            var resp = await _http.PostAsJsonAsync("admin/broadcast", req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<AdminBroadcastResult>();
        }
        catch { return null; }
    }
    public async Task<BroadcastHistory> GetBroadcastHistoryAsync()
    {
        try
        {
            // A non-success status throws inside GetFromJsonAsync and becomes null.
            return await _http.GetFromJsonAsync<BroadcastHistory>("admin/broadcast/history");
        }
        catch { return null; }
    }

    /// <summary>
    /// Raised only when the stored list actually changes or a non-empty list is cleared. Subscriber
    /// exceptions are swallowed.
    /// </summary>
    public event Action CategoriesChanged; // подписчики пересчитывают категорию
    public IReadOnlyList<string> MyCategories
    {
        get
        {
            if (_categories is null)
            {
                // Categories are stored as one comma-joined string. RemoveEmptyEntries makes "" an
                // empty list and turns "a,,b" into [a, b].
                try { _categories = Preferences.Get(CategoriesKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(); }
                catch { _categories = new(); }
            }
            return _categories;
        }
    }
    /// <summary>
    /// An exact, case-sensitive match on "tester".
    /// </summary>
    public bool IsTester => MyCategories.Contains("tester");
    void SetCategories(List<string> cats)
    {
        var clean = UserCategories.Clean(cats);
        // MyCategories is read before _categories is replaced, so the comparison uses the old
        // list, loading it from Preferences if needed. SequenceEqual is order-sensitive, so the
        // same categories in another order still count as a change.
        bool changed = !MyCategories.SequenceEqual(clean);
        _categories = clean;
        // A failed Preferences write is ignored. The in-memory list is already updated, so it and
        // the stored copy can differ until the next write.
        try { Preferences.Set(CategoriesKey, string.Join(",", clean)); } catch { }
        if (changed) try { CategoriesChanged?.Invoke(); } catch { }
    }

    // ── драг по категориям ──────────────────────────────────────────────
    // Кэш владельца: какому игроку принадлежат закэшированные категории.
    // Id, а не телефон.
    public string DragOwner
    {
        get
        {
            if (_owner is null)
            {
                // An empty string means no owner. A read failure also gives "", and the empty
                // string is not null, so no later reload is attempted.
                try { _owner = Preferences.Get(OwnerKey, ""); }
                catch { _owner = ""; }
            }
            return _owner;
        }
    }
    void SetDragOwner(Guid id)
    {
        // Guid.Empty is stored as "", and other ids as 32 hex digits without hyphens. The early
        // return skips a Preferences write when nothing changed.
        var v = id == Guid.Empty ? "" : id.ToString("N");
        if (_owner == v) return;
        _owner = v;
        try { Preferences.Set(OwnerKey, v); } catch { }
    }
    void ClearCategories()
    {
        // Counted before clearing, so the event fires only if there was something to clear. The
        // owner is reset to "" rather than null, so the getter won't reload the old stored value.
        bool had = MyCategories.Count > 0;
        _categories = new();
        _owner = "";
        try { Preferences.Remove(CategoriesKey); Preferences.Remove(OwnerKey); } catch { }
        if (had) try { CategoriesChanged?.Invoke(); } catch { }
    }

    // единая обёртка драг-вызовов: авторизация → запрос → разбор ОТВЕТА.
    Task<ApiResult<T>> DragCall<T>(Func<Task<HttpResponseMessage>> send) => DragCall<T>(true, send);
    /// <summary>
    /// EnsureAuthHeader is awaited even when needAuth is false, and its result only matters when
    /// auth is required. ApiResult is filled positionally with a value, an error text, a flag set
    /// only in the exception branch, and a status code.
    /// </summary>
    async Task<ApiResult<T>> DragCall<T>(bool needAuth, Func<Task<HttpResponseMessage>> send)
    {
        try
        {
            if (!await EnsureAuthHeader() && needAuth)
                return new ApiResult<T>(default, "Нужен вход", false, 401);

            using var resp = await send();
            if (resp.IsSuccessStatusCode)
            {
                // For bool, a success status alone yields true and the body is never read.
                if (typeof(T) == typeof(bool))
                    return new ApiResult<T>((T)(object)true, null, false, 0);
                return new ApiResult<T>(await resp.Content.ReadFromJsonAsync<T>(), null, false, 0);
            }
            var err = await SafeReadError(resp);
            // With no readable error text, the message falls back to the status code, for example
            // "Сервер ответил 404".
            return new ApiResult<T>(default, string.IsNullOrWhiteSpace(err)
                ? "Сервер ответил " + (int)resp.StatusCode : err, false, (int)resp.StatusCode);
        }
        catch (Exception ex)
        {
            AppLog.Warn("DRAG", "запрос не прошёл: " + ex.GetType().Name);
            // Only the exception type name is logged. A null error text with the flag set lets
            // callers tell a connection failure apart from a server refusal, which carries a
            // status code.
            return new ApiResult<T>(default, null, true, 0);   // сбой связи
        }
    }

    // тест телефона (phone-tests)
    public System.Threading.Tasks.Task<ApiResult<EucAppProject.Shared.PhoneTestSavedDto>> SavePhoneTestAsync(EucAppProject.Shared.PhoneTestUploadDto dto)
        => DragCall<EucAppProject.Shared.PhoneTestSavedDto>(
            () => _http.PostAsJsonAsync("drag/phone-tests", dto));

    public System.Threading.Tasks.Task<ApiResult<EucAppProject.Shared.PhoneTestSavedDto>> GetLatestPhoneTestAsync(string phone)
        => DragCall<EucAppProject.Shared.PhoneTestSavedDto>(
            () => _http.GetAsync("drag/phone-tests/latest?phone=" + Uri.EscapeDataString(phone)));

    // заезд драга
    public System.Threading.Tasks.Task<ApiResult<EucAppProject.Shared.DragRunSavedDto>> SaveDragRunAsync(EucAppProject.Shared.DragRunUploadDto dto)
        => DragCall<EucAppProject.Shared.DragRunSavedDto>(
            () => _http.PostAsJsonAsync("drag/runs", dto));

    // только одна выгрузка в полёте — следующая ждёт
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<DragTestUpload>> UploadUnsentTestsAsync(
        DragStore store, string owner)
    {
        // The Release in finally keeps a failing upload from leaving the gate held and blocking
        // every later upload.
        await _dragGate.WaitAsync();
        try { return await UploadUnsentTestsCoreAsync(store, owner); }
        finally { _dragGate.Release(); }
    }
}
