/*
 * Wraps a list of ride points, shaped like the append request.
 */
namespace EucAppProject.Shared;

public record ReplacePointsRequest(List<RidePointDto> Points);
