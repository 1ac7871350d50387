/*
 * Wraps a list of ride points as one record value.
 */
namespace EucAppProject.Shared;

public record AppendPointsRequest(List<RidePointDto> Points);
