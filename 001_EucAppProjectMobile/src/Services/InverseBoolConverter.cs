using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Конвертер inverse: инвертирует bool; для не-bool Convert даёт true, ConvertBack — false.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Non-bool input, including null, converts to true, so an unset binding counts as an inverted
    /// false.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : true;

    /// <summary>
    /// ConvertBack maps non-bool input to false, the opposite of Convert's fallback.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : false;
}
