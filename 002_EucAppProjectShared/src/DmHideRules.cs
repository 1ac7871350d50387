namespace EucAppProject.Shared;

using System.Linq;

/// Скрытие переписки только у себя: выбрать сообщения, очистить переписку,
/// удалить чат. У собеседника всё остаётся.
public static class DmHideRules
{
    // Не больше сообщений за один раз.
    public const int MaxBatch = 200;

    // Тексты меню и диалогов.
    public const string MenuSelect = "Выбрать сообщения", MenuClear = "Очистить переписку",
        MenuRemove = "Удалить чат", MenuTitle = "Переписка",
        ClearTitle = "Очистить переписку?",
        ClearText = "Сообщения исчезнут только у вас — у собеседника переписка останется.",
        RemoveTitle = "Удалить чат?",
        RemoveText = "Чат исчезнет только у вас — у собеседника переписка останется. " +
                     "Новое сообщение вернёт чат в список.",
        Yes = "Да", No = "Отмена", Delete = "Удалить",
        TooMany = "За раз можно удалить не больше 200 сообщений.",
        Failed = "Не получилось — проверьте связь и попробуйте ещё раз.",
        OldServer = "Сервер ещё не обновлён — попробуйте позже.",
        Gone = "Этой переписки больше нет на сервере.";
    // Короткая подпись пункта выбора.
    public const string MenuSelectOne = "Выбрать";

    /// Сообщение видно: id > cleared и не спрятано.
    public static bool Visible(long id, long clearedUpto,
        IReadOnlySet<long> hidden) => id > clearedUpto && !hidden.Contains(id);

    /// Чат в списке: удалённый вернётся с новым сообщением.
    public static bool Listed(bool removed, long clearedUpto, long? lastVisibleId)
        => !removed || lastVisibleId is { } id && id > clearedUpto;

    /// Выбранные: свои и чужие отдельно, без повторов, по id; пропавшие пропускаем.
    public static (List<long> mine, List<long> others) Split(
        IEnumerable<(long id, bool mine, bool gone)> picked)
    {
        // Picks are deduplicated by id, keeping the first occurrence, and then sorted by id. Picks
        // marked gone are dropped from both lists.
        var mine = new List<long>();
        var others = new List<long>();
        foreach (var p in picked.DistinctBy(p => p.id).OrderBy(p => p.id))
            if (!p.gone) (p.mine ? mine : others).Add(p.id);
        return (mine, others);
    }

    /// Перевод известной русской строки; любая другая возвращается как есть.
    public static string Show(string raw, ILangText? tx = null)
    {
        // The comparison is against the Russian constants, so a string that has already been
        // translated comes back unchanged.
        var lang = tx ?? LangBook.Ru;
        var key = raw switch
        {
            MenuSelect => "dm.hide.menu_select",
            MenuSelectOne => "dm.hide.menu_select_one",
            MenuClear => "dm.hide.menu_clear",
            MenuRemove => "dm.hide.menu_remove",
            ClearTitle => "dm.hide.clear_title",
            ClearText => "dm.hide.clear_text",
            RemoveTitle => "dm.hide.remove_title",
            RemoveText => "dm.hide.remove_text",
            Yes => "common.yes",
            No => "common.cancel",
            Delete => "common.delete",
            TooMany => "dm.hide.too_many",
            Failed => "dm.hide.failed",
            OldServer => "dm.hide.old_server",
            Gone => "dm.hide.gone",
            _ => null,
        };
        return key == null ? raw : lang.T(key);
    }

    /// Подпись режима выбора: сколько выбрано.
    public static string Picked(int n, ILangText? tx = null) => (tx ?? LangBook.Ru).F("dm.hide.picked", n);

    /// Заголовок подтверждения удаления.
    public static string DeleteTitle(int n, ILangText? tx = null) => n == 1
        ? (tx ?? LangBook.Ru).T("chat.delete.q")
        : (tx ?? LangBook.Ru).N("dm.hide.delete.n", n);

    /// Текст подтверждения: свои, чужие или и те и другие.
    public static string DeleteText(int mine, int others, ILangText? tx = null) => mine > 0 && others > 0
        ? (tx ?? LangBook.Ru).T("dm.hide.del_both")
        : mine > 0
            ? (tx ?? LangBook.Ru).T(mine == 1 ? "dm.hide.del_mine_one" : "dm.hide.del_mine_n")
            : (tx ?? LangBook.Ru).T(others == 1 ? "dm.hide.del_other_one" : "dm.hide.del_other_n");

    /// Склонение слова «сообщение» по числу.
    public static string Messages(int n)
    {
        // Russian plural forms: 11–14 always take «сообщений», so 21 gives «сообщение», 22 gives
        // «сообщения», and 112 gives «сообщений». Negative numbers use their absolute value.
        var a = Math.Abs(n) % 100;
        var b = a % 10;
        if (a is >= 11 and <= 14) return "сообщений";
        if (b == 1) return "сообщение";
        return b is >= 2 and <= 4 ? "сообщения" : "сообщений";
    }
}
