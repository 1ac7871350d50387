namespace EucAppProject.Shared;

/// <summary>Пороговые значения оценок <see cref="DragTestEvaluator"/>. Default — промышленные
/// эталоны.</summary>
public sealed record DragThresholds(
    double MinGpsHz = 5.0,
    double MaxGpsDupShare = 0.2,
    double MaxSlopePct = 1.0,
    double MaxStartAccM = 5.0,
    double MaxRunAccM = 10.0,
    double MaxWheelSpreadPct = 8.0,
    double MaxGpsGapSec = 0.6,
    double MaxWheelGapSec = 1.5,
    double MinWheelHz = 5.0,
    double MaxWheelTimeGapSec = 0.5,
    double MaxGpsCheckPct = 3.0,
    double MaxCalibAgeDays = 30.0,
    double MinGpsCheckPct = 1.5,
    double MinDragyHz = 8.0,
    double MaxSlopeMarginPct = 1.0)
{
    /// <summary>Промышленный эталон — значения по умолчанию.</summary>
    public static readonly DragThresholds Default = new();
}
