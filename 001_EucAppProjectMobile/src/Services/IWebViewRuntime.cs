namespace EucAppProject.Mobile.Services;

/// <summary>
/// Движок WebView, в котором рисуется карта: есть ли он, какой версии, поставить при отсутствии.
/// Нужен только на Windows (WebView2); прочие платформы регистрируют <see cref="WebViewRuntimeNoop"/>.
/// </summary>
public interface IWebViewRuntime
{
    /// <summary>false — шаг проверки движка на этой платформе не нужен.</summary>
    bool IsRelevant { get; }
    bool IsAvailable();
    string InstalledVersion();
    Task<bool> DownloadAndInstallAsync(IProgress<double>? progress = null);
}
