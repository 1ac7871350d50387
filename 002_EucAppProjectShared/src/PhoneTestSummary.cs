namespace EucAppProject.Shared;

/// <summary>Сводка телефонного теста — готовые числа.</summary>
public sealed record PhoneTestSummary(
    string PhoneModel,
    string Android,
    double GpsHz,
    double GpsDupShare,
    double GpsAccM,
    double AccHz,
    double AccNoiseMs2,
    bool HasAccel,
    bool HasRotation,
    bool HasBaro,
    double BaroNoiseM,
    double WheelSpreadPct,
    bool ClockOk);
