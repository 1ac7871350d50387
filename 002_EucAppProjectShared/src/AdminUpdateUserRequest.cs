/*
 * Carries an admin's edit of a user; each field defaults to null and may be omitted.
 */
using System.Collections.Generic;

namespace EucAppProject.Shared;

public record AdminUpdateUserRequest(
    string? DisplayName = null,
    string? Email = null,
    string? Role = null,
    string? Status = null,
    string? NewPassword = null,
    List<string>? Categories = null
);
