namespace EucAppProject.Shared;

/// Категории журнала и фильтр событий по ним.
public static class JournalCategories
{
    public const string Capture = "capture";
    public const string Hunt = "hunt";
    public const string Live = "live";
    public const string Drag = "drag";
    public const string Map = "map";
    public const string Groups = "groups";
    public const string Newbies = "newbies";
    public const string Wheels = "wheels";
    public const string News = "news";
    public const string MsgGeo = "msg_geo";
    public const string MsgWheel = "msg_wheel";
    public const string MsgSupport = "msg_support";
    public const string Moderation = "moderation";
    public const string Artifacts = "artifacts";
    public const string Coins = "coins";
    public const string Clans = "clans";
    public const string Skill = "skill";

    /// <summary>
    /// The order of this list sets the order of Format output and of the filter list.
    /// </summary>
    public static readonly string[] All =
        ["capture", "artifacts", "clans", "coins", "hunt", "live", "drag", "skill", "map", "groups",
         "newbies", "wheels", "news", "msg_geo", "msg_wheel", "msg_support", "moderation"];

    /// Требует ли категория входа.
    public static bool NeedsSignIn(string cat) => cat is MsgGeo or MsgWheel or MsgSupport or Moderation;

    /// Только для редакторов.
    public static bool SupervisorOnly(string cat) => cat is Moderation;

    /// Заголовок категории для фильтра.
    public static string Title(string cat, ILangText? tx = null)
        => All.Contains(cat) ? (tx ?? LangBook.Ru).T("journal.cat." + cat) : cat;

    /// Категория события по имени типа записи.
    public static string? Of(string kind) => kind switch
    {
        "capture" => Capture,
        "hunt_caught" or "hunt_escaped" => Hunt,
        "live_start" or "live_end" => Live,
        "drag_pb" or "drag_first" or "drag_top" => Drag,
        "map_point" or "map_track" => Map,
        "community" or "topic" => Groups,
        "newbie" => Newbies,
        "wheel_model" => Wheels,
        "news" => News,
        "msg_geo" => MsgGeo,
        "msg_wheel" => MsgWheel,
        "msg_support" => MsgSupport,
        "mod_point" or "mod_track" or "mod_hidden" => Moderation,
        "art_spawn" or "art_found" => Artifacts,
        "coin_buy" or "coin_gift" => Coins,
        _ when kind?.StartsWith("clan_", StringComparison.Ordinal) == true => Clans,
        "skill_up" => Skill,
        _ => null // неизвестный тип показывается всегда: новая запись не теряется
    };

    /// Множество категорий из списка с запятыми. Пустая строка это пустой набор,
    /// имена не из списка отбрасываются.
    public static HashSet<string> Parse(string? csv)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(csv)) return set;
        foreach (var part in csv.Split(','))
        {
            // Names are trimmed and lower-cased, so " Hunt" is read as "hunt"; duplicates collapse
            // in the set.
            var n = part.Trim().ToLowerInvariant();
            if (Array.IndexOf(All, n) >= 0) set.Add(n);
        }
        return set;
    }

    /// Множество в список с запятыми в порядке All.
    public static string Format(IEnumerable<string> cats)
    {
        // Unknown names are dropped because only entries from All are written out.
        var set = new HashSet<string>(cats, StringComparer.Ordinal);
        return string.Join(",", All.Where(set.Contains));
    }

    /// Включённые категории: все, кроме выключенных, категорий с входом без входа
    /// и модерации без полномочий.
    public static HashSet<string> Wanted(IEnumerable<string> off, bool signedIn, bool supervisor)
    {
        var offs = new HashSet<string>(off, StringComparer.Ordinal);
        var want = new HashSet<string>(StringComparer.Ordinal);
        // A category is kept only if it is not switched off, the user is signed in when it needs
        // sign-in, and the user is a supervisor when it is supervisor-only.
        foreach (var c in All)
            if (!offs.Contains(c) && (!NeedsSignIn(c) || signedIn) && (!SupervisorOnly(c) || supervisor))
                want.Add(c);
        return want;
    }

    /// Показывать ли событие с этим типом записи фильтром. Тип вне схемы показывается
    /// всегда.
    public static bool Shown(string kind, ISet<string> want)
    {
        var c = Of(kind);
        // A kind with no category always passes, so new record types are never hidden by old
        // filters.
        return c is null || want.Contains(c);
    }

    /// Категории для списка фильтра по уровню прав.
    public static IEnumerable<string> Visible(bool signedIn, bool supervisor)
        => All.Where(c => (!NeedsSignIn(c) || signedIn) && (!SupervisorOnly(c) || supervisor));
}
