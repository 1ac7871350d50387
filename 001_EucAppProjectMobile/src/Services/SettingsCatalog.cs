/*
 * Describes the static layout of the Settings screen as ordered groups of rows. Each row carries a
 * Russian title, icon and color keys, a kind and visibility flags. Titles act as identifiers. Find
 * looks rows up by exact title, SectionFor maps old titles onto current Page rows, and
 * DisplayGroup and DisplayTitle translate titles through L.T keys, falling back to the title
 * itself. Renaming a title here therefore needs matching changes in those switch arms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

// Хром, не модель: как именуется и где живёт строка Настроек.
public enum SettingsRowKind { Page, Toggle, Action, Account }

/// <summary>
/// Kind defaults to Page, and only Page rows are returned by SectionFor. Hint stays null unless
/// set; the two toggle rows carry a key string there.
/// </summary>
public sealed record SettingsRow(
    string Title,
    string Icon,
    string Color,
    SettingsRowKind Kind = SettingsRowKind.Page,
    bool Online = false,
    bool AdminOnly = false,
    bool AndroidOnly = false,
    string Hint = null);

/// <summary>
/// The group title is also the value DisplayGroup matches to choose a translation key.
/// </summary>
public sealed record SettingsGroup(string Title, SettingsRow[] Rows);

public static class SettingsCatalog
{
    /// <summary>
    /// The order here is the order of All, and so the order in which Find searches. The two toggle
    /// rows use the constants below so that DisplayTitle matches exactly the same string.
    /// </summary>
    public static readonly SettingsGroup[] Groups =
    {
        new("ПОЕЗДКА", new[]
        {
            new SettingsRow("Колесо",                "wheel",    "Accent"),
            new SettingsRow("Запись трека",          "rec",      "Accent"),
            new SettingsRow("Навигация",             "navigate", "Accent"),
            new SettingsRow("Оповещение о падении",  "alert",    "Red"),
        }),
        new("ЭФИР", new[]
        {
            new SettingsRow("Трансляция", "efir", "Accent"),
            new SettingsRow("Захват",     "flag", "Amber"),
        }),
        new("ГОЛОС И УВЕДОМЛЕНИЯ", new[]
        {
            new SettingsRow("Звук и голос",      "speaker", "Sky"),
            new SettingsRow("Озвучка сообщений", "message", "Sky"),
            new SettingsRow(NotifyWait,          "bell",    "Sky", SettingsRowKind.Toggle, AndroidOnly: true,
                    Hint: "set_notify_wait"),
        }),
        new("ПРИЛОЖЕНИЕ", new[]
        {
            new SettingsRow("Вид",                "font",     "Soft"),
            new SettingsRow(TintUnchecked,        "people",   "Soft", SettingsRowKind.Toggle,
                    Hint: "set_tint_unchecked"),
            new SettingsRow("Диагностика",        "pulse",    "Soft"),
            new SettingsRow("Справка",            "info",     "Soft"),
            new SettingsRow("Версии",             "calendar", "Soft"),
            new SettingsRow("Техподдержка",       "chat",     "Soft", Online: true),
            new SettingsRow("Администрирование",  "shield",   "Amber", AdminOnly: true),
        }),
    };

    /// <summary>
    /// All is rebuilt with SelectMany on every access; nothing is cached.
    /// </summary>
    public static IEnumerable<SettingsRow> All => Groups.SelectMany(g => g.Rows);

    /// <summary>
    /// A null title returns null without scanning. Matching uses ordinal, case-sensitive string
    /// equality. If two rows shared a title, the first in Groups order would win.
    /// </summary>
    public static SettingsRow Find(string title) => title == null ? null : All.FirstOrDefault(r => r.Title == title);

    /// <summary>
    /// A row must pass both flags. An AdminOnly row is hidden unless isAdmin is true, and an
    /// AndroidOnly row is hidden unless isAndroid is true. A row with neither flag is visible in
    /// every case. For example, "Администрирование" with isAdmin false gives false.
    /// </summary>
    public static bool Visible(SettingsRow r, bool isAdmin, bool isAndroid) =>
        (!r.AdminOnly || isAdmin) && (!r.AndroidOnly || isAndroid);

    /// <summary>
    /// These titles must be compile-time constants because DisplayTitle uses them as switch case
    /// labels.
    /// </summary>
    public const string NotifyWait = "Ждать уведомлений";
    public const string TintUnchecked = "Приглушать непроверенное";

    // Вход под старым именем.
    public static string SectionFor(string oldTitle) => oldTitle switch
    {
        "Уведомления" or "Сообщество" => null,
        "Для разработчика и прочее" => "Диагностика",
        _ => Find(oldTitle) is { Kind: SettingsRowKind.Page } r ? r.Title : null,
    };

    // Заголовок группы — переводом по ключу.
    public static string DisplayGroup(string title) => title switch
    {
        "ПОЕЗДКА" => L.T("setcat.g.ride"),
        "ЭФИР" => L.T("setcat.g.live"),
        "ГОЛОС И УВЕДОМЛЕНИЯ" => L.T("setcat.g.voice"),
        "ПРИЛОЖЕНИЕ" => L.T("setcat.g.app"),
        _ => title,
    };

    // Строка в списке — переводом по ключу.
    public static string DisplayTitle(string title) => title switch
    {
        "Колесо" => L.T("setcat.r.wheel"),
        "Запись трека" => L.T("setcat.r.rec"),
        "Навигация" => L.T("setcat.r.nav"),
        "Оповещение о падении" => L.T("setcat.r.fall"),
        "Трансляция" => L.T("setcat.r.live"),
        "Захват" => L.T("setcat.r.capture"),
        "Звук и голос" => L.T("setcat.r.sound"),
        "Озвучка сообщений" => L.T("setcat.r.msg_voice"),
        NotifyWait => L.T("setcat.r.notify_wait"),
        "Вид" => L.T("setcat.r.view"),
        TintUnchecked => L.T("setcat.r.tint"),
        "Диагностика" => L.T("setcat.r.diag"),
        "Справка" => L.T("setcat.r.help"),
        "Версии" => L.T("setcat.r.versions"),
        "Техподдержка" => L.T("setcat.r.support"),
        "Администрирование" => L.T("setcat.r.admin"),
        _ => title,
    };
}
