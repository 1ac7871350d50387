/*
 * Immutable label and value row; the divider shows unless ShowDivider is false.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;

namespace EucAppProject.Mobile.Pages;

public record WheelSpecRow(string Label, string ValueText, bool ShowDivider = true);
