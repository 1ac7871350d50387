namespace EucAppProject.Mobile.Services;

using Microsoft.Maui.Storage;

/// <summary>Persistent settings of the capture module, stored in Preferences
/// under the <c>cap_</c> prefix. Shared by the capture layer and the
/// settings screen.</summary>
public static class CaptureSettings
{
    private const string P = "cap_";

    public const int DefPollSeconds = 3;
    public const double DefMinStepMeters = 10;
    public const double DefCloseMeters = 30;
    public const int DefMinPointsBack = 12;
    /// <summary>Fixes with a worse accuracy radius are rejected.</summary>
    public const double DefMaxAccuracyMeters = 50;
    public const int DefMaxFixAgeSeconds = 300;
    /// <summary>Smallest captured area that counts.</summary>
    public const double DefMinAreaHectares = 0.1;

    /// <summary>Log module name for capture messages.</summary>
    public const string LogModule = "capture";

    private static int GetInt(string key, int def) => Preferences.Get(P + key, def);
    private static void SetInt(string key, int v) => Preferences.Set(P + key, v);
    private static double GetD(string key, double def) => Preferences.Get(P + key, def);
    private static void SetD(string key, double v) => Preferences.Set(P + key, v);
    private static bool GetB(string key, bool def) => Preferences.Get(P + key, def);
    private static void SetB(string key, bool v) => Preferences.Set(P + key, v);

    public static int PollSeconds
    {
        // Values read from storage are clamped too, so a stored value written by anything other
        // than this setter still lands in 1..15 seconds.
        get => Math.Clamp(GetInt("poll_sec", DefPollSeconds), 1, 15);
        set => SetInt("poll_sec", Math.Clamp(value, 1, 15));
    }

    public static double MinStepMeters
    {
        // Clamped to [2 .. DefMaxAccuracyMeters].
        get => Math.Clamp(GetD("min_step_m", DefMinStepMeters), 2,
                          DefMaxAccuracyMeters);
        set => SetD("min_step_m", Math.Clamp(value, 2, DefMaxAccuracyMeters));
    }

    /// <summary>One-time migration of the stored accuracy radius. Returns
    /// true when the stored value was changed.</summary>
    public static bool MigrateAccuracy202()
    {
        // The done flag is set before the value is read, so the migration runs at most once even
        // if the rest of the method throws.
        if (GetB("acc_202_done", false)) return false;
        SetB("acc_202_done", true);
        double cur = GetD("max_acc_m", DefMaxAccuracyMeters);
        double mig = AccuracyMigration.Migrated(cur, false);
        // An unchanged value is not written back, and the method reports false so callers show
        // nothing.
        if (mig == cur) return false;
        SetD("max_acc_m", mig);
        return true;
    }

    public static double MaxAccuracyMeters
    {
        get => Math.Clamp(GetD("max_acc_m", DefMaxAccuracyMeters), 0, 200);
        set => SetD("max_acc_m", Math.Clamp(value, 0, 200));
    }

    public static double MaxSpeedKmh
    {
        get => Math.Clamp(GetD("max_speed_kmh", 90), 0, 150);
        set => SetD("max_speed_kmh", Math.Clamp(value, 0, 150));
    }

    /// <summary>Use all location sources.</summary>
    public static bool GpsAllSources
    {
        get => GetB("all_sources", true);
        set => SetB("all_sources", value);
    }

    public static int MaxFixAgeSeconds
    {
        get => Math.Clamp(GetInt("max_age_s", DefMaxFixAgeSeconds), 0, 3600);
        set => SetInt("max_age_s", Math.Clamp(value, 0, 3600));
    }

    public static double CloseMeters
    {
        // Clamped to [DefMinStepMeters .. 100].
        get => Math.Clamp(GetD("close_m", DefCloseMeters), DefMinStepMeters, 100);
        set => SetD("close_m", Math.Clamp(value, DefMinStepMeters, 100));
    }

    public static int MinPointsBack
    {
        get => Math.Clamp(GetInt("min_back", DefMinPointsBack), 4, 60);
        set => SetInt("min_back", Math.Clamp(value, 4, 60));
    }

    /// <summary>Closing the ring inside the territory is always on.</summary>
    public static bool TerritoryClose => true;

    /// <summary>True when a stored preference had switched territory closing
    /// off and this has not been acknowledged yet. Never throws.</summary>
    public static bool TerritoryCloseWasOff()
    {
        try
        {
            // Reports the notice only when the key exists and was explicitly false; a missing key
            // counts as closing on.
            return !GetB("terr_close_noted", false) &&
                   Preferences.ContainsKey(P + "terr_close") &&
                   !Preferences.Get(P + "terr_close", true);
        }
        catch { return false; }
    }

    /// <summary>Marks the one-time notice as shown.</summary>
    public static void TerritoryCloseNoted()
    {
        try { SetB("terr_close_noted", true); } catch { }
    }

    /// <summary>Distance away from the territory, clamped to
    /// [DefMinStepMeters .. 300].</summary>
    public static double TerritoryAwayMeters
    {
        // The default of 40 m is repeated in ResetToDefaults, so both must change together.
        get => Math.Clamp(GetD("terr_away_m", 40), DefMinStepMeters, 300);
        set => SetD("terr_away_m", Math.Clamp(value, DefMinStepMeters, 300));
    }

    /// <summary>Minimum captured area in hectares.</summary>
    public static double MinAreaHectares
    {
        get => Math.Clamp(GetD("min_area_ha", DefMinAreaHectares), 0.005, 5.0);
        set => SetD("min_area_ha", Math.Clamp(value, 0.005, 5.0));
    }

    /// <summary>One-time migration of the stored minimum area. Returns true
    /// when the stored value was changed.</summary>
    public static bool MigrateMinArea219()
    {
        // Same one-shot pattern as the accuracy migration: the flag is stored first, so a value
        // changed later by the user is never migrated again.
        if (GetB("min_area_219_done", false)) return false;
        SetB("min_area_219_done", true);
        double cur = GetD("min_area_ha", DefMinAreaHectares);
        double mig = AccuracyMigration.MinAreaMigrated(cur);
        // Exact equality is enough here because an untouched value comes back as the same double
        // that was read.
        if (mig == cur) return false;
        SetD("min_area_ha", mig);
        return true;
    }

    /// <summary>Distance milestone spoken cue, km step (0 = off).</summary>
    public static double VoiceMilestoneKm
    {
        // The upper bound reuses DefMinStepMeters as a number, which caps the milestone at 10 km.
        get => Math.Clamp(GetD("voice_km", 1.0), 0, DefMinStepMeters);
        set => SetD("voice_km", Math.Clamp(value, 0, DefMinStepMeters));
    }

    /// <summary>Time pulse, minutes (0 = off).</summary>
    public static int VoicePulseMinutes
    {
        get => Math.Clamp(GetInt("voice_min", 5), 0, 30);
        set => SetInt("voice_min", Math.Clamp(value, 0, 30));
    }

    /// <summary>Event cues.</summary>
    public static bool VoiceEvents
    {
        get => GetB("voice_events", true);
        set => SetB("voice_events", value);
    }

    /// <summary>Whether the given cue is on; cues that inherit the legacy
    /// switch default to <see cref="VoiceEvents"/>.</summary>
    public static bool VoiceOn(CaptureVoiceKind kind)
    {
        // Cues that do not inherit the legacy switch default to on; inheriting cues default to
        // whatever VoiceEvents is.
        bool def = !CaptureVoice.InheritsLegacy(kind) || VoiceEvents;
        return GetB(CaptureVoice.KeyOf(kind), def);
    }

    public static void SetVoiceOn(CaptureVoiceKind kind, bool on) =>
        SetB(CaptureVoice.KeyOf(kind), on);

    public static bool KeepScreenOn
    {
        get => GetB("keep_screen", true);
        set => SetB("keep_screen", value);
    }

    public static bool WakeLock
    {
        get => GetB("wakelock", true);
        set => SetB("wakelock", value);
    }

    public static bool FileLog
    {
        get => GetB("file_log", false);
        set => SetB("file_log", value);
    }

    public static bool ShowFixFlashes
    {
        get => GetB("flashes", true);
        set => SetB("flashes", value);
    }

    /// <summary>Resets all capture settings to their defaults.</summary>
    public static void ResetToDefaults()
    {
        ShowFixFlashes = true;
        GpsAllSources = true;
        MaxFixAgeSeconds = DefMaxFixAgeSeconds;
        PollSeconds = DefPollSeconds;
        MinStepMeters = DefMinStepMeters;
        MaxAccuracyMeters = DefMaxAccuracyMeters;
        CloseMeters = DefCloseMeters;
        MinPointsBack = DefMinPointsBack;
        TerritoryAwayMeters = 40;
        MaxSpeedKmh = 90;
        VoiceMilestoneKm = 1.0;
        VoicePulseMinutes = 5;
        VoiceEvents = true;
        // Each per-cue key is written as true explicitly, so cues no longer fall back to
        // VoiceEvents after a reset.
        foreach (var v in CaptureVoice.All) SetVoiceOn(v.Item1, true);
        MinAreaHectares = DefMinAreaHectares;
        KeepScreenOn = true;
        WakeLock = true;
        FileLog = false;
    }

    /// <summary>One-tap tracking preset: restores the GPS tracking values
    /// to their defaults.</summary>
    public static void ApplyGamePreset()
    {
        // Unlike ResetToDefaults, this leaves closing, area, voice and screen settings untouched.
        GpsAllSources = true;
        MaxFixAgeSeconds = DefMaxFixAgeSeconds;
        PollSeconds = DefPollSeconds;
        MinStepMeters = DefMinStepMeters;
        MaxAccuracyMeters = DefMaxAccuracyMeters;
        MaxSpeedKmh = 90;
    }
}
