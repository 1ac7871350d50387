/*
 * Immutable record holding one manufacturer's details, display sort order and a model count.
 */
namespace EucAppProject.Shared;

public record ManufacturerDto(
    Guid Id,
    string Name,
    string Slug,
    string Country,
    string SiteUrl,
    string LogoUrl,
    int SortOrder,
    int ModelCount);
