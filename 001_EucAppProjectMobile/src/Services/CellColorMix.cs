namespace EucAppProject.Mobile.Services;

/// <summary>
/// One cell's number and voltage, as held in the Cells list of BmsPackSnapshot.
/// </summary>
public readonly record struct BmsCellReading(int Number, double Volts);

/// <summary>Веса смеси цветов для окраски ячеек.</summary>
public readonly record struct CellColorMix(float RedWeight, float GreenWeight, float BlueWeight, float NormOffset);

/// <summary>Снимок одного пакета BMS: ячейки, температуры, напряжение, ток и время обновления.</summary>
public sealed record BmsPackSnapshot(
    int PackNumber,
    IReadOnlyList<BmsCellReading> Cells,
    double[] TempsC,
    double? PackVolts,
    double? PackAmps,
    DateTime UpdatedUtc);
