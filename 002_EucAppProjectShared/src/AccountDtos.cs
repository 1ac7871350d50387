/*
 * Immutable records carry request and response data for registration, email verification, code
 * resend, password change and reset, and the current-user profile, with no logic of their own.
 */
namespace EucAppProject.Shared;

public record ChangePasswordRequest(string OldPassword, string NewPassword);

/// <summary>
/// Lang is optional, so callers may omit it and it becomes null.
/// </summary>
public record RegisterEmailRequest(string Email, string Password, string DisplayName, string Gender, string? Lang = null);
public record RegisterEmailResponse(Guid UserId, string Email, bool EmailSent);

public record VerifyEmailRequest(Guid UserId, string Code);
public record ResendCodeRequest(Guid UserId);

public record ForgotPasswordRequest(string Email);
public record ResetPasswordRequest(string Email, string Code, string NewPassword);

public record MeResponse(
    Guid Id,
    string Nickname,
    bool IsAnonymous,
    Guid? HomeNodeId,
    string? HomeRegionPath,
    string? WheelModel);
