using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Services;

/// <summary>true when the bound value is set (the "NotNull" resource: a row part shows only when its value exists).</summary>
public class NotNullConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value != null;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
