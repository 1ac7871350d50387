using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Настройки предупреждения о падении. Хранятся локально в <see cref="Preferences"/>.
/// </summary>
public static class FallAlertSettings
{
    private const string KMasterEnabled  = "fall_master_enabled";
    private const string KDmEnabled      = "fall_dm_enabled";
    private const string KDmText         = "fall_dm_text";
    private const string KDmRecipients   = "fall_dm_recipients";
    private const string KNearbyEnabled  = "fall_nearby_enabled";
    private const string KNearbyText     = "fall_nearby_text";
    private const string KNearbyRadiusKm = "fall_nearby_radius_km";
    private const string KGroupsEnabled  = "fall_groups_enabled";
    private const string KGroupsText     = "fall_groups_text";
    private const string KGroupsList     = "fall_groups_list";
    private const string KSmsEnabled     = "fall_sms_enabled";
    private const string KSmsText        = "fall_sms_text";
    private const string KSmsContacts    = "fall_sms_contacts";

    /// <summary>Текст по умолчанию для личных сообщений, соседей и групп.</summary>
    public const string DefaultText = "Возможно, я упал во время поездки. Это автоматическое оповещение из приложения.";

    /// <summary>
    /// Один получатель = GUID + ИМЯ. Имя хранится локально, чтобы список
    /// можно было показать и без связи с сервером.
    /// </summary>
    public readonly record struct FallRecipient(Guid Id, string Name);

    /// <summary>Разбор строки вида "guid|имя". Лишнее / битое — отбрасывается молча.</summary>
    public static List<FallRecipient> ParseRecipients(string raw)
    {
        var list = new List<FallRecipient>();
        if (string.IsNullOrWhiteSpace(raw)) return list;
        foreach (var part in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // A separator at index 0 means an empty id, and -1 means there is none; both lines are
            // skipped.
            var cut = part.IndexOf('|');
            if (cut <= 0) continue;
            var idStr  = part[..cut];
            // Everything after the first '|' is the name, so a name may itself contain '|'. A
            // newline in a name would split the record when it is parsed back.
            var name   = part[(cut + 1)..];
            // Lines whose id is not a valid GUID are dropped without an error, so a damaged record
            // just disappears from the list.
            if (Guid.TryParse(idStr, out var id))
                list.Add(new FallRecipient(id, name));
        }
        return list;
    }

    /// <param name="fresh"><c>(id, имя)</c> только из уже полученных данных — без запросов.</param>
    public static List<FallRecipient> RefreshNames(
        IReadOnlyList<FallRecipient> saved,
        IEnumerable<(Guid Id, string Name)> fresh,
        out bool changed)
        => FallRecipientNames.Refresh(saved.Select(r => (r.Id, r.Name)).ToList(), fresh, out changed)
              .Select(x => new FallRecipient(x.Id, x.Name)).ToList();

    /// <summary>
    /// This is the inverse of ParseRecipients: one "guid|name" per line. The Guid uses the default
    /// "D" format, which Guid.TryParse accepts.
    /// </summary>
    public static string SerializeRecipients(IEnumerable<FallRecipient> items)
        => string.Join("\n", items.Select(r => $"{r.Id}|{r.Name}"));

    // ── поведение оповещения ─────────────────────────────────────────────

    private const string KConfirmSeconds  = "fall_confirm_seconds";
    private const string KLoudSound       = "fall_loud_sound";
    public const  int    ConfirmSecondsMin = 5;
    public const  int    ConfirmSecondsMax = 60;

    /// <summary>
    /// Сколько секунд показывать экран «вы точно в порядке?» перед отправкой
    /// (от <see cref="ConfirmSecondsMin"/> до <see cref="ConfirmSecondsMax"/>).
    /// </summary>
    public static int ConfirmSeconds
    {
        // The clamp is also applied on read, so a stored value outside 5..60 still gives a usable
        // countdown. The default is 20 s.
        get => ClampI(Preferences.Get(KConfirmSeconds, 20), ConfirmSecondsMin, ConfirmSecondsMax);
        set => Preferences.Set(KConfirmSeconds, ClampI(value, ConfirmSecondsMin, ConfirmSecondsMax));
    }

    /// <summary>Ревёт ли телефон на полную громкость.</summary>
    public static bool LoudSound
    {
        get => Preferences.Get(KLoudSound, true);
        set => Preferences.Set(KLoudSound, value);
    }

    // ── обнаружение падения ──────────────────────────────────────────────
    private const string KImpactThresholdG = "fall_impact_g";
    private const string KObserveWindowSec = "fall_observe_sec";
    private const string KUseGyroscope     = "fall_use_gyro";
    private const string KResumeSpeedKmh   = "fall_resume_kmh";
    private const string KDetectorEnabled  = "fall_detector_enabled";

    /// <summary>Мастер-выключатель детектора на телефоне.</summary>
    public static bool DetectorEnabled
    {
        get => Preferences.Get(KDetectorEnabled, true);
        set => Preferences.Set(KDetectorEnabled, value);
    }

    /// <summary>
    /// These ranges bound the detector settings both when they are saved and when they are read.
    /// </summary>
    public const double ImpactThresholdGMin = 2.0;
    public const double ImpactThresholdGMax = 12.0;
    public const int    ObserveWindowSecMin = 3;
    public const int    ObserveWindowSecMax = 90;
    public const double MinRideSpeedKmhMin  = 0;
    public const double MinRideSpeedKmhMax  = 25;
    public const double ResumeSpeedKmhMin  = 3;
    public const double ResumeSpeedKmhMax  = 20;

    public static double ImpactThresholdG
    {
        // The default is 4.5 g. That is below 6.0, so by default the detector also needs a
        // free-fall dip before the impact.
        get => ClampD(Preferences.Get(KImpactThresholdG, 4.5), ImpactThresholdGMin, ImpactThresholdGMax);
        set => Preferences.Set(KImpactThresholdG, ClampD(value, ImpactThresholdGMin, ImpactThresholdGMax));
    }

    /// <summary>Сколько секунд после удара наблюдать за скоростью, прежде чем поднять тревогу.</summary>
    public static int ObserveWindowSeconds
    {
        get => ClampI(Preferences.Get(KObserveWindowSec, 20), ObserveWindowSecMin, ObserveWindowSecMax);
        set => Preferences.Set(KObserveWindowSec, ClampI(value, ObserveWindowSecMin, ObserveWindowSecMax));
    }

    /// <summary>Скорость перед ударом, ниже которой удар не учитывается; 0 = не учитывать скорость вообще.</summary>
    public static double MinRideSpeedKmh
    {
        // This key is a literal rather than a K* constant; ResetAll lists it by name.
        get => ClampD(Preferences.Get("fall_min_ride_kmh", 8.0), MinRideSpeedKmhMin, MinRideSpeedKmhMax);
        set => Preferences.Set("fall_min_ride_kmh", ClampD(value, MinRideSpeedKmhMin, MinRideSpeedKmhMax));
    }

    /// <summary>Тестовый режим: тревога только записывается в журнал, без предупреждения и без отправки.</summary>
    public static bool TestMode
    {
        // TestMode, LastEvent and TriggerCount use literal keys; only TestMode is in the ResetAll list.
        get => Preferences.Get("fall_test_mode", false);
        set => Preferences.Set("fall_test_mode", value);
    }

    public static string LastEvent
    {
        get => Preferences.Get("fall_last_event", "");
        set => Preferences.Set("fall_last_event", value ?? "");
    }

    public static int TriggerCount
    {
        get => Preferences.Get("fall_trigger_count", 0);
        // Negative values are stored as 0.
        set => Preferences.Set("fall_trigger_count", Math.Max(0, value));
    }

    /// <summary>
    /// Минимальная скорость (км/ч), с которой после удара считается,
    /// что водитель поехал дальше.
    /// </summary>
    public static double ResumeSpeedKmh
    {
        // The default is 7 km/h, inside the allowed 3..20.
        get => ClampD(Preferences.Get(KResumeSpeedKmh, 7.0), ResumeSpeedKmhMin, ResumeSpeedKmhMax);
        set => Preferences.Set(KResumeSpeedKmh, ClampD(value, ResumeSpeedKmhMin, ResumeSpeedKmhMax));
    }

    /// <summary>Учитывать гироскоп: быстрое вращение ненадолго снижает порог удара.</summary>
    public static bool UseGyroscope
    {
        get => Preferences.Get(KUseGyroscope, true);
        set => Preferences.Set(KUseGyroscope, value);
    }

    /// <summary>
    /// A plain clamp, for example ClampI(75, 5, 60) = 60.
    /// </summary>
    private static int ClampI(int v, int min, int max) => v < min ? min : v > max ? max : v;
    private static double ClampD(double v, double min, double max) => v < min ? min : v > max ? max : v;

    public static bool MasterEnabled
    {
        get => Preferences.Get(KMasterEnabled, false);
        set => Preferences.Set(KMasterEnabled, value);
    }

    public static bool DmEnabled
    {
        get => Preferences.Get(KDmEnabled, false);
        set => Preferences.Set(KDmEnabled, value);
    }

    public static string DmText
    {
        get => Preferences.Get(KDmText, DefaultText);
        set => Preferences.Set(KDmText, value ?? "");
    }

    public static string DmRecipients          // каждая запись: guid|имя, через \n
    {
        get => Preferences.Get(KDmRecipients, "");
        set => Preferences.Set(KDmRecipients, value ?? "");
    }

    public static bool NearbyEnabled
    {
        get => Preferences.Get(KNearbyEnabled, false);
        set => Preferences.Set(KNearbyEnabled, value);
    }

    public static string NearbyText
    {
        get => Preferences.Get(KNearbyText, DefaultText);
        set => Preferences.Set(KNearbyText, value ?? "");
    }

    public static double NearbyRadiusKm
    {
        // Unlike the other numeric settings, this one is not clamped on read or write.
        get => Preferences.Get(KNearbyRadiusKm, 3.0);
        set => Preferences.Set(KNearbyRadiusKm, value);
    }

    public static bool GroupsEnabled
    {
        get => Preferences.Get(KGroupsEnabled, false);
        set => Preferences.Set(KGroupsEnabled, value);
    }

    public static string GroupsText
    {
        get => Preferences.Get(KGroupsText, DefaultText);
        set => Preferences.Set(KGroupsText, value ?? "");
    }

    public static string GroupsList            // имена через \n
    {
        get => Preferences.Get(KGroupsList, "");
        set => Preferences.Set(KGroupsList, value ?? "");
    }

    public static bool SmsEnabled
    {
        get => Preferences.Get(KSmsEnabled, false);
        set => Preferences.Set(KSmsEnabled, value);
    }

    public static string SmsText
    {
        // The default SMS text differs from DefaultText and contains the "{имя}" placeholder.
        get => Preferences.Get(KSmsText, "Возможно, я упал. {имя}");
        set => Preferences.Set(KSmsText, value ?? "");
    }

    public static string SmsContacts           // имя|номер, через \n
    {
        get => Preferences.Get(KSmsContacts, "");
        set => Preferences.Set(KSmsContacts, value ?? "");
    }

    /// <summary>Сбрасывает все настройки падения к заводским значениям.</summary>
    public static void ResetAll()
    {
        // Removing a key makes the next Get return the default written in its property.
        foreach (var c in new[]
        {
            KMasterEnabled, KConfirmSeconds, KLoudSound,
            KImpactThresholdG, KObserveWindowSec, KUseGyroscope,
            KResumeSpeedKmh, KDetectorEnabled,
            "fall_min_ride_kmh", "fall_test_mode",
            KDmEnabled, KDmText, KDmRecipients,
            KNearbyEnabled, KNearbyText, KNearbyRadiusKm,
            KGroupsEnabled, KGroupsText, KGroupsList,
            KSmsEnabled, KSmsText, KSmsContacts
        }) Preferences.Remove(c);
    }
}
