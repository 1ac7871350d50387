/*
 * Describes the tabs of the records panel and formats their unread counters. Items pairs each tab
 * key with an icon key and a localized title and subtitle looked up through L. Badge and
 * BadgeSpoken both treat null, zero and negative counts as nothing unread and cap the shown count
 * at BadgeMax: 3 gives "3", 100 gives "∞", and 0 gives null.
 */
using System.Collections.Generic;
using System.Globalization;

namespace EucAppProject.Mobile.Services;

/// <summary>Вкладки плашки «🏅 Рекорды» и значки непрочитанного на них.</summary>
public static class RecordsView
{
    public const string CupInk = "#F5B82E";

    /// <summary>
    /// These tab keys become Item.Key. Items lists them in its own display order, which differs
    /// from the order declared here.
    /// </summary>
    public const string Points = "points";
    public const string Land = "land";
    public const string Drag = "drag";
    public const string Fox = "fox";
    public const string Artifacts = "artifacts";
    public const string Clans = "clans";

    public const string Skill = "skill";
    public const string Rides = "rides";

    /// <summary>Наибольшее число на значке; больше — «∞».</summary>
    public const int BadgeMax = 99;

    public static string Title => L.T("recview.title");

    /// <summary>
    /// Because the property is expression-bodied, each access builds a new list and repeats every
    /// L.T lookup.
    /// </summary>
    public static IReadOnlyList<Item> Items =>
    [
        new(Points, "trophy", L.T("recview.points.t"), L.T("recview.points.s")),
        new(Land, "flag", L.T("recview.land.t"), L.T("recview.land.s")),
        new(Clans, "people", L.T("recview.clans.t"), L.T("recview.clans.s")),
        new(Drag, "stopwatch", L.T("recview.drag.t"), L.T("recview.drag.s")),
        new(Skill, "pulse", L.T("recview.skill.t"), L.T("recview.skill.s")),
        new(Rides, "wheel", L.T("recview.rides.t"), L.T("recview.rides.s")),
        new(Fox, "target", L.T("recview.fox.t"), L.T("recview.fox.s")),
        new(Artifacts, "gem", L.T("recview.artifacts.t"), L.T("recview.artifacts.s")),
    ];

    /// <summary>Подсказка экрана рекордов.</summary>
    public static string Hint => L.T("recview.hint");

    /// <summary>Текст значка непрочитанного. Нет непрочитанных — null.</summary>
    public static string? Badge(int? unread) => unread is > 0 and var n
        ? n <= BadgeMax ? n.ToString(CultureInfo.InvariantCulture) : "∞"
        : null;

    /// <summary>Текст для озвучивания — «🏅 Рекорды, 3 непрочитанных».</summary>
    public static string BadgeSpoken(string tab, int? unread) => unread is > 0 and var n
        ? $"{tab}, {(n > BadgeMax ? L.F("recview.badge.more", BadgeMax) : n.ToString(CultureInfo.InvariantCulture))} {Unread(n)}"
        : tab;

    /// <summary>
    /// Counts above BadgeMax are passed to the plural lookup as 5. For example, 150 is spoken as
    /// the recview.badge.more text built from 99, followed by the unread word form chosen for 5.
    /// </summary>
    private static string Unread(int n) =>
        L.N("recview.badge.unread.n", n > BadgeMax ? 5 : n);

    /// <param name="Icon">Ключ иконки.</param>
    /// <param name="Sub">Подзаголовок вкладки.</param>
    public readonly record struct Item(string Key, string Icon, string Title, string Sub);
}
