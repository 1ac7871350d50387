using System.Text.Json.Serialization;

namespace EucAppProject.Shared;

/// <summary>
/// Одна ручная метка GPS-путешествия: координаты, время и необязательные
/// поля колеса (в JSON — wm/wt, пропускаются, если не заданы).
/// </summary>
public record CapturePointDto(
    double    Lat,
    double    Lon,
    DateTime  Ts,
    [property: JsonPropertyName("wm")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double?   WheelM   = null,
    [property: JsonPropertyName("wt")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int?      WheelTag = null);
