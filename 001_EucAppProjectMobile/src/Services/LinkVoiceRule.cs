namespace EucAppProject.Mobile.Services;

/// <summary>
/// Нужно ли озвучивать обрыв связи с колесом (голос) — отдельное решение от баннера «связь потеряна».
/// </summary>
public static class LinkVoiceRule
{
    /// <summary>Окно «едем сейчас»: был в движении не дальше, чем столько минут назад.</summary>
    public const int MovedWithinMin = 10;
    /// <summary>Скорость ниже этой считается стоянкой.</summary>
    public const double StandKmh = 3;

    /// <summary>true — озвучить обрыв. lastMovingUtc — последняя точка с движением; nowUtc — текущее время (UTC).</summary>
    public static bool Speak(DateTime lastMovingUtc, DateTime nowUtc) =>
        lastMovingUtc != default && (nowUtc - lastMovingUtc).TotalMinutes <= MovedWithinMin;

    /// <summary>Фразы обрыва: обычная и «колесо далеко» (<see cref="AwayPhrase"/>).</summary>
    public static string LostPhrase => L.T("voice.reconn.lost");
    public static string AwayPhrase => L.T("voice.reconn.lost_away");

    /// <summary>Фраза обрыва: на стоянке при угасшем сигнале — «колесо далеко», иначе обычная.</summary>
    public static string Phrase(double speedKmh, bool signalFaded) =>
        Math.Abs(speedKmh) < StandKmh & signalFaded ? AwayPhrase : LostPhrase;
}
