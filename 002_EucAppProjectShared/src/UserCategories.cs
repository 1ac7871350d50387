using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>Известные категории пользователя (НЕ enum и НЕ фиксированный список
/// в БД — строковый набор, ключ = то, что лежит в Json). Known = дефолтный набор.</summary>
public static class UserCategories
{
    public const string Tester = "tester";
    /// <summary>
    /// Clean keeps only entries listed here, so any category missing from this list is silently
    /// dropped.
    /// </summary>
    public static readonly IReadOnlyList<string> Known = new[] { Tester };

    /// <summary>
    /// Null is rejected here, so Clean drops entries that were null before trimming.
    /// </summary>
    public static bool IsKnown(string c) => c != null && Known.Contains(c);
    /// <summary>
    /// Unknown categories are shown by their raw key.
    /// </summary>
    public static string Label(string c) => c == Tester ? "Тестер" : c;

    /// <summary>Приведение Json-списка к чистому виду: Trim+lower, только известные,
    /// без дублей, отсортировано (детерминизм).</summary>
    public static List<string> Clean(IEnumerable<string> cats) =>
        (cats ?? Array.Empty<string>())
        .Select(c => c?.Trim().ToLowerInvariant())
        .Where(IsKnown)
        .Distinct()
        .OrderBy(c => c, StringComparer.Ordinal)
        .ToList();
}

/// <summary>phones.json { number, status } — статус телефона: filter-only, НЕ голосование.
/// ok = хозяин разрешил репортить, ban = закрыт, none = не решено (любое иное значение).
/// Строковый набор, НЕ enum; состояние на телефон, не на дисциплину.</summary>
public static class DragPhoneStatus
{
    public const string Ok = "ok";
    public const string None = "none";
    public const string Ban = "ban";

    /// <summary>
    /// Only the exact lowercase strings "ok" and "ban" survive. Anything else, including null,
    /// different case or stray spaces, maps to "none", so an unknown value reads as undecided.
    /// </summary>
    public static string Norm(string s) => s is Ok or Ban ? s : None;
    public static string Label(string s) => Norm(s) switch { Ok => "разрешён", Ban => "закрыт", _ => "не решено" };

    /// <summary>Следующая точка кнопочного цикла ок → нет → закрыть → ок.</summary>
    public static string Next(string s) => Norm(s) switch { Ok => None, None => Ban, _ => Ok };
}
