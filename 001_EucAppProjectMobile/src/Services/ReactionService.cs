/*
 * Removes a phone notification by key; the no-op version always reports failure.
 */
namespace EucAppProject.Mobile.Services;

public interface INotifyActions
{
    /// <summary>Убрать уведомление с телефона.</summary>
    bool Dismiss(string postKey);
}

public sealed class NotifyActionsNoop : INotifyActions
{
    public bool Dismiss(string postKey) => false;
}
