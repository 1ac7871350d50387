/*
 * Immutable record holding a name, country and site URL, compared by value.
 */
namespace EucAppProject.Shared;

public record ManufacturerCreateRequest(string Name, string Country, string SiteUrl);
