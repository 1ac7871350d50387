/*
 * Gets the drag-race config for a phone number, URL-escaped into the query. A config with Rules213
 * false comes back as a copy whose MaxSlopeMarginPct is 0.
 */
using System.Net.Http.Json;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>
    /// Конфиг дрэг-рейса для телефона.
    /// </summary>
    public async Task<ApiResult<DragConfigDto>> GetDragConfigAsync(string phone)
    {
        var result = await DragCall<DragConfigDto>(
            () => _http.GetAsync($"drag/config?phone={Uri.EscapeDataString(phone)}"));
        var cfg = result.Value;
        // A null Value passes through unchanged.
        if (cfg is null || cfg.Rules213) return result;
        // Ответ без Rules213 — запас по уклону обнуляем.
        return result with { Value = cfg with { Thresholds = cfg.Thresholds with { MaxSlopeMarginPct = 0d } } };
    }
}
