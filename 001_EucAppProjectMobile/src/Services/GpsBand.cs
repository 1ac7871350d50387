using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Полоса скорости поездки: сколько секунд колесо ехало от LoKmh и медианное отношение
/// скорости GPS к скорости колеса в ней.
/// </summary>
public sealed class GpsBand
{
    [JsonPropertyName("lo")] public int LoKmh { get; set; }
    [JsonPropertyName("sec")] public int Seconds { get; set; }
    [JsonPropertyName("ratio")] public double Ratio { get; set; }
}
