namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сравнение адреса якоря пресета с рабочим адресом без учёта регистра и крайних пробелов.
/// </summary>
public static class PresetWheelKey
{
    public static string Of(string? address) => (address ?? "").Trim().ToUpperInvariant();
    /// <summary>
    /// Two empty or whitespace-only addresses never match each other.
    /// </summary>
    public static bool Same(string? a, string? b) { string A = Of(a), B = Of(b); return A.Length > 0 && A == B; }
}
