using System;
using System.Collections.Generic;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Чистая логика экрана «Батарея» без MAUI: цвет ячейки, заливка, активный пакет,
/// перевод дельты температуры. Всё детерминированно.
/// </summary>
public static class BatteryViewRule
{
    /// <summary>
    /// Дельта, ниже которой пакет считается плоским: все ячейки получают нейтральный цвет.
    /// </summary>
    public const double FlatDeltaV = 0.0005;

    /// <summary>
    /// Цвет ячейки относительно среднего: выше среднего — доля до максимума, ниже — доля до минимума.
    /// Плоский пакет или NaN — нейтральный цвет.
    /// </summary>
    public static CellColorMix CellColor(double volts, double minV, double avgV, double maxV)
    {
        // A spread under 0.5 mV counts as flat, so tiny noise does not paint cells red or green.
        if (double.IsNaN(volts) || maxV - minV < FlatDeltaV) return Neutral;

        if (volts >= avgV)
        {
            double maxR = maxV - avgV;                       // half-range high
            // Scales toward the top, e.g. avg 3.90, max 4.00 and 3.95 V give ratio 0.5; a
            // near-zero half-range gives 0.
            float ratio = maxR > 1e-6 ? (float)Math.Clamp((volts - avgV) / maxR, 0, 1) : 0f; // 0..1
            return new CellColorMix(0f, 1f - ratio, ratio, ratio);
        }
        else
        {
            double minR = avgV - minV;                       // half-range low
            float excess = minR > 1e-6 ? (float)Math.Clamp((avgV - volts) / minR, 0, 1) : 0f;
            // Below average the last component is negative, so it runs from 0 down to -1 against
            // the 0..1 range above.
            return new CellColorMix(excess, 1f - excess, 0f, -excess);
        }
    }

    /// <summary>Заливка столбца: (V-3.0)/(4.2-3.0) ∈ [0,1].</summary>
    public static double CellFillFraction(double volts)
        => Math.Clamp((volts - 3.0) / 1.2, 0.0, 1.0);

    /// <summary>
    /// Дельта температур в выбранных единицах: разность переводится в °F множителем 9/5,
    /// без смещения нуля шкалы (+32).
    /// </summary>
    public static double TempDeltaToUser(double deltaC, UnitSystem units)
        => units == UnitSystem.Us ? deltaC * 9.0 / 5.0 : deltaC;

    /// <summary>
    /// Активный пакет из двух: остаётся текущий, если у него есть ячейки; иначе первый с данными.
    /// </summary>
    public static int PickActivePack(int currentPack, bool pack1HasCells, bool pack2HasCells)
    {
        // When both packs have cells the current choice stays only if it is 2; any other value
        // falls back to 1.
        if (pack1HasCells && pack2HasCells) return currentPack == 2 ? 2 : 1;
        if (pack1HasCells) return 1;
        if (pack2HasCells) return 2;
        // With no cells anywhere pack 1 is still returned, so the screen always has a pack to
        // show.
        return 1;
    }

    /// <summary>Свёртка состояния для отрисовки; null — пакета нет или в нём нет ячеек.</summary>
    public static BatteryPackSummary? BuildSummary(BmsPackState pack)
    {
        if (pack is null) return null;
        return Summarize(pack.GetSnapshot());
    }

    /// <summary>Свёртка снимка пакета; null — снимка нет или в нём нет ячеек.</summary>
    public static BatteryPackSummary? Summarize(BmsPackSnapshot snap)
    {
        if (snap is null) return null;

        IReadOnlyList<BmsCellReading> cells = snap.Cells;
        // An empty cell list gives null rather than a summary with MaxValue minima.
        if (cells.Count == 0) return null;

        double minV = double.MaxValue, maxV = double.MinValue, sum = 0;
        int minNumber = 0, maxNumber = 0;
        foreach (BmsCellReading c in cells)
        {
            sum += c.Volts;
            // Strict comparisons keep the first cell on ties, so the lowest-numbered cell wins the
            // min and max labels.
            if (c.Volts < minV) { minV = c.Volts; minNumber = c.Number; }
            if (c.Volts > maxV) { maxV = c.Volts; maxNumber = c.Number; }
        }
        double avgV = sum / cells.Count;

        double[] temps = snap.TempsC;
        double? tMin = null, tAvg = null, tMax = null;
        // With no valid sensors all three temperature fields stay null instead of showing a false
        // zero.
        if (temps.Length > 0)
        {
            double tSum = 0;
            double tLo = double.MaxValue, tHi = double.MinValue;
            foreach (double t in temps)
            {
                tSum += t;
                if (t < tLo) tLo = t;
                if (t > tHi) tHi = t;
            }
            tMin = tLo; tMax = tHi;
            tAvg = tSum / temps.Length;
        }

        return new BatteryPackSummary(
            PackNumber: snap.PackNumber,
            Cells: cells,
            MinV: minV,
            AvgV: avgV,
            MaxV: maxV,
            DeltaMv: (maxV - minV) * 1000.0,
            MinCellNumber: minNumber,
            MaxCellNumber: maxNumber,
            PackVolts: snap.PackVolts,
            PackAmps: snap.PackAmps,
            TempsC: temps,
            TempMinC: tMin,
            TempAvgC: tAvg,
            TempMaxC: tMax);
    }

    /// <summary>Нейтральный цвет ячейки: одинаков, когда пакет плоский.</summary>
    public static readonly CellColorMix Neutral = new CellColorMix(0f, 1f, 0f, 0f);
}
