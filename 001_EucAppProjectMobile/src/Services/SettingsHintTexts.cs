/*
 * Builds the title and text of a setting's hint from language resources keyed "hint.<key>",
 * falling back to a shared missing-hint pair when that key is absent. Get asks Args for positional
 * values; keys with a switch case get figures quoted through UnitText in the active unit system,
 * and all others are translated as plain text. Each lookup goes through the passed ILangText when
 * one is given and through L otherwise.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

// Resolves a setting's hint title and text from the language resources. Some hints take
// positional arguments, which are filled in here in the user's unit system.
public static class SettingsHintTexts
{
    public static (string Title, string Text) Get(string key, ILangText tx = null)
    {
        // Example: key "cap_close" reads "hint.cap_close" for the text, formatted with one
        // argument, and "hint.cap_close.title" for the title.
        string hintKey = "hint." + key;
        // The presence check uses the same source as Tr, so a hint missing from tx is not looked
        // up in L.
        if (!(tx == null ? L.Has(hintKey) : tx.Has(hintKey)))
            return (Tr(tx, "settings.hint_missing.title"), Tr(tx, "settings.hint_missing"));
        object[] args = Args(key, tx);
        // A null from Args means no placeholders, so the text is translated rather than formatted.
        string text = args == null ? Tr(tx, hintKey) : (tx == null ? L.F(hintKey, args) : tx.F(hintKey, args));
        return (Tr(tx, hintKey + ".title"), text);
    }

    static string Tr(ILangText tx, string key) => tx != null ? tx.T(key) : L.T(key);

    // Under imperial, quotes the slider's own lower or upper bound converted into the user's
    // unit; under metric the metric text is used as it stands.
    static string Bound(UnitSlider s, bool upper, string metricText, ILangText t, double step = 0)
    {
        if (t.Units != UnitSystem.Imperial)
            return metricText;
        // Range is asked for the imperial edges, and the chosen edge goes through FromUser with
        // UnitSystem.Imperial before UnitText.Setting formats it.
        var (lo, hi) = s.Range(UnitSystem.Imperial);
        return UnitText.Setting(s.Kind,
            UnitsRule.FromUser(s.Kind, upper ? hi : lo, UnitSystem.Imperial), metricText, t, step);
    }

    // Positional arguments for hints that quote limits, in the order of their .m{n} / .u{n} lines.
    static object[] Args(string key, ILangText tx)
    {
        // t supplies Units and Has and falls back to L.Book, while M and U hand tx to Tr, which
        // falls back to L on its own.
        ILangText t = tx ?? L.Book;
        string M(int n) => Tr(tx, "hint." + key + ".m" + n);
        // Example: under imperial, "hint.rec_maxspeed.u1.i" replaces "hint.rec_maxspeed.u1" when
        // it exists; otherwise, and under metric, the plain line is used.
        string U(int n) { string u = "hint." + key + ".u" + n; return t.Units == UnitSystem.Imperial && t.Has(u + ".i") ? Tr(tx, u + ".i") : Tr(tx, u); }
        switch (key)
        {
            case "nav_gps_alarm_accuracy":
                // Positions follow the .m and .u numbering: the 50 metre figure with its M(1) text
                // first, U(1) second.
                return new object[] { UnitText.Meters(50, M(1), t), U(1) };
            case "rec_gps_alarm_accuracy":
            case "live_gps_alarm_accuracy":
                return new object[] { U(1) };
            case "rec_minstep":
            case "rec_maxacc":
            case "rec_maxspeed":
                return new object[] { U(1) };
            case "cap_soft":
                return new object[] { UnitText.Meters(10, M(1), t), UnitText.Meters(50, M(2), t) };
            case "cap_minstep":
                return new object[] { UnitText.Meters(10, M(1), t), UnitText.Meters(8, M(2), t) };
            case "cap_maxacc":
                // A figure may repeat because each position has its own .m line; M(2) and M(3)
                // both quote 100 metres.
                return new object[] { UnitText.Meters(50, M(1), t), UnitText.Meters(100, M(2), t), UnitText.Meters(100, M(3), t), UnitText.Meters(50, M(4), t) };
            case "cap_maxspeed":
                return new object[] { UnitText.Kmh(90, M(1), t) };
            case "cap_close":
                return new object[] { UnitText.Meters(30, M(1), t) };
            case "cap_terr_away":
                return new object[] { UnitText.Meters(40, M(1), t) };
            case "cap_min_area":
                // The last entry goes through UnitText.Setting with UnitKind.Area instead of
                // Hectares.
                return new object[] { UnitText.Hectares(0.1, M(1), t), UnitText.Hectares(1, M(2), t), UnitText.Hectares(1, M(3), t), UnitText.Hectares(0.1, M(4), t), UnitText.Setting(UnitKind.Area, 300, M(5), t) };
            // Bound() names the slider's own edges (SettingSliders.FallResume, 3..20).
            case "fall_resume":
                // Both edges use step 1; under metric the M(1) and M(2) texts are returned
                // unchanged.
                return new object[] { Bound(SettingSliders.FallResume, false, M(1), t, 1), Bound(SettingSliders.FallResume, true, M(2), t, 1) };
            case "rec_warmup_acc":
                return new object[] { UnitText.Meters(30, M(1), t), UnitText.Meters(10, M(2), t) };
            default:
                // Keys without a case, as most in ClassIds are, make Get translate the hint
                // without formatting.
                return null;
        }
    }

    // Settings that are classed as hinted for the information indicator.
    public static readonly string[] ClassIds =
    {
        "rec_autoresume", "rec_freshness", "rec_chain", "rec_minstep", "rec_maxspeed",
        "rec_maxacc", "rec_follow", "rec_dash", "rec_flushsec", "rec_flushcount",
        "rec_gpsint", "rec_allsrc", "rec_keepscreen", "rec_wakelock",
        "bc_pulse", "bc_everyn", "bc_duration", "bc_intensity", "bc_follow", "bc_allsrc", "bc_keepscreen", "bc_wakelock", "bc_autostop",
        "app_theme", "map_follow_theme", "app_accent", "app_font", "app_maptext",
        "voice_volume", "voice_duck",
        "rec_autorestart", "rec_bootstart", "bc_bootstart", "bc_autostop_off",
        "app_diaglog", "rec_voice", "rec_voice_milestone", "rec_voice_still", "rec_voice_pulse",
        "rec_gps_alarm", "rec_gps_alarm_silence", "rec_gps_alarm_accuracy", "rec_file_log",
        "live_voice", "live_voice_hunt", "live_voice_pulse",
        "live_gps_alarm", "live_gps_alarm_silence", "live_gps_alarm_accuracy", "live_file_log",
        "app_module_logs",
        "nav_gps_interval", "nav_all_sources", "nav_wakelock", "nav_file_log",
        "nav_heartbeat_m", "nav_heartbeat_min", "nav_gps_alarm", "nav_gps_alarm_silence",
        "nav_gps_alarm_accuracy", "nav_keep_screen",
        "cap_all_sources", "cap_max_age", "cap_soft", "cap_poll", "cap_minstep", "cap_maxacc",
        "cap_maxspeed", "cap_voice_km", "cap_voice_min", "cap_close", "cap_min_area",
        "cap_voice_startstop", "cap_voice_captured", "cap_voice_reject", "cap_voice_holes",
        "cap_voice_terr", "cap_voice_leave", "cap_voice_events", "cap_terr_away", "cap_back",
        "cap_keep_screen", "cap_wakelock", "cap_flashes", "cap_file_log", "cap_bootstart",
        "rec_warmup", "rec_warmup_chain", "rec_warmup_acc",
        "set_tint_unchecked", "notify_confirm", "notify_dismiss",
        "voice_engine", "notify_voice", "notify_diag", "notify_watch", "set_notify_wait",
        "fall_master", "fall_confirm", "fall_loud", "fall_detector", "fall_impact",
        "fall_observe", "fall_resume", "fall_min_ride", "fall_gyro", "fall_test",
        "fall_dm", "fall_nearby", "fall_groups", "fall_sms",
        "profile_name", "wheel_cells",
        "app_lang",
        "app_units"
    };
}

/// <summary>
/// Warn defaults to false, so SettingLine(text) gives a line without the warning flag.
/// </summary>
public readonly record struct SettingLine(string Text, bool Warn = false);
