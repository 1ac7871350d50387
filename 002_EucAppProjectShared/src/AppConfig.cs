/*
 * Holds app settings, each nullable and set per property: the API base URL, minimum and latest
 * versions, a message, Android and Windows installer links, and the wheel model catalog.
 */
using System.Collections.Generic;

namespace EucAppProject.Shared;

public class AppConfig
{
	public string? ApiBaseUrl { get; set; }

	public string? MinSupportedVersion { get; set; }

	public string? LatestVersion { get; set; }

	public string? Message { get; set; }

	public string? AndroidApkUrl { get; set; }

	public string? WindowsMsiUrl { get; set; }

	/// <summary>Каталог моделей колёс.</summary>
	public List<WheelModelEntry>? WheelModels { get; set; }
}
