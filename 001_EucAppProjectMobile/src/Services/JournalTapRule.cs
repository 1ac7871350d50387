using System;
using System.Collections.Generic;
using System.Linq;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Клик по записи ленты: свежие capture/art_found — счётчик «осталось N мин»
/// (скрытие на 60 мин), остальное — подсказка по типу записи.
/// </summary>
public static class JournalTapRule
{
    public const int CaptureHideMin = 60;
    public const double PointZoom = 16;
    public const string OpenMark = "›";
    public const double ArtZoom = 14;

    /// <summary>Сколько минут запись ещё скрыта: null — уже не скрыта или тип не скрывается,
    /// иначе минуты ≥ 1.</summary>
    public static int? PendingMinutes(string kind, DateTime atUtc, DateTime nowUtc)
    {
        // Only capture and art_found entries are hidden after creation.
        if (kind != "capture" && kind != "art_found") return null;
        var left = (atUtc.AddMinutes(CaptureHideMin) - nowUtc).TotalMinutes;
        // Rounds up so any remainder shows at least one minute: 0.2 minutes left gives 1, 59.1
        // gives 60.
        return left <= 0 ? null : Math.Max(1, (int)Math.Ceiling(left));
    }

    public static string PendingMark(int minutes) =>
        L.F("journal.tap.pending_mark", Math.Max(1, minutes));

    /// <summary>Подсказка к записи по её типу либо счётчик, если запись ещё скрыта.</summary>
    public static string Hint(string kind, int? pendingMinutes, bool signedIn)
    {
        // A pending count outranks the per-kind hint; the value is clamped to at least 1.
        if (pendingMinutes is int mn)
            return kind == "art_found"
                ? L.F("journal.tap.found_pending", Math.Max(1, mn))
                : L.F("journal.tap.capture_pending", Math.Max(1, mn));
        return kind switch
        {
            "capture" => L.T("journal.tap.capture"),
            // "community" и "topic" без входа получают одну и ту же подсказку о входе.
            "community" or "topic" => signedIn ? L.T("journal.tap.other") : L.T("journal.tap.signin"),
            "live_end" => L.T("journal.tap.live_end"),
            "newbie" => L.T("journal.tap.newbie"),
            "news" => L.T("journal.tap.news"),
            "art_found" => L.T("journal.tap.art_found"),
            _ => L.T("journal.tap.other"),
        };
    }

    public static string ArtGoneHint => L.T("journal.tap.art_gone");
    public static string ArtNewerHint => L.T("journal.tap.art_newer");
    public static string ArtNoNetHint => L.T("journal.tap.art_nonet");

    /// <summary>Выбор карточек/хинта для клика по находке артефакта: артефакты, появившиеся
    /// в пределах минуты от spawnAtUtc. Возвращает (карточки, причина-хинт; "" = показать карточки).</summary>
    public static (IReadOnlyList<ArtifactDto> Cards, string Why) ArtSpawnPick(
        DateTime spawnAtUtc, IReadOnlyList<ArtifactDto> live, bool loaded)
    {
        // Artifacts within 60 seconds either side of the feed entry's time count as that spawn.
        var near = live.Where(a => Math.Abs((a.SpawnedAt - spawnAtUtc).TotalSeconds) <= 60).ToList();
        if (near.Count > 0) return (near, "");
        // есть что показать, но не это — показываем живые с пометкой «новее»
        if (live.Count > 0) return (live, ArtNewerHint);
        // With no live artifacts, loaded tells a vanished artifact apart from a missing network.
        return (live, loaded ? ArtGoneHint : ArtNoNetHint);
    }

    /// <summary>Ближайший камень к позиции; без позиции — первый.</summary>
    public static ArtifactDto NearestStone(IReadOnlyList<ArtifactDto> stones, (double, double)? me) =>
        me is { } m
            ? stones.OrderBy(x => ArtifactRules.DistanceM(m.Item1, m.Item2, x.Lat, x.Lon)).First()
            : stones[0];

    /// <summary>Две строки ленты — один факт? Для art_found сверяем хвост от разделителя
    /// шаблона до конца, для остального — точное совпадение.</summary>
    public static bool SameRow(string kind, string a, string b)
    {
        if (a == b) return true;
        return kind == "art_found" && FindTail(a) == FindTail(b);
    }

    private static string FindTail(string s)
    {
        // Works only when the template begins with {0}; the text from index 3 up to {1} is the
        // separator, and the tail from it is compared.
        var tpl = L.T("journal.art_found");
        var i0 = tpl.IndexOf("{0}", StringComparison.Ordinal);
        var i1 = tpl.IndexOf("{1}", StringComparison.Ordinal);
        // Any other template layout, or a separator absent from the row, falls back to the whole
        // string.
        if (i0 != 0 || i1 <= 3) return s;
        var mid = tpl.Substring(3, i1 - 3); // между времен и именем, напр. " · "
        var i = mid.Length == 0 ? -1 : s.IndexOf(mid, StringComparison.Ordinal);
        return i >= 0 ? s[i..] : s;
    }

    /// <summary>Тег клуба на ленте кликабелен только при входе и если клуб не распущен.</summary>
    public static bool ClanTagOpens(bool signedIn, JournalClan? clan) => signedIn && clan is { Gone: false };

    /// <summary>Дисциплина — часть текста до «|». Пусто — null.</summary>
    public static string? DragDiscipline(string? text)
    {
        // Text without a bar is taken whole; a leading bar gives null.
        if (string.IsNullOrEmpty(text)) return null;
        var i = text.IndexOf('|');
        var slice = i < 0 ? text : text.Substring(0, i);
        return slice.Length == 0 ? null : slice;
    }
}
