namespace EucAppProject.Shared;

/// <summary>Сверка колеса с GPS в треке захвата: число замеров и совпадений, максимумы скорости колеса и GPS, расход и протокол.</summary>
public record CaptureWheelProof(int Samples, int Agree, double MaxWheelKmh, double MaxGpsKmh, double WhPerKm, string Protocol);
