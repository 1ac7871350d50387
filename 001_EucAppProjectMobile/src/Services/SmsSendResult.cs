namespace EucAppProject.Mobile.Services;

/// <summary>
/// Результат sendSms-канала: false+Error — обычный результат, а НЕ исключение.
/// </summary>
public readonly record struct SmsSendResult(string Phone, bool Queued, string Error)
{
    /// <summary>
    /// Success carries a null Error, so callers test Queued rather than Error.
    /// </summary>
    public static SmsSendResult Ok(string phone) => new(phone, true, null);
    public static SmsSendResult Fail(string phone, string error) => new(phone, false, error);
}
