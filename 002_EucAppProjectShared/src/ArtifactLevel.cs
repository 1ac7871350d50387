namespace EucAppProject.Shared;

/// <summary>A level of the "Artifact" reward.</summary>
public sealed record ArtifactLevel(
	int Level,
	string Name,
	string Acc,
	string Gen,
	string GenPl,
	int Weight,
	int Points,
	int Hours,
	string Color,
	string Light);
