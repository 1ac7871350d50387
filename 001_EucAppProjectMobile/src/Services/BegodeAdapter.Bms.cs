namespace EucAppProject.Mobile.Services;

public sealed partial class BegodeAdapter
{
    /// <summary>
    /// Tag 1: the BMS pack frame — pack voltage in 0.1 V (u16 at 2), pack current in 0.01 A
    /// (i16 at 4). Paired with a live frame seen at most BmsPairMaxSec before, it gives one
    /// sample of the series cell count (pack volts over the 16-cell-scale live raw); once the
    /// kept samples agree, the count becomes the wheel's own (CellsSource.Bms).
    /// </summary>
    private void ParseBms(byte[] f)
    {
        BmsVolts = Wire.U16BE(f, 2) / 10.0;
        BmsAmps = Wire.I16BE(f, 4) / 100.0;
        var now = Clock();
        if (_lastLiveRaw <= 0 || (now - _lastLiveRawUtc).TotalSeconds > BmsPairMaxSec) return;
        double sample = WheelCells.BmsRatioSample(BmsVolts, _lastLiveRaw);
        if (!(sample > 0)) return;
        _bmsRatios.Add(sample);
        if (_bmsRatios.Count > BmsRatioKeep) _bmsRatios.RemoveAt(0);
        int cells = WheelCells.FromBmsSamples(_bmsRatios);
        if (cells > 0 && (State.CellsOverride != cells || State.CellsOverrideSource != CellsSource.Bms))
        {
            State.CellsOverride = cells;
            State.CellsOverrideSource = CellsSource.Bms;
        }
    }
}
