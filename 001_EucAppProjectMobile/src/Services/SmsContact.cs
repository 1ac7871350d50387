/*
 * A phone contact paired with a display label.
 */
namespace EucAppProject.Mobile.Services;

public record struct SmsContact(string Phone, string Name)
{
    /// <summary>
    /// Shows the name when it has text.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Name) ? Name + " · " + Phone : Phone;
}
