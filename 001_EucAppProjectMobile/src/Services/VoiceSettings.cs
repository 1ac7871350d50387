using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>Настройки голоса приложения: кнопка звука на Главной, громкость фраз, что делать с уже
/// играющим звуком и выбранный движок синтеза. Хранятся в Preferences.</summary>
public static class VoiceSettings
{
    public const string KeyMuted = "voice_muted", KeyEngine = "voice_engine";

    /// <summary>Звук выключен кнопкой на Главной: обычные фразы молчат, срочные говорят.</summary>
    public static bool Muted
    {
        get { try { return Preferences.Get(KeyMuted, false); } catch { return false; } }
        set { try { Preferences.Set(KeyMuted, value); } catch { } }
    }

    /// <summary>Громкость фраз, проценты, в пределах <see cref="VoiceAudioRule.Percent"/>.</summary>
    public static int VolumePercent
    {
        get { try { return VoiceAudioRule.Percent(Preferences.Get(VoiceAudioRule.KeyVolume, VoiceAudioRule.DefPercent)); } catch { return VoiceAudioRule.DefPercent; } }
        set { try { Preferences.Set(VoiceAudioRule.KeyVolume, VoiceAudioRule.Percent(value)); } catch { } }
    }

    /// <summary>Что делать со звуком, который уже играет, пока говорит голос.</summary>
    public static VoiceDuck Duck
    {
        get { try { return VoiceAudioRule.FromKey(Preferences.Get(VoiceAudioRule.KeyDuck, "off")); } catch { return VoiceDuck.Off; } }
        set { try { Preferences.Set(VoiceAudioRule.KeyDuck, VoiceAudioRule.KeyOf(value)); } catch { } }
    }

    /// <summary>Пакет движка синтеза; пусто — системный.</summary>
    public static string Engine
    {
        get { try { return Preferences.Get(KeyEngine, ""); } catch { return ""; } }
        set { try { Preferences.Set(KeyEngine, value ?? ""); } catch { } }
    }
}

/// <summary>Режим «звук не трогать» под именем, которым его читает страница настроек.</summary>
public static class VoiceDuckMode
{
    public const VoiceDuck None = VoiceDuck.Off;
}
