namespace EucAppProject.Mobile.Services;

/// <summary>Non-Windows: WebView2 is Windows-only, so there is nothing to check or fetch —
/// the whole runtime step is one honest "not needed here", not a null branch everywhere.</summary>
public sealed class WebViewRuntimeNoop : IWebViewRuntime
{
    /// <summary>
    /// IsRelevant is false, so callers skip the runtime step entirely.
    /// </summary>
    public bool IsRelevant => false;
    public bool IsAvailable() => true;
    public string InstalledVersion() => "";
    /// <summary>
    /// False reports that nothing was installed; no progress is ever reported.
    /// </summary>
    public Task<bool> DownloadAndInstallAsync(IProgress<double>? progress = null) => Task.FromResult(false);
}
