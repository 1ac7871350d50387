using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сводка одного пакета: напряжения ячеек и температурная группа.
/// </summary>
/// <param name="Cells">Только включённые ячейки пакета — их номера могут идти не подряд (1,2,4…).</param>
/// <param name="TempsC">Только действительные датчики; если пуст — TempMin/Avg/Max = null.</param>
public sealed record BatteryPackSummary(
    int PackNumber,
    IReadOnlyList<BmsCellReading> Cells,
    double MinV,
    double AvgV,
    double MaxV,
    double DeltaMv,
    int MinCellNumber,
    int MaxCellNumber,
    double? PackVolts,
    double? PackAmps,
    double[] TempsC,
    double? TempMinC,
    double? TempAvgC,
    double? TempMaxC);
