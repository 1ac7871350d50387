/*
 * Turns a process exit record into readable text, alarm flags and a JSON log line; the record
 * holds a numeric reason, status, importance and timestamp, plus an optional description. Text
 * labels reasons 1 to 16, and IsFailure and IsAlarming pick the exits that need attention. Kind
 * classifies a free-text description by keyword lists, and Json attaches that kind only for
 * reasons that KindApplies accepts. IsSelfExit recognises a signal kill within ten seconds of a
 * marker time.
 */
using System;
using System.Text.Json;

namespace EucAppProject.Mobile.Services;

// Почему система завершила процесс: текст причины, тревожность и запись для журнала.
public static class ExitReason
{
    /// <summary>
    /// Widest allowed gap in ms between exit time and marker. Example: an exit at 5000 and a marker
    /// at 12000 differ by 7000, so they match.
    /// </summary>
    public const long SelfExitWindowMs = 10_000;

    public const string SelfExitText = "закрыто приложением само (смахнули, фоновых режимов нет)";

    public const int ImportanceVisible = 200;
    public const string Unknown = "не распознано";

    /// <summary>
    /// A marker of zero or less is rejected whatever the reason.
    /// </summary>
    public static bool IsSelfExit(int reason, long timestampMs, long markerMs)
        => reason == 2
           && markerMs > 0
           && Math.Abs(timestampMs - markerMs) <= SelfExitWindowMs;

    /// <summary>
    /// Codes outside 1 to 16 fall through to a generic label that carries the number.
    /// </summary>
    public static string Text(int reason) => reason switch
    {
        1                                        => "закрылось само (exit)",
        2                                        => "убито сигналом",
        3                                        => "убито системой: мало памяти",
        4                                        => "ПАДЕНИЕ (Java)",
        5                                        => "ПАДЕНИЕ (нативное)",
        6                                        => "НЕ ОТВЕЧАЛО (ANR)",
        7                                        => "сбой запуска",
        8                                        => "изменили разрешения",
        9                                        => "превысило ресурсы",
        10                                       => "остановлено по просьбе человека",
        11                                       => "человек остановил (из настроек)",
        12                                       => "умер зависимый процесс",
        13                                       => "другое",
        14                                       => "заморожено системой",       // UNKNOWN_FREEZER
        15                                       => "изменилось состояние пакета",
        16                                       => "обновление приложения",
        _                                        => $"неизвестно ({reason})",
    };

    public static bool IsFailure(int reason) => reason is
        4 or 5 or 6 or 7 or 9;

    // Убито сигналом, нехваткой памяти или «другое», пока приложение было на виду.
    public static bool IsAlarming(int reason, int importance) =>
        IsFailure(reason) || (reason is 2 or 3 or 13
                              && importance > 0 && importance <= ImportanceVisible);

    public static string Json(int reason, int status, int importance, long timestampMs, string? description = null)
    {
        // The timestamp is written as UTC ISO-8601 with milliseconds.
        var iso = DateTimeOffset.FromUnixTimeMilliseconds(timestampMs).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The description never goes into the JSON as text. Without one, or for a reason
        // KindApplies rejects, only the bare fields are written.
        if (string.IsNullOrWhiteSpace(description) || !KindApplies(reason))
        {
            return JsonSerializer.Serialize(new { reason, status, importance, time = iso }, AppLogEntry.Json);
        }

        var kind = Kind(description);

        // Нераспознанное «другое»: вместо самого описания — его хеш и длина.
        if (kind == Unknown && reason == 13)
        {
            return JsonSerializer.Serialize(new { reason, status, importance, time = iso, kind, descriptionHash = Fnv(description), descriptionLen = description.Length }, AppLogEntry.Json);
        }

        return JsonSerializer.Serialize(new { reason, status, importance, time = iso, kind }, AppLogEntry.Json);
    }

    public static bool KindApplies(int reason) => reason is
        2 or 3 or 10 or 11 or 12 or 13;

    public static string Kind(string? description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return "";
        }
        var text = description.ToLowerInvariant();
        // Groups are tried in table order and the first hint found wins. Example: "low memory
        // killer" misses every earlier group and lands in the memory group through "low mem".
        foreach (var (hints, kind) in Kinds)
        {
            foreach (var hint in hints)
            {
                if (text.Contains(hint))
                {
                    return kind;
                }
            }
        }
        return Unknown;
    }

    /// <summary>
    /// Hints are lowercase to match the lowercased text. Broad hints such as "clean", "power" and
    /// "background" catch any description containing them, so later groups see only text that
    /// missed them.
    /// </summary>
    private static readonly (string[] hints, string kind)[] Kinds =
    {
        (["remove task", "removetask", "swipe"],                                  "смахнули из недавних"),
        (["force stop", "forcestop", "force-stop"],                               "принудительная остановка"),
        (["onekeyclean", "one key clean", "lockscreenclean", "clean"],            "очистка памяти оболочкой телефона"),
        (["autostart", "auto start"],                                             "менеджер автозапуска"),
        (["powergenie", "power genie", "powerkill", "power kill", "smartpower",
          "battery", "power"],                                                    "экономия батареи оболочкой телефона"),
        (["kill background", "killbackground", "background"],                     "очистка фоновых"),
        (["low mem", "lowmem", "lmk", "memory"],                                  "мало памяти"),
        (["excessive"],                                                           "превысило ресурсы"),
        (["depends on provider", "dying proc", "provider"],                       "умер зависимый процесс"),
        (["user request", "stop user"],                                           "по запросу пользователя"),
        (["not responding", "anr"],                                               "не отвечало"),
        (["crash"],                                                               "падение"),
        (["update", "install", "replaced"],                                       "обновление"),
    };

    // Стабильный хеш описания (FNV-1a).
    private static string Fnv(string s)
    {
        // Works on UTF-16 chars rather than bytes and prints the 32-bit result as eight lowercase
        // hex digits.
        var h = 2166136261u;
        foreach (var c in s)
        {
            h = (h ^ c) * 16777619u;
        }
        return h.ToString("x8");
    }
}
