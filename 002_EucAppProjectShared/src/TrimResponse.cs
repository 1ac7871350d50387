namespace EucAppProject.Shared;

/// <summary>
/// Number of points removed by the trim.
/// </summary>
public record TrimResponse(int Deleted);
