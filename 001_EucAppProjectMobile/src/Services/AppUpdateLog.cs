using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>Журнал обновлений приложения на этом телефоне: какая версия, с какой и когда поставлена. Хранится в настройках приложения.</summary>
public static class AppUpdateLog
{
    /// <summary>
    /// Renaming either key loses the stored history and makes the next launch look like a new
    /// install.
    /// </summary>
    const string KeyLast = "app_last_version", KeyList = "app_update_log";

    /// <summary>Вызывать на каждом запуске. Возвращает новую запись или <c>null</c>, если версия не менялась.</summary>
    public static AppUpdateEntry? NoteLaunch(string current)
    {
        try
        {
            // Nothing is written when the version is unchanged or empty, so repeat launches cost
            // no storage writes.
            var rec = AppUpdateRule.OnLaunch(Preferences.Default.Get(KeyLast, (string?)null), current, DateTime.UtcNow);
            if (rec == null) return null;
            // Приложение на телефоне уже работало (есть device_id), но прежнюю версию не запоминали — это обновление с неизвестной версии, а не первый запуск.
            if (rec.Previous == null && Preferences.Default.ContainsKey("device_id")) rec = rec with { Previous = "?" };
            var list = AppUpdateRule.Add(All(), rec);
            Preferences.Default.Set(KeyList, AppUpdateRule.Format(list));
            // The last version is saved only after the list, so a failure in between leads to a
            // fresh record next launch rather than a lost one.
            Preferences.Default.Set(KeyLast, rec.Version);
            AppLog.Info("APP", rec.Previous == null ? "версия " + rec.Version + ": первый запуск (новая установка) — запись в журнал" : rec.Previous == "?" ? "версия обновлена до " + rec.Version + " (прежняя не запоминалась) — запись в журнал" : "версия обновлена: " + rec.Previous + " → " + rec.Version + " — запись в журнал");
            return rec;
        }
        catch { return null; }
    }

    public static List<AppUpdateEntry> All()
    {
        // Corrupt storage gives an empty list and the journal starts over.
        try { return AppUpdateRule.Parse(Preferences.Default.Get<string>(KeyList, "")); } catch { return new(); }
    }
}

/// <summary>Запись журнала обновлений. <c>Previous == null</c> — первый запуск (новая установка), «?» — прежняя версия неизвестна. Время — UTC.</summary>
public sealed record AppUpdateEntry(string Version, string? Previous, DateTime AtUtc);

/// <summary>Правила журнала обновлений, без ввода-вывода.</summary>
public static class AppUpdateRule
{
    /// <summary>Сколько записей хранить.</summary>
    public const int Keep = 10;

    /// <summary><c>null</c> — версия не поменялась или <paramref name="current"/> пуст.</summary>
    public static AppUpdateEntry? OnLaunch(string? last, string? current, DateTime nowUtc)
    {
        var cur = (current ?? "").Trim();
        if (cur.Length == 0) return null;                                    // версии нет — записи нет
        var prev = (last ?? "").Trim();
        // Comparison is ordinal after trimming, so "1.2 " equals "1.2" but "1.2" and "1.2.0" count
        // as different.
        if (string.Equals(prev, cur, StringComparison.Ordinal)) return null; // запуск — та же версия
        return new AppUpdateEntry(cur, prev.Length == 0 ? null : prev, nowUtc);
    }

    /// <summary>Новая запись первой; та же версия не дублируется; всего не больше <see cref="Keep"/>.</summary>
    public static List<AppUpdateEntry> Add(IEnumerable<AppUpdateEntry> list, AppUpdateEntry e)
    {
        var r = new List<AppUpdateEntry> { e };
        foreach (var x in list)
        {
            // The new entry takes one slot: with Keep 10 at most 9 old entries remain, and older
            // entries with the new version are dropped.
            if (r.Count >= Keep) break;
            if (!string.Equals(x.Version, e.Version, StringComparison.Ordinal)) r.Add(x);
        }
        return r;
    }

    /// <summary>Одна строка для Preferences: версия|прежняя|тики UTC, записи через «;».</summary>
    public static string Format(IEnumerable<AppUpdateEntry> list)
        => string.Join(";", list.Select(e => e.Version + "|" + e.Previous + "|" + e.AtUtc.Ticks.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Разбор той же строки. Битые записи и тики вне диапазона <see cref="DateTime"/> пропускаются.</summary>
    public static List<AppUpdateEntry> Parse(string? s)
    {
        var r = new List<AppUpdateEntry>();
        if (string.IsNullOrWhiteSpace(s)) return r;
        foreach (var part in s.Split(';'))
        {
            var f = part.Split('|');
            // NumberStyles.None rejects signs and whitespace, so "-5" or " 12" drops the record.
            if (f.Length == 3 && f[0].Trim().Length > 0 && long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
                && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
            {
                r.Add(new AppUpdateEntry(f[0].Trim(), f[1].Trim().Length == 0 ? null : f[1].Trim(), new DateTime(ticks, DateTimeKind.Utc)));
                // Parse also stops at Keep, so an oversized stored string never returns more than
                // 10 entries.
                if (r.Count >= Keep) break;                                  // список на диске уже обрезан
            }
        }
        return r;
    }

    /// <summary>Якорь записи версии: «v» и версия, точки заменены дефисами.</summary>
    public static string Anchor(string version)
        => "v" + (version ?? "").Trim().Replace('.', '-');

    /// <summary>Запись не старше <paramref name="hours"/> часов и не дальше 5 минут в будущем: часы телефона могут немного расходиться.</summary>
    public static bool InPeriod(AppUpdateEntry e, DateTime nowUtc, int hours)
        => e.AtUtc <= nowUtc.AddMinutes(5) && e.AtUtc >= nowUtc.AddHours(-hours);
}
