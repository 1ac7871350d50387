/*
 * Account calls for the ApiClient partial class: reading the current user, resending a code,
 * resetting a password, saving wheel photos and changing the display name. Calls that need a login
 * first await EnsureAuthHeader and stop when it returns false. None of the methods let exceptions
 * escape. The profile readers return null on failure, and the others return a tuple with an error
 * text. A successful full profile read updates MyRole, the categories and the drag owner, and
 * writes to Profile.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>Полный профиль: роль, категории, владелец drag-конфигурации и локальный кэш профиля.</summary>
    public async Task<MeResponse2?> GetMe2Async()
    {
        try
        {
            // Without an auth header the request is not sent. The method returns null, which
            // callers cannot tell apart from a failed request.
            if (!await EnsureAuthHeader()) return null;
            var me = await _httpFast.GetFromJsonAsync<MeResponse2>("me");
            if (me != null)
            {
                // A missing role becomes "user", both here and in the saved profile.
                MyRole = me.Role ?? "user";
                if (me.Categories != null)
                    SetCategories(me.Categories);
                SetDragOwner(me.Id);
                // Each Profile write has its own try, so a storage failure does not lose the
                // fetched profile; me is still returned.
                try { Profile?.Save(me.Nickname, me.Role ?? "user", me.AvatarUrl, me.DisplayName); } catch { }
                try { Profile?.SaveDetails(me.HomeRegionPath, me.WheelModel); } catch { }
            }
            return me;
        }
        catch { return null; }
    }

    /// <summary>Краткий профиль: сохраняет только никнейм.</summary>
    public async Task<MeResponse?> GetMeAsync()
    {
        try
        {
            if (!await EnsureAuthHeader()) return null;
            var me = await _httpFast.GetFromJsonAsync<MeResponse>("me");
            if (me != null)
            {
                // Only the nickname is passed, so the other three fields are null.
                try { Profile?.Save(me.Nickname, null, null, null); } catch { }
            }
            return me;
        }
        catch { return null; }
    }

    public async Task<(bool Ok, string? Error)> ResendCodeAsync(Guid userId)
    {
        try
        {
            // This call uses _http and never calls EnsureAuthHeader.
            var r = await _http.PostAsJsonAsync("auth/resend-code", new ResendCodeRequest(userId));
            if (r.IsSuccessStatusCode) return (true, null);
            return (false, await SafeReadError(r));
        }
        catch (Exception ex)
        {
            return (false, L.F("apicl.neterr", ex.Message));
        }
    }

    public async Task<(bool Ok, string? Error)> ResetPasswordAsync(string email, string code, string newPassword)
    {
        try
        {
            var r = await _http.PostAsJsonAsync("auth/reset-password", new ResetPasswordRequest(email, code, newPassword));
            if (r.IsSuccessStatusCode)
            {
                // A 2xx status is not enough for success. Ok is true only if StoreTokenFrom
                // returns true; otherwise the session-save error text comes back.
                var ok = await StoreTokenFrom(r);
                return (ok, ok ? null : L.T("apicl.session_save_fail"));
            }
            return (false, await SafeReadError(r));
        }
        catch (Exception ex)
        {
            return (false, L.F("apicl.neterr", ex.Message));
        }
    }

    public async Task<(WheelModelDetailDto? Model, string? Error)> SaveWheelPhotosAsync(Guid modelId, List<WheelPhotoInput> photos)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (null, L.T("apicl.need_login"));
            var r = await _http.PutAsJsonAsync($"wheels/models/{modelId}/photos", new WheelPhotosSaveRequest(photos));
            if (r.IsSuccessStatusCode)
                return (await r.Content.ReadFromJsonAsync<WheelModelDetailDto>(), null);

            var body = "";
            // If reading the body throws, body stays empty and the status-code message below is
            // used.
            try { body = (await r.Content.ReadAsStringAsync()).Trim(); } catch { }
            if (r.StatusCode == HttpStatusCode.NotFound)
                return (null, L.T("apicl.gallery_unsupported"));
            // The body is returned only when it has 1 to 199 characters. An empty or 250-character
            // body gives the formatted message with the numeric status, such as 500.
            return (null, body.Length > 0 && body.Length < 200 ? body : L.F("apicl.answer_lc", (int)r.StatusCode));
        }
        catch
        {
            return (null, L.T("apicl.noconn"));
        }
    }

    public async Task<(bool Ok, string? Error)> UpdateDisplayNameAsync(string name)
    {
        try
        {
            if (!await EnsureAuthHeader()) return (false, L.T("apicl.need_login"));
            var r = await _http.PutAsJsonAsync("me", new UpdateProfileRequest(null, null, false, false, name));
            if (r.IsSuccessStatusCode)
            {
                try { Profile?.Save(null, null, null, name); } catch { }
                return (true, null);
            }

            var body = "";
            // Surrounding quotes are stripped as well, so a body of "Taken" with quotes becomes
            // Taken.
            try { body = (await r.Content.ReadAsStringAsync()).Trim().Trim('"'); } catch { }
            return (false, body.Length > 0 && body.Length < 200 ? body : L.F("apicl.not_accepted_paren", (int)r.StatusCode));
        }
        catch
        {
            // Any exception, including one from EnsureAuthHeader, maps to the same no-connection
            // message.
            return (false, L.T("apicl.noconn"));
        }
    }
}
