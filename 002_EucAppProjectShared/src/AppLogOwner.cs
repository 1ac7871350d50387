using System;

namespace EucAppProject.Shared;

/// <summary>Contract for the X-Log-Owner header.</summary>
public static class AppLogOwner
{
	/// <summary>Header name.</summary>
	public const string Header = "X-Log-Owner";

	/// <summary>"none" — anonymous traffic.</summary>
	public const string None = "none";

	/// <summary>
	/// Leading and trailing spaces and letter case are ignored, so " NONE " counts as anonymous;
	/// null gives false.
	/// </summary>
	public static bool IsNone(string? headerValue)
	{
		return string.Equals(headerValue?.Trim(), None, StringComparison.OrdinalIgnoreCase);
	}
}
