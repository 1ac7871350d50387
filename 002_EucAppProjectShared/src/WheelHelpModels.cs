/*
 * Records pairing a wheel help submission, carrying a zip payload, with its reply.
 */
namespace EucAppProject.Shared;

public record WheelHelpRequest(
    string? BleName,
    string? Protocol,
    string? Model,
    string? Note,
    string? AppVersion,
    byte[] Zip);

public record WheelHelpResponse(long Id, DateTime CreatedAt);
