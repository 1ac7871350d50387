/*
 * Record of a name and a nullable release year, which may be left unset.
 */
namespace EucAppProject.Shared;

public record WheelModelCreateRequest(string Name, int? ReleaseYear);
