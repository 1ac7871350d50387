/*
 * Reports how many were inserted and the highest sequence number reached.
 */
namespace EucAppProject.Shared;

public record AppendPointsResponse(int Inserted, int MaxSeq);
