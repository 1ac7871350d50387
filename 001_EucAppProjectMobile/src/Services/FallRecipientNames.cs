namespace EucAppProject.Mobile.Services;

/// <summary>
/// Освежение имён получателей по данным сервера.
/// <para>
/// Список хранится уже с именами — иначе без связи он показал бы только GUID.
/// Но сохранённые имена могут устареть, поэтому их сверяют с уже полученными данными.
/// </para>
/// Логика отдельно от MAUI, чтобы её можно было проверить тестами;
/// <see cref="FallAlertSettings.RefreshNames"/> — обёртка над ней.
/// </summary>
public static class FallRecipientNames
{
    /// <param name="fresh"><c>(id, имя)</c> только из УЖЕ полученных данных — без сетевого запроса.</param>
    /// <returns>Список, в котором обновлены имена получателей из <paramref name="fresh"/>; id не трогаются.</returns>
    public static List<(Guid Id, string Name)> Refresh(
        IReadOnlyList<(Guid Id, string Name)> saved,
        IEnumerable<(Guid Id, string Name)> fresh,
        out bool changed)
    {
        var byId = new Dictionary<Guid, string>();
        foreach (var (id, name) in fresh)
            if (!string.IsNullOrWhiteSpace(name))
                byId[id] = name.Trim();

        changed = false;
        var result = new List<(Guid, string)>(saved.Count);
        foreach (var (id, name) in saved)
        {
            // The comparison is ordinal and case-sensitive. Only an actual change sets changed =
            // true.
            if (byId.TryGetValue(id, out var freshName)
                && freshName != name)
            {
                // The order and count of saved entries are kept. Ids that are in fresh but not in
                // saved are not added.
                result.Add((id, freshName));
                changed = true;
            }
            else
            {
                // нет в свежих данных или имя не менялось — оставляем как есть
                result.Add((id, name));
            }
        }
        return result;
    }
}
