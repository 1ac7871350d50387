using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// порядок фотографий модели для ленты карточки колеса: главное фото колеса
/// первым, затем основные снимки и остальные по порядку сортировки, без
/// дублей ссылок.
/// </summary>
public static class WheelGallery
{
    /// <summary>главное фото первым, дальше остальные снимки.</summary>
    public static IReadOnlyList<WheelPhotoDto> Order(string? mainUrl, IReadOnlyList<WheelPhotoDto> photos)
    {
        // Photos without a URL are dropped. Primary photos come first, then the rest by SortOrder.
        // The ordering is stable, so equal keys keep their input order.
        var rest = (photos ?? Array.Empty<WheelPhotoDto>())
            .Where(p => !string.IsNullOrWhiteSpace(p.Url))
            .OrderByDescending(p => p.IsPrimary)
            .ThenBy(p => p.SortOrder)
            .ToList();

        var ordered = new List<WheelPhotoDto>();
        // URLs are compared trimmed and ignoring case, so the same link written in different case
        // appears only once.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // главное фото колеса — первое в ленте. если его ссылка есть в списке —
        // берём этот снимок, иначе добавляем отдельный элемент с той же ссылкой.
        var main = (mainUrl ?? "").Trim();
        if (main.Length > 0)
        {
            var same = rest.FirstOrDefault(p => string.Equals(p.Url.Trim(), main, StringComparison.OrdinalIgnoreCase));
            // When mainUrl is not among the photos, an entry built from mainUrl alone is put
            // first.
            ordered.Add(same ?? new WheelPhotoDto(main, null, -1, true));
            taken.Add(main);
        }

        foreach (var p in rest)
        {
            var u = p.Url.Trim();
            // Add returns false for a URL already taken. This also skips the main photo's own
            // entry later in the list.
            if (taken.Add(u)) ordered.Add(p);
        }
        return ordered;
    }

    /// <summary>подпись снимка или пусто.</summary>
    public static string Caption(WheelPhotoDto p)
    {
        if (!string.IsNullOrWhiteSpace(p.Caption)) return p.Caption!.Trim();
        return "";
    }
}
