/*
 * Holds one title string; the record itself applies no validation.
 */
namespace EucAppProject.Shared;

public record RenameRideRequest(string Title);
