using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// XAML-расширение перевода: подставляет строку по ключу через <see cref="L.T"/>.
/// </summary>
[ContentProperty(nameof(Key))]
[AcceptEmptyServiceProvider]
public sealed class TExtension : IMarkupExtension<string>
{
    /// <summary>
    /// Defaults to empty so a bare markup use still yields a lookup rather than a null key.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>
    /// The string is resolved once, at load time; a later language change does not update it.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider) => L.T(Key);

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) =>
        ProvideValue(serviceProvider);
}
