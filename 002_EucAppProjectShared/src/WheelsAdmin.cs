using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Shared
{
    /// <summary>Full wheel-model record for admin editing.</summary>
    public record WheelModelDetailDto(Guid Id, Guid ManufacturerId, string ManufacturerName, string Name,
        DateOnly? ReleaseDate, int? ReleaseYear, string? PhotoUrl, string? Summary, bool IsPublished,
        List<WheelSpecDto> Specs, List<WheelPhotoDto> Photos);

    // === Input DTOs for the save endpoints ===

    /// <summary>Edit request for a wheel model's basic details.</summary>
    public record WheelModelEditRequest(string? Name, int? ReleaseYear, string? Summary, string? PhotoUrl, bool IsPublished);

    /// <summary>One curated spec row (SpecKey + Label + Value).</summary>
    public record WheelSpecInput(string SpecKey, string Label, string Value, string? Unit, int SortOrder);

    /// <summary>The complete curated spec set for a wheel model.</summary>
    public record WheelSpecsSaveRequest(List<WheelSpecInput> Specs);

    /// <summary>One brochure-style photo: an image URL, an optional caption, and whether it is the
    /// primary (cover) image.</summary>
    public record WheelPhotoInput(string Url, string? Caption, bool IsPrimary);

    /// <summary>The complete brochure photo set for a wheel model.</summary>
    public record WheelPhotosSaveRequest(List<WheelPhotoInput> Photos);

    /// <summary>Caps + validation for wheel photo URLs (http/https only, bounded collection).</summary>
    public static class WheelPhotoRules
    {
        public const int MaxPhotos = 12;
        public const int MaxUrl = 500;
        public const int MaxCaption = 200;

        /// <summary>A link is usable only if it's http(s). Blank or non-web links are rejected.</summary>
        public static bool UrlOk(string? url)
        {
            var u = (url ?? "").Trim();
            // Rejects any inner whitespace, not just blanks, since Trim only strips the ends.
            if (u.Length == 0 || u.Length > MaxUrl || u.Any(char.IsWhiteSpace)) return false;
            return Uri.TryCreate(u, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>Keeps order, drops invalid/duplicate URLs, applies caps, and guarantees exactly one
        /// primary image when any photos exist. Deduped case-insensitively, keeping the first
        /// occurrence.</summary>
        public static List<WheelPhotoInput> Clean(IEnumerable<WheelPhotoInput> photos)
        {
            var cleaned = new List<WheelPhotoInput>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var anyPrimary = false;
            // A null sequence yields an empty list, not an exception.
            foreach (var p in photos ?? Array.Empty<WheelPhotoInput>())
            {
                if (p is null || !UrlOk(p.Url)) continue;
                var url = p.Url.Trim();
                if (!seen.Add(url)) continue;
                var caption = string.IsNullOrWhiteSpace(p.Caption) ? null : p.Caption.Trim();
                // Captions over MaxCaption are cut, not rejected; whitespace-only captions become
                // null.
                if (caption is not null && caption.Length > MaxCaption) caption = caption[..MaxCaption];
                // Only the first kept photo marked primary stays primary; later ones are demoted,
                // e.g. two flagged covers leave just the earlier one.
                var primary = p.IsPrimary && !anyPrimary;
                anyPrimary |= primary;
                cleaned.Add(new WheelPhotoInput(url, caption, primary));
                // The cap counts kept photos only, so dropped or duplicate links never use up one
                // of the MaxPhotos slots.
                if (cleaned.Count >= MaxPhotos) break;
            }
            // Falls back to the first kept photo as cover when no kept input was marked primary,
            // so a non-empty result always has exactly one primary.
            if (cleaned.Count > 0 && !anyPrimary) cleaned[0] = cleaned[0] with { IsPrimary = true };
            return cleaned;
        }
    }
}
