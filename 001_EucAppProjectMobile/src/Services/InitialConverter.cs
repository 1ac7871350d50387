/*
 * Binding converter that gives the upper-cased first non-blank character of a string, or "?" for
 * null, non-string or blank input; it works one way only.
 */
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Services;

public class InitialConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string str && !string.IsNullOrWhiteSpace(str))
            return str.Trim().Substring(0, 1).ToUpper();
        return "?";
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
