/*
 * Fixed build identity: project version, build tag and app name as read-only static strings.
 */
namespace EucAppProject.Shared;

/// <summary>Build information.</summary>
public static class AppInfo
{
	public static readonly string ProjectVersion = "2.1.4";

	public static readonly string BuildTag = "red-clan";

	public static readonly string AppName = "EUC Community";
}
