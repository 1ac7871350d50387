namespace EucAppProject.Mobile.Services;

/// <summary>Ретрай по исходам: нет связи, 401/403/404/408/429, 5xx и 400 с неизвестной
/// дисциплиной - да; прочие 4xx - нет.</summary>
public static class DragRetry
{
    /// <summary>
    /// Matched ordinally as a substring of the error text, so the server wording must contain this
    /// exact Russian phrase.
    /// </summary>
    public const string UnknownDiscipline = "неизвестная дисциплина";
    /// <summary>
    /// Only a 400 whose error names an unknown discipline is retried; other 4xx besides
    /// 401/403/404/408/429 are final.
    /// </summary>
    public static bool Should(bool noNetwork, int status, string? error = null) =>
        noNetwork || status is 401 or 403 or 404 or 408 or 429 ||
        status >= 500 ||
        (status == 400 && error != null && error.Contains(UnknownDiscipline, StringComparison.Ordinal));
}
