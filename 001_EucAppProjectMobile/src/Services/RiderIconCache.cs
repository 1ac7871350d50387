using System.Collections.Concurrent;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Пиксели своих значков райдеров на живой карте (<see cref="IconCatalog.IsOwnKey"/>): первый запрос
/// отдаёт null и грузит пиксели в фоне, дальше — из памяти, пока ключ значка тот же.
/// </summary>
public static class RiderIconCache
{
    private static readonly ConcurrentDictionary<(Guid, string), string?> _pixels = new();

    public static string? Pixels(ApiClient api, Guid userId, string? icon)
    {
        if (!IconCatalog.IsOwnKey(icon)) return null;
        var key = (userId, icon!);
        if (_pixels.TryGetValue(key, out var px)) return px;
        // Placeholder first, so one fetch per rider and key is in flight.
        if (!_pixels.TryAdd(key, null)) return null;
        _ = Task.Run(async () =>
        {
            var got = await api.GetOwnIconPixelsAsync(userId, icon!);
            if (string.IsNullOrEmpty(got)) _pixels.TryRemove(key, out _);
            else _pixels[key] = got;
        });
        return null;
    }
}
