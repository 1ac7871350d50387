using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EucAppProject.Shared;

/// <summary>
/// Правила кошелька: прайс, суммы в центах, план оплаты камнями и тексты.
/// Чистые функции: приложение и сервер зовут их одинаково. 1 монета = 100 центов.
/// </summary>
public static class WalletRules
{
    /// <summary>Прайс: ключ, название, цена по умолчанию в монетах.</summary>
    public static readonly IReadOnlyList<(string, string, int)> PriceList = new[]
    {
        ("color", "Цвет земли из палитры", 100),
        ("color_custom", "Свой цвет земли", 300),
        ("icon", "Иконка из каталога", 100),
        ("icon_custom", "Своя иконка", 300),
        (ClanRules.PCreate, "Создание клана", 500),
        (ClanRules.PRename, "Переименование клана", 200),
        (ClanRules.PColor, "Цвет клана из палитры", 150),
        (ClanRules.PColorCustom, "Свой цвет клана", 400),
        (ClanRules.PEmblem, "Эмблема клана из каталога", 150),
        (ClanRules.PEmblemCustom, "Своя эмблема клана", 400),
    };

    /// <summary>Камень в плане оплаты.</summary>
    public sealed record Stone(long Id, int Level, int Points, DateTime FoundAt);

    /// <summary>План оплаты: какие камни уходят, сколько мелочи, сдача (в мелочь) и нехватка.</summary>
    public sealed record PayPlan(bool Ok, long PriceCents, IReadOnlyList<Stone> Stones,
        long SmallCents, long ChangeCents, long ShortCents);

    private static ILangText Tx(ILangText? t) => t ?? LangBook.Ru;

    public static long CentsOfCoins(int coins) => coins * 100L;

    /// <summary>Ключ прайса операции: всё до первого ':' ("clan_create:Имя" → "clan_create").</summary>
    public static string ItemKey(string? item)
    {
        var s = item ?? "";
        var i = s.IndexOf(':');
        return (i >= 0 ? s[..i] : s).Trim();
    }

    /// <summary>Сумма без языка: целые монеты, дробь — всегда две цифры ("-12.05").</summary>
    public static string Amount(long cents)
    {
        if (cents == long.MinValue) cents = 0;
        var a = Math.Abs(cents);
        return (cents < 0 ? "-" : "") + (a / 100).ToString(CultureInfo.InvariantCulture)
            + (a % 100 == 0 ? "" : "." + (a % 100).ToString("00", CultureInfo.InvariantCulture));
    }

    public static string CoinsWord(int n) => ArtifactRules.Plural(n, "монета", "монеты", "монет");

    public static string CoinsCount(int coins, ILangText? tx = null) => Tx(tx).N("wallet.coins.n", coins);

    /// <summary>Сумма в центах словами: целые — формой по числу, дробные — "wallet.coins_frac".</summary>
    public static string CoinsText(long cents, ILangText? tx = null)
    {
        var t = Tx(tx);
        return cents % 100 == 0 ? t.N("wallet.coins.n", cents / 100) : t.F("wallet.coins_frac", Amount(cents));
    }

    /// <summary>Со знаком: "+5" для прихода, "-3.50" для расхода.</summary>
    public static string Signed(long cents, ILangText? tx = null) => (cents > 0 ? "+" : "") + Amount(cents);

    public static string Title(ILangText? tx = null) => Tx(tx).T("wallet.title");
    public static string Hint(ILangText? tx = null) => Tx(tx).T("wallet.hint");
    public static string SignIn(ILangText? tx = null) => Tx(tx).T("wallet.sign_in");
    public static string FailText(ILangText? tx = null) => Tx(tx).T("wallet.fail");
    public static string OffText(ILangText? tx = null) => Tx(tx).T("wallet.off");
    public static string SendButton(ILangText? tx = null) => Tx(tx).T("walletr.btn.send");
    public static string LaterNote(ILangText? tx = null) => Tx(tx).T("walletr.later_note");
    public static string ProfileSub(long totalCents, ILangText? tx = null) => Tx(tx).F("wallet.profile_sub", CoinsText(totalCents, tx));

    /// <summary>Общая таблица кодов ответа кошелька; неизвестный код (и null) — «не вышло».</summary>
    public static string ProblemText(string? st, ILangText? tx = null)
    {
        var t = Tx(tx);
        return st switch
        {
            "ok" or "off" or "shop_off" or "gifts_off" or "short" or "bad_stones" or "price_changed"
                or "not_found" or "auth" => t.T("wallet.st." + st),
            _ => FailText(t),
        };
    }

    public static string StoneTitle(int level, int points, ILangText? tx = null)
    {
        var t = Tx(tx);
        return t.F("walletr.stone.title", ArtifactRules.LevelName(level, t), CoinsCount(points, t));
    }

    /// <summary>Судьба камня: найден / получен в подарок / потрачен на … / подарен кому.</summary>
    public static string StoneFate(WalletStoneDto s, Func<DateTime, DateTime> local, ILangText? tx = null)
    {
        var t = Tx(tx);
        string at(DateTime d) => local(d).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        if (s.Held)
            return s.Gift ? t.F("walletr.fate.gift_in", s.Peer ?? "", at(s.FoundAt)) : t.F("walletr.fate.found", at(s.FoundAt));
        var gone = s.GoneAt is { } g ? at(g) : "";
        return s.Item is { Length: > 0 } ? t.F("walletr.fate.spent", JournalTextRule.ItemLine(s.Item, t), gone)
            : t.F("walletr.fate.gift_out", s.Peer ?? "", gone);
    }

    /// <summary>Строка истории по её виду.</summary>
    public static string EntryText(string kind, int level, string? src, string? item, string? peer, string? note, ILangText? tx = null)
    {
        var t = Tx(tx);
        return kind switch
        {
            "find" => t.F("walletr.entry.find", ArtifactRules.LevelName(level, t), src ?? ""),
            "capture" => t.T("walletr.entry.capture"),
            "buy" => t.F("walletr.entry.buy", JournalTextRule.ItemLine(item, t)),
            "refund" => t.F("walletr.entry.refund", JournalTextRule.ItemLine(item, t)),
            "gift_in" => t.F("walletr.entry.gift_in", ArtifactRules.LevelName(level, t), peer ?? ""),
            "gift_out" => t.F("walletr.entry.gift_out", ArtifactRules.LevelName(level, t), peer ?? ""),
            _ => string.IsNullOrEmpty(note) ? t.T("walletr.entry.other") : note,
        };
    }

    /// <summary>Подпись под суммой: мелочь и число камней на руках.</summary>
    public static string BalanceSub(long smallCents, IReadOnlyCollection<WalletStoneDto> stones, ILangText? tx = null)
    {
        var t = Tx(tx);
        return t.F("walletr.balance_sub", CoinsText(smallCents, t), t.N("walletr.stones.n", stones.Count(s => s.Held)));
    }

    /// <summary>Очки захвата и курс обмена (очков за монету; 0 — обмен выключен).</summary>
    public static string CaptureLine(double points, decimal rate, ILangText? tx = null)
    {
        var t = Tx(tx);
        var p = CapturePointsRules.Format(points);
        return rate <= 0 ? t.F("walletr.capture.off", p) : t.F("walletr.capture.line", p, rate.ToString("0.##", CultureInfo.InvariantCulture));
    }

    public static string StonesLine(int points, ILangText? tx = null) => Tx(tx).F("walletr.stones.line", points);

    /// <summary>Полоска камней на руках: ступень и сколько, по возрастанию ступени.</summary>
    public static List<(int Level, int Count)> HeldStrip(IEnumerable<WalletStoneDto> stones) =>
        stones.Where(s => s.Held).GroupBy(s => s.Level).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())).ToList();

    /// <summary>Порядок трат: слабые первыми, дальше по дате, id на хвосте.</summary>
    public static IEnumerable<Stone> Ascending(IEnumerable<Stone> held) =>
        held.OrderBy(s => s.Points).ThenBy(s => s.FoundAt).ThenBy(s => s.Id);

    /// <summary>
    /// План оплаты. Мелочь (всё, что не в камнях на руках) идёт первой, потом камни: выбранные
    /// (chosen), а при topUp — ещё слабейшие по возрастанию, пока не хватит. Лишек камней
    /// возвращается сдачей в мелочь. Ok — хватило.
    /// </summary>
    public static PayPlan Plan(long totalCents, IReadOnlyList<Stone> held, long priceCents,
        IReadOnlyCollection<long>? chosen = null, bool topUp = true)
    {
        long small = Math.Max(0, totalCents - held.Sum(s => s.Points * 100L));
        var order = Ascending(held).ToList();
        var take = chosen is null ? new List<Stone>() : order.Where(s => chosen.Contains(s.Id)).ToList();
        long have = small + take.Sum(s => s.Points * 100L);
        if (topUp)
            foreach (var s in order)
            {
                if (have >= priceCents) break;
                if (take.Contains(s)) continue;
                take.Add(s);
                have += s.Points * 100L;
            }
        long stonesCents = take.Sum(s => s.Points * 100L);
        long fromSmall = Math.Min(small, Math.Max(0, priceCents - stonesCents));
        long change = Math.Max(0, stonesCents - priceCents);
        long shortBy = Math.Max(0, priceCents - have);
        return new PayPlan(shortBy == 0, priceCents, take, fromSmall, change, shortBy);
    }

    /// <summary>Что уйдёт: камни, мелочь, сдача; либо сколько не хватает.</summary>
    public static string PlanText(PayPlan p, ILangText? tx = null)
    {
        var t = Tx(tx);
        if (!p.Ok) return t.F("walletr.plan.short", CoinsText(p.ShortCents, t));
        var parts = new List<string>();
        if (p.Stones.Count > 0)
            parts.Add(t.F("walletr.plan.stones", string.Join(t.T("common.list_sep"), p.Stones.Select(s => StoneTitle(s.Level, s.Points, t)))));
        if (p.SmallCents > 0) parts.Add(t.F("walletr.plan.small", CoinsText(p.SmallCents, t)));
        if (p.ChangeCents > 0) parts.Add(t.F("walletr.plan.change", CoinsText(p.ChangeCents, t)));
        return parts.Count == 0 ? t.T("walletr.plan.free") : string.Join("\n", parts);
    }

    /// <summary>Оплата при одобрении: что спишется автоматически.</summary>
    public static string LaterAuto(PayPlan p, ILangText? tx = null) => Tx(tx).F("walletr.later.auto", PlanText(p, tx));

    /// <summary>Оплата при одобрении выбранными камнями.</summary>
    public static string LaterText(PayPlan p, ILangText? tx = null) =>
        p.Ok ? Tx(tx).F("walletr.later.picked", PlanText(p, tx)) : PlanText(p, tx);
}
