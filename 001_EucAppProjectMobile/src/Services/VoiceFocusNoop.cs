namespace EucAppProject.Mobile.Services;

/// <summary>Аудиофокус там, где платформа его не поддерживает: ничего не делает.</summary>
public sealed class VoiceFocusNoop : IVoiceFocus
{
    public bool IsSupported => false;

    public bool Held => false;

    /// <summary>
    /// Always reports that focus was not granted, so NeedFocus modes have no effect here.
    /// </summary>
    public bool Request(VoiceDuck mode) => false;

    public void Release() { }
}
