namespace EucAppProject.Mobile.Services;

/// <summary>Какой текст под вкладками: текст догоняющей отправки, иначе — без
/// связи, иначе пусто.</summary>
public static class StatusStripRule
{
    public static (StripKind Kind, string Text) Pick(string catchUp, AppLink link)
    {
        // Text from a catch-up upload takes priority over the offline notice; whitespace-only text
        // counts as none.
        if (!string.IsNullOrWhiteSpace(catchUp))
            return (StripKind.CatchUp, catchUp.Trim());
        if (link == AppLink.SignedInOffline) return (StripKind.Offline, OfflineText);
        return (StripKind.None, "");
    }

    public const string OfflineText = "Нет связи с сервером — трек и журнал дошлю позже";
    public const string CancelText = "Прервать";
}

public static class PageSwap
{
    /// <summary>Сменяет страницу того же раздела без лишнего слоя в стеке.</summary>
    public static PageSwapAction Decide(
        System.Collections.Generic.IReadOnlyList<string> stack, string target)
    {
        // Пустая цель — ничего не делаем.
        if (string.IsNullOrWhiteSpace(target)) return PageSwapAction.None;
        // With an empty stack the target simply becomes the only page.
        if (stack == null || stack.Count == 0) return PageSwapAction.Replace;
        if (stack[stack.Count - 1] == target) return PageSwapAction.None;
        // When the target sits right below the top, popping back to it avoids a duplicate entry;
        // for example, [A,B] with target A gives [A].
        if (stack.Count >= 2 && stack[stack.Count - 2] == target) return PageSwapAction.Pop;
        return PageSwapAction.Replace;
    }

    /// <summary>Применяет решение к списку.</summary>
    public static System.Collections.Generic.List<string> Apply(
        System.Collections.Generic.IReadOnlyList<string> stack, string target)
    {
        // Works on a copy, so the caller's list is never changed.
        var s = stack == null ? new System.Collections.Generic.List<string>()
                              : new System.Collections.Generic.List<string>(stack);
        switch (Decide(s, target))
        {
            case PageSwapAction.Pop:
                s.RemoveAt(s.Count - 1);
                break;
            case PageSwapAction.Replace:
                // Replace swaps the top page, so the depth stays the same; on an empty list it
                // just adds the target.
                if (s.Count > 0) s.RemoveAt(s.Count - 1);
                s.Add(target);
                break;
        }
        return s;
    }
}

/// <summary>Вид строки под вкладками; <see cref="Hidden"/> — то же, что <see cref="None"/>:
/// строки нет.</summary>
public enum StripKind { None, Hidden = None, CatchUp, Offline }

/// <summary>Что сделать со стеком: ничего, вернуться на страницу ниже или заменить верхнюю.</summary>
public enum PageSwapAction { None, Pop, Replace }
