/*
 * Extends ApiClient with server calls for trimming a captured track, updating the profile and
 * verifying email. Each method catches every exception and reports failure as null, a zero status
 * or a false flag with a message, so callers never see a throw. The track and profile calls first
 * need EnsureAuthHeader to succeed. Email verification calls without it and stores the token from
 * a successful response.
 */
using System.Net.Http.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    public enum CreateRideOutcome
    {
        Ok,
        LimitReached,
        Error,
    }

    public enum PublishLogOutcome
    {
        Ok,
        LimitReached,
        Error,
    }

    // ---- Съёмка трека ----------------------------------------------------
    /// <summary>Предобработка трека на сервере.</summary>
    /// <param name="upToSeq">Ограничить проход фрагментами до этого seq.</param>
    /// <param name="pause">Приостановить текущий фрагмент.</param>
    public async Task<(CaptureTrackTidyResponse? resp, int status)> TidyTrackAsync(int upToSeq, bool pause = false)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, 0);
            // Invariant culture keeps the number in plain digits on any device locale, e.g.
            // upToSeq 42 with pause gives capture/track/tidy?upToSeq=42&pause=true.
            var url = "capture/track/tidy?upToSeq="
                + upToSeq.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (pause ? "&pause=true" : "");
            var resp = await _http.PostAsync(url, null);
            var st = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
                return (await resp.Content.ReadFromJsonAsync<CaptureTrackTidyResponse>(), st);
            // 409 is passed through so callers can tell a conflict from a generic failure, which
            // is reported as status 0.
            if (st == 409) return (null, 409);
            if (st == 404)
            {
                // track_none отличаем от обычного 404 по телу.
                string body = "";
                // If the body can't be read it stays empty, so this 404 ends up reported as 0.
                try { body = await resp.Content.ReadAsStringAsync(); } catch { }
                // Only a 404 whose body contains track_none keeps status 404; any other 404
                // becomes 0.
                return (null, body.Contains("track_none") ? 404 : 0);
            }
            return (null, 0);
        }
        catch { return (null, 0); }
    }

    /// <summary>PUT me: обновляет профиль и возвращает свежий MeResponse.
    /// null — неавторизован/нет сети/ошибка.</summary>
    public async Task<MeResponse?> UpdateProfileAsync(UpdateProfileRequest req)
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var resp = await _http.PutAsJsonAsync("me", req);
            if (!resp.IsSuccessStatusCode) return null;
            var me = await resp.Content.ReadFromJsonAsync<MeResponse>();
            if (me is not null)
            {
                // A failed local snapshot save doesn't change the result: the fresh profile is
                // still returned.
                try { Profile?.SaveDetails(me.HomeRegionPath, me.WheelModel); }
                catch { /* снимок best-effort */ }
            }
            return me;
        }
        catch { return null; }
    }

    /// <summary>Подтверждение почты кодом; при успехе сохраняет выданный токен.</summary>
    public async Task<(bool ok, string? error)> VerifyEmailAsync(Guid userId, string code)
    {
        try
        {
            var resp = await _http.PostAsJsonAsync("auth/verify-email", new VerifyEmailRequest(userId, code));
            if (resp.IsSuccessStatusCode)
            {
                var stored = await StoreTokenFrom(resp);
                // A success response whose token couldn't be stored still counts as failure, with
                // a localized message.
                return (stored, stored ? null : L.T("apicl.session_save_fail"));
            }
            return (false, await SafeReadError(resp));
        }
        catch (Exception ex)
        {
            return (false, L.F("apicl.neterr", ex.Message));
        }
    }
}
