using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

// Клиент к облаку: поездки, логи приложения, присутствие, поиск людей, рейтинги и карта.
public partial class ApiClient
{
    // Облачная ли эта поездка по id: 200 + число точек | 404 | иное (нет сети/не наша).
    public async Task<(CloudProbe, int, string?)> ProbeRideAsync(Guid rideId)
    {
        try
        {
            // Without an auth header the result is Unknown, not "not found", because the server
            // was never asked.
            if (!await EnsureAuthHeader()) return (CloudProbe.Unknown, 0, null);
            using var resp = await _http.GetAsync($"rides/{rideId}");
            // The body is read only on a success status. Probe receives the status code plus
            // whether a detail object was actually parsed.
            RideDetailDto? d = resp.IsSuccessStatusCode
                ? await resp.Content.ReadFromJsonAsync<RideDetailDto>()
                : null;
            // The point count and title default to 0 and null whenever no detail object was
            // parsed.
            return (CloudMoveRule.Probe((int)resp.StatusCode, d != null),
                    d?.PointCount ?? 0, d?.Title);
        }
        catch { return (CloudProbe.Unknown, 0, null); }
    }

    // Удалить точки облачной поездки с Seq >= fromSeq. Число удалённых или null — не удалось.
    public async Task<int?> TrimRidePointsAsync(Guid rideId, int fromSeq)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // Points with Seq >= fromSeq are removed; fromSeq goes in the query string.
            var r = await _http.DeleteAsync($"rides/{rideId}/points?fromSeq={fromSeq}");
            if (!r.IsSuccessStatusCode) return null;
            var t = await r.Content.ReadFromJsonAsync<TrimResponse>();
            // A success status with an empty body returns null, the same as a failure.
            return t?.Deleted;
        }
        catch { return null; }
    }

    // Заменить точки облачной поездки. Число точек или null — не удалось.
    public async Task<int?> ReplaceRidePointsAsync(Guid rideId, List<RidePointDto> points)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var r = await _http.PutAsJsonAsync($"rides/{rideId}/points",
                new ReplacePointsRequest(points));
            if (!r.IsSuccessStatusCode) return null;
            var body = await r.Content.ReadFromJsonAsync<ReplacePointsResponse>();
            // A null result means either a failed request or a success status whose body held no
            // count.
            return body?.Count;
        }
        catch { return null; }
    }

    // Завершить облачную поездку.
    public async Task<bool> FinishRideAsync(Guid rideId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // The finish request has no body; only the status code decides the result.
            return (await _http.PostAsync($"rides/{rideId}/finish", null)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Владелец может переименовать свою поездку.
    public async Task<bool> RenameRideAsync(Guid rideId, string title)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            var r = await _http.PatchAsJsonAsync($"rides/{rideId}",
                new RenameRideRequest(title));
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Владелец (или админ) может удалить свою поездку.
    public async Task<bool> DeleteRideAsync(Guid rideId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            return (await _http.DeleteAsync($"rides/{rideId}")).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Сделать поездку доступной по ссылке → токен.
    public async Task<ShareLinkResponse?> ShareRideAsync(Guid rideId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // The share token comes only from a success response; its body is parsed into
            // ShareLinkResponse.
            var r = await _http.PostAsync($"rides/{rideId}/share", null);
            if (!r.IsSuccessStatusCode) return null;
            return await r.Content.ReadFromJsonAsync<ShareLinkResponse>();
        }
        catch { return null; }
    }

    // Полный публичный URL ссылки для «Копировать ссылку».
    public static string PublicTrackUrl(string token) => $"{BaseRoot.TrimEnd('/')}/api/t/{token}";

    // Снять ссылку: поездка снова только для владельца.
    public async Task<bool> UnshareRideAsync(Guid rideId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // Removing the link leaves the ride itself in place.
            return (await _http.DeleteAsync($"rides/{rideId}/share")).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Пачка лога приложения на сервер. Никогда не бросает: 0 — упёрлись в сеть или в ct;
    // иначе HTTP-код ответа.
    public async Task<int> PostAppLogBatchAsync(string device, string ndjson, bool orphan, CancellationToken ct = default)
    {
        try
        {
            // Log uploads do not call EnsureAuthHeader; the batch is sent with whatever default
            // headers _http already has.
            using var req = new HttpRequestMessage(HttpMethod.Post, "applog/batch");
            req.Content = new StringContent(ndjson, Encoding.UTF8, "application/x-ndjson");
            req.Headers.Add("X-Device", device);
            // The X-Log-Owner header is added only for orphan batches; owned batches omit it.
            if (orphan) req.Headers.Add("X-Log-Owner", "none");
            // ct cancels the send; cancellation falls into the catch and yields 0, the same as a
            // network failure.
            using var resp = await _http.SendAsync(req, ct);
            return (int)resp.StatusCode;
        }
        catch { return 0; }
    }

    // Та же пачка, сжатая gzip-ом.
    // Никогда не бросает: 0 — упёрлись в сеть или в ct.
    public async Task<int> PostAppLogBatchGzAsync(string device, string ndjson, bool orphan, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "applog/batch-gz");
            // The gzip-compressed bytes from AppLogGz.Pack are sent as the body. The gzip content
            // type lets the server tell this endpoint's payload from the plain NDJSON one.
            req.Content = new ByteArrayContent(AppLogGz.Pack(ndjson));
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/gzip");
            req.Headers.Add("X-Device", device);
            if (orphan) req.Headers.Add("X-Log-Owner", "none");
            using var resp = await _http.SendAsync(req, ct);
            return (int)resp.StatusCode;
        }
        catch { return 0; }
    }
    // Публикация лога поездки. LimitReached — пользователь уже опубликовал максимум (409);
    // сведения о лимите приходят в теле ответа, если сервер их дал.
    public async Task<PublishLogResult> PublishRideLogAsync(string title, string summaryJson,
        byte[] gz, CancellationToken ct = default)
    {
        try
        {
            if (!await EnsureAuthHeader())
                return new PublishLogResult(PublishLogOutcome.Error);
            var r = await _http.PostAsJsonAsync("ridelogs",
                new PublishRideLogRequest(title, summaryJson, gz), ct);
            // 409 is checked before IsSuccessStatusCode because it is not a success code, and it
            // must map to LimitReached rather than Error.
            if (r.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                RideLimitInfo? info = null;
                // The limit details are optional. A missing or unparsable body leaves info null,
                // but the outcome is still LimitReached.
                try { info = await r.Content.ReadFromJsonAsync<RideLimitInfo>(ct); } catch { }
                return new PublishLogResult(PublishLogOutcome.LimitReached, null, info);
            }
            if (!r.IsSuccessStatusCode) return new PublishLogResult(PublishLogOutcome.Error);
            var body = await r.Content.ReadFromJsonAsync<PublishRideLogResponse>(ct);
            // A success status with an empty or null body is reported as Error, so Ok always
            // carries a response body.
            return body is null ? new PublishLogResult(PublishLogOutcome.Error)
                                : new PublishLogResult(PublishLogOutcome.Ok, body);
        }
        catch { return new PublishLogResult(PublishLogOutcome.Error); }
    }

    // Публичная страница опубликованного лога: то, что кладёт в «Копировать ссылку».
    public static string PublicRideLogUrl(string token) => $"{BaseRoot.TrimEnd('/')}/api/p/{token}";

    // Опубликованные логи этого пользователя: список ведёт сервер.
    public async Task<List<PublishedRideLogDto>?> GetPublishedRideLogsAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // Any failure, including deserialisation, returns null, so callers can tell it apart
            // from an empty server list.
            return await _http.GetFromJsonAsync<List<PublishedRideLogDto>>("ridelogs");
        }
        catch { return null; }
    }

    // Снять публикацию лога по токену.
    public async Task<bool> UnpublishRideLogAsync(string token)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // The token is inserted into the path without escaping.
            return (await _http.DeleteAsync($"ridelogs/{token}")).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Диагностика: почему последний пинг не ушёл в облако (нет входа / HTTP x / тип исключения).
    // Null — последний пинг прошёл.
    public string? LastPingFailure { get; private set; }

    // Присутствие: отправить свои текущие координаты. Null — не удалось.
    public async Task<LivePingResponse?> LivePingAsync(LivePingRequest req)
    {
        try
        {
            // LastPingFailure is set on every failing path, so it always describes the latest ping
            // attempt.
            if (!await EnsureAuthHeader()) { LastPingFailure = "нет входа"; return null; }
            var r = await _http.PostAsJsonAsync("live/ping", req);
            if (!r.IsSuccessStatusCode) { LastPingFailure = $"HTTP {(int)r.StatusCode}"; return null; }
            // The failure is cleared once the status is a success, before the body is read. If
            // reading then throws, the catch records the exception type instead.
            LastPingFailure = null;
            return await r.Content.ReadFromJsonAsync<LivePingResponse>();
        }
        catch (Exception ex) { LastPingFailure = ex.GetType().Name; return null; }
    }

    // Присутствие: кого видно в рамке карты. Null — не удалось.
    // includeSelf — вернуть и собственную позицию этого аккаунта.
    // Рамка сначала идёт в теле запроса; если сервер его не принимает — по-старому, в строке запроса.
    public async Task<List<LivePositionDto>?> LiveNearbyAsync(double minLon, double minLat, double maxLon, double maxLat, bool includeSelf = false)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // The route object decides whether the bounding box goes in a POST body or in the old
            // GET query string. It is asked again on every call with the current UTC time, so the
            // choice can flip back to the body later.
            if (_nearbyRoute.UseBody(DateTime.UtcNow))
            {
                using var resp = await _http.PostAsJsonAsync("live/nearby",
                    new LiveNearbyRequest(minLon, minLat, maxLon, maxLat, includeSelf));
                // OnBodyAnswer returns true when it treats this status as "server does not accept
                // the body". Only then does the code log and fall through to the query-string
                // request below. Otherwise the body response is final: its list on success, null
                // on any other status.
                if (!_nearbyRoute.OnBodyAnswer((int)resp.StatusCode, DateTime.UtcNow))
                    return resp.IsSuccessStatusCode
                        ? await resp.Content.ReadFromJsonAsync<List<LivePositionDto>>() : null;
                AppLog.Debug("LIVE", $"сервер не принимает рамку карты в теле запроса ({(int)resp.StatusCode}) — шлю по-старому, проверю снова через {BodyRoute.RecheckHours} ч");
            }
            // InvariantCulture keeps the decimal point as '.'. A comma decimal separator would
            // clash with the comma between the four values. For example, 37.6, 55.7, 37.7, 55.8
            // gives "37.6,55.7,37.7,55.8".
            var bbox = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}", minLon, minLat, maxLon, maxLat);
            // The commas in the box are escaped so the whole box reaches the server as one bbox
            // value.
            var q = "live/nearby?bbox=" + Uri.EscapeDataString(bbox);
            // includeSelf is added only when true; when it is absent, the server's default
            // applies.
            if (includeSelf) q += "&includeSelf=true";
            return await _http.GetFromJsonAsync<List<LivePositionDto>>(q);
        }
        catch { return null; }
    }

    // Присутствие: явный уход со связи. Не удаление поездки.
    public async Task<bool> LiveStopAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // This only ends presence; the recorded ride is not touched.
            return (await _http.PostAsync("live/stop", content: null)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Отметка «вышел на связь»; роль передаётся, только если она больше 0.
    public async Task<bool> LiveWentLiveAsync(int role = 0)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // The role query parameter is sent only for positive values; 0 and negative values
            // both produce the bare path.
            var path = role > 0 ? $"live/went-live?role={role}" : "live/went-live";
            return (await _http.PostAsync(path, content: null)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Поиск пользователей. Удачное пустое — пустой список; иначе — null (сеть / не вошли).
    // sort: "name" | "date" | "seen" — три вида выдачи.
    public async Task<List<UserSearchItemDto>?> SearchUsersAsync(string query, string sort = "name")
        => (await SearchUsersDetailedAsync(query, sort)).Users;

    // Тот же поиск, но с разбором отказа: нет входа, нет сети, ошибка сервера отличаются от пустого списка.
    public async Task<(List<UserSearchItemDto>? Users, PeopleLoad Status, int Code)> SearchUsersDetailedAsync(string query, string sort = "name")
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, PeopleLoad.NoAuth, 0);
            // A null query is sent as an empty string, and surrounding spaces are trimmed before
            // escaping.
            var q = Uri.EscapeDataString((query ?? "").Trim());
            // Only "date" and "seen" pass through; any other value, including null, becomes
            // "name".
            var s = sort == "date" ? "date" : sort == "seen" ? "seen" : "name";
            using var resp = await _http.GetAsync("users/search?q=" + q + "&sort=" + s);
            // The HTTP status is mapped to a PeopleLoad kind before the body is read. Any non-Ok
            // kind returns without touching the body, and the count is 0.
            var kind = PeopleLoadRule.FromHttp((int)resp.StatusCode);
            if (kind != PeopleLoad.Ok) return (null, kind, 0);
            var list = await resp.Content.ReadFromJsonAsync<List<UserSearchItemDto>>();
            // Code carries the number of users found; it is 0 when the body deserialises to null.
            return (list, PeopleLoad.Ok, list?.Count ?? 0);
        }
        catch (HttpRequestException) { return (null, PeopleLoad.NoNetwork, 0); }
        catch (TaskCanceledException) { return (null, PeopleLoad.NoNetwork, 0); }
        catch { return (null, PeopleLoad.ServerError, 0); }
    }

    // Подписаться на точки найденного пользователя.
    public async Task<bool> LiveSubscribeAsync(Guid targetUserId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // Subscribe and unsubscribe send the same request shape and differ only by path.
            return (await _http.PostAsJsonAsync("live/subscribe", new LiveSubscribeRequest(targetUserId))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Снять подписку на точки.
    public async Task<bool> LiveUnsubscribeAsync(Guid targetUserId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            return (await _http.PostAsJsonAsync("live/unsubscribe", new LiveSubscribeRequest(targetUserId))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Список тех, за кем я слежу.
    // null — не удалось; пусто — не подписан ни на кого.
    public async Task<List<LiveSubscriptionDto>?> GetLiveSubscriptionsAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // GetFromJsonAsync throws on non-success statuses, so every refusal ends up as null
            // here.
            return await _http.GetFromJsonAsync<List<LiveSubscriptionDto>>("live/subscriptions");
        }
        catch { return null; }
    }

    // Начать погоню за выбранным пользователем.
    // Null — не удалось (сеть / не вошли / сервер отказал).
    public async Task<HuntSelectResponse?> HuntSelectAsync(Guid foxUserId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // A non-success status returns null without reading the body.
            var r = await _http.PostAsJsonAsync("live/hunt/select", new HuntSelectRequest(foxUserId));
            if (!r.IsSuccessStatusCode) return null;
            return await r.Content.ReadFromJsonAsync<HuntSelectResponse>();
        }
        catch { return null; }
    }

    // Отменить своё преследование.
    public async Task<bool> HuntCancelAsync(Guid huntId)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            // Cancels by hunt id, not by the user being chased.
            return (await _http.PostAsJsonAsync("live/hunt/cancel", new HuntCancelRequest(huntId))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Мои погони.
    public async Task<MyHuntsResponse?> GetMyHuntsAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // Null covers no login, network errors, non-success statuses and unreadable bodies
            // alike.
            return await _http.GetFromJsonAsync<MyHuntsResponse>("live/hunt/mine");
        }
        catch { return null; }
    }

    // Рейтинг. period: day|week|month|half|year|all.
    // Гостю работает без входа.
    public async Task<LeaderboardResponse?> GetLeaderboardAsync(string kind, string period, Guid? node, int take = 50)
    {
        try
        {
            // The result of EnsureAuthHeader and any exception from it are ignored, so a guest
            // without a token still sends the request. A logged-in user sends it with the auth
            // header.
            try { await EnsureAuthHeader(); } catch { }   // гость — токена нет, это не причина падать
            var q = $"leaderboard/{kind}?period={period}&take={take}";
            // node is added only when a value is given; without it the server's default scope
            // applies.
            if (node is Guid id) q += $"&node={id}";
            return await _http.GetFromJsonAsync<LeaderboardResponse>(q);
        }
        catch { return null; }
    }

    // Сдать трек. Возвращает ответ сервера или текст ошибки.
    public async Task<(MapTrackSubmitResponse? Resp, string? Error)> SubmitMapTrackExAsync(MapTrackSubmitRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, L.T("apicl.noserverconn_relogin"));
            var resp = await _http.PostAsJsonAsync("map/tracks", req);
            // A success status with an unparsable body still throws into the catch and is reported
            // as no server connection.
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadFromJsonAsync<MapTrackSubmitResponse>();
                return (body, null);
            }
            string body2 = "";
            // If the error body cannot be read, it stays empty and the message falls back to the
            // status code text.
            try { body2 = (await resp.Content.ReadAsStringAsync()).Trim(); } catch { }
            // The caller gets either a parsed response or a user-facing message, never both.
            return (null, ErrorTextFor((int)resp.StatusCode, body2));
        }
        catch { return (null, L.T("apicl.noserverconn")); }
    }

    // Поставить точку на карту. Возвращает ответ сервера или текст ошибки.
    public async Task<(MapPointSubmitResponse? Resp, string? Error)> SubmitMapPointExAsync(MapPointSubmitRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, L.T("apicl.noserverconn_relogin"));
            var resp = await _http.PostAsJsonAsync("map/points", req);
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadFromJsonAsync<MapPointSubmitResponse>();
                return (body, null);
            }
            string body2 = "";
            try { body2 = (await resp.Content.ReadAsStringAsync()).Trim(); } catch { }
            return (null, ErrorTextFor((int)resp.StatusCode, body2));
        }
        catch { return (null, L.T("apicl.noserverconn")); }
    }

    // Сообщение сервера приоритетнее общего текста по коду ответа.
    private static string ErrorTextFor(int code, string? body)
    {
        // Only a non-blank body shorter than 300 characters is offered to ApiErrorRule. Longer or
        // empty bodies go straight to the text chosen by status code.
        if (!string.IsNullOrWhiteSpace(body) && body.Length < 300)
        {
            var text = ApiErrorRule.Format(body, L.Book);          // код причины — фразой пользователю
            // A result starting with "{" is treated as raw JSON that did not map to a phrase, so
            // the code-based text is used instead.
            if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("{")) return text;
        }
        // Every status gets some text; any code not listed here is shown by its number.
        return code switch
        {
            400 => L.T("apicl.request_rejected"),
            401 or 403 => L.T("apicl.relogin_needed"),
            402 => L.F("apicl.answer", code),   // HTTP 402 payment required
            409 => L.T("apicl.dup_request"),
            _ => L.F("apicl.answer", code),
        };
    }

    /// <summary>
    /// This variant hides the reason for a failure; use SubmitMapTrackExAsync when the user needs
    /// to see why.
    /// </summary>
    public async Task<MapTrackSubmitResponse?> SubmitMapTrackAsync(MapTrackSubmitRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PostAsJsonAsync("map/tracks", req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<MapTrackSubmitResponse>();
        }
        catch { return null; }
    }

    // Мои треки: null = не удалось (сеть / не вошли); [] — удачное пустое.
    public async Task<List<MapTrackDto>?> GetMyMapTracksAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // An empty list means success with no tracks; null means the request did not succeed.
            return await _http.GetFromJsonAsync<List<MapTrackDto>>("map/tracks/mine");
        }
        catch { return null; }
    }

    // Точки трека по id. Null — не удалось.
    public async Task<List<MapTrackPointDto>?> GetMapTrackPointsAsync(Guid id)
    {
        // The EnsureAuthHeader result is ignored here, so the request is sent even without a
        // login. A refusal or network error still returns null.
        try { await EnsureAuthHeader(); return await _http.GetFromJsonAsync<List<MapTrackPointDto>>($"map/tracks/{id}/points"); }
        catch { return null; }
    }

    // Удалить свой трек. true — удалось; false — не удалось.
    public async Task<bool> DeleteMapTrackAsync(Guid id)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            return (await _http.DeleteAsync($"map/tracks/{id}")).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Треки, ждущие решения модератора: null — не удалось (сеть / вход).
    public async Task<List<MapTrackDto>?> GetMapTrackModerationAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<List<MapTrackDto>>("map/tracks/moderation");
        }
        catch { return null; }
    }

    /// <summary>
    /// Moderator approval of a pending track; the result is true only on a success status.
    /// </summary>
    public async Task<bool> ApproveMapTrackAsync(Guid id)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            return (await _http.PostAsync($"map/tracks/{id}/approve", null)).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Rejects a pending track. The reason is optional and is sent as given, including null.
    /// </summary>
    public async Task<bool> RejectMapTrackAsync(Guid id, string? reason)
    {
        try
        {
            if (!await EnsureAuthHeader()) return false;
            return (await _http.PostAsJsonAsync($"map/tracks/{id}/reject",
                new MapTrackRejectRequest(reason))).IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // Поставить свою точку.
    public async Task<UserPointDto?> CreateUserPointAsync(CreateUserPointRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            // The new point, as stored by the server, is returned; null means the request failed
            // or the body was empty.
            var resp = await _http.PostAsJsonAsync("points", req);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<UserPointDto>();
        }
        catch { return null; }
    }

    // Список своих точек.
    public async Task<List<UserPointDto>?> GetMyPointsAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            return await _http.GetFromJsonAsync<List<UserPointDto>>("points/mine");
        }
        catch { return null; }
    }
}
