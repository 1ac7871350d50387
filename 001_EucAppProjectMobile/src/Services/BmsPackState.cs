/*
 * Keeps the live readings of one battery pack: up to 48 cell voltages, 8 temperature slots, pack
 * volts and amps, and the last update time. All instance state is read and written under one lock,
 * so writers such as SetCell and SetTemp cannot interleave with readers. GetSnapshot builds the
 * filtered cell list and the valid temperatures under a single lock, for
 * BatteryViewRule.BuildSummary. The constructor calls Reset so temperature slots start empty (NaN)
 * rather than at 0 °C.
 */
using System;
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

public sealed class BmsPackState
{
    public const int MaxCells = 48;
    public const int TempSlots = 8;

    public const double CellMinV = 2.5;
    public const double CellMaxV = 4.5;
    public const double TempMinC = -40.0;
    public const double TempMaxC = 120.0;

    readonly object _gate = new();
    /// <summary>
    /// A value of 0 marks an empty slot; it is below CellMinV, so it is dropped like any
    /// out-of-range voltage.
    /// </summary>
    readonly double[] _cells = new double[MaxCells];
    /// <summary>
    /// NaN marks an empty or rejected sensor slot.
    /// </summary>
    readonly double[] _temps = new double[TempSlots];
    int _activeCellCount;
    double? _packVolts;
    double? _packAmps;
    System.DateTime _updatedUtc;

    public BmsPackState(int packIndex)
    {
        PackIndex = packIndex;
        Reset();
    }

    public int PackIndex { get; }

    public double[] CellVoltages
    {
        // Returns a copy of all 48 slots, including zero and out-of-range ones, so callers cannot
        // change the stored values.
        get { lock (_gate) return (double[])_cells.Clone(); }
    }

    public double[] SensorTempsC
    {
        get { lock (_gate) return (double[])_temps.Clone(); }
    }

    public int ActiveCellCount
    {
        get { lock (_gate) return _activeCellCount; }
    }

    public double? PackVolts
    {
        get { lock (_gate) return _packVolts; }
        set { lock (_gate) _packVolts = value; }
    }

    public double? PackAmps
    {
        get { lock (_gate) return _packAmps; }
        set { lock (_gate) _packAmps = value; }
    }

    public System.DateTime UpdatedUtc
    {
        get { lock (_gate) return _updatedUtc; }
        set { lock (_gate) _updatedUtc = value; }
    }

    public bool HasCells { get { lock (_gate) return _activeCellCount > 0; } }
    public bool HasTemps { get { lock (_gate) return HasTempsLocked(); } }

    public static bool IsValidCell(double v) => v >= CellMinV && v <= CellMaxV;

    public void SetCell(int index, double volts)
    {
        if (index < 0 || index >= MaxCells) return;
        lock (_gate)
        {
            // NaN and infinity are stored as 0, which reads as an empty slot. Other out-of-range
            // values are stored unchanged but not counted. The whole array is recounted on every
            // call.
            _cells[index] = double.IsNaN(volts) || double.IsInfinity(volts) ? 0.0 : volts;
            _activeCellCount = CountActiveLocked();
        }
    }

    public IReadOnlyList<BmsCellReading> GetCells()
    {
        lock (_gate) return CellsLocked();
    }

    public void SetTemp(int slot, double tempC)
    {
        if (slot < 0 || slot >= TempSlots) return;
        // NaN and values outside -40..120 °C, including infinities, clear the slot to NaN.
        lock (_gate)
            _temps[slot] = double.IsNaN(tempC) || tempC < TempMinC || tempC > TempMaxC
                ? double.NaN
                : tempC;
    }

    public double[] GetValidTemps()
    {
        lock (_gate) return TempsLocked();
    }

    public BmsPackSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            // Both lists are built under one lock, so cells and temperatures come from the same
            // moment.
            return new BmsPackSnapshot(
                PackIndex,
                CellsLocked(),
                TempsLocked(),
                _packVolts,
                _packAmps,
                _updatedUtc);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            Array.Clear(_cells, 0, _cells.Length);
            for (int i = 0; i < _temps.Length; i++) _temps[i] = double.NaN;
            _activeCellCount = 0;
            _packVolts = null;
            _packAmps = null;
            _updatedUtc = default;
        }
    }

    int CountActiveLocked()
    {
        int active = 0;
        for (int i = 0; i < MaxCells; i++)
            if (IsValidCell(_cells[i])) active++;
        return active;
    }

    List<BmsCellReading> CellsLocked()
    {
        // The cached count matches this filter because CountActiveLocked uses the same IsValidCell
        // test.
        var list = new List<BmsCellReading>(_activeCellCount);
        for (int i = 0; i < MaxCells; i++)
            if (IsValidCell(_cells[i]))
                list.Add(new BmsCellReading(i + 1, _cells[i]));
        return list;
    }

    double[] TempsLocked()
    {
        // The first pass counts valid readings, so the result array has exactly that length.
        int count = 0;
        foreach (double t in _temps) if (!double.IsNaN(t)) count++;
        var result = new double[count];
        int j = 0;
        foreach (double t in _temps) if (!double.IsNaN(t)) result[j++] = t;
        return result;
    }

    bool HasTempsLocked()
    {
        foreach (double t in _temps) if (!double.IsNaN(t)) return true;
        return false;
    }
}
