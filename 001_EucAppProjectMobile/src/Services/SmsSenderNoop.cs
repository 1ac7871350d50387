namespace EucAppProject.Mobile.Services;

/// <summary>Запасная отправка: там, где SMS нет. В платформенный код не лезет.</summary>
public sealed class SmsSenderNoop : ISmsSender
{
    /// <summary>
    /// Every flag is false, so callers see SMS as unavailable and never get as far as sending.
    /// </summary>
    public bool IsSupported => false;

    public bool HasPermission => false;

    public bool HasCellularSignal => false;

    public IReadOnlyList<string> DeliveryLog => [];

    public Task<bool> RequestPermissionAsync() => Task.FromResult(false);

    /// <summary>
    /// Sending never throws here; it returns a failed result carrying the phone number and an
    /// unsupported message.
    /// </summary>
    public Task<SmsSendResult> SendAsync(string phone, string text)
        => Task.FromResult(SmsSendResult.Fail(phone, L.T("w8d.sms.unsupported")));
}
