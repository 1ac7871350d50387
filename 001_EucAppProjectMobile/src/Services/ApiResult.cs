namespace EucAppProject.Mobile.Services;

/// <summary>
/// Исход вызова к API: либо значение, либо понятная причина отказа.
/// NoNetwork=true - трубы нет (таймаут, сбой связи); Status - HTTP-код.
/// </summary>
public record ApiResult<T>(T? Value, string? Error, bool NoNetwork, int Status = 0)
{
    /// <summary>
    /// A server error text counts as failure even with no network fault; a 200 with Error set is
    /// not Ok.
    /// </summary>
    public bool Ok => Error == null && !NoNetwork;

    /// <summary>
    /// Retry can be true while Ok is false or true; callers should check Ok first.
    /// </summary>
    public bool Retry => DragRetry.Should(NoNetwork, Status, Error);
}
