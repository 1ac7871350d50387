/*
 * Returns a single count of points as its only value.
 */
namespace EucAppProject.Shared;

public record ReplacePointsResponse(int Count);
