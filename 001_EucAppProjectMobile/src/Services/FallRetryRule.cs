namespace EucAppProject.Mobile.Services;

/// <summary>
/// Паузы перед повторной отправкой по не дошедшим адресатам.
/// </summary>
public static class FallRetryRule {
    /// <summary>Ожидание перед повтором №N, сразу после попытки №N−1.</summary>
    public static readonly int[] DelaysSec = { 15, 30, 60, 120, 240 };

    /// <summary>
    /// Attempts are numbered from 1. For attempt 0 or attempt 6 and above the result is null,
    /// meaning no further retry.
    /// </summary>
    public static int? DelayBefore(int attempt) =>
        attempt >= 1 && attempt <= DelaysSec.Length ? DelaysSec[attempt - 1] : null;

    public static int TotalSec => DelaysSec.Sum();
    /// <summary>
    /// 15+30+60+120+240 = 465 s, which gives (465+30)/60 = 8 minutes.
    /// </summary>
    public static int TotalMin => (TotalSec + 30) / 60;   // округление до ближайшей минуты

    /// <summary>Строка для журнала — две формы, не составная фраза.</summary>
    public static string Line(int attempt, int sent, int left)
        => left == 0
            ? $"повтор {attempt}: дошло {sent}, не дошедших не осталось"
            : $"повтор {attempt}: дошло {sent}, осталось {left}";
}
