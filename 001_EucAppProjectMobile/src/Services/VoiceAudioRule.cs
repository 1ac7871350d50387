namespace EucAppProject.Mobile.Services;

/// <summary>
/// Правило пути аудио: одна громкость для фраз речи и одна политика для звука,
/// который уже мог идти, — не трогать, приглушить или поставить на паузу.
/// </summary>
public static class VoiceAudioRule
{
    /// <summary>
    /// MaxPercent is not used; Volume and Percent cap at the literal 100 instead.
    /// </summary>
    public const int MinPercent = 10, MaxPercent = 100, DefPercent = 100;
    public const double HoldSec = 1.5;

    public static float Volume(int percent)
    {
        // Below 10% speech could become silent, so it is raised to 10%: 5 becomes 0.1f, 150
        // becomes 1.0f.
        if (percent < MinPercent) percent = MinPercent;
        if (percent > MaxPercent) percent = MaxPercent;
        return percent / 100f;
    }

    public static int Percent(int percent) => percent < MinPercent ? MinPercent : (percent > MaxPercent ? MaxPercent : percent);

    public const string KeyVolume = "voice_volume", KeyDuck = "voice_duck";

    public static string KeyOf(VoiceDuck m) => m switch
    {
        VoiceDuck.Duck => "duck",
        VoiceDuck.Pause => "pause",
        _ => "off"
    };

    /// <summary>
    /// Unknown, empty or null keys fall back to Off, so stored values that no longer match still
    /// load.
    /// </summary>
    public static VoiceDuck FromKey(string? key) => (key ?? "").Trim().ToLowerInvariant() switch
    {
        "duck" => VoiceDuck.Duck,
        "pause" => VoiceDuck.Pause,
        _ => VoiceDuck.Off
    };

    public static bool NeedFocus(VoiceDuck mode) => mode != VoiceDuck.Off;

    /// <summary>Отпускать, только если фраз в очереди нет и после прошлой прошло не меньше полутора секунд:
    /// на каждую короткую фразу фокус не дёргать.</summary>
    public static bool ShouldRelease(VoiceDuck mode, double secSinceLastPhrase, int queued) =>
        NeedFocus(mode) && queued <= 0 && secSinceLastPhrase >= HoldSec;

    public static string Human(VoiceDuck m) => m switch
    {
        VoiceDuck.Duck => L.T("vaudio.human_duck"),
        VoiceDuck.Pause => L.T("vaudio.human_pause"),
        _ => L.T("vaudio.human_off")
    };

    public static string Title(VoiceDuck m) => m switch
    {
        VoiceDuck.Duck => L.T("vaudio.title_duck"),
        VoiceDuck.Pause => L.T("vaudio.title_pause"),
        _ => L.T("vaudio.title_off")
    };

    public static readonly VoiceDuck[] All =
        { VoiceDuck.Off, VoiceDuck.Duck, VoiceDuck.Pause };
}
