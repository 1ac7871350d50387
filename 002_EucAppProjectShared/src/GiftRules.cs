/*
 * Decides whether a stone gift may go ahead and turns the result into user text. Judge runs a
 * fixed chain of checks over a Facts snapshot and the wallet settings, then returns the first
 * failing status code, or "ok". Text maps that code to a localized line and passes unknown codes
 * on to WalletRules.ProblemText. The text helpers take an optional ILangText and fall back to the
 * Russian book when it is null. Giftable and RowSub both count only held stones that are not
 * themselves gifts, so a received gift is never offered for giving again.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace EucAppProject.Shared;


public record ClanRenameRequest(string Name, string Tag, List<long> Stones, int? Price = null, bool Exact = false);

public record ClanUserRequest(Guid UserId);

public record ClanActionResponse(string Status, string Text, long TotalCents = 0, Guid? ClanId = null);

/// <summary>
/// Правила подарка камня. Чистые функции: приложение и сервер зовут их одинаково.
/// Время передаётся в DateTime UTC.
/// </summary>
public static class GiftRules
{
    /// <summary>
    /// Status codes returned by Judge. Text matches on these exact strings, so a new code needs a
    /// branch there or it falls through to WalletRules.ProblemText.
    /// </summary>
    public const string StOk = "ok";
    public const string StOff = "gifts_off";
    public const string StSelf = "self";
    public const string StNoPeer = "no_peer";
    public const string StYoungMe = "young_me";
    public const string StYoungPeer = "young_peer";
    public const string StNoFindMe = "no_find_me";
    public const string StNoFindPeer = "no_find_peer";
    public const string StLimit = "limit";
    public const string StNotYours = "not_yours";
    public const string StSpent = "spent";
    public const string StRegift = "regift";
    public const string StSamePerson = "same_person";
    public const string OffText = "Подарки камней сейчас выключены.";

    /// <summary>
    /// Checks run in this order and the first failure wins: with gifts off every other fact is
    /// ignored, and a spent stone reports spent before any age or daily-limit check.
    /// </summary>
    public static string Judge(Guid me, Guid peer, Facts f, WalletSettings s, DateTime nowUtc)
    {
        if (!s.Gifts) return StOff;
        if (me == peer) return StSelf;
        if (f.PeerCreated is null) return StNoPeer;
        if (f.SamePerson) return StSamePerson;
        if (!f.StoneExists || !f.StoneMine) return StNotYours;
        if (f.StoneSpent) return StSpent;
        if (f.StoneGifted) return StRegift;

        var age = TimeSpan.FromDays(s.GiftMinAgeDays);
        // Example: with GiftMinAgeDays 7, an account created six days before nowUtc is younger
        // than age and gets young_me. An unknown creation date is also treated as too young.
        if (f.MeCreated is null || nowUtc - f.MeCreated.Value < age) return StYoungMe;
        // PeerCreated.Value cannot throw here, because a null peer date already returned no_peer
        // above.
        if (nowUtc - f.PeerCreated.Value < age) return StYoungPeer;
        if (!f.MeFound) return StNoFindMe;
        if (!f.PeerFound) return StNoFindPeer;
        // Example: with GiftPerDay 3 and SentToday 3 this returns limit, so three gifts a day pass
        // and the fourth is refused.
        if (f.SentToday >= s.GiftPerDay) return StLimit;
        return StOk;
    }

    /// <summary>
    /// A null language falls back to LangBook.Ru, so callers may omit tx.
    /// </summary>
    private static ILangText Tx(ILangText t) => t ?? LangBook.Ru;

    public static string Text(string st, WalletSettings s, ILangText tx = null)
    {
        var t = Tx(tx);
        return st switch
        {
            StOk => t.T("giftr.st.ok"),
            StOff => OffLine(t),
            StSelf => t.T("giftr.st.self"),
            StSamePerson => t.T("giftr.st.same_person"),
            StNoPeer => t.T("giftr.st.no_peer"),
            StNotYours => t.T("giftr.st.not_yours"),
            StSpent => t.T("giftr.st.spent"),
            StRegift => t.T("giftr.st.regift"),
            StYoungMe => t.F("giftr.st.young_me", Days(s.GiftMinAgeDays, t)),
            StYoungPeer => t.F("giftr.st.young_peer", Days(s.GiftMinAgeDays, t, gen: true)),
            StNoFindMe => t.T("giftr.st.no_find_me"),
            StNoFindPeer => t.T("giftr.st.no_find_peer"),
            StLimit => t.N("giftr.st.limit.n", s.GiftPerDay),
            _ => WalletRules.ProblemText(st, t),
        };
    }

    /// <summary>
    /// gen picks the separate giftr.days_gen.n key; the count goes to N either way.
    /// </summary>
    static string Days(int d, ILangText t, bool gen = false) =>
        t.N(gen ? "giftr.days_gen.n" : "giftr.days.n", d);

    public static string OffLine(ILangText tx = null) => Tx(tx).T("giftr.off");

    public sealed record Facts(DateTime? MeCreated, DateTime? PeerCreated, bool MeFound, bool PeerFound,
        int SentToday, bool StoneExists, bool StoneMine, bool StoneSpent, bool StoneGifted,
        bool SamePerson = false);

    public static string Rule(int minAgeDays, int perDay, ILangText tx = null)
    {
        var t = Tx(tx);
        return t.N("giftr.rule.n", perDay, Days(minAgeDays, t, gen: true));
    }

    public static string Hint(ILangText tx = null) => Tx(tx).T("giftr.hint");

    public static string RowSub(IReadOnlyCollection<WalletStoneDto> held, ILangText tx = null)
    {
        var t = Tx(tx);
        // Only held stones that are not gifts count. A wallet holding no stone (given away or spent
        // ones stay in the list) gives the empty line; one holding nothing but received gifts, the
        // all-gifts line.
        int can = held.Count(s => s.Held && !s.Gift);
        return !held.Any(s => s.Held) ? t.T("giftr.row.empty")
            : can == 0 ? t.T("giftr.row.all_gifts")
            : t.N("giftr.row.can.n", can);
    }

    // Детерминированный порядок: слабые первыми, дальше по дате, id на хвосте.
    public static IEnumerable<WalletStoneDto> Giftable(IEnumerable<WalletStoneDto> held) =>
        held.Where(s => s.Held && !s.Gift)
            .OrderBy(s => s.Points).ThenBy(s => s.FoundAt).ThenBy(s => s.Id);

    /// <summary>
    /// Builds a fixed Russian title and body without ILangText. A blank or whitespace sender name
    /// is replaced by a default name; other names are trimmed.
    /// </summary>
    public static (string Title, string Body) Push(string fromName, int level, int points) =>
        ("Подарок",
         $"{(string.IsNullOrWhiteSpace(fromName) ? "Райдер" : fromName.Trim())} подарил вам " +
         $"{ArtifactRules.Of(level).Acc} (+{points} {WalletRules.CoinsWord(points)})");

    /// <summary>
    /// Текст подтверждения подарка камня.
    /// </summary>
    public static string Confirm(string level, int points, string toName, ILangText tx = null)
    {
        var t = Tx(tx);
        // Points are first turned into a counted coin phrase. That phrase, the level and the
        // recipient name are then placed into the confirm template.
        return t.F("giftr.confirm", level, t.N("wallet.coins.n", points), toName);
    }
}
