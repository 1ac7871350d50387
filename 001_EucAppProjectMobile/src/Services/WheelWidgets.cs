/*
 * Describes each tile kind a wheel dashboard can show and turns state into display text. All
 * builds the catalogue of titles, short labels, units and data sources from localized strings;
 * Info looks a kind up in it, and TileLabel and UnitFor derive header text and unit, swapping
 * metric units for imperial ones by comparing localized unit strings. Value picks the source a
 * kind needs (connection flags, the live state or the trip accumulator), converts to imperial when
 * L.Units asks for it, and formats with the current culture, showing "—" when that source is
 * missing.
 */
using System.Globalization;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Catalogue entry: Short is the compact tile label, Unit the metric unit text that TileLabel and
/// UnitFor may convert, and Source marks where the value comes from.
/// </summary>
public sealed record WidgetInfo(WheelWidgetKind Kind, string Title, string Short, string Unit, WidgetSource Source, string Note);

public static class WheelWidgets {
    // Representative worst-case text for one-size-fits-all tiles: signs, the locale decimal,
    // and the widest label (link-state string) big enough to sit on a single line.
    public static string WidestSample(WheelWidgetKind k) => k switch {
        WheelWidgetKind.OdoTotal => "14 218",
        WheelWidgetKind.TripDistance => "1024,8",
        WheelWidgetKind.Power or WheelWidgetKind.MaxPower => "-3 480",
        WheelWidgetKind.WattHours => "1 214",
        WheelWidgetKind.MovingTime or WheelWidgetKind.TotalTime => "10:47:59",
        WheelWidgetKind.PhaseCurrent or WheelWidgetKind.MaxPhaseCurrent => "-128,5",
        WheelWidgetKind.BatteryCurrent or WheelWidgetKind.MaxBatteryCurrent => "-88,5",
        WheelWidgetKind.Voltage or WheelWidgetKind.MinVoltage => "170,9",
        WheelWidgetKind.CellVolts => "4,20",
        WheelWidgetKind.WhPerKm => "188,8",
        WheelWidgetKind.LinkState => L.T("wwidget.link.lost"),
        WheelWidgetKind.PedalMode => L.T("wwidget.pedal_mode"),
        _ => "-188,8",
    };

    /// <summary>
    /// Expression-bodied, so each read builds a new list and calls L.T again, picking up the
    /// current language; Info scans it on every call. Temperature's short label is a literal "°C",
    /// equal to its unit.
    /// </summary>
    public static IReadOnlyList<WidgetInfo> All => new List<WidgetInfo> {
        new(WheelWidgetKind.GaugeCluster,      L.T("wwidget.k.gauge_cluster.title"),     L.T("wwidget.k.gauge_cluster.short"),     "",    WidgetSource.Computed, L.T("wwidget.k.gauge_cluster.note")),
        new(WheelWidgetKind.Pwm,               L.T("wwidget.k.pwm.title"),               L.T("wwidget.k.pwm.short"),               "%",   WidgetSource.FromWheel, L.T("wwidget.k.pwm.note")),
        new(WheelWidgetKind.Speed,             L.T("wwidget.k.speed.title"),             L.T("wwidget.k.speed.short"),             L.T("wwidget.u.kmh"), WidgetSource.FromWheel, L.T("wwidget.k.speed.note")),
        new(WheelWidgetKind.Voltage,           L.T("wwidget.k.voltage.title"),           L.T("wwidget.k.voltage.short"),           L.T("wwidget.u.v"), WidgetSource.FromWheel, L.T("wwidget.k.voltage.note")),
        new(WheelWidgetKind.CellVolts,         L.T("wwidget.k.cell_volts.title"),        L.T("wwidget.k.cell_volts.short"),        L.T("wwidget.u.v"), WidgetSource.Computed, L.T("wwidget.k.cell_volts.note")),
        new(WheelWidgetKind.BatteryPercent,    L.T("wwidget.k.battery_percent.title"),   L.T("wwidget.k.battery_percent.short"),   "%",   WidgetSource.Stub,     L.T("wwidget.k.battery_percent.note")),
        new(WheelWidgetKind.BatteryCurrent,    L.T("wwidget.k.battery_current.title"),   L.T("wwidget.k.battery_current.short"),   L.T("wwidget.u.a"), WidgetSource.FromWheel, L.T("wwidget.k.battery_current.note")),
        new(WheelWidgetKind.PhaseCurrent,      L.T("wwidget.k.phase_current.title"),     L.T("wwidget.k.phase_current.short"),     L.T("wwidget.u.a"), WidgetSource.FromWheel, L.T("wwidget.k.phase_current.note")),
        new(WheelWidgetKind.Temperature,       L.T("wwidget.k.temperature.title"),       "°C",  "°C",  WidgetSource.FromWheel, L.T("wwidget.k.temperature.note")),
        new(WheelWidgetKind.BatteryTemp,       L.T("wwidget.k.battery_temp.title"),      L.T("wwidget.k.battery_temp.short"),      "°C",  WidgetSource.FromWheel, L.T("wwidget.k.battery_temp.note")),
        new(WheelWidgetKind.Power,             L.T("wwidget.k.power.title"),             L.T("wwidget.k.power.short"),             L.T("wwidget.u.w"), WidgetSource.Computed, L.T("wwidget.k.power.note")),
        new(WheelWidgetKind.OdoTotal,          L.T("wwidget.k.odo_total.title"),        L.T("wwidget.k.odo_total.short"),        L.T("wwidget.u.km"),   WidgetSource.FromWheel, L.T("wwidget.k.odo_total.note")),
        new(WheelWidgetKind.TripDistance,      L.T("wwidget.k.trip_distance.title"),    L.T("wwidget.k.trip_distance.short"),    L.T("wwidget.u.km"),   WidgetSource.Computed, L.T("wwidget.k.trip_distance.note")),
        new(WheelWidgetKind.MaxSpeed,          L.T("wwidget.k.max_speed.title"),        L.T("wwidget.k.max_speed.short"),        L.T("wwidget.u.kmh"),  WidgetSource.Computed, ""),
        new(WheelWidgetKind.MaxPwm,            L.T("wwidget.k.max_pwm.title"),           L.T("wwidget.k.max_pwm.short"),           "%",   WidgetSource.Computed, L.T("wwidget.k.max_pwm.note")),
        new(WheelWidgetKind.MaxTemp,           L.T("wwidget.k.max_temp.title"),          L.T("wwidget.k.max_temp.short"),          "°C",  WidgetSource.Computed, ""),
        new(WheelWidgetKind.MaxBatteryCurrent, L.T("wwidget.k.max_battery_current.title"), L.T("wwidget.k.max_battery_current.short"), L.T("wwidget.u.a"), WidgetSource.Computed, ""),
        new(WheelWidgetKind.MaxPhaseCurrent,   L.T("wwidget.k.max_phase_current.title"),  L.T("wwidget.k.max_phase_current.short"),  L.T("wwidget.u.a"), WidgetSource.Computed, ""),
        new(WheelWidgetKind.MaxPower,          L.T("wwidget.k.max_power.title"),         L.T("wwidget.k.max_power.short"),         L.T("wwidget.u.w"),  WidgetSource.Computed, L.T("wwidget.k.max_power.note")),
        new(WheelWidgetKind.MinVoltage,        L.T("wwidget.k.min_voltage.title"),       L.T("wwidget.k.min_voltage.short"),       L.T("wwidget.u.v"),  WidgetSource.Computed, L.T("wwidget.k.min_voltage.note")),
        new(WheelWidgetKind.WattHours,         L.T("wwidget.k.watt_hours.title"),        L.T("wwidget.k.watt_hours.short"),        L.T("wwidget.u.wh"),  WidgetSource.Computed, L.T("wwidget.k.watt_hours.note")),
        new(WheelWidgetKind.WhPerKm,           L.T("wwidget.k.wh_per_km.title"),         L.T("wwidget.k.wh_per_km.short"),         L.T("wwidget.u.wh_km"), WidgetSource.Computed, L.T("wwidget.k.wh_per_km.note")),
        new(WheelWidgetKind.RangeLeft,         L.T("wwidget.k.range_left.title"),        L.T("wwidget.k.range_left.short"),        L.T("wwidget.u.km"),  WidgetSource.Stub,     L.T("wwidget.k.range_left.note")),
        new(WheelWidgetKind.AvgMovingSpeed,    L.T("wwidget.k.avg_moving_speed.title"),  L.T("wwidget.k.avg_moving_speed.short"),  L.T("wwidget.u.kmh"), WidgetSource.Computed, L.T("wwidget.k.avg_moving_speed.note")),
        new(WheelWidgetKind.MovingTime,        L.T("wwidget.k.moving_time.title"),       L.T("wwidget.k.moving_time.short"),       "",    WidgetSource.Computed, ""),
        new(WheelWidgetKind.TotalTime,         L.T("wwidget.k.total_time.title"),         L.T("wwidget.k.total_time.short"),         "",    WidgetSource.Computed, ""),
        // Stored modes, read from the wheel.
        new(WheelWidgetKind.PedalMode,         L.T("wwidget.k.pedal_mode.title"),         L.T("wwidget.k.pedal_mode.short"),         "",   WidgetSource.FromWheel, L.T("wwidget.k.pedal_mode.note")),
        new(WheelWidgetKind.PwmBeep,           L.T("wwidget.k.pwm_beep.title"),           L.T("wwidget.k.pwm_beep.short"),           "%",  WidgetSource.FromWheel, L.T("wwidget.k.pwm_beep.note")),
        // Ride settings, read from the wheel.
        new(WheelWidgetKind.BrakePercent,      L.T("wwidget.k.brake_percent.title"),      L.T("wwidget.k.brake_percent.short"),      "%",  WidgetSource.FromWheel, ""),
        new(WheelWidgetKind.ExtremeFlag,       L.T("wwidget.k.extreme_flag.title"),       L.T("wwidget.k.extreme_flag.short"),       "",   WidgetSource.FromWheel, ""),
        // Phone-side receive rate.
        new(WheelWidgetKind.FramesPerSec,      L.T("wwidget.k.frames_per_sec.title"),      L.T("wwidget.k.frames_per_sec.short"),      "",   WidgetSource.Phone,    L.T("wwidget.k.frames_per_sec.note")),
        // Link / connection state.
        new(WheelWidgetKind.LinkState,         L.T("wwidget.k.link_state.title"),         L.T("wwidget.k.link_state.short"),         "",   WidgetSource.Phone,    ""),
    };

    /// <summary>
    /// Kinds missing from All get a placeholder whose title and short label are the enum name, with
    /// no unit and Computed source, so callers never get null.
    /// </summary>
    public static WidgetInfo Info(WheelWidgetKind k) => All.FirstOrDefault(x => x.Kind == k)
        ?? new WidgetInfo(k, k.ToString(), k.ToString(), "", WidgetSource.Computed, "");

    public static string TileLabel(WidgetInfo info) {
        string shortLabel = info.Short ?? "";
        string unit = info.Unit ?? "";
        // Imperial swaps the unit only on an exact match with a localized metric unit; the short
        // label gets speed, energy-per-distance and °C text replaced anywhere inside it, but
        // kilometres only when the whole label equals the km string, so longer words containing it
        // stay intact.
        if (L.Units == EucAppProject.Shared.UnitSystem.Imperial) {
            string kmh = L.T("wwidget.u.kmh"), mph = L.T("unit.mph");
            string km = L.T("wwidget.u.km"), mi = L.T("unit.mi");
            string whKm = L.T("wwidget.u.wh_km"), whMi = L.T("wwidget.u.wh_mi");
            if (unit == kmh) unit = mph;
            else if (unit == km) unit = mi;
            else if (unit == "°C") unit = "°F";
            else if (unit == whKm) unit = whMi;
            shortLabel = shortLabel.Replace(whKm, whMi).Replace(kmh, mph).Replace("°C", "°F");
            if (shortLabel == km) shortLabel = mi;
        }
        // Joining, traced: short "Speed" with unit "km/h" gives "Speed, km/h"; Temperature's short
        // and unit are both "°C", so only "°C" (or "°F" in imperial) is returned; a short label
        // already ending in its unit is used alone so the unit isn't repeated.
        if (string.IsNullOrEmpty(unit)) return shortLabel;
        if (string.IsNullOrEmpty(shortLabel)) return unit;
        if (shortLabel == unit) return shortLabel;
        if (shortLabel.EndsWith(unit, StringComparison.Ordinal)) return shortLabel;
        return $"{shortLabel}, {unit}";
    }

    public static string TileLabel(WheelWidgetKind k) => TileLabel(Info(k));

    /// <summary>
    /// Takes the unit system from the caller instead of the current L.Units setting.
    /// </summary>
    public static string UnitFor(WheelWidgetKind k, EucAppProject.Shared.UnitSystem units) => UnitFor(Info(k), units);

    /// <summary>
    /// Uses the current L.Units setting.
    /// </summary>
    public static string UnitFor(WheelWidgetKind k) => UnitFor(Info(k), L.Units);

    /// <summary>
    /// Same exact-match unit swap as TileLabel without a label; units with no imperial counterpart,
    /// such as % or the volt, amp and watt strings, pass through unchanged.
    /// </summary>
    public static string UnitFor(WidgetInfo info, EucAppProject.Shared.UnitSystem units) {
        string unit = info.Unit ?? "";
        if (units == EucAppProject.Shared.UnitSystem.Imperial) {
            string kmh = L.T("wwidget.u.kmh"), mph = L.T("unit.mph");
            string km = L.T("wwidget.u.km"), mi = L.T("unit.mi");
            string whKm = L.T("wwidget.u.wh_km"), whMi = L.T("wwidget.u.wh_mi");
            if (unit == kmh) unit = mph;
            else if (unit == km) unit = mi;
            else if (unit == "°C") unit = "°F";
            else if (unit == whKm) unit = whMi;
        }
        return unit;
    }

    /// <summary>
    /// Only these four kinds are excluded; every other kind, Stub ones included, returns true.
    /// </summary>
    public static bool SupportsChart(WheelWidgetKind k) => k switch {
        WheelWidgetKind.PedalMode or WheelWidgetKind.ExtremeFlag
        or WheelWidgetKind.LinkState or WheelWidgetKind.GaugeCluster => false,
        _ => true,
    };

    // Value for a tile, formatted in the user's units. Needs the live frame (for instantaneous
    // values) or the latest trip accumulator (for trip-derived values); returns "—" when the source it
    // needs isn't available — never a fake number. `connected`/`linkLost` drive LinkState.
    public static string Value(WheelWidgetKind k, SvState? s, WheelTrip? trip, int cellCount = 40, long framesPerSec = 0, bool connected = false, bool linkLost = false) {
        // LinkState and FramesPerSec are answered before the null check on s, so they show text
        // even with no state: not connected reads as none, otherwise lost or ok depending on
        // linkLost.
        if (k == WheelWidgetKind.LinkState) {
            if (!connected) return L.T("wwidget.link.none");
            return linkLost ? L.T("wwidget.link.lost") : L.T("wwidget.link.ok");
        }
        // Plain integer digits in the current culture.
        if (k == WheelWidgetKind.FramesPerSec) return framesPerSec.ToString();
        // Every remaining kind needs the state; without it nothing is shown.
        if (s == null) return "—";
        WheelTrip? t = trip;
        var imp = L.Units == EucAppProject.Shared.UnitSystem.Imperial;
        // These converters act only in imperial mode; voltage, current, power and percentages have
        // no imperial form and are never passed through them.
        double Spd(double v) => imp ? EucAppProject.Shared.UnitsRule.ToUser(EucAppProject.Shared.UnitKind.Speed, v, L.Units) : v;
        double Dst(double v) => imp ? EucAppProject.Shared.UnitsRule.ToUser(EucAppProject.Shared.UnitKind.Distance, v, L.Units) : v;
        double Tmp(double v) => imp ? EucAppProject.Shared.UnitsRule.ToUser(EucAppProject.Shared.UnitKind.Temperature, v, L.Units) : v;
        switch (k) {
            // Speed is shown unsigned, so a reading of -12.34 displays as 12.3.
            case WheelWidgetKind.Speed:          return s.HasLive ? F(Spd(Math.Abs(s.SpeedKmh)), 1) : "—";
            case WheelWidgetKind.Voltage:        return s.HasLive && s.PackVoltsKnown ? F(s.VoltageV, 1) : "—";
            case WheelWidgetKind.Pwm:            return s.HasLive ? F(s.PwmPercent, 1) : "—";
            case WheelWidgetKind.BatteryCurrent: return s.HasLive ? F(s.BatteryA, 2) : "—";
            case WheelWidgetKind.PhaseCurrent:   return s.HasLive ? F(s.PhaseA, 1) : "—";
            case WheelWidgetKind.Temperature:    return s.HasLive ? F(Tmp(s.TempC), 1) : "—";
            case WheelWidgetKind.BatteryTemp:    return s.HasLive && s.HasBatteryTemp ? F(Tmp(s.BatteryTempC), 1) : "—";
            case WheelWidgetKind.Power:          return s.HasLive && s.PackVoltsKnown ? F(s.PowerW, 0) : "—";
            case WheelWidgetKind.BatteryPercent: return s.BatteryKnown ? F(s.BatteryPercent, 0) : "—";
            // Pack voltage divided by the state's cell count, e.g. 84.0 V over 20 cells gives
            // 4.20; a zero count shows "—" instead of dividing by zero.
            case WheelWidgetKind.CellVolts:      { int c = s.CalcCells; return s.HasLive && c > 0 ? F(s.VoltageV / c, 2) : "—"; }
            // TotalMeters is metres; dividing by 1000.0 gives km before any mile conversion.
            case WheelWidgetKind.OdoTotal:       return s.HasOdometer ? F(Dst(s.TotalMeters / 1000.0), 1) : "—";
            // Goes through TripMeters, so a supplied trip accumulator takes precedence over the
            // wheel's trip counter.
            case WheelWidgetKind.TripDistance:   return s.HasOdometer ? F(Dst(TripMeters(s, trip) / 1000.0), 2) : "—";
            case WheelWidgetKind.PedalMode:      return s.HasModes ? WheelParams.PedalModeName(s.PedalMode) : "—";
            case WheelWidgetKind.PwmBeep:        return s.HasModes ? s.PwmBeepPercent.ToString() : "—";
            case WheelWidgetKind.BrakePercent:   return s.HasSettings ? s.BrakePercent.ToString() : "—";
            case WheelWidgetKind.ExtremeFlag:    return s.HasSettings ? s.ExtremeFlag.ToString() : "—";
        }
        // Kinds not handled above are trip-derived and need the accumulator; the
        // pack-voltage-based ones also need PackVoltsKnown from the state.
        if (t == null) return "—";
        switch (k) {
            case WheelWidgetKind.MaxSpeed:           return F(Spd(t.MaxSpeedKmh), 1);
            case WheelWidgetKind.MaxPwm:             return F(t.MaxPwmPercent, 1);
            case WheelWidgetKind.MaxTemp:            return F(Tmp(t.MaxTempC), 1);
            case WheelWidgetKind.MaxBatteryCurrent:  return F(t.MaxBatteryA, 1);
            case WheelWidgetKind.MaxPhaseCurrent:    return F(t.MaxPhaseA, 1);
            case WheelWidgetKind.MinVoltage:         return s.PackVoltsKnown ? F(t.VoltageOrZero, 1) : "—";
            case WheelWidgetKind.WattHours:          return s.PackVoltsKnown ? F(t.WattHours, 1) : "—";
            case WheelWidgetKind.MaxPower:           return s.PackVoltsKnown ? F(t.MaxPowerW, 0) : "—";
            // Uses the wheel's own trip counter rather than TripMeters(s, t); a zero or negative
            // average shows "—".
            case WheelWidgetKind.AvgMovingSpeed:     { double v = s.HasOdometer ? t.AvgMovingKmh(s.TripMeters) : 0; return v > 0 ? F(Spd(v), 1) : "—"; }
            // Dst(1.0) is one kilometre in user units (1 in metric), so dividing rescales Wh per
            // km to energy per user distance unit; zero or below shows "—".
            case WheelWidgetKind.WhPerKm:            { double v = s.HasOdometer && s.PackVoltsKnown ? t.WhPerKm(TripMeters(s, t)) : 0; return v > 0 ? F(v / Dst(1.0), 0) : "—"; }
            // Energy left is Wh used per percent of battery spent times the percent remaining,
            // with the spent percent floored at 1 so a tiny or zero drop can't inflate the
            // estimate or divide by zero: 300 Wh over 20 spent percent is 15 Wh per percent, 60%
            // left gives 900 Wh, and at 25 Wh/km that is 36 km before conversion.
            case WheelWidgetKind.RangeLeft:          { double whkm = s.HasOdometer ? t.WhPerKm(TripMeters(s, t)) : 0; if (whkm <= 0 || !s.HasLive) return "—"; double estWh = t.WattHours > 0 && s.BatteryKnown && s.BatteryPercent > 0 ? (t.WattHours / Math.Max(1.0, t.SpentPercent(s.BatteryPercent))) * s.BatteryPercent : 0; return estWh > 0 ? F(Dst(estWh / whkm), 0) : "—"; }
            // Moving and overall trip seconds, both formatted by Hms.
            case WheelWidgetKind.MovingTime:         return Hms(t.MovingSeconds);
            case WheelWidgetKind.TotalTime:          return Hms(t.Seconds);
            default:                                 return "—";
        }
    }

    // Trip distance in metres: from the trip accumulator when there is one, else the wheel's trip counter.
    public static long TripMeters(SvState s, WheelTrip? trip) => trip?.Meters(s.TripMeters) ?? s.TripMeters;

    /// <summary>
    /// Fixed-point with the given decimals and the current culture's separator, e.g. F(3.456, 2)
    /// gives 3.46, or 3,46 where the decimal is a comma.
    /// </summary>
    static string F(double v, int digits) => v.ToString("F" + digits.ToString(), CultureInfo.CurrentCulture);
    /// <summary>
    /// Negative input counts as zero, and under an hour the hour is omitted: 125 gives 2:05 and
    /// 3725 gives 1:02:05.
    /// </summary>
    public static string Hms(int seconds) {
        if (seconds < 0) seconds = 0;
        int h = seconds / 3600, m = (seconds % 3600) / 60, s = seconds % 60;
        return h <= 0 ? $"{m}:{s:00}" : $"{h}:{m:00}:{s:00}";
    }
}
