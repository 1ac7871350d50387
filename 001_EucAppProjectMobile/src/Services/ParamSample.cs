using System.Collections.Concurrent;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// One telemetry record: a Unix timestamp in milliseconds followed by
    /// 35 float values in a fixed order (see Fill / From).
    /// </summary>
    public struct ParamSample
    {
        /// <summary>
        /// The timestamp is not one of the 35 floats. It is the leading long that Size counts
        /// separately.
        /// </summary>
        public long UnixMs;
        // The 35 float values (indices 0..34), in this declared order:
        public float SpeedKmh;
        public float VoltageV;
        public float PwmPercent;
        public float BatteryA;
        public float PhaseA;
        public float PowerW;
        public float BatteryPercent;
        public float CellAvgV;
        public float CellMinV;
        public float CellMaxV;
        public float TempMinC;
        public float TempAvgC;
        public float TempMaxC;
        public float BatTempMinC;
        public float BatTempAvgC;
        public float BatTempMaxC;
        public float OdoKm;
        public float TripKm;
        public float WattHours;
        public float WhPerKm;
        public float RangeLeftKm;
        public float AvgMovingKmh;
        public float Fps;
        public float RssiDbm;
        public float MaxSpeedKmh;
        public float MaxPwmPercent;
        public float MaxTempC;
        public float MaxBatteryA;
        public float MaxPhaseA;
        public float MinVoltageV;
        public float MaxPowerW;
        public float MovingMin;
        public float TotalMin;
        // 1 beep-tagged sample; 0 untagged
        public float PwmBeep;
        public float BrakePercent;

        // The float count, in order.
        public const int FieldCount = 35;

        // Size in bytes: one long plus 35 floats.
        public const int RecordSize = 148;

        /// <summary>Sensor non-value in, NaN float out: incoming NaN/±Inf,
        /// and doubles that overflow to Infinity as float, are mapped to
        /// NaN.</summary>
        public static float Clean(double v)
            => double.IsNaN(v) || double.IsInfinity(v) || float.IsInfinity((float)v)
                ? float.NaN
                : (float)v;

        /// <summary>Store the 35 float values into a[0..34] in declared order.</summary>
        internal void Fill(float[] a)
        {
            // Indices here must match From exactly. Moving a field in one and not the other
            // silently swaps values on a round trip. The array needs at least 35 slots, or this
            // throws IndexOutOfRangeException.
            a[0] = SpeedKmh;
            a[1] = VoltageV;
            a[2] = PwmPercent;
            a[3] = BatteryA;
            a[4] = PhaseA;
            a[5] = PowerW;
            a[6] = BatteryPercent;
            a[7] = CellAvgV;
            a[8] = CellMinV;
            a[9] = CellMaxV;
            a[10] = TempMinC;
            a[11] = TempAvgC;
            a[12] = TempMaxC;
            a[13] = BatTempMinC;
            a[14] = BatTempAvgC;
            a[15] = BatTempMaxC;
            a[16] = OdoKm;
            a[17] = TripKm;
            a[18] = WattHours;
            a[19] = WhPerKm;
            a[20] = RangeLeftKm;
            a[21] = AvgMovingKmh;
            a[22] = Fps;
            a[23] = RssiDbm;
            a[24] = MaxSpeedKmh;
            a[25] = MaxPwmPercent;
            a[26] = MaxTempC;
            a[27] = MaxBatteryA;
            a[28] = MaxPhaseA;
            a[29] = MinVoltageV;
            a[30] = MaxPowerW;
            a[31] = MovingMin;
            a[32] = TotalMin;
            a[33] = PwmBeep;
            a[34] = BrakePercent;
        }

        /// <summary>
        /// This is the inverse of Fill. a[i] lands in the same field Fill read it from, so From(ms,
        /// filled) rebuilds the sample.
        /// </summary>
        internal static ParamSample From(long ms, float[] a)
            => new ParamSample
            {
                UnixMs = ms,
                SpeedKmh = a[0],
                VoltageV = a[1],
                PwmPercent = a[2],
                BatteryA = a[3],
                PhaseA = a[4],
                PowerW = a[5],
                BatteryPercent = a[6],
                CellAvgV = a[7],
                CellMinV = a[8],
                CellMaxV = a[9],
                TempMinC = a[10],
                TempAvgC = a[11],
                TempMaxC = a[12],
                BatTempMinC = a[13],
                BatTempAvgC = a[14],
                BatTempMaxC = a[15],
                OdoKm = a[16],
                TripKm = a[17],
                WattHours = a[18],
                WhPerKm = a[19],
                RangeLeftKm = a[20],
                AvgMovingKmh = a[21],
                Fps = a[22],
                RssiDbm = a[23],
                MaxSpeedKmh = a[24],
                MaxPwmPercent = a[25],
                MaxTempC = a[26],
                MaxBatteryA = a[27],
                MaxPhaseA = a[28],
                MinVoltageV = a[29],
                MaxPowerW = a[30],
                MovingMin = a[31],
                TotalMin = a[32],
                PwmBeep = a[33],
                BrakePercent = a[34],
            };
    }

    /// <summary>
    /// One second's sensor temperatures: min/avg/max of the main sensor and
    /// of the battery sensor, the number of frames with a main temperature,
    /// and the number of all frames noted that second.
    /// </summary>
    public readonly record struct SecondTemps(
        double TempMinC,
        double TempAvgC,
        double TempMaxC,
        double BatTempMinC,
        double BatTempAvgC,
        double BatTempMaxC,
        int Frames,
        // all frames noted this second
        int AllFrames = 0)
    {
        /// <summary>Writes the 6 temperature fields into the sample; the main
        /// temperatures become NaN when no frame carried one.</summary>
        public void Fill(ref ParamSample x)
        {
            // Frames counts only frames with a main temperature. With zero frames the main min,
            // avg and max are forced to NaN. The battery fields are not gated, because their
            // accumulator already leaves them NaN when nothing was noted.
            bool s = Frames > 0;
            x.TempMinC = ParamSample.Clean(s ? TempMinC : double.NaN);
            x.TempAvgC = ParamSample.Clean(s ? TempAvgC : double.NaN);
            x.TempMaxC = ParamSample.Clean(s ? TempMaxC : double.NaN);
            x.BatTempMinC = ParamSample.Clean(BatTempMinC);
            x.BatTempAvgC = ParamSample.Clean(BatTempAvgC);
            x.BatTempMaxC = ParamSample.Clean(BatTempMaxC);
        }
    }

    /// <summary>
    /// The running min/avg/max every noted frame's temperatures are folded
    /// into; Take() returns the collected second and resets. NaN = unset.
    /// Adds and takes share one lock.
    /// </summary>
    public sealed class ParamSecondAccumulator
    {
        private readonly object _gate = new object();
        private double _tMin = double.NaN;
        private double _tMax = double.NaN;
        private double _tSum;
        private int _tN;
        private double _bMin = double.NaN;
        private double _bMax = double.NaN;
        private double _bSum;
        private int _bN;
        private int _allFrames;

        /// <summary>
        /// A NaN bound means unset, so the first value sets both min and max. A NaN v would
        /// overwrite an unset bound, so callers skip NaN before calling.
        /// </summary>
        public static void MinMax(ref double min, ref double max, double v)
        {
            if (double.IsNaN(min) || v < min)
            {
                min = v;
            }
            if (double.IsNaN(max) || v > max)
            {
                max = v;
            }
        }

        /// <param name="batteryTempC">used for all three battery slots</param>
        public void Note(double tempC, double batteryTempC)
            => Note(tempC, batteryTempC, batteryTempC, batteryTempC);

        /// <summary>Temp + all three battery slots in one lock.</summary>
        public void Note(double tempC, double batMinC, double batAvgC, double batMaxC)
        {
            lock (_gate)
            {
                // This counts every frame, even one whose values are all NaN. AllFrames can
                // therefore exceed Frames, for example 10 frames with 7 main readings gives
                // AllFrames 10 and Frames 7.
                _allFrames++;
                // NaN readings are skipped, so they change neither the range nor the average.
                if (!double.IsNaN(tempC))
                {
                    if (double.IsNaN(_tMin) || tempC < _tMin)
                    {
                        _tMin = tempC;
                    }
                    if (double.IsNaN(_tMax) || tempC > _tMax)
                    {
                        _tMax = tempC;
                    }
                    // The average is the sum over the count, taken in Take. For readings 40 and
                    // 42, _tSum is 82, _tN is 2, and the average is 41.
                    _tSum += tempC;
                    _tN++;
                }
                if (!double.IsNaN(batMinC))
                {
                    // The battery min, max and avg all widen one shared range. For slots 30, 32
                    // and 35 the range is 30..35, even if a frame reports its slots out of order.
                    MinMax(ref _bMin, ref _bMax, batMinC);
                }
                if (!double.IsNaN(batMaxC))
                {
                    MinMax(ref _bMin, ref _bMax, batMaxC);
                }
                if (!double.IsNaN(batAvgC))
                {
                    // Only the avg slot feeds the battery average. The min and max slots affect
                    // the range alone.
                    _bSum += batAvgC;
                    _bN++;
                    MinMax(ref _bMin, ref _bMax, batAvgC);
                }
            }
        }

        /// <summary>
        /// The second's temperatures; the accumulator returns to NaN unset.
        /// 6 NaN (all slots empty) = nothing was noted.
        /// </summary>
        public SecondTemps Take()
        {
            lock (_gate)
            {
                // The snapshot and the reset sit under the same lock as Note. A frame noted in
                // between therefore lands wholly in this second or wholly in the next, and is
                // never lost or split.
                SecondTemps s = new SecondTemps(
                    _tMin,
                    _tN > 0 ? _tSum / _tN : double.NaN,
                    _tMax,
                    _bMin,
                    _bN > 0 ? _bSum / _bN : double.NaN,
                    _bMax,
                    _tN,
                    _allFrames);
                // Resetting to NaN and zero restores the initial state. A Take right after this
                // returns six NaN temperatures and zero counts.
                _tMin = _tMax = _bMin = _bMax = double.NaN;
                _tSum = _bSum = 0d;
                _tN = _bN = _allFrames = 0;
                return s;
            }
        }
    }
}
