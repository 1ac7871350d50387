using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Выбор группы для канала «в группы»: первая группа из кеша.
/// </summary>
public static class FallGroupRule
{
    /// <param name="topics">Кеш групп; <c>null</c> — ещё не загружался.</param>
    /// <returns>
    /// <para><c>Loaded=false</c> — кеша нет, группа не выбрана.</para>
    /// <para><c>Topic=null</c> — кеш есть, но групп в нём нет.</para>
    /// </returns>
    public static (bool Loaded, Guid? Topic) Topic(IReadOnlyList<TopicDto>? topics)
    {
        // A null cache is kept separate from an empty one, so callers can tell "not loaded yet"
        // from "no groups".
        if (topics is null) return (false, null);
        return (true, topics.Count > 0 ? topics[0].Id : null);
    }
}
