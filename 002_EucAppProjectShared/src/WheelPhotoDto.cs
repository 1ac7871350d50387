/*
 * Immutable record for one photo: its URL, caption, sort order and primary flag.
 */
namespace EucAppProject.Shared;

public record WheelPhotoDto(
    string Url,
    string Caption,
    int SortOrder,
    bool IsPrimary);
