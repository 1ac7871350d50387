/*
 * Client-side calls to the backend for admin ride-capture tracks and replays, activity pings,
 * profile, avatar, password and account changes, live rider cards, direct messages, push device
 * registration, and ride creation, points and markers. Most methods first await EnsureAuthHeader,
 * then send one request through the shared _http client; ReportActivityAsync and
 * GetOnlineCountAsync use _httpFast instead. No method here lets an HTTP or network failure
 * escape: failures become null, false, an error string, or an Error outcome. ChangePasswordAsync
 * must store the token returned on success, and AppendPointsAsync records its failure reason in
 * LastAppendFailure for later diagnostics.
 */
using EucAppProject.Shared;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace EucAppProject.Mobile.Services
{
    // обёртка над HttpClient.
    public partial class ApiClient
    {
        // === админка: треки записи поездок пилота ===
        public async Task<(List<AdminTrackDto> Tracks, string Error)> AdminCaptureTracksAsync(string nickname)
        {
            // Any exception, from the request or from JSON parsing, is caught below and turned
            // into a network-error message that includes the exception text.
            try
            {
                // Without an auth header the request is not sent at all; the caller gets the
                // not-authorised message instead.
                if (!await EnsureAuthHeader()) return (null, L.T("apicl.noauth"));
                // The nickname is escaped so that spaces or '&' can't break the query, e.g. "a
                // b&c" is sent as "a%20b%26c". A null nickname makes EscapeDataString throw, which
                // ends up as the network-error message.
                var r = await _http.GetAsync("admin/capture/tracks?nickname=" + Uri.EscapeDataString(nickname));
                if (r.IsSuccessStatusCode)
                {
                    // A body of JSON null gives a null list together with a null error, so callers
                    // should check the list itself.
                    var list = await r.Content.ReadFromJsonAsync<List<AdminTrackDto>>();
                    return (list, null);
                }
                // On a non-success status the error text comes from SafeReadError, not from the
                // status code alone.
                return (null, await SafeReadError(r));
            }
            catch (Exception ex) { return (null, L.F("apicl.neterr", ex.Message)); }
        }

        // === 2.0.5: лёгкий пинг активности + счётчик онлайна ===
        //   broadcast — пилот в трансляции;
        //   record    — идёт запись состояний;
        //   capture   — идёт запись поездки;
        //   wheel     — есть связь с колесом.
        // отдельный HttpClient с коротким таймаутом — НЕ трогаем _http.
        public async Task<bool> ReportActivityAsync(bool broadcast, bool record, bool capture, bool wheel)
        {
            // Every failure, including a timeout on the fast client, collapses to false, so
            // callers can't tell a network failure from a rejected request.
            try
            {
                if (!await EnsureAuthHeader()) return false;
                // The current UI language L.Lang is sent along with the four flags in each report.
                var r = await _httpFast.PostAsJsonAsync("profile/activity", new ActivityReport(broadcast, record, capture, wheel, L.Lang));
                return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }
        // 2.0.5: сколько пилотов сейчас онлайн
        public async Task<int?> GetOnlineCountAsync()
        {
            try
            {
                if (!await EnsureAuthHeader()) return null;
                var r = await _httpFast.GetAsync("profile/online-count");
                // Null means no number is available: not logged in, HTTP error, network error, or
                // a body without a count.
                if (!r.IsSuccessStatusCode) return null;
                var d = await r.Content.ReadFromJsonAsync<OnlineCountDto>();
                return d?.Count;
            }
            catch { return null; }
        }

        /// <summary>
        /// Optional arguments left out are sent as null or false inside CaptureReplayRequest; this
        /// method doesn't choose any defaults for them.
        /// </summary>
        public async Task<(CaptureReplayResponse Replay, string Error)> AdminCaptureReplayAsync(string nickname, Guid? trackId = null, string mode = null, bool ringFound = false, int? fromSeq = null)
        {
            try
            {
                if (!await EnsureAuthHeader()) return (null, L.T("apicl.noauth"));
                var r = await _http.PostAsJsonAsync("admin/capture/replay", new CaptureReplayRequest(nickname, trackId, mode, ringFound, fromSeq));
                if (r.IsSuccessStatusCode)
                {
                    var res = await r.Content.ReadFromJsonAsync<CaptureReplayResponse>();
                    return (res, null);
                }
                return (null, await SafeReadError(r));
            }
            catch (Exception ex) { return (null, L.F("apicl.neterr", ex.Message)); }
        }

        // === 2.0.3: изменение одного пилота с карточки пилота (админка) ===
        public async Task<(AdminUserDto Updated, string Error)> AdminUpdateUserAsync(Guid id, AdminUpdateUserRequest req)
        {
            try
            {
                if (!await EnsureAuthHeader()) return (null, L.T("apicl.noauth"));
                // The id goes into the path in the default Guid text form, with hyphens.
                var r = await _http.PutAsJsonAsync($"admin/users/{id}", req);
                if (r.IsSuccessStatusCode)
                {
                    var u = await r.Content.ReadFromJsonAsync<AdminUserDto>();
                    return (u, null);
                }
                return (null, await SafeReadError(r));
            }
            catch (Exception ex) { return (null, L.F("apicl.neterr", ex.Message)); }
        }

        // === 2.0.3: публичная страница пилота по его id ===
        public async Task<PublicProfileDto> GetPublicProfileAsync(Guid userId)
        {
            try
            {
                if (!await EnsureAuthHeader()) return null;
                // GetFromJsonAsync throws on a non-success status, and the catch turns that into
                // null just like a network error.
                return await _http.GetFromJsonAsync<PublicProfileDto>($"profile/{userId}");
            }
            catch { return null; }
        }

        /// <summary>
        /// Sends one multipart part named "file" and returns the profile parsed from the response,
        /// or null on any failure.
        /// </summary>
        public async Task<MeResponse2> UploadAvatarAsync(byte[] bytes, string fileName, string contentType)
        {
            try
            {
                if (!await EnsureAuthHeader()) return null;
                // Disposing the form also disposes the ByteArrayContent added to it, so c needs no
                // using of its own.
                using var form = new MultipartFormDataContent();
                var c = new ByteArrayContent(bytes);
                // An empty content type falls back to application/octet-stream, and an empty file
                // name falls back to "avatar", so the part is always fully labelled.
                c.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
                form.Add(c, "file", string.IsNullOrEmpty(fileName) ? "avatar" : fileName);
                var resp = await _http.PostAsync("profile/avatar", form);
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadFromJsonAsync<MeResponse2>();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns only whether the server accepted the delete; no profile data is read back.
        /// </summary>
        public async Task<bool> DeleteAvatarAsync()
        {
            try
            {
                if (!await EnsureAuthHeader()) return false;
                var resp = await _http.DeleteAsync("profile/avatar");
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Nulls are replaced with empty strings so that the request always carries both fields.
        /// </summary>
        public async Task<(bool Ok, string Error)> ChangePasswordAsync(string oldPassword, string newPassword)
        {
            try
            {
                if (!await EnsureAuthHeader()) return (false, L.T("apicl.not_in_account"));
                var resp = await _http.PostAsJsonAsync("auth/change-password",
                    new ChangePasswordRequest(oldPassword ?? "", newPassword ?? ""));
                if (resp.IsSuccessStatusCode)
                {
                    // в ответе свежий токен — его обязательно сохранить
                    if (!await StoreTokenFrom(resp)) return (false, L.T("apicl.pwd_changed_no_token"));
                    // If StoreTokenFrom throws rather than returning false, the outer catch
                    // reports a connection error even though the password may already have
                    // changed.
                    return (true, null);
                }
                // The body is read on a best-effort basis and trimmed of whitespace and
                // surrounding quotes, so a JSON string such as "\"wrong\"" is shown as wrong.
                string body = ""; try { body = (await resp.Content.ReadAsStringAsync()).Trim().Trim('"'); } catch { }
                // A 404 or 405 is read as the server not offering this endpoint, not as a wrong
                // password.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound
                    || resp.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                    return (false, L.T("apicl.chpwd_unsupported"));
                // Any other failure shows the server's text, or if the body is empty, the status
                // code, e.g. 400 in the "answer" message.
                return (false, body.Length > 0 ? body : L.F("apicl.answer_dot", (int)resp.StatusCode));
            }
            catch { return (false, L.T("apicl.noserverconn_retry")); }
        }

        /// <summary>
        /// Status handling runs in order: success, then 409 with text, then 401, then 404/405, then
        /// a generic message with the code.
        /// </summary>
        public async Task<(bool Ok, string Error)> DeleteAccountAsync()
        {
            try
            {
                if (!await EnsureAuthHeader()) return (false, L.T("apicl.not_in_account"));
                var resp = await _http.DeleteAsync("profile");
                if (resp.IsSuccessStatusCode) return (true, null);
                // The body is trimmed of quotes in the same way as in ChangePasswordAsync; a
                // failed read leaves it empty.
                string body = ""; try { body = (await resp.Content.ReadAsStringAsync()).Trim().Trim('"'); } catch { }
                // A 409 shows the server's own explanation only when there is one; an empty 409
                // falls through to the generic status message.
                if (resp.StatusCode == System.Net.HttpStatusCode.Conflict && body.Length > 0) return (false, body);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return (false, L.T("apicl.session_expired_relogin"));
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound
                    || resp.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                    return (false, L.T("apicl.delacct_unsupported"));
                return (false, L.F("apicl.answer_dot", (int)resp.StatusCode));
            }
            catch { return (false, L.T("apicl.noserverconn_retry")); }
        }

        // === Трансляция: карточка пилота ===
        public async Task<(LiveRiderInfoDto Info, string Error)> GetRiderInfoAsync(Guid userId)
        {
            // Unlike its neighbours, this call does not await EnsureAuthHeader; it goes out with
            // whatever headers _http already has.
            try
            {
                var r = await _http.GetAsync($"live/rider/{userId}");
                if (r.IsSuccessStatusCode)
                {
                    var info = await r.Content.ReadFromJsonAsync<LiveRiderInfoDto>();
                    return (info, null);
                }
                // Only the numeric status is reported; the response body is ignored.
                return (null, L.F("apicl.server_returned", (int)r.StatusCode));
            }
            catch (Exception ex) { return (null, L.F("apicl.net_colon", ex.Message)); }
        }

        // относительный URL → абсолютный URL к бэкенду
        public string AbsoluteUrl(string url)
        {
            // A blank input gives null, and an absolute http/https URL is returned unchanged.
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
            var b = _http.BaseAddress;
            // Without a base address, the relative URL is returned as it came.
            if (b == null) return url;
            // Leading slashes are trimmed so that the URL resolves under the base path: with base
            // path /api/, "/img/a.png" becomes /api/img/a.png and not /img/a.png. Under Uri rules,
            // the base must end in '/' or its last segment is replaced.
            return new Uri(b, url.TrimStart('/')).ToString();
        }

        // === Личные сообщения: клиентские методы ===
        public async Task<List<DmConversationDto>> GetDmConversationsAsync()
        {
            // Null covers not logged in, HTTP error and network error alike; an empty list means
            // no conversations.
            try
            {
                if (!await EnsureAuthHeader()) return null;
                return await _http.GetFromJsonAsync<List<DmConversationDto>>("dm");
            }
            catch { return null; }
        }
        public async Task<DmConversationDto> StartDmAsync(Guid otherUserId)
        {
            // Returns the conversation the server gives back for this user, or null on any
            // failure.
            try
            {
                if (!await EnsureAuthHeader()) return null;
                var r = await _http.PostAsJsonAsync("dm/start", new StartDmRequest(otherUserId));
                if (!r.IsSuccessStatusCode) return null;
                return await r.Content.ReadFromJsonAsync<DmConversationDto>();
            }
            catch { return null; }
        }
        public async Task<DmMessageDto> SendDmAsync(Guid conversationId, string text, long? replyToId = null)
        {
            // replyToId is optional; when it is null the message is sent without a reply link.
            try
            {
                if (!await EnsureAuthHeader()) return null;
                var r = await _http.PostAsJsonAsync($"dm/{conversationId}/messages", new SendDmRequest(text, replyToId));
                if (!r.IsSuccessStatusCode) return null;
                return await r.Content.ReadFromJsonAsync<DmMessageDto>();
            }
            catch { return null; }
        }
        public async Task<DmMessageDto> EditDmAsync(Guid conversationId, long messageId, string text)
        {
            // The returned DTO is the server's copy of the edited message, so callers should use
            // it rather than their local text.
            try
            {
                if (!await EnsureAuthHeader()) return null;
                var r = await _http.PutAsJsonAsync($"dm/{conversationId}/messages/{messageId}", new EditDmRequest(text));
                if (!r.IsSuccessStatusCode) return null;
                return await r.Content.ReadFromJsonAsync<DmMessageDto>();
            }
            catch { return null; }
        }
        public async Task<bool> DeleteDmAsync(Guid conversationId, long messageId)
        {
            // Only success or failure is returned; the server sends no updated message back.
            try
            {
                if (!await EnsureAuthHeader()) return false;
                return (await _http.DeleteAsync($"dm/{conversationId}/messages/{messageId}")).IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // 2.0.1: очистить переписку до сообщения
        public Task<(DmClearResult Result, string Error)> ClearDmAsync(Guid conversationId, long upTo)
            => PostDmHideAsync<DmClearResult>($"dm/{conversationId}/clear", new DmClearRequest(upTo));

        // 2.0.1: убрать диалог из списка
        public Task<(DmClearResult Result, string Error)> RemoveDmAsync(Guid conversationId, long upTo)
            => PostDmHideAsync<DmClearResult>($"dm/{conversationId}/remove", new DmClearRequest(upTo));

        // 2.0.1: удалить выбранные сообщения
        public Task<(DmDeleteManyResult Result, string Error)> DeleteDmManyAsync(Guid conversationId, IReadOnlyCollection<long> ids)
            => PostDmHideAsync<DmDeleteManyResult>($"dm/{conversationId}/messages/delete", new DmDeleteManyRequest(ids.ToArray()));

        // общий вызов: результат + понятная ошибка для показа пилоту
        private async Task<(T Result, string Error)> PostDmHideAsync<T>(string url, object body) where T : class
        {
            // The user-facing messages here are fixed strings rather than L lookups, and most
            // failures share the same generic retry text.
            try
            {
                if (!await EnsureAuthHeader()) return (null, "Не получилось — проверьте связь и попробуйте ещё раз.");
                // A null body sends a POST with no content; the three callers in this class always
                // pass a request object.
                var r = body == null ? await _http.PostAsync(url, null)
                                     : await _http.PostAsJsonAsync(url, body);
                // For a 503, the specific "server not updated" text is shown only if the response
                // body contains that exact phrase; otherwise the generic text is shown.
                if (r.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    string msg = ""; try { msg = await r.Content.ReadAsStringAsync(); } catch { }
                    return (null, msg.Contains("Сервер ещё не обновлён — попробуйте позже.")
                        ? "Сервер ещё не обновлён — попробуйте позже." : "Не получилось — проверьте связь и попробуйте ещё раз.");
                }
                // A 404 is reported as the conversation no longer existing on the server.
                if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return (null, "Этой переписки больше нет на сервере.");
                if (!r.IsSuccessStatusCode) return (null, "Не получилось — проверьте связь и попробуйте ещё раз.");
                // The class constraint on T allows a JSON-null body to come back as a null result
                // with a null error.
                return (await r.Content.ReadFromJsonAsync<T>(), null);
            }
            catch { return (null, "Не получилось — проверьте связь и попробуйте ещё раз."); }
        }
        /// <summary>
        /// Returns the reaction summaries the server sends after the toggle, so callers can replace
        /// their local reactions with this list.
        /// </summary>
        public async Task<List<ReactionSummary>> ToggleDmReactionAsync(Guid conversationId, long messageId, string emoji)
        {
            try
            {
                if (!await EnsureAuthHeader()) return null;
                var r = await _http.PostAsJsonAsync($"dm/{conversationId}/messages/{messageId}/reactions", new ReactionRequest(emoji));
                if (!r.IsSuccessStatusCode) return null;
                return await r.Content.ReadFromJsonAsync<List<ReactionSummary>>();
            }
            catch { return null; }
        }
        /// <summary>
        /// Null means the state could not be fetched, for any reason.
        /// </summary>
        public async Task<DmStateDto> GetDmStateAsync(Guid conversationId)
        {
            try
            {
                if (!await EnsureAuthHeader()) return null;
                var r = await _http.GetAsync($"dm/{conversationId}/state");
                if (!r.IsSuccessStatusCode) return null;
                return await r.Content.ReadFromJsonAsync<DmStateDto>();
            }
            catch { return null; }
        }
        /// <summary>
        /// Sends the id of the last message read; the result is only the server's success flag.
        /// </summary>
        public async Task<bool> MarkDmReadAsync(Guid conversationId, long lastReadMessageId)
        {
            try
            {
                if (!await EnsureAuthHeader()) return false;
                return (await _http.PostAsJsonAsync($"dm/{conversationId}/read", new DmMarkReadRequest(lastReadMessageId))).IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // === Push: регистрация устройства ===
        public async Task<bool> RegisterDeviceAsync(string token, string platform = "android")
        {
            // The platform defaults to "android" when the caller gives none.
            try
            {
                if (!await EnsureAuthHeader()) return false;
                var r = await _http.PostAsJsonAsync("devices/register", new RegisterDeviceRequest(token, platform));
                return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }
        public async Task<bool> UnregisterDeviceAsync(string token)
        {
            // The request reuses RegisterDeviceRequest with the platform fixed to "android"; only
            // the token varies.
            try
            {
                if (!await EnsureAuthHeader()) return false;
                var r = await _http.PostAsJsonAsync("devices/unregister", new RegisterDeviceRequest(token, "android"));
                return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // === Сохранить маркер точки ===
        public async Task<bool> SetPointMarkerAsync(Guid rideId, int seq, string marker)
        {
            // The point is addressed by its seq within the ride, and the marker string is sent as
            // it is.
            try
            {
                if (!await EnsureAuthHeader()) return false;
                var r = await _http.PostAsJsonAsync($"rides/{rideId}/points/{seq}/marker",
                    new SetPointMarkerRequest(marker));
                return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // === вставить свою точку (с маркером) по координатам ===
        public async Task<bool> InsertMarkerPointAsync(Guid rideId, int afterSeq, double lat, double lon, string marker)
        {
            // The timestamp is the client's UtcNow at the moment of the call, and afterSeq gives
            // the position the new point goes after.
            try
            {
                if (!await EnsureAuthHeader()) return false;
                var r = await _http.PostAsJsonAsync($"rides/{rideId}/points/insert-marker",
                    new InsertMarkerPointRequest(afterSeq, lat, lon, marker, DateTime.UtcNow));
                return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Splits the outcome into three cases, Ok, LimitReached and Error, so callers can show the
        /// ride limit instead of a generic failure.
        /// </summary>
        public async Task<CreateRideResult> CreateRideExAsync(string title = null)
        {
            try
            {
                if (!await EnsureAuthHeader()) return new CreateRideResult(CreateRideOutcome.Error, null, null);
                var r = await _http.PostAsJsonAsync("rides", new CreateRideRequest(title));
                // A 409 means the ride limit was reached; its details are parsed on a best-effort
                // basis and stay null if the body is missing or invalid.
                if (r.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    RideLimitInfo info = null;
                    try { info = await r.Content.ReadFromJsonAsync<RideLimitInfo>(); } catch { }
                    return new CreateRideResult(CreateRideOutcome.LimitReached, null, info);
                }
                if (!r.IsSuccessStatusCode) return new CreateRideResult(CreateRideOutcome.Error, null, null);
                var ride = await r.Content.ReadFromJsonAsync<CreateRideResponse>();
                // A success status with a null body still counts as Error, so Ok always comes with
                // a ride.
                return ride == null ? new CreateRideResult(CreateRideOutcome.Error, null, null) : new CreateRideResult(CreateRideOutcome.Ok, ride, null);
            }
            catch { return new CreateRideResult(CreateRideOutcome.Error, null, null); }
        }

        // совместимость: старый вызов — null при любой неудаче (как раньше)
        public async Task<CreateRideResponse> CreateRideAsync(string title = null)
        {
            // LimitReached and Error both collapse to null here, so this wrapper can't tell them
            // apart.
            var r = await CreateRideExAsync(title);
            return r.Outcome == CreateRideOutcome.Ok ? r.Ride : null;
        }

        // диагностика отправки: последняя причина сбоя
        public string LastAppendFailure { get; private set; }

        /// <summary>
        /// Only this wrapper updates LastAppendFailure, and it resets it to null after a success;
        /// concurrent calls overwrite each other's value.
        /// </summary>
        public async Task<AppendPointsResponse> AppendPointsAsync(Guid rideId, List<RidePointDto> points)
        {
            var (resp, err) = await AppendPointsWithReasonAsync(rideId, points);
            LastAppendFailure = err;
            return resp;
        }

        // новый вызов: ответ + понятная причина сбоя (сеть / не вошли / сервер)
        public async Task<(AppendPointsResponse Response, string Error)> AppendPointsWithReasonAsync(Guid rideId, List<RidePointDto> points)
        {
            try
            {
                // Error texts are short diagnostics: a not-logged-in marker, "HTTP " plus the code
                // (e.g. "HTTP 500"), or the exception type name, such as TaskCanceledException on
                // an HttpClient timeout.
                if (!await EnsureAuthHeader()) return (null, "нет входа");
                var r = await _http.PostAsJsonAsync($"rides/{rideId}/points", new AppendPointsRequest(points));
                if (!r.IsSuccessStatusCode) return (null, "HTTP " + ((int)r.StatusCode));
                var resp = await r.Content.ReadFromJsonAsync<AppendPointsResponse>();
                return (resp, null);
            }
            catch (Exception ex) { return (null, ex.GetType().Name); }
        }

        /// <summary>
        /// afterSeq is always put into the query string; when the caller gives none, -1 is sent.
        /// </summary>
        public async Task<List<RidePointDto>> GetRidePointsAsync(Guid rideId, int afterSeq = -1)
        {
            try
            {
                if (!await EnsureAuthHeader()) return null;
                return await _http.GetFromJsonAsync<List<RidePointDto>>($"rides/{rideId}/points?afterSeq={afterSeq}");
            }
            catch { return null; }
        }

        public async Task<List<RideSummaryDto>> GetRidesAsync()
        {
            // Null covers not logged in, any non-success status (GetFromJsonAsync throws on these)
            // and network errors.
            try { if (!await EnsureAuthHeader()) return null; return await _http.GetFromJsonAsync<List<RideSummaryDto>>("rides"); }
            catch { return null; }
        }

        public async Task<RideDetailDto> GetRideAsync(Guid rideId)
        {
            // Uses the same null-on-any-failure rule as GetRidesAsync, for a single ride by id.
            try { if (!await EnsureAuthHeader()) return null; return await _http.GetFromJsonAsync<RideDetailDto>($"rides/{rideId}"); }
            catch { return null; }
        }
    }
}
