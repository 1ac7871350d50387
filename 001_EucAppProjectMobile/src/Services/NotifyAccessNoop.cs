/*
 * Implements INotifyAccess without platform support: each query returns false or zero, each action
 * does nothing, and Changed never fires.
 */
namespace EucAppProject.Mobile.Services;

public sealed class NotifyAccessNoop : INotifyAccess
{
    public bool IsSupported => false;
    public bool IsGranted() => false;
    public bool IsListenerConnected => false;
    public bool ListenerGaveUp => false;
    public bool HasAutostart => false;
    /// <summary>
    /// The empty add and remove accessors discard subscribers, so no handler is ever stored or
    /// invoked.
    /// </summary>
    public event System.Action? Changed { add { } remove { } }
    public void OpenAccessSettings() { }
    public void OpenAppDetails() { }
    public int ApiLevel => 0;
}
