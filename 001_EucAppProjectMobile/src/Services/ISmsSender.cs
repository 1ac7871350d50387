/*
 * Describes phone SMS sending: callers can check support, permission and cellular signal, request
 * permission, send text to a number and read the delivery log.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Отправка SMS телефоном. Где SMS нет — SmsSenderNoop.</summary>
public interface ISmsSender
{
    bool IsSupported { get; }
    bool HasPermission { get; }
    bool HasCellularSignal { get; }
    IReadOnlyList<string> DeliveryLog { get; }
    Task<bool> RequestPermissionAsync();
    Task<SmsSendResult> SendAsync(string phone, string text);
}
