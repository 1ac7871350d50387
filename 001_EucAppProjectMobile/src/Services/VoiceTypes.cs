using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>Что делать со звуком, который уже играет, пока говорит голос: не трогать,
/// приглушить или поставить на паузу.</summary>
public enum VoiceDuck { Off, Duck, Pause }

/// <summary>Ступень попытки произнести фразу: выбранный движок, системный, запасной.</summary>
public enum VoiceStep { Selected, System, Fallback }

/// <summary>Состояние движка синтеза полных сообщений.</summary>
public enum SpeechEngineState { Idle, Ready, Failed }

/// <summary>Цвет точки состояния озвучки сообщений.</summary>
public enum VoiceDot { None, Green, Yellow, Red }

/// <summary>Аудиофокус телефона на время фразы.</summary>
public interface IVoiceFocus
{
    bool IsSupported { get; }
    bool Held { get; }
    /// <summary>Взять фокус в режиме mode; false — фокус не дали.</summary>
    bool Request(VoiceDuck mode);
    void Release();
}

/// <summary>Движки синтеза речи, установленные на телефоне.</summary>
public interface IVoiceEngines
{
    IReadOnlyList<(string Pkg, string Label)> List();
    string DefaultPackage { get; }
}
