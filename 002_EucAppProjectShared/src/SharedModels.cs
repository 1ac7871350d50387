using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EucAppProject.Shared
{
#if SHARED_TWINS // twin: the built RideSummaryDto is in RideDtos.cs
    public sealed record RideSummaryDto(
        int Id, string RideDate, int Category, string Customer, string Description,
        string Filename, double Dist, double Energy, string Model, double Avgspd);
#endif

    public sealed record RideUploadDto(string Name, string Json);

    public sealed record RideUploadResponse(string Status, string Name, int Count, string? Error);

    public sealed record FirmwareInfoDto(decimal? MinOk, decimal? MinGood, decimal Min, string Raw);

    public sealed record GroupDto(int Id, string Name, string Role);
    public sealed record UserDto(int Id, string Email, bool Active, string GroupName, string? Pass = null);
    public sealed record UserEditDto(string Users, string Msg);
    public sealed record RaceDto(int Id, string Name, string RaceDate);

    public sealed record LossReportDto(
        string HwVersion, string Model, string Firmware, double StartPwm,
        double[] PowerPoints, double[] WattHourPoints);

    public sealed class RideCharts
    {
        // One entry per ride second; zoom is a DisplayName->value slice of it, a reference not a copy.
        public int Seconds { get; set; }
        public double Duration { get; set; }
        public Dictionary<string, double[]> Series { get; set; } = new();
        public string[]? Gear { get; set; }
        public string? Name { get; set; }

        // Per swap period: one 30 s point per 30 s since departure, {t, group}, group 0 / 1..10.
        // Absent for normal rides.
        public List<HeatPeriod>? Heat { get; set; }

        // Per haunt: the slow-group trough from that zone's upcoming crossing, capped at ten.
        public List<DepartRun>? Depart { get; set; }

        // Per zone hit on the delayed path, shares the depart group palette.
        public List<ArriveRun>? Arrive { get; set; }

        // The interior minimum of every completed "start=10" flat section.
        public List<PwmFloor>? Floor { get; set; }
    }

    public sealed class HeatPeriod
    {
        public ushort Fleet { get; set; }
        public List<double[]> Points { get; set; } = new();
    }

    // A zone crossing's scheduled delay, carried to the phone for the estimate.
    public sealed class ScheduledDelay
    {
        public ushort Fleet { get; set; }
        public double T { get; set; }
        public int Delay { get; set; }
    }

    // One slow-group period from departure, one point every 30 s: {t, group} with group 0
    // for between observed bands.
    public sealed class DepartRun
    {
        public string Zone { get; set; } = "";
        public List<double[]> Points { get; set; } = new();
    }

    // One reaction in Haunt_drops order: predicted_ms is what the planner spent, ride_time_ms what
    // the ride actually saw, both signed from the assumed nominal.
    public sealed class DropDto
    {
        public ushort Zone { get; set; }
        public int RunNumber { get; set; }
        public int PredictedMs { get; set; }
        public int RideTimeMs { get; set; }
        public int RestIntervals { get; set; }
        public int CurP { get; set; }
        public int Phase { get; set; }
    }

    // The fleet-best "ride" per slot; origin before departure.
    public sealed class HeatRun
    {
        public double T { get; set; }
        public ushort Fleet { get; set; }
        public string Origin { get; set; } = "";
    }

    // One 30 s point per 30 s of the first (un-multiplied) slow-group period from arrival,
    // {t, group}, group is the range's number, 0 for between observed bands.
    public sealed class ArriveRun
    {
        public string Zone { get; set; } = "";
        public List<double[]> Points { get; set; } = new();
    }

    // The interior minimum of a completed "start=10" flat section, Fleet index or NaN on gaps.
    public sealed class PwmFloor
    {
        public double T { get; set; }
        public double Value { get; set; }
    }
    public sealed record LossResultDto(string? Title, string Table);

    public sealed record LossSaveResult(bool Ok, string Message, int Added);

    public sealed record EndItemDto(int Zone, double Right);
    public sealed record RacePlanDto(string RacePlan);

    public sealed record RaceDetailDto(
        int Id, bool IsNew, string Name, string Registerer, string RegDate,
        string RaceDate, string RouteName, string Responsible, string Notes);

    public sealed record PaceTimeDto(string Pace, string Energy, string Time);
    public sealed record PaceDto(int Timeformat, PaceTimeDto[] Pacetimes);

    public sealed record StatisticsRequest(
        string StartDate, string EndDate, int User, int Showonlyuser, string Model, int Age, int Agecategory);

    public sealed record FilterDto(
        int[] Users, string StartDate, string EndDate, string[] Content,
        string Model, int Age, int Agecategory, int User, int Showonlyuser);

    public sealed record FirmwarePointDto(string Firmware, double FirmEnergy, int Category);
    public sealed record RangeFirmwarePointDto(string DisplayName, double Ampere, double[] LossData);

    public static class CategoryNames
    {
        public const int Brake = 1;
        public const int Efficiency = 2;
        public const int Private = 3;
        public const int Race = 4;
    }

    public sealed record ParsedRide(
        DateTime Start,
        double DurationSec,
        double DistanceKm,
        double SpeedKph,
        double EnergyKwh,
        string Serial,
        string Firmware,
        string Model)
    {
        /// <summary>
        /// Same "serial firmware model" layout as the string in RidePackage.ToDatabaseRecord, so
        /// the two can be matched as text.
        /// </summary>
        public string GearKey => $"{Serial} {Firmware} {Model}";
    }

    public sealed record DeviceGroup(string GroupKey, IReadOnlyList<ParsedRide> Rides)
    {
        /// <summary>
        /// Appending an empty string leaves the concatenation unchanged. An empty ride list still
        /// yields the hash of "".
        /// </summary>
        public static DeviceGroup FromRides(IReadOnlyList<ParsedRide> rides) =>
            new(string.Concat(rides.Select(r => r.GearKey).Append(string.Empty)).GetHashCode().ToString(), rides);
    }

    public sealed record RidePackage(
        string FilenameStem,
        string TaggedJson,
        int PrimaryGearIndex,
        DateTime Start,
        double DurationSec,
        double DistanceKm,
        double SpeedKph,
        double EnergyKwh,
        string Model,
        string Serial,
        string Firmware,
        string LocalPath)
    {
        /// <summary>
        /// Tuple order is distance, energy, speed, duration, gear. This differs from the
        /// constructor order, so callers must unpack by position carefully.
        /// </summary>
        public (double, double, double, double, string) ToDatabaseRecord() =>
            (DistanceKm, EnergyKwh, SpeedKph, DurationSec, $"{Serial} {Firmware} {Model}");
    }

    // --- firmware classification -------------------------------------------------------------

    public static class Firmware
    {
        static readonly Regex LeadingNumber = new(@"^\s*(\d+\.?\d*)");

        public static decimal Parse(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) throw new FormatException("empty firmware string");
            // A whole-string parse comes first, so "1.23" is read as is. Otherwise only a leading
            // number is taken, e.g. "1.23b" gives 1.23. Both parses use the invariant culture's
            // dot decimal separator.
            return decimal.TryParse(raw.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d
                 : decimal.TryParse(LeadingNumber.Match(raw).Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d
                 : throw new FormatException($"invalid firmware string: \"{raw}\"");
        }

        public static string CategoryName(string raw, FirmwareInfoDto table)
        {
            var v = Parse(raw);
            // A missing MinOk makes every version "critical". A missing MinGood caps the result at
            // "notgood", so "good" needs both thresholds set.
            return table.MinOk is null || v < table.MinOk ? "critical"
                 : table.MinGood is null || v < table.MinGood ? "notgood"
                 : "good";
        }
    }

    public static class PacePresets
    {
        public static readonly (string Label, int Percent)[] All =
        {
            ("Slow 75%", 75), ("Leisurely 85%", 85), ("Normal 90%", 90),
            ("Fast 95%", 95), ("Racing Max 100%", 100), ("Sport Freestyle 105%", 105),
        };
        /// <summary>
        /// An unknown label matches nothing and yields the default tuple, so the result is 0 rather
        /// than an exception.
        /// </summary>
        public static int Percent(string label) => All.FirstOrDefault(p => p.Label == label).Percent;
        public static IReadOnlyList<string> Labels => All.Select(p => p.Label).ToList();
    }

    public sealed record RideBlobCreateDto(string OdometerId, string SerialNumber, string Filename);

    // GPS sample a second after departure, ready once it holds 20 s.
    public readonly record struct DragGps(double T, double Lat, double Lon, double SpeedMs, double AccM)
    {
        public double Alt { get; init; }
    }

    public sealed record DragAcc(double T, double E, double N);

    public sealed record DragBaro { public double T { get; set; } public double Hpa { get; set; } }

    // Kph throughout; PowerW null means the gear gave no usable current.
    public sealed record DragWheel(double T, double Kmh, double ChargePct)
    {
        public double? PowerW { get; init; }
    }

    public sealed class DragRecording
    {
        // Parsed data; everything else derives from these.
        public readonly List<DragGps> Gps = new();
        public readonly List<DragAcc> Acc = new();
        public readonly List<DragBaro> Baro = new();
        public readonly List<DragWheel> Wheel = new();
        public bool HasBaroSensor;
        public bool EndedEarly;
        public double ReadyT = double.NaN;
        public double TriggerT = double.NaN;
        public double FinishLiveT = double.NaN;
        public double StopT = double.NaN;
        public bool FromDragy;
        public string DragyModel = "";
        public readonly List<DragGps> PhoneGps = new();
    }

    // One Metrics field per result cell, same formatting: "1C.73", "100.957", "8.41/24.8.
#if SHARED_TWINS // twin: the built DragRunMetrics is in DragRunMetrics.cs
    public sealed record DragRunMetrics
    {
        public double T060;          // 0-60 mph, 1C.73
        public double T100;          // 0-100 kph
        public double T200;          // 0-200 kph
        public double Avg100_200;    // average acceleration, s/(100 kph), 100.957
        public double BrakeKmh;
        public double BrakeDistPh;   // 8.41/24.8
        public double WheelSpread;   // 2.92%
    }
#endif

    public sealed record DragOutcome(
        DragRunMetrics Metrics, double T0, double TFinish, int ShapedSegments, int AccFits,
        IReadOnlyList<(double T, double Kmh)> GpsCurve, IReadOnlyList<(double T, double Kmh)> WheelCurve);

    public static class DragMath
    {
        public const double RepeatMinMs = 0.5;
        public const double MaxShiftSec = 0.6;

        public static double Median(IEnumerable<double> xs)
        {
            var s = xs.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
            // NaN values are ignored. An empty or all-NaN input gives NaN. An even count averages
            // the two middle values.
            return s.Length == 0 ? double.NaN : s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2;
        }

        public static double Std(IReadOnlyList<double> xs)
        {
            // This is the sample deviation (divides by n - 1). Fewer than two values give 0
            // instead of dividing by zero.
            if (xs.Count < 2) return 0;
            var m = xs.Average();
            return Math.Sqrt(xs.Sum(x => (x - m) * (x - m)) / (xs.Count - 1));
        }

        public static double P90(IEnumerable<double> xs)
        {
            var s = xs.OrderBy(x => x).ToArray();
            if (s.Length == 0) return 0;
            // Nearest-rank percentile: 10 values give index ceil(9) - 1 = 8, and a single value
            // gives index 0. An empty input returns 0, not NaN.
            return s[Math.Clamp((int)Math.Ceiling(0.9 * s.Length) - 1, 0, s.Length - 1)];
        }

        /// <summary>
        /// Standard-atmosphere height above the 1013.25 hPa reference, which maps to 0 m. Only
        /// height differences are meaningful unless local pressure matches that reference.
        /// </summary>
        public static double Altitude(double hpa) => 44330 * (1 - Math.Pow(hpa / 1013.25, 0.190263));

        // east, north metres from the fix
        public static (double e, double n) Enu(double lat0, double lon0, double lat, double lon) =>
            ((lon - lon0) * 111320 * Math.Cos(lat0 * Math.PI / 180), (lat - lat0) * 110540);

        // world-frame horizontal acceleration, gravity removed by rotation alone.
        public static DragAcc Horizontal(double t, double qw, double qx, double qy, double qz,
            double ax, double ay, double az)
        {
            // These are the first two rows of the quaternion rotation matrix. The world z
            // component is never computed, so gravity is excluded only insofar as the world z axis
            // is vertical.
            var wx = (1 - 2 * (qy * qy + qz * qz)) * ax + 2 * (qx * qy - qw * qz) * ay + 2 * (qx * qz + qw * qy) * az;
            var wy = 2 * (qx * qy + qw * qz) * ax + (1 - 2 * (qx * qx + qz * qz)) * ay + 2 * (qy * qz - qw * qx) * az;
            return new(t, wx, wy);
        }

        // Recorded garbage, not conditions: sorted by time, NaN and repeated fixes dropped, standing zero fixes stay.
        public static List<DragGps> Clean(IEnumerable<DragGps> raw, out int dups, out int total)
        {
            var @out = new List<DragGps>();
            dups = 0; total = 0;
            foreach (var g in raw.OrderBy(g => g.T))
            {
                total++;
                // NaN samples are counted in dups too, so dups is every rejected sample, not only
                // repeats.
                if (double.IsNaN(g.SpeedMs) || double.IsNaN(g.T)) { dups++; continue; }
                if (@out.Count > 0)
                {
                    var last = @out[^1];
                    // Equal or earlier timestamps are dropped, so the kept series is strictly
                    // increasing in T, which GpsSpeedAt relies on. An identical position and speed
                    // counts as a repeated fix only while moving (at least 0.5 m/s), so standing
                    // fixes survive.
                    if (g.T <= last.T || (g.SpeedMs >= 0.5 && g.Lat == last.Lat && g.Lon == last.Lon && g.SpeedMs == last.SpeedMs)) { dups++; continue; }
                }
                @out.Add(g);
            }
            return @out;
        }

        // Linear in time between fixes, clamped to the series at either end.
        public static double GpsSpeedAt(IReadOnlyList<DragGps> g, double t)
        {
            if (g.Count == 0) return double.NaN;
            if (t <= g[0].T) return g[0].SpeedMs;
            if (t >= g[^1].T) return g[^1].SpeedMs;
            int lo = 0, hi = g.Count - 1;
            // Keeps g[lo].T <= t < g[hi].T. Because T is strictly increasing after Clean, b.T -
            // a.T below is never zero.
            while (hi - lo > 1) { var mid = (lo + hi) / 2; if (g[mid].T <= t) lo = mid; else hi = mid; }
            var (a, b) = (g[lo], g[hi]);
            return a.SpeedMs + (b.SpeedMs - a.SpeedMs) * (t - a.T) / (b.T - a.T);
        }

        // GPS speed / wheel speed per wheel sample at the best offset within ±0.6 s, in percent:
        // p90 of each ratio's deviation from the median ratio.
        public static double WheelSpread(IReadOnlyList<DragGps> g, IEnumerable<DragWheel> w, double minKmh, out int n)
        {
            // With minKmh above zero this filter also keeps zero wheel speeds out of the ratio's
            // divisor.
            var secs = w.Where(s => s.Kmh >= minKmh).ToList();
            n = 0;
            double spread = double.PositiveInfinity;
            // 25 offsets from -0.6 s to +0.6 s in 0.05 s steps. The 1e-9 slack keeps the last step
            // despite floating-point drift in the repeated additions.
            for (double tau = -MaxShiftSec; tau <= MaxShiftSec + 1e-9; tau += 0.05)
            {
                var ratios = new List<double>(secs.Count);
                foreach (var s in secs)
                {
                    // GPS speed is in m/s, so 3.6 converts it to kph to match the wheel samples.
                    var gh = GpsSpeedAt(g, s.T + tau) * 3.6;
                    if (!double.IsNaN(gh) && gh > 0) ratios.Add(gh / s.Kmh);
                }
                // Offsets with fewer than three usable ratios are skipped. If none qualifies, the
                // method returns 0 with n = 0.
                if (ratios.Count < 3) continue;
                var med = Median(ratios);
                // Worked example: ratios 1.00, 1.02, 0.98 have median 1.00 and deviations 0, 0.02,
                // 0.02. P90 picks index 2, so the spread is 2%.
                var d = P90(ratios.Select(r => Math.Abs(r / med - 1))) * 100;
                // n reports the sample count at the offset with the smallest spread, not at every
                // offset.
                if (d < spread) { spread = d; n = ratios.Count; }
            }
            return double.IsPositiveInfinity(spread) ? 0 : spread;
        }
    }
}
