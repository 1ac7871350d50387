/*
 * Immutable row pairing an identifier and a name with count text.
 */
namespace EucAppProject.Mobile.Pages;

public record ManufacturerRow(Guid Id, string Name, string CountText);
