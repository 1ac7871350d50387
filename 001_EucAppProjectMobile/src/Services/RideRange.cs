namespace EucAppProject.Mobile.Services;

/// <summary>Запас хода для шкалы: LKm — весь путь, lKm — путь участка,
/// LeftKm — оценка остатка (null — оценки нет).</summary>
public readonly record struct RideRange(double LKm, double lKm, double? LeftKm)
{
    /// <summary>Доля пути участка в сумме с остатком; без оценки — 0.</summary>
    public double LightFraction
    {
        get
        {
            // An estimate with a combined total below a metre gives 0, which avoids division by
            // zero or near-zero.
            if (LeftKm is not double left || !(lKm + left > 0.001)) return 0;
            // Example: 3 km of segment with 9 km left gives 0.25.
            return Math.Clamp(lKm / (lKm + left), 0, 1);
        }
    }

    /// <summary>Из метров: <paramref name="baseMeters"/> и
    /// <paramref name="segmentMeters"/> (отрицательные — как ноль); остаток —
    /// только при <paramref name="hasEstimate"/>, не меньше нуля.</summary>
    public static RideRange From(long baseMeters, long segmentMeters,
        bool hasEstimate, double remainingKm) =>
        new((Math.Max(0, baseMeters) + Math.Max(0, segmentMeters)) / 1000.0,
            Math.Max(0, segmentMeters) / 1000.0,
            hasEstimate ? Math.Max(0, remainingKm) : null);
}

/// <summary>Раскладка полос запаса по ширине.</summary>
public static class RideBarsLayout
{
    public const float Side = 70;
    public const float MaxBarW = 420;

    /// <summary>Полоса по центру между <paramref name="rectLeft"/> и
    /// <paramref name="rectRight"/>: отступ <see cref="Side"/> с каждой стороны,
    /// ширина не больше <see cref="MaxBarW"/>, полуширина не меньше 5.</summary>
    public static (float Left, float Right) Bars(float rectLeft, float rectRight)
    {
        float center = (rectLeft + rectRight) / 2;
        // Example: width 1000 gives min(430, 210) = 210; width 100 gives −20, raised to 5, so the
        // bar can spill past a narrow rectangle.
        float halfW = Math.Max(5, Math.Min((rectRight - rectLeft) / 2 - Side, MaxBarW / 2));
        return (center - halfW, center + halfW);
    }
}
