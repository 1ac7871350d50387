namespace EucAppProject.Shared;

/// <summary>Frozen engine artifact: the metrics of one drag run.</summary>
public sealed record DragRunMetrics(
    string Discipline,
    bool Finished,
    double TimeSec,
    double DistanceM,
    double MaxKmh,
    double? SlopePct,
    string SlopeNote,
    double GpsHz,
    double GpsMaxAccM,
    double GpsMaxGapSec,
    double WheelSpreadPct,
    double WheelMaxGapSec,
    bool StartStill,
    double ChargePct,
    // ── v1.3.0 engine-corrected knobs (no-GPS path).
    // Defaulted so old constructions + json without these fields still compile/parse.
    // TimeSource is a STRING ("gps"|"whl"), NOT an enum — cross-target JSON-determinism rule.
    string TimeSource = "gps",
    double CalibK = 0,          // 1 / pulses_per_meter, wheel calib K
    int CalibTopKmh = 0,
    double CalibAgeDays = -1,   // calibration age; <0 = unknown
    double WheelHz = 0,         // pumpCount*1000/runWhlDurMs
    double GpsCheckPct = 100,   // too-good-check overall (wheelDist/gpsDist*100)
    int AccShaped = 0,          // whlFixCount in [WHL_FIX_MIN,MAX): accumulation-gated conversion fired
    double GpsCheckSePct = 100,  // SE-corrected too-good-check (v1.2.1)
    double GpsCorrPct = 0,      // unified calib-correction residual (v1.3.8)
    double RunTopKmh = 0,       // raw runtime max, pre calib_top_kmh cap (v1.3.8)
    double SlopeSePct = -1,     // v1.3.9 slope SE% (mean gpsAccuracy); -1=no GPS
    int CorrRule = 0,           // v1.3.9 corrEffectiveFactor rule
    int AdmitRule = 0);         // v1.3.9 H3 coverage admitted
