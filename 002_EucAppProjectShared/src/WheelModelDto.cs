/*
 * Immutable record for a wheel model; release date and year are optional, and IsPublished defaults
 * to true.
 */
namespace EucAppProject.Shared;

public record WheelModelDto(
    Guid Id,
    Guid ManufacturerId,
    string ManufacturerName,
    string Name,
    DateOnly? ReleaseDate,
    int? ReleaseYear,
    string PhotoUrl,
    string Summary,
    bool IsPublished = true);
