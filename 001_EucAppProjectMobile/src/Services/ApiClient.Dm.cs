/*
 * Fetches one page of direct messages for a conversation. It tells a missing conversation apart
 * from other failures by reading the body of a 404. A failed auth check, a transport error or a
 * non-success status all give (null, false).
 */
using System.Net.Http.Json;
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>
    /// Сообщения диалога. Null при ошибке;
    /// NotFound — сервер ответил 404 «Беседа не найдена».
    /// beforeId — пагинация при подгрузке истории.
    /// </summary>
    public async Task<(List<DmMessageDto>? Items, bool NotFound)> GetDmPageAsync(
        Guid conversationId, int take, long? beforeId)
    {
        if (!await EnsureAuthHeader()) return (null, false);
        try
        {
            var url = $"dm/{conversationId}/messages?take={take}";
            // beforeId is appended only when set. For example, take 20 with beforeId 500 gives
            // messages?take=20&beforeId=500.
            if (beforeId is not null) url += $"&beforeId={beforeId}";
            using var resp = await _http.GetAsync(url);
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var detailBody = "";
                try { detailBody = await resp.Content.ReadAsStringAsync(); } catch { }
                // Текст может прийти JSON-строкой — снимаем кавычки разбором.
                if (detailBody.StartsWith('"'))
                {
                    try { detailBody = System.Text.Json.JsonSerializer.Deserialize<string>(detailBody) ?? detailBody; } catch { }
                }
                // A 404 whose body lacks the expected text, or whose body could not be read,
                // counts as an ordinary failure. If the quoted body fails to parse, the raw text
                // is searched instead.
                return (null, detailBody.Contains("Беседа не найдена"));
            }
            if (!resp.IsSuccessStatusCode) return (null, false);
            var items = await resp.Content.ReadFromJsonAsync<List<DmMessageDto>>();
            return (items, false);
        }
        catch
        {
            return (null, false);
        }
    }
}
