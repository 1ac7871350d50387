namespace EucAppProject.Shared;

/// <summary>
/// Supervisor push notification toggles (Support / Requests / Hidden).
/// </summary>
public record SupervisorPushPrefs(bool Support, bool Requests, bool Hidden, bool CanChange = true);
