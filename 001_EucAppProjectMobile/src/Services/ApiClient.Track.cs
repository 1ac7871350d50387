using System.Net.Http.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>
    /// Трек пользователя с сервера. Второй флаг — сервер ответил
    /// (при 204 трека нет, Track — null). points — с полной кривой или без неё.
    /// </summary>
    public async Task<(CaptureTrackDto? Track, bool NotFound)> GetCaptureTrackAsync(bool points)
    {
        if (!await EnsureAuthHeader()) return (null, false);
        try
        {
            using var resp = await _http.GetAsync($"capture/track?points={(points ? "true" : "false")}");
            // 204 means the server answered but holds no track, so the result is (null, true),
            // unlike errors, which give (null, false).
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return (null, true);
            if (!resp.IsSuccessStatusCode) return (null, false);
            var dto = await resp.Content.ReadFromJsonAsync<CaptureTrackDto>();
            // A successful parse still reports true even if the body deserialized to null.
            return (dto, true);
        }
        catch
        {
            return (null, false);
        }
    }
}
