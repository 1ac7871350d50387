/*
 * Covers the drag, profile photo, skill and wheel ride statistics server calls, plus the HTTP
 * handler beneath them. Each group goes through a small wrapper that ensures the auth header,
 * sends the request and folds the response into an ApiResult. A thrown exception becomes a result
 * with null message, status 0 and true in the third argument, which is the flag callers check as
 * Retry. FlushDragAsync serializes drag uploads on _dragGate and sends unsent phone tests before
 * queued runs. UnauthorizedHandler stamps app headers on every request, reports server
 * reachability to State and can log the user out on a 401.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EucAppProject.Shared;
using AppInfo = EucAppProject.Shared.AppInfo;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>
    /// Server root, with a fixed default; only this class can replace it.
    /// </summary>
    public static string BaseRoot { get; private set; } = "https://rides.example";
    private static readonly object _tokenLock = new();
    private static readonly TimeSpan NormalTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FastTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Called from FlushDragAsync while _dragGate is held, and returns one outcome per test it
    /// tried. It returns an empty list when owner is empty or no longer equals DragOwner, for
    /// example after an account switch since the caller read it. Tests go in store order: success
    /// marks the test with the server's id, verdict and reason, and a transient failure stops the
    /// pass.
    /// </summary>
    private async Task<List<DragTestUpload>> UploadUnsentTestsCoreAsync(DragStore store, string owner)
    {
        var results = new List<DragTestUpload>();
        if (owner.Length == 0 || owner != DragOwner) return results;
        foreach (var test in store.UnsentTests(owner))
        {
            var r = await SavePhoneTestAsync(new PhoneTestUploadDto(test.Summary, AppInfo.ProjectVersion));
            results.Add(new DragTestUpload(test, r));
            if (r.Ok && r.Value is { } saved)
            {
                store.MarkTestSent(test, saved.Id, saved.Verdict, saved.Why);
                AppLog.Info("DRAG", "проверка телефона отправлена");
            }
            else if (r.Retry)
            {
                break; // transient: stop this pass and retry later in order
            }
            else
            {
                // Permanent rejection is still recorded through MarkTestSent, with -1 in place of
                // a server id and the local verdict and reason kept.
                store.MarkTestSent(test, -1, test.Verdict, test.Why);
                AppLog.Warn("DRAG", $"проверку телефона сервер не принял ({r.Status})");
            }
        }
        return results;
    }

    /// <summary>
    /// Returns 0 at once, without taking the gate, when there is no drag owner; otherwise returns
    /// the count that store.FlushAsync reports.
    /// </summary>
    public async Task<int> FlushDragAsync(DragStore store)
    {
        var owner = DragOwner;
        if (owner.Length == 0) return 0;
        await _dragGate.WaitAsync();
        try
        {
            var outcomes = await UploadUnsentTestsCoreAsync(store, owner);
            // Runs are held back while any phone test is still pending. For example, if test A
            // succeeds and test B needs a retry, the loop stops at B, outcomes holds A ok and B
            // retry, and no run is sent this pass.
            if (outcomes.Any(x => x.Result.Retry)) return 0; // phone record first

            // The callback returns true on success or permanent rejection, so such a run counts as
            // handled. It returns false only for a transient failure, so the store keeps that run.
            var uploaded = await store.FlushAsync(owner, async run =>
            {
                var r = await SaveDragRunAsync(run);
                if (!r.Ok && !r.Retry) AppLog.Warn("DRAG", $"отложенный заезд сервер не принял ({r.Status}) — убран из очереди");
                return !r.Retry;
            });
            if (uploaded > 0) AppLog.Info("DRAG", $"отложенные заезды отправлены: {uploaded}");
            return uploaded;
        }
        finally { _dragGate.Release(); }
    }

    public Task<ApiResult<List<DragRunDto>>> GetMyDragRunsAsync() =>
        DragCall<List<DragRunDto>>(() => _http.GetAsync("drag/runs/mine"));

    /// <summary>
    /// Each query value is escaped so characters like &amp; or spaces stay inside their own
    /// parameter.
    /// </summary>
    public Task<ApiResult<DragBoardDto>> GetDragBoardAsync(string disc, string mode, string key) =>
        DragCall<DragBoardDto>(false, () => _http.GetAsync(
            $"drag/board?disc={Uri.EscapeDataString(disc)}&mode={Uri.EscapeDataString(mode)}&key={Uri.EscapeDataString(key)}"));

    public Task<ApiResult<AdminDragPhonesDto>> AdminDragPhonesAsync() =>
        DragCall<AdminDragPhonesDto>(() => _http.GetAsync("admin/drag/phones"));

    public Task<ApiResult<bool>> AdminSetDragPhoneAsync(string phone, string status) =>
        DragCall<bool>(() => _http.PutAsJsonAsync("admin/drag/phones", new AdminDragPhoneUpdate(phone, status)));

    public Task<ApiResult<bool>> AdminSetDragModeAsync(bool onlyAllowed) =>
        DragCall<bool>(() => _http.PutAsJsonAsync("admin/drag/mode", new AdminDragModeUpdate(onlyAllowed)));

    /// <summary>
    /// Without an auth header it returns status 401 and a localized message, and does not send. A
    /// 503 gets a fixed localized message in place of the server body. Cancellation through ct also
    /// lands in the catch and yields the retry-style result, logged by exception type name only.
    /// </summary>
    private async Task<ApiResult<T>> PhotosCall<T>(Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken ct)
    {
        try
        {
            if (!await EnsureAuthHeader()) return new ApiResult<T>(default, L.T("apicl.not_in_account"), false, 401);
            using var resp = await send(ct);
            if (resp.IsSuccessStatusCode) return new ApiResult<T>(await resp.Content.ReadFromJsonAsync<T>(ct), null, false, 0);
            string message = resp.StatusCode == HttpStatusCode.ServiceUnavailable
                ? L.T("profile.photos.err_unavailable")
                : await SafeReadError(resp);
            return new ApiResult<T>(default, message, false, (int)resp.StatusCode);
        }
        catch (Exception e) { AppLog.Warn("PHOTOS", $"запрос не прошёл: {e.GetType().Name}"); return new ApiResult<T>(default, null, true, 0); }
    }

    /// <summary>
    /// Sends one multipart field named "file". An empty content type falls back to
    /// application/octet-stream and an empty file name to "photo".
    /// </summary>
    public Task<ApiResult<ProfilePhotosResponse>> UploadProfilePhotoAsync(byte[] bytes, string fileName, string contentType, CancellationToken ct = default) =>
        PhotosCall<ProfilePhotosResponse>(async c =>
        {
            using var form = new MultipartFormDataContent();
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
            form.Add(content, "file", string.IsNullOrEmpty(fileName) ? "photo" : fileName);
            return await _http.PostAsync("profile/photos", form, c);
        }, ct);

    public Task<ApiResult<ProfilePhotosResponse>> SetMainProfilePhotoAsync(Guid photoId, CancellationToken ct = default) =>
        PhotosCall<ProfilePhotosResponse>(c => _http.PutAsync($"profile/photos/{photoId}/main", null, c), ct);

    public Task<ApiResult<ProfilePhotosResponse>> DeleteProfilePhotoAsync(Guid photoId, CancellationToken ct = default) =>
        PhotosCall<ProfilePhotosResponse>(c => _http.DeleteAsync($"profile/photos/{photoId}", c), ct);

    /// <summary>
    /// A missing auth header blocks the call only when needAuth is true; otherwise the request is
    /// sent anyway. An empty error body is replaced by text carrying the status code, so a 500 with
    /// no body gives "Сервер ответил 500".
    /// </summary>
    private async Task<ApiResult<T>> SkillCall<T>(bool needAuth, Func<Task<HttpResponseMessage>> send)
    {
        try
        {
            if (!await EnsureAuthHeader() && needAuth) return new ApiResult<T>(default, "Нужен вход", false, 401);
            using var resp = await send();
            if (resp.IsSuccessStatusCode)
            {
                // For bool results the body is never read and success is simply true. The cast
                // through object is needed because a generic T cannot be cast from bool directly.
                if (typeof(T) == typeof(bool)) return new ApiResult<T>((T)(object)true, null, false, 0);
                return new ApiResult<T>(await resp.Content.ReadFromJsonAsync<T>(), null, false, 0);
            }
            var body = await SafeReadError(resp);
            return new ApiResult<T>(default, string.IsNullOrWhiteSpace(body) ? $"Сервер ответил {(int)resp.StatusCode}" : body, false, (int)resp.StatusCode);
        }
        catch (Exception e) { AppLog.Warn("SKILL", $"запрос не прошёл: {e.GetType().Name}"); return new ApiResult<T>(default, null, true, 0); }
    }

    public Task<ApiResult<SkillUploadResult>> SaveSkillAsync(SkillUpload up) =>
        SkillCall<SkillUploadResult>(true, () => _http.PostAsJsonAsync("skill/me", up));

    public Task<ApiResult<bool>> DeleteSkillAsync() =>
        SkillCall<bool>(true, () => _http.DeleteAsync("skill/me"));

    public Task<ApiResult<SkillBoard>> GetSkillBoardAsync(string scope) =>
        SkillCall<SkillBoard>(false, () => _http.GetAsync($"skill/board?scope={Uri.EscapeDataString(scope)}"));

    /// <summary>
    /// Same flow as SkillCall but passes the cancellation token through and has no bool shortcut;
    /// failures are logged under RIDES.
    /// </summary>
    private async Task<ApiResult<T>> WheelStatsCall<T>(bool needAuth, Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken ct)
    {
        try
        {
            if (!await EnsureAuthHeader() && needAuth) return new ApiResult<T>(default, "Нужен вход", false, 401);
            using var resp = await send(ct);
            if (resp.IsSuccessStatusCode) return new ApiResult<T>(await resp.Content.ReadFromJsonAsync<T>(ct), null, false, 0);
            var body = await SafeReadError(resp);
            return new ApiResult<T>(default, string.IsNullOrWhiteSpace(body) ? $"Сервер ответил {(int)resp.StatusCode}" : body, false, (int)resp.StatusCode);
        }
        catch (Exception e) { AppLog.Warn("RIDES", $"запрос не прошёл: {e.GetType().Name}"); return new ApiResult<T>(default, null, true, 0); }
    }

    public Task<ApiResult<WheelRideStatsBatchResponse>> UploadWheelRideStatsAsync(WheelRideStatsBatchRequest req, CancellationToken ct = default) =>
        WheelStatsCall<WheelRideStatsBatchResponse>(true, c => _http.PostAsJsonAsync("rides/wheel-stats", req, c), ct);

    public Task<ApiResult<WheelRideBoardResponse>> GetWheelRideBoardAsync(string metric, string period, string? region = null, int take = 100, CancellationToken ct = default)
    {
        // Null metric or period become empty values, and take is formatted with the invariant
        // culture. For example metric "distance", period "week", take 100 and no region give
        // rides/wheel-stats/board?metric=distance&period=week&take=100.
        string url = $"rides/wheel-stats/board?metric={Uri.EscapeDataString(metric ?? "")}&period={Uri.EscapeDataString(period ?? "")}&take={take.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        if (!string.IsNullOrEmpty(region)) url += $"&region={Uri.EscapeDataString(region)}";
        return WheelStatsCall<WheelRideBoardResponse>(false, c => _http.GetAsync(url, c), ct);
    }

    public Task<ApiResult<WheelRideStatsPrefsResponse>> SetWheelRideStatsPublicAsync(bool isPublic, CancellationToken ct = default) =>
        WheelStatsCall<WheelRideStatsPrefsResponse>(true, c => _http.PutAsJsonAsync("rides/wheel-stats/visibility", new WheelRideStatsPrefsRequest(isPublic), c), ct);

    private sealed record OnlineCountDto(int Count);

    /// <summary>
    /// Outcome of a ride creation, with the created ride and limit info, either of which may be
    /// null.
    /// </summary>
    public readonly record struct CreateRideResult(CreateRideOutcome Outcome, CreateRideResponse? Ride, RideLimitInfo? Limit);

    /// <summary>
    /// Outcome of publishing a ride log, with an optional link and limit info.
    /// </summary>
    public readonly record struct PublishLogResult(PublishLogOutcome Outcome, PublishRideLogResponse? Link = null, RideLimitInfo? Limit = null);

    /// <summary>
    /// Wraps its own HttpClientHandler and sees every request the client sends. It holds a
    /// reference to the owning ApiClient so it can report server state and trigger logout.
    /// </summary>
    private sealed class UnauthorizedHandler : DelegatingHandler
    {
        private ApiClient client;

        public UnauthorizedHandler(ApiClient client) : base(new HttpClientHandler()) => this.client = client;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Marks an HTTP request as in flight until this method returns.
            using var inFlight = WorkInFlight.HttpRequest();
            // Headers the caller already set are left alone; the platform header is omitted when
            // AppPlatform returns an empty string.
            if (!request.Headers.Contains("X-App-Version"))
                request.Headers.TryAddWithoutValidation("X-App-Version", AppInfo.ProjectVersion);
            if (!request.Headers.Contains("X-App-Platform"))
            {
                string platform = AppPlatform.Current();
                if (platform.Length > 0)
                    request.Headers.TryAddWithoutValidation("X-App-Platform", platform);
            }

            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, ct);
                // Pairs the server's Date header with local UTC time right after the response
                // arrives.
                DeviceClock.Note(response.Headers.Date, DateTime.UtcNow);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                // Reached for transport errors and for cancellations whose ct was not triggered;
                // the failure is counted, then rethrown unchanged.
                client.State?.NoteServerFail();
                throw;
            }

            // Any response, including error statuses, counts as the server being reachable.
            client.State?.NoteServerOk();
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var path = request.RequestUri?.AbsolutePath ?? "";
                // A 401 from a path containing /auth/ never leads to HandleUnauthorized.
                if (!path.Contains("/auth/"))
                {
                    // TokenRule decides from the token this request carried and _tokenCache
                    // whether the 401 should end the session.
                    if (TokenRule.LogoutOn401(request.Headers.Authorization?.Parameter, _tokenCache))
                        client.HandleUnauthorized();
                }
            }
            return response;
        }
    }
}
