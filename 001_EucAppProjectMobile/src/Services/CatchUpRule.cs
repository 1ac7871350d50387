namespace EucAppProject.Mobile.Services;

/// <summary>
/// Catch-up 동기화에서 404(결과없음)가 이어지는 라이딩을 포기하는 규칙 —
/// (1) 404가 3회 연속이고 첫 404가 24시간 이상 전이면 이 라이딩은 포기.
/// (2) 404가 아닌 실패는 카운터를 건드리지 않음.
/// (3) 어느 성공이든 카운터 리셋.
/// </summary>
public static class CatchUpRule
{
    /// <summary>
    /// Giving up needs both this count and the 24-hour span, so three quick 404s in a row are not
    /// enough.
    /// </summary>
    public const int GiveUpAfterNotFound = 3;
    public const double MinSpanHours = 24;

    /// <summary>
    /// Only the exact text "HTTP 404", after trimming, counts; any other wording is treated as a
    /// failure other than 404.
    /// </summary>
    public static bool IsNotFound(string? failure) =>
        string.Equals(failure?.Trim(), "HTTP 404", StringComparison.Ordinal);

    /// <summary>next 연속 '결과없음(404)' 카운터 — 성공이면 0, 실패면 404일 때만 +1.</summary>
    public static int NextCount(int count, string? failure) =>
        failure == null ? 0 : IsNotFound(failure) ? count + 1 : count;

    /// <summary>이 라이딩을 포기할 것인가 — 카운터 3 + 첫 관측이 24시간 이상 전.</summary>
    public static bool GiveUp(int notFoundCount, DateTime firstNotFoundUtc, DateTime nowUtc) =>
        notFoundCount >= GiveUpAfterNotFound
        && firstNotFoundUtc != default
        && (nowUtc - firstNotFoundUtc).TotalHours >= MinSpanHours;

    /// <summary>다음 라운드의 '처음 관측' — 404가 이어지는 한 유지, 리셋되면 다음 404가 새로 시작.</summary>
    public static DateTime NextFirst(int newCount, DateTime firstUtc, DateTime nowUtc) =>
        newCount > 0 ? (firstUtc == default ? nowUtc : firstUtc) : default;

    /// <summary>저장 키 — generation과 라이딩마다 하나.</summary>
    public static string Key(int generation, Guid rideId) =>
        "catchup_nf_" + generation.ToString(System.Globalization.CultureInfo.InvariantCulture) + "_" + rideId.ToString("N");
}
