namespace EucAppProject.Mobile.Services;

/// <summary>
/// Тексты предупреждений о голосе: одна таблица для всех экранов, чтобы везде показывались
/// одни и те же слова. Чистая, чтобы проверять её автотестом без платформы.
/// </summary>
public static class VoiceProblemText
{
    public static string TitleOk => L.T("vbind.title_ok");

    public static string TitleProblem => L.T("vbind.title_problem");

    /// <summary>Текст верхнего предупреждения: нет доступа, слежение выключено или попытки исчерпаны;
    /// null — предупреждать не о чем.</summary>
    public static string? Shade(bool access, bool watchEnabled, bool gaveUp, bool xiaomi) =>
        !access ? L.T("vbind.shade_no_access") :
        !watchEnabled ? L.T("vbind.shade_watch_off") :
        gaveUp ? (xiaomi ? L.T("vbind.shade_gaveup_xiaomi") : L.T("vbind.shade_gaveup")) : null;

    public static string RowNoAccess => L.T("vbind.row_no_access");

    public static string RowWatchOff => L.T("vbind.row_watch_off");

    public static string RowGaveUp => L.T("vbind.row_gave_up");

    /// <summary>Строка для случая, когда доступ есть, а голос не говорит.</summary>
    public static string RowNoVoice => L.T("vbind.row_no_voice");

    public static string Row(bool supported, bool watchEnabled, bool voiceEnabled, bool granted, bool gaveUp, bool noVoice = false)
    {
        // Null means no row; the null! keeps the non-nullable signature, so callers must test for
        // null.
        if (!supported || !voiceEnabled) return null!;
        if (!granted) return RowNoAccess;
        if (!watchEnabled) return RowWatchOff;
        if (gaveUp) return RowGaveUp;
        if (noVoice) return RowNoVoice;
        return null!;
    }

    /// <summary>Цветной кружок состояния голоса: зелёный — всё в порядке, красный — нет доступа или голос молчит,
    /// жёлтый — прочие помехи, без кружка — голос не поддерживается или выключен.</summary>
    public static VoiceDot Dot(bool supported, bool watchEnabled, bool voiceEnabled, bool granted, bool gaveUp, bool noVoice, bool engineReady = true)
    {
        var row = Row(supported, watchEnabled, voiceEnabled, granted, gaveUp, noVoice);
        // No row and a ready engine give green; an engine that is not ready gives no dot, not
        // yellow.
        if (row is null) return supported && voiceEnabled && engineReady ? VoiceDot.Green : VoiceDot.None;
        // The colour is picked by comparing strings with the localized row texts, so Row and the
        // properties must return the same text.
        return row == RowNoAccess || row == RowNoVoice ? VoiceDot.Red : VoiceDot.Yellow;
    }

    public static string DotColor(VoiceDot d) => d switch
    {
        VoiceDot.Green => "#34D399",
        VoiceDot.Yellow => "#FBBF24",
        VoiceDot.Red => "#F87171",
        _ => "#00000000"               // прозрачно
    };

    public static string DotHint(VoiceDot d) => d switch
    {
        VoiceDot.Green => L.T("vbind.dot_green"),
        VoiceDot.Yellow => L.T("vbind.dot_yellow"),
        VoiceDot.Red => L.T("vbind.dot_red"),
        _ => ""
    };

    /// <summary>Фраза вслух, когда движок голоса не говорит.</summary>
    public static string SayNoVoice => L.T("vbind.say_no_voice");

    /// <summary>Фраза вслух при включении голоса; null — сказать нечего.</summary>
    public static string? SayOnEnable(bool supported, bool granted, bool gaveUp, bool noVoice = false)
    {
        // voiceEnabled is not checked here; it applies at the moment voice is switched on.
        if (!supported) return null;
        if (!granted) return L.T("vbind.say_no_access");
        if (gaveUp) return L.T("vbind.say_gave_up");
        if (noVoice) return SayNoVoice;
        return null;
    }

    /// <summary>Заголовок и текст предупреждения для случая «доступ есть, но голос молчит».</summary>
    public static string TitleNoVoice => L.T("vbind.title_no_voice");

    public static string ShadeNoVoice => L.T("vbind.shade_no_voice");

    /// <summary>Кнопка «Тест» и подсказки к ней.</summary>
    public static string TtsButton => L.T("vbind.tts_button");

    public static string PageVoiceDown => L.T("vbind.page_voice_down");

    public static string PageNoVoice(string testButton) => L.F("vbind.page_no_voice", testButton);

    public static string Access(bool granted, bool watchEnabled, bool connected, bool gaveUp, bool xiaomi) =>
        !granted ? L.T("vbind.access_no_grant") :
        connected ? L.T("vbind.access_connected") :
        !watchEnabled ? L.T("vbind.access_watch_off") :
        gaveUp ? (xiaomi ? L.T("vbind.access_gaveup_xiaomi") : L.T("vbind.access_gaveup")) :
        L.T("vbind.access_connecting");
}
