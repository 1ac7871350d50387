/*
 * Sends an admin decision on a look to the server and returns an ok flag plus a user-facing error
 * text. Approval is a POST with no body, and rejection posts the reason as JSON.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>Одобрить лук или отклонить его с причиной.</summary>
    public async Task<(bool Ok, string? Error)> ModerateLookAsync(bool approve, long id, string reason)
    {
        if (!await EnsureAuthHeader()) return (false, L.T("apicl.nologin"));
        try
        {
            using var resp = approve
                ? await _http.PostAsync($"admin/looks/{id}/approve", null)
                : await _http.PostAsJsonAsync($"admin/looks/{id}/reject", new AdminLookDecision(reason));
            if (resp.IsSuccessStatusCode) return (true, null);
            var body = "";
            try { body = (await resp.Content.ReadAsStringAsync()).Trim(); } catch { }
            // A non-empty body under 200 characters is shown as is. An empty or longer body falls
            // back to a localized message with the numeric status, e.g. 500.
            return (false, body.Length > 0 && body.Length < 200
                ? body
                : L.F("apicl.answer", (int)resp.StatusCode));
        }
        catch
        {
            return (false, L.T("apicl.noserverconn"));
        }
    }
}
