using System.Globalization;

namespace EucAppProject.Mobile.Services;

/// <summary>Builds the full avatar URL for ImageSource.FromUri; absolute URLs pass through,
/// relative paths go under the API root. Empty input gives no image.</summary>
public class AvatarUrlConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path)) return null;
        // The check is case-sensitive; any other string, including a scheme in capitals, is
        // treated as a relative path.
        var url = path.StartsWith("http://") || path.StartsWith("https://")
            ? path
            : ApiClient.BaseRoot.TrimEnd('/') + "/api/" + path.TrimStart('/');
        // new Uri throws on a string that does not form an absolute URI.
        return Microsoft.Maui.Controls.ImageSource.FromUri(new Uri(url));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
