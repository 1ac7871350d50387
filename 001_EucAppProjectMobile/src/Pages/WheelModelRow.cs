/*
 * Immutable wheel model record with complementary photo-presence flags.
 */
namespace EucAppProject.Mobile.Pages;

public record WheelModelRow(Guid Id, string Name, string ReleaseText, string? PhotoUrl = null)
{
    /// <summary>
    /// Null, empty or whitespace-only URLs count as no photo.
    /// </summary>
    public bool HasPhoto => !string.IsNullOrWhiteSpace(PhotoUrl);
    public bool NoPhoto => !HasPhoto;
}
