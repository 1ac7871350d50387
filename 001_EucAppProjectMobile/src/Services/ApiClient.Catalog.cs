/*
 * Creates catalog entries on the server: either a manufacturer, or a wheel model under a given
 * manufacturer id. Each method returns a nullable DTO plus a conflict flag. Both methods require
 * the auth header and treat HTTP 409 apart from other failures. They also catch exceptions, so a
 * network or parse error returns (null, false).
 */
using System.Net.Http.Json;
using System.Text.Json;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public partial class ApiClient
{
    /// <summary>
    /// Создать производителя.
    /// Null при ошибке; При уже существующем имени — (null, conflict).
    /// </summary>
    public async Task<(ManufacturerDto? Created, bool Conflict)> CreateManufacturerAsync(
        string name, string? country = null, string? siteUrl = null)
    {
        if (!await EnsureAuthHeader()) return (null, false);
        try
        {
            using var resp = await _http.PostAsJsonAsync("wheels/manufacturers",
                new ManufacturerCreateRequest(name, country, siteUrl));
            // 409 is checked before the success test, so callers can tell a duplicate name from
            // other errors.
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) return (null, true);
            if (!resp.IsSuccessStatusCode) return (null, false);
            var dto = await resp.Content.ReadFromJsonAsync<ManufacturerDto>();
            return (dto, false);
        }
        catch
        {
            return (null, false);
        }
    }

    /// <summary>
    /// Создать модель вручную.
    /// Null при ошибке; При уже существующем имени у этого производителя — (null, conflict).
    /// </summary>
    public async Task<(WheelModelDetailDto? Created, bool Conflict)> CreateWheelModelAsync(
        Guid manufacturerId, string name, int? releaseYear = null)
    {
        if (!await EnsureAuthHeader()) return (null, false);
        try
        {
            // The manufacturer id goes in the path, so a name clash is judged within that
            // manufacturer and yields (null, true).
            using var resp = await _http.PostAsJsonAsync($"wheels/manufacturers/{manufacturerId}/models",
                new WheelModelCreateRequest(name, releaseYear));
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict) return (null, true);
            if (!resp.IsSuccessStatusCode) return (null, false);
            var dto = await resp.Content.ReadFromJsonAsync<WheelModelDetailDto>();
            return (dto, false);
        }
        catch
        {
            return (null, false);
        }
    }
}
