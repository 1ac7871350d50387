/*
 * Reduces a loaded TelemetryLog to the small RideSummary kept on the device, plus RideEvent marks
 * that carry speed, PWM and voltage at their moment. Compute works in stages over the same
 * samples: one loop for maxima, energy and moving time; distance from the odometer or else from
 * integrated speed; an energy sign check; events taken from the log marks; a per-second series for
 * Skill, Digest and event metrics; then GPS health, extra metrics and a thinned mini-track.
 * Failures in the per-second stage or in RideMetrics leave only those fields empty. Line formats
 * the finished summary as a row for the ride list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Одна отметка на ленте событий: момент, время в секундах, что случилось.
/// </summary>
public sealed class RideEvent
{
    /// <summary>ms: момент отметки от начала записи (может быть отрицательным).</summary>
    [JsonPropertyName("ms")]
    public long Ms { get; set; }
    /// <summary>текст записи (тот же, что в ленте событий лога).</summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
    /// <summary>скорость в этот момент, км/ч; записывается только если значение есть.</summary>
    [JsonPropertyName("kmh"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Kmh { get; set; }
    /// <summary>мощность (PWM), %; писать только если мощность прочитана.</summary>
    [JsonPropertyName("pwm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Pwm { get; set; }
    /// <summary>напряжение, В; писать только если оно известно (не «не читается»).</summary>
    [JsonPropertyName("v"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Volt { get; set; }

    /// <summary>Копия с теми же полями и сдвинутым моментом.</summary>
    public RideEvent Shifted(long byMs) => new()
    {
        Ms = Ms + byMs,
        Text = Text,
        Kmh = Kmh,
        Pwm = Pwm,
        Volt = Volt,
    };
}

/// <summary>
/// Краткая сводка одной поездки — та малость, что хранится на устройстве.
/// </summary>
public sealed class RideSummary
{
    /// <summary>
    /// Compute stamps every summary it builds with SchemaNow.
    /// </summary>
    public const int SchemaNow = 6;
    public const int SchemaGarage = 4;
    // Ниже этого пробега Wh/km не считается.
    public const int MinMetersForWhPerKm = 500;
    /// <summary>
    /// This is a target, not a cap: step is the floor of count / MiniPoints. For example, 600 GPS
    /// samples give step 5 and 120 points, while 239 give step 1 and all 239 points.
    /// </summary>
    public const int MiniPoints = 120;
    public const double MovingKmh = 2.0;    // «едет» = от 2 км/ч
    /// <summary>
    /// The same limit filters intervals for energy, moving time and the speed-integral distance.
    /// </summary>
    public const double MaxGapSec = 10.0;   // пауза в записи дольше — не считаем (связь пропала)
    /// <summary>Файл поездки.</summary>
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("started")] public DateTime StartedUtc { get; set; }
    [JsonPropertyName("wheel")] public string Wheel { get; set; } = "";
    [JsonPropertyName("addr")] public string? Address { get; set; }
    [JsonPropertyName("schema")] public int Schema { get; set; }                      // схема измерений
    [JsonPropertyName("dur_s")] public int DurationSec { get; set; }
    [JsonPropertyName("moving_s")] public int MovingSec { get; set; }                // только время в движении
    [JsonPropertyName("dist_m")] public long DistanceM { get; set; }
    [JsonPropertyName("odo0")] public long StartOdoM { get; set; }
    [JsonPropertyName("odo1")] public long EndOdoM { get; set; }
    [JsonPropertyName("max_kmh")] public double MaxKmh { get; set; }
    [JsonPropertyName("avg_kmh")] public double AvgMovingKmh { get; set; }
    [JsonPropertyName("max_pwm")] public double MaxPwm { get; set; }
    [JsonPropertyName("max_temp")] public double MaxTempC { get; set; }
    [JsonPropertyName("max_a")] public double MaxBatteryA { get; set; }
    [JsonPropertyName("min_v")] public double MinVoltageV { get; set; }
    [JsonPropertyName("max_v")] public double MaxVoltageV { get; set; }
    [JsonPropertyName("wh")] public double Wh { get; set; }
    [JsonPropertyName("v_unk")] public bool VoltsUnknown { get; set; }               // напряжения не было — v-поля и Wh равны 0, но это неизвестно, а не «упало до 0»
    [JsonPropertyName("alarms")] public int AlarmCount { get; set; }
    [JsonPropertyName("events")] public List<RideEvent> Events { get; set; } = new();
    [JsonPropertyName("lat")] public List<double> Lat { get; set; } = new();   // мини-трек
    [JsonPropertyName("lon")] public List<double> Lon { get; set; } = new();
    /// <summary>Доля тиков с GPS, %.</summary>
    [JsonPropertyName("gps_pct")] public double GpsPct { get; set; }
    /// <summary>
    /// Median ratio of GPS speed to wheel speed. It stays null when fewer than 30 samples qualify.
    /// </summary>
    [JsonPropertyName("gps_ratio")] public double? GpsSpeedRatio { get; set; }
    [JsonPropertyName("gps_bands"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<GpsBand>? GpsBands { get; set; }
    /// <summary>
    /// Number of gaps between consecutive GPS fixes longer than RideScreen.GpsGapMs.
    /// </summary>
    [JsonPropertyName("gps_holes")] public int GpsHoles { get; set; }
    [JsonPropertyName("batt_r"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? BatteryMilliOhm { get; set; }
    [JsonPropertyName("batt_r_n"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? BatteryWindows { get; set; }
    [JsonPropertyName("temp_p50"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? TempMedianC { get; set; }
    [JsonPropertyName("temp_hi"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? TempHighC { get; set; }
    [JsonPropertyName("skill"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RideSkill? Skill { get; set; } // разбор поездки
    [JsonPropertyName("dg"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RideDigest? Digest { get; set; }

    [JsonIgnore] public DateTime EndUtc => StartedUtc.AddSeconds(DurationSec);
    [JsonIgnore] public double Km => DistanceM / 1000.0;
    /// <summary>
    /// For example, 20 Wh over 400 m gives 0, and 20 Wh over 1000 m gives 20 Wh/km.
    /// </summary>
    [JsonIgnore] public double WhPerKm => DistanceM >= MinMetersForWhPerKm ? Wh / Km : 0; // <0.5 км — не делим
    /// <summary>
    /// Checks only Lat, because Compute fills Lat and Lon in pairs.
    /// </summary>
    [JsonIgnore] public bool HasTrack => Lat.Count >= 2;

    /// <summary>
    /// Сводка по загруженному логу. null — если данных слишком мало.
    /// </summary>
    public static RideSummary? Compute(TelemetryLog log, string fileName)
    {
        // At least two samples are needed, since every rate and integral works on intervals
        // between neighbours.
        if (log == null || log.Samples.Count < 2) return null;

        var s = new RideSummary
        {
            File = fileName,
            StartedUtc = log.StartedUtc,
            Wheel = log.DeviceName,
            Address = string.IsNullOrWhiteSpace(log.DeviceAddress) ? null : log.DeviceAddress.Trim(),
            Schema = SchemaNow,
        };

        // maxTemp starts at MinValue so that sub-zero temperatures still register. The MinValue
        // and MaxValue starts are sentinels that are turned into 0 later if nothing updated them.
        double maxKmh = 0, maxPwm = 0, maxTemp = double.MinValue, maxA = 0;
        double minV = double.MaxValue, maxV = 0, wh = 0;
        double movingMs = 0, movingKmhSum = 0;
        int movingTicks = 0;
        long firstOdo = 0, lastOdo = 0;
        bool haveOdo = false;
        // отметки переворота знака тока: после каждой из них знак энергии меняется
        var flipMs = log.Marks.Where(m => m.Item2 == CurrentSignRule.FlipMark).Select(m => m.Item1).OrderBy(x => x).ToList();

        for (int i = 0; i < log.Samples.Count; i++)
        {
            var p = log.Samples[i];

            // Speed is taken as an absolute value, so riding backwards counts toward the maximum
            // and the moving time.
            double kmh = Math.Abs(p.SpeedKmh);
            if (kmh > maxKmh) maxKmh = kmh;
            // PWM readings that PwmScale rejects as implausible never raise the maximum.
            if (p.PwmPercent > maxPwm && PwmScale.Plausible(p.PwmPercent)) maxPwm = p.PwmPercent;
            if (p.TempC > maxTemp) maxTemp = p.TempC;
            if (Math.Abs(p.BatteryA) > maxA) maxA = Math.Abs(p.BatteryA);
            // v=0 = «не читается» — в минимум не попадает
            if (p.VoltageV > 0 && p.VoltageV < minV) minV = p.VoltageV;
            if (p.VoltageV > maxV) maxV = p.VoltageV;

            // A TotalMeters of 0 is treated as no odometer reading. The first and last positive
            // readings mark the start and end.
            if (p.TotalMeters > 0)
            {
                if (!haveOdo) { firstOdo = p.TotalMeters; haveOdo = true; }
                lastOdo = p.TotalMeters;
            }

            if (i > 0)
            {
                // Intervals that are not positive or longer than MaxGapSec are skipped entirely,
                // so they add neither energy nor moving time.
                double dtSec = (p.Ms - log.Samples[i - 1].Ms) / 1000.0;
                if (dtSec > 0 && dtSec <= MaxGapSec)
                {
                    int flipsAfter = 0;
                    // Counts flip marks later than this sample, and an odd count negates its
                    // energy. For example, with flips at 5000 and 9000 ms, a sample at 7000 has
                    // one flip after it and is negated; a sample at 10000 has none and is kept.
                    for (int k = flipMs.Count - 1; k >= 0 && flipMs[k] > p.Ms; k--) flipsAfter++;
                    // Power times time: 80 V × 10 A over 1 s gives 800/3600 ≈ 0.222 Wh, charged to
                    // the later sample's readings.
                    wh += ((flipsAfter & 1) == 1 ? -1 : 1) * p.VoltageV * p.BatteryA * dtSec / 3600.0;

                    // The whole interval counts as moving if the later sample's speed is at least
                    // MovingKmh.
                    if (kmh >= MovingKmh)
                    {
                        movingMs += dtSec * 1000.0;
                        movingKmhSum += kmh;
                        movingTicks++;
                    }
                }
            }
        }
        // Duration comes from the log, not from the samples, and is truncated to whole seconds.
        s.DurationSec = (int)(log.DurationMs / 1000.0);
        s.MovingSec = (int)(movingMs / 1000.0);
        s.MaxKmh = maxKmh;
        // This is a plain mean over moving samples, not distance divided by moving time.
        s.AvgMovingKmh = movingTicks > 0 ? movingKmhSum / movingTicks : 0;
        s.MaxPwm = maxPwm;
        s.MaxTempC = maxTemp == double.MinValue ? 0 : maxTemp;
        s.MaxBatteryA = maxA;
        s.MinVoltageV = minV == double.MaxValue ? 0 : minV;
        s.MaxVoltageV = maxV;
        s.Wh = wh;
        // Without readable voltage the voltage fields and Wh become 0, and the flag marks them as
        // unknown.
        if (log.VoltsUnknown)
        {
            s.VoltsUnknown = true;
            s.MinVoltageV = 0; s.MaxVoltageV = 0; s.Wh = 0;
        }
        s.StartOdoM = firstOdo;
        s.EndOdoM = haveOdo ? lastOdo : 0;
        // дистанция по одометру; без него — интеграл скорости
        if (haveOdo && lastOdo >= firstOdo)
        {
            s.DistanceM = lastOdo - firstOdo;
        }
        else
        {
            double gapD = 0;
            for (int i = 1; i < log.Samples.Count; i++)
            {
                double d = (log.Samples[i].Ms - log.Samples[i - 1].Ms) / 1000.0;
                if (d > 0 && d <= MaxGapSec) gapD += Math.Abs(log.Samples[i].SpeedKmh) / 3.6 * d;
            }
            s.DistanceM = (long)gapD;
        }

        // The sign check runs on the final distance in km. It is skipped when voltage is unknown,
        // because Wh is then 0.
        if (!s.VoltsUnknown &&
            CurrentSignRule.LooksInverted(s.Wh, s.DistanceM / 1000.0))
            s.Wh = -s.Wh;

        // Blank marks and flip marks are left out. A mark counts as an alarm when its text starts
        // with the alarm word, in any letter case.
        foreach (var (ms, text) in log.Marks)
        {
            if (string.IsNullOrWhiteSpace(text) || text == CurrentSignRule.FlipMark) continue;
            s.Events.Add(new RideEvent { Ms = ms, Text = text });
            if (text.StartsWith("оповещение", StringComparison.OrdinalIgnoreCase)) s.AlarmCount++;
        }
        // If this stage throws, Skill and Digest are dropped but the rest of the summary is kept.
        try
        {
            var sec = RideSeconds.Build(log);
            if (sec.Count >= 2)
            {
                s.Skill = RideSkillCalc.Compute(sec);
                s.Digest = RideDigestCalc.Compute(sec, log.VoltsUnknown);
                // метрики в момент каждого события — по ряду секунд
                foreach (var ev in s.Events)
                {
                    // Integer division maps an event to its second: 12750 ms gives index 12.
                    // Negative moments and indices past the series end get no metrics.
                    long si = ev.Ms / 1000;
                    if (ev.Ms < 0 || si >= sec.Count) continue;
                    int k = (int)si;
                    if (!double.IsNaN(sec.Kmh[k])) ev.Kmh = Math.Round(sec.Kmh[k], 1);
                    // PWM is attached only when the skill analysis found PWM data.
                    if (!double.IsNaN(sec.Pwm[k]) && s.Skill.HasPwm) ev.Pwm = Math.Round(sec.Pwm[k], 0);
                    if (!double.IsNaN(sec.Volt[k]) && !log.VoltsUnknown) ev.Volt = Math.Round(sec.Volt[k], 1);
                }
            }
        }
        catch
        {
            s.Skill = null;
            s.Digest = null;
        }

        // GPS-health и мини-трек
        {
            int filled = 0, holes = 0;
            long lastHole = long.MinValue;
            var gapRatios = new List<double>();   // отношение скорости по GPS к скорости колеса
            foreach (var p2 in log.Samples)
            {
                if (p2.Lat == null) continue;
                filled++;
                // A hole is counted when the time since the previous GPS sample exceeds
                // RideScreen.GpsGapMs. Samples without GPS do not reset that time.
                if (lastHole != long.MinValue && p2.Ms - lastHole > RideScreen.GpsGapMs) holes++;
                lastHole = p2.Ms;
                // Both speeds must be above 10 km/h, so slow riding cannot skew the ratio with
                // small divisors.
                if (p2.GpsKmh is { } gk && gk > 10.0 && Math.Abs(p2.SpeedKmh) > 10.0)
                    gapRatios.Add(gk / Math.Abs(p2.SpeedKmh));
            }
            // Percentage of all samples that carry a latitude, rounded to 0.1.
            s.GpsPct = Math.Round(100.0 * filled / log.Samples.Count, 1);
            s.GpsHoles = holes;
            // After sorting, index Count/2 gives the median, or the upper middle value when the
            // count is even.
            if (gapRatios.Count >= 30) { gapRatios.Sort(); s.GpsSpeedRatio = Math.Round(gapRatios[gapRatios.Count / 2], 3); }
            // A failure in RideMetrics is swallowed, and the bands, resistance and temperature
            // fields stay null.
            try
            {
                var bands = RideMetrics.GpsBands(log);
                s.GpsBands = bands.Count > 0 ? bands : null;
                var rb = RideMetrics.BatteryResistance(log);
                if (rb is { } bb) { s.BatteryMilliOhm = bb.Item1; s.BatteryWindows = bb.Item2; }
                var st = RideMetrics.Temps(log);
                if (st is { } tt) { s.TempMedianC = tt.Item1; s.TempHighC = tt.Item2; }
            }
            catch { }
            var withGps = log.Samples.Where(p => p.Lat != null).ToList();
            if (withGps.Count >= 2)
            {
                // Every step-th GPS sample is kept, starting with the first, rounded to six
                // decimal places.
                int step = Math.Max(1, withGps.Count / MiniPoints);
                for (int i = 0; i < withGps.Count; i += step)
                {
                    s.Lat.Add(Math.Round(withGps[i].Lat.Value, 6));
                    s.Lon.Add(Math.Round(withGps[i].Lon.Value, 6));
                }
            }
        }

        return s;
    }

    /// <summary>Строка для списка поездок.</summary>
    public string Line()
    {
        var ic = CultureInfo.InvariantCulture;
        // For example, 3725 s gives hours 1 and minutes 2, while 1500 s goes below the hour branch
        // as 25 minutes.
        var len = DurationSec >= 3600 ? L.F("track.dur.hm", DurationSec / 3600, DurationSec % 3600 / 60) : L.F("track.dur.m", DurationSec / 60);
        // Invariant culture keeps the decimal separator fixed whatever the phone's locale.
        return L.F("ridest.line", Km.ToString("0.0", ic), len, MaxKmh.ToString("0", ic));
    }
}
