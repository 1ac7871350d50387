/*
 * Data shape of a ride digest as JSON, with short snake_case keys set by JsonPropertyName. Every
 * member except Version and Stops uses WhenWritingNull, so a field left null is omitted from the
 * output rather than written as null. A reader therefore sees a missing key, not a null value.
 */
using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Короткая сводка поездки для сервера и сравнения поездок: корзины, перцентили и поминутные ряды.
/// Поле, которое журнал не мог дать, отсутствует, а причина лежит в Why.
/// </summary>
public sealed class RideDigest
{
    [JsonPropertyName("v")] public int Version { get; set; }
    [JsonPropertyName("stops")] public int Stops { get; set; }

    /// <summary>
    /// Integer counts per bin for each channel; the number of bins and their edges come from
    /// whatever fills the digest, not from this class.
    /// </summary>
    [JsonPropertyName("kmh_bins"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? KmhBins { get; set; }
    [JsonPropertyName("pwm_bins"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? PwmBins { get; set; }
    [JsonPropertyName("a_bins"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? AmpBins { get; set; }
    [JsonPropertyName("temp_bins"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int>? TempBins { get; set; }

    /// <summary>
    /// Median (p50) and 95th-percentile values; a null one is dropped from the JSON, and Why can
    /// carry the reason under that field's key.
    /// </summary>
    [JsonPropertyName("kmh_p50"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? KmhP50 { get; set; }
    [JsonPropertyName("kmh_p95"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? KmhP95 { get; set; }
    [JsonPropertyName("pwm_p50"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? PwmP50 { get; set; }
    [JsonPropertyName("pwm_p95"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? PwmP95 { get; set; }
    [JsonPropertyName("a_p50"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? AmpP50 { get; set; }
    [JsonPropertyName("a_p95"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? AmpP95 { get; set; }

    /// <summary>
    /// Per-minute series. The property-level ignore covers only a null list, so null entries inside
    /// a list are still written as JSON null and keep each minute at its index.
    /// </summary>
    [JsonPropertyName("min_kmh"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double?>? MinKmh { get; set; }
    [JsonPropertyName("min_pwm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double?>? MinPwm { get; set; }
    [JsonPropertyName("min_a"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double?>? MinAmp { get; set; }
    [JsonPropertyName("min_v"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double?>? MinVolt { get; set; }
    [JsonPropertyName("min_temp"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double?>? MinTemp { get; set; }

    /// <summary>Почему поле отсутствует: ключ поля → причина (no_pwm, no_a, no_temp, v_guess, short).</summary>
    [JsonPropertyName("why"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, string>? Why { get; set; }
}
